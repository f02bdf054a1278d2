/*
 * Shows a purchase page in an embedded WebView2 browser and turns a key that the page posts back
 * into an activation on this machine. The browser starts only on Load, then navigates, and
 * OnMensaje handles the page's messages. OnMensaje stores each activation outcome in Resultado.
 * The form closes with DialogResult.OK when the key is valid or is a renewal that has not started
 * yet.
 */
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Talnoza.TableroFiscal;

/// <summary>
/// Ventana de compra: navega al sitio de compra y recibe la clave por postMessage
/// para activarla en este equipo.
/// </summary>
internal sealed class FormCompra : Form
{
    private readonly string _url;
    /// <summary>
    /// Folder handed to WebView2 as its user data folder, where the browser keeps its profile.
    /// </summary>
    private readonly string _datosWebView;
    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };

    public ResultadoClave? Resultado { get; private set; }

    public FormCompra(string url, string datosWebView)
    {
        _url = url;
        _datosWebView = datosWebView;
        Text = "Comprar Tablero Fiscal";
        Width = 960;
        Height = 820;
        StartPosition = FormStartPosition.CenterParent;
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        Controls.Add(_web);
        // The browser starts on Load rather than in the constructor, and IniciarAsync reports a
        // failed environment setup itself.
        Load += async (_, _) => await IniciarAsync();
    }

    private async Task IniciarAsync()
    {
        try
        {
            var env = await CoreWebView2Environment.CreateAsync(null, _datosWebView);
            await _web.EnsureCoreWebView2Async(env);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "No se pudo abrir la ventana de compra: " + ex.Message,
                "Tablero Fiscal", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
            return;
        }
        var core = _web.CoreWebView2;
        core.Settings.AreDevToolsEnabled = Debugger.IsAttached;
        core.Settings.IsStatusBarEnabled = true;
        // Las ventanas nuevas con HTTPS se abren en el navegador del sistema.
        core.NewWindowRequested += (_, e) =>
        {
            // Marking the request handled stops the embedded view from opening its own window, so
            // targets that are not HTTPS are simply dropped.
            e.Handled = true;
            if (e.Uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                try { Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true }); }
                catch { }
        };
        core.WebMessageReceived += OnMensaje;
        core.Navigate(_url);
    }

    // Mensaje de la página: tipo "clave" con la clave como texto; solo desde HTTPS.
    private void OnMensaje(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(e.WebMessageAsJson);
            var raiz = doc.RootElement;
            if (raiz.ValueKind != System.Text.Json.JsonValueKind.Object) return;
            // A "tipo" that is not a string makes GetString throw, so the catch below shows the
            // save-failure warning instead of ignoring the message.
            if (!raiz.TryGetProperty("tipo", out var tipo) || tipo.GetString() != "clave") return;
            if (!raiz.TryGetProperty("clave", out var clave)
                || clave.ValueKind != System.Text.Json.JsonValueKind.String) return;
            // The sender's address must be absolute and use HTTPS, and messages from any other
            // page are ignored without notice.
            if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var origen)
                || origen.Scheme != Uri.UriSchemeHttps) return;
            var resultado = Licencia.Activar(clave.GetString(), null, null, null);
            Resultado = resultado;
            // A renewal that has not started yet counts as success here even though its Ok is
            // false, because the key was stored for later.
            if (resultado.Ok || resultado.Estado == EstadoClave.AunNoVigente)
            {
                MessageBox.Show(this, resultado.Ok
                        ? "¡Listo! Tu licencia quedó activada en este equipo."
                        : "Listo: tu renovación quedó guardada; empieza al vencer tu licencia actual.",
                    "Tablero Fiscal", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                // The form stays open so the user can try again or copy the key by hand.
                MessageBox.Show(this, resultado.Mensaje +
                    "\n\nCopia la clave de la página y pégala en «Activar».", "Tablero Fiscal",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "No se pudo guardar la clave: " + ex.Message +
                "\n\nCopia la clave y pégala en «Activar».", "Tablero Fiscal",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
}
