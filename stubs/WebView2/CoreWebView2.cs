// Stand-in for Microsoft.Web.WebView2.Core.CoreWebView2 (the browser core behind the WebView2
// control). Navigation raises NavigationStarting, then serves the document through the
// WebResourceRequested filters or a virtual host folder mapping, as the engine would; it runs no
// script. The page's postMessage is given with RecibirDePagina, and what the host posts to the page
// (PostWebMessageAsJson) is raised as MensajePublicado and kept in MensajesParaPagina.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        private readonly Control _control;
        private readonly List<Regex> _filtros = new List<Regex>();
        private readonly Dictionary<string, string> _hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _mensajes = new List<string>();

        internal CoreWebView2(CoreWebView2Environment environment, Control control)
        {
            Environment = environment;
            _control = control;
        }

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        /// <summary>Address of the document shown.</summary>
        public string Source { get; private set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind)
            => _hosts[hostName] = folderPath;

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext)
            => _filtros.Add(new Regex("^" + Regex.Escape(uri).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase));

        public void Navigate(string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, e);
            if (e.Cancel) return;
            UltimaRespuesta = PedirRecurso(uri);
            Source = uri;
            _control.Invalidate();
        }

        /// <summary>
        /// Posts a message to the page. The stand-in keeps it and raises MensajePublicado with
        /// the JSON, which is what the page's chrome.webview "message" listener would get.
        /// </summary>
        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            lock (_mensajes) _mensajes.Add(webMessageAsJson);
            MensajePublicado?.Invoke(webMessageAsJson);
        }

        /// <summary>No engine renders the page here, so there is nothing to print: false.</summary>
        public Task<bool> PrintToPdfAsync(string resultFilePath, CoreWebView2PrintSettings printSettings)
            => Task.FromResult(false);

        // ---- solo del sustituto: el lado de la página ----

        /// <summary>Response to the document of the last navigation (null if none).</summary>
        public CoreWebView2WebResourceResponse UltimaRespuesta { get; private set; }

        /// <summary>Raised with each JSON that the host posts to the page.</summary>
        public event Action<string> MensajePublicado;

        /// <summary>Every JSON posted to the page so far.</summary>
        public string[] MensajesParaPagina { get { lock (_mensajes) return _mensajes.ToArray(); } }

        /// <summary>
        /// The page's <c>chrome.webview.postMessage(json)</c>: raises WebMessageReceived on the
        /// control's thread with the document's address as its source.
        /// </summary>
        public void RecibirDePagina(string webMessageAsJson)
        {
            var e = new CoreWebView2WebMessageReceivedEventArgs(Source ?? "about:blank", webMessageAsJson);
            Action lanzar = () => WebMessageReceived?.Invoke(this, e);
            if (_control.IsHandleCreated && _control.InvokeRequired) _control.BeginInvoke(lanzar);
            else lanzar();
        }

        /// <summary>
        /// A request of the page (document, script, style sheet): through the WebResourceRequested
        /// filters first, then a mapped virtual host folder; otherwise 404.
        /// </summary>
        public CoreWebView2WebResourceResponse PedirRecurso(string uri)
        {
            foreach (var f in _filtros)
                if (f.IsMatch(uri))
                {
                    var e = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest(uri));
                    WebResourceRequested?.Invoke(this, e);
                    if (e.Response != null) return e.Response;
                    break;
                }
            if (Uri.TryCreate(uri, UriKind.Absolute, out var u) && _hosts.TryGetValue(u.Host, out var carpeta))
            {
                var dentro = Path.GetFullPath(carpeta).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var ruta = Path.GetFullPath(Path.Combine(dentro, Uri.UnescapeDataString(u.AbsolutePath.TrimStart('/'))));
                if (ruta.StartsWith(dentro, StringComparison.Ordinal) && File.Exists(ruta))
                    return Environment.CreateWebResourceResponse(File.OpenRead(ruta), 200, "OK", "");
            }
            return Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
        }
    }
}
