/*
 * Drives the RSI browser window from sign-in to a running hangar scan. Evaluate waits until the
 * account is connected and the page shows the hangar with its item list. It then checks the saved
 * account handle, switches the pending and scanning flags, and injects core.js plus
 * desktop-scanner.js to start the scan for the current job. ProbeAccount runs account-probe.js in
 * the page. When the hangar page answers "unknown", it falls back to ReadIdentity, a hidden second
 * browser that shares the RSI sign-in. The remaining helpers build request scripts, re-inject the
 * scanner after a reload and clear cookies.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TORTELIN {
    public sealed partial class MainForm : Form {
        /// <summary>
        /// Safe to call repeatedly. The job captured at entry (active) is compared after each
        /// await, so a job switch, close or logout midway stops this start without touching the
        /// newer job. Errors are reported only while this job is still current, and probing is
        /// released only if probingJob still names this call's job.
        /// </summary>
        private async Task Evaluate() {
            // && binds tighter than ||, so a probe already running blocks only when it belongs to
            // the current job; one left over from an older job does not block a new one.
            if (loggingOut || closing || !pending || probing && probingJob == this.job) return;
            if (scanning || rsi == null || rsi.CoreWebView2 == null) return;
            probing = true;
            string active = job;
            probingJob = active;
            try {
                try {
                    if (connectionStatus != "connected" || connectedHandle.Length == 0) {
                        UpdateImportWait("Termine ta connexion et la vérification RSI dans la fenêtre ouverte. Ensuite, l’import démarrera tout seul.");
                        return;
                    }
                    // Set once, the first time a connection is seen; later calls keep the earlier
                    // value.
                    if (hangarWaitUtc == DateTime.MinValue) hangarWaitUtc = DateTime.UtcNow;
                    if (!UrlPolicy.Hangar(rsi.CoreWebView2.Source)) {
                        UpdateImportWait("Connexion réussie. Ouverture automatique de ton hangar RSI…");
                        // Navigation is throttled to one every 20 seconds; a call 5 seconds after
                        // a navigation only refreshes the message.
                        if ((DateTime.UtcNow - lastHangarNavigateUtc).TotalSeconds > 20) {
                            lastHangarNavigateUtc = DateTime.UtcNow;
                            rsi.CoreWebView2.Navigate(Home);
                        }
                        return;
                    }
                    UpdateImportWait("Connexion réussie. Attente du contenu du hangar RSI… Aucune action nécessaire.");
                    // ExecuteScriptAsync returns JSON text, so only a true boolean gives "true". A
                    // page still loading, or a list not yet in the DOM, returns here and waits for
                    // a later call.
                    if (await rsi.CoreWebView2.ExecuteScriptAsync("document.readyState!=='loading' && !!document.querySelector('.list-items')").ConfigureAwait(true) != "true") return;
                    // Checked again because the flags or job may have changed while the script
                    // ran.
                    if (!pending || this.job != active || closing || loggingOut) return;
                    if (UrlPolicy.Hangar(rsi.CoreWebView2.Source)) {
                        string savedHandle = Json.Text(Json.Get(store.State, "account"), "handle");
                        // An empty saved handle skips the check. Otherwise the handle of the saved
                        // account must match the connected account, ignoring case.
                        if (savedHandle.Length > 0 && !string.Equals(savedHandle, connectedHandle, StringComparison.OrdinalIgnoreCase)) throw new Exception("Cet inventaire appartient à " + savedHandle + ". Reconnectez ce compte pour le synchroniser.");
                        // Setting these before the long script call makes any overlapping call
                        // return at the scanning check.
                        pending = false;
                        scanning = true;
                        importLastMessageUtc = DateTime.UtcNow;
                        store.Progress("running", "Connexion réussie. Récupération de la première page du hangar…", 0);
                        Notify(true);
                        // core.js comes first so the scanner can use its definitions. The job is
                        // JSON-encoded so it becomes a valid string literal in the call.
                        string script = File.ReadAllText(Path.Combine(assets, "core.js"), Encoding.UTF8) + "\n" + File.ReadAllText(Path.Combine(assets, "desktop-scanner.js"), Encoding.UTF8) + "\nwindow.TORTELINDesktopScan(" + Json.Encode(active) + ");";
                        string result = await rsi.CoreWebView2.ExecuteScriptAsync(script);
                        // A job switch or stopped scan during the call leaves everything as it is.
                        if (job != active || !scanning) return;
                        if (result != "true") throw new Exception("Le lecteur du hangar n’a pas démarré. Ouvre RSI et réessaie.");
                        rsiForm.Hide();
                        Activate();
                    }
                } catch (Exception exc) { if (job == active) FinishError("Impossible de démarrer la lecture : " + exc.Message); }
            } finally { if (probingJob == active) probing = false; }
        }
        /// <summary>
        /// accountProbing allows one probe at a time. The probe is skipped when the account was
        /// confirmed connected on the hangar less than 30 seconds ago. Any failure, such as bad
        /// JSON, sets the status to "unknown" unless the app is closing or logging out.
        /// </summary>
        private async Task ProbeAccount() {
            if (closing || loggingOut || accountProbing || rsi == null || rsi.CoreWebView2 == null || !UrlPolicy.RSI(rsi.CoreWebView2.Source)) return;
            if (connectionStatus == "connected" && UrlPolicy.Hangar(rsi.CoreWebView2.Source) && (DateTime.UtcNow - identityCheckedUtc).TotalSeconds < 30) return;
            accountProbing = true;
            try {
                string script = File.ReadAllText(Path.Combine(assets, "account-probe.js"));
                string raw = await rsi.CoreWebView2.ExecuteScriptAsync(script);
                // The hangar page can answer "unknown"; the dashboard is then read in a hidden
                // window.
                if (UrlPolicy.Hangar(rsi.CoreWebView2.Source) && Json.Text(Json.Parse(raw), "status") == "unknown") raw = await ReadIdentity(script);
                // Checked again after the awaits before the result is applied.
                if (closing || loggingOut || rsi == null || !UrlPolicy.RSI(rsi.CoreWebView2.Source)) return;
                var account = Json.Parse(raw); ApplyAccount(account);
                // Only a connected result restarts the 30-second skip window.
                if (connectionStatus == "connected") identityCheckedUtc = DateTime.UtcNow;
            } catch { if (!closing && !loggingOut) { connectionStatus = "unknown"; Notify(false); } }
            finally { accountProbing = false; }
        }
        /// <summary>
        /// Opens an invisible window owned by the form, loads the account dashboard, and polls the
        /// probe script up to 20 times at 500 ms (about 10 seconds). It stops at "connected" or
        /// "disconnected". Otherwise it returns an "unknown" object. The window is disposed on
        /// every path.
        /// </summary>
        private async Task<string> ReadIdentity(string script) {
            var identity = new IdentityWindow(); identity.Width = 850; identity.Height = 650; identity.ShowInTaskbar = false; identity.Opacity = 0; identityForm = identity;
            using (var web = new WebView2 { Dock = DockStyle.Fill }) {
                identity.Controls.Add(web); identity.Show(this);
                try {
                    // Reuses the RSI window's user-data folder so this browser sees the same sign-in
                    // cookies.
                    var environment = await RsiEnvironment(); await web.EnsureCoreWebView2Async(environment);
                    // No host objects, dev tools, autofill, password saving or web messages in
                    // this hidden browser.
                    var core = web.CoreWebView2; core.Settings.AreHostObjectsAllowed = false; core.Settings.AreDevToolsEnabled = false; core.Settings.IsPasswordAutosaveEnabled = false; core.Settings.IsGeneralAutofillEnabled = false; core.Settings.IsWebMessageEnabled = false;
                    // Navigation outside RSI is cancelled. Popups are swallowed, permissions
                    // denied and downloads cancelled.
                    core.NavigationStarting += delegate(Object s, CoreWebView2NavigationStartingEventArgs e) { if (!UrlPolicy.RSI(e.Uri)) e.Cancel = true; };
                    core.NewWindowRequested += delegate(Object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
                    core.PermissionRequested += delegate(Object s, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; };
                    core.DownloadStarting += delegate(Object s, CoreWebView2DownloadStartingEventArgs e) { e.Cancel = true; };
                    // TrySetResult ignores any later NavigationCompleted, so only the first result
                    // counts.
                    var loaded = new System.Threading.Tasks.TaskCompletionSource<bool>(); EventHandler<CoreWebView2NavigationCompletedEventArgs> handler = delegate(Object s, CoreWebView2NavigationCompletedEventArgs e) { loaded.TrySetResult(e.IsSuccess); };
                    core.NavigationCompleted += handler; core.Navigate("https://robertsspaceindustries.com/account/dashboard");
                    // If the 15-second delay finishes first, or the navigation failed, the answer
                    // is "unknown".
                    if (await System.Threading.Tasks.Task.WhenAny(loaded.Task, System.Threading.Tasks.Task.Delay(15000)) != loaded.Task || !await loaded.Task) return "{\"status\":\"unknown\"}";
                    // Polling also ends early if the window is disposed, the app closes or logs
                    // out, or the page leaves RSI.
                    for (var index = 0; index < 20 && !identity.IsDisposed && !loggingOut && !closing && UrlPolicy.RSI(core.Source); index++) {
                        var raw = await core.ExecuteScriptAsync(script); var state = Json.Text(Json.Parse(raw), "status"); if (state == "connected" || state == "disconnected") return raw; await System.Threading.Tasks.Task.Delay(500);
                    }
                    return "{\"status\":\"unknown\"}";
                } finally { identity.Dispose(); if (identityForm == identity) identityForm = null; }
            }
        }
    

        /// <summary>
        /// A same-origin request to an RSI path, made inside the RSI page so it carries the page's
        /// own session. The script answers one object: the account channel, status and handle,
        /// the answer's data, or an error.
        /// </summary>
        private string AssetBrowserScript(string path, string body = null) {
            // Both placeholders are replaced with Json.Encode output. A null body is sent as "{}".
            return File.ReadAllText(Path.Combine(assets, "rsi-request.js"), Encoding.UTF8).Replace("__TORTELIN_PATH__", Json.Encode(path)).Replace("__TORTELIN_BODY__", Json.Encode(body ?? "{}"));
        }
        /// <summary>
        /// core.js is the set every RSI page gets; desktop-scanner.js is added on top of it during a
        /// scan.
        /// </summary>
        private async Task ApplyScannerResources(bool scanning) {
            if (rsi == null || rsi.CoreWebView2 == null) return;
            // Injects one file per call, so a caller needing both must call with false and then
            // true, as EnsureRunning does.
            await rsi.CoreWebView2.ExecuteScriptAsync(File.ReadAllText(Path.Combine(assets, scanning ? "desktop-scanner.js" : "core.js"), Encoding.UTF8));
        }
        /// <summary>
        /// A reload drops the page's scanner, so when the page reports no scan the current job is
        /// started again in it.
        /// </summary>
        private async Task EnsureRunning() {
            // A set window.__tortelinStatus is read as a scanner still alive in the page, and
            // nothing is injected.
            if (await rsi.CoreWebView2.ExecuteScriptAsync("!!window.__tortelinStatus") == "true") return;
            await ApplyScannerResources(false);
            await ApplyScannerResources(true);
            // Restarts the scan for the current job; a result other than true raises the same
            // error Evaluate uses.
            if (await rsi.CoreWebView2.ExecuteScriptAsync("window.TORTELINDesktopScan(" + Json.Encode(job) + ")") != "true") throw new Exception("Le lecteur du hangar n’a pas démarré. Ouvre RSI et réessaie.");
        }
        /// <summary>
        /// Runs once the blank page has loaded, so no RSI page is left to set the session again.
        /// </summary>
        private Task CloseActiveSession() {
            // Clears every cookie in this browser's profile, which the identity browser shares;
            // the work is synchronous, so a completed task is returned.
            rsi.CoreWebView2.CookieManager.DeleteAllCookies();
            return Task.CompletedTask;
        }
}
}
