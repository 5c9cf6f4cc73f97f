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
            string captions = "";
            Ui.Run(() => captions = CloseDialogsWhile(() => RunMain()));
            Assert.Contains("Bêta TORTELIN terminée", captions);
            Assert.DoesNotContain("MainForm", captions);
        }

        // The runtime check writes runtime-check.json beside the exe, before any expiry check or window:
        // the runtime's version (here the stand-in's), the CLR version and the process bitness.
        [Fact]
        public void DiagnoseWritesTheRuntimeCheck()
        {
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime-check.json");
            File.Delete(file);
            string captions = "";
            Ui.Run(() => captions = CloseDialogsWhile(() => RunMain("--diagnose")));
            Assert.Equal("", captions);
            var check = Ui.Parse(File.ReadAllText(file));
            Assert.EndsWith("(stand-in)", (string)check["webview2"]);
            Assert.Equal(Environment.Version.ToString(), check["dotnet"]);
            Assert.Equal(Environment.Is64BitProcess, check["is64"]);
        }
    }
}
