using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace Talnoza.TableroFiscal;

/// <summary>Licencia de CFDI Explorer en el mismo equipo: el archivo <c>_device.id</c>, las MACs y el
/// archivo de licencia (AES-CBC con clave derivada por PBKDF2).</summary>
public static class LicenciaCfdiExplorer {
    public static string ApplicationId => "42702b9a70be4511ad03b2ec2ee1bd34";
    private const string NsLicencia = "http://dev.talnoza.net/xsd/license.xsd";

    /// <summary>Dice si hay una licencia de cfdiexplorer válida, ligada a este equipo y con sus datos.</summary>
    public static InfoCfdiExplorer Revisar(string? machineDir = null, IEnumerable<string>? macs = null,
        DateTime? ahora = null) {
        machineDir ??= Rutas.Machine;
        string lic = Path.Combine(machineDir, ApplicationId + ".lic");
        try {
            if (!File.Exists(lic)) {
                return new InfoCfdiExplorer(false, "No hay licencia de CFDI Explorer en este equipo.");
            }
            string? device = DeviceId(machineDir, macs ?? Macs());
            if (device == null) {
                return new InfoCfdiExplorer(false, "El identificador de dispositivo de CFDI Explorer no existe o no corresponde a este equipo.");
            }
            var datos = Descifrar(File.ReadAllText(lic, Encoding.UTF8));
            if (datos == null) {
                return new InfoCfdiExplorer(false, "La licencia de CFDI Explorer no se pudo leer.");
            }
            if (datos.Device != device) {
                return new InfoCfdiExplorer(false, "La licencia de CFDI Explorer es de otro equipo.");
            }
            if (datos.ProductId != ApplicationId) {
                return new InfoCfdiExplorer(false, "La licencia no corresponde a CFDI Explorer.");
            }
            if (DateTime.TryParse(datos.Expiration, System.Globalization.CultureInfo.CurrentCulture,
                    System.Globalization.DateTimeStyles.None, out var cad) && cad < (ahora ?? DateTime.Now)) {
                return new InfoCfdiExplorer(false, "La licencia de CFDI Explorer venció.", datos.Expiration, datos.CustomerName, datos.ProductName);
            }
            return new InfoCfdiExplorer(true, "Licencia vigente de CFDI Explorer.", datos.Expiration, datos.CustomerName, datos.ProductName);
        } catch (Exception) {
            return new InfoCfdiExplorer(false, "No se pudo revisar la licencia de CFDI Explorer.");
        }
    }

    /// <summary>El UUID de CFDI Explorer si el archivo <c>_device.id</c> está sellado para este
    /// equipo (si alguna de las MACs coincide con la huella); si no, nulo.</summary>
    internal static string? DeviceId(string machineDir, IEnumerable<string> macs) {
        string archivo = Path.Combine(machineDir, "_device.id");
        if (!File.Exists(archivo)) {
            return null;
        }
        string id = File.ReadAllText(archivo, Encoding.UTF8);
        if (string.IsNullOrWhiteSpace(id)) {
            return null;
        }
        string[] partes = id.Split('#');               // UUID#hash1#hash2#...
        string uuid = partes[0];
        foreach (string mac in macs) {
            string hash = De16a32(Md5(De32a16(uuid) + "<SECRETO_DISPOSITIVO>" + mac).ToUpperInvariant());
            if (partes.Contains(hash)) {
                return uuid;
            }
        }
        return null;
    }

    /// <summary>Las MACs de las tarjetas de red; si no se pueden leer y no hay ninguna, una MAC fija.</summary>
    public static IList<string> Macs() {
        var macs = new List<string>();
        try {
            foreach (var ni in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()) {
                string mac = ni.GetPhysicalAddress().ToString().Trim();
                if (!string.IsNullOrWhiteSpace(mac) && mac.IndexOf("00000", StringComparison.Ordinal) < 0) {
                    macs.Add(mac);
                }
            }
        } catch {
            if (macs.Count < 1) {
                macs.Add("010510040709");
            }
        }
        return macs;
    }

