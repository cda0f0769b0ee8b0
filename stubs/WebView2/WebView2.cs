// Sostituto del pacchetto Microsoft.Web.WebView2 (Core e WinForms) fuori da Windows: solo i membri che usano
// App.cs e SeldeZa.cs. Come su un PC senza il runtime di WebView2, CoreWebView2Environment.CreateAsync
// fallisce: App.Main apre allora la pagina con msedge.exe. Il controllo si disegna come un Control qualsiasi.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException() : base("Couldn't find a compatible Webview2 Runtime installation to host WebViews.") { }
    }

    public class CoreWebView2Environment
    {
        CoreWebView2Environment() { }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            return Task.FromException<CoreWebView2Environment>(new WebView2RuntimeNotFoundException());
        }
    }

    // Senza runtime non se ne crea mai uno: WebView2.CoreWebView2 resta null.
    public class CoreWebView2
    {
        CoreWebView2() { }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested { add { } remove { } }
        public void Navigate(string uri) { throw new WebView2RuntimeNotFoundException(); }
        public Task<string> ExecuteScriptAsync(string javaScript) { throw new WebView2RuntimeNotFoundException(); }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        CoreWebView2NewWindowRequestedEventArgs() { }
        public bool Handled { get; set; }
        public string Uri { get; }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }
        public CoreWebView2 CoreWebView2 { get { return null; } }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            return Task.FromException(new WebView2RuntimeNotFoundException());
        }
    }
}
