using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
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

        /// <summary>
        /// The dashboard page, whatever its query or fragment.
        /// </summary>
        public static bool Dashboard(string url) { return Local(url) && new Uri(url).AbsolutePath == "/dashboard.html"; }

        /// <summary>
        /// The tortelin.local host, mapped to the assets folder.
        /// </summary>
        public static bool Local(string url) { return Https(url, "tortelin.local"); }

        /// <summary>
        /// The local pages and the RSI site.
        /// </summary>
        public static bool Trusted(string url) { return Local(url) || RSI(url); }

        /// <summary>
        /// The official RSI site: https on robertsspaceindustries.com, the only host the code names.
        /// </summary>
        public static bool RSI(string url) { return Https(url, "robertsspaceindustries.com"); }

        /// <summary>
        /// The hangar: the pledges page and its numbered pages (?page=…).
        /// </summary>
        public static bool Hangar(string url) { return RSI(url) && new Uri(url).AbsolutePath == "/account/pledges"; }

        /// <summary>
        /// The RSI window (EnsureRsi). EnableRsi logs out through this window too, so it takes what
        /// Account takes.
        /// </summary>
        public static bool App(string url) { return Account(url); }

        /// <summary>
        /// The RSI site, and the blank page a logout loads before it clears the session.
        /// </summary>
        public static bool Account(string url) { return RSI(url) || url == "about:blank"; }

        /// <summary>
        /// The market calls post only to the RSI site.
        /// </summary>
        public static bool Allowed(string url) { return RSI(url); }

        static bool Https(string url, string host)
        {
            Uri u;
            return Uri.TryCreate(url, UriKind.Absolute, out u) && u.Scheme == "https" && u.IsDefaultPort && u.UserInfo.Length == 0 && u.Host == host;
        }
    }

    /// <summary>
    /// The object the dashboard page sees as chrome.webview.hostObjects.tortelin.
    /// </summary>
    [ComVisible(true)]
    public sealed class HostBridge
    {
        public HostBridge(MainForm form) { }
    }

    /// <summary>
    /// An RSI user-data folder left by an earlier run: root-&lt;process id&gt;, the folder EnsureRsi
    /// falls back to when root can't be used.
    /// </summary>
    public sealed class UserDataFolder
    {
        readonly string path;

        UserDataFolder(string path) { this.path = path; }

        /// <summary>
        /// This process's id, the name of its own fallback folder.
        /// </summary>
        public static string Current { get { return Process.GetCurrentProcess().Id.ToString(); } }

        /// <summary>
        /// The root-* folders beside root, except the one of the current process.
        /// </summary>
        public static IEnumerable<UserDataFolder> RemoveLegacy(string root, string current)
        {
            string parent = Path.GetDirectoryName(root);
            if (!Directory.Exists(parent)) yield break;
            foreach (string folder in Directory.GetDirectories(parent, Path.GetFileName(root) + "-*"))
                if (Path.GetFileName(folder) != Path.GetFileName(root) + "-" + current) yield return new UserDataFolder(folder);
        }

        public void RemoveIfExists() { if (Directory.Exists(path)) Directory.Delete(path, true); }
    }

    /// <summary>
    /// The hidden window that hosts a browser the user does not see (identity check, current offers).
    /// </summary>
    public sealed class IdentityWindow : Form
    {
    }
}
