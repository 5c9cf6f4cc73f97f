// Test harness: runs each test on the UI thread (STA) with a WinForms SynchronizationContext and a fresh data home,
// pumps messages, and plays the dashboard page through the WebView2 stand-in's PageHook.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.StandIn;
using Xunit;

// UI tests share the process environment (XDG_DATA_HOME) and the stand-in's static hook.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TORTELIN.Tests
{
    public static class Ui
    {
        public const string DashboardPrefix = "https://tortelin.local/";
        public static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        static readonly List<Form> forms = new List<Form>();

        // This run's home (XDG_DATA_HOME: Mono's LocalApplicationData) and the app's Data folder in it.
        public static string Home { get; private set; }
        public static string Data => Path.Combine(Home, "TORTELIN", "HangarCCU", "Data");

        // One STA thread with a WinForms SynchronizationContext runs every UI test in turn (on Mono, work
        // posted from a second UI thread was never delivered, so one thread serves all tests).
        static readonly BlockingCollection<Action> work = new BlockingCollection<Action>();

        static Ui()
        {
            var thread = new Thread(() =>
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                foreach (Action next in work.GetConsumingEnumerable()) next();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        // Runs body on the UI thread with a fresh home and a reset hook; then closes and disposes the forms
        // it showed and deletes the home. Rethrows a failure; gives up after limitMs.
        public static void Run(Action body, int limitMs = 12000)
        {
            Exception failure = null;
            var done = new ManualResetEventSlim();
            work.Add(() =>
            {
                Home = Path.Combine(Path.GetTempPath(), "tortelin-test-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Home);
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
                PageHook.Reset();
                RsiSite.Reset();
                try { body(); }
                catch (Exception ex) { failure = ex; }
                finally
                {
                    foreach (Form form in forms) { form.Close(); form.Dispose(); }
                    forms.Clear();
                    Pump(50);
                    try { Directory.Delete(Home, true); } catch { }
                    done.Set();
                }
            });
            if (!done.Wait(limitMs)) throw new TimeoutException("The UI test did not end within " + limitMs + " ms.");
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        // Pumps messages (Application.DoEvents) until cond() holds or timeoutMs passes; returns cond().
        public static bool PumpUntil(Func<bool> cond, int timeoutMs)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!cond())
            {
                if (DateTime.UtcNow > end) return false;
                Application.DoEvents();
                Thread.Sleep(5);
            }
            return true;
        }

        public static void Pump(int ms) => PumpUntil(() => false, ms);

        // Creates and shows MainForm; Run closes and disposes it.
        public static MainForm ShowMainForm()
        {
            var form = new MainForm();
            forms.Add(form);
            form.Show();
            return form;
        }

        // The dashboard's CoreWebView2: the newest one whose page is on the dashboard URL.
        public static CoreWebView2 Dashboard(int timeoutMs = 5000)
        {
            CoreWebView2 found = null;
            PumpUntil(() => (found = PageHook.Created.LastOrDefault(c => c.Source.StartsWith(DashboardPrefix, StringComparison.Ordinal))) != null, timeoutMs);
            return found ?? throw new TimeoutException("The dashboard page was not opened.");
        }

        // The dashboard page posts message ({id, method, payload} or {id, type, ...}: a JSON text or an
        // object to serialize) and waits for the first message posted back to the page with that id.
        public static Dictionary<string, object> Ask(CoreWebView2 dashboard, object message, int timeoutMs = 5000)
        {
            string json = message as string ?? Serializer.Serialize(message);
            string id = Convert.ToString(Parse(json)["id"]);
            int from = PageHook.Posted(dashboard).Count;
            PageHook.PostFromPage(dashboard, json);
            Dictionary<string, object> reply = null;
            PumpUntil(() => (reply = Replies(dashboard, id, from).FirstOrDefault()) != null, timeoutMs);
            return reply ?? throw new TimeoutException("No reply to dashboard message " + id + ".");
        }

        // The messages posted to the page (from index from on) whose id is id.
        public static List<Dictionary<string, object>> Replies(CoreWebView2 core, string id, int from = 0)
            => PageHook.Posted(core).Skip(from).Select(Parse).Where(m => m.TryGetValue("id", out object v) && Convert.ToString(v) == id).ToList();

        public static Dictionary<string, object> Parse(string json) => Serializer.Deserialize<Dictionary<string, object>>(json);
    }
}
