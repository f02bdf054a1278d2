// Stand-in for Microsoft.Web.WebView2.Core.CoreWebView2Environment (the WebView2 runtime and its
// user data folder) and the response and print-settings objects it creates.
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        internal CoreWebView2Environment(string browserExecutableFolder, string userDataFolder)
        {
            BrowserExecutableFolder = browserExecutableFolder;
            UserDataFolder = userDataFolder;
        }

        public string BrowserExecutableFolder { get; }
        public string UserDataFolder { get; }

        /// <summary>Creates the user data folder, as the runtime does.</summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            // A null or empty folder stays null here and nothing is created, unlike WebView2,
            // which then uses a default folder beside the executable.
            if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment(browserExecutableFolder, userDataFolder));
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
            => new CoreWebView2WebResourceResponse(content, statusCode, reasonPhrase, headers);

        public CoreWebView2PrintSettings CreatePrintSettings() => new CoreWebView2PrintSettings();
    }

    public class CoreWebView2WebResourceResponse
    {
        internal CoreWebView2WebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            Content = content; StatusCode = statusCode; ReasonPhrase = reasonPhrase; Headers = headers;
        }
        public Stream Content { get; }
        public int StatusCode { get; }
        public string ReasonPhrase { get; }
        /// <summary>The headers as given, one "Name: value" per line.</summary>
        public string Headers { get; }
    }

    public class CoreWebView2PrintSettings
    {
        public double PageWidth { get; set; }
        public double PageHeight { get; set; }
        public double MarginTop { get; set; }
        public double MarginBottom { get; set; }
        public double MarginLeft { get; set; }
        public double MarginRight { get; set; }
        public bool ShouldPrintBackgrounds { get; set; }
        public bool ShouldPrintHeaderAndFooter { get; set; }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
    }
}
