// A stand-in for the WebView2 runtime: this is its page-side test hook, used only by tests and tries
// (the real package has no such type). It plays what a page would do, since the stand-in has no
// JavaScript engine. Call it on the UI thread.
using System;
using System.Collections.Generic;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.StandIn
{
    public static class PageHook
    {
        // Every CoreWebView2 created, in order, and an event (core, user-data folder) as each is created.
        public static readonly List<CoreWebView2> Created = new List<CoreWebView2>();
        public static event Action<CoreWebView2, string> CoreCreated;

        // The page's answer to ExecuteScriptAsync(script): a JSON text; null is answered "null".
        public static Func<CoreWebView2, string, string> Script;

        // True when a navigation to this uri fails (NavigationCompleted IsSuccess=false, CannotConnect).
        public static Func<CoreWebView2, string, bool> Fails;

        // What PostWebMessageAsJson sent to the page, as it is sent: (core, json).
        public static event Action<CoreWebView2, string> PostedToPage;

        public static string UserDataFolder(CoreWebView2 core) => core.Folder;
        public static IReadOnlyList<string> Scripts(CoreWebView2 core) => core.Scripts;
        public static IReadOnlyList<string> Posted(CoreWebView2 core) => core.Posted;
        public static IReadOnlyDictionary<string, string> HostFolders(CoreWebView2 core) => core.Folders;
        public static object HostObject(CoreWebView2 core, string name) => core.HostObjects.TryGetValue(name, out var o) ? o : null;

        // The page posts a message (window.chrome.webview.postMessage): WebMessageReceived comes later on
        // the UI thread, with Source = the page's current Source and WebMessageAsJson = json.
        public static void PostFromPage(CoreWebView2 core, string json) => core.FromPage(json);

        // The site sets a cookie for the host of uri in the view's user-data folder.
        public static void SetCookie(CoreWebView2 core, string uri, string name, string value)
        {
            lock (core.CookieManager.Jar) core.CookieManager.Jar.Add(new CoreWebView2Cookie(name, value, new Uri(uri).Host));
        }

        // The page opens a window, asks a permission, starts a download, or its process fails: the event is
        // raised now; the returned value is what the app's handlers left in Handled, State, Cancel.
        public static bool OpenWindow(CoreWebView2 core, string uri) => core.OpenWindow(uri);
        public static CoreWebView2PermissionState AskPermission(CoreWebView2 core, CoreWebView2PermissionKind kind, string uri) => core.AskPermission(kind, uri);
        public static bool Download(CoreWebView2 core) => core.Download();
        public static void Crash(CoreWebView2 core) => core.Crash();

        // Forgets every instance, answer, handler, cookie and opened folder (between tests).
        public static void Reset()
        {
            Created.Clear(); CoreCreated = null; Script = null; Fails = null; PostedToPage = null;
            CoreWebView2CookieManager.Forget();
            CoreWebView2Environment.Forget();
        }

        internal static void Add(CoreWebView2 core)
        {
            Created.Add(core);
            CoreCreated?.Invoke(core, core.Folder);
        }

        internal static void Sent(CoreWebView2 core, string json) => PostedToPage?.Invoke(core, json);
    }
}
