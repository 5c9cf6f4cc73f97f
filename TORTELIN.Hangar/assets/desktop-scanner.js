// Reads the RSI hangar for one job: the pledges pages one after another, each through its
// .list-items, until a page lists none. After each page it posts progress, at the end complete, each
// with the snapshot read so far (the form Json.ValidateSnapshot accepts). Needs core.js.
window.__tortelinAborted = window.__tortelinAborted || {};
window.__tortelinAbortScan = function (run) {
    window.__tortelinAborted[run] = true;
};
window.TORTELINDesktopScan = function (jobId) {
    var core = window.TORTELINCore;
    var snapshot = { schema: 'tortelin.hangar', schemaVersion: 1, pledges: [], ships: [], upgrades: [], pages: 0 };

    function send(type, message) {
        window.__tortelinStatus = { jobId: jobId, loggedIn: true, hangarReady: true, message: message, error: type === 'error' ? message : '' };
        core.post({ channel: 'TORTELIN_SCAN', jobId: jobId, type: type, message: message, snapshot: snapshot });
    }

    // Adds the pledges of one page and answers how many it listed.
    function read(doc) {
        var items = doc.querySelectorAll('.list-items > li');
        for (var i = 0; i < items.length; i++) {
            var id = core.text(items[i], '.js-pledge-id');
            if (!id)
                continue;
            var pledge = { id: id, title: core.text(items[i], '.js-pledge-name') || id, ships: [], upgrades: [], warnings: [] };
            var upgrade = pledge.title.indexOf('Upgrade') === 0;
            var parts = items[i].querySelectorAll('.item');
            for (var j = 0; j < parts.length; j++) {
                var title = core.text(parts[j], '.title');
                if (upgrade) {
                    pledge.upgrades.push({ title: title || pledge.title });
                    snapshot.upgrades.push({ pledgeId: id, title: title || pledge.title });
                } else if (core.text(parts[j], '.kind') === 'Ship') {
                    pledge.ships.push({ name: title });
                    snapshot.ships.push({ pledgeId: id, name: title });
                }
            }
            snapshot.pledges.push(pledge);
        }
        return items.length;
    }

    function next(number) {
        if (window.__tortelinAborted[jobId])
            return send('cancelled', 'Lecture du hangar arrêtée.');
        core.page('/account/pledges?page=' + number).then(function (doc) {
            if (read(doc) === 0)
                return send('complete', 'Hangar lu : ' + snapshot.pledges.length + ' achats sur ' + snapshot.pages + ' pages.');
            snapshot.pages = number;
            send('progress', 'Page ' + number + ' du hangar lue (' + snapshot.pledges.length + ' achats).');
            next(number + 1);
        }).catch(function (e) {
            send('error', 'Lecture du hangar impossible : ' + String((e && e.message) || e));
        });
    }

    window.__tortelinStatus = { jobId: jobId, loggedIn: true, hangarReady: true, message: '', error: '' };
    next(1);
    return true;
};
