// Lo que .NET 8 da y .NET Framework 4.8 no: aquí se completa, con el mismo nombre y la misma
// forma de llamarlo, para que el resto del tablero quede igual. Las firmas ECDSA se verifican
// con BouncyCastle (que trae MailKit), porque Mono no implementa ECDsa.
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;

namespace Talnoza.TableroFiscal
{
    /// <summary>Lo que el SDK de .NET genera para una aplicación de Windows Forms.</summary>
    internal static class ApplicationConfiguration
    {
        /// <summary>
        /// Enables visual styles and sets GDI+ text rendering off by default. Windows Forms only
        /// accepts the second call before the first window is created, so this must run at startup.
        /// </summary>
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }

    /// <summary>Las opciones de Split de .NET 8, con TrimEntries (lo atienden los Split de abajo).</summary>
    [Flags]
    internal enum StringSplitOptions
    {
        /// <summary>
        /// This shadows System.StringSplitOptions inside this namespace, so Split calls written
        /// there with these flags go to the Split extensions below. The values are bit flags and
        /// combine, for example RemoveEmptyEntries | TrimEntries = 3.
        /// </summary>
        None = 0,
        RemoveEmptyEntries = 1,
        TrimEntries = 2,
    }

    /// <summary>
    /// ECDSA para verificar firmas (P-256 de licencias, avisos y actualizaciones), sobre
    /// BouncyCastle: la llave pública llega en SubjectPublicKeyInfo.
    /// </summary>
    internal sealed class ECDsa : IDisposable
    {
        /// <summary>
        /// Stays null until ImportSubjectPublicKeyInfo succeeds; VerifyData throws while it is
        /// null.
        /// </summary>
        private ECPublicKeyParameters? _llave;

        public static ECDsa Create() => new();

