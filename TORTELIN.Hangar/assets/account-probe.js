// Which RSI account is signed in on this page, answered as ApplyAccount reads it:
// { channel: 'TORTELIN_ACCOUNT', status: 'connected' | 'disconnected' | 'checking', handle }.
(function () {
    var answer = { channel: 'TORTELIN_ACCOUNT', status: 'checking', handle: '' };
    if (document.readyState === 'loading')
        return answer;
    if (location.pathname.indexOf('/connect') === 0) {
        answer.status = 'disconnected';
        return answer;
    }
    try {
        // Synchronous: ExecuteScriptAsync answers with the script's value, not a promise's.
        var request = new XMLHttpRequest();
        request.open('POST', '/account/profile', false);
        request.setRequestHeader('Content-Type', 'application/json');
        request.send('{}');
        if (request.status === 401 || request.status === 403) {
            answer.status = 'disconnected';
        } else if (request.status >= 200 && request.status < 300) {
            var parsed = JSON.parse(request.responseText || '{}') || {};
            answer.handle = String((parsed.data && parsed.data.handle) || '');
            answer.status = answer.handle ? 'connected' : 'disconnected';
        }
    } catch (e) {
    }
    return answer;
})();