    /// <summary>Descifra la licencia y lee los datos de su elemento <c>license</c>. Nulo si no se
    /// puede leer.</summary>
    internal static DatosLic? Descifrar(string base64) {
        try {
            var doc = XDocument.Parse(Decrypt(base64.Trim(), ""));
            var el = doc.Root;
            string A(string n) => el?.Attribute(n)?.Value ?? "";
            if (el == null || el.Name != XName.Get("license", NsLicencia)) {
                return null;
            }
            return new DatosLic(A("id"), A("device"), A("expiration"), A("productId"), A("productName"), A("customerName"));
        } catch {
            return null;
        }
    }

    /// <summary>AES-CBC con clave e IV derivados por PBKDF2-SHA1 (1,000 iteraciones, 48 bytes), sal fija y
    /// padding PKCS#7; el texto descifrado es UTF-16.</summary>
    internal static string Decrypt(string cipherText, string clave) {
        byte[] data = Convert.FromBase64String(cipherText);
        byte[] key = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(clave), Sal, 1000, HashAlgorithmName.SHA1, 48);
        using var aes = Aes.Create();                  // AES-256-CBC, PKCS7
        aes.Key = key[..32];
        aes.IV = key[32..48];
        byte[] texto = aes.DecryptCbc(data, aes.IV, PaddingMode.PKCS7);
        return Encoding.Unicode.GetString(texto);
    }

    internal static string Md5(string data) {
        byte[] bytes = MD5.HashData(Encoding.ASCII.GetBytes(data));
        StringBuilder sb = new(32);
        foreach (byte b in bytes) {
            sb.Append(b.ToString("x2"));
        }
        return sb.ToString();
    }

    internal sealed record DatosLic(string Id, string Device, string Expiration, string ProductId, string ProductName, string CustomerName);

    // ---- Base32 que usa el archivo _device.id ----
    private static readonly char[] Digitos = "ybndrfg8ejkmcpqxot1uwisza345h769".ToCharArray();
    private static readonly byte[] Sal = Encoding.UTF8.GetBytes("<SAL_LICENCIA>");

    private static int ValorDigito(char c) {
        for (int i = 0; i < Digitos.Length; i++) {
            if (c == Digitos[i]) {
                return i;
            }
        }
        throw new FormatException("No es un dígito válido");
    }

    private static ulong Pow(int b, int exp) {
        if (exp <= 0) {
            return 1;
        }
        ulong r = (ulong)b;
        for (int i = 2; i <= exp; i++) {
            r *= (ulong)b;
        }
        return r;
    }

    /// <summary>Convierte una cadena de 26 caracteres Base32 en una hexadecimal de 32 (16 bytes hex).</summary>
    internal static string De32a16(string v) {
        if (v.Length != 26) {
            throw new FormatException("No es un valor codificado");
        }
        string n1 = v[..13];
        string n2 = v.Substring(13, 13);
        ulong a = 0;
        ulong b = 0;
        for (int i = 0; i < 13; i++) {
            a += Pow(Digitos.Length, 12 - i) * (ulong)ValorDigito(n1[i]);
        }
        for (int i = 0; i < 13; i++) {
            b += Pow(Digitos.Length, 12 - i) * (ulong)ValorDigito(n2[i]);
        }
        return b.ToString("X16") + a.ToString("X16");
    }

    /// <summary>Convierte una cadena hexadecimal en otra Base32 de 26 posiciones.</summary>
    internal static string De16a32(string hex) {
        if (hex.Length != 32) {
            throw new FormatException("Sólo se admiten números de hasta 128 bits");
        }
        string res = "";
        ulong b = (ulong)Digitos.Length;
        for (int i = 0; i < hex.Length; i += 16) {
            ulong cociente = Convert.ToUInt64(hex.Substring(i, 16), 16);
            ulong residuo;
            do {
                residuo = cociente % b;
                res = Digitos[residuo] + res;
                cociente /= b;
            } while (cociente >= b);
            res = Digitos[cociente] + res;
            if (res.Length < 13) {
                res = new string('0', 13 - res.Length) + res;
            }
        }
        return res;
    }
}
