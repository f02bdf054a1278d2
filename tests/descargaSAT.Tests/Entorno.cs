/*
 * Builds and removes one test's environment for descargaSAT. The constructor finds the solution
 * root by walking up to Program.sln, then picks a random RFC and a temp tree. EFirma writes the
 * taxpayer's credentials into the shared work folder, Cfdi drops XML into Datos, and IniciarSat
 * starts SatStandIn.exe on Datos and reads its URL. Programa and Correr then run descargaSAT.exe
 * against that URL. Dispose stops the service and deletes both the RFC folder and the temp tree.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using talnoza.winShellAPI;

namespace descargaSAT.Tests
{
    /// <summary>
    /// One taxpayer for a test: its folder under descargaSAT's work folder with an e.firma, a folder of
    /// CFDI for the SAT stand-in, the stand-in itself, and descargaSAT.exe started as TableroFiscal
    /// starts it. Everything is removed on Dispose.
    /// </summary>
    sealed class Entorno : IDisposable
    {
        public readonly string Bin, Temp, Raiz, Datos, Rfc, DirRfc;
        /// <summary>
        /// Used until IniciarSat replaces it with the URL that SatStandIn prints.
        /// </summary>
        public string UrlSat = "http://127.0.0.1:1";
        Process _sat;

        public Entorno()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "Program.sln"))) d = Path.GetDirectoryName(d);
            Bin = Path.Combine(d, "bin");
            Temp = Path.Combine(Path.GetTempPath(), "dsat-" + Guid.NewGuid().ToString("N"));
            Raiz = Path.Combine(Temp, "raiz");
            Datos = Path.Combine(Temp, "datos");
            Directory.CreateDirectory(Datos);
            // TST, six random digits padded with zeros, then AB1: for example 42 gives
            // TST000042AB1. Next's upper bound is exclusive, so the digits stop at 999998.
            Rfc = "TST" + new Random().Next(0, 999999).ToString("000000") + "AB1";
            // Lies under Directorios.Trabajo rather than Temp, which is why Dispose deletes it
            // separately.
            DirRfc = Path.Combine(Directorios.Trabajo, Rfc);
        }

        /// <summary>
        /// The certificate is valid from a day ago to a year ahead; the .pwd file holds
        /// DesktopServices.Encrypt of the password, which tests read back with Decrypt.
        /// </summary>
        public void EFirma(string pwd = "secreto")
        {
            Directory.CreateDirectory(DirRfc);
            Tests.EFirma.Crear(Path.Combine(DirRfc, "e.firma.cer"), Path.Combine(DirRfc, "e.firma.key"), Rfc, pwd, DateTime.UtcNow.AddDays(-1), DateTime.UtcNow.AddYears(1));
            File.WriteAllText(Path.Combine(DirRfc, "e.firma.pwd"), DesktopServices.Encrypt(pwd));
        }

        /// <summary>A stamped CFDI 4.0 (or a retenciones 2.0 document) in the stand-in's folder; returns its UUID.</summary>
        public string Cfdi(string emisor, string receptor, DateTime fecha, bool retencion = false)
        {
            // The UUID is upper-cased; f is used both as the document date and as the
            // FechaTimbrado.
            string uuid = Guid.NewGuid().ToString().ToUpperInvariant(), f = fecha.ToString("yyyy-MM-ddTHH:mm:ss");
            string tfd = "<tfd:TimbreFiscalDigital Version=\"1.1\" UUID=\"" + uuid + "\" FechaTimbrado=\"" + f + "\" RfcProvCertif=\"SAT970701NN3\" SelloSAT=\"x\" NoCertificadoSAT=\"1\" SelloCFD=\"x\"/>";
            // The retenciones form puts the RFCs in RfcE and RfcR; the CFDI form puts them in the
            // Rfc attributes of Emisor and Receptor.
            string xml = retencion
                ? "<retenciones:Retenciones xmlns:retenciones=\"http://www.sat.gob.mx/esquemas/retencionpago/2\" xmlns:tfd=\"http://www.sat.gob.mx/TimbreFiscalDigital\" Version=\"2.0\" FechaExp=\"" + f + "\" CveRetenc=\"14\">"
                  + "<retenciones:Emisor RfcE=\"" + emisor + "\" NomDenRazSocE=\"EMISOR\"/><retenciones:Receptor NacionalidadR=\"Nacional\"><retenciones:Nacional RfcR=\"" + receptor + "\" NomDenRazSocR=\"RECEPTOR\"/></retenciones:Receptor>"
                  + "<retenciones:Totales MontoTotOperacion=\"1000.00\" MontoTotGrav=\"1000.00\" MontoTotExent=\"0\" MontoTotRet=\"100.00\"/><retenciones:Complemento>" + tfd + "</retenciones:Complemento></retenciones:Retenciones>"
                : "<cfdi:Comprobante xmlns:cfdi=\"http://www.sat.gob.mx/cfd/4\" xmlns:tfd=\"http://www.sat.gob.mx/TimbreFiscalDigital\" Version=\"4.0\" Fecha=\"" + f + "\" SubTotal=\"100.00\" Total=\"116.00\" TipoDeComprobante=\"I\">"
                  + "<cfdi:Emisor Rfc=\"" + emisor + "\" Nombre=\"EMISOR\" RegimenFiscal=\"601\"/><cfdi:Receptor Rfc=\"" + receptor + "\" Nombre=\"RECEPTOR\" UsoCFDI=\"G03\"/>"
                  + "<cfdi:Complemento>" + tfd + "</cfdi:Complemento></cfdi:Comprobante>";
            // Named by the UUID inside Datos, the folder SatStandIn is started with.
            File.WriteAllText(Path.Combine(Datos, uuid + ".xml"), "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + xml);
            return uuid;
        }

        public void IniciarSat()
        {
            // Output is redirected because the first line SatStandIn prints is the URL to use.
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(Bin, "SatStandIn.exe"), "--datos=" + Datos) { UseShellExecute = false, RedirectStandardOutput = true };
            _sat = Process.Start(psi);
            // Blocks until that line is printed.
            UrlSat = _sat.StandardOutput.ReadLine();
        }

        public void DetenerSat()
        {
            if (_sat == null) return;
            // Errors are ignored, for example when the process has already exited.
            try { _sat.Kill(); _sat.WaitForExit(); } catch (Exception) { }
            _sat = null;
        }

        public string Config(string json)
        {
            string f = Path.Combine(Temp, "config.json");
            File.WriteAllText(f, json);
            return f;
        }

        /// <summary>The lines the last run printed.</summary>
        public string[] Lineas;

        /// <summary>descargaSAT.exe --vuelta rfc=… raiz=… plus the given arguments; the exit code and the last line it printed.</summary>
        public Tuple<int, string> Correr(params string[] args)
        {
            // The extra arguments follow rfc and raiz, joined by single spaces.
            return Programa("--vuelta rfc=" + Rfc + " raiz=" + Raiz + " " + string.Join(" ", args));
        }

        public Tuple<int, string> Programa(string argumentos)
        {
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(Bin, "descargaSAT.exe"), argumentos)
            { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Bin };
            // Each run is pointed at the current UrlSat through DESCARGASAT_SAT_URL.
            psi.EnvironmentVariables["DESCARGASAT_SAT_URL"] = UrlSat;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (Process p = Process.Start(psi))
            {
                // Output is read to the end before WaitForExit, so a full pipe cannot stall the
                // child.
                string salida = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // Trimming first makes the last element the last printed line rather than an empty
                // string after the final newline.
                Lineas = salida.Trim().Split('\n');
                return Tuple.Create(p.ExitCode, Lineas[Lineas.Length - 1].Trim());
            }
        }

        public Dictionary<string, object> Json(string ruta)
        {
            // MaxJsonLength is raised to int.MaxValue so large files deserialize; the cast throws
            // unless the JSON root is an object.
            return (Dictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(File.ReadAllText(ruta));
        }

        public string Mes(DateTime d)
        {
            // The month folder Raiz/Rfc/yyyy/MM where the tests look for downloaded XML.
            return Path.Combine(Raiz, Rfc, d.ToString("yyyy"), d.ToString("MM"));
        }

        public void Dispose()
        {
            DetenerSat();
            try { Directory.Delete(DirRfc, true); } catch (Exception) { }
            try { Directory.Delete(Temp, true); } catch (Exception) { }
        }
    }
}
