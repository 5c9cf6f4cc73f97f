/*
 * Each test opens MainForm, takes the dashboard's CoreWebView2 from Ui.Dashboard, and either reads
 * what PageHook recorded for it or sends it requests with Ui.Ask, whose reply dictionary holds
 * "error" and "result". Ui.Pump and Ui.PumpUntil wait for later effects such as extra replies,
 * posted messages or removed files. The theory at the end calls UrlPolicy's public static rule
 * named in each row with one URL and compares the bool it returns. Its rows check a suffix host, a
 * user name, a non-default port, http instead of https and about:blank.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.StandIn;
using Xunit;

namespace TORTELIN.Tests
{
    public class DashboardTests
    {
        /// <summary>
        /// RsiSite is started before the form is shown, so requests the form makes at start find
        /// the site ready. The returned core is the dashboard's own view, not the form.
        /// </summary>
        static CoreWebView2 OpenDashboard()
        {
            RsiSite.Start();
            Ui.ShowMainForm();
            return Ui.Dashboard();
        }

        // MainForm maps tortelin.local to its assets folder and opens the dashboard page there.
        [Fact]
        public void MainFormOpensTheDashboardPageFromAssets() => Ui.Run(() =>
        {
            var dashboard = OpenDashboard();
            Assert.Equal(UrlPolicy.DashboardUrl, dashboard.Source);
            // HostFolders maps each virtual host name to a local folder. The dashboard host must
            // point at the assets folder beside the test binaries, and the page file must really
            // be there.
            string assets = PageHook.HostFolders(dashboard)["tortelin.local"];
            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets"), assets);
            Assert.True(File.Exists(Path.Combine(assets, "dashboard.html")));
        });

        // {id, method} goes to OnUiMessage, {id, type} to Receive (which refuses all once the beta has
        // ended): one reply each.
        [Fact]
        public void EachProtocolGetsOneReply() => Ui.Run(() =>
        {
            var dashboard = OpenDashboard();
            // The same message shape with "method" gets a null error, while the "type" shape is
            // refused with the beta-ended text, so the two protocols reach different handlers.
            Assert.Null(Ui.Ask(dashboard, new { id = "1", method = "state" })["error"]);
            Assert.Contains("expiré", (string)Ui.Ask(dashboard, new { id = "2", type = "getState" })["error"]);
            // Waiting 300 ms gives a second reply to the same id time to arrive. Each Single below
            // then proves that no message was answered twice.
            Ui.Pump(300);
            Assert.Single(Ui.Replies(dashboard, "1"));
            Assert.Single(Ui.Replies(dashboard, "2"));
        });

        // A chain written to Data/open-chain.txt reaches the page as openChain once the dashboard is
        // ready, and the file is removed.
        [Fact]
        public void OpenChainFileReachesThePage() => Ui.Run(() =>
        {
            // The request file is written before the form opens, so it is read at start-up and not
            // by a later check.
            string request = Path.Combine(Ui.Data, "open-chain.txt");
            Directory.CreateDirectory(Ui.Data);
            File.WriteAllText(request, "chain-7");
            var dashboard = OpenDashboard();
            // The file's removal is the sign that the request was handled. Up to 6000 ms is
            // allowed because openChain is sent only once the dashboard is ready.
            Assert.True(Ui.PumpUntil(() => !File.Exists(request), 6000));
            // Only posted messages of type openChain are kept, and there must be exactly one, so
            // the request is sent once even if other messages were posted.
            var open = PageHook.Posted(dashboard).Select(Ui.Parse).Single(m => m.ContainsKey("type") && (string)m["type"] == "openChain");
            Assert.Equal("chain-7", open["chainId"]);
        });

        // clearRsiCache runs the RSI window's cache action (its button's job): the RSI cookies are gone
        // and the user is told so.
        [Fact]
        public void ClearRsiCacheClearsTheRsiSession() => Ui.Run(() =>
        {
            var dashboard = OpenDashboard();
            CoreWebView2 rsi = null;
            // The handler is attached after the dashboard exists, so the next core created is the
            // RSI window opened by clearRsiCache. That core gets a session cookie as it is
            // created, which gives the cache action something to remove.
            PageHook.CoreCreated += (core, folder) => { rsi = core; PageHook.SetCookie(core, "https://robertsspaceindustries.com/", "Rsi-Token", "t"); };
            int boxes = 0;
            var timer = new Timer { Interval = 100 };
            // Every 100 ms each open message box is closed and counted. Closing it lets the
            // request go on, and the count must end at exactly one notice.
            timer.Tick += (s, e) => { foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList()) { boxes++; box.Close(); } };
            timer.Start();
            // 8000 ms covers opening the RSI window, clearing it and the closed notice.
            var reply = Ui.Ask(dashboard, new { id = "1", method = "clearRsiCache" }, 8000);
            timer.Dispose();
            Assert.Null(reply["error"]);
            Assert.Equal(1, boxes);
            // The cookie query finishes later, so it is awaited by pumping for up to 1000 ms
            // before Result is read. An empty list shows the session cookie set above was removed.
            var cookies = rsi.CookieManager.GetCookiesAsync("https://robertsspaceindustries.com/");
            Ui.PumpUntil(() => cookies.IsCompleted, 1000);
            Assert.Empty(cookies.Result);
        });

        // The addresses each view and the market calls accept.
        [Theory]
        [InlineData("Dashboard", "https://tortelin.local/dashboard.html#chain", true)]
        [InlineData("Dashboard", "https://tortelin.local/other.html", false)]
        [InlineData("Local", "http://tortelin.local/dashboard.html", false)]
        [InlineData("Local", "https://tortelin.local.example.com/dashboard.html", false)]
        [InlineData("Trusted", "https://robertsspaceindustries.com/connect?to=x", true)]
        [InlineData("RSI", "https://robertsspaceindustries.com.example.com/", false)]
        [InlineData("RSI", "https://user@robertsspaceindustries.com/", false)]
        [InlineData("RSI", "https://robertsspaceindustries.com:8443/", false)]
        [InlineData("RSI", "about:blank", false)]
        [InlineData("Hangar", "https://robertsspaceindustries.com/account/pledges?page=3", true)]
        [InlineData("Hangar", "https://robertsspaceindustries.com/account/dashboard", false)]
        [InlineData("Account", "about:blank", true)]
        [InlineData("App", "https://robertsspaceindustries.com/en/pledge/ship-upgrade-ccu", true)]
        [InlineData("App", "https://example.com/", false)]
        [InlineData("Allowed", "https://robertsspaceindustries.com/graphql", true)]
        [InlineData("Allowed", "http://robertsspaceindustries.com/graphql", false)]
        public void UrlPolicyRules(string rule, string url, bool accepted)
            => Assert.Equal(accepted, (bool)typeof(UrlPolicy).GetMethod(rule).Invoke(null, new object[] { url }));
    }
}
