// A same-origin request to an RSI path, run by the app inside the RSI page (AssetBrowserScript).
// The app puts the path and the JSON body in as literals. The request is synchronous because
// ExecuteScriptAsync answers with the script's value and does not wait for a promise.
(function (path, body) {
    var answer = { channel: 'TORTELIN_ACCOUNT', status: 'checking', handle: '' };
    try {
        var request = new XMLHttpRequest();
        request.open('POST', '/' + path, false);
        request.setRequestHeader('Content-Type', 'application/json');
        request.send(body);
        if (request.status === 401 || request.status === 403) {
            answer.status = 'disconnected';
            return answer;
        }
        if (request.status < 200 || request.status >= 300) {
            answer.error = 'RSI a répondu ' + request.status + '.';
            return answer;
        }
        var parsed = JSON.parse(request.responseText || '{}') || {};
        answer.data = parsed.data || null;
        answer.handle = String((parsed.data && parsed.data.handle) || '');
        answer.status = answer.handle ? 'connected' : 'disconnected';
    } catch (e) {
        answer.error = String((e && e.message) || e);
    }
    return answer;
})(__TORTELIN_PATH__, __TORTELIN_BODY__);
