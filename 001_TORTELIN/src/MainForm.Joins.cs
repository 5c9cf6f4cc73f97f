using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TORTELIN
{
    public sealed partial class MainForm : Form
    {
        private bool hangarArmed;
        private string status = "";

        private void Notify() { Notify(false); }

        private void Reply(string id, object result) { Reply(id, result, null); }

        // PLACEHOLDER until its issue is resolved.
        private Task<object> ClearRsiCache() { throw new NotImplementedException(); }
    }
}
