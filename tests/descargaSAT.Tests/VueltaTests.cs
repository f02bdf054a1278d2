/*
 * Drives descargaSAT's --vuelta mode end to end through the Entorno helper. Each test builds a
 * working folder with e.Firma files and sample CFDI, and may start the local SAT service with
 * IniciarSat. It then runs the program through Correr and checks the exit code, the output and the
 * files left under DirRfc and the monthly folders. The tests share the "Trabajo" collection, so
 * xUnit runs them one after another instead of in parallel with other members of that collection.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using talnoza.winShellAPI;
using Xunit;

namespace descargaSAT.Tests
{
    /// <summary>descargaSAT --vuelta as TableroFiscal runs it, against the SAT stand-in (stubs/SAT).</summary>
    [Collection("Trabajo")]
    public class VueltaTests
    {
        // The config a test passes: no pause between SAT calls, verify right away, historial of this year only.
        const string Cfg = "{\"pausa_ms\":0,\"minutos_primera_verificacion\":0,\"historial_anios\":0}";
        /// <summary>
        /// Counterpart RFC, passed opposite e.Rfc: it is the receiver of the emitted CFDI and the
        /// issuer of the received ones and of the retención.
        /// </summary>
        const string Otro = "XEXX010101000";

        /// <summary>
        /// Yesterday at 10:00. On the first day of a year this falls in the previous year, which
        /// the last check of the first test allows for.
        /// </summary>
        static DateTime Ayer { get { return DateTime.Today.AddDays(-1).AddHours(10); } }
        /// <summary>
        /// The first of this month, back one month, plus one day, at 09:00. For any current month M
        /// it is day 2 of month M−1, so received CFDI usually go to a different month folder than
        /// Ayer's.
        /// </summary>
        static DateTime MesAnterior { get { return new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1).AddDays(1).AddHours(9); } }

        [Fact]
        public void D1_Vuelta_pide_luego_verifica_descarga_y_archiva()
        {
            using (Entorno e = new Entorno())
            {
                e.EFirma();
                // Cfdi returns the id that the assertions below use as the XML file name. The
                // three documents are one emitted CFDI, one received CFDI and one received
                // retención.
                string emitido = e.Cfdi(e.Rfc, Otro, Ayer);
                string recibido = e.Cfdi(Otro, e.Rfc, MesAnterior);
                string retencion = e.Cfdi(Otro, e.Rfc, Ayer, retencion: true);
                e.IniciarSat();
                string cfg = "config=" + e.Config(Cfg);

                // The first turn only places requests: solicitudes_nuevas must be positive, and no
                // folder for the RFC may exist yet under Raiz.
                Tuple<int, string> r = e.Correr(cfg);
                Assert.Equal(0, r.Item1);
                Assert.StartsWith("{\"codigo\":0", r.Item2);
                // the run's events come first on the output, as they go to its log
                Assert.Equal(File.ReadAllLines(Path.Combine(e.DirRfc, "bitacora.jsonl")), e.Lineas.Take(e.Lineas.Length - 1).Select(l => l.Trim()));
                Assert.True(Convert.ToInt32(e.Json(Path.Combine(e.DirRfc, "estado", "ultima_vuelta.json"))["solicitudes_nuevas"]) > 0);
                Assert.False(Directory.Exists(Path.Combine(e.Raiz, e.Rfc)));

                // The second turn takes up the requests placed by the first. It files the XML by
                // month and by direction, together with the month's emitted metadata file and
                // indice.json.
                r = e.Correr(cfg);
                Assert.Equal(0, r.Item1);
                Assert.True(File.Exists(Path.Combine(e.Mes(Ayer), "Emitidos", emitido + ".xml")));
                Assert.True(File.Exists(Path.Combine(e.Mes(MesAnterior), "Recibidos", recibido + ".xml")));
                Assert.Contains(emitido, File.ReadAllText(Path.Combine(e.Mes(Ayer), "metadata-" + Ayer.ToString("yyyy-MM") + "-emitidos.json")));
                Assert.Contains(recibido, File.ReadAllText(Path.Combine(e.Mes(MesAnterior), "indice.json")));
                var ultima = e.Json(Path.Combine(e.DirRfc, "estado", "ultima_vuelta.json"));
                Assert.Equal(0, Convert.ToInt32(ultima["codigo"]));
                // At least the emitted and the received CFDI must be new. The retención is not
                // required at this point.
                Assert.True(Convert.ToInt32(ultima["xml_nuevos"]) >= 2);
                Assert.Contains("\"paquete_procesado\"", File.ReadAllText(Path.Combine(e.DirRfc, "bitacora.jsonl")));

                // Retenciones are asked for by the historial once their metadata is in: the next turn files them.
                r = e.Correr(cfg);
                Assert.Equal(0, r.Item1);
                // historial_anios 0 keeps the historial to the current year. When Ayer falls in
                // the year before, the retención is never asked for, so the check is skipped.
                if (Ayer.Year == DateTime.Today.Year)
                    Assert.True(File.Exists(Path.Combine(e.Mes(Ayer), "Retenciones", "Recibidas", retencion + ".xml")));
            }
        }

        [Fact]
        public void D1_Priorizar_y_forzar()
        {
            using (Entorno e = new Entorno())
            {
                e.EFirma();
                e.Cfdi(Otro, e.Rfc, MesAnterior);
                e.IniciarSat();
                string cfg = "config=" + e.Config(Cfg);
                Assert.Equal(0, e.Correr(cfg).Item1);

                // Key for emitted CFDI of the month before MesAnterior: with MesAnterior in month
                // M−1, it names month M−2 as yyyy-MM.
                string llave = "CFDI-E-" + MesAnterior.AddMonths(-1).ToString("yyyy-MM");
                Assert.Equal(0, e.Correr(cfg, "priorizar=" + llave, "forzar=metadata-R").Item1);
                // ultima_vuelta.json lists the key under priorizados exactly as given.
                // solicitudes.json stores it instead as "prio-cfdi-E-yyyy-MM", with cfdi in
                // lowercase.
                Assert.Contains(llave, ((object[])e.Json(Path.Combine(e.DirRfc, "estado", "ultima_vuelta.json"))["priorizados"]));
                string estado = File.ReadAllText(Path.Combine(e.DirRfc, "estado", "solicitudes.json"));
                Assert.Contains("\"llave\":\"prio-cfdi-E-" + MesAnterior.AddMonths(-1).ToString("yyyy-MM") + "\"", estado);
                // The assertion compares serialized text, so the fields of the forced request must
                // appear in exactly this order and with origen "forzar".
                Assert.Contains("\"llave\":\"metadata-R\",\"tdc\":\"CFDI\",\"clase\":\"metadata\",\"tipo\":\"R\",\"origen\":\"forzar\"", estado);
            }
        }

        [Fact]
        public void D2_Seco_integra_los_paquetes_locales_sin_llamar_al_SAT()
        {
            using (Entorno e = new Entorno())
            {
                e.EFirma();
                string uuid = e.Cfdi(Otro, e.Rfc, MesAnterior);
                // A request the window verified and downloaded: its .sol and its package beside it.
                string id = Guid.NewGuid().ToString().ToUpperInvariant();
                // The .sol is written as JSON through DesktopServices.JSONSerialize. Its
                // "paquetes" value names the zip created next, id_01.
                File.WriteAllText(Path.Combine(e.DirRfc, id + ".sol"), DesktopServices.JSONSerialize(new System.Collections.Generic.Dictionary<string, object>
                { { "id", id }, { "tiposol", "Recibidos" }, { "tipodoc", "CFDI" }, { "metadata", false }, { "edosol", 3 }, { "archivos", 1 }, { "paquetes", id + "_01" } }));
                using (ZipArchive z = ZipFile.Open(Path.Combine(e.DirRfc, id + "_01.zip"), ZipArchiveMode.Create))
                    z.CreateEntryFromFile(Path.Combine(e.Datos, uuid + ".xml"), uuid + ".xml");

                // seco=1 runs without IniciarSat. The package beside the .sol is still filed, and
                // a zero sum of successful and failed SAT calls shows that no call was made.
                Tuple<int, string> r = e.Correr("config=" + e.Config(Cfg), "seco=1");
                Assert.Equal(0, r.Item1);
                Assert.True(File.Exists(Path.Combine(e.Mes(MesAnterior), "Recibidos", uuid + ".xml")));
                var ultima = e.Json(Path.Combine(e.DirRfc, "estado", "ultima_vuelta.json"));
                Assert.Equal(true, ultima["seco"]);
                Assert.Equal(0, Convert.ToInt32(ultima["llamadas_sat_ok"]) + Convert.ToInt32(ultima["llamadas_sat_fallidas"]));
            }
        }

        [Fact]
        public void Descarga_rechazada_por_el_SAT_es_respuesta_y_no_caida()
        {
            using (Entorno e = new Entorno())
            {
                e.EFirma();
                e.IniciarSat();
                // A package the window left to download that the SAT no longer has (5007); nothing else to ask.
                string id = Guid.NewGuid().ToString().ToUpperInvariant();
                File.WriteAllText(Path.Combine(e.DirRfc, id + ".sol"), DesktopServices.JSONSerialize(new System.Collections.Generic.Dictionary<string, object>
                { { "id", id }, { "tiposol", "Emitidos" }, { "tipodoc", "CFDI" }, { "metadata", false }, { "edosol", 3 }, { "archivos", 1 }, { "paquetes", id + "_01" } }));
                // Metadata, xml, recuperar and historial are turned off, so the only work left is
                // the leftover package. Its rejection must end the turn with code 10 and a logged
                // event, not with a failure of the program.
                Tuple<int, string> r = e.Correr("config=" + e.Config("{\"pausa_ms\":0,\"metadata\":false,\"xml\":false,\"recuperar\":false,\"historial\":false}"));
                Assert.Equal(10, r.Item1);
                Assert.Contains("\"ventana_descargar_rechazo\"", File.ReadAllText(Path.Combine(e.DirRfc, "bitacora.jsonl")));
            }
        }

        [Fact]
        public void Salidas_RFC_invalido_sin_efirma_candado_y_SAT_caido()
        {
            using (Entorno e = new Entorno())
            {
                // An RFC that fails validation exits with 40. The plain Correr that follows runs
                // before EFirma has prepared anything, and it also gets 40.
                Assert.Equal(40, e.Programa("--vuelta rfc=XYZ").Item1);
                Assert.Equal(40, e.Correr().Item1);

                e.EFirma();
                // Only the key file is removed. The run exits with 20 and names the missing piece
                // as "e.Firma [key]" in its output.
                File.Delete(Path.Combine(e.DirRfc, "e.firma.key"));
                Tuple<int, string> r = e.Correr();
                Assert.Equal(20, r.Item1);
                Assert.Contains("e.Firma [key]", r.Item2);

                e.EFirma();
                // An existing .lock file makes the run stop with 15. It is deleted afterwards so
                // the last run can reach the SAT step.
                File.WriteAllText(Path.Combine(e.DirRfc, ".lock"), "{}");
                Assert.Equal(15, e.Correr().Item1);
                File.Delete(Path.Combine(e.DirRfc, ".lock"));

                // No stand-in listening: every call fails and the turn ends with 30.
                Assert.Equal(30, e.Correr("config=" + e.Config(Cfg)).Item1);
            }
        }
    }
}
