using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace TORTELIN
{
    public sealed partial class MainForm : Form
    {
        private bool hangarArmed;
        private string status = "";
        // The RSI window's cache action, set by EnsureRsi: its cache button and the dashboard's
        // clearRsiCache run it.
        private Func<Task> clearRsiCache;
        // The RSI window's user-data folder, set by EnsureRsi.
        private string rsiRoot;

        // The RSI window's user-data folder with its browser options: the hidden RSI pages open it the
        // same way, so they share its session (the runtime refuses one folder opened with two sets of options).
        private Task<CoreWebView2Environment> RsiEnvironment()
        {
            CoreWebView2EnvironmentOptions options = new CoreWebView2EnvironmentOptions();
            options.AdditionalBrowserArguments = "--disable-background-networking";
            return CoreWebView2Environment.CreateAsync(null, rsiRoot ?? Path.Combine(data, "WebView2RSI"), options);
        }

        private void Notify() { Notify(false); }

        private void Reply(string id, object result) { Reply(id, result, null); }

        private async Task<object> ClearRsiCache()
        {
            await EnsureRsi(false);
            await clearRsiCache();
            return new { ok = true };
        }
    }
}
