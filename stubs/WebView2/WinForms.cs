// A stand-in for the WebView2 runtime's WinForms control (NuGet Microsoft.Web.WebView2, namespace
// Microsoft.Web.WebView2.WinForms): an empty control around the stand-in CoreWebView2 (see Core.cs).
// Same names and signatures as the real package, only the members the app calls.
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        Task initializing;

        public CoreWebView2 CoreWebView2 { get; private set; }

        // Current top-level document, as System.Uri; null until the CoreWebView2 exists.
        public Uri Source => CoreWebView2 == null ? null : new Uri(CoreWebView2.Source);

        public bool CanGoBack => CoreWebView2 != null && CoreWebView2.CanGoBack;
        public bool CanGoForward => CoreWebView2 != null && CoreWebView2.CanGoForward;
        public void GoBack() => CoreWebView2?.GoBack();
        public void GoForward() => CoreWebView2?.GoForward();
        public void Reload() => CoreWebView2?.Reload();

        // The control raises these from its CoreWebView2's events, with itself as sender.
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        // Creates the CoreWebView2 once, later on the UI thread; later calls return the same task.
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (initializing == null)
                initializing = CoreWebView2Environment.Later(SynchronizationContext.Current, () =>
                {
                    var core = new CoreWebView2(environment);
                    core.NavigationStarting += (s, e) => NavigationStarting?.Invoke(this, e);
                    core.SourceChanged += (s, e) => SourceChanged?.Invoke(this, e);
                    core.WebMessageReceived += (s, e) => WebMessageReceived?.Invoke(this, e);
                    CoreWebView2 = core;
                    return true;
                });
            return initializing;
        }

        public Task<string> ExecuteScriptAsync(string script)
        {
            if (CoreWebView2 == null) throw new InvalidOperationException("CoreWebView2 is not initialized yet.");
            return CoreWebView2.ExecuteScriptAsync(script);
        }

        // Disposing the control closes its browser: no more events from it.
        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null) CoreWebView2.Closed = true;
            base.Dispose(disposing);
        }
    }
}
