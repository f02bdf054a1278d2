/*
 * Drives the dashboard window through its test helper the way the web page does. Each test opens a
 * TableroVentana, sends named operations with JSON arguments through Datos, or through Pedir where
 * an error reply is expected, and checks the JSON replies together with the files left under the
 * helper's directories. Arguments are built with the small A helper and reuse the fixed RFC and
 * UUIDs the helper exposes. Esperar polls wherever work runs in the background or in another
 * window.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows.Forms;
using Talnoza.TableroFiscal;
using Xunit;

// Las pruebas cambian las variables TABLERO_* del proceso: van una tras otra.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TableroFiscal.Tests
{
    /// <summary>El tablero (T4) y la ventana de compra (T5), manejados como los maneja la página.</summary>
    public class TableroTests
    {
        /// <summary>
        /// Builds a JsonObject from (key, value) pairs in order; a repeated key overwrites the
        /// earlier value through the indexer instead of throwing, and implicit conversions let
        /// strings, ints and nested objects pass as JsonNode.
        /// </summary>
        static JsonObject A(params (string k, JsonNode v)[] ps)
        {
            var o = new JsonObject();
            foreach (var (k, v) in ps) o[k] = v;
            return o;
        }


        [Fact]
        public void Arranca_con_rfc_y_pantalla_y_sirve_la_portada()
        {
            // Command-line style arguments choose the RFC and the start screen, and the asserted
            // Source shows they become the rfc and p query parameters of the virtual host's index
            // page.
            using (var t = new TableroVentana().Abrir("--rfc", TableroVentana.Rfc, "--pantalla", "resumen"))
            {
                Assert.Equal("https://app.tablero.local/index.html?rfc=" + TableroVentana.Rfc + "&p=resumen", t.Core.Source);
                Assert.Equal(200, t.Core.UltimaRespuesta.StatusCode);
                Assert.Contains("app.js", new StreamReader(t.Core.UltimaRespuesta.Content).ReadToEnd());
                // PedirRecurso asks the virtual host for any path: the bundled stylesheet comes
                // back with XSL content, while an unknown path gives 404.
                var xsl = t.Core.PedirRecurso("https://app.tablero.local/deco.xsl");
                Assert.Contains("xsl:stylesheet", new StreamReader(xsl.Content).ReadToEnd());
                Assert.Equal(404, t.Core.PedirRecurso("https://app.tablero.local/no-existe.js").StatusCode);

                // A start with no licence file lands in permitted trial mode, and the side effect
                // checked is the prueba.json written into LicenciaDir.
                var est = t.Datos("estado");
                Assert.Equal("prueba", (string)est["licencia"]["Modo"]);
                Assert.True((bool)est["licencia"]["Permitido"]);
                Assert.True(File.Exists(Path.Combine(t.LicenciaDir, "prueba.json")));
            }
        }

        [Fact]
        public void Contribuyentes_cobertura_solicitudes_y_visor()
        {
            using (var t = new TableroVentana().Abrir())
            {
                var rfc = A(("rfc", TableroVentana.Rfc));
                var c = (JsonArray)t.Datos("contribuyentes");
                Assert.Equal(TableroVentana.Rfc, (string)c.Single()["Rfc"]);
                Assert.Equal("Bien", (string)c.Single()["textoCodigo"]);
                // Coverage over the last 3 months must mention both the RFC and the helper's
                // month, so the seeded data falls inside that window.
                var cob = t.Datos("cobertura", A(("meses", 3))).ToJsonString();
                Assert.Contains(TableroVentana.Rfc, cob);
                Assert.Contains(t.Mes, cob);
                Assert.Contains(t.Mes, t.Datos("cobertura_rfc", rfc).ToJsonString());
                // These exact values follow the data the helper seeds: one download request noting
                // one new CFDI, two log entries, and the helper's month first in the viewer's
                // month list.
                Assert.Equal("Descargada: 1 nuevos", (string)t.Datos("solicitudes", rfc)[0]["nota"]);
                Assert.Equal(2, ((JsonArray)t.Datos("bitacora", rfc)).Count);
                Assert.Equal(t.Mes, (string)t.Datos("visor_meses", rfc)[0]);

                // The search filter is nested under filtro; filas is set to 50, more than the two
                // seeded documents, so both come back.
                var filtro = A(("filtro", A(("rfc", TableroVentana.Rfc), ("filas", 50))));
                var v = t.Datos("visor_buscar", filtro);
                Assert.Equal(2, (int)v["total"]);
                // Each row carries the UUID in u and a ruta that leer_xml accepts together with
                // the RFC to return the raw XML.
                var fila = ((JsonArray)v["filas"]).First(f => (string)f["u"] == TableroVentana.UuidEmitido);
                var xml = t.Datos("leer_xml", A(("rfc", TableroVentana.Rfc), ("ruta", (string)fila["ruta"])));
                Assert.Contains(TableroVentana.UuidEmitido, (string)xml["xml"]);

                // Saving a note and category for a UUID makes it searchable: a q search for a word
                // of the note then matches exactly one row, and that row reports the note text.
                t.Datos("nota_guardar", A(("rfc", TableroVentana.Rfc), ("uuid", TableroVentana.UuidEmitido),
                    ("nota", "revisar con el cliente"), ("categoria", "Gasto")));
                v = t.Datos("visor_buscar", A(("filtro", A(("rfc", TableroVentana.Rfc), ("q", "revisar")))));
                Assert.Equal("revisar con el cliente", (string)v["filas"].AsArray().Single()["nota"]);

                Assert.NotNull(t.Datos("alertas") as JsonArray);
                Assert.NotNull(t.Datos("avisos") as JsonArray);
                // Un RFC que no lo es no llega a ninguna ruta.
                Assert.Equal("RFC inválido", (string)t.Pedir("solicitudes", A(("rfc", "../x")))["error"]);
            }
        }

        [Fact]
        public void Exporta_a_excel_y_zip_e_importa_carpeta_y_zip()
        {
            using (var t = new TableroVentana().Abrir())
            {
                var filtro = A(("rfc", TableroVentana.Rfc));
                // Exporting three columns to xlsx reports n=2 rows; an xlsx file is a ZIP package,
                // so its entries are checked for the xl/ folder.
                var x = t.Datos("exportar", A(("filtro", filtro), ("formato", "xlsx"), ("columnas", new JsonArray("f", "u", "tot"))));
                Assert.Equal(2, (int)x["n"]);
                using (var z = ZipFile.OpenRead((string)x["ruta"])) Assert.Contains(z.Entries, e => e.FullName.StartsWith("xl/"));
                // The filter is deep-cloned because a JsonNode may have only one parent, and the
                // first call already attached filtro to another object; reusing it would throw.
                var zr = t.Datos("exportar", A(("filtro", filtro.DeepClone()), ("formato", "zip")));
                using (var z = ZipFile.OpenRead((string)zr["ruta"]))
                    Assert.Contains(z.Entries, e => e.FullName.EndsWith(TableroVentana.UuidRecibido + ".xml"));

                // Una carpeta de fuera con un XML nuevo, y un ZIP con otro.
                var fuera = Directory.CreateDirectory(Path.Combine(t.Dir, "fuera")).FullName;
                // u1 is received by the helper's RFC from another RFC and u2 is issued by it, so
                // the import must file one under Recibidos and the other under Emitidos.
                const string u1 = "AAAAAAAA-1111-2222-3333-444444444444", u2 = "BBBBBBBB-1111-2222-3333-444444444444";
                File.WriteAllText(Path.Combine(fuera, "nuevo.xml"), t.Cfdi(u1, "CCC030303CCC", TableroVentana.Rfc, "116.00"));
                var zip = Path.Combine(t.Dir, "paquete.zip");
                using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
                using (var w = new StreamWriter(z.CreateEntry("dentro/otro.xml").Open()))
                    w.Write(t.Cfdi(u2, TableroVentana.Rfc, "CCC030303CCC", "232.00"));
                // One import call takes a folder and a ZIP together and counts 2 imported; files
                // land in Raiz under RFC, year, month and direction, with Mes in yyyy-MM form
                // split by Substring(0, 4) into yyyy and Substring(5) into MM.
                var r = t.Datos("importar", A(("rutas", new JsonArray(fuera, zip))));
                Assert.Equal(2, (int)r["importados"]);
                Assert.True(File.Exists(Path.Combine(t.Raiz, TableroVentana.Rfc, t.Mes.Substring(0, 4), t.Mes.Substring(5), "Recibidos", u1 + ".xml")));
                Assert.True(File.Exists(Path.Combine(t.Raiz, TableroVentana.Rfc, t.Mes.Substring(0, 4), t.Mes.Substring(5), "Emitidos", u2 + ".xml")));
                // Lo que ya está en la carpeta de CFDI no se vuelve a leer.
                r = t.Datos("importar", A(("rutas", new JsonArray(t.Raiz))));
                // Importing Raiz itself must touch nothing at all: imported, duplicate and invalid
                // counts sum to zero, not just the imported one.
                Assert.Equal(0, (int)r["importados"] + (int)r["duplicados"] + (int)r["invalidos"]);
            }
        }

        [Fact]
        public void Prioriza_actualiza_genera_reporte_y_valida_estatus()
        {
            using (var t = new TableroVentana().Abrir())
            {
                // El mes con índice ya está completo; uno de antes, sin datos, se pide al frente.
                var p = t.Datos("priorizar", A(("rfc", TableroVentana.Rfc), ("mes", t.Mes), ("tipo", "R")));
                Assert.Equal("Este mes ya está completo", (string)p["mensaje"]);
                // Three months back has no seeded data, so priorizar accepts it and queues a
                // CFDI-R-yyyy-MM entry that Priorizados.Pendientes reads from Base.
                var vacio = DateTime.Now.AddMonths(-3).ToString("yyyy-MM");
                p = t.Datos("priorizar", A(("rfc", TableroVentana.Rfc), ("mes", vacio), ("tipo", "R")));
                Assert.True((bool)p["ok"], (string)p["mensaje"]);
                Assert.Contains("CFDI-R-" + vacio, Priorizados.Pendientes(t.Base, TableroVentana.Rfc));
                // El orquestador corre aparte (TableroFiscal.exe --orquestar): un segundo arranque lo encuentra.
                Assert.Contains((string)t.Datos("actualizar", A(("rfc", TableroVentana.Rfc))), new[] { "iniciado", "ya_corre" });
                // Esperar keeps calling the lambda while it returns null and hands back the first
                // other value; here it waits until orquestador.log appears under Base.
                TableroVentana.Esperar(() => File.Exists(Path.Combine(t.Base, "orquestador.log")) ? "" : null, 60);

                // The diot job's Id is looked up in progreso's trabajos list until its Estado
                // leaves corriendo; the final Mensaje is the assertion message if the job did not
                // end ok.
                var tr = t.Datos("trabajo_iniciar", A(("rfc", TableroVentana.Rfc), ("tipo", "diot"), ("periodo", t.Mes)));
                int id = (int)tr["Id"];
                var fin = TableroVentana.Esperar(() =>
                {
                    var j = ((JsonArray)t.Datos("progreso")["trabajos"]).FirstOrDefault(x => (int)x["Id"] == id);
                    return (string)j["Estado"] == "corriendo" ? null : j;
                }, 120);
                Assert.True((string)fin["Estado"] == "ok", (string)fin["Mensaje"]);

                // Validation takes items with uuid, issuer re, receiver rr and total, and its
                // result is persisted as analisis/estatus.json under datos for the RFC.
                var est = t.Datos("estatus_validar", A(("rfc", TableroVentana.Rfc), ("items", new JsonArray(
                    A(("uuid", TableroVentana.UuidRecibido), ("re", "BBB020202BBB"), ("rr", TableroVentana.Rfc), ("total", "580.00"))))));
                Assert.Contains(TableroVentana.UuidRecibido, est.ToJsonString());
                Assert.True(File.Exists(Path.Combine(t.Base, "datos", TableroVentana.Rfc, "analisis", "estatus.json")));
                // The test waits for the background orchestrator to stop before the window is
                // disposed.
                TableroVentana.Esperar(() => Orquestador.Corriendo(t.Base) ? null : "", 180);
            }
        }

        [Fact]
        public void Configura_el_correo_envia_un_reporte_y_arma_el_diagnostico()
        {
            // SmtpDePrueba supplies the port put into the saved SMTP settings and collects
            // delivered messages in Correos.
            using (var smtp = new SmtpDePrueba())
            using (var t = new TableroVentana().Abrir())
            {
                var cfg = t.Datos("config");
                // The effective reports folder from config equals the helper's Reportes directory,
                // which the mail checks below depend on.
                Assert.Equal(t.Reportes, (string)cfg["CarpetaReportesEfectiva"]);
                t.Datos("config_guardar", A(("Smtp", A(("Servidor", "127.0.0.1"), ("Puerto", smtp.Puerto), ("Seguridad", "ninguna"),
                    ("Remitente", "despacho@ejemplo.mx"), ("NombreRemitente", "Despacho")))));
                Assert.Equal(smtp.Puerto, (int)t.Datos("config")["Smtp"]["Puerto"]);

                var rep = Directory.CreateDirectory(Path.Combine(t.Reportes, TableroVentana.Rfc)).FullName;
                File.WriteAllText(Path.Combine(rep, "diot.txt"), "reporte");
                // A file inside that folder is sent, the delivered message names the attachment,
                // and reportes_listar afterwards remembers the recipient as destinatario.
                var r = t.Datos("correo_enviar", A(("rfc", TableroVentana.Rfc), ("para", "cliente@ejemplo.mx"),
                    ("archivos", new JsonArray(Path.Combine(rep, "diot.txt")))));
                Assert.Equal("Enviado a cliente@ejemplo.mx", (string)r);
                Assert.Contains("diot.txt", smtp.Correos.Single());
                Assert.Equal("cliente@ejemplo.mx", (string)t.Datos("reportes_listar", A(("rfc", TableroVentana.Rfc)))["destinatario"]);
                // Lo que no está en la carpeta de reportes no sale por correo.
                var fuera = Path.Combine(t.Dir, "fuera.txt");
                File.WriteAllText(fuera, "x");
                Assert.Equal("El archivo no está en la carpeta de reportes.", (string)t.Pedir("correo_enviar",
                    A(("rfc", TableroVentana.Rfc), ("para", "cliente@ejemplo.mx"), ("archivos", new JsonArray(fuera))))["error"]);

                // El paquete de diagnóstico queda en el escritorio (señalarlo con explorer.exe solo se puede en Windows).
                var escritorio = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                // Diagnostic ZIPs already on the desktop are recorded first so Except isolates the
                // single one this call produces; the test deletes it afterwards.
                var antes = Directory.Exists(escritorio) ? Directory.GetFiles(escritorio, "TableroFiscal-diagnostico-*.zip") : new string[0];
                t.Pedir("diagnostico");
                var zip = Directory.GetFiles(escritorio, "TableroFiscal-diagnostico-*.zip").Except(antes).Single();
                using (var z = ZipFile.OpenRead(zip)) Assert.NotEmpty(z.Entries);
                File.Delete(zip);
            }
        }

        [Fact]
        public void Con_la_prueba_vencida_solo_contesta_lo_libre()
        {
            // The window is created without opening so the trial file can be planted before
            // start-up reads it.
            using (var t = new TableroVentana())
            {
                // La prueba de este equipo empezó hace 20 días.
                var eq = IdEquipo.Actual();
                // The trial record is tied to IdEquipo.Actual() and both Inicio and UltimoVisto
                // are set to 20 days ago, which the assertions show counts as expired.
                var inicio = DateTime.Now.AddDays(-20).ToString("yyyy-MM-ddTHH:mm:ss");
                File.WriteAllText(Path.Combine(t.LicenciaDir, "prueba.json"),
                    "{\"Equipo\":\"" + eq + "\",\"Inicio\":\"" + inicio + "\",\"UltimoVisto\":\"" + inicio + "\"}");
                t.Abrir();
                var est = t.Datos("estado");
                Assert.Equal("vencida", (string)est["licencia"]["Modo"]);
                // With the licence expired, gated operations reply with an error, and actualizar
                // does not launch the orchestrator, so no orquestador.log appears.
                Assert.Equal("La licencia no está vigente.", (string)t.Pedir("contribuyentes")["error"]);
                Assert.Equal("La licencia no está vigente.", (string)t.Pedir("actualizar")["error"]);
                Assert.False(File.Exists(Path.Combine(t.Base, "orquestador.log")));
            }
        }

        [Fact]
        public void La_clave_que_manda_la_tienda_va_a_Activar_y_se_rechaza()
        {
            using (var t = new TableroVentana().Abrir())
            {
                // La página pide «comprar»: se abre la ventana de compra, modal, sobre la tienda.
                t.Core.RecibirDePagina("{\"id\":900,\"op\":\"comprar\",\"args\":{}}");
                var compra = TableroVentana.Esperar(() => TableroVentana.Formas().FirstOrDefault(f => f.GetType().Name == "FormCompra"), 30);
                // The form's first control is its WebView2, whose URL must start with the store's
                // comprar.dkl path and an equipo parameter.
                var web = (Microsoft.Web.WebView2.WinForms.WebView2)compra.Controls[0];
                var core = TableroVentana.Esperar(() => web.CoreWebView2?.Source != null ? web.CoreWebView2 : null, 30);
                Assert.StartsWith("https://127.0.0.1:9/tablero/v1/comprar.dkl?equipo=", core.Source);

                // La tienda manda la clave con postMessage: una clave TF1 cuya firma no es auténtica.
                core.RecibirDePagina("{\"tipo\":\"clave\",\"clave\":\"TF1-" + new string('A', 111) + "\"}");
                var caja = TableroVentana.Esperar(() => TableroVentana.Formas().FirstOrDefault(f => f.GetType().Name.Contains("MessageBox")), 30);
                var resultado = (ResultadoClave)compra.GetType().GetProperty("Resultado").GetValue(compra);
                Assert.Equal(EstadoClave.FirmaInvalida, resultado.Estado);
                // The box's first button is clicked through Invoke so it runs on the UI thread
                // that owns it; no licencia.clave may exist in either LicenciaDir or
                // Base/licencia.
                caja.Invoke((Action)(() => caja.Controls.OfType<Button>().First().PerformClick()));
                Assert.False(File.Exists(Path.Combine(t.LicenciaDir, "licencia.clave")));
                Assert.False(File.Exists(Path.Combine(t.Base, "licencia", "licencia.clave")));

                // Closing the purchase form ends the comprar request, and the test waits for the
                // reply with id 900 to reach the page.
                compra.Invoke((Action)(() => compra.Close()));
                TableroVentana.Esperar(() => t.Core.MensajesParaPagina.FirstOrDefault(m => m.StartsWith("{\"id\":900")), 30);
            }
        }
    }
}
