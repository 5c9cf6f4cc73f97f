/*
 * Runs the main window, which shows a local dashboard in one WebView2 and drives a second,
 * separately profiled WebView2 window where the user signs in to RSI so the hangar inventory can
 * be imported into the persisted StateStore. Dashboard requests arrive as JSON web messages, are
 * dispatched by method name in OnUiMessage and answered through Reply with the same id, while
 * Notify only tells the page that state changed. An import moves through shared flags: pending
 * while waiting for login and the hangar, probing and accountProbing during account checks, and
 * scanning while the in-page scanner reports back under the current job id. FinishError is the
 * common failure exit that clears those flags. Four timers poll scanner status, pick up open-chain
 * requests, recheck the RSI session and close the window when the beta expires. The form also
 * queries store pricing over GraphQL, writes exports through save dialogs and keeps mail settings
 * with the password protected for the current Windows user.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace TORTELIN
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Opened with Process.Start both by the Discord button in the RSI toolbar and by the
        /// dashboard's "discord" command.
        /// </summary>
        private const string DiscordInvite = "https://discord.gg/example-invite";
        /// <summary>
        /// BeginImport sends the RSI window here once it exists; signing in and any security check
        /// happen on the way to this page.
        /// </summary>
        private const string Home = "https://robertsspaceindustries.com/account/pledges";
        /// <summary>
        /// First page loaded by a new RSI window and the page it returns to after a logout or when
        /// a scan drifts off the hangar.
        /// </summary>
        private const string UpgradeUrl = "https://robertsspaceindustries.com/en/pledge/ship-upgrade-ccu";
        /// <summary>
        /// MarketUrl and CurrentStoreUrl are the only two URLs PostStoreEndpoint will post to, on
        /// top of UrlPolicy.Allowed.
        /// </summary>
        private const string MarketUrl = "https://robertsspaceindustries.com/pledge-store/api/upgrade/graphql";
        private const string CurrentStoreUrl = "https://robertsspaceindustries.com/graphql";
        // What a site keeps for itself: local storage, IndexedDB, WebSQL, file systems.
        private const CoreWebView2BrowsingDataKinds SiteStorage = CoreWebView2BrowsingDataKinds.LocalStorage | CoreWebView2BrowsingDataKinds.IndexedDb | CoreWebView2BrowsingDataKinds.WebSql | CoreWebView2BrowsingDataKinds.FileSystems;
        /// <summary>
        /// Folder beside the executable; the dashboard serves it under the virtual host
        /// tortelin.local, and ScriptResources is built from it.
        /// </summary>
        private readonly string assets = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets");
        /// <summary>
        /// Per-user data root: it holds the state store, both WebView2 user data folders,
        /// open-chain.txt, a leftover catalog.json and warbond-mail.json.
        /// </summary>
        private readonly string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TORTELIN", "HangarCCU", "Data");
        private readonly WebView2 dashboard = new WebView2 { Dock = DockStyle.Fill };
        /// <summary>
        /// Polls the in-page scanner status while scanning; 1500 ms by default,
        /// RefreshCatalogFromPage lowers it to 1200 ms.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 1500 };
        private readonly StateStore store;
        /// <summary>
        /// Checks every 15 seconds whether the beta has expired, so an open window closes within
        /// that delay of the cutoff.
        /// </summary>
        private readonly System.Windows.Forms.Timer betaExpiryTimer = new System.Windows.Forms.Timer { Interval = 15000 };
        /// <summary>
        /// Looks once a second for an open-chain request file written next to the data.
        /// </summary>
        private readonly System.Windows.Forms.Timer deepLinkTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        private Form rsiForm;
        private WebView2 rsi;
        private Label address;
        /// <summary>
        /// True from the moment an import is asked for until it completes, fails or is interrupted;
        /// it covers the wait for login and the hangar.
        /// </summary>
        private bool pending;
        /// <summary>
        /// True while the in-page scanner is running; the status timer, DOMContentLoaded and
        /// OnRsiMessage act on scan data only then.
        /// </summary>
        private bool scanning;
        /// <summary>
        /// Keeps ProbeAccountForImport from running twice at once; the NavigationCompleted handler
        /// also stays idle while it is set.
        /// </summary>
        private bool probing;
        /// <summary>
        /// Set while EnsureRsi awaits browser creation, so a second call during that await throws
        /// instead of building another window.
        /// </summary>
        private bool initializingRsi;
        /// <summary>
        /// Set at FormClosing; from then on the RSI window really closes instead of hiding, and
        /// handlers stop starting work.
        /// </summary>
        private bool closing;
        /// <summary>
        /// Set only after InitializeDashboard has finished, so the deep-link timer leaves requests
        /// on disk until the dashboard can take them.
        /// </summary>
        private bool dashboardReady;
        /// <summary>
        /// Id of the current scan run, "" when none; scanner messages with another jobId are
        /// dropped, and AbortScanner passes it to the page.
        /// </summary>
        private string job = "";
        private string probingJob = "";
        /// <summary>
        /// Start of the import; CheckImportTimeout gives the whole login and check phase 180
        /// seconds from here.
        /// </summary>
        private DateTime importStartedUtc;
        /// <summary>
        /// Time of the last scanner message; more than 75 seconds of silence while scanning ends
        /// the import.
        /// </summary>
        private DateTime importLastMessageUtc;
        /// <summary>
        /// Set on the first account probe on a hangar page during a pending import;
        /// DateTime.MinValue means that 60-second clock has not started.
        /// </summary>
        private DateTime hangarWaitUtc;
        /// <summary>
        /// Throttles the reload ProbeAccountForImport triggers when the account read fails, to once
        /// per 20 seconds.
        /// </summary>
        private DateTime lastHangarNavigateUtc;
        /// <summary>
        /// Starts at 30 seconds with OnSessionTick; EnsureRsi later shortens it to 2 seconds and
        /// adds its own handler.
        /// </summary>
        private readonly System.Windows.Forms.Timer sessionTimer = new System.Windows.Forms.Timer { Interval = 30000 };
        /// <summary>
        /// One of connected, disconnected, checking or unknown once ApplyAccount has run;
        /// "checking" until then.
        /// </summary>
        private string connectionStatus = "checking";
        /// <summary>
        /// Non-empty only while connectionStatus is "connected".
        /// </summary>
        private string connectedHandle = "";
        /// <summary>
        /// Set together with probing by ProbeAccountForImport; the session tick and further probes
        /// skip while it is set.
        /// </summary>
        private bool accountProbing;
        /// <summary>
        /// While set, ApplyAccount ignores every account report and OnRsiMessage skips its account
        /// branch.
        /// </summary>
        private bool loggingOut;
        /// <summary>
        /// DateTime.MinValue makes the 120-second identity check due on the first session tick that
        /// finds a hangar page.
        /// </summary>
        private DateTime identityCheckedUtc = DateTime.MinValue;
        private Form identityForm;
        /// <summary>
        /// Re-entry guards: checkingWarbonds for CheckWarbonds, sendingWarbond around mail sending,
        /// fetchingCurrentWarbonds for current offers.
        /// </summary>
        private bool checkingWarbonds;
        private bool sendingWarbond;
        private bool fetchingCurrentWarbonds;

        /// <summary>
        /// Starts a new import run: it gives it a fresh job id, resets every watchdog clock,
        /// reports "starting", makes sure the RSI window exists and then loads the pledges page,
        /// whose completed navigation leads to ProbeAccountForImport. A failure to open the window
        /// goes through FinishError, which also clears pending.
        /// </summary>
        private async Task BeginImport(bool show)
        {
            pending = true;
            // Format "N" gives 32 hex digits without hyphens; this value is what scanner messages
            // must echo back as jobId.
            job = Guid.NewGuid().ToString("N");
            importStartedUtc = DateTime.UtcNow;
            importLastMessageUtc = importStartedUtc;
            // Both hangar clocks go back to MinValue so the 60-second hangar wait and the
            // 20-second reload throttle start fresh for this run.
            hangarWaitUtc = DateTime.MinValue;
            lastHangarNavigateUtc = DateTime.MinValue;
            store.Progress("starting", "Ouverture de RSI…", 0);
            Notify(false);
            try
            {
                await EnsureRsi(show);
                // The await can outlast a window close, a FinishError or a cache clear that reset
                // pending; navigating then would restart a dead run.
                if (!pending || closing)
                    return;
                UpdateImportWait("Connexion RSI requise. Connecte-toi, valide la sécurité si demandé, puis attends le hangar.");
                // The NavigationCompleted handler reacts to this load once the page counts as a
                // hangar page, and probes the account for the import.
                rsi.CoreWebView2.Navigate(Home);
            }
            catch (Exception ex)
            {
                FinishError("RSI n’a pas pu s’ouvrir : " + ex.Message);
            }
        }

        /// <summary>
        /// Applies three limits in order; only the first that matches fires. Example: scanning with
        /// the last message 80 seconds ago ends on the 75-second rule; pending with hangarWaitUtc
        /// set 61 seconds ago ends on the hangar rule even if the import began only 70 seconds ago;
        /// otherwise a pending import ends after 180 seconds in total. Nothing happens while
        /// neither pending nor scanning, or once closing.
        /// </summary>
        private void CheckImportTimeout()
        {
            if (closing || (!pending && !scanning))
                return;
            DateTime now = DateTime.UtcNow;
            if (scanning && (now - importLastMessageUtc).TotalSeconds > 75)
                FinishError("RSI ne transmet plus de données depuis 75 secondes. L’import a été arrêté. Clique sur Réessayer ; le dernier inventaire complet est conservé.");
            else if (pending && hangarWaitUtc != DateTime.MinValue && (now - hangarWaitUtc).TotalSeconds > 60)
                FinishError("Connexion reconnue, mais le hangar RSI n’a pas pu être chargé en 60 secondes. Clique sur Ouvrir RSI pour terminer une éventuelle vérification, puis sur Réessayer.");
            else if (pending && (now - importStartedUtc).TotalSeconds > 180)
                FinishError("La connexion ou la vérification RSI n’a pas été terminée en 3 minutes. Clique sur Réessayer et termine-la dans la fenêtre RSI ; l’import démarrera automatiquement.");
        }

        private void UpdateImportWait(string message)
        {
            // Skips when no import is pending or the same message is already shown, so repeated
            // probes do not save and notify again each time.
            if (!pending || Json.Text(Json.Get(store.State, "progress"), "message") == message)
                return;
            store.Progress("starting", message, 0);
            Notify(false);
            // The label exists only after EnsureRsi has built the toolbar, and the RSI view is
            // created right after it, so rsi is set here.
            if (address != null)
                address.Text = message + "\n" + rsi.CoreWebView2.Source;
        }

        /// <summary>
        /// Best-effort stop of an in-page scan run: it acts only with a run id and while the RSI
        /// page is a hangar page, and it swallows any script failure.
        /// </summary>
        private async Task AbortScanner(string run)
        {
            if (string.IsNullOrEmpty(run) || rsi == null || rsi.CoreWebView2 == null || !UrlPolicy.Hangar(rsi.CoreWebView2.Source))
                return;
            ScriptResources resources = new ScriptResources(assets);
            try
            {
                // Json.String turns the run id into a quoted script literal; the page-side
                // try/catch keeps a missing abort function from raising an error.
                await rsi.CoreWebView2.ExecuteScriptAsync(
                    "(function(){try{window.__tortelinAbortScan(" + Json.String(run) + ");}catch(_){}})();");
            }
            catch
            {
            }
            finally
            {
                resources.Dispose();
            }
        }

        /// <summary>
        /// Sets up the window, the store and every timer and event handler; the dashboard itself is
        /// initialized only once the form is shown.
        /// </summary>
        public MainForm()
        {
            Text = "TORTELIN — Hangar & CCU · 0.3.48";
            Width = 1400;
            Height = 940;
            MinimumSize = new Size(850, 650);
            StartPosition = FormStartPosition.CenterScreen;
            // Closes the form before showing the notice; FormClosing then records any interrupted
            // import before the message box appears.
            betaExpiryTimer.Tick += (s, e) =>
            {
                if (BetaExpiry.IsExpired(DateTime.UtcNow))
                {
                    betaExpiryTimer.Stop();
                    Close();
                    MessageBox.Show("Cette version bêta TORTELIN Hangar CCU a expiré le 29 octobre 2026.\nContactez NovaPilot sur Discord pour obtenir la nouvelle version.\n\nVotre hangar et vos chaînes enregistrées sont conservés sur ce PC.", "Bêta TORTELIN terminée");
                }
            };
            betaExpiryTimer.Start();
            BackColor = Color.FromArgb(14, 20, 28);
            AutoScaleMode = AutoScaleMode.Dpi;
            store = new StateStore(data);
            Controls.Add(dashboard);
            // Another process can hand over a chain id by writing it to open-chain.txt; the tick
            // forwards it as an openChain message, deletes the file and brings the window forward.
            // The file stays untouched until the dashboard is ready and showing a dashboard URL,
            // and an exception, for example a file still being written, only skips this tick so
            // the next one retries.
            deepLinkTimer.Tick += (s, e) =>
            {
                try
                {
                    string requestPath = Path.Combine(data, "open-chain.txt");
                    if (!dashboardReady || !File.Exists(requestPath) || dashboard.CoreWebView2 == null || !UrlPolicy.Dashboard(dashboard.CoreWebView2.Source)) return;
                    string id = File.ReadAllText(requestPath);
                    // Content over 1000 characters is deleted without being forwarded.
                    if (id.Length > 1000) { File.Delete(requestPath); return; }
                    dashboard.CoreWebView2.PostWebMessageAsJson(Json.Encode(new { type = "openChain", chainId = id }));
                    File.Delete(requestPath);
                    if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                    Show();
                    Activate();
                }
                catch
                {
                }
            };
            deepLinkTimer.Start();
            Shown += async (s, e) => await InitializeDashboard();
            sessionTimer.Tick += OnSessionTick;
            // Polls window.__tortelinStatus while scanning; a null status is skipped for this
            // tick, an error field ends the import, and a non-empty message refreshes the
            // 75-second watchdog and the progress text.
            timer.Tick += async (s, e) =>
            {
                if (!scanning) return;
                try
                {
                    await EnsureRunning();
                    string json = await rsi.CoreWebView2.ExecuteScriptAsync("JSON.stringify(window.__tortelinStatus||null)");
                    object result = Json.Parse(json);
                    if (result == null) return;
                    if (Json.Text(result, "error").Length > 0) throw new Exception(Json.Text(result, "error"));
                    // Records the page's loggedIn and hangarReady flags in the store on every
                    // poll, message or not.
                    store.SetProbe(Json.Truthy(result, "loggedIn"), Json.Truthy(result, "hangarReady"));
                    string browserMessage = Json.Text(result, "message");
                    if (browserMessage.Length > 0)
                    {
                        importLastMessageUtc = DateTime.UtcNow;
                        // The page count is taken from the stored progress, so a status message
                        // keeps the count the last snapshot set.
                        store.Progress("running", browserMessage, Pages());
                        Notify(false);
                    }
                }
                catch (Exception ex)
                {
                    FinishError(ex.Message);
                }
            };
            // closing is set first, so the RSI window's own FormClosing stops hiding itself and
            // the form can be disposed; an import in flight is written as an error and saved, and
            // a failed save does not block closing.
            FormClosing += (s, e) =>
            {
                closing = true;
                betaExpiryTimer.Stop();
                deepLinkTimer.Stop();
                timer.Stop();
                if (pending || scanning)
                {
                    store.Progress("error", "L'application a été fermée pendant l'import. Le dernier inventaire complet est conservé.", Pages());
                    try { store.Save(); } catch { }
                }
                sessionTimer.Stop();
                if (identityForm != null)
                    identityForm.Dispose();
                if (rsiForm != null)
                    rsiForm.Dispose();
            };
        }

        /// <summary>
        /// Creates the dashboard browser in its own user data folder, locks it down, wires the host
        /// object and message handler, maps the assets folder, then loads the dashboard, refreshes
        /// the catalog and probes the account before marking it ready. Any failure is shown in a
        /// message box and leaves dashboardReady false, so deep-link requests stay queued.
        /// </summary>
        private async Task InitializeDashboard()
        {
            try
            {
                CoreWebView2EnvironmentOptions options = new CoreWebView2EnvironmentOptions();
                options.AdditionalBrowserArguments = "--disable-background-networking";
                // A null browser folder uses the installed runtime; the "WebView2" folder is
                // distinct from the RSI window's "WebView2RSI" folder, so the two profiles share
                // no cookies.
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(data, "WebView2"), options);
                await dashboard.EnsureCoreWebView2Async(env);
                dashboard.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                dashboard.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = false;
                dashboard.CoreWebView2.Settings.AreDevToolsEnabled = false;
                dashboard.CoreWebView2.Settings.IsStatusBarEnabled = false;
                dashboard.CoreWebView2.Settings.IsZoomControlEnabled = false;
                // The dashboard can navigate only to URLs UrlPolicy.Dashboard accepts; everything
                // else is cancelled.
                dashboard.CoreWebView2.NavigationStarting += (s, e) => { if (!UrlPolicy.Dashboard(e.Uri)) e.Cancel = true; };
                // Every permission is denied except clipboard read requested by a dashboard URL,
                // which keeps the default answer.
                dashboard.CoreWebView2.PermissionRequested += (s, e) => { if (e.PermissionKind != CoreWebView2PermissionKind.ClipboardRead || !UrlPolicy.Dashboard(e.Uri)) e.State = CoreWebView2PermissionState.Deny; };
                dashboard.CoreWebView2.DownloadStarting += (s, e) => e.Cancel = true;
                // Exposes HostBridge to page script as "tortelin", a second path into this form
                // next to the JSON messages handled by OnUiMessage.
                dashboard.CoreWebView2.AddHostObjectToScript("tortelin", new HostBridge(this));
                dashboard.WebMessageReceived += OnUiMessage;
                // A catalog.json in the data folder is adopted into the store once; it is deleted
                // only when adoption succeeds, so a rejected file is tried again on the next
                // start.
                if (File.Exists(Path.Combine(data, "catalog.json")) && store.AdoptGoodCatalog(Json.Parse(File.ReadAllText(Path.Combine(data, "catalog.json"))), null))
                {
                    File.Delete(Path.Combine(data, "catalog.json"));
                    store.Save();
                }
                // Discarded task: navigation below does not wait for this storage cleanup to
                // finish.
                _ = dashboard.CoreWebView2.Profile.ClearBrowsingDataAsync(SiteStorage);
                dashboard.CoreWebView2.SetVirtualHostNameToFolderMapping("tortelin.local", assets, CoreWebView2HostResourceAccessKind.Allow);
                dashboard.CoreWebView2.Navigate(UrlPolicy.DashboardUrl);
                // dashboardReady is set after the catalog refresh and the optional probe, so deep
                // links wait for both.
                await RefreshCatalog();
                if (connectionStatus != "connected") ProbeAccount();
                dashboardReady = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "L’interface TORTELIN n’a pas pu s’ouvrir : " + ex.Message, "TORTELIN", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds the RSI window on first use and reuses it afterwards; with show false the window
        /// stays hidden. The browser lives in a separate form whose close button only hides it, so
        /// the signed-in session survives until the app closes.
        /// </summary>
        private async Task EnsureRsi(bool show = true)
        {
            if (rsi != null && rsi.CoreWebView2 != null)
            {
                if (show)
                    rsiForm.Show();
                return;
            }
            // A concurrent call during creation fails loudly rather than building a second window
            // over the shared fields.
            if (initializingRsi)
                throw new Exception("RSI est déjà en cours d’ouverture. Attends quelques secondes et réessaie.");
            initializingRsi = true;
            rsiForm = new Form();
            rsiForm.Text = "TORTELIN — RSI";
            rsiForm.Width = 1500;
            rsiForm.Height = 980;
            rsiForm.StartPosition = FormStartPosition.CenterParent;
            // Hiding instead of closing keeps the browser and its session; only after the main
            // form sets closing does the close go through.
            rsiForm.FormClosing += (s, e) =>
            {
                if (!closing)
                {
                    e.Cancel = true;
                    rsiForm.Hide();
                }
            };
            Panel bar = new Panel();
            bar.Dock = DockStyle.Top;
            bar.Height = 34;
            bar.BackColor = Color.FromArgb(12, 20, 29);
            Button back = new Button(); back.Text = "←"; back.Left = 6; back.Top = 4; back.Width = 28; back.Height = 27;
            Button forward = new Button(); forward.Text = "→"; forward.Left = 37; forward.Top = 4; forward.Width = 28; forward.Height = 27;
            Button refresh = new Button(); refresh.Text = "↻"; refresh.Left = 68; refresh.Top = 4; refresh.Width = 28; refresh.Height = 27;
            Button cache = new Button(); cache.Text = "Retirer le cache"; cache.Left = 104; cache.Top = 4; cache.Width = 128; cache.Height = 27; cache.BackColor = Color.FromArgb(92, 57, 24); cache.ForeColor = Color.White; cache.FlatStyle = FlatStyle.Flat;
            Button discord = new Button(); discord.Text = "Discord"; discord.Left = 240; discord.Top = 4; discord.Width = 78; discord.Height = 27; discord.BackColor = Color.FromArgb(88, 101, 242); discord.ForeColor = Color.White; discord.FlatStyle = FlatStyle.Flat;
            // Shows the URL of each navigation attempt, or the current wait message followed by
            // the page URL from UpdateImportWait.
            address = new Label(); address.AutoEllipsis = true; address.ForeColor = Color.FromArgb(180, 200, 218); address.Left = 326; address.Top = 8; address.Width = 400; address.Height = 20;
            bar.Controls.Add(back); bar.Controls.Add(forward); bar.Controls.Add(refresh); bar.Controls.Add(cache); bar.Controls.Add(discord); bar.Controls.Add(address);
            rsiForm.Controls.Add(bar);
            rsi = new WebView2();
            rsi.Dock = DockStyle.Fill;
            rsiForm.Controls.Add(rsi);
            back.Click += delegate(object s, EventArgs e) { if (rsi.CanGoBack) rsi.GoBack(); };
            forward.Click += delegate(object s, EventArgs e) { if (rsi.CanGoForward) rsi.GoForward(); };
            refresh.Click += delegate(object s, EventArgs e) { rsi.Reload(); };
            // Clears RSI data on demand. An import in flight is stopped first: flags are reset
            // before awaiting so status polls and messages stop acting, then the scanner is
            // aborted with the saved run id and the run is recorded as cancelled. The button stays
            // disabled until the cleanup and its message box finish.
            clearRsiCache = async delegate()
            {
                cache.Enabled = false;
                // Captured before the flags are reset, because job is cleared in the next step.
                bool wasScanning = scanning || pending;
                string interruptedRun = wasScanning ? job : "";
                try
                {
                    if (wasScanning)
                    {
                        pending = false;
                        scanning = false;
                        job = "";
                        timer.Stop();
                        await AbortScanner(interruptedRun);
                        store.Progress("cancelled", "Import interrompu avant nettoyage du cache RSI.", Pages());
                        Notify(true);
                    }
                    // Both browsers are cleaned, the dashboard too; a view not yet created is
                    // skipped.
                    foreach (WebView2 view in new[] { dashboard, rsi })
                    {
                        if (view == null || view.CoreWebView2 == null) continue;
                        // While a scan was running, the RSI view gets a narrower cleanup than the
                        // whole profile cleared in every other case. Cookies are deleted in both cases.
                        if (view == rsi && wasScanning) await view.CoreWebView2.Profile.ClearBrowsingDataAsync(SiteStorage | CoreWebView2BrowsingDataKinds.ServiceWorkers | CoreWebView2BrowsingDataKinds.CacheStorage | CoreWebView2BrowsingDataKinds.DiskCache);
                        else await view.CoreWebView2.Profile.ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds.AllProfile);
                        view.CoreWebView2.CookieManager.DeleteAllCookies();
                    }
                    // Reload lets RSI show its login again with the emptied cookies.
                    rsi.Reload();
                    MessageBox.Show(rsiForm, "Cache et cookies RSI retirés. RSI va recharger sa page ; reconnecte-toi si demandé. Le dernier inventaire complet est conservé.", "TORTELIN");
                }
                catch (Exception ex)
                {
                    MessageBox.Show(rsiForm, "Le nettoyage du cache a échoué : " + ex.Message, "TORTELIN", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                finally
                {
                    cache.Enabled = true;
                }
            };
            // The returned task is dropped; the delegate reports its own failures in message
            // boxes.
            cache.Click += delegate(object s, EventArgs e) { clearRsiCache(); };
            discord.Click += delegate(object s, EventArgs e) { Process.Start(DiscordInvite); };
            // The label is updated before the policy check, so it also shows URLs that were then
            // refused; only URLs UrlPolicy.App accepts load.
            rsi.NavigationStarting += (s, e) =>
            {
                address.Text = e.Uri;
                if (!UrlPolicy.App(e.Uri)) e.Cancel = true;
            };
            // On every URL change the scanner resources are applied again, with the scanning
            // variant on top while a scan runs, and a hangar page triggers an account probe. All
            // failures here are swallowed so one bad page does not stop later events.
            rsi.SourceChanged += async (s, e) =>
            {
                try
                {
                    await ApplyScannerResources(false);
                    if (scanning) await ApplyScannerResources(true);
                    if (rsi.CoreWebView2 != null && UrlPolicy.Hangar(rsi.CoreWebView2.Source))
                        await ProbeAccount();
                }
                catch { }
            };
            // Folders listed by UserDataFolder.RemoveLegacy are deleted first; if any removal
            // fails, a folder named after the process id, such as WebView2RSI-4812, is used so the
            // browser does not start in a locked folder.
            string root = Path.Combine(data, "WebView2RSI");
            try
            {
                foreach (UserDataFolder folder in UserDataFolder.RemoveLegacy(root, UserDataFolder.Current)) folder.RemoveIfExists();
            }
            catch
            {
                root = Path.Combine(data, "WebView2RSI-" + Process.GetCurrentProcess().Id);
            }
            // rsiRoot keeps the folder chosen above for this process.
            rsiRoot = root;
            try
            {
                CoreWebView2Environment env = await RsiEnvironment();
                await rsi.EnsureCoreWebView2Async(env);
            }
            catch
            {
                // A failed creation clears the flag, so a later call can try again.
                initializingRsi = false;
                throw;
            }
            rsi.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            rsi.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = false;
            rsi.CoreWebView2.Settings.IsScriptEnabled = true;
            rsi.CoreWebView2.Settings.IsStatusBarEnabled = false;
            // After each page's DOM is ready, resources are applied again; during a scan the page
            // is kept on the hangar, and otherwise a hangar page triggers an account probe.
            rsi.CoreWebView2.DOMContentLoaded += async (s, e) =>
            {
                try { await ApplyScannerResources(false); } catch { }
                if (scanning)
                {
                    // If the page drifted off the hangar during a scan, it is sent to the upgrade
                    // page. A page is never navigated to itself, as that load would end here again:
                    // a reloaded hangar page stays, and the status timer re-establishes the scanner.
                    string target = UrlPolicy.Hangar(rsi.CoreWebView2.Source) ? rsi.CoreWebView2.Source : UpgradeUrl;
                    if (target != rsi.CoreWebView2.Source)
                        rsi.CoreWebView2.Navigate(target);
                    return;
                }
                if (UrlPolicy.Hangar(rsi.CoreWebView2.Source))
                    await ProbeAccount();
            };
            // Moves a pending import forward once the hangar page has finished loading; the 250 ms
            // pause is followed by a fresh check of every condition, since a scan, probe or close
            // may have started during it.
            rsi.CoreWebView2.NavigationCompleted += async (s, e) =>
            {
                if (!pending || scanning || probing || closing || rsi.CoreWebView2 == null || !UrlPolicy.Hangar(rsi.CoreWebView2.Source))
                    return;
                await Task.Delay(250);
                if (pending && !scanning && !probing && !closing && rsi.CoreWebView2 != null && UrlPolicy.Hangar(rsi.CoreWebView2.Source))
                    await ProbeAccountForImport();
            };
            // Popups never open a window: an allowed URL loads in the same view, any other is
            // dropped, and the request is always marked handled.
            rsi.CoreWebView2.NewWindowRequested += (s, e) => { if (UrlPolicy.App(e.Uri)) rsi.CoreWebView2.Navigate(e.Uri); e.Handled = true; };
            // Same permission rule as the dashboard, judged by UrlPolicy.App instead.
            rsi.CoreWebView2.PermissionRequested += (s, e) => { if (e.PermissionKind != CoreWebView2PermissionKind.ClipboardRead || !UrlPolicy.App(e.Uri)) e.State = CoreWebView2PermissionState.Deny; };
            rsi.CoreWebView2.DownloadStarting += (s, e) => e.Cancel = true;
            rsi.CoreWebView2.WebMessageReceived += OnRsiMessage;
            // OnRsiProcessFailed handles a crashed browser process for the RSI view.
            rsi.CoreWebView2.ProcessFailed += OnRsiProcessFailed;
            // Each new RSI window starts on the upgrade page, not on the hangar.
            rsi.CoreWebView2.Navigate(UpgradeUrl);
            if (show)
                rsiForm.Show();
            // initializingRsi is cleared here on success, and above when the browser creation fails.
            initializingRsi = false;
            // This handler runs next to OnSessionTick on every tick; when idle on a hangar page it
            // rechecks the identity once identityCheckedUtc is 120 seconds old, which only
            // ProbeAccountForImport updates.
            sessionTimer.Interval = 2000;
            sessionTimer.Tick += async (s, e) =>
            {
                if (closing || scanning || accountProbing || loggingOut || rsi == null || rsi.CoreWebView2 == null || !UrlPolicy.Hangar(rsi.CoreWebView2.Source))
                    return;
                if ((DateTime.UtcNow - identityCheckedUtc).TotalSeconds >= 120)
                    await ProbeAccount();
            };
            sessionTimer.Start();
        }

        /// <summary>
        /// Reads progress.pages from the state as text; a missing or non-numeric value gives 0.
        /// </summary>
        private int Pages()
        {
            int value;
            return int.TryParse(Json.Text(Json.Get(store.State, "progress"), "pages"), out value) ? value : 0;
        }

        /// <summary>
        /// Saves first when asked, then sends a bare stateChanged message with no data; nothing is
        /// sent unless the dashboard is on a dashboard URL.
        /// </summary>
        private void Notify(bool save)
        {
            if (save) store.Save();
            if (dashboard.CoreWebView2 != null && UrlPolicy.Dashboard(dashboard.CoreWebView2.Source)) dashboard.CoreWebView2.PostWebMessageAsJson(Json.Encode(new { type = "stateChanged" }));
        }

        /// <summary>
        /// Answers one dashboard request by echoing its id; each call site fills either result or
        /// error and leaves the other null. The answer is dropped if the dashboard has left its own
        /// URLs.
        /// </summary>
        private void Reply(string id, object result, string error)
        {
            if (dashboard.CoreWebView2 != null && UrlPolicy.Dashboard(dashboard.CoreWebView2.Source)) dashboard.CoreWebView2.PostWebMessageAsJson(Json.Encode(new { id, result, error }));
        }

        /// <summary>
        /// Entry point for dashboard requests. Messages from other origins are ignored, messages
        /// without a method go to Receive, and the rest are dispatched by method name;
        /// deleteProfile and the import and warbond commands answer on their own, every other
        /// command yields one result for a shared Reply. Any exception is answered as an error if
        /// the message can be parsed again for its id; otherwise no answer is sent.
        /// </summary>
        private async void OnUiMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            if (!UrlPolicy.Dashboard(e.Source))
                return;
            string method = "";
            try
            {
                Dictionary<string, object> request = Json.Parse(e.WebMessageAsJson);
                string id = Json.Text(request, "id");
                method = Json.Text(request, "method");
                if (method.Length == 0) { Receive(sender, e); return; }
                // A missing payload becomes an empty map so handlers can read fields without null
                // checks.
                object payload = Json.Get(request, "payload") ?? new Dictionary<string, object>();
                if (method == "deleteProfile")
                {
                    try { store.DeleteProfile(); Reply(id, new { ok = true }, null); }
                    catch (Exception ex) { Reply(id, null, ex.Message); }
                    return;
                }
                // For these commands a failure is answered as an error and, for all but probe,
                // also written into the import progress and saved, so the dashboard shows it even
                // after the reply.
                if (method == "start" || method == "retry" || method == "probe" || method == "warbondCheck" || method == "currentWarbondOffers" || method == "warbondSend")
                {
                    // probe starts ProbeAccount without awaiting it and answers from the status
                    // held before that probe finishes: "disconnected" maps to "login", any other
                    // status to "ready". start and retry await TryStart and return the progress
                    // entry.
                    try { if (method == "warbondCheck") Reply(id, await CheckWarbonds(payload), null); else if (method == "currentWarbondOffers") Reply(id, await FetchCurrentWarbondOffers(), null); else if (method == "warbondSend") { if (sendingWarbond) throw new Exception("Un envoi de bon est déjà en cours."); try { Reply(id, await SendWarbondMail(Json.Text(payload, "id")), null); } finally { sendingWarbond = false; } } else if (method == "probe") { ProbeAccount(); Reply(id, new { status = (connectionStatus == "disconnected" ? "login" : "ready") }, null); } else { await TryStart(); Reply(id, new { message = store.State["progress"] }, null); } }
                    catch (Exception ex) { if (method != "probe") store.Progress("error", "L’import n’a pas pu démarrer : " + ex.Message, Pages()); Notify(true); Reply(id, null, ex.Message); }
                    return;
                }
                object result;
                // The state object itself is returned and is serialized by Json.Encode in Reply.
                if (method == "state") result = store.State;
                else if (method == "marketPrices") result = await ResolveWarbondOffers(payload);
                else if (method == "euroPricing") result = await GetEuroPricing();
                else if (method == "getMail") result = PublicMailConfig();
                else if (method == "testMail") { if (sendingWarbond) throw new Exception("Un envoi utilise temporairement le serveur. Réessaie dans quelques secondes."); sendingWarbond = true; try { await SendMail(PublicMailConfig(), "iFCAP", "TORTELIN — test d’envoi iFCAP", "Test d’envoi TORTELIN / iFCAP réussi.\r\nAucun contrat RSI n’a été traité.", false); } finally { sendingWarbond = false; } result = new { ok = true }; }
                else if (method == "saveMail") { SaveMailConfig(Json.Get(payload, "config")); result = new { ok = true }; }
                else if (method == "captureScreenshot") result = await CaptureScreenshot();
                else if (method == "clearRsiCache") result = await ClearRsiCache();
                else if (method == "discord") { Process.Start(DiscordInvite); result = new { ok = true }; }
                else if (method == "viewScreenshot") { ViewScreenshot(Json.Text(Json.Get(payload, "source"), "dataUrl")); result = new { ok = true }; }
                else if (method == "deleteScreenshot") result = DeleteScreenshot(Json.Text(Json.Get(payload, "source"), "dataUrl"));
                else if (method == "exportFeedback") result = new { ok = ExportFeedback(FeedbackText(request)) };
                else if (method == "exportSnapshot" || method == "exportCsv" || method == "exportPng") { Export(Json.Map(payload)); result = new { ok = true }; }
                else if (method == "importSnapshot") result = store.ImportSnapshot();
                else if (method == "importCatalog") result = store.ImportCatalog();
                else throw new Exception("Commande inconnue.");
                // Every branch that did not throw reaches this single reply.
                Reply(id, result, null);
            }
            catch (Exception ex)
            {
                try
                {
                    Dictionary<string, object> request = Json.Parse(e.WebMessageAsJson);
                    Reply(Json.Text(request, "id"), null, ex.Message);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Reads the player profile through a script run in the RSI page; an error field in its
        /// result is rethrown. The handle is displayName, or mainEnlisted when that is empty, and
        /// an account with neither is refused; the avatar may be empty.
        /// </summary>
        private async Task<object> ReadPlayerProfileFromPage()
        {
            string json = await rsi.CoreWebView2.ExecuteScriptAsync(AssetBrowserScript("api/v1/hangar/user-profile", "{}"));
            object parsed = Json.Parse(json);
            if (Json.Text(parsed, "error").Length > 0) throw new Exception(Json.Text(parsed, "error"));
            object user = Json.Get(Json.Get(parsed, "data"), "user");
            string handle = Json.Text(user, "displayName");
            if (handle.Length == 0) handle = Json.Text(user, "mainEnlisted");
            if (handle.Length == 0) throw new Exception("Compte RSI sans pseudonyme principal.");
            return new { handle = handle, avatar = Json.Text(user, "avatar") };
        }

        /// <summary>
        /// Refreshes the catalog from the RSI page when none is accepted yet or a refresh is due. A
        /// complete catalog status is adopted and saved; an unfinished one switches the form into
        /// scanning mode with a 1.2-second poll and returns with the status left in the page. In
        /// every other outcome the finally block stops the timer and deletes the page's status
        /// variable.
        /// </summary>
        private async Task RefreshCatalogFromPage()
        {
            // Resources are applied only when a refresh is needed; failures there are ignored and
            // the status read below still runs.
            bool needsScript = !store.CatalogAccepted || store.ShouldRefreshCatalog(DateTime.UtcNow);
            if (needsScript) try { await ApplyScannerResources(false); } catch { }
            if (!needsScript || rsi == null || rsi.CoreWebView2 == null) return;
            try
            {
                string json = await rsi.CoreWebView2.ExecuteScriptAsync("JSON.stringify(window.__tortelinCatalogStatus||null)");
                object parsed = Json.Parse(json);
                if (parsed != null && Json.Text(parsed, "error").Length == 0)
                {
                    object catalog = Json.Get(parsed, "catalog");
                    if (Json.Text(catalog, "phase") == "complete" && catalog != null)
                    {
                        if (store.AdoptGoodCatalog(catalog, null))
                        {
                            store.Save();
                            await ApplyScannerResources(false);
                        }
                    }
                    else
                    {
                        await ApplyScannerResources(false);
                        // Setting scanning before returning is what makes the finally block keep
                        // the timer and the page status alive.
                        scanning = true;
                        timer.Interval = 1200;
                        timer.Start();
                        await EnsureRunning();
                        return;
                    }
                }
            }
            finally
            {
                if (!scanning)
                {
                    timer.Stop();
                    try { await rsi.CoreWebView2.ExecuteScriptAsync("delete window.__tortelinCatalogStatus;"); } catch { }
                }
            }
        }

        /// <summary>
        /// Starts an import unless one is already pending or scanning. Away from the hangar it goes
        /// through BeginImport, which loads the pledges page. On a hangar page it resets the clocks
        /// without a job id and probes right away; there, an unchanged account with an inventory
        /// completes at once, and otherwise BeginImport creates the job and its navigation probes
        /// again, which then reaches Evaluate.
        /// </summary>
        private async Task TryStart()
        {
            if (pending || scanning)
                return;
            pending = true;
            // Away from the hangar no probe can move the import on, so it is opened there.
            if (rsi == null || rsi.CoreWebView2 == null || !UrlPolicy.Hangar(rsi.CoreWebView2.Source))
            {
                await BeginImport(true);
                return;
            }
            probingJob = "";
            importStartedUtc = DateTime.UtcNow;
            importLastMessageUtc = importStartedUtc;
            hangarWaitUtc = DateTime.MinValue;
            store.Progress("starting", "Vérification de votre compte RSI…", 0);
            Notify(false);
            // The window exists here, because the branch above handles the case without an RSI
            // view.
            rsiForm.Show();
            await ProbeAccountForImport();
        }

        /// <summary>
        /// Handles two kinds of message from the RSI page, both only from hangar pages while the
        /// view is on one. An account report under 4096 characters goes to ApplyAccount, unless a
        /// logout is running; one that fails to parse falls through. Scan messages are taken only
        /// while scanning, up to 20 MiB, 20,971,520 characters, and only for the current job on the
        /// scan channel.
        /// </summary>
        private void OnRsiMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            if (!loggingOut && rsi != null && UrlPolicy.Hangar(e.Source) && UrlPolicy.Hangar(rsi.CoreWebView2.Source) && e.WebMessageAsJson.Length < 4096)
            {
                try
                {
                    Dictionary<string, object> account = Json.Parse(e.WebMessageAsJson);
                    if (Json.Text(account, "channel") == "TORTELIN_ACCOUNT")
                    {
                        ApplyAccount(account);
                        return;
                    }
                }
                catch { }
            }
            if (!scanning || !UrlPolicy.Hangar(e.Source) || !UrlPolicy.Hangar(rsi.CoreWebView2.Source) || e.WebMessageAsJson.Length > 20 * 1024 * 1024)
                return;
            try
            {
                Dictionary<string, object> message = Json.Parse(e.WebMessageAsJson);
                if (Json.Text(message, "jobId") != job || Json.Text(message, "channel") != "TORTELIN_SCAN")
                    return;
                string type = Json.Text(message, "type");
                string text = Json.Text(message, "message");
                // Unknown types return before the watchdog is touched, so they do not keep a
                // silent scan alive.
                if (type != "progress" && type != "complete" && type != "error" && type != "cancelled")
                    return;
                importLastMessageUtc = DateTime.UtcNow;
                // A message text over 2000 characters ends the whole import through the catch
                // below.
                if (text.Length > 2000) throw new Exception("Message RSI trop long.");
                object snapshot = Json.Get(message, "snapshot");
                // Each snapshot is stored as it arrives; the second argument marks the final one
                // of a complete run.
                if (snapshot != null)
                    store.ApplySnapshot(snapshot, type == "complete");
                int pages = Pages();
                // int.TryParse sets pages to 0 when it fails, so a snapshot without a readable
                // pages field resets the count to 0 rather than keeping the previous one.
                if (snapshot != null)
                    int.TryParse(Json.Text(snapshot, "pages"), out pages);
                if (type == "progress") store.Progress("running", text, pages);
                else if (type == "complete") { scanning = false; job = ""; store.Progress("complete", text, pages); }
                else if (type == "error" || type == "cancelled") { scanning = false; job = ""; store.Progress(type, text, pages); }
                else return;
                if (!scanning) timer.Stop();
                // Every accepted message is saved, not just the final one.
                Notify(true);
            }
            catch (Exception ex)
            {
                FinishError("L'import a été interrompu : " + ex.Message);
            }
        }

        /// <summary>
        /// Common failure exit: it clears pending, scanning and job, stops the poll timer, asks the
        /// page to abort the old run without awaiting, and records the message as an error. A
        /// failed save is shown in a message box instead of propagating into the caller, which is
        /// often an event handler.
        /// </summary>
        private void FinishError(string message)
        {
            // Read before job is cleared, so the abort request names the run that was interrupted.
            string interruptedRun = job;
            pending = false;
            scanning = false;
            job = "";
            timer.Stop();
            _ = AbortScanner(interruptedRun);
            store.Progress("error", message, Pages());
            try
            {
                Notify(true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "La sauvegarde a échoué : " + ex.Message, Text);
            }
        }

        /// <summary>
        /// Takes payload.content from the request; blank text or more than 64000 characters is
        /// refused with an exception.
        /// </summary>
        private static string FeedbackText(Dictionary<string, object> request)
        {
            string text = Json.Text(Json.Map(Json.Get(request, "payload")), "content");
            if (string.IsNullOrWhiteSpace(text) || text.Length > 64000) throw new Exception("Retour de test invalide ou trop long.");
            return text;
        }

        /// <summary>
        /// Writes the feedback text to a user-chosen file as UTF-8 with a byte order mark; returns
        /// false when the dialog is cancelled.
        /// </summary>
        private bool ExportFeedback(string content)
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Title = "Enregistrer mon retour bêta-testeur";
                dialog.Filter = "Retour bêta-testeur (*.txt)|*.txt";
                dialog.DefaultExt = "txt";
                dialog.FileName = "TORTELIN-retour-beta-" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt";
                dialog.OverwritePrompt = true;
                dialog.RestoreDirectory = true;
                if (dialog.ShowDialog(this) != DialogResult.OK) return false;
                File.WriteAllText(dialog.FileName, content, new UTF8Encoding(true));
                return true;
            }
        }

        /// <summary>
        /// Checks then saves a dashboard export in json, csv or png form. JSON must pass snapshot
        /// validation; PNG arrives as base64, must start with the PNG signature and decode as an
        /// image of at most 32,000,000 pixels. Checks run before the dialog opens, so invalid
        /// content never prompts; a cancelled dialog writes nothing and returns normally.
        /// </summary>
        private void Export(Dictionary<string, object> request)
        {
            string format = Json.Text(request, "format");
            string content = Json.Text(request, "content");
            // The limit is on the text received: 28 MiB, 29,360,128 characters, for base64 PNG and
            // 18 MiB, 18,874,368, for the other formats.
            int max = (format == "png" ? 28 : 18) * 1024 * 1024;
            if ((format != "json" && format != "csv" && format != "png") || content.Length > max) throw new Exception("Export non valide.");
            if (format == "json") Json.ValidateSnapshot(Json.Parse(content));
            byte[] image = null;
            if (format == "png")
            {
                image = Convert.FromBase64String(content);
                if (image.Length < 24 || image[0] != 137 || image[1] != 80 || image[2] != 78 || image[3] != 71) throw new Exception("Image PNG invalide.");
                using (MemoryStream memory = new MemoryStream(image))
                using (Image probedImage = Image.FromStream(memory))
                {
                    // The long cast keeps the product from overflowing int; 8000 by 4000 is
                    // exactly 32,000,000 and passes, 8000 by 4001 is refused.
                    if ((long)probedImage.Width * probedImage.Height > 32000000L) throw new Exception("Poster trop grand.");
                }
            }
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = format == "png" ? "Poster TORTELIN (*.png)|*.png" : format == "json" ? "Inventaire TORTELIN (*.json)|*.json" : "Tableau CSV (*.csv)|*.csv";
                dialog.DefaultExt = format;
                dialog.FileName = "TORTELIN-hangar-" + DateTime.Now.ToString("yyyy-MM-dd") + "." + format;
                dialog.OverwritePrompt = true;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    if (image != null)
                    {
                        using (MemoryStream memory = new MemoryStream(image))
                        using (Bitmap bitmap = new Bitmap(memory))
                        {
                            // Only the text "300" gives 300 DPI; any other or missing value stores
                            // 96 in the re-encoded file.
                            float dpi = Json.Text(request, "dpi") == "300" ? 300 : 96;
                            bitmap.SetResolution(dpi, dpi);
                            bitmap.Save(dialog.FileName, System.Drawing.Imaging.ImageFormat.Png);
                        }
                    }
                    else File.WriteAllText(dialog.FileName, content, new UTF8Encoding(false));
                }
            }
        }

        /// <summary>
        /// This checks who is logged into RSI and decides what a pending import does next. If it is
        /// the same account, an inventory exists and no forced import was asked for, it finishes
        /// without scanning. Otherwise a pending import with a job moves on to Evaluate, which
        /// starts the scanner; one without a job starts BeginImport.
        /// </summary>
        private async Task ProbeAccountForImport()
        {
            // Leaves when another probe, a scan or a logout is running, or when the RSI view is
            // missing or off the hangar; the callers rely on this guard instead of checking
            // themselves.
            if (probing || scanning || accountProbing || loggingOut || rsi == null || rsi.CoreWebView2 == null || !UrlPolicy.Hangar(rsi.CoreWebView2.Source))
                return;
            probing = true;
            accountProbing = true;
            DateTime probeStarted = DateTime.UtcNow;
            string message = "Vérification du compte connecté dans RSI…";
            if (pending)
            {
                // The first probe of a pending import on a hangar page starts the 60-second hangar
                // clock; a later probe past that limit ends the import.
                if (hangarWaitUtc == DateTime.MinValue)
                    hangarWaitUtc = DateTime.UtcNow;
                else if ((DateTime.UtcNow - hangarWaitUtc).TotalSeconds > 60)
                {
                    // The flags are cleared before FinishError, because this early return skips
                    // the try block and its finally.
                    probing = false;
                    accountProbing = false;
                    FinishError("Connexion reconnue, mais le hangar RSI n’a pas pu être chargé en 60 secondes. Clique sur Ouvrir RSI pour terminer une éventuelle vérification, puis sur Réessayer.");
                    return;
                }
                store.Progress("starting", message, Pages());
                Notify(true);
            }
            ScriptResources assetResources = new ScriptResources(assets);
            try
            {
                string payload = await rsi.CoreWebView2.ExecuteScriptAsync(AssetBrowserScript("account/profile", "{}"));
                object parsed = Json.Parse(payload);
                if (loggingOut)
                    return;
                // A result on the wrong channel or with an error reloads the current page, at most
                // once per 20 seconds, and leaves the import waiting for the next probe.
                if (Json.Text(parsed, "channel") != "TORTELIN_ACCOUNT" || Json.Text(parsed, "error").Length > 0)
                {
                    if (DateTime.UtcNow - lastHangarNavigateUtc > TimeSpan.FromSeconds(20))
                    {
                        lastHangarNavigateUtc = DateTime.UtcNow;
                        rsi.CoreWebView2.Navigate(rsi.CoreWebView2.Source);
                    }
                    return;
                }
                ApplyAccount(parsed);
                // Only a connected account can move the import on; ApplyAccount has already
                // recorded any other status.
                if (Json.Text(parsed, "status") != "connected")
                    return;
                identityCheckedUtc = DateTime.UtcNow;
                object cached = Json.Get(store.State, "account");
                // Compared case-insensitively with the stored account. ApplyAccount stores the
                // handle when none was kept before, so a first sign-in counts as the same account;
                // a different handle never overwrites the stored one and makes this false.
                bool sameAccount = string.Equals(Json.Text(cached, "handle"), connectedHandle, StringComparison.OrdinalIgnoreCase);
                // Example: the same handle, an existing inventory and no forced import complete
                // the run without scanning, keeping the saved inventory.
                if (pending && sameAccount && store.HasInventory && !store.Forced)
                {
                    pending = false;
                    probingJob = "";
                    store.Progress("complete", "Compte RSI synchronisé. Ton inventaire enregistré est conservé.", Pages());
                    Notify(true);
                }
                else if (pending && job.Length > 0)
                {
                    // Evaluate takes the probing over; left set, its guard would refuse every
                    // later pass of this job once a pass found the hangar not ready.
                    probing = false;
                    await Evaluate();
                }
                else if (pending || (sameAccount && !store.HasInventory))
                {
                    await BeginImport(false);
                }
            }
            catch (Exception ex)
            {
                // Outside an import, probe failures are ignored; during one, the wait message
                // stays up until 180 seconds after the start, after which the import fails.
                if (pending)
                {
                    if (DateTime.UtcNow - importStartedUtc > TimeSpan.FromSeconds(180))
                        FinishError("La vérification automatique du compte RSI a échoué : " + ex.Message);
                    else
                        UpdateImportWait("Vérification RSI en cours. Terminez la connexion ou la validation dans une fenêtre RSI visible.");
                }
            }
            finally
            {
                probing = false;
                accountProbing = false;
                try { assetResources.Dispose(); } catch { }
                // A probe that returned within a second while the import is still pending is
                // retried after 950 ms, so quick failures poll about once a second instead of
                // leaving the import stalled.
                if (pending && !scanning && !closing && DateTime.UtcNow - probeStarted < TimeSpan.FromSeconds(1))
                {
                    try { await Task.Delay(950); } catch { }
                    if (pending && !scanning && !closing && rsi != null && rsi.CoreWebView2 != null && UrlPolicy.Hangar(rsi.CoreWebView2.Source))
                        await ProbeAccountForImport();
                }
            }
        }

        /// <summary>
        /// Runs the script in the RSI page and returns the JSON-encoded result that
        /// ExecuteScriptAsync yields.
        /// </summary>
        private async Task<string> ReadIdentityInRsiPage(string script)
        {
            return await rsi.CoreWebView2.ExecuteScriptAsync(script);
        }

        /// <summary>
        /// Normalizes an account report and stores it. Unknown statuses become "unknown"; a handle
        /// over 60 characters or with characters outside letters, digits, underscore and hyphen
        /// becomes "", and a connected report without a handle becomes "unknown", so "Pilot.One"
        /// ends as unknown. The state is saved and the dashboard notified only when status or
        /// handle changed.
        /// </summary>
        private void ApplyAccount(object parsed)
        {
            if (loggingOut || closing)
                return;
            string status = Json.Text(parsed, "status");
            string handle = Json.Text(parsed, "handle");
            if (status != "connected" && status != "disconnected" && status != "checking") status = "unknown";
            if (handle.Length > 60 || !System.Text.RegularExpressions.Regex.IsMatch(handle, "^[A-Za-z0-9_-]*$")) handle = "";
            if (status == "connected" && handle.Length == 0) status = "unknown";
            bool changed = connectionStatus != status || connectedHandle != handle;
            // Cached current offers belonging to another handle are dropped as soon as a different
            // account connects.
            if (status == "connected" && Json.Text(Json.Get(store.State, "currentWarbondOffers"), "owner") != handle)
                store.State["currentWarbondOffers"] = null;
            connectionStatus = status;
            connectedHandle = status == "connected" ? handle : "";
            if (status == "connected")
            {
                store.State["rsiLoggedOut"] = false;
                string oldHandle = Json.Text(Json.Get(store.State, "account"), "handle");
                // The stored account is written only when none is kept or the handle matches
                // case-insensitively, so the first signed-in account stays the reference.
                if (oldHandle.Length == 0 || string.Equals(oldHandle, handle, StringComparison.OrdinalIgnoreCase))
                    store.State["account"] = new { handle = handle, checkedAt = DateTime.UtcNow.ToString("o") };
            }
            if (changed)
                Notify(true);
        }

        private async Task LogoutRsi()
        {
            // Only a hangar page can call RSI's logout. Elsewhere, or with no RSI window yet, the
            // session is ended by clearing the RSI profile instead (EnableRsi).
            if (!loggingOut && (rsi == null || rsi.CoreWebView2 == null || !UrlPolicy.Hangar(rsi.CoreWebView2.Source)))
            {
                await EnableRsi();
                return;
            }
            if (loggingOut || rsi == null || rsi.CoreWebView2 == null || !UrlPolicy.Hangar(rsi.CoreWebView2.Source))
                return;
            // Logging out during a scan is refused with an exception, before any flag is changed.
            if (scanning)
                throw new Exception("Déconnecte RSI seulement après la fin de l’import.");
            ScriptResources resources = new ScriptResources(assets);
            // Set before the script runs, so account reports that arrive during the logout are
            // ignored.
            loggingOut = true;
            try
            {
                string json = await rsi.CoreWebView2.ExecuteScriptAsync(AssetBrowserScript("logout"));
                object parsed = Json.Parse(json);
                if (Json.Text(parsed, "error").Length > 0)
                    throw new Exception(Json.Text(parsed, "error"));
                // The 800 ms pause comes before the logged-out flag is stored and the disconnected
                // status applied.
                await Task.Delay(800);
                store.State["rsiLoggedOut"] = true;
                // ApplyAccount ignores accounts read while logging out; this one is the logout's own.
                loggingOut = false;
                ApplyAccount(new Dictionary<string, object> { { "status", "disconnected" }, { "handle", "" } });
                Notify(true);
                probingJob = "";
                // After logging out, the window goes back to the upgrade page.
                rsi.CoreWebView2.Navigate(UpgradeUrl);
            }
            finally
            {
                loggingOut = false;
                try { resources.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Normalizes a model name for matching: trimmed, lower-cased, with "aurora mk i "
        /// shortened; " Aurora MK I LN" gives "aurora ln", and null gives "".
        /// </summary>
        private static string ModelKey(string name)
        {
            return (name ?? "").Trim().ToLowerInvariant().Replace("aurora mk i ", "aurora ");
        }

        /// <summary>
        /// Reads a whole, non-negative number from a field; missing, fractional or negative values
        /// give -1, so "1500" gives 1500 while "12.5" and "-5" give -1. The same helper reads mail
        /// ports.
        /// </summary>
        private static int Price(object obj, string field)
        {
            int value;
            return int.TryParse(Json.Text(obj, field), out value) && value >= 0 ? value : -1;
        }

        /// <summary>
        /// Posts a JSON body through the market client to one of the two store URLs only; any
        /// status outside 200 to 299 throws.
        /// </summary>
        private async Task<string> PostStoreEndpoint(MarketClient client, string url, object body)
        {
            if (!UrlPolicy.Allowed(url) || (url != MarketUrl && url != CurrentStoreUrl)) throw new Exception("URL marché refusée.");
            MarketResponse answer = await client.PostJsonAsync(url, Json.Encode(body));
            if (answer.Status < 200 || answer.Status >= 300) throw new Exception("RSI a refusé la consultation des prix.");
            return answer.Text;
        }

        /// <summary>
        /// Sends a GraphQL query to the upgrade endpoint; a non-empty errors collection in the
        /// answer throws even when the HTTP status was a success.
        /// </summary>
        private async Task<object> QueryStoreEndpoint(MarketClient client, string query)
        {
            object parsed = Json.Parse(await PostStoreEndpoint(client, MarketUrl, new { query = query }));
            object errors = Json.Get(parsed, "errors");
            if (errors is System.Collections.IEnumerable && ((System.Collections.IEnumerable)errors).GetEnumerator().MoveNext()) throw new Exception("RSI a refusé la consultation des prix.");
            return parsed;
        }

        /// <summary>
        /// Checks each wanted ship against the RSI store. It reads the store product and takes its
        /// first available sku, normalizes up to 200 ships, queries their store equivalents in
        /// batches of 30, and turns each first match with an id and a price into an offer; the rest
        /// become warnings. Only one check runs at a time, and the guard is released in finally.
        /// </summary>
        private async Task<object> CheckWarbonds(object wanted)
        {
            if (checkingWarbonds)
                throw new Exception("Une vérification des bons RSI est déjà en cours.");
            checkingWarbonds = true;
            DateTime started = DateTime.UtcNow;
            try
            {
                if (!UrlPolicy.Hangar(rsi.CoreWebView2.Source))
                    throw new Exception("Ouvrez RSI dans le même PC pour autoriser une vérification officielle.");
                object raw = Json.Get(store.State, "offers");
                // Only an empty collection is refused here; a missing offers entry passes this
                // check.
                if (raw is System.Collections.ICollection && ((System.Collections.ICollection)raw).Count == 0)
                    throw new Exception("Aucune offre RSI n’est chargée pour le moment.");
                using (MarketClient client = new MarketClient(rsi, MarketUrl, CancellationToken.None))
                {
                    object product = Json.Parse(await PostStoreEndpoint(client, MarketUrl, new { query = "query StoreUxcatalogAvailabilityQuery(\n  $name: String!\n  $context: ContextInput\n  ) {\n  store(name: \"pledge\", browse: true) {\n    context(value: $context) {\n      pricing {\n        currency\n        exchangeRate\n        isTaxInclusive\n        taxRate\n      }\n    }\n    products(query: {slug: {eq: $name}}) {\n      id\n      title\n      skus {\n        id\n        title\n        available\n      }\n    }\n  }\n}", variables = new { name = "pledge" } }));
                    object item = Json.Get(Json.Get(Json.Get(Json.Get(product, "data"), "store"), "products"), 0);
                    if (item == null)
                        throw new Exception("Le bon d’achat RSI est introuvable ou temporairement indisponible.");
                    object sku = null;
                    foreach (object candidate in (System.Collections.IEnumerable)Json.Get(item, "skus"))
                    {
                        if (Json.Truthy(candidate, "available"))
                        {
                            sku = candidate;
                            break;
                        }
                    }
                    if (sku == null)
                        throw new Exception("RSI ne propose actuellement aucun achat compatible pour ce bon.");
                    List<KeyValuePair<string, int>> lines = new List<KeyValuePair<string, int>>();
                    // Each wanted entry becomes its normalized model and its price, with -1 when
                    // no valid price was given.
                    foreach (object ship in (System.Collections.IEnumerable)wanted)
                        lines.Add(new KeyValuePair<string, int>(ModelKey(Json.Text(ship, "model")), Price(ship, "price")));
                    if (lines.Count < 1 || lines.Count > 200)
                        throw new Exception("Aucun vaisseau éligible n’a pu être préparé.");
                    List<string> queries = new List<string>();
                    // Each batch aliases its lookups s0 to s29; 65 ships give three queries of 30,
                    // 30 and 5 lookups.
                    for (int start = 0; start < lines.Count; start += 30)
                    {
                        int count = Math.Min(30, lines.Count - start);
                        string selected = "";
                        for (int i = 0; i < count; i++)
                        {
                            selected += "s" + i + ": eqp_shopProductEquivalents(\n    context: {}\n    isShop: true\n    isConfig: true\n    isFpsConfig: false\n    query: {codes: {value: \"" + EscapeGraphQLString(lines[start + i].Key) + "\"}}\n  ) {\n    id\n    name\n    price\n    __typename\n  }\n";
                        }
                        queries.Add("query StoreUxcatalogProductEquivalentsQuery(\n $name: String!\n ) {\n store(name: $name, browse: true) {\n products {\n skus {\n id\n available\n }\n __typename\n }\n __typename\n }\n " + selected + "}");
                    }
                    List<object> pages = new List<object>();
                    string authorization = client.AddAuthorization(null);
                    List<Task<MarketResponse>>[] futures = new List<Task<MarketResponse>>[queries.Count];
                    for (int index = 0; index < queries.Count; index++)
                    {
                        // The first request waits for an authorization value, giving up 15 seconds
                        // after the check began.
                        while (authorization == null)
                        {
                            if ((DateTime.UtcNow - started).TotalSeconds > 15)
                                throw new Exception("RSI n’a pas fourni d’autorisation de consultation.");
                            await Task.Delay(20);
                        }
                        futures[index] = client.PreparePostJsonAsync(MarketUrl, Json.Encode(new { query = queries[index], variables = new { name = "pledge" } }), authorization, posts => posts.Select(post => post.Catch(fail => { if (fail is MarketAuthorizationExpiredException) posts.ForEach(task => Task.Run(() => task.ContinueWith(ignored => { })).ConfigureAwait(false)); throw fail; })).ToList());
                    }
                    // Answers are read in order; any status other than 200 fails the whole check.
                    for (int index = 0; index < queries.Count; index++)
                    {
                        MarketResponse answer = await futures[index][futures[index].Count - 1];
                        if (answer.Status == 200)
                            pages.Add(Json.Parse(answer.Text));
                        else
                            throw new Exception("RSI a refusé la vérification du bon.");
                        if (index + 1 < queries.Count)
                        {
                            // Between batches the next authorization comes from the previous
                            // answer, or from the page's stored value while within the 15 seconds.
                            string value = answer.ManagedAuthorization;
                            authorization = null;
                            if (value == null && (DateTime.UtcNow - started).TotalSeconds <= 15)
                                try
                                {
                                    value = Json.Text(Json.Parse(await rsi.ExecuteScriptAsync("(function(){try{return JSON.stringify({value:window.__tortelinStoreAuthorization||''})}catch(e){return JSON.stringify({value:''})}})()")), "value");
                                }
                                catch { value = null; }
                            authorization = client.AddAuthorization(value);
                        }
                    }
                    List<object> offers = new List<object>();
                    List<object> warnings = new List<object>();
                    int done = 0;
                    for (int page = 0; page < pages.Count; page++)
                    {
                        object data = Json.Get(pages[page], "data");
                        for (int i = 0; i < Math.Min(30, lines.Count - (page * 30)); i++)
                        {
                            done++;
                            object equivalents = Json.Get(data, "s" + i);
                            if (!(equivalents is System.Collections.IEnumerable) || !((System.Collections.IEnumerable)equivalents).GetEnumerator().MoveNext())
                            {
                                warnings.Add(new { model = (string)null, status = "unavailable", reason = "Cette offre n’est pas proposée dans la boutique RSI que TORTELIN peut vérifier pour l’instant.", sourceUrl = UpgradeUrl });
                                continue;
                            }
                            object matched = equivalents is System.Collections.IList && ((System.Collections.IList)equivalents).Count > 0 ? ((System.Collections.IList)equivalents)[0] : null;
                            int current = Price(matched, "price");
                            if (matched == null || Json.Text(matched, "id").Length == 0 || current < 0)
                            {
                                warnings.Add(new { model = (string)null, status = "unavailable", reason = "Ce vaisseau n’est pas proposé comme achat check-out RSI actuellement.", sourceUrl = UpgradeUrl });
                                continue;
                            }
                            // previousPledgePrice falls back to the current store price when the
                            // wanted entry had no valid price.
                            offers.Add(new { model = lines[page * 30 + i].Key, productId = Json.Text(matched, "id"), pledgePrice = current, previousPledgePrice = lines[page * 30 + i].Value >= 0 ? lines[page * 30 + i].Value : current, equivalentValue = current, available = Json.Truthy(sku, "available"), differenceExact = true, buyNow = true, skuId = Json.Text(sku, "id"), itemId = Json.Text(item, "id"), pricing = Json.Get(Json.Get(data, "pricing"), 0), timestamp = DateTime.UtcNow.ToString("o") });
                        }
                    }
                    // Warnings alone are not a result: without at least one offer the check fails.
                    if (offers.Count == 0)
                        throw new Exception("RSI a confirmé l’indisponibilité des offres locales vérifiables.");
                    return new { wallet = Json.Text(product, "timestamp"), quoteUuid = "store-" + Convert.ToString(Json.Get(Json.Get(Json.Get(Json.Get(product, "data"), "store"), "context"), "pricing").GetHashCode()), offers = offers, warnings = warnings };
                }
            }
            catch (Exception ex)
            {
                // An expired authorization gets a hint to open RSI again appended to its message.
                throw new Exception(ex.Message + (ex is MarketAuthorizationExpiredException ? " Ouvrez RSI puis réessayez." : ""));
            }
            finally
            {
                checkingWarbonds = false;
            }
        }

        /// <summary>
        /// Reads the store's pricing context and wraps it in the same shape as a check result: one
        /// zero-priced entry carrying the pricing and no warnings.
        /// </summary>
        private async Task<object> GetStorePricingContext()
        {
            try
            {
                using (MarketClient client = new MarketClient(rsi, CurrentStoreUrl, CancellationToken.None))
                {
                    string query = "query Pricing { store { context { pricing { currency exchangeRate isTaxInclusive taxRate } } } }";
                    return new { wallet = "", quoteUuid = "euro-pricing", offers = new[] { new { pricing = Json.Get(Json.Get(Json.Get(Json.Get(Json.Parse(await PostStoreEndpoint(client, CurrentStoreUrl, new { query = query })), "data"), "store"), "context"), "pricing"), pledgePrice = 0, differenceExact = true, model = "", available = true } }, warnings = new object[0] };
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message + (ex is MarketAuthorizationExpiredException ? " Ouvrez RSI puis réessayez." : ""));
            }
        }

        /// <summary>
        /// Converts cents with exchangeRate in ten-thousandths, adding taxRate, also in
        /// ten-thousandths, when the price is tax inclusive. Example: rate 9200 and tax 2000
        /// inclusive give 0.92 × 1.2 = 1.104, so 4500 cents become 4968 and print as "49,68 € TTC".
        /// </summary>
        private static string EuroMoney(int cents, object context)
        {
            object pricing = Json.Get(context, "pricing");
            decimal rate = Price(pricing, "exchangeRate") / 10000m;
            if (Json.Get(pricing, "isTaxInclusive") is bool && (bool)Json.Get(pricing, "isTaxInclusive"))
                rate *= 1m + Price(pricing, "taxRate") / 10000m;
            return (Math.Round(cents * rate, 0, MidpointRounding.AwayFromZero) / 100m).ToString("0.00", CultureInfo.GetCultureInfo("fr-FR")) + " € " + ((bool)Json.Get(pricing, "isTaxInclusive") ? "TTC" : "HT");
        }

        private string MailPath
        {
            get { return Path.Combine(data, "warbond-mail.json"); }
        }

        /// <summary>
        /// A missing, unreadable or invalid file gives an empty map, which MailReady then reports
        /// as not ready.
        /// </summary>
        private Dictionary<string, object> MailConfig()
        {
            try
            {
                return Json.Parse(File.ReadAllText(MailPath, Encoding.UTF8));
            }
            catch
            {
                return new Dictionary<string, object>();
            }
        }

        /// <summary>
        /// The password never leaves this form; the dashboard sees only whether a protected one is
        /// stored.
        /// </summary>
        private object PublicMailConfig()
        {
            Dictionary<string, object> config = MailConfig();
            return new { host = Json.Text(config, "host"), port = Price(config, "port"), from = Json.Text(config, "from"), user = Json.Text(config, "user"), ready = MailReady(config), passwordProtected = Json.Text(config, "passwordProtected").Length > 0 };
        }

        /// <summary>
        /// Host, sender and a positive port are enough; user and password are optional.
        /// </summary>
        private bool MailReady(object config)
        {
            return Json.Text(config, "host").Length > 0 && Json.Text(config, "from").Length > 0 && Price(config, "port") > 0;
        }

        private void SaveMailConfig(object input)
        {
            string host = Json.Text(input, "host");
            string from = Json.Text(input, "from");
            string user = Json.Text(input, "user");
            string password = Json.Text(input, "password");
            int port = Price(input, "port");
            if (host.Length > 253 || Uri.CheckHostName(host) == UriHostNameType.Unknown || port < 1 || port > 65535 || user.Length > 320 || password.Length > 1000) throw new Exception("Paramètres du serveur d’envoi invalides.");
            MailAddress parsed = new MailAddress(from);
            if (parsed.Address != from) throw new Exception("Adresse d’expédition invalide.");
            Dictionary<string, object> old = MailConfig();
            string protectedPassword = Json.Text(old, "passwordProtected");
            // A new password is encrypted for the current Windows user and stored as base64; an
            // empty one keeps the stored password only while host and user are unchanged,
            // otherwise it is cleared.
            if (password.Length > 0) protectedPassword = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));
            else if (Json.Text(old, "host") != host || Json.Text(old, "user") != user) protectedPassword = "";
            // The whole file is rewritten as UTF-8 without a byte order mark; the plain password
            // is never written.
            File.WriteAllText(MailPath, Json.Encode(new { host = host, port = port, from = from, user = user, passwordProtected = protectedPassword }), new UTF8Encoding(false));
        }
    }
}
