// A stand-in for the WebView2 runtime (NuGet Microsoft.Web.WebView2, namespace Microsoft.Web.WebView2.Core).
// Its browser (Edge WebView2) exists only on Windows; this plain stand-in has no JavaScript engine and no
// network. Same names and signatures as the real package, only the members the app calls. What a page
// would do is played through Microsoft.Web.WebView2.StandIn.PageHook. It is the browser runtime on these
// machines: the runtime check (GetAvailableBrowserVersionString) answers with the stand-in's own version.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.StandIn;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        internal readonly string Folder;
        internal CoreWebView2Environment(string userDataFolder) { Folder = userDataFolder; }

        // The browser arguments each user-data folder was opened with in this process.
        static readonly Dictionary<string, string> opened = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // As the runtime, refuses a folder already opened with other browser arguments (ERROR_INVALID_STATE).
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
            => Later(SynchronizationContext.Current, () =>
            {
                string arguments = options?.AdditionalBrowserArguments ?? "";
                lock (opened)
                {
                    if (opened.TryGetValue(userDataFolder ?? "", out string first) && first != arguments)
                        throw new COMException("The user data folder is in use with other environment options.", unchecked((int)0x8007139F));
                    opened[userDataFolder ?? ""] = arguments;
                }
                return new CoreWebView2Environment(userDataFolder);
            });

        internal static void Forget() { lock (opened) opened.Clear(); }

        // This stand-in is the browser runtime on these machines, so it answers as an installed runtime
        // does, with a version of its own: the stand-in's assembly version, named as the stand-in's.
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null, CoreWebView2EnvironmentOptions environmentOptions = null)
            => typeof(CoreWebView2Environment).Assembly.GetName().Version + " (stand-in)";

        // Completes later through the UI thread's message loop, as the runtime's callbacks do.
        internal static Task<T> Later<T>(SynchronizationContext ui, Func<T> f)
        {
            var done = new TaskCompletionSource<T>();
            (ui ?? new SynchronizationContext()).Post(_ => { try { done.SetResult(f()); } catch (Exception ex) { done.SetException(ex); } }, null);
            return done.Task;
        }
    }

    public class CoreWebView2EnvironmentOptions
    {
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2
    {
        readonly SynchronizationContext ui = SynchronizationContext.Current ?? new SynchronizationContext();
        readonly List<string> history = new List<string>();
        int at = -1;
        long navigation;
        internal bool Closed;
        internal readonly string Folder;
        internal readonly List<string> Scripts = new List<string>(), Posted = new List<string>();
        internal readonly Dictionary<string, string> Folders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<string, object> HostObjects = new Dictionary<string, object>();

        internal CoreWebView2(CoreWebView2Environment environment)
        {
            Folder = environment?.Folder;
            CookieManager = new CoreWebView2CookieManager(Folder ?? "");
            Profile = new CoreWebView2Profile(this);
            PageHook.Add(this);
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2CookieManager CookieManager { get; }
        public CoreWebView2Profile Profile { get; }
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        public event EventHandler<CoreWebView2DOMContentLoadedEventArgs> DOMContentLoaded;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        /// <summary>
        /// Unlike WebView2, which throws ArgumentException when Navigate is given a URI it cannot
        /// parse, this stub accepts any string and starts a navigation with it.
        /// </summary>
        public void Navigate(string uri) => Go(uri, 1);
        internal bool CanGoBack => at > 0;
        internal bool CanGoForward => at < history.Count - 1;
        internal void GoBack() { if (CanGoBack) Go(history[at - 1], 2); }
        internal void GoForward() { if (CanGoForward) Go(history[at + 1], 3); }
        internal void Reload() => Go(Source, 0);

        // Stops every pending navigation; one already started completes as cancelled.
        public void Stop() => Interlocked.Increment(ref navigation);

        // how: 0 reload (history kept), 1 new entry, 2 back, 3 forward. Every step comes later on the UI thread;
        // a navigation superseded by a newer one or by Stop ends there, cancelled, as does one its
        // NavigationStarting cancels (NavigationCompleted IsSuccess=false, OperationCanceled).
        void Go(string uri, int how)
        {
            long id = Interlocked.Increment(ref navigation);
            Post(() =>
            {
                if (id != navigation) return;
                var starting = new CoreWebView2NavigationStartingEventArgs(uri);
                NavigationStarting?.Invoke(this, starting);
                if (starting.Cancel || id != navigation) { Completed(false, CoreWebView2WebErrorStatus.OperationCanceled); return; }
                Post(() =>
                {
                    if (id != navigation) { Completed(false, CoreWebView2WebErrorStatus.OperationCanceled); return; }
                    if (how == 1) { history.RemoveRange(at + 1, history.Count - at - 1); history.Add(uri); at++; }
                    else if (how == 2) at--;
                    else if (how == 3) at++;
                    bool changed = Source != uri;
                    Source = uri;
                    if (changed) SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs());
                    bool fails = PageHook.Fails != null && PageHook.Fails(this, uri);
                    if (!fails) DOMContentLoaded?.Invoke(this, new CoreWebView2DOMContentLoadedEventArgs());
                    Post(() =>
                    {
                        if (id != navigation) Completed(false, CoreWebView2WebErrorStatus.OperationCanceled);
                        else Completed(!fails, fails ? (CoreWebView2WebErrorStatus)12 /* CannotConnect */ : 0);
                    });
                });
            });
        }

        void Completed(bool success, CoreWebView2WebErrorStatus status)
            => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(success, status));

        internal void Post(Action step) => ui.Post(_ => { if (!Closed) step(); }, null);

        // The page has no script engine: PageHook.Script answers (null answer: "null", as a script returning nothing).
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            Scripts.Add(javaScript);
            return CoreWebView2Environment.Later(ui, () => (PageHook.Script == null ? null : PageHook.Script(this, javaScript)) ?? "null");
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Posted.Add(webMessageAsJson);
            PageHook.Sent(this, webMessageAsJson);
        }

        public void AddHostObjectToScript(string name, object rawObject) => HostObjects[name] = rawObject;

        /// <summary>
        /// This stub ignores accessKind and only records the folder for each host name; the real
        /// runtime uses it to decide whether pages from other origins may load the mapped files.
        /// </summary>
        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
            => Folders[hostName] = folderPath;

        internal void FromPage(string json)
        {
            var message = new CoreWebView2WebMessageReceivedEventArgs(Source, json);
            Post(() => { if (Settings.IsWebMessageEnabled) WebMessageReceived?.Invoke(this, message); });
        }

        internal bool OpenWindow(string uri)
        {
            var e = new CoreWebView2NewWindowRequestedEventArgs(uri);
            NewWindowRequested?.Invoke(this, e);
            return e.Handled;
        }

        internal CoreWebView2PermissionState AskPermission(CoreWebView2PermissionKind kind, string uri)
        {
            var e = new CoreWebView2PermissionRequestedEventArgs(kind, uri);
            PermissionRequested?.Invoke(this, e);
            return e.State;
        }

        internal bool Download()
        {
            var e = new CoreWebView2DownloadStartingEventArgs();
            DownloadStarting?.Invoke(this, e);
            return e.Cancel;
        }

        internal void Crash() => ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs());
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDefaultScriptDialogsEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsScriptEnabled { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
    }

    // Cookies live in memory, one jar per user-data folder (shared by every view on that folder).
    public class CoreWebView2CookieManager
    {
        /// <summary>
        /// These jars last only for the life of the process; the real runtime writes cookies to the
        /// user-data folder on disk, so they survive a restart.
        /// </summary>
        static readonly Dictionary<string, List<CoreWebView2Cookie>> jars = new Dictionary<string, List<CoreWebView2Cookie>>(StringComparer.OrdinalIgnoreCase);
        internal readonly List<CoreWebView2Cookie> Jar;

        internal CoreWebView2CookieManager(string folder)
        {
            lock (jars) { if (!jars.TryGetValue(folder, out Jar)) jars[folder] = Jar = new List<CoreWebView2Cookie>(); }
        }

        internal static void Forget() { lock (jars) jars.Clear(); }

        public void DeleteAllCookies() { lock (Jar) Jar.Clear(); }

        public Task<List<CoreWebView2Cookie>> GetCookiesAsync(string uri)
        {
            string host = new Uri(uri).Host;
            return CoreWebView2Environment.Later(SynchronizationContext.Current, () =>
            {
                // Cookies here are matched on host and domain suffix only; WebView2 also checks
                // each cookie's path, its Secure flag and its expiry before returning it.
                lock (Jar) return Jar.FindAll(c => host.Equals(c.Domain, StringComparison.OrdinalIgnoreCase) || host.EndsWith("." + c.Domain, StringComparison.OrdinalIgnoreCase));
            });
        }
    }

    public class CoreWebView2Cookie
    {
        internal readonly string Domain;
        public string Name { get; }
        public string Value { get; }
        internal CoreWebView2Cookie(string name, string value, string domain) { Name = name; Value = value; Domain = domain.TrimStart('.'); }
    }

    public class CoreWebView2Profile
    {
        readonly CoreWebView2 core;
        internal CoreWebView2Profile(CoreWebView2 core) { this.core = core; }

        public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds dataKinds)
            => CoreWebView2Environment.Later(SynchronizationContext.Current, () =>
            {
                // This stub clears nothing but cookies, and only when the mask includes
                // AllProfile; the real profile clears each kind of browsing data the flags name.
                if ((dataKinds & CoreWebView2BrowsingDataKinds.AllProfile) != 0) core.CookieManager.DeleteAllCookies();
                return true;
            });
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool success, CoreWebView2WebErrorStatus status) { IsSuccess = success; WebErrorStatus = status; }
        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2SourceChangedEventArgs : EventArgs { internal CoreWebView2SourceChangedEventArgs() { } }

    public class CoreWebView2DOMContentLoadedEventArgs : EventArgs { internal CoreWebView2DOMContentLoadedEventArgs() { } }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json) { Source = source; WebMessageAsJson = json; }
        public string Source { get; }
        public string WebMessageAsJson { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        internal CoreWebView2PermissionRequestedEventArgs(CoreWebView2PermissionKind kind, string uri) { PermissionKind = kind; Uri = uri; }
        public CoreWebView2PermissionKind PermissionKind { get; }
        public string Uri { get; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2DownloadStartingEventArgs : EventArgs
    {
        internal CoreWebView2DownloadStartingEventArgs() { }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs { internal CoreWebView2ProcessFailedEventArgs() { } }

    // Enums: the real values, only the members the app names.
    public enum CoreWebView2PermissionKind { ClipboardRead = 6 }
    public enum CoreWebView2PermissionState { Deny = 2 }
    public enum CoreWebView2WebErrorStatus { OperationCanceled = 14 }
    public enum CoreWebView2HostResourceAccessKind { Allow = 1 }
    [Flags] public enum CoreWebView2BrowsingDataKinds { FileSystems = 1, IndexedDb = 2, LocalStorage = 4, WebSql = 8, CacheStorage = 16, DiskCache = 256, AllProfile = 16384, ServiceWorkers = 32768 }
}
