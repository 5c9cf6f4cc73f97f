/*
 * Sets up the two embedded browsers of the main form: a dashboard view served from a local assets
 * folder and a separate sign-in window for the RSI site. Init configures the dashboard, starts a
 * timer that keeps probing the account, and opens the sign-in window hidden unless the saved state
 * marks the user as logged out. EnsureRsiSignIn builds that window once and then only reveals it
 * on later calls. Navigation in either view ends in ProbeAccount followed by TryStart. All
 * handlers stand down while loggingOut or closing is set.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace TORTELIN
{
    public sealed partial class MainForm : Form
    {
        private async Task Init()
        {
            // The user data folder keeps this view's browser profile apart from the "RSIProfile"
            // one used by the sign-in window.
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(data, "InterfaceProfile"));
            await dashboard.EnsureCoreWebView2Async(env);
            CoreWebView2 core = dashboard.CoreWebView2;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsWebMessageEnabled = true;
            // Pages under this virtual host name load straight from the assets folder.
            core.SetVirtualHostNameToFolderMapping("tortelin.local", assets, CoreWebView2HostResourceAccessKind.Allow);
            core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e)
            {
                // Any address that UrlPolicy.Trusted rejects is cancelled before it loads.
                e.Cancel = !UrlPolicy.Trusted(e.Uri);
            };
            // Popups never open a window; an RSI address is loaded in this same view and anything
            // else is dropped.
            core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; if (UrlPolicy.RSI(e.Uri)) core.Navigate(e.Uri); };
            core.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; };
            core.WebMessageReceived += OnUiMessage;
            core.NavigationCompleted += async delegate
            {
                if (!loggingOut && !closing) await ProbeAccount();
                if (!loggingOut && !closing) await TryStart();
            };
            core.Navigate(UrlPolicy.DashboardUrl);
            // Each tick starts a probe without awaiting it, so a slow probe does not hold up the
            // timer.
            sessionTimer.Tick += delegate { if (!loggingOut && !closing) ProbeAccount().ContinueWith(delegate { }); };
            sessionTimer.Start();
            // A stored rsiLoggedOut flag of true skips creating the sign-in window, so none is
            // built until it is asked for.
            if (Json.Get(store.State, "rsiLoggedOut") is bool && (bool)Json.Get(store.State, "rsiLoggedOut")) { connectionStatus = "disconnected"; return; }
            // Any failure here is reported through Notify rather than thrown out of Init.
            try { await EnsureRsiSignIn(false); } catch { connectionStatus = "unknown"; Notify(false); }
        }
        private async void OnNavigationCompleted(object s, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (loggingOut || closing) return;
            // A load error becomes the retry message only while sign-in is pending; cancelled
            // navigations are not reported as load failures.
            if (!e.IsSuccess && pending && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled) { FinishError("La page RSI n’a pas pu charger. Vérifie ta connexion Internet et clique sur Réessayer."); return; }
            await ProbeAccount();
            await TryStart();
        }
        private async Task EnsureRsiSignIn(bool show)
        {
            // Once the view exists, later calls only bring the window forward when show is true.
            if (rsi != null && rsi.CoreWebView2 != null) { if (show) { rsiForm.Opacity = 1; rsiForm.ShowInTaskbar = true; rsiForm.Show(this); rsiForm.Activate(); } return; }
            // A second call during the awaits below would otherwise build another window.
            if (initializingRsi) throw new Exception("La fenêtre RSI est en cours d'ouverture.");
            initializingRsi = true;
            try
            {
                rsiForm = new Form { Text = "Connexion au site officiel RSI — TORTELIN", Width = 1250, Height = 900, MinimumSize = new Size(850, 650), StartPosition = FormStartPosition.CenterParent, BackColor = Color.FromArgb(18,29,39) };
                rsi = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill };
                Panel bar = new Panel { Dock = DockStyle.Top, Height = 94, Padding = new Padding(14), BackColor = Color.FromArgb(22,35,47) };
                address = new Label { Dock = DockStyle.Fill, ForeColor = Color.White, Font = new Font("Segoe UI", 11), AutoEllipsis = true, Text = "Connecte-toi à RSI. La synchronisation commencera automatiquement.\n" + Home };
                Button back = new Button { Dock = DockStyle.Right, Width = 190, Text = "Retour à TORTELIN", Font = new Font("Segoe UI", 12), BackColor = Color.FromArgb(241,194,122), FlatStyle = FlatStyle.Flat };
                back.Click += delegate { rsiForm.Hide(); };
                bar.Controls.Add(address); bar.Controls.Add(back); rsiForm.Controls.Add(rsi); rsiForm.Controls.Add(bar);
                // A user close only hides the window while the main form is shown and not closing,
                // so the check above can reuse it.
                rsiForm.FormClosing += delegate(object s, FormClosingEventArgs e) { if (!closing && Visible) { e.Cancel = true; rsiForm.Hide(); } };
                rsiForm.ShowInTaskbar = show;
                // The form is always shown, at opacity 0 when hidden, so its window exists before
                // the browser attaches to it; it is hidden again after the first navigation
                // starts.
                rsiForm.Opacity = show ? 1 : 0;
                rsiForm.Show(this);
                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(data, "RSIProfile"));
                await rsi.EnsureCoreWebView2Async(env);
                var core = rsi.CoreWebView2;
                // Password saving and autofill are off so this profile stores no sign-in data.
                core.Settings.AreHostObjectsAllowed = false; core.Settings.AreDevToolsEnabled = false; core.Settings.IsWebMessageEnabled = true; core.Settings.IsPasswordAutosaveEnabled = false; core.Settings.IsGeneralAutofillEnabled = false;
                core.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; };
                core.DownloadStarting += delegate(object s, CoreWebView2DownloadStartingEventArgs e) { e.Cancel = true; };
                // Addresses outside UrlPolicy.Account are blocked and reported; allowed ones set
                // status to "pending", which lets a later load failure be reported.
                core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e) { if (!UrlPolicy.Account(e.Uri)) { e.Cancel = true; if (!loggingOut && !closing) FinishError("TORTELIN a bloqué une adresse non officielle dans la fenêtre RSI."); return; } address.Text = "Site officiel RSI · termine ta connexion ou ta vérification.\n" + e.Uri; status = "pending"; };
                core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; if (UrlPolicy.RSI(e.Uri)) core.Navigate(e.Uri); };
                core.SourceChanged += delegate { if (loggingOut) return; address.Text = "Site officiel RSI · termine ta connexion ou ta vérification.\n" + core.Source; };
                core.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs e) { OnNavigationCompleted(s, e); };
                core.WebMessageReceived += OnRsiMessage;
                core.ProcessFailed += delegate { if (!loggingOut && !closing) FinishError("TORTELIN a fermé la fenêtre RSI. Utilisez TORTELIN pour rouvrir, puis réessayez."); };
                core.Navigate(Home);
                if (!show) rsiForm.Hide();
            }
            // A failed creation closes the window it showed, so a retry does not leave it behind.
            catch { rsiForm.Dispose(); rsi = null; throw; }
            finally { initializingRsi = false; }
        }
    }
}
