using System;
using System.Windows.Forms;

namespace TORTELIN
{
    static class Program
    {
        /// <summary>
        /// Windows Forms and the WebView2 controls need a single-threaded apartment on the UI
        /// thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
