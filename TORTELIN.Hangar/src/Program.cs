/*
 * Starts the program: with the --diagnose argument it writes runtime details to a JSON file beside
 * the executable and exits without any window; otherwise it sets up WinForms and runs the main
 * form if the beta check allows. Any startup exception ends in an error dialog.
 */
using System;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace TORTELIN
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                // The null check keeps Contains from throwing.
                if (args != null && args.Contains("--diagnose"))
                {
                    string version = CoreWebView2Environment.GetAvailableBrowserVersionString();
                    File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime-check.json"), Json.Encode(new { webview2 = version, dotnet = Environment.Version.ToString(), is64 = Environment.Is64BitProcess }));
                    return;
                }

                // Both calls come before any window is created, because
                // SetCompatibleTextRenderingDefault throws once one exists.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                // A false result ends Main, and so the process, without opening the main form.
                if (!BetaExpiry.AllowStart())
                    return;

                Application.Run(new MainForm());
            }
            catch (Exception ex)
            {
                MessageBox.Show("TORTELIN n'a pas pu démarrer.\n\n" + ex.Message + "\n\nCette application utilise Microsoft Edge WebView2.", "TORTELIN Hangar & CCU", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