        public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead)
        {
            try
            {
                // Parses the DER-encoded SubjectPublicKeyInfo from a copy of the span, because
                // BouncyCastle takes arrays.
                var spki = Org.BouncyCastle.Asn1.X509.SubjectPublicKeyInfo.GetInstance(Asn1Object.FromByteArray(source.ToArray()));
                // Keys of any other algorithm, such as RSA, parse fine but are rejected here.
                _llave = PublicKeyFactory.CreateKey(spki) as ECPublicKeyParameters
                    ?? throw new CryptographicException("La llave no es de curva elíptica.");
                // bytesRead comes from re-encoding the parsed structure, not from counting the
                // input.
                bytesRead = spki.GetEncoded().Length;
            }
            catch (Exception ex) when (ex is not CryptographicException)
            {
                throw new CryptographicException("Llave pública inválida: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Hashes the data with the named algorithm, reads r and s in the requested format, and
        /// checks them against the imported key. A malformed signature yields false, not an
        /// exception.
        /// </summary>
        public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm, DSASignatureFormat signatureFormat)
        {
            if (_llave == null) throw new CryptographicException("Falta la llave pública.");
            // Resolves the hash by its name, for example "SHA256"; an unknown name throws.
            using var h = HashAlgorithm.Create(hashAlgorithm.Name!) ?? throw new CryptographicException("Hash desconocido: " + hashAlgorithm.Name);
            byte[] resumen = h.ComputeHash(data);
            BigInteger r, s;
            if (signatureFormat == DSASignatureFormat.IeeeP1363FixedFieldConcatenation)
            {
                // n is the byte length of the curve order. For P-256 that is (256 + 7) / 8 = 32,
                // so the signature must be 64 bytes: r in bytes 0–31 and s in bytes 32–63, both
                // read as unsigned.
                int n = (_llave.Parameters.N.BitLength + 7) / 8;
                if (signature.Length != 2 * n) return false;
                r = new BigInteger(1, signature, 0, n);
                s = new BigInteger(1, signature, n, n);
            }
            else
            {
                try
                {
                    // DER form: a SEQUENCE of two INTEGERs. Any parse failure or missing element
                    // returns false.
                    var seq = Asn1Sequence.GetInstance(signature);
                    r = DerInteger.GetInstance(seq[0]).Value;
                    s = DerInteger.GetInstance(seq[1]).Value;
                }
                catch { return false; }
            }
            var v = new ECDsaSigner();
            // false puts the signer in verification mode with the public key.
            v.Init(false, _llave);
            return v.VerifySignature(resumen, r, s);
        }

        /// <summary>
        /// Holds no unmanaged resources; Dispose exists so callers can use `using`.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>Miembros de .NET 8 sobre los tipos de .NET Framework.</summary>
    internal static class Polyfills
    {
        /// <summary>
        /// C# extension blocks add static members to framework types, so calls like
        /// Environment.ProcessId compile unchanged.
        /// </summary>
        extension(Environment)
        {
            public static int ProcessId => Process.GetCurrentProcess().Id;

            /// <summary>
            /// El programa: TableroFiscal.exe, el ensamblado de este código. Con Mono el proceso es
            /// el binario de mono; volver a lanzar el programa es lanzar el .exe.
            /// </summary>
            public static string? ProcessPath =>
                typeof(Polyfills).Assembly.Location is { Length: > 0 } l ? l : Process.GetCurrentProcess().MainModule?.FileName;
        }

        extension(OperatingSystem)
        {
            // True only for the Win32NT platform, so Mono on Unix reports false.
            public static bool IsWindows() => Environment.OSVersion.Platform == PlatformID.Win32NT;
        }

        extension(Math)
        {
            // Throws when min > max; otherwise Clamp(15, 0, 10) gives 10 and Clamp(-3, 0, 10)
            // gives 0.
            public static int Clamp(int value, int min, int max) =>
                min > max ? throw new ArgumentException(min + " > " + max) : value < min ? min : value > max ? max : value;
        }

        extension(Convert)
        {
            // Two uppercase hex digits per byte with no separator: {0x0A, 0xFF} gives "0AFF".
            public static string ToHexString(byte[] inArray)
            {
                var sb = new StringBuilder(inArray.Length * 2);
                foreach (byte b in inArray) sb.Append(b.ToString("X2"));
                return sb.ToString();
            }
        }

        extension(SHA1)
        {
            public static byte[] HashData(byte[] source) { using var h = SHA1.Create(); return h.ComputeHash(source); }
        }

        extension(Rfc2898DeriveBytes)
        {
            public static byte[] Pbkdf2(byte[] password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength)
            {
                // The three-argument constructor uses SHA1, so only other hashes need the
                // constructor that takes the algorithm name.
                using var d = hashAlgorithm == HashAlgorithmName.SHA1
                    ? new Rfc2898DeriveBytes(password, salt, iterations)
                    : new Rfc2898DeriveBytes(password, salt, iterations, hashAlgorithm);
                return d.GetBytes(outputLength);
            }
        }

        extension(SymmetricAlgorithm alg)
        {
            public byte[] DecryptCbc(byte[] ciphertext, byte[] iv, PaddingMode paddingMode = PaddingMode.PKCS7)
            {
                // Saves Mode and Padding and restores them in finally, even when decryption
                // throws, for example on bad padding. The key must already be set on alg, since
                // only the IV is passed in.
                var (modo, relleno) = (alg.Mode, alg.Padding);
                try
                {
                    alg.Mode = CipherMode.CBC;
                    alg.Padding = paddingMode;
                    using var d = alg.CreateDecryptor(alg.Key, iv);
                    return d.TransformFinalBlock(ciphertext, 0, ciphertext.Length);
                }
                finally { alg.Mode = modo; alg.Padding = relleno; }
            }
        }

        extension(Path)
        {
            /// <summary>La ruta de <paramref name="path"/> vista desde la carpeta <paramref name="relativeTo"/>.</summary>
            public static string GetRelativePath(string relativeTo, string path)
            {
                // Both paths are made absolute and split into folder segments. The common prefix
                // is counted, then one ".." is written per leftover segment of relativeTo,
                // followed by the rest of path. Example: from C:\a\b to C:\a\c\d.xml, two segments
                // are shared, giving "..\c\d.xml"; identical folders give ".".
                var sep = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
                var desde = Path.GetFullPath(relativeTo).TrimEnd(sep).Split(sep);
                var hasta = Path.GetFullPath(path).TrimEnd(sep).Split(sep);
                // Segments compare case-insensitively on Windows and exactly elsewhere.
                var cmp = OperatingSystem.IsWindows() ? System.StringComparison.OrdinalIgnoreCase : System.StringComparison.Ordinal;
                int comun = 0;
                while (comun < desde.Length && comun < hasta.Length && string.Equals(desde[comun], hasta[comun], cmp)) comun++;
                // otra unidad: no hay ruta relativa
                if (comun == 0) return Path.GetFullPath(path);
                var partes = Enumerable.Repeat("..", desde.Length - comun).Concat(hasta.Skip(comun)).ToList();
                return partes.Count == 0 ? "." : string.Join(Path.DirectorySeparatorChar.ToString(), partes);
            }
        }

        extension(File)
        {
            /// <summary>Mueve el archivo; con <paramref name="overwrite"/>, reemplaza al destino de un paso.</summary>
            public static void Move(string sourceFileName, string destFileName, bool overwrite)
            {
                // With overwrite and an existing destination, File.Replace swaps the file in one
                // call without a backup.
                if (overwrite && File.Exists(destFileName))
                {
                    try { File.Replace(sourceFileName, destFileName, null); return; }
                    catch (FileNotFoundException) when (File.Exists(sourceFileName)) { }   // el destino se fue entretanto
                }
                // Reached when the destination is absent, when overwrite is false, or when Replace
                // found the destination gone while the source still exists.
                File.Move(sourceFileName, destFileName);
            }

            // Reads the whole file asynchronously into memory; the token is honoured between copy
            // chunks.
            public static async Task<byte[]> ReadAllBytesAsync(string path, CancellationToken cancellationToken = default)
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
                var ms = new MemoryStream();
                await fs.CopyToAsync(ms, 81920, cancellationToken);
                return ms.ToArray();
            }
        }

        extension(Directory)
        {
            // Walks folders breadth-first with a queue; the root is level 0. Subfolders are listed
            // only while nivel < MaxRecursionDepth, so a depth of 1 reads the root and its direct
            // subfolders. Files are yielded lazily, so errors surface during enumeration.
            public static IEnumerable<string> EnumerateFiles(string path, string searchPattern, EnumerationOptions enumerationOptions)
            {
                bool sinMayusculas = enumerationOptions.MatchCasing == MatchCasing.CaseInsensitive
                    || enumerationOptions.MatchCasing == MatchCasing.PlatformDefault && OperatingSystem.IsWindows();
                // The pattern becomes an anchored regex: * becomes .* and ? becomes a single
                // character, so "*.xml" becomes ^.*\.xml$ and is matched against the file name
                // only.
                var patron = new Regex("^" + Regex.Escape(searchPattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
                    sinMayusculas ? RegexOptions.IgnoreCase : RegexOptions.None);
                var pendientes = new Queue<(string dir, int nivel)>();
                pendientes.Enqueue((path, 0));
                bool primera = true;
                while (pendientes.Count > 0)
                {
                    var (dir, nivel) = pendientes.Dequeue();
                    string[] archivos, carpetas;
                    try
                    {
                        archivos = Directory.GetFiles(dir);
                        carpetas = enumerationOptions.RecurseSubdirectories && nivel < enumerationOptions.MaxRecursionDepth
                            ? Directory.GetDirectories(dir) : new string[0];
                    }
                    catch (Exception ex) when (!primera && enumerationOptions.IgnoreInaccessible
                                               && ex is UnauthorizedAccessException or IOException) { continue; }
                    primera = false;
                    foreach (var a in archivos)
                        if (patron.IsMatch(Path.GetFileName(a))) yield return a;
                    foreach (var c in carpetas) pendientes.Enqueue((c, nivel + 1));
                }
            }
        }

        /// <summary>
        /// Ties one ListaArgumentos to each ProcessStartInfo without keeping it alive, so every
        /// read of ArgumentList returns the same list and additions accumulate.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ProcessStartInfo, ListaArgumentos> _argumentos = new();

        extension(ProcessStartInfo psi)
        {
            /// <summary>Los argumentos uno por uno; cada uno se escribe en Arguments con sus comillas.</summary>
            public ListaArgumentos ArgumentList => _argumentos.GetValue(psi, p => new ListaArgumentos(p));
        }

        /// <summary>
        /// The getter always reports false and the setter ignores its value.
        /// </summary>
        extension(FolderBrowserDialog dlg)
        {
            /// <summary>El diálogo de .NET Framework no tiene título propio: la descripción va en su cuerpo.</summary>
            public bool UseDescriptionForTitle { get => false; set { } }
        }

        extension(string)
        {
            public static string Join(char separator, IEnumerable<string?> values) => string.Join(separator.ToString(), values);
        }

        /// <summary>
        /// An empty string gives false for both character tests.
        /// </summary>
        public static bool EndsWith(this string s, char value) => s.Length > 0 && s[s.Length - 1] == value;

        public static bool StartsWith(this string s, char value) => s.Length > 0 && s[0] == value;

        /// <summary>
        /// Maps the comparison to the matching StringComparer; any value not listed falls to
        /// InvariantCultureIgnoreCase.
        /// </summary>
        public static int GetHashCode(this string s, System.StringComparison comparisonType) =>
            comparisonType switch
            {
                System.StringComparison.Ordinal => StringComparer.Ordinal.GetHashCode(s),
                System.StringComparison.OrdinalIgnoreCase => StringComparer.OrdinalIgnoreCase.GetHashCode(s),
                System.StringComparison.CurrentCulture => StringComparer.CurrentCulture.GetHashCode(s),
                System.StringComparison.CurrentCultureIgnoreCase => StringComparer.CurrentCultureIgnoreCase.GetHashCode(s),
                System.StringComparison.InvariantCulture => StringComparer.InvariantCulture.GetHashCode(s),
                _ => StringComparer.InvariantCultureIgnoreCase.GetHashCode(s),
            };

        public static string[] Split(this string s, char separator, StringSplitOptions options) => s.Split(new[] { separator }, options);

        /// <summary>
        /// Splits with no options first, then trims, then drops empties. Trimming first means "a,
        /// ,b" with both flags gives ["a", "b"].
        /// </summary>
        public static string[] Split(this string s, char[] separator, StringSplitOptions options)
        {
            IEnumerable<string> partes = s.Split(separator, System.StringSplitOptions.None);
            if ((options & StringSplitOptions.TrimEntries) != 0) partes = partes.Select(p => p.Trim());
            if ((options & StringSplitOptions.RemoveEmptyEntries) != 0) partes = partes.Where(p => p.Length > 0);
            return partes.ToArray();
        }

        /// <summary>
        /// Copies the span to an array for the array-based GetString.
        /// </summary>
        public static string GetString(this Encoding encoding, ReadOnlySpan<byte> bytes) => encoding.GetString(bytes.ToArray());

        /// <summary>
        /// Returns default(TValue) when the key is missing: null for reference types.
        /// </summary>
        public static TValue? GetValueOrDefault<TKey, TValue>(this IReadOnlyDictionary<TKey, TValue> dictionary, TKey key) =>
            dictionary.TryGetValue(key, out var v) ? v : default;

        /// <summary>
        /// Materializes the whole source. A count larger than the list returns everything; zero or
        /// a negative count returns nothing.
        /// </summary>
        public static IEnumerable<T> TakeLast<T>(this IEnumerable<T> source, int count)
        {
            var l = source.ToList();
            return l.Skip(Math.Max(0, l.Count - count));
        }

        /// <summary>El Reverse de LINQ para arreglos (el de Span invierte en su lugar y no devuelve nada).</summary>
        public static IEnumerable<T> Reverse<T>(this T[] source) => Enumerable.Reverse(source);

        /// <summary>
        /// Lets a KeyValuePair be deconstructed, as in foreach (var (k, v) in dictionary).
        /// </summary>
        public static void Deconstruct<TKey, TValue>(this KeyValuePair<TKey, TValue> kv, out TKey key, out TValue value)
        {
            key = kv.Key;
            value = kv.Value;
        }

        public static async Task<string> ReadAsStringAsync(this HttpContent content, CancellationToken cancellationToken)
        {
            // The token is checked only before reading; the read itself cannot be cancelled.
            cancellationToken.ThrowIfCancellationRequested();
            return await content.ReadAsStringAsync();
        }

        public static async Task<string> GetStringAsync(this HttpClient http, string requestUri, CancellationToken cancellationToken)
        {
            // Only the request is cancellable. A non-success status throws HttpRequestException
            // before the body is read.
            using var r = await http.GetAsync(requestUri, cancellationToken);
            r.EnsureSuccessStatusCode();
            return await r.Content.ReadAsStringAsync();
        }

        public static async Task<byte[]> GetByteArrayAsync(this HttpClient http, string requestUri, CancellationToken cancellationToken)
        {
            // Same as GetStringAsync, but returns the body as bytes.
            using var r = await http.GetAsync(requestUri, cancellationToken);
            r.EnsureSuccessStatusCode();
            return await r.Content.ReadAsByteArrayAsync();
        }
    }

    internal static class PolyfillsSha256
    {
        extension(SHA256)
        {
            // One-shot SHA-256 over the whole array.
            public static byte[] HashData(byte[] source) { using var h = SHA256.Create(); return h.ComputeHash(source); }
        }
    }

    internal static class PolyfillsMd5
    {
        extension(MD5)
        {
            // One-shot MD5 over the whole array.
            public static byte[] HashData(byte[] source) { using var h = MD5.Create(); return h.ComputeHash(source); }
        }
    }

    /// <summary>ProcessStartInfo.ArgumentList: cada argumento se agrega a Arguments, entre comillas si hace falta.</summary>
    internal sealed class ListaArgumentos : System.Collections.ObjectModel.Collection<string>
    {
        private readonly ProcessStartInfo _psi;

        internal ListaArgumentos(ProcessStartInfo psi) => _psi = psi;

        /// <summary>
        /// Add and Insert both arrive here. Arguments is rebuilt from the whole list each time,
        /// replacing whatever text it held.
        /// </summary>
        protected override void InsertItem(int index, string item)
        {
            base.InsertItem(index, item);
            _psi.Arguments = string.Join(" ", this.Select(Citar));
        }

        /// <summary>Las reglas de comillas de la línea de comandos de Windows (que Mono también lee).</summary>
        private static string Citar(string a)
        {
            // A non-empty argument without space, tab, newline or quote passes unchanged. Anything
            // else, including "", is wrapped in quotes.
            if (a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '\n', '"' }) < 0) return a;
            var sb = new StringBuilder("\"");
            int barras = 0;
            foreach (char c in a)
            {
                if (c == '\\') { barras++; continue; }
                // Backslashes are counted and written only once the next character is known.
                // Before a quote they are doubled plus one escape, so a"b becomes "a\"b".
                sb.Append('\\', c == '"' ? barras * 2 + 1 : barras);
                barras = 0;
                sb.Append(c);
            }
            // Trailing backslashes are doubled because the closing quote follows them: C:\my dir\
            // becomes "C:\my dir\\".
            sb.Append('\\', barras * 2).Append('"');
            return sb.ToString();
        }
    }
}

