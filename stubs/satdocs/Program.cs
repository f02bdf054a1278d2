// Stand-in for satdocs, the SAT documents tool that the Tablero Fiscal (007) runs for SAT lists
// and documents, month extraction, status checks, reports, materiality, banks and html. The real
// tool is not in this repository and cannot be had. This one does the local part of each
// subcommand with the files it is given (CFDI XML, metadata, indice.json, CSV) and writes what its
// caller reads; it reaches no SAT service, so what only the SAT knows is reported as not consulted.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace SatDocs
{
    internal static class Program
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly JsonSerializerOptions Js = new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        static readonly string[] Subcarpetas = { "Emitidos", "Recibidos", Path.Combine("Retenciones", "Emitidas"), Path.Combine("Retenciones", "Recibidas") };

        static List<string> _pos = new List<string>();
        static Dictionary<string, List<string>> _opc = new Dictionary<string, List<string>>();

        static string O(string k, string def = "") => _opc.TryGetValue(k, out var l) && l.Count > 0 ? l[l.Count - 1] : def;
        static bool B(string k) => _opc.ContainsKey(k);

        static int Main(string[] args)
        {
            Console.OutputEncoding = new UTF8Encoding(false);
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].StartsWith("--"))
                {
                    if (!_opc.TryGetValue(args[i], out var l)) _opc[args[i]] = l = new List<string>();
                    // una opción toma el valor que le sigue; las banderas (--pdf, --sin-indice…) no traen
                    if (i + 1 < args.Length && !args[i + 1].StartsWith("--")) l.Add(args[++i]);
                }
                else _pos.Add(args[i]);
            }
            try
            {
                switch (_pos.FirstOrDefault() ?? "")
                {
                    case "html": return Html();
                    case "listados": return Listados();
                    case "actualizar": return Actualizar();
                    case "extraer": return Extraer();
                    case "estatus": return Estatus();
                    case "reporte": return Reporte();
                    case "diot": return Diot();
                    case "diot-validar": return DiotValidar();
                    case "conciliar": return ConciliarDeclaraciones();
                    case "cierre": return Cierre();
                    case "simular": return Simular();
                    case "calendario": return Calendario();
                    case "materialidad": return Materialidad();
                    case "bancos": return Bancos();
                    default:
                        Console.Error.WriteLine("satdocs: subcomando desconocido: " + string.Join(" ", args));
                        return 2;
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("✗ " + ex.Message);
                Console.WriteLine(new JsonObject { ["ok"] = false, ["error"] = ex.Message }.ToJsonString());
                return 1;
            }
        }

        // ------------------------------------------------------------ archivos

        static JsonNode Leer(string ruta) => File.Exists(ruta) ? JsonNode.Parse(File.ReadAllText(ruta, Encoding.UTF8)) : null;

        static void Escribir(string ruta, JsonNode n)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(ruta));
            Directory.CreateDirectory(dir);
            File.WriteAllText(ruta, n.ToJsonString(Js), new UTF8Encoding(false));
        }

        static string S(JsonNode n) { try { return n == null ? "" : n.GetValueKind() == JsonValueKind.String ? n.GetValue<string>() : n.ToJsonString(); } catch { return ""; } }
        static decimal D(JsonNode n) => decimal.TryParse(S(n).Trim('"'), NumberStyles.Any, Inv, out var d) ? d : 0m;
        static decimal D(string s) => decimal.TryParse(s, NumberStyles.Any, Inv, out var d) ? d : 0m;

        static void Linea(JsonObject o) => Console.WriteLine(o.ToJsonString());

        // ------------------------------------------------------------ html

        /// <summary>html --base B --almacen A: la portada B\index.html con lo consultado de cada RFC.</summary>
        static int Html()
        {
            string b = O("--base"), a = O("--almacen");
            var sb = new StringBuilder("<!doctype html><html lang=\"es\"><head><meta charset=\"utf-8\"><title>Tablero Fiscal</title></head><body><h1>Tablero Fiscal</h1><table border=\"1\"><tr><th>RFC</th><th>Nombre</th><th>Opinión</th><th>Consultado</th></tr>");
            var datos = Path.Combine(b, "datos");
            int n = 0;
            if (Directory.Exists(datos))
                foreach (var d in Directory.EnumerateDirectories(datos).OrderBy(x => x))
                {
                    var r = Leer(Path.Combine(d, "resultados.json"));
                    if (r == null) continue;
                    n++;
                    sb.Append("<tr><td>").Append(Esc(Path.GetFileName(d))).Append("</td><td>").Append(Esc(S(r["csf"]?["nombre"])))
                      .Append("</td><td>").Append(Esc(S(r["opinion_sat"]?["sentido"]))).Append("</td><td>").Append(Esc(S(r["consultado"]))).Append("</td></tr>");
                }
            sb.Append("</table></body></html>");
            Directory.CreateDirectory(b);
            File.WriteAllText(Path.Combine(b, "index.html"), sb.ToString(), new UTF8Encoding(false));
            Linea(new JsonObject { ["ok"] = true, ["rfcs"] = n });
            return 0;
        }

        static string Esc(string s) => System.Net.WebUtility.HtmlEncode(s ?? "");

        // ------------------------------------------------------------ listados

        /// <summary>
        /// listados actualizar --dir L: junta en L\listados.json los listados (69, 69-B, 69-B Bis) que
        /// estén en L como CSV con encabezado (rfc, nombre, situacion, fecha_publicacion); el nombre del
        /// archivo es el de la lista.
        /// </summary>
        static int Listados()
        {
            string dir = O("--dir");
            Directory.CreateDirectory(dir);
            var regs = new JsonArray();
            foreach (var csv in Directory.EnumerateFiles(dir, "*.csv").OrderBy(x => x))
            {
                var lineas = File.ReadAllLines(csv, Encoding.UTF8);
                if (lineas.Length == 0) continue;
                var cab = Campos(lineas[0]).Select(c => c.Trim().ToLowerInvariant()).ToList();
                foreach (var l in lineas.Skip(1))
                {
                    var c = Campos(l);
                    string V(string k) { int i = cab.IndexOf(k); return i >= 0 && i < c.Count ? c[i].Trim() : ""; }
                    if (V("rfc") == "") continue;
                    regs.Add(new JsonObject { ["lista"] = Path.GetFileNameWithoutExtension(csv), ["rfc"] = V("rfc").ToUpperInvariant(),
                        ["nombre"] = V("nombre"), ["situacion"] = V("situacion"), ["fecha_publicacion"] = V("fecha_publicacion") });
                }
            }
            Escribir(Path.Combine(dir, "listados.json"), new JsonObject { ["actualizado"] = DateTime.Now.ToString("s"), ["registros"] = regs });
            Linea(new JsonObject { ["ok"] = true, ["registros"] = regs.Count });
            return 0;
        }

        static List<string> Campos(string linea)
        {
            var r = new List<string>();
            var sb = new StringBuilder();
            bool comillas = false;
            char sep = linea.Contains('\t') ? '\t' : linea.Count(ch => ch == ';') > linea.Count(ch => ch == ',') ? ';' : ',';
            foreach (char ch in linea)
            {
                if (ch == '"') comillas = !comillas;
                else if (ch == sep && !comillas) { r.Add(sb.ToString()); sb.Clear(); }
                else sb.Append(ch);
            }
            r.Add(sb.ToString());
            return r;
        }

        // ------------------------------------------------------------ actualizar

        /// <summary>
        /// actualizar --base B --almacen A [--programado] [--rfc R]: por cada RFC con e.firma, la
        /// constancia con lo que dice su certificado (RFC y nombre) en B\datos\RFC\resultados.json.
        /// Opinión, buzón y declaraciones son del portal del SAT, que aquí no se consulta. Otra
        /// actualización en curso: código 15.
        /// </summary>
        static int Actualizar()
        {
            string b = O("--base"), a = O("--almacen"), solo = O("--rfc").ToUpperInvariant();
            Directory.CreateDirectory(b);
            FileStream candado;
            try { candado = new FileStream(Path.Combine(b, "satdocs-actualizar.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { Console.Error.WriteLine("✗ otra actualización en curso"); return 15; }
            using (candado)
            {
                int n = 0;
                if (Directory.Exists(a))
                    foreach (var dir in Directory.EnumerateDirectories(a).OrderBy(x => x))
                    {
                        var rfc = Path.GetFileName(dir).ToUpperInvariant();
                        if (solo != "" && rfc != solo) continue;
                        var cer = Path.Combine(dir, "e.firma.cer");
                        if (!File.Exists(cer)) continue;
                        Console.WriteLine("== " + rfc + " ==");
                        Console.WriteLine("→ constancia de situación fiscal");
                        var ruta = Path.Combine(b, "datos", rfc, "resultados.json");
                        var r = Leer(ruta) as JsonObject ?? new JsonObject();
                        var csf = r["csf"] as JsonObject ?? new JsonObject();
                        csf["rfc"] = rfc;
                        try
                        {
                            using (var c = new X509Certificate2(File.ReadAllBytes(cer)))
                            {
                                csf["nombre"] = c.GetNameInfo(X509NameType.SimpleName, false);
                                csf["vigente_hasta"] = c.NotAfter.ToString("yyyy-MM-dd");
                            }
                        }
                        catch (Exception ex) { Console.Error.WriteLine("✗ " + rfc + ": e.firma ilegible (" + ex.Message + ")"); }
                        r["csf"] = csf.DeepClone();
                        r["consultado"] = DateTime.Now.ToString("s");
                        Escribir(ruta, r);
                        Console.WriteLine("✓ " + rfc);
                        n++;
                    }
                Linea(new JsonObject { ["ok"] = true, ["rfcs"] = n });
                return 0;
            }
        }

        // ------------------------------------------------------------ extraer

        sealed class Cfdi
        {
            public string uuid = "", mes = "", direccion = "", documento = "cfdi", fecha = "", tipo = "", rfc_emisor = "", nombre_emisor = "",
                rfc_receptor = "", nombre_receptor = "", metodo = "", estatus = "", fecha_cancelacion = "", xml = "";
            public decimal subtotal, iva, total;

            public JsonObject Json() => new JsonObject
            {
                ["uuid"] = uuid, ["mes"] = mes, ["direccion"] = direccion, ["documento"] = documento, ["fecha"] = fecha, ["tipo"] = tipo,
                ["rfc_emisor"] = rfc_emisor, ["nombre_emisor"] = nombre_emisor, ["rfc_receptor"] = rfc_receptor, ["nombre_receptor"] = nombre_receptor,
                ["metodo"] = metodo, ["subtotal"] = subtotal, ["iva"] = iva, ["total"] = total, ["estatus"] = estatus,
                ["fecha_cancelacion"] = fecha_cancelacion, ["xml"] = xml,
            };
        }

        static Cfdi LeerXml(string ruta, string rfc)
        {
            var x = XDocument.Load(ruta).Root;
            string A(XElement e, string n) => e?.Attributes().FirstOrDefault(t => t.Name.LocalName.Equals(n, StringComparison.OrdinalIgnoreCase))?.Value ?? "";
            XElement H(XElement e, string n) => e?.Elements().FirstOrDefault(t => t.Name.LocalName == n);
            var c = new Cfdi { xml = ruta };
            var timbre = x.Descendants().FirstOrDefault(e => e.Name.LocalName == "TimbreFiscalDigital");
            c.uuid = A(timbre, "UUID").ToUpperInvariant();
            if (x.Name.LocalName == "Retenciones")
            {
                c.documento = "retencion"; c.tipo = "RET"; c.fecha = A(x, "FechaExp");
                c.rfc_emisor = (A(H(x, "Emisor"), "RfcE") + A(H(x, "Emisor"), "RFCEmisor")).ToUpperInvariant();
                c.nombre_emisor = A(H(x, "Emisor"), "NomDenRazSocE");
                var rec = H(x, "Receptor")?.Elements().FirstOrDefault();
                c.rfc_receptor = (A(rec, "RfcR") + A(rec, "RFCRecep")).ToUpperInvariant();
                c.nombre_receptor = A(rec, "NomDenRazSocR");
                c.total = D(A(H(x, "Totales"), "MontoTotOperacion"));
            }
            else
            {
                c.fecha = A(x, "Fecha"); c.tipo = A(x, "TipoDeComprobante").ToUpperInvariant();
                if (c.tipo.Length > 1) c.tipo = c.tipo.Substring(0, 1);
                c.metodo = A(x, "MetodoPago");
                c.subtotal = D(A(x, "SubTotal")); c.total = D(A(x, "Total"));
                c.rfc_emisor = A(H(x, "Emisor"), "Rfc").ToUpperInvariant(); c.nombre_emisor = A(H(x, "Emisor"), "Nombre");
                c.rfc_receptor = A(H(x, "Receptor"), "Rfc").ToUpperInvariant(); c.nombre_receptor = A(H(x, "Receptor"), "Nombre");
                c.iva = H(H(x, "Impuestos"), "Traslados")?.Elements().Where(t => A(t, "Impuesto") is "002" or "IVA").Sum(t => D(A(t, "Importe"))) ?? 0m;
            }
            c.direccion = c.rfc_emisor == rfc ? "emitido" : "recibido";
            return c;
        }

        /// <summary>
        /// extraer --rfc R (--periodo AAAA-MM | --periodo AAAA | --desde F --hasta F) --xml-dir RAIZ
        /// --estado-dir E --out SALIDA [--listados-dir L] [--estatus ESTATUS] [--sin-indice]: lee los
        /// XML y la metadata de los meses del periodo, escribe SALIDA (cfdi y contrapartes en los
        /// listados) y, sin --sin-indice, el indice.json de cada mes leído.
        /// </summary>
        static int Extraer()
        {
            string rfc = O("--rfc").ToUpperInvariant(), raiz = O("--xml-dir"), salida = O("--out"), periodo = O("--periodo");
            DateTime desde, hasta;
            if (Regex.IsMatch(periodo, @"^\d{4}-\d{2}$")) { desde = DateTime.ParseExact(periodo + "-01", "yyyy-MM-dd", Inv); hasta = desde.AddMonths(1).AddDays(-1); }
            else if (Regex.IsMatch(periodo, @"^\d{4}$")) { desde = new DateTime(int.Parse(periodo), 1, 1); hasta = new DateTime(desde.Year, 12, 31); }
            else if (Regex.IsMatch(periodo, @"^\d{8}-\d{8}$")) { desde = DateTime.ParseExact(periodo.Substring(0, 8), "yyyyMMdd", Inv); hasta = DateTime.ParseExact(periodo.Substring(9), "yyyyMMdd", Inv); }
            else { desde = DateTime.ParseExact(O("--desde"), "yyyy-MM-dd", Inv); hasta = DateTime.ParseExact(O("--hasta"), "yyyy-MM-dd", Inv); }
            var estatus = Leer(O("--estatus")) as JsonObject;
            var todos = new List<Cfdi>();
            var indices = new JsonArray();
            int leidos = 0;
            for (var m = new DateTime(desde.Year, desde.Month, 1); m <= hasta; m = m.AddMonths(1))
            {
                string mes = m.ToString("yyyy-MM"), dir = Path.Combine(raiz, rfc, m.ToString("yyyy"), m.ToString("MM"));
                if (!Directory.Exists(dir)) continue;
                var porUuid = new Dictionary<string, Cfdi>(StringComparer.OrdinalIgnoreCase);
                // la metadata del SAT: lo que existe y su estatus
                foreach (var meta in Directory.EnumerateFiles(dir, "metadata-*.json"))
                {
                    bool emit = meta.Contains("emitid"), ret = meta.Contains("retenciones");
                    foreach (var r in (Leer(meta)?["registros"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                        porUuid[S(r["Uuid"])] = new Cfdi
                        {
                            uuid = S(r["Uuid"]).ToUpperInvariant(), mes = mes, direccion = emit ? "emitido" : "recibido", documento = ret ? "retencion" : "cfdi",
                            fecha = S(r["FechaEmision"]), tipo = S(r["EfectoComprobante"]), rfc_emisor = S(r["RfcEmisor"]), nombre_emisor = S(r["NombreEmisor"]),
                            rfc_receptor = S(r["RfcReceptor"]), nombre_receptor = S(r["NombreReceptor"]), total = D(r["Monto"]),
                            estatus = S(r["Estatus"]) == "1" ? "vigente" : S(r["Estatus"]) == "0" ? "cancelado" : "", fecha_cancelacion = S(r["FechaCancelacion"]),
                        };
                }
                foreach (var sub in Subcarpetas)
                {
                    var d = Path.Combine(dir, sub);
                    if (!Directory.Exists(d)) continue;
                    foreach (var f in Directory.EnumerateFiles(d, "*.xml"))
                    {
                        Cfdi c;
                        try { c = LeerXml(f, rfc); leidos++; }
                        catch (Exception ex) { Console.Error.WriteLine("✗ " + f + ": " + ex.Message); continue; }
                        if (c.uuid == "") c.uuid = Path.GetFileNameWithoutExtension(f).ToUpperInvariant();
                        c.mes = mes;
                        if (porUuid.TryGetValue(c.uuid, out var m0)) { c.estatus = m0.estatus; c.fecha_cancelacion = m0.fecha_cancelacion; }
                        porUuid[c.uuid] = c;
                    }
                }
                var delMes = porUuid.Values.Where(c => Fecha(c.fecha) is DateTime fe ? fe.Date >= desde && fe.Date <= hasta : true).OrderBy(c => c.fecha).ToList();
                if (!B("--sin-indice"))
                {
                    var filas = new JsonArray();
                    foreach (var c in porUuid.Values.OrderBy(c => c.fecha).ThenBy(c => c.uuid))
                        filas.Add(new JsonObject
                        {
                            ["documento"] = c.documento, ["uuid"] = c.uuid, ["direccion"] = c.direccion, ["fecha"] = c.fecha.Replace("T", " "),
                            ["rfc_emisor"] = c.rfc_emisor, ["nombre_emisor"] = c.nombre_emisor, ["rfc_receptor"] = c.rfc_receptor,
                            ["nombre_receptor"] = c.nombre_receptor, ["tipo"] = c.tipo, ["estatus"] = c.estatus,
                            ["fecha_cancelacion"] = c.fecha_cancelacion, ["total"] = c.total, ["tiene_xml"] = c.xml != "",
                        });
                    Escribir(Path.Combine(dir, "indice.json"), new JsonObject { ["version"] = 1, ["rfc"] = rfc, ["mes"] = mes, ["actualizado"] = DateTime.Now.ToString("s"), ["cfdi"] = filas });
                    indices.Add(mes);
                }
                todos.AddRange(delMes);
            }
            // el estatus ya consultado del RFC gana al de la metadata
            if (estatus != null)
                foreach (var c in todos)
                    if (estatus[c.uuid] is JsonObject e && S(e["estatus"]) is string st && (st == "vigente" || st == "cancelado")) c.estatus = st;
            // contrapartes en los listados del SAT
            var listados = new JsonArray();
            var regs = Leer(Path.Combine(O("--listados-dir"), "listados.json"))?["registros"] as JsonArray;
            if (regs != null)
            {
                var contrapartes = new HashSet<string>(todos.Select(c => c.direccion == "emitido" ? c.rfc_receptor : c.rfc_emisor));
                foreach (var r in regs.OfType<JsonObject>())
                    if (contrapartes.Contains(S(r["rfc"]))) listados.Add(r.DeepClone());
            }
            var arr = new JsonArray();
            foreach (var c in todos) arr.Add(c.Json());
            Escribir(salida, new JsonObject { ["rfc"] = rfc, ["desde"] = desde.ToString("yyyy-MM-dd"), ["hasta"] = hasta.ToString("yyyy-MM-dd"), ["cfdi"] = arr, ["listados"] = listados });
            Linea(new JsonObject { ["cfdi"] = todos.Count, ["xml_leidos"] = leidos, ["indices"] = indices });
            return 0;
        }

        static DateTime? Fecha(string s) => DateTime.TryParse(s, Inv, DateTimeStyles.None, out var d) ? d : (DateTime?)null;

        static List<JsonObject> CfdiDe(string datos) => (Leer(datos)?["cfdi"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();

        // ------------------------------------------------------------ estatus

        /// <summary>
        /// estatus --lote L --out O [--max N]: el estatus de cada UUID del lote (un arreglo o la
        /// salida de extraer). Sin el servicio de consulta del SAT, vale lo que trae la metadata del
        /// SAT en el lote; lo que no la trae queda sin consultar (código 10).
        /// </summary>
        static int Estatus()
        {
            var lote = Leer(O("--lote"));
            var items = (lote as JsonArray ?? lote?["cfdi"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
            if (int.TryParse(O("--max"), out int max) && max > 0) items = items.Take(max).ToList();
            var res = new JsonArray();
            int sin = 0;
            foreach (var i in items)
            {
                string st = S(i["estatus"]);
                if (st != "vigente" && st != "cancelado") { sin++; Console.Error.WriteLine("✗ " + S(i["uuid"]) + ": sin consulta al SAT en este equipo"); st = "sin_consultar"; }
                res.Add(new JsonObject
                {
                    ["uuid"] = S(i["uuid"]).ToUpperInvariant(), ["estatus"] = st, ["consultado"] = DateTime.Now.ToString("s"),
                    ["re"] = S(i["re"] ?? i["rfc_emisor"]), ["rr"] = S(i["rr"] ?? i["rfc_receptor"]), ["total"] = D(i["total"]),
                });
            }
            Escribir(O("--out"), new JsonObject { ["consultado"] = DateTime.Now.ToString("s"), ["resultados"] = res });
            Linea(new JsonObject { ["ok"] = true, ["consultados"] = res.Count - sin, ["sin_consultar"] = sin });
            return sin > 0 ? 10 : 0;
        }

        // ------------------------------------------------------------ reportes

        static List<JsonObject> Vigentes(string datos) => CfdiDe(datos).Where(c => S(c["estatus"]) != "cancelado" && S(c["documento"]) != "retencion").ToList();

        static List<string[]> PorMes(List<JsonObject> cfdi)
        {
            var filas = new List<string[]> { new[] { "Mes", "Emitidos", "Ingresos", "IVA trasladado", "Recibidos", "Gastos", "IVA acreditable" } };
            foreach (var g in cfdi.GroupBy(c => S(c["mes"])).OrderBy(g => g.Key))
            {
                var e = g.Where(c => S(c["direccion"]) == "emitido" && S(c["tipo"]) == "I").ToList();
                var r = g.Where(c => S(c["direccion"]) == "recibido" && S(c["tipo"]) == "I").ToList();
                filas.Add(new[] { g.Key, e.Count.ToString(), N(e.Sum(c => D(c["subtotal"]))), N(e.Sum(c => D(c["iva"]))),
                    r.Count.ToString(), N(r.Sum(c => D(c["subtotal"]))), N(r.Sum(c => D(c["iva"]))) });
            }
            return filas;
        }

        static string N(decimal d) => d.ToString("0.00", Inv);

        /// <summary>reporte --datos D --out C --xml-dir RAIZ [--pdf] [--marca-nombre N] [--marca-logo L]</summary>
        static int Reporte()
        {
            string c = O("--out");
            Directory.CreateDirectory(c);
            var filas = PorMes(Vigentes(O("--datos")));
            var titulo = (O("--marca-nombre") is string m && m != "" ? m + " · " : "") + "Reporte fiscal";
            Xlsx(Path.Combine(c, "reporte.xlsx"), filas);
            if (B("--pdf")) Pdf(Path.Combine(c, "reporte.pdf"), titulo, filas.Select(f => string.Join("  ", f)));
            Linea(new JsonObject { ["ok"] = true, ["meses"] = filas.Count - 1 });
            return 0;
        }

        /// <summary>diot --datos D --periodo P --out C --xml-dir RAIZ: el archivo de carga de la DIOT (proveedores nacionales, 16 %).</summary>
        static int Diot()
        {
            string c = O("--out");
            Directory.CreateDirectory(c);
            var prov = Vigentes(O("--datos")).Where(x => S(x["direccion"]) == "recibido" && S(x["tipo"]) == "I")
                .GroupBy(x => S(x["rfc_emisor"])).OrderBy(g => g.Key).ToList();
            if (prov.Count == 0) { Linea(new JsonObject { ["ok"] = true, ["proveedores"] = 0 }); return 0; }
            var lineas = prov.Select(g =>
            {
                var campos = new string[24];
                for (int i = 0; i < 24; i++) campos[i] = "";
                campos[0] = "04"; campos[1] = "85"; campos[2] = g.Key;
                campos[7] = Math.Round(g.Sum(x => D(x["subtotal"]))).ToString(Inv);
                return string.Join("|", campos);
            });
            File.WriteAllLines(Path.Combine(c, "diot-" + O("--periodo") + ".txt"), lineas, new UTF8Encoding(false));
            Linea(new JsonObject { ["ok"] = true, ["proveedores"] = prov.Count });
            return 0;
        }

        /// <summary>diot-validar TXT: cada renglón con 24 campos, tipo de tercero, de operación y RFC válidos.</summary>
        static int DiotValidar()
        {
            var errores = new List<string>();
            var lineas = File.ReadAllLines(_pos[1]);
            for (int i = 0; i < lineas.Length; i++)
            {
                var c = lineas[i].Split('|');
                if (c.Length != 24) errores.Add($"renglón {i + 1}: {c.Length} campos (van 24)");
                else if (c[0] != "04" && c[0] != "05" && c[0] != "15") errores.Add($"renglón {i + 1}: tipo de tercero {c[0]}");
                else if (c[1] != "03" && c[1] != "06" && c[1] != "85") errores.Add($"renglón {i + 1}: tipo de operación {c[1]}");
                else if (c[0] == "04" && !Regex.IsMatch(c[2], @"^[A-ZÑ&]{3,4}\d{6}[A-Z0-9]{3}$")) errores.Add($"renglón {i + 1}: RFC {c[2]}");
            }
            Console.WriteLine(errores.Count == 0 ? $"{lineas.Length} renglones válidos" : string.Join("\n", errores));
            return errores.Count == 0 ? 0 : 1;
        }

        /// <summary>conciliar --datos D --periodo P --xml-dir RAIZ --xlsx X [--declaraciones R] [--pdf-dir] ...: CFDI del mes contra lo declarado.</summary>
        static int ConciliarDeclaraciones()
        {
            var filas = PorMes(Vigentes(O("--datos")));
            var decl = Leer(O("--declaraciones"))?["declaraciones"] as JsonArray;
            filas.Add(new[] { "Declaraciones del periodo", (decl?.OfType<JsonObject>().Count(d => S(d["periodo"]).StartsWith(O("--periodo"))) ?? 0).ToString() });
            Xlsx(O("--xlsx"), filas);
            Linea(new JsonObject { ["ok"] = true });
            return 0;
        }

        /// <summary>cierre --datos D --ejercicio A --xml-dir RAIZ --xlsx X [...]: papeles de cierre del ejercicio, mes por mes.</summary>
        static int Cierre()
        {
            var filas = PorMes(Vigentes(O("--datos")));
            if (O("--criterio") != "") filas.Insert(0, new[] { "Criterio", O("--criterio") });
            Xlsx(O("--xlsx"), filas);
            Linea(new JsonObject { ["ok"] = true });
            return 0;
        }

        /// <summary>
        /// simular --datos D --captura C --rfc R --periodo P --out O --xlsx X --pdf PDF --xml-dir RAIZ [...]:
        /// IVA del mes (trasladado menos acreditable, menos saldo a favor) e ISR provisional acumulado
        /// (ingresos por coeficiente de utilidad, o ingresos menos gastos, al 30 %, menos pagos previos).
        /// </summary>
        static int Simular()
        {
            string periodo = O("--periodo");
            var cfdi = Vigentes(O("--datos"));
            var cap = Leer(O("--captura"));
            var mesCap = cap?["meses"]?[periodo];
            var ej = cap?["datos_ejercicio"]?[periodo.Substring(0, 4)];
            decimal Suma(IEnumerable<JsonObject> l, string k) => l.Sum(c => D(c[k]));
            var emit = cfdi.Where(c => S(c["direccion"]) == "emitido" && S(c["tipo"]) == "I").ToList();
            var rec = cfdi.Where(c => S(c["direccion"]) == "recibido" && S(c["tipo"]) == "I").ToList();
            decimal iva = Suma(emit.Where(c => S(c["mes"]) == periodo), "iva") - Suma(rec.Where(c => S(c["mes"]) == periodo), "iva") - D(mesCap?["iva_saldo_favor_anterior"]);
            decimal ingresos = Suma(emit, "subtotal"), gastos = Suma(rec, "subtotal");
            decimal coef = D(ej?["coeficiente_utilidad"]);
            decimal utilidad = coef > 0 ? ingresos * coef : ingresos - gastos;
            var previos = mesCap?["pagos_provisionales_previos"] as JsonObject;
            decimal isr = Math.Max(0, Math.Round(Math.Max(0, utilidad - D(ej?["perdidas_fiscales"]?["*"])) * 0.30m, 2) - (previos?.Sum(p => D(p.Value)) ?? 0));
            var res = new JsonObject { ["periodo"] = periodo, ["iva_a_pagar"] = Math.Max(0, Math.Round(iva, 2)), ["isr_a_pagar"] = new JsonObject { ["*"] = isr } };
            Escribir(O("--out"), res);
            var filas = new List<string[]> { new[] { "Concepto", "Importe" }, new[] { "Ingresos acumulados", N(ingresos) }, new[] { "Gastos acumulados", N(gastos) },
                new[] { "IVA a pagar", N(Math.Max(0, iva)) }, new[] { "ISR a pagar", N(isr) } };
            Xlsx(O("--xlsx"), filas);
            Pdf(O("--pdf"), "Pago provisional " + O("--rfc") + " " + periodo, filas.Select(f => string.Join("  ", f)));
            Linea(res);
            return 0;
        }

        /// <summary>calendario --csf R --rfc RFC --desde F --hasta F --ics X [--alarmas] --nombre N --out O: los pagos provisionales (día 17) y la anual.</summary>
        static int Calendario()
        {
            DateTime desde = DateTime.ParseExact(O("--desde"), "yyyy-MM-dd", Inv), hasta = DateTime.ParseExact(O("--hasta"), "yyyy-MM-dd", Inv);
            var eventos = new JsonArray();
            var ics = new StringBuilder("BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//satdocs//calendario//ES\r\nX-WR-CALNAME:" + O("--nombre") + "\r\n");
            void Evento(DateTime d, string titulo)
            {
                if (d < desde || d > hasta) return;
                eventos.Add(new JsonObject { ["fecha"] = d.ToString("yyyy-MM-dd"), ["titulo"] = titulo });
                ics.Append("BEGIN:VEVENT\r\nUID:").Append(O("--rfc")).Append('-').Append(d.ToString("yyyyMMdd")).Append("@satdocs\r\nDTSTART;VALUE=DATE:")
                   .Append(d.ToString("yyyyMMdd")).Append("\r\nSUMMARY:").Append(titulo).Append("\r\n");
                if (B("--alarmas")) ics.Append("BEGIN:VALARM\r\nTRIGGER:-P3D\r\nACTION:DISPLAY\r\nDESCRIPTION:").Append(titulo).Append("\r\nEND:VALARM\r\n");
                ics.Append("END:VEVENT\r\n");
            }
            for (var m = new DateTime(desde.Year, desde.Month, 1); m <= hasta; m = m.AddMonths(1))
                Evento(m.AddMonths(1).AddDays(16), "Pago provisional de " + m.ToString("yyyy-MM"));
            Evento(new DateTime(desde.Year, 4, 30), "Declaración anual " + (desde.Year - 1));
            ics.Append("END:VCALENDAR\r\n");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(O("--ics"))));
            File.WriteAllText(O("--ics"), ics.ToString(), new UTF8Encoding(false));
            Escribir(O("--out"), new JsonObject { ["rfc"] = O("--rfc"), ["eventos"] = eventos });
            Linea(new JsonObject { ["ok"] = true, ["eventos"] = eventos.Count });
            return 0;
        }

        // ------------------------------------------------------------ materialidad

        static readonly Dictionary<string, string[]> Casillas = new Dictionary<string, string[]>
        {
            ["servicios"] = new[] { "contrato", "entregables", "pagos", "cfdi" },
            ["bienes"] = new[] { "pedido", "entrega", "pagos", "cfdi" },
            ["arrendamiento"] = new[] { "contrato", "inmueble", "pagos", "cfdi" },
            ["servicios_profesionales"] = new[] { "contrato", "entregables", "pagos", "cfdi" },
            ["subcontratacion"] = new[] { "contrato", "repse", "nomina", "pagos", "cfdi" },
        };

        /// <summary>materialidad ACCION --raiz R --rfc RFC --usuario U [...]: los expedientes en R\RFC\expedientes.json.</summary>
        static int Materialidad()
        {
            string accion = _pos.ElementAtOrDefault(1) ?? "", rfc = O("--rfc").ToUpperInvariant(), dir = Path.Combine(O("--raiz"), rfc);
            string archivo = Path.Combine(dir, "expedientes.json");
            var todos = Leer(archivo) as JsonObject ?? new JsonObject();
            JsonObject Exp() => todos[O("--id")] as JsonObject ?? throw new InvalidOperationException("No existe el expediente " + O("--id"));
            JsonObject r;
            switch (accion)
            {
                case "sugerir":
                {
                    var sug = new JsonArray();
                    foreach (var g in Vigentes(O("--datos")).Where(c => S(c["direccion"]) == "recibido" && S(c["tipo"]) == "I")
                                 .GroupBy(c => S(c["rfc_emisor"])).Where(g => g.Sum(c => D(c["total"])) >= 100000m).OrderByDescending(g => g.Sum(c => D(c["total"]))))
                        sug.Add(new JsonObject { ["rfc"] = g.Key, ["nombre"] = S(g.First()["nombre_emisor"]), ["total"] = g.Sum(c => D(c["total"])), ["cfdi"] = g.Count() });
                    r = new JsonObject { ["ok"] = true, ["resultado"] = new JsonObject { ["sugerencias"] = sug } };
                    break;
                }
                case "crear":
                {
                    string id = DateTime.Now.ToString("yyyyMMddHHmmss") + "-" + todos.Count;
                    var cas = new JsonObject();
                    foreach (var c in Casillas.TryGetValue(O("--tipo"), out var l) ? l : Casillas["servicios"]) cas[c] = "pendiente";
                    todos[id] = new JsonObject
                    {
                        ["id"] = id, ["tipo"] = O("--tipo"), ["ejercicio"] = O("--ejercicio"), ["proveedor"] = O("--proveedor"),
                        ["proveedor_nombre"] = O("--proveedor-nombre"), ["titulo"] = O("--titulo"), ["origen"] = O("--origen"),
                        ["creado"] = DateTime.Now.ToString("s"), ["usuario"] = O("--usuario"), ["casillas"] = cas, ["evidencias"] = new JsonArray(),
                    };
                    r = new JsonObject { ["ok"] = true, ["expediente"] = todos[id].DeepClone() };
                    break;
                }
                case "estado":
                    r = O("--id") != "" ? new JsonObject { ["ok"] = true, ["expediente"] = Exp().DeepClone() }
                        : new JsonObject { ["ok"] = true, ["expedientes"] = new JsonArray(todos.Select(kv => kv.Value.DeepClone()).ToArray()) };
                    break;
                case "marcar":
                {
                    var e = Exp();
                    if (!(e["casillas"] is JsonObject cas) || !cas.ContainsKey(O("--casilla"))) throw new InvalidOperationException("Casilla desconocida: " + O("--casilla"));
                    cas[O("--casilla")] = O("--estado");
                    r = new JsonObject { ["ok"] = true, ["expediente"] = e.DeepClone() };
                    break;
                }
                case "agregar":
                {
                    var e = Exp();
                    var destino = Path.Combine(dir, O("--id"), "evidencias", Path.GetFileName(O("--nombre")));
                    Directory.CreateDirectory(Path.GetDirectoryName(destino));
                    File.Copy(O("--archivo"), destino, true);
                    ((JsonArray)e["evidencias"]).Add(new JsonObject { ["archivo"] = Path.GetFileName(destino), ["casilla"] = O("--casilla"), ["agregado"] = DateTime.Now.ToString("s") });
                    if (O("--casilla") != "" && e["casillas"] is JsonObject cas && cas.ContainsKey(O("--casilla"))) cas[O("--casilla")] = "cumple";
                    r = new JsonObject { ["ok"] = true, ["expediente"] = e.DeepClone() };
                    break;
                }
                case "zip":
                {
                    var e = Exp();
                    var salida = O("--out");
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(salida)));
                    if (File.Exists(salida)) File.Delete(salida);
                    using (var z = ZipFile.Open(salida, ZipArchiveMode.Create))
                    {
                        var ent = z.CreateEntry("expediente.json");
                        using (var w = new StreamWriter(ent.Open(), new UTF8Encoding(false))) w.Write(e.ToJsonString(Js));
                        var ev = Path.Combine(dir, O("--id"), "evidencias");
                        if (Directory.Exists(ev))
                            foreach (var f in Directory.EnumerateFiles(ev)) z.CreateEntryFromFile(f, "evidencias/" + Path.GetFileName(f));
                    }
                    r = new JsonObject { ["ok"] = true, ["zip"] = salida };
                    break;
                }
                default: throw new InvalidOperationException("materialidad: acción desconocida " + accion);
            }
            if (accion is "crear" or "marcar" or "agregar") Escribir(archivo, todos);
            Linea(r);
            return 0;
        }

        // ------------------------------------------------------------ bancos

        /// <summary>bancos importar|resumen|conciliar --base R --rfc RFC [...]: movimientos en R\RFC\bancos\movimientos.json.</summary>
        static int Bancos()
        {
            string accion = _pos.ElementAtOrDefault(1) ?? "", dir = Path.Combine(O("--base"), O("--rfc").ToUpperInvariant(), "bancos");
            string archivo = Path.Combine(dir, "movimientos.json");
            var movs = Leer(archivo) as JsonArray ?? new JsonArray();
            switch (accion)
            {
                case "importar":
                {
                    if (!O("--archivo").EndsWith(".csv", StringComparison.OrdinalIgnoreCase) && !O("--archivo").EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("Este lector sólo abre estados de cuenta en CSV.");
                    var lineas = File.ReadAllLines(O("--archivo"), Encoding.UTF8).Where(l => l.Trim() != "").ToList();
                    var cab = Campos(lineas.FirstOrDefault() ?? "").Select(c => c.Trim()).ToList();
                    var cols = new Dictionary<string, int>();
                    foreach (var c in _opc.TryGetValue("--col", out var l) ? l : new List<string>())
                    {
                        var p = c.Split(new[] { '=' }, 2);
                        int i = cab.FindIndex(h => h.Equals(p[1], StringComparison.OrdinalIgnoreCase));
                        if (i < 0 && int.TryParse(p[1], out var n)) i = n;
                        if (i >= 0) cols[p[0]] = i;
                    }
                    foreach (var k in new[] { "fecha", "cargo", "abono", "importe", "concepto", "referencia", "saldo", "rfc" })
                        if (!cols.ContainsKey(k) && cab.FindIndex(h => h.Equals(k, StringComparison.OrdinalIgnoreCase)) is int i && i >= 0) cols[k] = i;
                    if (!cols.ContainsKey("fecha") || !(cols.ContainsKey("importe") || cols.ContainsKey("cargo") || cols.ContainsKey("abono")))
                    {
                        Linea(new JsonObject { ["ok"] = false, ["falta_plantilla"] = true, ["columnas"] = new JsonArray(cab.Select(c => (JsonNode)c).ToArray()) });
                        return 0;
                    }
                    int nuevos = 0;
                    foreach (var l in lineas.Skip(1))
                    {
                        var c = Campos(l);
                        string V(string k) => cols.TryGetValue(k, out var i) && i < c.Count ? c[i].Trim() : "";
                        decimal importe = V("importe") != "" ? D(V("importe").Replace("$", "").Replace(",", "")) : D(V("abono").Replace("$", "").Replace(",", "")) - D(V("cargo").Replace("$", "").Replace(",", ""));
                        var f = Fecha(V("fecha")) ?? (DateTime.TryParseExact(V("fecha"), new[] { "dd/MM/yyyy", "d/M/yyyy", "dd-MM-yyyy" }, Inv, DateTimeStyles.None, out var d) ? d : (DateTime?)null);
                        if (f == null) continue;
                        movs.Add(new JsonObject { ["banco"] = O("--banco"), ["cuenta"] = O("--cuenta"), ["fecha"] = f.Value.ToString("yyyy-MM-dd"), ["importe"] = importe,
                            ["concepto"] = V("concepto"), ["referencia"] = V("referencia"), ["rfc"] = V("rfc").ToUpperInvariant() });
                        nuevos++;
                    }
                    Escribir(archivo, movs);
                    Linea(new JsonObject { ["ok"] = true, ["importados"] = nuevos });
                    return 0;
                }
                case "resumen":
                {
                    var cuentas = new JsonArray(movs.OfType<JsonObject>().GroupBy(m => S(m["banco"]) + "|" + S(m["cuenta"]))
                        .Select(g => (JsonNode)new JsonObject { ["banco"] = S(g.First()["banco"]), ["cuenta"] = S(g.First()["cuenta"]), ["movimientos"] = g.Count(),
                            ["desde"] = g.Min(m => S(m["fecha"])), ["hasta"] = g.Max(m => S(m["fecha"])) }).ToArray());
                    Linea(new JsonObject { ["ok"] = true, ["cuentas"] = cuentas, ["movimientos"] = movs.Count });
                    return 0;
                }
                case "conciliar":
                {
                    string mes = O("--mes");
                    var delMes = movs.OfType<JsonObject>().Where(m => S(m["fecha"]).StartsWith(mes)).ToList();
                    var cfdi = CfdiDe(O("--datos")).Where(c => S(c["estatus"]) != "cancelado").ToList();
                    var usados = new HashSet<JsonObject>();
                    var filas = new List<string[]> { new[] { "Fecha", "Importe", "Concepto", "UUID", "Estado" } };
                    int conciliados = 0, sinCfdi = 0;
                    foreach (var m in delMes)
                    {
                        decimal imp = Math.Abs(D(m["importe"]));
                        string dir0 = D(m["importe"]) >= 0 ? "emitido" : "recibido";
                        var c = cfdi.FirstOrDefault(x => !usados.Contains(x) && S(x["direccion"]) == dir0 && Math.Abs(D(x["total"]) - imp) <= 0.01m);
                        if (c != null) { usados.Add(c); conciliados++; }
                        else sinCfdi++;
                        filas.Add(new[] { S(m["fecha"]), N(D(m["importe"])), S(m["concepto"]), c != null ? S(c["uuid"]) : "", c != null ? "conciliado" : "sin CFDI" });
                    }
                    int cfdiSin = cfdi.Count(c => S(c["mes"]) == mes && !usados.Contains(c));
                    if (B("--excel")) Xlsx(Path.Combine(dir, "conciliacion", mes + ".xlsx"), filas);
                    Linea(new JsonObject { ["ok"] = true, ["mes"] = mes, ["totales"] = new JsonObject {
                        ["conciliados"] = conciliados, ["por_revisar"] = 0, ["movimientos_sin_cfdi"] = sinCfdi, ["cfdi_sin_movimiento"] = cfdiSin } });
                    return 0;
                }
                default: throw new InvalidOperationException("bancos: acción desconocida " + accion);
            }
        }

        // ------------------------------------------------------------ xlsx y pdf

        /// <summary>Un .xlsx de una hoja con texto en línea (números como números).</summary>
        static void Xlsx(string ruta, List<string[]> filas)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ruta)));
            if (File.Exists(ruta)) File.Delete(ruta);
            string Col(int i) { string s = ""; for (i++; i > 0; i = (i - 1) / 26) s = (char)('A' + (i - 1) % 26) + s; return s; }
            var hoja = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?><worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
            for (int r = 0; r < filas.Count; r++)
            {
                hoja.Append("<row r=\"").Append(r + 1).Append("\">");
                for (int c = 0; c < filas[r].Length; c++)
                {
                    string v = filas[r][c] ?? "", celda = Col(c) + (r + 1);
                    if (r > 0 && decimal.TryParse(v, NumberStyles.Number, Inv, out _)) hoja.Append("<c r=\"").Append(celda).Append("\"><v>").Append(v).Append("</v></c>");
                    else hoja.Append("<c r=\"").Append(celda).Append("\" t=\"inlineStr\"><is><t>").Append(System.Security.SecurityElement.Escape(v)).Append("</t></is></c>");
                }
                hoja.Append("</row>");
            }
            hoja.Append("</sheetData></worksheet>");
            var partes = new Dictionary<string, string>
            {
                ["[Content_Types].xml"] = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/><Override PartName=\"/xl/worksheets/sheet1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml\"/></Types>",
                ["_rels/.rels"] = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"xl/workbook.xml\"/></Relationships>",
                ["xl/workbook.xml"] = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Hoja1\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>",
                ["xl/_rels/workbook.xml.rels"] = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet1.xml\"/></Relationships>",
                ["xl/worksheets/sheet1.xml"] = hoja.ToString(),
            };
            using (var z = ZipFile.Open(ruta, ZipArchiveMode.Create))
                foreach (var p in partes)
                    using (var w = new StreamWriter(z.CreateEntry(p.Key).Open(), new UTF8Encoding(false))) w.Write(p.Value);
        }

        /// <summary>Un PDF de una página con el título y los renglones en Helvetica.</summary>
        static void Pdf(string ruta, string titulo, IEnumerable<string> renglones)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ruta)));
            string Txt(string s) => new string((s ?? "").Select(ch => ch < 256 ? ch : '?').ToArray()).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
            var cont = new StringBuilder("BT /F1 14 Tf 50 800 Td (" + Txt(titulo) + ") Tj /F1 9 Tf");
            foreach (var r in renglones.Take(60)) cont.Append(" 0 -13 Td (").Append(Txt(r)).Append(") Tj");
            cont.Append(" ET");
            var enc = Encoding.GetEncoding("ISO-8859-1");
            var objs = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                "<< /Length " + enc.GetByteCount(cont.ToString()) + " >>\nstream\n" + cont + "\nendstream",
            };
            var sb = new StringBuilder("%PDF-1.4\n");
            var pos = new List<int>();
            for (int i = 0; i < objs.Length; i++) { pos.Add(enc.GetByteCount(sb.ToString())); sb.Append(i + 1).Append(" 0 obj\n").Append(objs[i]).Append("\nendobj\n"); }
            int xref = enc.GetByteCount(sb.ToString());
            sb.Append("xref\n0 ").Append(objs.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (var p in pos) sb.Append(p.ToString("D10")).Append(" 00000 n \n");
            sb.Append("trailer\n<< /Size ").Append(objs.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            File.WriteAllBytes(ruta, enc.GetBytes(sb.ToString()));
        }
    }
}
