using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TORTELIN
{
    // PLACEHOLDERS: members that MainForm's parts call; each is filled by its issue.
    public sealed partial class MainForm : Form
    {
        private bool hangarArmed;
        private string status = "";
        private void Notify() { Notify(false); }
        private void Reply(string id, object result) { Reply(id, result, null); }
        private string AssetBrowserScript(string path, string body = null) { throw new NotImplementedException(); }
        private Task ApplyScannerResources(bool scanning) { throw new NotImplementedException(); }
        private Task ensureRunning() { throw new NotImplementedException(); }
        private Task CloseActiveSession() { throw new NotImplementedException(); }
        private Task<object> ClearRsiCache() { throw new NotImplementedException(); }
        private Task<object> CaptureScreenshot() { throw new NotImplementedException(); }
        private void ViewScreenshot(string dataUrl) { throw new NotImplementedException(); }
        private object DeleteScreenshot(string dataUrl) { throw new NotImplementedException(); }
        private Task SendMail(object config, string fromName, string subject, string body, bool html) { throw new NotImplementedException(); }
        private static string SanitizeDiagnostic(string value) { throw new NotImplementedException(); }
        private Task CreateRequestContexts() { throw new NotImplementedException(); }
        private void BringShopToFront() { throw new NotImplementedException(); }
        private Task<object> CurrentWarbondOffers() { throw new NotImplementedException(); }
    }
}
