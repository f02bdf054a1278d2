using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using Talnoza.TableroFiscal;
using Xunit;

namespace TableroFiscal.Tests
{
    /// <summary>
    /// Una instalación de prueba: TableroFiscal.exe de bin/ (con descargaSAT y satdocs a su lado),
    /// carpetas propias por las variables TABLERO_*, y el portal en un puerto cerrado de este equipo.
    /// </summary>
    sealed class Instalacion : IDisposable
    {
        public readonly string Dir, Base, Almacen, Raiz, LicenciaDir;
        public static readonly string Bin = BuscarBin();

        public string SatUrl = "";

        public Instalacion(params string[] rfcs) : this(rfcs, null) { }

        /// <param name="almacen">La carpeta de los RFC; null, una propia de la prueba.</param>
        public Instalacion(string[] rfcs, string almacen)
        {
            Dir = Path.Combine(Path.GetTempPath(), "corrida-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Base = Path.Combine(Dir, "base"); Almacen = almacen ?? Path.Combine(Dir, "almacen"); Raiz = Path.Combine(Dir, "cfdi"); LicenciaDir = Path.Combine(Dir, "licencia");
            foreach (var d in new[] { Base, Almacen, Raiz, LicenciaDir }) Directory.CreateDirectory(d);
            File.WriteAllText(Path.Combine(Base, "config.json"), new JsonObject
            {
                ["Urls"] = new JsonObject { ["Licencias"] = "http://127.0.0.1:9/tablero/v1/", ["Actualizacion"] = "http://127.0.0.1:9/tablerofiscal.json" },
            }.ToJsonString());
            // cada RFC con su e.firma, como lo da de alta descargaSAT
            foreach (var r in rfcs)
            {
                Directory.CreateDirectory(Path.Combine(Almacen, r));
                foreach (var f in new[] { "e.firma.cer", "e.firma.key", "e.firma.pwd" }) File.WriteAllText(Path.Combine(Almacen, r, f), "x");
            }
        }

        static string BuscarBin()
        {
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
                if (File.Exists(Path.Combine(d.FullName, "Program.sln"))) return Path.Combine(d.FullName, "bin");
            throw new DirectoryNotFoundException("Program.sln");
        }

        public Dictionary<string, string> Variables() => new Dictionary<string, string>
        {
            ["TABLERO_BASE"] = Base, ["TABLERO_ALMACEN"] = Almacen, ["TABLERO_RAIZ"] = Raiz, ["TABLERO_LICENCIA_DIR"] = LicenciaDir,
            ["TABLERO_PROGRAMDATA"] = Path.Combine(Dir, "programdata"), ["MONO_IOMAP"] = "all",
            ["DESCARGASAT_SAT_URL"] = SatUrl,
        };

        /// <summary>Arranca TableroFiscal.exe como lo arranca el usuario o la tarea programada.</summary>
        public Process Iniciar(params string[] args)
        {
            string exe = Path.Combine(Bin, "TableroFiscal.exe");
            bool mono = Type.GetType("Mono.Runtime") != null;
            var psi = new ProcessStartInfo(mono ? "mono" : exe) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Dir };
            psi.Arguments = string.Join(" ", (mono ? new[] { exe } : new string[0]).Concat(args).Select(a => "\"" + a + "\""));
            foreach (var kv in Variables()) psi.EnvironmentVariables[kv.Key] = kv.Value;
            return Process.Start(psi);
        }

        public int Correr(params string[] args)
        {
            using (var p = Iniciar(args))
            {
                _ = p.StandardOutput.ReadToEndAsync();
                bool termino = p.WaitForExit(120000);
                if (!termino) p.Kill();
                Assert.True(termino, "TableroFiscal no terminó");
                return p.ExitCode;
            }
        }

        public JsonNode Leer(string archivo) => JsonNode.Parse(File.ReadAllText(Path.Combine(Base, archivo)));

        public void Dispose() { try { Directory.Delete(Dir, true); } catch { } }
    }