namespace System.IO
{
    internal enum MatchCasing
    {
        PlatformDefault,
        CaseSensitive,
        CaseInsensitive,
    }

    /// <summary>Cómo recorrer las carpetas en Directory.EnumerateFiles.</summary>
    internal class EnumerationOptions
    {
        public bool RecurseSubdirectories { get; set; }
        /// <summary>
        /// Defaults to no depth limit and to skipping unreadable subfolders.
        /// </summary>
        public int MaxRecursionDepth { get; set; } = int.MaxValue;
        public bool IgnoreInaccessible { get; set; } = true;
        /// <summary>
        /// PlatformDefault, the zero value, ignores case only on Windows in EnumerateFiles.
        /// </summary>
        public MatchCasing MatchCasing { get; set; }
    }
}

namespace System.Security.Cryptography
{
    internal enum DSASignatureFormat
    {
        /// <summary>
        /// r and s as fixed-width big-endian halves; the other member is the DER SEQUENCE form.
        /// </summary>
        IeeeP1363FixedFieldConcatenation,
        Rfc3279DerSequence,
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>Lo que el compilador llama para cortar un arreglo con un rango (arreglo[a..b]).</summary>
    internal static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            // Resolves the range against the length, for example 1..^1 on five items gives offset
            // 1 and length 3. A range outside the array throws ArgumentOutOfRangeException.
            var (inicio, largo) = range.GetOffsetAndLength(array.Length);
            var r = new T[largo];
            // The result is a new array, so changes to the slice do not touch the source.
            Array.Copy(array, inicio, r, 0, largo);
            return r;
        }
    }
}
