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
