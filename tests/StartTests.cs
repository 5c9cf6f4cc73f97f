using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace TORTELIN.Tests
{
    public class StartTests
    {
        static void RunMain(params string[] args)
        {
            typeof(MainForm).Assembly.GetType("TORTELIN.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { args });
        }

        // Started as a user starts it: the expiry notice shows and the app ends without opening MainForm.
        [Fact]
        public void StartShowsTheExpiryNoticeAndEnds()
        {
            string captions = "";
            var timer = new Timer { Interval = 200 };
            timer.Tick += (o, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(x => !x.InvokeRequired).ToList()) { captions += f.GetType().Name + ":" + f.Text + ";"; f.Close(); }
            };
            timer.Start();
            RunMain();
            timer.Dispose();
            Assert.Contains("Bêta TORTELIN terminée", captions);
            Assert.DoesNotContain("MainForm", captions);
        }

        [Fact]
        public void DiagnoseWritesTheRuntimeCheckBeforeAnyWindow()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime-check.json");
            File.Delete(file);
            RunMain("--diagnose");
            var check = Json.Parse(File.ReadAllText(file));
            Assert.True(check.ContainsKey("webview2"));
            Assert.Equal(Environment.Version.ToString(), Json.Text(check, "dotnet"));
            Assert.Empty(Application.OpenForms.Cast<Form>().Where(x => !x.InvokeRequired));
        }
    }
}
