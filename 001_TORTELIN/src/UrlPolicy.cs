using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace TORTELIN
{
    /// <summary>
    /// Which addresses the dashboard view, the RSI window and the market calls may load or post to.
    /// </summary>
    public static class UrlPolicy
    {
        public const string DashboardUrl = "https://tortelin.local/dashboard.html";
        public const string InstalledSource = "https://robertsspaceindustries.com/account/pledges";
        public static bool Dashboard(string url) { throw new NotImplementedException(); }
        public static bool Local(string url) { throw new NotImplementedException(); }
        public static bool Trusted(string url) { throw new NotImplementedException(); }
        public static bool RSI(string url) { throw new NotImplementedException(); }
        public static bool Hangar(string url) { throw new NotImplementedException(); }
        public static bool App(string url) { throw new NotImplementedException(); }
        public static bool Account(string url) { throw new NotImplementedException(); }
        public static bool Allowed(string url) { throw new NotImplementedException(); }
    }

    public sealed class HostBridge
    {
        public HostBridge(MainForm form) { throw new NotImplementedException(); }
    }

    public class WebView2Cache
    {
        public WebView2Cache Cleanup(string kind) { throw new NotImplementedException(); }
        public void Apply(WebView2 view) { throw new NotImplementedException(); }
        public Task ApplyAsync(WebView2 view) { throw new NotImplementedException(); }
    }

    public static class WebView2CacheExtensions
    {
        public static WebView2Cache Cache(this WebView2 view) { throw new NotImplementedException(); }
    }

    public sealed class UserDataFolder
    {
        public static string Current { get { throw new NotImplementedException(); } }
        public static IEnumerable<UserDataFolder> RemoveLegacy(string root, string current) { throw new NotImplementedException(); }
        public void RemoveIfExists() { throw new NotImplementedException(); }
    }

    public sealed class IdentityWindow : Form
    {
    }
}
