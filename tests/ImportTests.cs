/*
 * Drives MainForm's hangar import and RSI sign-out through private members reached by reflection,
 * while PageHook scripts the answers of the RSI page and carries back the messages that page
 * posts. Most tests show the form, send the dashboard's `start`, then post scan messages tagged
 * with the job id the form gave the page's scanner, and read the outcome from the store's
 * `progress.phase`. PlayPages has to be installed before the request that makes the form run its
 * page scripts. Timeouts are forced by moving private timestamps into the past, not by waiting.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.StandIn;
using Xunit;

namespace TORTELIN.Tests
{
    // The hangar import and the RSI account (JOBS 4 and 5), behind the expiry check: MainForm is made
    // directly and the RSI pages are played through the stand-in's hook.
    public class ImportTests
    {
        /// <summary>
        /// The page's answer to the account scripts: connected as Pilot. Tests that save a handle
        /// compare it with this one.
        /// </summary>
        const string Pilot = "{\"channel\":\"TORTELIN_ACCOUNT\",\"status\":\"connected\",\"handle\":\"Pilot\"}";

        /// <summary>
        /// Reads a private instance field of MainForm by name; the store, the connection status,
        /// the RSI view and form are all checked this way.
        /// </summary>
        static object Field(MainForm form, string name) =>
            typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);

        /// <summary>
        /// Runs a private async method of MainForm that takes no arguments and waits for it while
        /// the UI loop keeps running.
        /// </summary>
        static void Call(MainForm form, string name)
        {
            var task = (Task)typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
            // The task must end within 5000 ms of pumping or the test fails here.
            Assert.True(Ui.PumpUntil(() => task.IsCompleted, 5000));
            // GetResult rethrows the method's own exception, not an AggregateException, so a
            // failure inside the method shows as itself.
            task.GetAwaiter().GetResult();
        }

        static StateStore Store(MainForm form) => (StateStore)Field(form, "store");

        /// <summary>
        /// The import phase as text; the tests expect running, complete, cancelled, error or idle.
        /// </summary>
        static string Phase(MainForm form) => Json.Text(Json.Get(Store(form).State, "progress"), "phase");

        /// <summary>
        /// The RSI view is the newest created view whose user data folder contains WebView2RSI;
        /// Last throws if none exists yet, so this is only used after the form has opened that
        /// view.
        /// </summary>
        static CoreWebView2 Rsi() => PageHook.Created.Last(core => PageHook.UserDataFolder(core).Contains("WebView2RSI"));

        // The page's answers: the account (both account scripts carry its channel), the hangar list
        // (not yet there the first time it is asked), the scanner started.
        static void PlayPages(string account)
        {
            // Counts the hangar-list checks: the first answers false and every later one true, so
            // the list appears only on a second look.
            int asked = 0;
            // A scanner start call ending the script answers true, a list check answers by the
            // count, an account script gets the given account, and any other script gets null.
            PageHook.Script = (core, script) =>
                Regex.IsMatch(script, "TORTELINDesktopScan\\(\"\\w+\"\\);$") ? "true"
                : script.Contains("querySelector('.list-items')") ? (asked++ == 0 ? "false" : "true")
                : script.Contains("TORTELIN_ACCOUNT") ? account : null;
        }

        // The dashboard's `start`; answers the job id the scanner was started with, or null.
        static string Start(MainForm form, string account)
        {
            PlayPages(account);
            // Only the request's own reply is checked for an error; the scan starts later, on the
            // page.
            var reply = Ui.Ask(Ui.Dashboard(), "{\"id\":\"s\",\"method\":\"start\"}");
            Assert.Null(reply["error"]);
            string job = null;
            // Takes the id from the last TORTELINDesktopScan("id"); call run on the RSI view.
            // Scripts that do not match give an empty id, which is skipped, so job stays null
            // until a call appears, the phase turns error, or 8000 ms pass. For scripts [x,
            // TORTELINDesktopScan("j1");] job becomes j1.
            Ui.PumpUntil(() => (job = PageHook.Scripts(Rsi()).Select(s => Regex.Match(s, "TORTELINDesktopScan\\(\"(\\w+)\"\\);$").Groups[1].Value).LastOrDefault(j => j.Length > 0)) != null || Phase(form) == "error", 8000);
            // Null when the import ended in error or no scanner started in time; callers that need
            // a scan assert it is not null.
            return job;
        }

        /// <summary>
        /// One pledge holding one ship, with id and title built from the given id, e.g. "B" gives
        /// title "Pledge B".
        /// </summary>
        static string Pledge(string id) => "{\"id\":\"" + id + "\",\"title\":\"Pledge " + id + "\",\"ships\":[{\"name\":\"Aurora MR\"}],\"upgrades\":[],\"warnings\":[]}";

        /// <summary>
        /// Posts a TORTELIN_SCAN message from the RSI page as the scanner would. The form acts on
        /// it only when jobId matches the running job; type is progress or complete, and pages goes
        /// into both the message text and the snapshot, e.g. complete with 2 pages reads "complete
        /// 2".
        /// </summary>
        static void Scan(string job, string type, string pledges, int pages) =>
            PageHook.PostFromPage(Rsi(), "{\"channel\":\"TORTELIN_SCAN\",\"jobId\":\"" + job + "\",\"type\":\"" + type + "\",\"message\":\"" + type + " " + pages +
                "\",\"snapshot\":{\"schema\":\"tortelin.hangar\",\"schemaVersion\":1,\"pledges\":[" + pledges + "],\"ships\":[],\"upgrades\":[],\"pages\":" + pages + "}}");

        [Fact]
        public void StartImportsTheHangar() => Ui.Run(() =>
        {
            var form = Ui.ShowMainForm();
            string job = Start(form, Pilot);
            Assert.NotNull(job);
            Assert.Equal("https://robertsspaceindustries.com/account/pledges", Rsi().Source);
            Assert.Equal("running", Phase(form));
            // Notices posted so far, so that only those raised by the scan messages below are
            // counted.
            int notices = PageHook.Posted(Ui.Dashboard()).Count(m => m.Contains("stateChanged"));
            Scan(job, "progress", Pledge("A"), 1);
            // A hangar page reloaded mid-scan is not navigated again.
            int loads = 0;
            // Counts navigations from here on; the test's own reload is the only one allowed.
            Rsi().NavigationStarting += (s, e) => loads++;
            Rsi().Navigate(Rsi().Source);
            Ui.Pump(300);
            // Exactly one navigation, the reload itself: the form did not send the page back to
            // the hangar on top of it.
            Assert.Equal(1, loads);
            Scan(job, "progress", Pledge("A") + "," + Pledge("B"), 2);
            Scan(job, "complete", Pledge("A") + "," + Pledge("B"), 2);
            Assert.True(Ui.PumpUntil(() => Phase(form) == "complete", 3000));
            // The two progress messages and the complete one must raise at least three new
            // stateChanged notices between them.
            Assert.True(PageHook.Posted(Ui.Dashboard()).Count(m => m.Contains("stateChanged")) >= notices + 3);
            // A fresh StateStore over the data folder reads what was written to disk, so this
            // checks the saved file, not the form's memory.
            var saved = new StateStore(Ui.Data).State;
            Assert.Equal("complete", Json.Text(Json.Get(saved, "progress"), "phase"));
            // The page count comes back as the text "2".
            Assert.Equal("2", Json.Text(Json.Get(saved, "progress"), "pages"));
            Assert.Contains("Pledge A", Json.Encode(saved));
            Assert.Contains("Pledge B", Json.Encode(saved));
        });

        [Fact]
        public void MessageOfAnotherJobIsIgnored() => Ui.Run(() =>
        {
            var form = Ui.ShowMainForm();
            Start(form, Pilot);
            // A complete message from job "another" must be dropped: the phase stays running and
            // its pledge never enters the state.
            Scan("another", "complete", Pledge("X"), 1);
            Ui.Pump(300);
            Assert.Equal("running", Phase(form));
            Assert.DoesNotContain("Pledge X", Json.Encode(Store(form).State));
        });

        [Fact]
        public void StopCancelsTheScanAndItsLaterMessages() => Ui.Run(() =>
        {
            var form = Ui.ShowMainForm();
            string job = Start(form, Pilot);
            Call(form, "StopImport");
            // Stopping marks the phase cancelled at once, and the page is told to abort the scan
            // with the running job's id.
            Assert.Equal("cancelled", Phase(form));
            Assert.Contains(PageHook.Scripts(Rsi()), s => s.Contains("__tortelinAbortScan(\"" + job + "\")"));
            // A late complete message from the stopped job leaves the phase cancelled.
            Scan(job, "complete", Pledge("A"), 1);
            Ui.Pump(300);
            Assert.Equal("cancelled", Phase(form));
        });

        [Fact]
        public void AnotherAccountThanTheSavedOneIsNotScanned() => Ui.Run(() =>
        {
            var form = Ui.ShowMainForm();
            // A saved handle Owner against the page's Pilot: start ends in error, names the saved
            // handle in the message, and no scanner is started, so Start returns null.
            Store(form).State["account"] = new Dictionary<string, object> { { "handle", "Owner" } };
            Assert.Null(Start(form, Pilot));
            Assert.Equal("error", Phase(form));
            Assert.Contains("Owner", Json.Text(Json.Get(Store(form).State, "progress"), "message"));
        });

        [Fact]
        public void LogoutOnTheHangarCallsRsiLogout() => Ui.Run(() =>
        {
            var form = Ui.ShowMainForm();
            string job = Start(form, Pilot);
            Scan(job, "complete", Pledge("A"), 1);
            Assert.True(Ui.PumpUntil(() => Phase(form) == "complete", 3000));
            // After a complete scan the account counts as connected, the state the logout below
            // has to undo.
            Assert.Equal("connected", Field(form, "connectionStatus"));
            Call(form, "LogoutRsi");
            // With the view on the hangar, logout runs a script on the page carrying the call
            // ("logout", "{}").
            Assert.Contains(PageHook.Scripts(Rsi()), s => s.Contains("(\"logout\", \"{}\")"));
            Assert.Equal("disconnected", Field(form, "connectionStatus"));
            Assert.True((bool)Store(form).State["rsiLoggedOut"]);
            // After logout the view moves to an address containing ship-upgrade.
            Assert.True(Ui.PumpUntil(() => Rsi().Source.Contains("ship-upgrade"), 3000));
            Ui.Ask(Ui.Dashboard(), "{\"id\":\"again\",\"method\":\"start\"}");
            // A new start after logout takes the view back to the pledges page.
            Assert.True(Ui.PumpUntil(() => Rsi().Source.EndsWith("/account/pledges"), 3000));
        });

        [Fact]
        public void LogoutAwayFromTheHangarClearsTheRsiProfile() => Ui.Run(() =>
        {
            var form = Ui.ShowMainForm();
            Ui.Dashboard();
            // Every RSI view created from now on gets an Rsi-Token cookie as soon as its core
            // exists.
            PageHook.CoreCreated += (core, folder) => { if (folder.Contains("WebView2RSI")) PageHook.SetCookie(core, "https://robertsspaceindustries.com/", "Rsi-Token", "t"); };
            Call(form, "LogoutRsi");
            // Away from the hangar the logout drops the RSI view altogether, still records
            // rsiLoggedOut, and the phase stays idle since no import ran.
            Assert.Null(Field(form, "rsi"));
            Assert.True((bool)Store(form).State["rsiLoggedOut"]);
            Assert.Equal("idle", Phase(form));
        });

        [Fact]
        public void SilentScannerEndsInTheTimeoutMessage() => Ui.Run(() =>
        {
            var form = Ui.ShowMainForm();
            Start(form, Pilot);
            // Puts the last scanner message 76 s in the past, one second beyond the 75 s the
            // message names, so the next check ends the import in error.
            typeof(MainForm).GetField("importLastMessageUtc", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, DateTime.UtcNow.AddSeconds(-76));
            Assert.True(Ui.PumpUntil(() => Phase(form) == "error", 3000));
            Assert.Contains("75 secondes", Json.Text(Json.Get(Store(form).State, "progress"), "message"));
        });

        // A signed-out import waiting on the hangar ends by its 60 s timeout while a session tick (dh) runs,
        // and stays ended: no import starts again by itself.
        [Fact]
        public void AnImportEndedByItsTimeoutStaysEnded() => Ui.Run(() =>
        {
            var form = Ui.ShowMainForm();
            // The page reports no signed-in account, so the import waits for the hangar instead of
            // starting a scanner.
            PlayPages("{\"channel\":\"TORTELIN_ACCOUNT\",\"status\":\"disconnected\",\"handle\":\"\"}");
            Ui.Ask(Ui.Dashboard(), "{\"id\":\"s\",\"method\":\"start\"}");
            var wait = typeof(MainForm).GetField("hangarWaitUtc", BindingFlags.NonPublic | BindingFlags.Instance);
            // The wait has begun once hangarWaitUtc is set, and the account check has finished
            // once probing is false.
            Assert.True(Ui.PumpUntil(() => (DateTime)wait.GetValue(form) != DateTime.MinValue && !(bool)Field(form, "probing"), 5000));
            // One session tick run by hand, with a null sender, before the timeout.
            typeof(MainForm).GetMethod("OnSessionTick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { null, EventArgs.Empty });
            // 61 s back, beyond the 60 s the message names.
            wait.SetValue(form, DateTime.UtcNow.AddSeconds(-61));
            Assert.True(Ui.PumpUntil(() => Phase(form) == "error", 3000));
            // 2.5 s more of the UI loop: the phase must stay error, so nothing restarts the import
            // by itself.
            Ui.Pump(2500);
            Assert.Equal("error", Phase(form));
            Assert.Contains("60 secondes", Json.Text(Json.Get(Store(form).State, "progress"), "message"));
            Assert.False((bool)Field(form, "pending"));
            // No job pending and the job id emptied, the state a new start begins from.
            Assert.Equal("", Field(form, "job"));
        });

        [Fact]
        public void SameAccountWithAnInventoryFinishesWithoutAScan() => Ui.Run(() =>
        {
            var saved = new StateStore(Ui.Data);
            saved.State["account"] = new Dictionary<string, object> { { "handle", "Pilot" } };
            // An empty pledges list saved with the same handle is what the test treats as an
            // existing inventory.
            saved.State["pledges"] = new object[0];
            saved.Save();
            var form = Ui.ShowMainForm();
            PlayPages(Pilot);
            // retry, not start, with the page answering the same handle.
            Ui.Ask(Ui.Dashboard(), "{\"id\":\"r\",\"method\":\"retry\"}");
            Assert.True(Ui.PumpUntil(() => Phase(form) == "complete", 8000));
            // No scanner call was ever run: a matching account with a saved inventory completes
            // without scanning.
            Assert.DoesNotContain(PageHook.Scripts(Rsi()), s => s.Contains("TORTELINDesktopScan("));
        });

        [Fact]
        public void ClosingMidImportSavesTheErrorProgress() => Ui.Run(() =>
        {
            var form = Ui.ShowMainForm();
            Start(form, Pilot);
            form.Close();
            // Closing mid-import writes the error phase to disk before the form goes; a fresh
            // store reads it back.
            Assert.Equal("error", Json.Text(Json.Get(new StateStore(Ui.Data).State, "progress"), "phase"));
        });

        // probe answers the connection status; TORTELIN_SHOW_RSI (EnsureRsi(true)) shows the RSI window,
        // whose back, forward and refresh buttons drive its view.
        [Fact]
        public void ProbeAndTheRsiWindowButtons() => Ui.Run(() =>
        {
            var form = Ui.ShowMainForm();
            // probe answers ready.
            Assert.Equal("ready", Json.Text(Ui.Ask(Ui.Dashboard(), "{\"id\":\"p\",\"method\":\"probe\"}")["result"], "status"));
            // EnsureRsi(true) returns a task that is polled rather than awaited; once done the
            // view is on a ship-upgrade address and rsiForm is visible.
            var show = (Task)typeof(MainForm).GetMethod("EnsureRsi", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { true });
            Assert.True(Ui.PumpUntil(() => show.IsCompleted && Rsi().Source.Contains("ship-upgrade"), 5000));
            Assert.True(((System.Windows.Forms.Form)Field(form, "rsiForm")).Visible);
            Rsi().Navigate("https://robertsspaceindustries.com/account/pledges");
            Assert.True(Ui.PumpUntil(() => Rsi().Source.EndsWith("/account/pledges"), 3000));
            // The navigation buttons sit inside panels of rsiForm and are found by their arrow
            // texts.
            var buttons = ((System.Windows.Forms.Form)Field(form, "rsiForm")).Controls.OfType<System.Windows.Forms.Panel>().SelectMany(p => p.Controls.OfType<System.Windows.Forms.Button>()).ToList();
            Func<string, System.Windows.Forms.Button> button = text => buttons.First(b => b.Text == text);
            button("←").PerformClick();
            Assert.True(Ui.PumpUntil(() => Rsi().Source.Contains("ship-upgrade"), 3000));
            button("→").PerformClick();
            Assert.True(Ui.PumpUntil(() => Rsi().Source.EndsWith("/account/pledges"), 3000));
            // Refresh is detected by new scripts run on the reloaded view, the count growing past
            // the one taken before the click.
            int scripts = PageHook.Scripts(Rsi()).Count;
            button("↻").PerformClick();
            Assert.True(Ui.PumpUntil(() => PageHook.Scripts(Rsi()).Count > scripts, 3000));
        });

        // The expiry check every 15 seconds closes the window and shows the notice.
        [Fact]
        public void ExpiryTimerClosesTheWindow() => Ui.Run(() =>
        {
            var form = Ui.ShowMainForm();
            var timer = (System.Windows.Forms.Timer)Field(form, "betaExpiryTimer");
            // Every 200 ms this timer closes any open window carrying the expiry notice's caption,
            // acting for the user.
            var close = new System.Windows.Forms.Timer { Interval = 200 };
            close.Tick += (o, e) => { foreach (var f in System.Windows.Forms.Application.OpenForms.OfType<System.Windows.Forms.Form>().Where(f => f.Text == "Bêta TORTELIN terminée").ToList()) f.Close(); };
            close.Start();
            // Raises the expiry timer's Tick through the protected Timer.OnTick instead of waiting
            // for its interval.
            typeof(System.Windows.Forms.Timer).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(timer, new object[] { EventArgs.Empty });
            close.Dispose();
            Assert.False(form.Visible);
            // After the expiry the main form is hidden and its expiry timer stopped.
            Assert.False(timer.Enabled);
        });
    }
}
