using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;

namespace Talnoza.TableroFiscal;

// El layer de los avisos.
//
//   El avisador registra avisos fiscales, de producto y promociones, firmados con ECDSA
//   P-256. El equipo los verifica, los guarda en avisos.json y los muestra según su
//   vigencia; las promociones nuevas, a lo sumo una cada DiasEntrePromos días.
//
//   Lo que reporta el equipo (mostrado, clic, descartado, abierto) se escribe en este mismo
//   archivo y va en el latido.

/// <summary>Los avisos: la verificación, la lectura del cache y lo que reporta el equipo.</summary>
public static class Avisos
{
    /// <summary>Días entre una promoción nueva y la siguiente.</summary>
    public const int DiasEntrePromos = 7;

    // ----- dominios: las ligas de los avisos sólo se abren si son de esta tabla.
    /// <summary>Los dominios de las ligas que el tablero puede abrir.</summary>
    public static readonly string[] Dominios = ["talnoza.net", "talnoza.com", "ixvarel.net", "ixvarel.com",
                                                "sat.gob.mx", "dof.gob.mx"];

    // ----- el archivo: avisos.json en la carpeta base.

    private static string Archivo => Path.Combine(Rutas.Base, "avisos.json");

    /// <summary>¿Es de confianza una liga de un aviso? https y de los dominios de la
    /// tabla (el propio o un subdominio).</summary>
    public static bool LigaPermitida(string? liga)
    {
        // Links longer than 300 characters or empty ones are rejected before any parsing, so a
        // corrupt or hand-edited cache entry never reaches Uri.
        if (string.IsNullOrEmpty(liga) || liga.Length > 300)
            return false;    // se defiende del cache corrupto o del editado a mano
        if (!liga.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return false;
        // lo que no jala: la autoridad que intenta engañar en la parte hasta los dos puntos
        // (usuario y puerto), y lo que el lector acepta (tabuladores, saltos, retornos) y un
        // navegador puede leer de otra manera.
        if (liga.Any(c => char.IsWhiteSpace(c) || char.IsControl(c) || c == '\\'))
            return false;
        var resto   = liga[8..];
        var corte   = resto.IndexOfAny(['/', '?', '#']);
        var auth    = corte < 0 ? resto : resto[..corte];
        // An '@' in the written authority means user info, which could make the visible text
        // differ from the real host; an empty authority has no host at all.
        if (auth.Contains('@') || auth.Length == 0)
            return false;
        if (!Uri.TryCreate(liga, UriKind.Absolute, out var u))
            return false;
        if (u.Scheme != Uri.UriSchemeHttps || u.UserInfo != "" || u.Port != 443)
            return false;
        // IdnHost gives the punycode form, so a Unicode look-alike host is compared in ASCII
        // against the table.
        var host = u.IdnHost.ToLowerInvariant();
        if (u.HostNameType != UriHostNameType.Dns)   // no IPs
            return false;
        // The suffix match needs the leading dot: "x.sat.gob.mx" passes, "evilsat.gob.mx" does
        // not.
        return Dominios.Any(d => host == d || host.EndsWith("." + d, StringComparison.Ordinal));
    }

    // ----- la verificación del paquete: ECDSA P-256 con la llave pinneada acá.

    /// <summary>La llave pública del avisador (SubjectPublicKeyInfo en base64), pinneada en
    /// código. Sin ella, o con una que no sea la del par con que se firma, el tablero no
    /// muestra nada.</summary>
    private const string LLAVE_AVISOS = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEiz3K5h5le9kPNHVHE55S1NshW1GfZ8ox6vafqcHHL7goTnLwiEuKp70Q+5qu0gkGZONZO/PzEktvknsLlT/Vxg==";

    /// <summary>Verifica la firma de un paquete y lo devuelve (null si no pasa la firma, si
    /// el aviso no es válido o si ya venció). Con <paramref name="llave"/> null se usa
    /// LLAVE_AVISOS; con un valor (pruebas con un par recién hecho) se usa ése.</summary>
    public static Aviso? Verificar(string pkg, string firma, DateTime hoy, string? llave = null)
    {
        try
        {
            // A null key falls back to the pinned one; an empty or blank key passed explicitly is
            // rejected below rather than falling back.
            llave ??= LLAVE_AVISOS;
            if (string.IsNullOrEmpty(pkg) || string.IsNullOrEmpty(firma) || string.IsNullOrWhiteSpace(llave))
                return null;
            // The signature covers the UTF-8 bytes of the package string exactly as received, so
            // any re-serialization before this point would break verification.
            var data = System.Text.Encoding.UTF8.GetBytes(pkg);    // el string tal cual viene
            var sig  = Convert.FromBase64String(firma);
            // P1363 format for P-256 is r and s as two 32-byte fields, 64 bytes total; DER-encoded
            // signatures are refused here.
            if (sig.Length != 64)
                return null;
            using var ec = ECDsa.Create();
            ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(llave), out _);
            // The JSON is parsed only after the signature passes, so unsigned input never reaches
            // the parser.
            if (!ec.VerifyData(data, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                return null;
            // la firma pasó: lo desconocido se ignora, lo que falta (los id, los textos,
            // las fechas) deja el aviso inválido
            using var doc = JsonDocument.Parse(data);
            var raiz = doc.RootElement;
            // GetProperty throws on a missing field and S throws on a non-string value; both land
            // in the catch and make the notice invalid.
            string S(string n)
            {
                if (raiz.GetProperty(n).ValueKind != JsonValueKind.String)
                    throw new FormatException(n);
                return raiz.GetProperty(n).GetString()!;
            }
            // GetInt32 throws on a non-number or a value outside Int32, which also rejects the
            // notice.
            int N(string n) => raiz.GetProperty(n).GetInt32();
            // The "p" marker must be "TBF"; a correctly signed package of another kind is not
            // taken as a notice.
            if (raiz.ValueKind != JsonValueKind.Object || S("p") != "TBF")
                return null;
            var a = new Aviso
            {
                Id     = N("id"),
                Rev    = N("rev"),
                Tipo   = S("tipo"),
                Urgente= N("urgente") == 1,
                Titulo = S("titulo"),
                Texto  = S("texto"),
                Liga   = S("liga"),
                Boton  = S("boton"),
                Abrir  = N("abrir"),
                Desde  = S("desde"),
                Hasta  = S("hasta"),
            };
            // Id must be positive and Rev at least 1, since Mezclar matches stored marks by Id and
            // Rev.
            if (a.Id <= 0 || a.Rev < 1 || a.Tipo is not ("fiscal" or "producto" or "promocion"))
                return null;
            if (a.Tipo != "fiscal")
                a.Urgente = false;    // solamente los fiscales van al frente
            if (a.Liga != "" && !LigaPermitida(a.Liga))
                return null;          // una liga fuera de los dominios de confianza: no se muestra
            // Any open mode outside 0..2, or a notice without a link, is forced to 0 so DebeAbrir
            // never fires for it.
            if (a.Abrir is < 0 or > 2 || a.Liga == "")
                a.Abrir = 0;          // sin liga, el equipo no abre solo
            a.Boton = string.IsNullOrWhiteSpace(a.Boton) ? "Ver más" : a.Boton;
            // las fechas: un día real, y el tope no vencido
            var desde = Dia(a.Desde);
            var hasta = Dia(a.Hasta);
            // Only the end date is checked against today; a notice whose start is still in the
            // future is kept and simply not shown until Vigente accepts it.
            if (desde is null || hasta is null || hasta.Value < hoy.Date)
                return null;
            return a;
        }
        catch
        {
            return null;    // lo que falle nunca mata al tablero
        }
    }

    /// <summary>Un texto yyyy-MM-dd a día; null si no es un día real.</summary>
    private static DateTime? Dia(string? s)
        => DateTime.TryParseExact(s, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                                  System.Globalization.DateTimeStyles.None, out var d) ? d : null;

    /// <summary>¿El aviso está dentro de su ventana a esta fecha?</summary>
    private static bool Vigente(Aviso a, DateTime hoy)
    {
        // An unreadable date makes the notice never current instead of throwing.
        if (Dia(a.Desde) is not { } desde || Dia(a.Hasta) is not { } hasta)
            return false;
        return desde <= hoy.Date && hoy.Date <= hasta;
    }

    // ----- el cache

    /// <summary>Lee el archivo; si no hay o está malo, uno sin avisos.</summary>
    public static EstadoAvisos Leer()
        => Archivos.LeerJson<EstadoAvisos>(Archivo) ?? new EstadoAvisos();

    private static void Guardar(EstadoAvisos e)
    {
        try { Archivos.EscribirJson(Archivo, e); }
        catch { /* el estado se reescribe la próxima vez */ }
    }

    /// <summary>Mezcla lo verificado de una vuelta con lo guardado. Los de la vuelta
    /// conservan sus marcas de lo guardado si coincide la revisión; los que ya no vienen
    /// en la vuelta se guardan como retirados — no se muestran, pero el aviso y sus marcas
    /// siguen ahí. Los vencidos se borran.</summary>
    public static void Mezclar(IEnumerable<Aviso> nuevos, DateTime ahora)
    {
        // Read, merge and write happen under the same lock so another process cannot save in
        // between and have its marks lost.
        using var _ = new Candado();
        var est  = Leer();
        var lista = new List<Aviso>();
        // If an id repeats in one round, the last occurrence wins.
        foreach (var n in nuevos.GroupBy(x => x.Id).Select(g => g.Last()))   // dos con el mismo id: gana el último
        {
            var prev = est.Avisos.FirstOrDefault(x => x.Id == n.Id);
            // A new revision of the same id starts with all marks empty, so it is shown and
            // reported again.
            if (prev is not null && prev.Rev == n.Rev)
            {
                // la misma versión: se conservan las marcas
                n.Mostrado   = prev.Mostrado;
                n.Clic       = prev.Clic;
                n.Descartado = prev.Descartado;
                n.Abierto    = prev.Abierto;
                n.Notificado = prev.Notificado;
                n.Leido      = prev.Leido;
            }
            lista.Add(n);
        }
        // Stored notices missing from this round are kept as withdrawn so their marks survive if
        // the same id comes back.
        foreach (var x in est.Avisos.Where(x => lista.All(n => n.Id != x.Id)))
        {
            x.Retirado = true;   // salió en la vuelta: no se muestra, pero el aviso sigue ahí
            lista.Add(x);
        }
        // Expired notices, withdrawn ones included, are dropped here; one with an unreadable end
        // date is dropped too.
        est.Avisos = lista.Where(a => Dia(a.Hasta) is { } d && d >= ahora.Date).ToList();
        Guardar(est);
    }

    /// <summary>Lo que toca mostrar: la selección de Seleccionar (con <paramref name="promos"/>
    /// false, sin promociones). Los que se muestran por primera vez quedan marcados como
    /// "mostrado" en el cache y su acuse se anota al latido.</summary>
    public static List<Aviso> ParaMostrar(DateTime? ahora = null,
                                          bool promos = true)
    {
        var hoy = ahora ?? DateTime.Now;
        using var _ = new Candado();
        var est  = Leer();
        // Seleccionar may set UltimaPromo on est, so est has to be saved even if nothing is newly
        // shown.
        var listo = Seleccionar(est, hoy, promos);
        var marcar = listo.Where(a => a.Mostrado == "").ToList();
        foreach (var a in marcar)
            a.Mostrado = hoy.ToString("yyyy-MM-ddTHH:mm:ss");
        Guardar(est);    // y la fecha de la promoción si salió una nueva
        // los acuses de lo recién mostrado van al latido
        foreach (var a in marcar)
            Latido.Encolar(a.Id, a.Rev, "mostrado", hoy);
        return listo;
    }

    /// <summary>Anota UN acuse del equipo. Repetido no cambia nada.
    /// Regresa el aviso (null si ya no está), para que quien lo lleva pueda decidir.</summary>
    public static Aviso? Registrar(int id, string evento, DateTime? ahora = null)
    {
        // The timestamp is taken before waiting on the lock, so it records when the event
        // happened.
        var t = (ahora ?? DateTime.Now).ToString("yyyy-MM-ddTHH:mm:ss");
        using var _ = new Candado();
        var est = Leer();
        var a   = est.Avisos.FirstOrDefault(x => x.Id == id);
        if (a is null)
            return null;    // el aviso ya no está (o nunca estuvo): no hay con qué
        switch (evento)
        {
            case "mostrado":
                // Each mark keeps its first time; repeating an event leaves it unchanged and still
                // returns the notice.
                if (a.Mostrado == "") a.Mostrado = t;
                break;
            case "clic":
                if (a.Clic == "") a.Clic = t;
                break;
            case "descartado":
                if (a.Descartado == "") a.Descartado = t;
                break;
            case "abierto":
                if (a.Abierto == "") a.Abierto = t;
                break;
            case "notificado":
                if (a.Notificado == "") a.Notificado = t;
                break;
            case "leido":
                if (a.Leido == "")
                    a.Leido = t;
                break;
            default:
                throw new ArgumentException("Evento desconocido: " + evento);
        }
        Guardar(est);
        // Only these four events go to the heartbeat; "notificado" and "leido" are kept locally
        // only.
        if (evento is "mostrado" or "clic" or "descartado" or "abierto")
            Latido.Encolar(a.Id, a.Rev, evento, ahora ?? DateTime.Now);    // lo lleva el latido
        return a;
    }

    /// <summary>Si el aviso pide abrir su liga: sin abrir todavía, con liga válida, y el modo manda
    /// — 2 siempre, o 1 sólo con <paramref name="alAbrirVentana"/>.</summary>
    public static bool DebeAbrir(Aviso a, bool alAbrirVentana)
        => a.Abierto == "" && LigaPermitida(a.Liga)
           && (a.Abrir == 2 || (a.Abrir == 1 && alAbrirVentana));

    /// <summary>El primer aviso pendiente de abrir (vigente, sin retirar ni descartar, las
    /// promociones sólo con <paramref name="promos"/>), anotando la fecha del acuse; la liga,
    /// o null si no toca.</summary>
    public static string? PorAbrir(DateTime? ahora = null, bool promos = true, bool alAbrirVentana = true)
    {
        var hoy = ahora ?? DateTime.Now;
        using var _ = new Candado();
        var est = Leer();
        var a = est.Avisos.FirstOrDefault(x => !x.Retirado && x.Descartado == ""
            && Vigente(x, hoy) && (x.Tipo != "promocion" || promos) && DebeAbrir(x, alAbrirVentana));
        if (a is null)
            return null;
        // The mark is written and saved before the link is returned, so the same notice is not
        // opened again on the next call.
        a.Abierto = hoy.ToString("yyyy-MM-ddTHH:mm:ss");
        Guardar(est);
        Latido.Encolar(a.Id, a.Rev, "abierto", hoy);
        // AbsoluteUri returns the normalized form of the link that LigaPermitida accepted.
        return new Uri(a.Liga!).AbsoluteUri;
    }

    /// <summary>Los avisos por notificar: fiscal, urgente, vigente, sin retirar ni descartar y
    /// todavía sin "notificado" — que quedan marcados con la fecha del acuse.</summary>
    public static List<Aviso> PorNotificar(DateTime? ahora = null)
    {
        var hoy = ahora ?? DateTime.Now;
        using var _ = new Candado();
        var est = Leer();
        var lista = est.Avisos.Where(a => a.Tipo == "fiscal" && a.Urgente && !a.Retirado
                                          && a.Descartado == "" && a.Notificado == "" && Vigente(a, hoy)).ToList();
        foreach (var a in lista)
            a.Notificado = hoy.ToString("yyyy-MM-ddTHH:mm:ss");
        // The file is written only when something changed.
        if (lista.Count > 0)
            Guardar(est);
        return lista;
    }

    /// <summary>La liga de un aviso por su id, o null (que no esté, que no sea de confianza).</summary>
    public static string? Liga(int id)
    {
        // This is a read with no lock; it can see a state another process is about to replace.
        var est = Leer();
        var a = est.Avisos.FirstOrDefault(x => x.Id == id);
        return a is not null && LigaPermitida(a.Liga) ? new Uri(a.Liga!).AbsoluteUri : null;
    }

    /// <summary>La selección de esta vuelta: los vigentes sin retirar ni descartar; con
    /// <paramref name="promos"/>, también las promociones ya vistas y a lo sumo una nueva.</summary>
    public static List<Aviso> Seleccionar(EstadoAvisos est, DateTime ahora, bool promos)
    {
        // Filtering on Vigente here also keeps out notices that have not started yet.
        var listo = est.Avisos.Where(a => !a.Retirado && a.Descartado == "" && Vigente(a, ahora)).ToList();

        static int Orden(Aviso a) => a.Tipo == "fiscal" ? 0 : a.Tipo == "producto" ? 1 : 2;

        // a lo sumo una promoción nueva por semana; los fiscales y los de producto caben todos.
        // Con promos false, las promociones se quedan de fuera y no se gasta la de la semana.
        var c = listo.Where(a => a.Tipo != "promocion").ToList();
        if (promos)
        {
            // Promotions already shown stay in the list every round; only first showings are
            // rate-limited.
            c.AddRange(listo.Where(a => a.Tipo == "promocion" && a.Mostrado != ""));
            // la más nueva no vista, cada DiasEntrePromos días (o si el reloj volvió atrás).
            if (Archivos.Fecha(est.UltimaPromo) is not { } ultima
                || ahora - ultima >= TimeSpan.FromDays(DiasEntrePromos) || ultima > ahora)
            {
                // The highest id counts as the newest.
                var nueva = listo.Where(a => a.Tipo == "promocion" && a.Mostrado == "")
                                 .OrderByDescending(a => a.Id).FirstOrDefault();
                if (nueva is not null)
                {
                    c.Add(nueva);
                    // UltimaPromo is changed only when a promotion is actually added, so a week
                    // without one does not use up the slot.
                    est.UltimaPromo = ahora.ToString("yyyy-MM-ddTHH:mm:ss");
                }
            }
        }
        // el orden del tablero: fiscales primero, las urgentes al frente de cada tipo
        return c.OrderBy(a => Orden(a)).ThenByDescending(a => a.Urgente).ThenByDescending(a => a.Id).ToList();
    }
    // el candado: varios procesos tocan avisos.json.
    private static readonly object _lock = new();

    internal sealed class Candado : IDisposable
    {
        private readonly Mutex? _m;
        private readonly bool _tiene;
        public Candado()
        {
            // The Monitor keeps threads of this process in order, and the named mutex keeps other
            // processes in order.
            Monitor.Enter(_lock);
            try
            {
                // "Local\\" limits the mutex to the current session.
                _m = new Mutex(false, "Local\\Talnoza.TableroFiscal.avisos");
                try
                {
                    // After a 10-second timeout the code continues without holding the mutex, and
                    // Dispose then does not release it.
                    _tiene = _m.WaitOne(TimeSpan.FromSeconds(10));
                }
                catch (AbandonedMutexException)
                {
                    // An abandoned mutex is owned by the caller after this exception, so it counts
                    // as held.
                    _tiene = true;
                }
            }
            catch { _m = null; }
        }
        public void Dispose()
        {
            try { if (_tiene) _m?.ReleaseMutex(); } catch { }
            _m?.Dispose();
            // The Monitor is released last, after the mutex, so the order is the reverse of taking
            // them.
            Monitor.Exit(_lock);
        }
    }
}
