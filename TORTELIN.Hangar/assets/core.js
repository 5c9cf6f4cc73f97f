// Shared by the TORTELIN page scripts in the RSI window: posting to the app and reading RSI pages.
window.TORTELINCore = {
    // A message for the app (OnRsiMessage reads it).
    post: function (message) {
        window.chrome.webview.postMessage(message);
    },
    // Loads a same-origin RSI page and gives its parsed document.
    page: function (url) {
        return fetch(url, { credentials: 'same-origin' }).then(function (response) {
            if (!response.ok)
                throw new Error('RSI a répondu ' + response.status + '.');
            return response.text();
        }).then(function (html) {
            return new DOMParser().parseFromString(html, 'text/html');
        });
    },
    // The trimmed value (inputs) or text of the first match under root, or ''.
    text: function (root, selector) {
        var node = root.querySelector(selector);
        if (!node)
            return '';
        return String(node.tagName === 'INPUT' ? node.value : node.textContent).trim();
    }
};

// The page keeps the answer that carries its session (an object root, or the first item of an array
// root, holding `session`), such as the upgrade API's, as window.__tortelinOfferTemplate for the app
// (OfferTemplateCapture). fetch is wrapped once per page.
if (!window.__tortelinFetch) {
    window.__tortelinFetch = window.fetch;
    window.fetch = function () {
        return window.__tortelinFetch.apply(this, arguments).then(function (response) {
            response.clone().json().then(function (answer) {
                var first = Array.isArray(answer) ? answer[0] : answer;
                if (first && typeof first.session === 'object' && first.session)
                    window.__tortelinOfferTemplate = answer;
            }, function () { });
            return response;
        });
    };
}
