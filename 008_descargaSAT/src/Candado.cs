using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;

namespace descargaSAT
{
    /// <summary>
    /// Candado de uso EXCLUSIVO de una carpeta
    ///
    /// ESTRATEGIA: un archivo-candado dentro de la carpeta de ese RFC. Cualquier
    /// proceso que quiera trabajar esa carpeta debe tomar y respetar este candado;
    /// el otro no arranca hasta que se libere.
    /// </summary>
    public sealed class Candado : IDisposable
    {
        /// <summary>
        /// Nombre del archivo del candado.
        /// </summary>
        public const string Archivo = ".lock";

        /// <summary>
        /// Tiempo tras el cual un candado se considera huérfano (el proceso que lo
        /// tomó murió sin liberarlo) y se le puede arrebatar. Un proceso vivo renueva
        /// su candado y no llega a caducar.
        /// </summary>
        public static readonly TimeSpan Caducidad = TimeSpan.FromHours(3);

        readonly string _dir;
        bool _liberado;

        /// <summary>Contador de candados tomados por este mismo proceso a esta misma carpeta.</summary>
        static readonly Dictionary<string, int> _propios = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        Candado(string dir) { _dir = dir; }

        /// <summary>Toma el candado de una carpeta; lanza si otro proceso ya lo trae tomado.</summary>
        public static Candado Tomar(string dirRfc, string origen)
        {
            var c = Intentar(dirRfc, origen);
            if (c == null) throw new CandadoOcupadoException(dirRfc, Describir(dirRfc));
            return c;
        }

        /// <summary>Intenta tomar el candado sin lanzar. null si está ocupado por OTRO proceso vigente.</summary>
        public static Candado Intentar(string dirRfc, string origen)
        {
            // The full path is the key, so relative and absolute spellings of one folder share one
            // counter (case ignored).
            var dir = Path.GetFullPath(dirRfc);
            lock (_propios)
            {
                // A repeat take by this process only bumps the counter; every instance returned
                // must be disposed for the file to be removed.
                if (_propios.ContainsKey(dir)) { _propios[dir]++; return new Candado(dir); }
                var f = Path.Combine(dir, Archivo);
                // Two passes at most: one normal try and one more after deleting an expired lock;
                // if another process wins that second race, null is returned.
                for (int intento = 0; intento < 2; intento++)
                {
                    try
                    {
                        // CreateNew fails when the file exists, which makes creating it the atomic
                        // test-and-take across processes.
                        using (var fs = new FileStream(f, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                        using (var sw = new StreamWriter(fs)) sw.Write(Contenido(origen));
                        _propios[dir] = 1;
                        return new Candado(dir);
                    }
                    catch (IOException) // el archivo ya existía
                    {
                        // The file vanished between the failed create and this check, so the loop
                        // tries to create it again.
                        if (!File.Exists(f)) continue; // condición de carrera rara: reintenta
                        if (!Caducado(f)) return null; // vigente y no es nuestro
                        // Candado abandonado (el que lo tomó murió): se arrebata y una sola pasada más.
                        try
                        {
                            // Held without read/write sharing while the expiry is checked again, so
                            // only one process can delete the file, and never a freshly created one.
                            using (new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.Delete))
                            {
                                if (!Caducado(f)) return null;
                                File.Delete(f);
                            }
                        }
                        catch { return null; }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// true => NO tocar la carpeta: vive un candado vigente de otro proceso.
        /// Los candados de este mismo proceso no cuentan como ocupado.
        /// </summary>
        public static bool OcupadoPorOtro(string dirRfc)
        {
            var dir = Path.GetFullPath(dirRfc);
            // Only the in-memory counter is checked, not the file, so a lock whose file was
            // deleted from outside still reads as ours.
            lock (_propios) { if (_propios.ContainsKey(dir)) return false; }
            var f = Path.Combine(dir, Archivo);
            return File.Exists(f) && !Caducado(f);
        }

        /// <summary>
        /// Renueva la fecha del candado. Llámalo periódicamente mientras tengas
        /// abierta la carpeta; si no, otro proceso puede considerarlo huérfano y
        /// arrebatártelo.
        /// </summary>
        public void Renovar()
        {
            // Expiry is measured from the file's last-write time, so touching it resets the
            // three-hour clock; failures are ignored.
            try { File.SetLastWriteTimeUtc(Path.Combine(_dir, Archivo), DateTime.UtcNow); } catch { }
        }

        public void Dispose()
        {
            // A second Dispose on the same instance must not decrement the shared counter twice.
            if (_liberado) return;
            _liberado = true;
            lock (_propios)
            {
                if (!_propios.ContainsKey(_dir)) return;
                _propios[_dir]--;
                if (_propios[_dir] > 0) return; // hay otro candado nuestro del mismo RFC todavía
                _propios.Remove(_dir);
                try { File.Delete(Path.Combine(_dir, Archivo)); } catch { }
            }
        }

        static bool Caducado(string f)
        {
            // If the date cannot be read the lock counts as current, so it is never taken on a
            // failed read.
            try { return DateTime.UtcNow - File.GetLastWriteTimeUtc(f) > Caducidad; }
            catch { return false; }
        }

        static string Contenido(string origen)
        {
            // Only "pid" is numeric; the text fields pass through Esc so quotes and backslashes
            // keep the JSON valid.
            return "{\"pid\":" + Process.GetCurrentProcess().Id + ",\"equipo\":\"" + Esc(Environment.MachineName)
                 + "\",\"usuario\":\"" + Esc(Environment.UserName) + "\",\"origen\":\"" + Esc(origen)
                 + "\",\"inicio\":\"" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "\"}";
        }

        /// <summary>El contenido del candado actual (para mensajes).</summary>
        static string Describir(string dirRfc)
        {
            try { return File.ReadAllText(Path.Combine(dirRfc, Archivo)); } catch { return ""; }
        }

        static string Esc(string s) { return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\""); }
    }
}
