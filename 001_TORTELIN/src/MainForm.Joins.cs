using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TORTELIN
{
    public sealed partial class MainForm : Form
    {
        private bool hangarArmed;
        private string status = "";
        // The RSI window's cache action, set by EnsureRsi: its cache button and the dashboard's
        // clearRsiCache run it.
        private Func<Task> clearRsiCache;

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
