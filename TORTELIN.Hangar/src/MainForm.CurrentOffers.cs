/*
 * Reads the account's current Warbond offers by loading the RSI upgrade page in a hidden WebView2
 * window, injecting a reader script and waiting for the script to post back a web message tagged
 * with a per-call request id. FetchCurrentWarbondOffers wraps that read. It refuses to overlap
 * with another fetch, requires both a "shop" and a "ccu" part, and checks that the connected
 * account did not change during the read. For any part that reports an error, it keeps the saved
 * copy of that part. It then stores the result in store.State and calls Notify. The shared flags
 * loggingOut and closing are checked both while the page loads and when replies arrive.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TORTELIN
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Resolves with the "result" value of the first matching message from the injected script.
        /// It throws if the page fails to load within 20 s, the reply takes more than 90 s, the
        /// reply cannot be parsed, or a logout or close starts after loading.
        /// </summary>
        async Task<object> ReadCurrentOffersSession()
        {
            // The window is shown but fully transparent and kept off the taskbar, so the page
            // loads without being seen.
            var window = new IdentityWindow
            {
                Width = 850,
                Height = 650,
                ShowInTaskbar = false,
                Opacity = 0
            };
            // A fresh 32-digit hex id is put into the script, so only replies from this call's
            // script can complete the result.
            string requestId = Guid.NewGuid().ToString("N");
            using (var web = new WebView2 { Dock = DockStyle.Fill })
            {
                window.Controls.Add(web);
                window.Show(this);
                try
                {
                    // One source completes when navigation finishes, the other when the script's
                    // reply arrives. The waits below time out on each one separately.
                    var loaded = new TaskCompletionSource<bool>();
                    var result = new TaskCompletionSource<object>();
                    CoreWebView2Environment env = await RsiEnvironment();
                    await web.EnsureCoreWebView2Async(env);
                    var core = web.CoreWebView2;
                    // Host objects, developer tools and autofill are turned off. Web messages stay
                    // on because the script sends its reply that way.
                    core.Settings.AreHostObjectsAllowed = false;
                    core.Settings.AreDevToolsEnabled = false;
                    core.Settings.IsPasswordAutosaveEnabled = false;
                    core.Settings.IsGeneralAutofillEnabled = false;
                    core.Settings.IsWebMessageEnabled = true;
                    core.NavigationStarting += OnNavigationStarting;
                    core.NewWindowRequested += OnNewWindowRequested;
                    core.PermissionRequested += OnPermissionRequested;
                    core.DownloadStarting += OnDownloadStarting;
                    // TrySetResult keeps only the first navigation outcome, so later navigations
                    // on the page do not fail the call.
                    EventHandler<CoreWebView2NavigationCompletedEventArgs> loadedHandler = (s, e) => loaded.TrySetResult(e.IsSuccess);
                    EventHandler<CoreWebView2WebMessageReceivedEventArgs> messageHandler = (s, e) =>
                    {
                        try
                        {
                            // Messages are dropped while logging out or closing, when they come
                            // from a source UrlPolicy.RSI rejects, or when they are longer than
                            // 5,242,880 characters. A dropped message leaves the result pending,
                            // so the 90 s timeout still applies.
                            if (loggingOut || closing ||
                                !UrlPolicy.RSI(e.Source) ||
                                e.WebMessageAsJson.Length > 5 * 1024 * 1024) return;
                            var message = Json.Parse(e.WebMessageAsJson);
                            // Messages of another type or with another request id are ignored. A
                            // parse failure fails the whole read through the catch.
                            if (Json.Text(message, "type") == "tortelin-current-offers" &&
                                Json.Text(message, "requestId") == requestId)
                                result.TrySetResult(Json.Get(message, "result"));
                        }
                        catch { result.TrySetException(new Exception("Réponse des offres RSI invalide.")); }
                    };
                    // Both handlers are attached before Navigate, so the first load's completion
                    // cannot be missed.
                    core.NavigationCompleted += loadedHandler;
                    core.WebMessageReceived += messageHandler;
                    core.Navigate(UpgradeUrl);
                    // The load fails on a 20 s timeout, on an unsuccessful navigation, or when the
                    // final address is not accepted as RSI, for example after a redirect.
                    if (await Task.WhenAny(loaded.Task, Task.Delay(20000)) != loaded.Task ||
                        !await loaded.Task || !UrlPolicy.RSI(core.Source))
                        throw new Exception("La boutique RSI n’a pas pu être chargée.");
                    if (loggingOut || closing)
                        throw new Exception("La connexion RSI a changé. Relance l’actualisation.");
                    // Each placeholder is replaced by a JSON literal: the request id as a quoted
                    // string, and the catalog's ships, or [] when there are none.
                    string script = File.ReadAllText(Path.Combine(assets, "current-offers-reader.js")).Replace(
                        "__TORTELIN_REQUEST_ID__", Json.Encode(requestId)).Replace(
                        "__TORTELIN_CATALOG__", Json.Encode(Json.Get(Json.Get(store.State, "catalog"), "ships") ?? new object[0]));
                    await core.ExecuteScriptAsync(script);
                    if (await Task.WhenAny(result.Task, Task.Delay(90000)) != result.Task)
                        throw new Exception("RSI met trop de temps à transmettre les offres.");
                    // Awaiting the finished task returns the reply, or rethrows the exception set
                    // by the message handler.
                    return await result.Task;
                }
                finally
                {
                    // The window is disposed on every exit path, including timeouts and thrown
                    // errors.
                    window.Dispose();
                }
            }
        }
        async Task<object> FetchCurrentWarbondOffers()
        {
            // The flag is checked and set before the try, so a rejected second call leaves the
            // running fetch's flag untouched.
            if (fetchingCurrentWarbonds) throw new Exception("L’actualisation est déjà en cours.");
            fetchingCurrentWarbonds = true;
            // The |= adds TLS 1.2 to the protocols already enabled instead of replacing them.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            try
            {
                // The owner is captured before the read; it is "" when not connected.
                string owner = connectionStatus == "connected" ? connectedHandle : "";
                var result = Json.Map(await ReadCurrentOffersSession());
                if (result == null || Json.Get(result, "shop") == null ||
                    Json.Get(result, "ccu") == null) throw new Exception("RSI n’a pas confirmé les offres du compte.");
                // The owner is compared again after the read, so offers read for one account are
                // not stored under another.
                if (loggingOut || closing ||
                    owner != (connectionStatus == "connected" ? connectedHandle : ""))
                    throw new Exception("Le compte RSI a changé. Relance l’actualisation.");
                object previous = Json.Get(store.State, "currentWarbondOffers");
                result["owner"] = owner;
                foreach (string part in new[] { "shop", "ccu" })
                {
                    if (Json.Text(Json.Get(result, part), "error").Length == 0 ||
                        Json.Text(previous, "owner") != owner ||
                        Json.Text(previous, "scope") != Json.Text(result, "scope")) continue;
                    object old = Json.Get(previous, part);
                    if (old == null) continue;
                    // The encode and parse round trip builds a separate copy, so setting "error"
                    // does not change the previous result still held in store.State.
                    var copy = Json.Parse(Json.Encode(old));
                    copy["error"] = Json.Text(Json.Get(result, part), "error"); result[part] = copy;
                }
                store.State["currentWarbondOffers"] = result;
                Notify(true);
                return result;
            }
            finally { fetchingCurrentWarbonds = false; }
        }
        /// <summary>
        /// The text as the inside of a quoted GraphQL string: quotes, backslashes and control
        /// characters are escaped, so it cannot end the literal.
        /// </summary>
        private static string EscapeGraphQLString(string value)
        {
            string quoted = Json.Encode(value ?? "");
            // Encode returns the string wrapped in double quotes. Removing the first and last
            // character leaves only the escaped content. Null becomes "", which gives an empty
            // result.
            return quoted.Substring(1, quoted.Length - 2);
        }
        /// <summary>
        /// The RSI page asks the upgrade API for its auth and context tokens (as ResolveWarbondOffers
        /// does for its own client) before its offer template is read.
        /// </summary>
        private Task CreateRequestContexts()
        {
            // The script does not await the two fetch calls, so the returned task completes once
            // the script has run, possibly before the POSTs finish.
            return rsi.CoreWebView2.ExecuteScriptAsync("['/api/account/v2/setAuthToken','/api/ship-upgrades/setContextToken'].forEach(function(u){fetch(u,{method:'POST',credentials:'include',headers:{'Content-Type':'application/json'},body:'{}'})});");
        }
        /// <summary>
        /// The RSI window, when it is open, comes in front while the store is read.
        /// </summary>
        private void BringShopToFront()
        {
            if (rsiForm != null) { rsiForm.Show(); rsiForm.Activate(); }
        }
        /// <summary>
        /// The Warbond store offers and the Warbond CCUs, read from the store; a part that fails
        /// gives its saved copy with the error (LoadBuyOffers).
        /// </summary>
        private async Task<object> CurrentWarbondOffers()
        {
            // The shop part is loaded first, and the ccu part only after it completes. The
            // anonymous result becomes a dictionary when passed through Json.Map.
            return new { shop = await LoadBuyOffers("shop", BuyWarbondStore), ccu = await LoadBuyOffers("ccu", BuyCurrentEligibility) };
        }
}
}
