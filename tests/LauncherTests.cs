extern alias launcher;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using LauncherExpiry = launcher::TORTELIN.BetaExpiry;

namespace TORTELIN.Tests
{
    public class LauncherTests
    {
        static readonly Assembly Exe = typeof(LauncherExpiry).Assembly;

        [Fact]
        public void PayloadIsTheZippedAppFolder()
        {
            using (Stream s = Exe.GetManifestResourceStream("TORTELIN.Payload"))
            using (ZipArchive zip = new ZipArchive(s, ZipArchiveMode.Read))
            {
                Assert.Contains(zip.Entries, e => e.FullName == "TORTELIN.Hangar.exe");
                Assert.Contains(zip.Entries, e => e.FullName.StartsWith("assets/"));
            }
        }

        [Fact]
        public void ExpiryIncludesTheEndInstantAndConvertsLocalTimes()
        {
            DateTime end = LauncherExpiry.EndUtc;
            Assert.True(LauncherExpiry.IsExpired(end));
            Assert.False(LauncherExpiry.IsExpired(end.AddTicks(-1)));
            Assert.False(LauncherExpiry.IsExpired(end.AddTicks(-1).ToLocalTime()));
            Assert.True(LauncherExpiry.IsExpired(end.ToLocalTime()));
        }

        // Started from a link as a user starts it: the expiry notice shows, and the launcher ends
        // without registering the link protocol or recording the chain.
        [Fact]
        public void LinkStartShowsTheNoticeAndEndsBeforeRegistering()
        {
            string chain = Guid.NewGuid().ToString("N");
            string caption = null;
            var timer = new System.Windows.Forms.Timer { Interval = 200 };
            timer.Tick += (o, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(x => !x.InvokeRequired).ToList()) { caption = f.Text; f.Close(); }
            };
            timer.Start();
            Exe.GetType("TORTELIN.Launcher").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { new[] { "tortelin-hangar://chain/" + chain } });
            timer.Dispose();
            Assert.Equal("Bêta TORTELIN terminée", caption);
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\Classes\tortelin-hangar"));
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TORTELIN", "HangarCCU", "Data", "open-chain.txt");
            Assert.False(File.Exists(file) && File.ReadAllText(file).Contains(chain));
        }
    }
}
