/*
 * Builds and serves an in-memory list of every CFDI and retention document for one RFC. The list
 * merges each month's indice.json rows with the XML files found under the month's emitted,
 * received and retention subfolders. Documentos is the entry point: under a per-RFC lock it
 * computes a signature of each month folder and reuses the in-memory or on-disk month rows when
 * the signature matches. Otherwise it rebuilds the month with ArmarMes, which parses each XML
 * through LeerXml. Buscar then filters, sorts and pages that list, using SaldosPpd, Duplicados and
 * Repetidos for the alert filters, and Invalidar drops the in-memory state so the next call
 * compares against disk again.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Xml;

namespace Talnoza.TableroFiscal;

/// <summary>
/// Índice unificado del visor: junta en memoria todos los CFDI (emitidos, recibidos
/// y retenciones) de un RFC a partir del <c>indice.json</c> de cada mes y de los
/// archivos XML físicos, y vuelve a leer del disco sólo lo que cambió.
///
/// -Un archivo de caché (<c>{mes}.json</c>) por mes, con una firma del mes (nombres y
///  fechas de cada XML y de cada <c>.json</c> de la carpeta) que detecta cualquier
///  cambio entre corridas.
/// -La comparación contra el disco se repite, por omisión, a lo más cada 20 segundos
///  por cliente; dentro de ese lapso se devuelve lo que ya está en memoria.
/// </summary>
public static class IndiceVisor
{
    // ---- Caché en memoria: un RFC, varios meses ----
    private sealed class EnMemoria
    {
        /// <summary>
        /// Local time of the last full comparison against disk; Documentos skips the comparison
        /// while the time since this value is under the validity window.
        /// </summary>
        public DateTime Revisado;
        /// <summary>
        /// Maps each month key to the folder signature that produced its rows and the rows
        /// themselves. It is replaced wholesale on every comparison.
        /// </summary>
        public Dictionary<string, (string firma, List<DocVisor> docs)> Meses = new();
        /// <summary>
        /// Concatenation of all months' rows, returned directly to callers; each comparison assigns
        /// a new list instead of modifying this one.
        /// </summary>
        public List<DocVisor> Todos = new();
    }

    /// <summary>Caché por RFC.</summary>
    private static readonly ConcurrentDictionary<string, EnMemoria> _mem =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One lock object per RFC, compared case-insensitively like _mem, so concurrent Documentos
    /// calls for the same client run one at a time while different clients proceed in parallel.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> _locks =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Shared serializer settings: null members are left out of both the month cache files and the
    /// rows Buscar emits.
    /// </summary>
    private static readonly JsonSerializerOptions Js = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Folders scanned inside each month directory, in this order, both for the signature and for
    /// reading XML; a name starting with "Retenciones" marks retention documents and one containing
    /// "Emiti" the emitted direction.
    /// </summary>
    public static readonly string[] Subcarpetas =
    {
        "Emitidos", "Recibidos",
        Path.Combine("Retenciones", "Emitidas"), Path.Combine("Retenciones", "Recibidas")
    };

    /// <summary>Representación de disco del mes: el JSON de caché lleva versión de formato y
    /// firma para no usarse si el programa cambió el armado.</summary>
    private sealed class CacheMes
    {
        /// <summary>
        /// Compared with Version; a cache file holding another value is rebuilt.
        /// </summary>
        public int version { get; set; }
        /// <summary>
        /// Signature of the month folder when the rows were built; a mismatch means the folder
        /// changed since.
        /// </summary>
        public string firma { get; set; } = "";
        public List<DocVisor> docs { get; set; } = new();
    }

    /// <summary>
    /// Format number written into every month cache; changing it makes every existing cache file
    /// fail the check in Documentos and be rebuilt.
    /// </summary>
    private const int Version = 1;

    /// <summary>Todos los CFDI del cliente. Dentro de la vigencia (20 segundos por omisión)
    /// devuelve lo que ya está en memoria; si no, compara la firma de cada mes y sólo
    /// rearma los meses que cambiaron.</summary>
    public static List<DocVisor> Documentos(string raiz, string rfc, TimeSpan? vigencia = null,
        string? dirCache = null)
    {
        // The lock covers the whole refresh, so for one RFC two threads never rebuild months or
        // write their cache files at the same time.
        lock (_locks.GetOrAdd(rfc, _ => new object()))
        {
            var mem = _mem.GetOrAdd(rfc, _ => new EnMemoria());
            if (DateTime.Now - mem.Revisado < (vigencia ?? TimeSpan.FromSeconds(20))
                && mem.Todos.Count > 0)
                return mem.Todos;

            // Month cache files live under the client's analysis folder unless the caller supplies
            // another directory.
            dirCache ??= Path.Combine(Rutas.Analisis(rfc), "visor");
            Directory.CreateDirectory(dirCache);

            var meses = Descargas.MesesConDatos(raiz, rfc);
            var nuevos = new Dictionary<string, (string, List<DocVisor>)>();
            foreach (var mes in meses)
            {
                // The signature is recomputed for every month on each comparison; only a match
                // avoids reading the month's files.
                var firma = Firma(Descargas.DirMes(raiz, rfc, mes));
                // First level of reuse: the month is already in memory with the same signature, so
                // neither the cache file nor any XML is touched.
                if (mem.Meses.TryGetValue(mes, out var en) && en.firma == firma)
                {
                    nuevos[mes] = en; // intacto: ni se releyó ni se reescribió el caché
                    continue;
                }
                var archivo = Path.Combine(dirCache, mes + ".json");
                CacheMes? guardado = null;
                // A missing, unreadable or malformed cache file is handled the same as having no
                // cache.
                try
                {
                    if (File.Exists(archivo))
                        guardado = JsonSerializer.Deserialize<CacheMes>(File.ReadAllText(archivo), Js);
                }
                catch { guardado = null; }
                // Second level: the disk cache is used as it is only if both its signature and its
                // format version match; otherwise the month is rebuilt.
                if (guardado is null || guardado.firma != firma || guardado.version != Version)
                {
                    // The stale cache's rows whose XML was last written before that cache file
                    // are passed on so ArmarMes can keep them instead of reading them again.
                    var hecho = File.Exists(archivo) ? File.GetLastWriteTimeUtc(archivo) : DateTime.MinValue;
                    // Worked case: a cache file written at 10:00 passes on a row whose XML was
                    // modified at 09:30 but drops one modified at 10:05, which ArmarMes then reads
                    // again. Rows are only consulted for XML files ArmarMes actually finds.
                    var anterior = (guardado?.docs ?? new List<DocVisor>())
                        .Where(v => File.GetLastWriteTimeUtc(Path.Combine(raiz, v.ruta)) < hecho).ToList();
                    guardado = new CacheMes { firma = firma, version = Version,
                                              docs = ArmarMes(raiz, rfc, mes, anterior) };
                    // A failed write is ignored: the rebuilt rows are still used in memory, and
                    // only the disk copy is missing.
                    try { File.WriteAllText(archivo, JsonSerializer.Serialize(guardado, Js)); }
                    catch { }
                }
                nuevos[mes] = (firma, guardado.docs);
            }
            // Replacing the map instead of merging drops months that MesesConDatos no longer
            // reports.
            mem.Meses = nuevos;
            mem.Todos = nuevos.Values.SelectMany(v => v.Item2).ToList();
            // The window restarts only after a full comparison has finished.
            mem.Revisado = DateTime.Now;
            return mem.Todos;
        }
    }

    /// <summary>Descarta la observación en memoria; la próxima llamada vuelve a comparar
    /// (los cachés por mes en disco se siguen validando con su firma).</summary>
    public static void Invalidar(string? rfc = null)
    {
        // With no RFC every client is dropped. In both cases the lock objects stay and the disk
        // caches remain, to be revalidated by signature on the next call.
        if (rfc is null) _mem.Clear();
        else _mem.TryRemove(rfc, out _);
    }

    // ------------------------------------------------------------------
    // Índice de visor por mes
    // ------------------------------------------------------------------

    /// <summary>Firma barata del mes: nombre, fecha y tamaño de los .json de la carpeta
    /// y nombre y fecha de cada XML de las subcarpetas.</summary>
    private static string Firma(string dir)
    {
        // Starts from a fixed seed and folds each file in as h*31 plus the hash of its name, its
        // write-time ticks and, for JSON files, its length.
        long h = 17;
        int n = 0;
        try
        {
            // A rewritten indice.json or any other JSON at the month root changes the signature
            // through its time or size, even when the name stays the same.
            foreach (var f in Directory.EnumerateFiles(dir, "*.json"))
            {
                var i = new FileInfo(f);
                h = h * 31 + i.Name.GetHashCode(StringComparison.OrdinalIgnoreCase) + i.LastWriteTimeUtc.Ticks + i.Length;
            }
            foreach (var sub in Subcarpetas)
            {
                var d = Path.Combine(dir, sub);
                if (!Directory.Exists(d)) continue;
                foreach (var f in Directory.EnumerateFiles(d, "*.xml"))
                {
                    var i = new FileInfo(f);
                    h = h * 31 + i.Name.GetHashCode(StringComparison.OrdinalIgnoreCase) + i.LastWriteTimeUtc.Ticks;
                    // n counts XML files only, so adding or removing an XML changes the prefix of
                    // the result.
                    n++;
                }
            }
        }
        catch { }
        // Any I/O error stops the scan and keeps what was accumulated; a month folder that does
        // not exist yields "0:17".
        return n + ":" + h.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>Arma las filas de un mes: el indice.json (la metadata ya catalogada)
    /// y los XML físicos, que son los que mandan.
    ///
    /// Un XML que ya estaba leído en <paramref name="anterior"/>, en la misma ruta y
    /// sin error, se conserva sin releerlo (tomando el estatus del indice.json si lo
    /// trae); los demás se leen de nuevo.</summary>
    private static List<DocVisor> ArmarMes(string raiz, string rfc, string mes, List<DocVisor> anterior)
    {
        var dir = Descargas.DirMes(raiz, rfc, mes);
        // Rows for the month keyed by uppercase UUID; later steps overwrite earlier entries with
        // the same key, so the XML pass replaces what indice.json provided.
        var por = new Dictionary<string, DocVisor>(StringComparer.OrdinalIgnoreCase);
        // If the previous rows hold the same UUID more than once, only the first becomes the reuse
        // candidate.
        var viejos = anterior.GroupBy(x => x.u, StringComparer.OrdinalIgnoreCase)
                             .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Index rows are loaded first; a missing index or one without a cfdi array leaves por
        // empty, and the XML pass alone fills it.
        var j = Descargas.LeerIndiceNodo(raiz, rfc, mes);
        if (j?["cfdi"] is JsonArray arr)
        {
            // Los del indice primero: ya viene clasificada la dirección
            // y si es CFDI o retención.
            foreach (var o in arr.OfType<JsonObject>())
            {
                // Entries whose UUID is not 36 characters after uppercasing are skipped.
                var u = Tx(o["uuid"]).ToUpperInvariant();
                if (u.Length != 36) continue;
                // Any direction other than "emitido" becomes "recibido" and any kind other than
                // "retencion" becomes "cfdi". The space in fecha becomes T, so index dates sort
                // alongside XML dates.
                por[u] = new DocVisor
                {
                    u = u, mes = mes,
                    d = Tx(o["direccion"]) == "emitido" ? "emitido" : "recibido",
                    doc = Tx(o["documento"]) == "retencion" ? "retencion" : "cfdi",
                    f = Tx(o["fecha"]).Replace(' ', 'T'),
                    t = Tx(o["tipo"]), re = Tx(o["rfc_emisor"]), ne = Tx(o["nombre_emisor"]),
                    rr = Tx(o["rfc_receptor"]), nr = Tx(o["nombre_receptor"]),
                    tot = Dec(o["total"]),
                    st = Tx(o["estatus"]), fc = Tx(o["fecha_cancelacion"])
                };
            }
        }

        foreach (var sub in Subcarpetas)
        {
            var d = Path.Combine(dir, sub);
            if (!Directory.Exists(d)) continue;
            bool esRet = sub.StartsWith("Retenciones");
            foreach (var f in Directory.EnumerateFiles(d, "*.xml"))
            {
                // The key is the file name without extension, uppercased, so a file named with a
                // lowercase UUID still matches its index row.
                var u = Path.GetFileNameWithoutExtension(f).ToUpperInvariant();
                // Paths are stored relative to raiz; Documentos joins them back with raiz when it
                // compares file times.
                var rel = Path.GetRelativePath(raiz, f);
                por.TryGetValue(u, out var yaTenemos);

                // Reuse requires the cached row to come from an XML at the same relative path and
                // to have parsed without error; a row that recorded an error is always read again.
                if (viejos.TryGetValue(u, out var cach) && cach.x && cach.ruta == rel && cach.err == ""
                    && File.GetLastWriteTimeUtc(f) <= DateTime.UtcNow)
                {
                    // Sin cambios: se conserva lo ya leído, con el estatus del indice.json si lo trae
                    if (yaTenemos is not null)
                    {
                        // Non-empty status and cancellation date from the index replace the cached
                        // ones; LeerXml never sets these fields, so the index is their only
                        // source.
                        cach.st = yaTenemos.st != "" ? yaTenemos.st : cach.st;
                        cach.fc = yaTenemos.fc != "" ? yaTenemos.fc : cach.fc;
                    }
                    por[u] = cach;
                }
                else
                {
                    // A fresh read starts from the index row when there is one, which keeps its
                    // status. Otherwise it starts from a stub whose direction and kind come from
                    // the subfolder until LeerXml overwrites them.
                    var actual = yaTenemos ?? new DocVisor
                    {
                        u = u, mes = mes,
                        d = sub.Contains("Emiti") ? "emitido" : "recibido", // hasta que se lea: el XML manda
                        doc = esRet ? "retencion" : "cfdi"
                    };
                    actual.x = true;
                    actual.ruta = rel;
                    try
                    {
                        // A file that is neither a CFDI nor a retention, contains a DTD or is
                        // malformed throws here. The row is still kept, with x set, any fields
                        // read before the failure, and the message in err, which the descuadre
                        // alert selects.
                        LeerXml(File.ReadAllBytes(f), actual, rfc);
                    }
                    catch (Exception e) { actual.err = "XML ilegible: " + e.Message; }
                    // The entry stays under the file-name key even if LeerXml replaced u with the
                    // UUID from the stamp.
                    por[u] = actual;
                }
            }
        }
        foreach (var a in por.Values)
            if (a.x && a.ruta == "") a.x = false;
        // An ordinal sort on the date string keeps ISO dates in chronological order; rows with an
        // empty date come first.
        return por.Values.OrderBy(v => v.f, StringComparer.Ordinal).ToList();
    }

    private static string Tx(JsonNode? n)
    {
        // Strings come back unquoted and other JSON values as their JSON text, so the number
        // 1160.5 becomes "1160.5"; null or any failure gives an empty string.
        try { return n is null ? "" : n.GetValueKind() == JsonValueKind.String ? n.GetValue<string>() : n.ToJsonString(); }
        catch { return ""; }
    }

    private static decimal Dec(JsonNode? n) =>
        decimal.TryParse(Tx(n).Trim('"'), NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0m;

    private static decimal D(string s) =>
        decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0m;

    // ==================================================================
    // Lectura del XML físico
    // ==================================================================

    /// <summary>Saca de un CFDI lo que el tablero despliega y filtra. Lenguaje
    /// neutro: ni CFDI33 ni la versión; se busca por el nombre local del nodo,
    /// y lo que no esté queda vacío -no error-.</summary>
    public static void LeerXml(byte[] datos, DocVisor doc, string rfc)
    {
        // DTD processing is prohibited and no resolver is set, so a document that carries a DTD
        // throws instead of being expanded.
        var ajustes = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreWhitespace = true };
        using var ms = new MemoryStream(datos);
        using var x = XmlReader.Create(ms, ajustes);
        // Missing attributes read as empty strings, which lets every field fall back to an empty
        // value instead of failing.
        string A(string a) => x.GetAttribute(a) ?? "";
        // Stack of open element local names; the parent and grandparent checks below read its top
        // entries before the current element is pushed.
        var pila = new List<string>();
        // Running totals: concept amounts and discounts, federal transferred and withheld taxes,
        // and local transferred and withheld taxes.
        decimal suma = 0, suDesc = 0, impT = 0, impR = 0, impTl = 0, impRl = 0;
        // haySeccionT and haySeccionR record that the global Impuestos element declared a total,
        // which then takes precedence over summing its children.
        bool haySeccionT = false, haySeccionR = false, timbre = false, raiz = false;
        // Most recent Pago element; each following DoctoRelacionado is attached to it.
        PagoDoc? pago = null;
        while (x.Read())
        {
            if (x.NodeType == XmlNodeType.EndElement)
            {
                // The guard keeps an end tag with no matching push from throwing on an empty
                // stack.
                if (pila.Count > 0) pila.RemoveAt(pila.Count - 1);
                continue;
            }
            if (x.NodeType != XmlNodeType.Element) continue;
            var n = x.LocalName;
            var padre = pila.Count > 0 ? pila[^1] : "";
            // Self-closing elements produce no EndElement, so they must not be pushed; otherwise
            // the stack would drift and every later parent check would look at the wrong name.
            bool vacio = x.IsEmptyElement;
            // The first element decides the document kind and supplies the header fields.
            if (!raiz)
            {
                raiz = true;
                if (n == "Retenciones")
                {
                    doc.doc = "retencion"; doc.t = "RET";
                    // Both capitalised and lowercase attribute spellings are accepted here and in
                    // the header below, the capitalised one first.
                    doc.ver = A("Version") != "" ? A("Version") : A("version");
                    doc.f = A("FechaExp"); doc.fol = A("FolioInt");
                }
                else
                {
                    // Any other root stops the read; ArmarMes turns the exception into the row's
                    // error text.
                    if (n != "Comprobante")
                        throw new InvalidDataException("no es un CFDI ni una retención (" + n + ")");
                    doc.ver = A("Version") != "" ? A("Version") : A("version");
                    doc.f = A("Fecha") != "" ? A("Fecha") : A("fecha");
                    doc.ser = A("Serie"); doc.fol = A("Folio");
                    doc.sub = D(A("SubTotal") != "" ? A("SubTotal") : A("subTotal"));
                    doc.des = D(A("Descuento"));
                    doc.tot = D(A("Total") != "" ? A("Total") : A("total"));
                    doc.mon = A("Moneda"); doc.tc = D(A("TipoCambio"));
                    doc.t = (A("TipoDeComprobante") != "" ? A("TipoDeComprobante") : A("tipoDeComprobante")).ToUpperInvariant();
                    // The type is cut to its first letter, so "ingreso" becomes "INGRESO" and then
                    // "I".
                    if (doc.t.Length > 1) doc.t = doc.t[..1];
                    doc.met = A("MetodoPago"); doc.fp = A("FormaPago");
                }
            }
            else if (doc.doc == "retencion")
            {
                switch (n)
                {
                    // Only the Emisor directly under the root is taken for retentions.
                    case "Emisor" when padre == "Retenciones":
                        doc.re = (A("RfcE") != "" ? A("RfcE") : A("RFCEmisor")).ToUpperInvariant();
                        doc.ne = A("NomDenRazSocE");
                        break;
                    case "Nacional": case "Extranjero":
                        // The receiver id comes from the first non-empty of RfcR, RFCRecep and
                        // NumRegIdTribR, in that order.
                        doc.rr = (A("RfcR") != "" ? A("RfcR") : A("RFCRecep") != "" ? A("RFCRecep" ) : A("NumRegIdTribR")).ToUpperInvariant();
                        doc.nr = A("NomDenRazSocR");
                        break;
                    case "Totales":
                        doc.tot = D(A("MontoTotOperacion"));
                        doc.ret = D(A("MontoTotRet"));
                        doc.sub = D(A("MontoTotGrav"));
                        break;
                    // The stamp UUID replaces u only when it has exactly 36 characters.
                    case "TimbreFiscalDigital":
                        timbre = true;
                        var u = A("UUID").ToUpperInvariant();
                        if (u.Length == 36) doc.u = u;
                        break;
                    default:
                        // Other direct children of Complemento are listed as complements; the
                        // stamp never reaches this branch because its own case comes first.
                        if (padre == "Complemento") doc.cpl.Add(n);
                        break;
                }
            }
            else
            {
                switch (n)
                {
                    // The parent checks keep nested Emisor and Receptor elements, such as the
                    // payroll Receptor, from overwriting the comprobante's parties.
                    case "Emisor" when padre == "Comprobante":
                        doc.re = (A("Rfc") != "" ? A("Rfc") : A("rfc")).ToUpperInvariant();
                        doc.ne = A("Nombre") != "" ? A("Nombre") : A("nombre");
                        break;
                    case "Receptor" when padre == "Comprobante":
                        doc.rr = (A("Rfc") != "" ? A("Rfc") : A("rfc")).ToUpperInvariant();
                        doc.nr = A("Nombre") != "" ? A("Nombre") : A("nombre");
                        doc.uso = A("UsoCFDI");
                        break;
                    // Related UUIDs are collected wherever CfdiRelacionado appears, keeping only
                    // 36-character ones.
                    case "CfdiRelacionado":
                        var rel = A("UUID").ToUpperInvariant();
                        if (rel.Length == 36) doc.rel.Add(rel);
                        break;
                    // Only direct children of Conceptos are summed; these totals feed the subtotal
                    // check at the end.
                    case "Concepto" when padre == "Conceptos":
                        suma += D(A("Importe") != "" ? A("Importe") : A("importe"));
                        suDesc += D(A("Descuento"));
                        break;
                    // Only the comprobante-level Impuestos element counts; the Impuestos inside
                    // concepts have Concepto as parent.
                    case "Impuestos" when padre == "Comprobante":
                        if (A("TotalImpuestosTrasladados") != "")
                        { haySeccionT = true; impT = D(A("TotalImpuestosTrasladados")); }
                        if (A("TotalImpuestosRetenidos") != "")
                        { haySeccionR = true; impR = D(A("TotalImpuestosRetenidos")); }
                        break;
                    // The current element is not pushed yet, so pila[^1] is its parent, pila[^2]
                    // Impuestos and pila[^3] Comprobante; only global transfers match, not those
                    // inside concepts. IVA accumulates whether or not a declared total exists.
                    case "Traslado" when pila.Count >= 2 && pila[^2] == "Impuestos" && pila.Count >= 3 && pila[^3] == "Comprobante":
                        var imp = A("Impuesto");
                        if (imp == "002" || imp == "IVA") doc.iva += D(A("Importe"));
                        if (!haySeccionT) impT += D(A("Importe"));
                        break;
                    // Withholdings are summed only when the global Impuestos element declared no
                    // total.
                    case "Retencion" when pila.Count >= 3 && pila[^2] == "Impuestos" && pila[^3] == "Comprobante" && !haySeccionR:
                        impR += D(A("Importe"));
                        break;
                    case "TimbreFiscalDigital":
                        timbre = true;
                        var u = A("UUID").ToUpperInvariant();
                        if (u.Length == 36) doc.u = u;
                        break;
                    case "ImpuestosLocales":
                        // Local tax totals replace instead of adding, so the last ImpuestosLocales
                        // element wins.
                        impTl = D(A("TotaldeTraslados")); impRl = D(A("TotaldeRetenciones"));
                        break;
                    case "Nomina":
                        doc.nom = new NominaDoc { fecha_pago = A("FechaPago"), desde = A("FechaInicialPago"),
                            hasta = A("FechaFinalPago"), dias = D(A("NumDiasPagados")),
                            percepciones = D(A("TotalPercepciones")), deducciones = D(A("TotalDeducciones")),
                            otros = D(A("TotalOtrosPagos")) };
                        // Net pay is derived: percepciones 10000 plus otros 500 minus deducciones
                        // 1800 gives 8700.
                        doc.nom.neto = doc.nom.percepciones + doc.nom.otros - doc.nom.deducciones;
                        break;
                    // These payroll details apply only after a Nomina element has created doc.nom.
                    case "Deducciones" when padre == "Nomina" && doc.nom != null:
                        doc.nom.isr = D(A("TotalImpuestosRetenidos"));
                        break;
                    case "Incapacidad" when doc.nom != null:
                        doc.nom.incapacidad = true;
                        break;
                    case "Receptor" when padre == "Nomina" && doc.nom != null:
                        doc.nom.curp = A("Curp"); doc.nom.numero = A("NumEmpleado");
                        break;
                    case "Pago" when padre == "Pagos":
                        // Each Pago under Pagos starts a new payment; the pag list is created on
                        // first use.
                        pago = new PagoDoc { fecha = A("FechaPago"), forma = A("FormaDePagoP"),
                            moneda = A("MonedaP"), monto = D(A("Monto")) };
                        (doc.pag ??= new()).Add(pago);
                        break;
                    case "DoctoRelacionado":
                        // NumParcialidad is parsed as a decimal and truncated to int; related
                        // documents that appear before any Pago are ignored.
                        if (pago != null) pago.docs.Add(new DoctoPago { uuid = A("IdDocumento").ToUpperInvariant(),
                            parcialidad = (int)D(A("NumParcialidad")), anterior = D(A("ImpSaldoAnt")),
                            pagado = D(A("ImpPagado")), insoluto = D(A("ImpSaldoInsoluto")) });
                        break;
                    default:
                        break;
                }
                // Complement names are recorded once each, excluding the stamp.
                if (padre == "Complemento" && n != "TimbreFiscalDigital" && !doc.cpl.Contains(n))
                    doc.cpl.Add(n);
            }
            // Only elements that will produce an EndElement are pushed.
            if (!vacio) pila.Add(n);
        }
        // A document without TimbreFiscalDigital keeps its parsed fields but gets this error.
        if (!timbre) doc.err = "sin timbre fiscal";

        if (doc.doc == "cfdi")
        {
            // Cuadre de I y E: total contra subtotal, descuento e impuestos (federales
            // y locales); dentro de la tolerancia se revisa además el subtotal contra
            // la suma de conceptos.
            doc.ret = impR;
            // Direction is settled by comparing the parsed parties with the client RFC exactly; if
            // neither matches, the direction from the subfolder or the index stays.
            doc.d = doc.re == rfc ? "emitido" : doc.rr == rfc ? "recibido" : doc.d;
            if (doc.t == "I" || doc.t == "E")
            {
                // Worked case: SubTotal 1000, Descuento 0, transfers 160 and no withholdings give
                // calc 1160. A Total of 1160 gives dif 0, and concepts summing 999.50 then give
                // dif 0.50, which is stored.
                decimal calc = doc.sub - doc.des + impT - impR + impTl - impRl;
                decimal dif = Math.Round(doc.tot - calc, 2);
                // The concept check runs only when the totals already agree within 0.02 and the
                // concept sum is positive; otherwise the total-level difference is kept.
                if (Math.Abs(dif) <= 0.02m && suma > 0)
                    dif = Math.Round(doc.sub - suma, 2);
                // Any result within 0.02 either way is stored as 0.
                doc.dif = Math.Abs(dif) <= 0.02m ? 0 : dif;
            }
        }
        else doc.d = doc.re == rfc ? "emitido" : doc.rr == rfc ? "recibido" : doc.d;
    }

    // ==================================================================
    // Cálculos del visor
    // ==================================================================

    /// <summary>Saldo pendiente de cada PPD del conjunto: el último complemento de
    /// pagos que lo menciona -el de mayor parcialidad- da el insoluto; si aún no
    /// hay complemento, el total.</summary>
    public static Dictionary<string, decimal> SaldosPpd(List<DocVisor> docs)
    {
        // abonado sums the amount paid per related UUID; ultimo keeps the installment number and
        // remaining balance of the highest installment seen.
        var abonado = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        var ultimo = new Dictionary<string, (int, decimal)>(StringComparer.OrdinalIgnoreCase);
        // Only non-cancelled payment documents with parsed payments contribute.
        foreach (var p in docs.Where(d => d.t == "P" && d.st != "cancelado" && d.pag != null))
            foreach (var dr in p.pag!)
                foreach (var d in dr.docs)
                {
                    abonado[d.uuid] = abonado.GetValueOrDefault(d.uuid) + d.pagado;
                    // With equal installment numbers the later entry wins because of >=.
                    if (!ultimo.TryGetValue(d.uuid, out var ex) || d.parcialidad >= ex.Item1)
                        ultimo[d.uuid] = (d.parcialidad, d.insoluto);
                }
        var saldos = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        // Balances are produced only for non-cancelled income invoices with method PPD.
        foreach (var f in docs.Where(d => d.met == "PPD" && d.t == "I" && d.st != "cancelado"))
        {
            // Worked case: total 1000 with installments 1 (insoluto 600) and 2 (insoluto 200)
            // gives 200; with no payment naming the invoice, the balance is its full total.
            decimal s = ultimo.TryGetValue(f.u, out var ex) ? ex.Item2 : f.tot - (abonado.GetValueOrDefault(f.u));
            // Rounded to cents and floored at zero, so a negative remaining balance reports 0.
            saldos[f.u] = Math.Max(0, Math.Round(s, 2));
        }
        return saldos;
    }

    /// <summary>UUIDs que aparecen más de una vez entre los que tienen XML: el mismo
    /// comprobante repetido. No confundir con <see cref="Repetidos"/>.</summary>
    public static HashSet<string> Duplicados(List<DocVisor> docs)
    {
        var h = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only rows with XML count, grouped case-insensitively across the whole list passed in,
        // for example the same UUID in two months.
        foreach (var g in docs.Where(d => d.x).GroupBy(d => d.u, StringComparer.OrdinalIgnoreCase)
                              .Where(g => g.Count() > 1))
            h.Add(g.Key);
        return h;
    }

    /// <summary>UUIDs REPETIDOS: más de un UUID distinto que comparte emisor + receptor +
    /// total + fecha + tipo entre los CFDI no cancelados. <see cref="Duplicados"/> es el
    /// caso contrario, el mismo UUID dos veces.</summary>
    public static HashSet<string> Repetidos(List<DocVisor> docs)
    {
        var h = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Cancelled documents, retentions and dates shorter than 10 characters are excluded. The
        // key uses the first 10 characters of the date, so documents from the same day with the
        // same parties, total and type share a group.
        foreach (var g in docs.Where(d => d.doc == "cfdi" && d.st != "cancelado" && d.f.Length >= 10)
                              .GroupBy(d => $"{d.re}|{d.rr}|{d.tot.ToString(CultureInfo.InvariantCulture)}|{d.f[..10]}|{d.t}")
                              .Where(g => g.Select(x => x.u).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1))
            foreach (var d in g) h.Add(d.u);
        return h;
    }

    // ==================================================================
    // La pregunta del visor
    // ==================================================================

    public sealed class Resultado
    {
        /// <summary>
        /// Number of matching rows before paging.
        /// </summary>
        public int total { get; set; }
        /// <summary>
        /// Money sums cover matching non-cancelled rows only.
        /// </summary>
        public decimal suma_total { get; set; }
        public decimal suma_iva { get; set; }
        /// <summary>
        /// One JSON object per row on the requested page.
        /// </summary>
        public List<JsonObject> filas { get; set; } = new();
        public Dictionary<string, int> conteos { get; set; } = new();
        /// <summary>RFCs del cliente.</summary>
        public List<string> rfcs { get; set; } = new();
        /// <summary>
        /// Offset of the first row returned; 0 when every row is requested.
        /// </summary>
        public int desdeFila { get; set; }
    }

    /// <summary>Filtra, ordena y pagina. Cada fila va con su nota y categoría, el saldo
    /// PPD, la marca de 69-B y, en la pestaña de pagos, los pagos aplicados.</summary>
    public static Resultado Buscar(List<DocVisor> docs, FiltroVisor f, Notas notas,
        Dictionary<string, string> en69b, DateTime? ahora = null)
    {
        // The reference time can be supplied by the caller, which fixes the result of the 30-day
        // PPD alert.
        var hoy = ahora ?? DateTime.Now;
        IEnumerable<DocVisor> sel = docs;
        // The tab picks the base set; an empty or unknown tab keeps CFDI documents only.
        sel = f.pestana switch
        {
            "nomina" => sel.Where(d => d.nom != null || d.t == "N"),
            "pagos" => sel.Where(d => d.t == "P" || d.met == "PPD" && d.t == "I"),
            "retenciones" => sel.Where(d => d.doc == "retencion"),
            _ => sel.Where(d => d.doc == "cfdi")
        };
        // Month bounds compare the mes strings ordinally and are inclusive.
        if (f.desde != "") sel = sel.Where(d => string.CompareOrdinal(d.mes, f.desde) >= 0);
        if (f.hasta != "") sel = sel.Where(d => string.CompareOrdinal(d.mes, f.hasta) <= 0);
        if (f.direccion != "") sel = sel.Where(d => d.d == f.direccion);
        // "vigente" keeps non-cancelled rows; any other non-empty value keeps only cancelled ones.
        if (f.estado != "")
            sel = sel.Where(d => f.estado == "vigente" ? d.st != "cancelado" : d.st == "cancelado");
        if (f.tipo != "") sel = sel.Where(d => d.t == f.tipo);
        if (f.metodo != "") sel = sel.Where(d => d.met == f.metodo);
        if (f.forma != "") sel = sel.Where(d => d.fp == f.forma);
        if (f.uso != "") sel = sel.Where(d => d.uso == f.uso);
        if (f.complemento != "")
            sel = sel.Where(d => d.cpl.Any(c => c.Equals(f.complemento, StringComparison.OrdinalIgnoreCase)));
        // "si" keeps rows with XML; any other non-empty value keeps rows without XML.
        if (f.xml != "") sel = sel.Where(d => d.x == (f.xml == "si"));
        if (f.categoria != "") sel = sel.Where(d => notas.Categoria(d.u) == f.categoria);
        if (f.trabajador != "")
        {
            var t = f.trabajador.ToUpperInvariant();
            // Worker search looks for a substring across receiver RFC, receiver name, CURP and
            // employee number; missing payroll data adds empty text.
            sel = sel.Where(d => (d.rr + " " + d.nr + " " + d.nom?.curp + " " + d.nom?.numero).ToUpperInvariant().Contains(t));
        }

        Dictionary<string, decimal>? saldos = null;
        // Balances are computed from the full docs list, not the filtered one, so payments outside
        // the filters still reduce an invoice's balance.
        if (f.alerta == "ppd" || f.alerta == "saldo" || f.pestana == "pagos")
            saldos = SaldosPpd(docs);

        switch (f.alerta)
        {
            case "ppd":
                // Overdue PPD: a positive balance and a parseable date more than 30 days before
                // hoy.
                sel = sel.Where(d => saldos!.TryGetValue(d.u, out var s) && s > 0
                    && DateTime.TryParse(d.f, CultureInfo.InvariantCulture, DateTimeStyles.None, out var fe)
                    && (hoy - fe).TotalDays > 30);
                break;
            case "saldo":
                sel = sel.Where(d => saldos!.TryGetValue(d.u, out var s) && s > 0);
                break;
            case "duplicados":
            {
                // The duplicate and repeated sets are also computed over the full list, then
                // intersected with the current selection.
                var h = Duplicados(docs);
                sel = sel.Where(d => h.Contains(d.u));
                break;
            }
            case "repetidos":
            {
                var h = Repetidos(docs);
                sel = sel.Where(d => h.Contains(d.u));
                break;
            }
            case "69b":
                // Received documents whose issuer RFC is a key in en69b.
                sel = sel.Where(d => d.d == "recibido" && en69b.ContainsKey(d.re));
                break;
            case "descuadre":
                // Totals that do not balance, or any read error.
                sel = sel.Where(d => d.dif != 0 || d.err != "");
                break;
            case "cancelados":
                sel = sel.Where(d => d.d == "recibido" && d.st == "cancelado");
                break;
        }

        // Bounds are inclusive; a missing bound leaves that side open.
        if (f.min.HasValue) sel = sel.Where(d => d.tot >= f.min);
        if (f.max.HasValue) sel = sel.Where(d => d.tot <= f.max);

        if (!string.IsNullOrWhiteSpace(f.q))
        {
            var t = f.q.Trim().ToUpperInvariant();
            // Worked case: "$1,160.00" loses the $ and the comma, parses as 1160.00 and matches a
            // total of 1160, because decimal equality ignores scale.
            bool esImporte = decimal.TryParse(t.Replace("$", "").Replace(",", ""), NumberStyles.Number,
                CultureInfo.InvariantCulture, out var imp);
            // Matching is uppercase. UUID and RFC fields are compared as stored, series and folio
            // are tried both joined and with a hyphen, and note text is searched too.
            sel = sel.Where(d => d.u.Contains(t) || d.re.Contains(t) || d.rr.Contains(t)
                || d.ne.ToUpperInvariant().Contains(t) || d.nr.ToUpperInvariant().Contains(t)
                || (d.ser + d.fol).ToUpperInvariant().Contains(t)
                || (d.ser + "-" + d.fol).ToUpperInvariant().Contains(t)
                || esImporte && d.tot == imp
                || notas.Texto(d.u).ToUpperInvariant().Contains(t));
        }

        // Materialized once so counting, sorting and paging do not run the filter chain again.
        var lista = sel.ToList();
        // Sort key per column; an unknown value sorts by the date string.
        Func<DocVisor, object> clave = f.orden switch
        {
            "tot" => d => d.tot,
            "re" => d => d.ne,
            "rr" => d => d.nr,
            "t" => d => d.t,
            "st" => d => d.st,
            _ => d => d.f
        };
        lista = (f.desc ? lista.OrderByDescending(clave) : lista.OrderBy(clave)).ToList();

        // Totals cover every matching row, not only the page; cancelled rows are counted but left
        // out of the money sums.
        var res = new Resultado
        {
            total = lista.Count,
            suma_total = lista.Where(d => d.st != "cancelado").Sum(d => d.tot),
            suma_iva = lista.Where(d => d.st != "cancelado").Sum(d => d.iva),
            desdeFila = f.todos ? 0 : Math.Max(0, f.desdeFila)
        };
        res.conteos["vigentes"] = lista.Count(d => d.st != "cancelado");
        res.conteos["cancelados"] = lista.Count(d => d.st == "cancelado");
        res.conteos["sin_xml"] = lista.Count(d => !d.x);

        var pagina = f.todos ? lista : lista.Skip(res.desdeFila).Take(Math.Clamp(f.filas, 1, 2000));
        foreach (var doc in pagina)
        {
            // Each row starts from the serialized DocVisor; payments are removed and added back
            // only on the pagos tab.
            var o = (JsonObject)JsonSerializer.SerializeToNode(doc, Js)!;
            o.Remove("pag");
            if (doc.pag != null && f.pestana == "pagos")
                o["pag"] = JsonSerializer.SerializeToNode(doc.pag, Js);
            // Note text and category are added only for documents that have a note.
            var nota = notas.De(doc.u);
            if (nota != null)
            {
                o["nota"] = nota.nota;
                o["cat"] = nota.categoria;
            }
            // saldo is added only when balances were computed and this row is a PPD income invoice
            // that has one.
            if (saldos != null && saldos.TryGetValue(doc.u, out var saldo))
                o["saldo"] = saldo;
            // l69b carries the en69b value for the issuer RFC on any row, whatever alert filter is
            // active.
            if (en69b.TryGetValue(doc.re, out var l69b))
                o["l69b"] = l69b;
            res.filas.Add(o);
        }
        return res;
    }
}
