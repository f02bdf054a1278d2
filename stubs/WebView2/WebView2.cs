// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2 (the WebView2 browser control for Windows
// Forms). There is no browser engine here: the control is a plain Control that shows the address
// of its document, and the page's side (its postMessage, and the messages it gets) is driven
// through CoreWebView2's RecibirDePagina and MensajePublicado.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public WebView2()
        {
            BackColor = Color.White;
        }

        /// <summary>Creates the CoreWebView2 on the given environment, once.</summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
                CoreWebView2 = new CoreWebView2(environment ?? new CoreWebView2Environment(null, null), this);
            return Task.FromResult(0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var texto = CoreWebView2 == null ? "WebView2 (stand-in): sin iniciar"
                : "WebView2 (stand-in): " + (CoreWebView2.Source ?? "about:blank") +
                  (CoreWebView2.UltimaRespuesta != null ? "  [" + CoreWebView2.UltimaRespuesta.StatusCode + "]" : "");
            TextRenderer.DrawText(e.Graphics, texto, Font, new Point(8, 8), Color.Black, TextFormatFlags.NoPrefix);
        }
    }
}
