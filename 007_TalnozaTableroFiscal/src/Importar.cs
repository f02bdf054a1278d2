namespace Talnoza.TableroFiscal;

using System.Globalization;
using System.IO.Compression;

/// <summary>
/// Resumen de una importación. Tanto la ruta como el correo escriben aquí lo que
/// hicieron, para que quien está importando vea la diferencia entre "importado"
/// y "ya la teníamos".
/// </summary>
public sealed class ResultadoImportacion
{
    public int importados { get; set; }
    public int duplicados { get; set; }
    public int otro_rfc { get; set; }
    public int invalidos { get; set; }
    public int pdf { get; set; }
    /// <summary>Un renglón por archivo que no se pudo importar y por qué.</summary>
    public List<string> razones { get; set; } = new();
    public HashSet<string> rfcs { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> meses { get; set; } = new();

    public void Sumar(ResultadoImportacion o)
    {
        importados += o.importados; duplicados += o.duplicados; otro_rfc += o.otro_rfc; invalidos += o.invalidos; pdf += o.pdf;
        // Reasons are capped at 50 lines in total, even when merging several partial results.
        foreach (var r in o.razones) if (razones.Count < 50) razones.Add(r);
        rfcs.UnionWith(o.rfcs);
        meses.UnionWith(o.meses);
    }
    public string Texto() => $"{importados} importados, {duplicados} duplicados, {otro_rfc} de otro RFC, {invalidos} inválidos" + (pdf > 0 ? $", {pdf} PDF" : "");
}

/// <summary>
/// Lleva XML a la carpeta de trabajo archivándolos donde les toca.
/// Funciona desde correo electrónico, desde una carpeta, y zip desde cualquier fuente.
/// </summary>
public static class Importar
{
    /// <summary>Importa de una ruta: una carpeta (recursivo), un XML o un ZIP.</summary>
    public static ResultadoImportacion Ruta(string raiz, IReadOnlyCollection<string> rfcs, string ruta)
    {
        var r = new ResultadoImportacion();
        // A ZIP or XML file is handled directly and returns; anything else must be a folder or it
        // throws.
        if (File.Exists(ruta) && ruta.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            r.Sumar(Zip(raiz, rfcs, File.OpenRead(ruta), Path.GetFileName(ruta)));
            return r;
        }
        if (File.Exists(ruta) && ruta.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
        {
            Uno(raiz, rfcs, File.ReadAllBytes(ruta), Path.GetFileName(ruta), r);
            return r;
        }
        if (!Directory.Exists(ruta)) throw new FileNotFoundException("No existe la carpeta o el archivo: " + ruta);

        // Trailing separator keeps a sibling folder whose name starts with the same text as the
        // working folder from being skipped.
        var baseDir = Path.GetFullPath(raiz).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (var f in Directory.EnumerateFiles(ruta, "*.*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
        {
            // no leer de nuevo lo que ya está en la carpeta de trabajo
            if (Path.GetFullPath(f).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase)) continue;
            if (f.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            {
                try
                { Uno(raiz, rfcs, File.ReadAllBytes(f), Path.GetFileName(f), r); }
                catch (Exception e) { r.invalidos++; Razon(r, Path.GetFileName(f), e.Message); }
            }
            else if (f.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                // A ZIP that cannot be opened counts once as invalid; errors inside a readable ZIP
                // are counted per entry by Zip.
                try { using var fs = File.OpenRead(f); r.Sumar(Zip(raiz, rfcs, fs, Path.GetFileName(f))); }
                catch (Exception e) { r.invalidos++; Razon(r, Path.GetFileName(f), "ZIP ilegible: " + e.Message); }
            }
        }
        return r;
    }

    /// <summary>
    /// Importa un ZIP abierto en modo de solo lectura: los XML que trae y, junto a
    /// cada uno, el PDF con el mismo nombre.
    /// </summary>
    public static ResultadoImportacion Zip(string raiz, IReadOnlyCollection<string> rfcs, Stream zip, string nombre)
    {
        var r = new ResultadoImportacion();
        using var z = new ZipArchive(zip, ZipArchiveMode.Read);
        var pdfs = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        var xmls = new List<ZipArchiveEntry>();
        // Empty entries and entries over 50 MB are ignored without being counted or reported.
        foreach (var e in z.Entries) if (e.Length != 0 && e.Length <= 50L * 1024 * 1024)
        {
            if (e.FullName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                pdfs[Path.GetFileNameWithoutExtension(e.Name)] = Leer(e);
            else if (e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                xmls.Add(e);
        }
        foreach (var e in xmls)
            try
            {
                var arch = Uno(raiz, rfcs, Leer(e), nombre + ":" + e.FullName, r);
                // Uno returns the path even for duplicates, so a PDF can still be attached to an
                // invoice already filed.
                if (arch != null && pdfs.TryGetValue(Path.GetFileNameWithoutExtension(e.Name), out var pdf))
                    GuardarPdf(arch, pdf, r);
            }
            catch (Exception ex) { r.invalidos++; Razon(r, e.FullName, ex.Message); }
        return r;
    }

    /// <summary>Lee una entrada del ZIP completa en memoria.</summary>
    static byte[] Leer(ZipArchiveEntry e)
    {
        using var s = e.Open();
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>Anota por qué no entró un archivo, hasta 50 renglones.</summary>
    static void Razon(ResultadoImportacion r, string archivo, string razon)
    {
        if (r.razones.Count < 50) r.razones.Add(archivo + ": " + razon);
    }

    /// <summary>
    /// Guarda el PDF junto al XML, con el mismo nombre. Si ya existe no lo toca; si no
    /// se puede escribir, el PDF se pierde y el XML no.
    /// </summary>
    static void GuardarPdf(string xml, byte[] pdf, ResultadoImportacion r)
    {
        var arch = Path.ChangeExtension(xml, ".pdf");
        // An existing PDF is never replaced.
        if (File.Exists(arch)) return;
        try { Archivos.EscribirBytes(arch, pdf); r.pdf++; }
        catch { /* el XML ya está; el PDF se puede volver a bajar */ }
    }

    /// <summary>
    /// Interpreta un XML y lo archiva en su lugar. Devuelve la ruta del archivo (el
    /// nuevo o el que ya estaba) para que quien lo llame pueda asociarle un PDF.
    /// </summary>
    public static string? Uno(string raiz, IReadOnlyCollection<string> rfcs, byte[] datos, string origen, ResultadoImportacion r)
    {
        var d = new DocVisor();
        try { IndiceVisor.LeerXml(datos, d, ""); }
        catch (Exception e) { r.invalidos++; Razon(r, origen, "XML mal formado (" + e.Message + ")"); return null; }
        // The UUID must be exactly 36 characters, the hyphenated form, with no character that a
        // file name can't hold, before it is used as a file name.
        if (d.err != "" || d.u.Length != 36 || d.u.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) { r.invalidos++; Razon(r, origen, d.err != "" ? d.err : "sin UUID"); return null; }
        if (!DateTime.TryParse(d.f, CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha))
        { r.invalidos++; Razon(r, origen, "sin fecha de emisión"); return null; }

        // el del cliente puede venir en mayúsculas/minúsculas distintas al XML — quedar con el RFC del emisor si lo es
        var rfcPropio = rfcs.FirstOrDefault(x => x.Equals(d.re, StringComparison.OrdinalIgnoreCase)) != null ? d.re
                          : rfcs.FirstOrDefault(x => x.Equals(d.rr, StringComparison.OrdinalIgnoreCase)) != null ? d.rr : null;
        if (rfcPropio is null) { r.otro_rfc++; return null; }   // ajeno: no es de ninguno de los RFC
        // Folders are always named with the RFC in uppercase.
        rfcPropio = rfcPropio.ToUpperInvariant();

        var emitidos = rfcPropio.Equals(d.re, StringComparison.OrdinalIgnoreCase);
        var sub = d.doc == "retencion" ? Path.Combine("Retenciones", emitidos ? "Emitidas" : "Recibidas") : (emitidos ? "Emitidos" : "Recibidos");
        var carpeta = Rutas.Dentro(raiz, rfcPropio, fecha.ToString("yyyy"), fecha.ToString("MM"), sub);
        if (carpeta is null) { r.invalidos++; Razon(r, origen, "ruta inválida"); return null; }

        var arch = Path.Combine(carpeta, d.u + ".xml");
        // Both uppercase and lowercase UUID file names count as already filed, whatever case the
        // XML used.
        if (File.Exists(arch) || File.Exists(Path.Combine(carpeta, d.u.ToLowerInvariant() + ".xml")))
        { r.duplicados++; return arch; }

        Archivos.EscribirBytes(arch, datos);
        r.importados++;
        r.rfcs.Add(rfcPropio);
        r.meses.Add(rfcPropio + "|" + fecha.ToString("yyyy-MM"));

        // Failing to write this marker never undoes or fails the import.
        try { File.WriteAllText(Path.Combine(carpeta, "_refresh.view"), "CFDI Explorer, por favor actualiza la vista de esta carpeta. Gracias :)"); }
        catch { /* solo avisa que se actualice la vista; si no alcanza, no debe pasar nada */ }
        return arch;
    }

    // ---- correo ----

    static string RutaEstado(string baseDir) => Path.Combine(baseDir, "imap-estado.json");

    /// <summary>
    /// Convierte la excepción de MailKit en algo que el usuario pueda leer: qué pasó y
    /// qué revisar, en español.
    /// </summary>
    public static string ErrorImap(Exception ex, ConfigImap c)
    {
        var lugar = $"{c.Servidor}:{c.Puerto}";
        return ex switch
        {
            MailKit.Security.SslHandshakeException
                => $"El servidor {lugar} no aceptó la conexión segura (SSL). Revisa el puerto y la opción SSL: normalmente 993 con SSL o 143 sin SSL.",
            MailKit.Security.AuthenticationException
                => "El servidor rechazó el usuario o la contraseña. Si es Gmail u Outlook, usa una contraseña de aplicación.",
            System.Net.Sockets.SocketException s when s.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound
                => $"No se encontró el servidor «{c.Servidor}». Revisa el nombre.",
            System.Net.Sockets.SocketException
                => $"No se pudo conectar con {lugar}. Revisa el servidor, el puerto y tu conexión a internet.",
            TimeoutException or OperationCanceledException
                => $"El servidor {lugar} no contestó a tiempo.",
            MailKit.Net.Imap.ImapProtocolException or MailKit.Net.Imap.ImapCommandException
                => $"{lugar} no respondió como un servidor de correo IMAP. Revisa el servidor y el puerto.",
            MailKit.FolderNotFoundException
                => $"No existe la carpeta «{c.Carpeta}» en esa cuenta.",
            _ => ex.Message,
        };
    }

    sealed class EstadoCuenta
    {
        /// <summary>
        /// UidValidity of the folder when the state was saved; a change invalidates ultimo.
        /// </summary>
        public uint validez { get; set; }
        /// <summary>
        /// Highest UID already processed; zero means no history.
        /// </summary>
        public uint ultimo { get; set; }
    }

    /// <summary>Recorre las cuentas activas y trae los adjuntos que aún no había visto.</summary>
    public static async Task<ResultadoImportacion> CorreoAsync(string raiz, IReadOnlyCollection<string> rfcs, IEnumerable<ConfigImap> cuentas, string baseDir, Action<string>? log = null, CancellationToken ct = default, bool soloProbar = false)
    {
        var total = new ResultadoImportacion();
        var est = Archivos.LeerJson<Dictionary<string, EstadoCuenta>>(RutaEstado(baseDir)) ?? new();

        foreach (var c in cuentas.Where(x => x.Activa && x.Servidor != "" && x.Usuario != ""))
        {
            // State is keyed by account and folder, so the same account watching two folders keeps
            // two positions.
            var llave = c.Id + "|" + c.Carpeta;
            try
            {
                using var cli = new MailKit.Net.Imap.ImapClient();
                cli.Timeout = 60000;
                await cli.ConnectAsync(c.Servidor, c.Puerto, c.Ssl ? MailKit.Security.SecureSocketOptions.SslOnConnect : MailKit.Security.SecureSocketOptions.StartTlsWhenAvailable, ct);
                // The password is stored protected and is only unprotected for this login.
                await cli.AuthenticateAsync(c.Usuario, Config.DesprotegerEquipo(c.ContrasenaDpapi), ct);

                var carpeta = string.IsNullOrWhiteSpace(c.Carpeta) || c.Carpeta.Equals("INBOX", StringComparison.OrdinalIgnoreCase)
                    ? cli.Inbox : await cli.GetFolderAsync(c.Carpeta, ct);
                await carpeta.OpenAsync(MailKit.FolderAccess.ReadOnly, ct);

                if (soloProbar) { log?.Invoke($"{c.Usuario}: conexión correcta ({carpeta.Count} correos en {carpeta.FullName})"); await cli.DisconnectAsync(true, ct); continue; }

                est.TryGetValue(llave, out var st);
                st ??= new EstadoCuenta();
                // si cambió la validez, los UID de antes ya no sirven
                if (st.validez != carpeta.UidValidity) st = new EstadoCuenta { validez = carpeta.UidValidity, ultimo = 0 };

                // sin estado previo, solo los últimos 30 días — no traerse la carpeta entera
                IList<MailKit.UniqueId> lst;
                // UID ranges in IMAP include the highest UID even when it is below the start, so
                // the result is filtered again by u.Id > ultimo.
                if (st.ultimo == 0)
                    lst = await carpeta.SearchAsync(MailKit.Search.SearchQuery.DeliveredAfter(DateTime.Today.AddDays(-30)), ct);
                else
                    lst = await carpeta.SearchAsync(MailKit.Search.SearchQuery.Uids(new MailKit.UniqueIdRange(new MailKit.UniqueId(st.ultimo + 1), MailKit.UniqueId.MaxValue)), ct);

                var r = new ResultadoImportacion();
                // At most 500 messages per run, oldest first, so ultimo advances in order and the
                // next run continues from there.
                foreach (var uid in lst.Where(u => u.Id > st.ultimo).OrderBy(u => u.Id).Take(500))
                {
                    var msg = await carpeta.GetMessageAsync(uid, ct);
                    // el PDF y el XML vienen como adjuntos separados: primero se
                    // juntan y después se emparejan.
                    var pdfs = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
                    var xmls = new List<(string nombre, byte[] datos)>();
                    foreach (var part in msg.Attachments.OfType<MimeKit.MimePart>())
                    {
                        var nombre = part.FileName ?? "";
                        using var ms = new MemoryStream();
                        await part.Content.DecodeToAsync(ms, ct);
                        var datos = ms.ToArray();
                        if (nombre.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) { pdfs[Path.GetFileNameWithoutExtension(nombre)] = datos; continue; }
                        if (nombre.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) { xmls.Add((nombre, datos)); continue; }
                        if (!nombre.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) continue;
                        // ZIP attachments import their own XMLs and PDFs; their files do not take
                        // part in the pairing below.
                        try { r.Sumar(Zip(raiz, rfcs, new MemoryStream(datos), "correo:" + nombre)); }
                        catch (Exception e) { r.invalidos++; Razon(r, nombre, "ZIP ilegible: " + e.Message); }
                    }
                    foreach (var (nombre, datos) in xmls)
                    {
                        var arch = Uno(raiz, rfcs, datos, "correo:" + nombre, r);
                        if (arch == null) continue;
                        var uuid = Path.GetFileNameWithoutExtension(arch);
                        // A PDF matches by the same base name or by containing the UUID in its
                        // name.
                        var match = pdfs.FirstOrDefault(p => p.Key.Equals(Path.GetFileNameWithoutExtension(nombre), StringComparison.OrdinalIgnoreCase) || p.Key.Contains(uuid, StringComparison.OrdinalIgnoreCase));
                        if (match.Value != null) GuardarPdf(arch, match.Value, r);
                        else if (pdfs.Count == 1 && xmls.Count == 1) GuardarPdf(arch, pdfs.Values.First(), r);
                    }
                    // Advanced per message, so a failure later in the loop still keeps earlier
                    // ones from being fetched again.
                    st.ultimo = Math.Max(st.ultimo, uid.Id);
                }
                await cli.DisconnectAsync(true, ct);
                // State is only saved for accounts that finished without an exception.
                est[llave] = st;
                log?.Invoke(c.Usuario + ": " + r.Texto());
                total.Sumar(r);
            }
            catch (Exception ex)
            {
                var s = ErrorImap(ex, c);
                log?.Invoke(c.Usuario + ": no se pudo leer el correo: " + s);
                total.razones.Add(c.Usuario + ": " + s);
            }
        }

        if (!soloProbar)
        {
            // Saving state is skipped in test mode so a connection test never moves the position.
            try { Archivos.EscribirJson(RutaEstado(baseDir), est); } catch { }
        }
        return total;
    }
}
