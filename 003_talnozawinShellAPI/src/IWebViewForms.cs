/*
 * Contract for opening a URI in a browser form, with web view settings.
 */
using System.Windows.Forms;

namespace talnoza.winShellAPI
{
    public interface IWebViewForms
    {
        Form ShowBrowser(string uri);
        bool WebViewEnableDevTools { get; set; }
        bool WebView2Enabled { get; }
    }
}