    /// <summary>Una e.firma de prueba como la da de alta descargaSAT: certificado con el RFC, llave PKCS#8 cifrada y su contraseña cifrada con la llave del equipo.</summary>
    static class EFirma
    {
        public static void Crear(string dir, string rfc)
        {
            Directory.CreateDirectory(dir);
            var gen = new Org.BouncyCastle.Crypto.Generators.RsaKeyPairGenerator();
            gen.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(new Org.BouncyCastle.Security.SecureRandom(), 2048));
            var par = gen.GenerateKeyPair();
            var nombre = new Org.BouncyCastle.Asn1.X509.X509Name(
                new List<Org.BouncyCastle.Asn1.DerObjectIdentifier> { Org.BouncyCastle.Asn1.X509.X509Name.CN, Org.BouncyCastle.Asn1.X509.X509Name.UniqueIdentifier },
                new List<string> { "CONTRIBUYENTE DE PRUEBA", rfc });
            var cg = new Org.BouncyCastle.X509.X509V3CertificateGenerator();
            cg.SetSerialNumber(Org.BouncyCastle.Math.BigInteger.One);
            cg.SetIssuerDN(nombre); cg.SetSubjectDN(nombre);
            cg.SetNotBefore(DateTime.UtcNow.AddDays(-1)); cg.SetNotAfter(DateTime.UtcNow.AddYears(1));
            cg.SetPublicKey(par.Public);
            var cer = cg.Generate(new Org.BouncyCastle.Crypto.Operators.Asn1SignatureFactory("SHA256WITHRSA", par.Private));
            File.WriteAllBytes(Path.Combine(dir, "e.firma.cer"), cer.GetEncoded());
            var llave = Org.BouncyCastle.Pkcs.EncryptedPrivateKeyInfoFactory.CreateEncryptedPrivateKeyInfo(
                Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc.Id, "secreto".ToCharArray(), new byte[8], 2048,
                Org.BouncyCastle.Pkcs.PrivateKeyInfoFactory.CreatePrivateKeyInfo(par.Private));
            File.WriteAllBytes(Path.Combine(dir, "e.firma.key"), llave.GetEncoded());
            File.WriteAllText(Path.Combine(dir, "e.firma.pwd"), Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(
                System.Text.Encoding.UTF8.GetBytes("secreto"), null, System.Security.Cryptography.DataProtectionScope.LocalMachine)));
        }
    }

    /// <summary>El sustituto de los servicios de descarga del SAT (stubs/SAT), en 127.0.0.1, con un CFDI recibido del RFC.</summary>
    sealed class Sat : IDisposable
    {
        Process _p;
        public string Url;

        public static Sat Iniciar(string dir, string rfc)
        {
            string datos = Path.Combine(dir, "sat");
            Directory.CreateDirectory(datos);
            string fecha = DateTime.Now.AddMonths(-1).ToString("yyyy-MM-05T10:00:00");
            File.WriteAllText(Path.Combine(datos, "cfdi1.xml"),
                $"<cfdi:Comprobante xmlns:cfdi=\"http://www.sat.gob.mx/cfd/4\" Version=\"4.0\" Fecha=\"{fecha}\" SubTotal=\"100\" Total=\"116\" TipoDeComprobante=\"I\">" +
                $"<cfdi:Emisor Rfc=\"OTR020202CD2\" Nombre=\"PROVEEDOR\"/><cfdi:Receptor Rfc=\"{rfc}\" Nombre=\"CONTRIBUYENTE\"/><cfdi:Complemento>" +
                $"<tfd:TimbreFiscalDigital xmlns:tfd=\"http://www.sat.gob.mx/TimbreFiscalDigital\" UUID=\"{Guid.NewGuid()}\" FechaTimbrado=\"{fecha}\" RfcProvCertif=\"SAT970701NN3\"/>" +
                "</cfdi:Complemento></cfdi:Comprobante>");
            bool mono = Type.GetType("Mono.Runtime") != null;
            string exe = Path.Combine(Instalacion.Bin, "SatStandIn.exe");
            var s = new Sat();
            s._p = Process.Start(new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : "") + $"--datos=\"{datos}\" --puerto={PuertoLibre()} --listo=1")
                { UseShellExecute = false, RedirectStandardOutput = true });
            s.Url = s._p.StandardOutput.ReadLine();
            Assert.StartsWith("http://127.0.0.1:", s.Url);
            return s;
        }

        static int PuertoLibre()
        {
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            int p = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        public void Dispose() { try { if (!_p.HasExited) _p.Kill(); } catch { } _p.Dispose(); }
    }

    public class CorridasTests
    {
        const string Rfc = "CUR010101AB1", Otro = "OTR020202CD2";

        /// <summary>
        /// descargaSAT lee los RFC de la carpeta común del equipo: la prueba corre con un RFC propio ahí, con su e.firma,
        /// el almacén del Tablero en esa misma carpeta y el SAT de prueba; al final borra el RFC.
        /// </summary>
        static void ConRfcEnElEquipo(Action<Instalacion, string> prueba)
        {
            string rfc = "TFA" + new Random().Next(100000, 999999) + "AB1";
            string comun = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "talnoza", "machine", "rfc");
            using var i = new Instalacion(new string[0], comun);
            using var sat = Sat.Iniciar(i.Dir, rfc);
            try
            {
                EFirma.Crear(Path.Combine(comun, rfc), rfc);
                File.WriteAllText(Path.Combine(comun, rfc, "vuelta.json"), "{\"pausa_ms\":0}");
                i.SatUrl = sat.Url;
                prueba(i, rfc);
            }
            finally { try { Directory.Delete(Path.Combine(comun, rfc), true); } catch { } }
        }

        [Fact]
        public void Programado_corre_la_vuelta_con_prueba_abierta_y_se_detiene_con_prueba_vencida_o_con_candado() => ConRfcEnElEquipo((i, rfc) =>
        {
            File.WriteAllText(Path.Combine(i.Almacen, rfc, "bitacora.jsonl"), new JsonObject { ["ts"] = DateTime.Now.AddDays(-1).ToString("s"), ["evento"] = "cfdi_cancelado", ["detalle"] = "CCCCCCCC-0000-0000-0000-000000000001" }.ToJsonString() + "\n"); // una alerta nueva: la corrida muestra el globo
            int codigo = i.Correr("--programado");
            // descargaSAT corrió para el RFC, con la prueba de 15 días abierta, y su código es el de la corrida
            var cola = i.Leer("cola.json");
            var item = cola["Items"].AsArray().Single(x => (string)x["Rfc"] == rfc);
            Assert.Equal(("terminado", "programado", 0, 0), ((string)cola["Fase"], (string)cola["Origen"], codigo, (int)item["Codigo"]));
            Assert.Contains($"{rfc}: descargaSAT código 0", File.ReadAllText(Path.Combine(i.Base, "orquestador.log")));
            Assert.True(File.Exists(Path.Combine(i.Base, "alertas.json")));
            var prueba = JsonNode.Parse(File.ReadAllText(Path.Combine(i.LicenciaDir, "prueba.json")));
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), ((string)prueba["Inicio"]).Substring(0, 10));

            // otra vuelta con el candado tomado por un proceso vivo: 15
            File.WriteAllText(Path.Combine(i.Base, "orquestador.lock"), $"{Process.GetCurrentProcess().Id} {DateTime.Now:s}");
            Assert.Equal(15, i.Correr("--programado"));
            File.Delete(Path.Combine(i.Base, "orquestador.lock"));

            // la prueba empezó hace 20 días: 3, sin vuelta
            var atras = DateTime.Now.AddDays(-20).ToString("yyyy-MM-ddTHH:mm:ss");
            prueba["Inicio"] = atras; prueba["UltimoVisto"] = atras;
            File.WriteAllText(Path.Combine(i.LicenciaDir, "prueba.json"), prueba.ToJsonString());
            File.Delete(Path.Combine(i.Base, "cola.json"));
            Assert.Equal(3, i.Correr("--programado"));
            Assert.False(File.Exists(Path.Combine(i.Base, "cola.json")));
        });

        [Fact]
        public void Orquestar_un_rfc_con_mes_priorizado_lo_pide_al_sat_por_descargaSAT() => ConRfcEnElEquipo((i, rfc) =>
        {
            string mes = DateTime.Now.AddMonths(-1).ToString("yyyy-MM");
            // the progress detail, as the dashboard reads it from cola.json while the run goes on
            var detalles = new HashSet<string>();
            int codigo;
            using (var p = i.Iniciar("--orquestar", "--rfc", rfc.ToLowerInvariant(), "--priorizar", "CFDI-R-" + mes))
            {
                _ = p.StandardOutput.ReadToEndAsync();
                for (int n = 0; n < 2400 && !p.WaitForExit(50); n++)
                    try { detalles.Add((string)i.Leer("cola.json")["Items"][0]["Detalle"]); } catch { }
                Assert.True(p.HasExited, "TableroFiscal no terminó");
                codigo = p.ExitCode;
            }
            // it follows descargaSAT's events on its output
            Assert.Contains("Solicitud enviada al SAT; el SAT la prepara (de minutos a horas)…", detalles);

            var cola = i.Leer("cola.json");
            Assert.Equal(("manual", 0, 0), ((string)cola["Origen"], codigo, (int)cola["Items"][0]["Codigo"]));
            Assert.Equal(new[] { rfc }, cola["Items"].AsArray().Select(x => (string)x["Rfc"]));
            // el SAT quedó preparando lo pedido, y el mes priorizado se atendió primero
            Assert.True((int)cola["EnPreparacion"] > 0);
            var vuelta = JsonNode.Parse(File.ReadAllText(Path.Combine(i.Almacen, rfc, "estado", "ultima_vuelta.json")));
            Assert.Contains("CFDI-R-" + mes, vuelta["priorizados"].AsArray().Select(x => (string)x));
            Assert.Contains(Descargas.Bitacora(rfc, almacen: i.Almacen), e => (string)e["evento"] == "solicitada");
        });

        [Fact]
        public void Equipo_muestra_el_id_en_pantalla()
        {
            using var i = new Instalacion();
            using var p = i.Iniciar("--equipo");
            try
            {
                // el aviso con el id (titulado «Tablero Fiscal») aparece en la pantalla (Xvfb)
                string ventanas = "";
                for (int n = 0; n < 60 && !ventanas.Contains("\"Tablero Fiscal\""); n++)
                {
                    Thread.Sleep(500);
                    ventanas = Herramienta("xwininfo", "-root -tree");
                }
                Assert.Contains("\"Tablero Fiscal\"", ventanas);
                Assert.False(p.HasExited);
            }
            finally { if (!p.HasExited) p.Kill(); }
        }

        static string Herramienta(string exe, string args)
        {
            using var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true });
            string s = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return s;
        }

        // ---- las reglas en que descansan las corridas ----

        /// <summary>Las variables TABLERO_* de este proceso apuntan a la instalación mientras dura la prueba.</summary>
        static IDisposable Apuntar(Instalacion i)
        {
            var antes = i.Variables().ToDictionary(kv => kv.Key, kv => Environment.GetEnvironmentVariable(kv.Key));
            foreach (var kv in i.Variables()) Environment.SetEnvironmentVariable(kv.Key, kv.Value);
            return new Restaurar(() => { foreach (var kv in antes) Environment.SetEnvironmentVariable(kv.Key, kv.Value); });
        }

        sealed class Restaurar : IDisposable
        {
            readonly Action _a;
            public Restaurar(Action a) => _a = a;
            public void Dispose() => _a();
        }

        [Fact]
        public void Licencia_cfdi_explorer_antes_que_la_prueba_y_la_prueba_vence_a_los_15_dias()
        {
            using var i = new Instalacion();
            using var _ = Apuntar(i);
            var hoy = DateTime.Now;
            var sinCfdi = new Func<InfoCfdiExplorer>(() => new InfoCfdiExplorer(false, ""));
            Assert.Equal("cfdiexplorer", Licencia.Revisar(hoy, "TF-AAAA-BBBB-CCCC-DDDD", null, () => new InfoCfdiExplorer(true, "", "2030-01-01")).Modo);
            var abre = Licencia.Revisar(hoy, "TF-AAAA-BBBB-CCCC-DDDD", null, sinCfdi);
            Assert.Equal(("prueba", true, 15), (abre.Modo, abre.Permitido, abre.DiasRestantes.Value));
            Assert.Equal(("prueba", 1), (Licencia.Revisar(hoy.AddDays(14), "TF-AAAA-BBBB-CCCC-DDDD", null, sinCfdi).Modo,
                Licencia.Revisar(hoy.AddDays(14), "TF-AAAA-BBBB-CCCC-DDDD", null, sinCfdi).DiasRestantes.Value));
            var vencida = Licencia.Revisar(hoy.AddDays(15), "TF-AAAA-BBBB-CCCC-DDDD", null, sinCfdi);
            Assert.Equal(("vencida", false), (vencida.Modo, vencida.Permitido));
        }

        [Fact]
        public void Cobertura_cuenta_faltantes_vigentes_sin_xml_y_marca_el_mes_pedido_al_sat()
        {
            using var i = new Instalacion(Rfc);
            using var _ = Apuntar(i);
            var hoy = DateTime.Now;
            string mes = hoy.AddMonths(-1).ToString("yyyy-MM"), otro = hoy.AddMonths(-2).ToString("yyyy-MM");
            string dir = Descargas.DirMes(i.Raiz, Rfc, mes);
            Directory.CreateDirectory(Path.Combine(dir, "Recibidos"));
            File.WriteAllText(Path.Combine(dir, "Recibidos", "AAAAAAAA-0000-0000-0000-000000000001.xml"),
                $"<cfdi:Comprobante xmlns:cfdi=\"http://www.sat.gob.mx/cfd/4\" Fecha=\"{mes}-05T10:00:00\" TipoDeComprobante=\"I\" Total=\"116\" SubTotal=\"100\"><cfdi:Emisor Rfc=\"{Otro}\"/><cfdi:Receptor Rfc=\"{Rfc}\"/>" +
                "<cfdi:Complemento><tfd:TimbreFiscalDigital xmlns:tfd=\"http://www.sat.gob.mx/TimbreFiscalDigital\" UUID=\"AAAAAAAA-0000-0000-0000-000000000001\"/></cfdi:Complemento></cfdi:Comprobante>");
            // el índice de descargaSAT: dos vigentes (uno sin XML) y un cancelado sin XML
            JsonObject Renglon(string u, string st, bool xml) => new JsonObject { ["uuid"] = u, ["direccion"] = "recibido", ["fecha"] = mes + "-05 10:00:00", ["estatus"] = st, ["tiene_xml"] = xml, ["tipo"] = "I" };
            File.WriteAllText(Path.Combine(dir, "indice.json"), new JsonObject { ["rfc"] = Rfc, ["mes"] = mes, ["cfdi"] = new JsonArray(
                Renglon("AAAAAAAA-0000-0000-0000-000000000001", "vigente", true), Renglon("AAAAAAAA-0000-0000-0000-000000000002", "vigente", false),
                Renglon("AAAAAAAA-0000-0000-0000-000000000003", "cancelado", false)) }.ToJsonString());
            // una solicitud abierta al SAT del otro mes
            Directory.CreateDirectory(Path.Combine(i.Almacen, Rfc, "estado"));
            File.WriteAllText(Path.Combine(i.Almacen, Rfc, "estado", "solicitudes.json"), new JsonObject { ["solicitudes"] = new JsonArray(new JsonObject
                { ["id"] = "s1", ["clase"] = "xml", ["estado"] = "en_curso", ["desde"] = otro + "-01", ["hasta"] = otro + "-28" }) }.ToJsonString());

            var docs = IndiceVisor.Documentos(i.Raiz, Rfc, TimeSpan.Zero, Path.Combine(i.Dir, "cache"));
            var cob = Cobertura.Calcular(i.Raiz, Rfc, docs, 1, hoy, i.Almacen);
            Assert.Equal(("faltan", 1, 1, 50), (cob.meses[mes].estado, cob.meses[mes].faltan, cob.meses[mes].cancelados, cob.meses[mes].porcentaje));
            Assert.Equal("en_descarga", cob.meses[otro].estado);
            var fila = Descargas.Cobertura(new List<string> { Rfc }, i.Raiz, hoy, 3).Single();
            Assert.Equal(new[] { "en_descarga", "faltan", "sin_datos" }, fila.Meses.Select(c => c.Estado));
            // el XML cambia en su lugar: el visor lo lee de nuevo
            string xml = Path.Combine(dir, "Recibidos", "AAAAAAAA-0000-0000-0000-000000000001.xml");
            File.WriteAllText(xml, File.ReadAllText(xml).Replace("Total=\"116\"", "Total=\"232\""));
            Assert.Equal(232m, IndiceVisor.Documentos(i.Raiz, Rfc, TimeSpan.Zero, Path.Combine(i.Dir, "cache")).Single(v => v.x).tot);
        }

        [Fact]
        public void Alerta_de_cfdi_cancelado_en_la_bitacora_es_nueva_una_sola_vez()
        {
            using var i = new Instalacion(Rfc);
            using var _ = Apuntar(i);
            File.WriteAllText(Path.Combine(i.Almacen, Rfc, "bitacora.jsonl"),
                new JsonObject { ["ts"] = DateTime.Now.AddDays(-2).ToString("s"), ["rfc"] = Rfc, ["evento"] = "cfdi_cancelado", ["detalle"] = "BBBBBBBB-0000-0000-0000-000000000009 emisor=" + Otro }.ToJsonString() + "\n" +
                new JsonObject { ["ts"] = DateTime.Now.AddDays(-90).ToString("s"), ["rfc"] = Rfc, ["evento"] = "cfdi_cancelado", ["detalle"] = "BBBBBBBB-0000-0000-0000-000000000008" }.ToJsonString() + "\n");
            var alertas = Alertas.Calcular(i.Almacen, i.Base);
            var cancelada = Assert.Single(alertas, a => a.Tipo == "cancelado");
            Assert.StartsWith("BBBBBBBB-0000-0000-0000-000000000009", cancelada.Detalle);
            Assert.Single(Alertas.Nuevas(alertas, i.Base), a => a.Tipo == "cancelado");
            Assert.Empty(Alertas.Nuevas(Alertas.Calcular(i.Almacen, i.Base), i.Base));
        }

        [Fact]
        public void El_aviso_de_actualizacion_firmado_con_ecdsa_se_verifica_y_alterado_no()
        {
            // un par P-256 propio de la prueba: su llave pública en SubjectPublicKeyInfo, como la del programa
            var gen = new Org.BouncyCastle.Crypto.Generators.ECKeyPairGenerator();
            gen.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(new Org.BouncyCastle.Security.SecureRandom(), 256));
            var par = gen.GenerateKeyPair();
            string llave = Convert.ToBase64String(Org.BouncyCastle.X509.SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(par.Public).GetEncoded());
            string doc = "{\"version\":\"9.9.9\",\"fecha\":\"2026-01-01\",\"sha256\":\"ab\",\"url\":\"https://descargas.example/tf.exe\",\"notas\":\"n\"}";
            byte[] resumen;
            using (var sha = System.Security.Cryptography.SHA256.Create()) resumen = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(doc));
            var firmador = new Org.BouncyCastle.Crypto.Signers.ECDsaSigner();
            firmador.Init(true, par.Private);
            var rs = firmador.GenerateSignature(resumen);
            // IEEE P1363: r y s de 32 bytes cada uno
            byte[] firma = new byte[64], r = rs[0].ToByteArrayUnsigned(), s = rs[1].ToByteArrayUnsigned();
            Array.Copy(r, 0, firma, 32 - r.Length, r.Length);
            Array.Copy(s, 0, firma, 64 - s.Length, s.Length);
            string firmado = doc.Substring(0, doc.Length - 1) + ",\"firma\":\"" + Convert.ToBase64String(firma) + "\"}";
            Assert.Equal("9.9.9", Actualizacion.Verificar(firmado, llave)?.Version);
            Assert.Null(Actualizacion.Verificar(firmado.Replace("9.9.9", "9.9.8"), llave));
        }

        [Fact]
        public void Sin_descargaSAT_la_vuelta_solo_analiza_y_termina_con_40()
        {
            using var i = new Instalacion(Rfc);
            var o = new Orquestador(new OpcionesOrquestador
            {
                Base = i.Base, Almacen = i.Almacen, Raiz = i.Raiz, Origen = "manual", Diarios = false,
                DescargaSat = Path.Combine(i.Dir, "descargaSAT.exe"), SatDocs = Path.Combine(i.Dir, "satdocs"),
            });
            Assert.Equal(40, o.EjecutarAsync().GetAwaiter().GetResult());
            var cola = Orquestador.LeerCola(i.Base);
            Assert.Equal(40, cola.Items.Single().Codigo);
            Assert.StartsWith("La descarga terminó con avisos.", cola.Resumen);
        }
    }
}
