/*
 * xUnit tests that run descargaSAT's main window inside the test process and drive it through its
 * controls. Each test builds an Entorno, optionally with an e.firma, CFDI and SatStandIn. Ventana
 * then starts Main on an STA thread, waits for frmMain, selects the test's RFC and runs the checks
 * on the window thread. Clic presses a button while a timer answers the dialogs it opens and
 * collects their messages, so tests assert on both the grid and the messages shown. The Trabajo
 * collection keeps these tests from running in parallel with others in that collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace descargaSAT.Tests
{
    /// <summary>descargaSAT's window (frmMain, as Main opens it with the CFDI root), driven by its controls under Xvfb against the SAT stand-in.</summary>
    [Collection("Trabajo")]
    public class FrmMainTests
    {
        /// <summary>
        /// An RFC other than the test's, used as the counterpart in the seeded CFDI.
        /// </summary>
        const string Otro = "XEXX010101000";

        /// <summary>
        /// Yesterday at 10:00, which falls inside the yesterday-to-today range the send test
        /// requests.
        /// </summary>
        static DateTime Ayer { get { return DateTime.Today.AddDays(-1).AddHours(10); } }

        [Fact]
        public void D3_Lista_el_contribuyente_y_sus_solicitudes()
        {
            using (Entorno e = new Entorno())
            {
                e.EFirma();
                string id = Guid.NewGuid().ToString().ToUpperInvariant();
                // A request file named by its id with the .sol extension, holding JSON with edosol
                // 3 and archivos 2; the window must list it as one finished row.
                File.WriteAllText(Path.Combine(e.DirRfc, id + ".sol"), talnoza.winShellAPI.DesktopServices.JSONSerialize(new Dictionary<string, object>
                { { "id", id }, { "fenvio", DateTime.Now }, { "tiposol", "Recibidos" }, { "tipodoc", "CFDI" }, { "edosol", 3 }, { "archivos", 2 } }));

                Ventana(e, f =>
                {
                    Assert.Equal(e.Raiz, C<TextBox>(f, "txtDestino").Text);
                    Assert.True(Directory.Exists(e.Raiz));
                    DataGridView g = C<DataGridView>(f, "dgvSolicitudes");
                    // Single holds because this .sol is the only one for the fresh RFC.
                    Assert.Single(g.Rows.Cast<DataGridViewRow>());
                    Assert.Equal(id, g.Rows[0].Cells["id"].Value);
                    Assert.Equal("Terminada", g.Rows[0].Cells["edosol"].Value);
                    Assert.Equal("Estado", g.Columns["edosol"].HeaderText);
                });
            }
        }

        [Fact]
        public void D3_Envia_por_fechas_verifica_y_descarga_a_la_carpeta_de_CFDI()
        {
            using (Entorno e = new Entorno())
            {
                e.EFirma();
                // The test RFC is the emitter and the date is yesterday, so an Emitidos request
                // from yesterday through today covers it.
                string uuid = e.Cfdi(e.Rfc, Otro, Ayer);
                e.IniciarSat();
                Ventana(e, f =>
                {
                    C<DateTimePicker>(f, "dtpInicio").Value = Ayer.Date;
                    C<DateTimePicker>(f, "dtpFinal").Value = DateTime.Today;
                    C<ComboBox>(f, "cmbTipoSolicitud").SelectedItem = TipoSolicitud.Emitidos;
                    // An empty result means the click opened no message box.
                    Assert.Empty(Clic(f, "btnEnviar"));
                    DataGridView g = C<DataGridView>(f, "dgvSolicitudes");
                    Assert.Equal("Emitidos", g.CurrentRow.Cells["tiposol"].Value);

                    Assert.Empty(Clic(f, "btnVerificar"));
                    Assert.Equal("Terminada", g.CurrentRow.Cells["edosol"].Value);
                    // One file, because Datos holds only this one CFDI.
                    Assert.Equal(1, g.CurrentRow.Cells["archivos"].Value);

                    Assert.Empty(Clic(f, "btnDescargar"));
                    // The XML lands in the Emitidos folder of yesterday's month under Raiz.
                    Assert.True(File.Exists(Path.Combine(e.Mes(Ayer), "Emitidos", uuid + ".xml")));
                });
            }
        }

        [Fact]
        public void D3_Envia_por_UUID_y_verifica()
        {
            using (Entorno e = new Entorno())
            {
                e.EFirma();
                // Here the test RFC is the receiver, matching the Recibidos request.
                string uuid = e.Cfdi(Otro, e.Rfc, Ayer);
                e.IniciarSat();
                Ventana(e, f =>
                {
                    C<ComboBox>(f, "cmbTipoSolicitud").SelectedItem = TipoSolicitud.Recibidos;
                    // The UUID is typed in lower case while the file holds it in upper case, so
                    // the test passes only if case does not matter.
                    C<TextBox>(f, "txtUUID").Text = uuid.ToLowerInvariant();
                    Assert.Empty(Clic(f, "btnEnviarFolio"));
                    DataGridView g = C<DataGridView>(f, "dgvSolicitudes");
                    Assert.Equal("Recibidos", g.CurrentRow.Cells["tiposol"].Value);

                    Assert.Empty(Clic(f, "btnVerificar"));
                    Assert.Equal("Terminada", g.CurrentRow.Cells["edosol"].Value);
                    Assert.Equal(1, g.CurrentRow.Cells["archivos"].Value);
                });
            }
        }

        [Fact]
        public void D3_Alta_de_efirma_rechaza_vencida_y_contrasena_erronea_y_registra_la_buena()
        {
            using (Entorno e = new Entorno())
            {
                // No e.firma is created beforehand; the test registers it through the window.
                e.IniciarSat();
                string cer = Path.Combine(e.Temp, "e.cer"), key = Path.Combine(e.Temp, "e.key");
                Ventana(e, f =>
                {
                    C<TextBox>(f, "txtCer").Text = cer;
                    C<TextBox>(f, "txtKey").Text = key;

                    // First a certificate that expired yesterday, offered with the right password.
                    EFirma.Crear(cer, key, e.Rfc, "secreto", DateTime.UtcNow.AddYears(-1), DateTime.UtcNow.AddDays(-1));
                    // Clic returns the message texts in order; exactly this one is expected.
                    Assert.Equal(new[] { "El certificado e.Firma presentado está vencido" }, Clic(f, "btnAlta", "secreto"));

                    EFirma.Crear(cer, key, e.Rfc, "secreto", DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddYears(1));
                    Assert.Equal(new[] { "La contraseña no corresponde a la llave privada de la e.Firma" }, Clic(f, "btnAlta", "otra"));
                    // A rejected registration leaves no taxpayer folder behind.
                    Assert.False(Directory.Exists(e.DirRfc));

                    // the right password gets the SAT's token and registers the taxpayer
                    Assert.Empty(Clic(f, "btnAlta", "secreto"));
                    Assert.Equal("e.firma registrada: " + e.Rfc, C<Label>(f, "lblEstado").Text);
                    // The registered files must be byte-for-byte copies of the chosen ones.
                    Assert.Equal(File.ReadAllBytes(cer), File.ReadAllBytes(Path.Combine(e.DirRfc, "e.firma.cer")));
                    Assert.Equal(File.ReadAllBytes(key), File.ReadAllBytes(Path.Combine(e.DirRfc, "e.firma.key")));
                    Assert.Equal("secreto", talnoza.winShellAPI.DesktopServices.Decrypt(File.ReadAllText(Path.Combine(e.DirRfc, "e.firma.pwd"))));
                });
            }
        }

        // ------------------------------------------------------------------ helpers

        /// <summary>
        /// Starts the program as TableroFiscal does (descargaSAT.exe with the CFDI root; Main opens frmMain) on an STA
        /// thread of this process, selects the test's taxpayer, runs the checks on the window's thread and closes it.
        /// Running Main this way also gives the test host the entry assembly that the engine's path is taken from.
        /// </summary>
        static void Ventana(Entorno e, Action<Form> pruebas)
        {
            // The URLs are moved before Main starts, so the window talks to this test's service.
            ApuntarSat(e.UrlSat);
            Exception error = null;
            Thread t = new Thread(() =>
            {
                // Runs the program's Main in this AppDomain with the CFDI root as its only
                // argument; an exception is kept for the assertion message.
                try { AppDomain.CurrentDomain.ExecuteAssembly(typeof(frmMain).Assembly.Location, new[] { e.Raiz }); }
                catch (Exception ex) { error = ex; }
            });
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            Form f = null;
            // Up to 300 polls of 100 ms, about 30 seconds, stopping early once the form appears or
            // the thread ends.
            for (int i = 0; i < 300 && f == null && t.IsAlive; i++)
            {
                Thread.Sleep(100);
                // Only a frmMain with a handle that is visible counts, so the Invoke below has a
                // window to run on.
                f = Application.OpenForms.OfType<frmMain>().FirstOrDefault(x => x.IsHandleCreated && x.Visible);
            }
            try
            {
                Assert.True(f != null, "No se abrió la ventana: " + error);
                // The checks run through Invoke on the thread that created the controls, as
                // Windows Forms requires.
                f.Invoke((Action)(() =>
                {
                    ListBox l = C<ListBox>(f, "lstContribuyentes");
                    // Items are matched by ToString against the RFC; with no match nothing is
                    // selected.
                    foreach (object c in l.Items) if (c.ToString() == e.Rfc) l.SelectedItem = c;
                    pruebas(f);
                }));
            }
            finally
            {
                // Closing the form lets Main return; Join waits up to 30 seconds, after which the
                // background thread is left behind.
                if (f != null) f.Invoke((Action)f.Close);
                t.Join(30000);
            }
        }

        /// <summary>Each test has its own stand-in: the service URLs (already moved once by DESCARGASAT_SAT_URL) are moved to it.</summary>
        static void ApuntarSat(string url)
        {
            Environment.SetEnvironmentVariable("DESCARGASAT_SAT_URL", url);
            // Forces Servicio's static initialization to run now, before the fields are rewritten,
            // so it cannot overwrite them later; it runs at most once per process.
            RuntimeHelpers.RunClassConstructor(typeof(Servicio).TypeHandle);
            foreach (Type t in new[] { typeof(Servicio.URL_CFDI), typeof(Servicio.URL_CR) })
                foreach (FieldInfo fi in t.GetFields())
                {
                    string v = (string)fi.GetValue(null);
                    // Keeps everything from the last '/' before .sat.gob.mx onward, so the host
                    // becomes the first path segment under url. An already rewritten value gives
                    // the same suffix, so later tests in the same process only swap the prefix.
                    fi.SetValue(null, url + v.Substring(v.LastIndexOf('/', v.IndexOf(".sat.gob.mx"))));
                }
        }

        static T C<T>(Form f, string nombre) where T : Control
        {
            // Searches nested controls too; Single throws unless exactly one control has that
            // name.
            return (T)f.Controls.Find(nombre, true).Single();
        }

        /// <summary>
        /// Clicks a button. The dialogs it opens are answered from a timer: the password box gets
        /// <paramref name="contrasena"/>, a message box is read and closed. Returns the messages shown.
        /// </summary>
        static List<string> Clic(Form f, string boton, string contrasena = null)
        {
            List<string> mensajes = new List<string>();
            // A Windows Forms timer ticks on the UI thread and keeps ticking while PerformClick
            // sits in a modal dialog's message loop, which is how the dialogs get answered.
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += (s, a) =>
                {
                    // Every visible form other than the main window is handled as a dialog; ToList
                    // copies first because closing a form changes OpenForms.
                    foreach (Form d in Application.OpenForms.Cast<Form>().Where(x => x != f && x.Visible).ToList())
                    {
                        // The password box is recognized by its type name, filled with contrasena
                        // and confirmed with its OK button.
                        if (d.GetType().Name == "formInputBox")
                        {
                            d.Controls.Find("cInput", true)[0].Text = contrasena;
                            ((Button)d.Controls.Find("cOk", true)[0]).PerformClick();
                        }
                        else
                        {
                            // A message box's text is read from a private msgbox_text field when
                            // the type has one, otherwise from the form's title.
                            FieldInfo texto = d.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                            mensajes.Add(texto != null ? (string)texto.GetValue(d) : d.Text);
                            d.Close();
                        }
                    }
                };
                timer.Start();
                C<Button>(f, boton).PerformClick();
                // Stopped as soon as the click returns, so later dialogs are not answered.
                timer.Stop();
            }
            // Processes pending window messages from the click before the test reads the controls.
            Application.DoEvents();
            return mensajes;
        }
    }
}
