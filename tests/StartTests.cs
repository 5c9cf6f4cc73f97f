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

        static string CloseDialogsWhile(Action run)
        {
            string captions = "";
            var timer = new Timer { Interval = 200 };
            timer.Tick += (o, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(x => !x.InvokeRequired).ToList()) { captions += f.GetType().Name + ":" + f.Text + ";"; f.Close(); }
            };
            timer.Start();
            run();
            timer.Dispose();
            return captions;
        }

        // Started as a user starts it: the expiry notice shows and the app ends without opening MainForm.
        [Fact]
        public void StartShowsTheExpiryNoticeAndEnds()
        {
            string captions = CloseDialogsWhile(() => RunMain());
            Assert.Contains("Bêta TORTELIN terminée", captions);
            Assert.DoesNotContain("MainForm", captions);
        }

        // This machine has no WebView2 runtime: the runtime check fails before any expiry check or
        // window, and the start-failure dialog says so.
        [Fact]
        public void DiagnoseWithoutTheRuntimeShowsTheStartFailureDialog()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime-check.json");
            File.Delete(file);
            string captions = CloseDialogsWhile(() => RunMain("--diagnose"));
            Assert.Equal("Form:TORTELIN Hangar & CCU;", captions.Replace("MessageBoxForm", "Form"));
            Assert.False(File.Exists(file));
        }
    }
}
