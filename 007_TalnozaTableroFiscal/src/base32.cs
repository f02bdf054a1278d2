/*
 * Converts between bytes and unpadded Base32 text with the A–Z, 2–7 alphabet, taking 5-bit groups
 * from the most significant bit first.
 */
using System.Text;

namespace Talnoza.TableroFiscal;

/// <summary>Base32 RFC 4648 sin relleno.</summary>
public static class Base32
{
    private const string Alfabeto = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string Codificar(ReadOnlySpan<byte> datos)
    {
        var sb = new StringBuilder((datos.Length * 8 + 4) / 5);
        int buffer = 0, bits = 0;
        foreach (var b in datos)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                sb.Append(Alfabeto[(buffer >> bits) & 31]);
            }
            buffer &= (1 << bits) - 1;
        }
        // Leftover bits are padded with zeros on the right. For example, the single byte 0xFF
        // gives 31, then binary 11100 (28), which is the text "74".
        if (bits > 0) sb.Append(Alfabeto[(buffer << (5 - bits)) & 31]);
        return sb.ToString();
    }

    public static byte[] Decodificar(string s)
    {
        var salida = new List<byte>(s.Length * 5 / 8);
        int buffer = 0, bits = 0;
        foreach (var c in s)
        {
            var v = Alfabeto.IndexOf(c);
            if (v < 0) throw new FormatException("carácter inválido en base32");
            buffer = (buffer << 5) | v;
            bits += 5;
            // Only whole bytes are emitted; decoding "74" yields 0xFF and drops the 2 leftover
            // bits.
            if (bits >= 8)
            {
                bits -= 8;
                salida.Add((byte)((buffer >> bits) & 0xFF));
                buffer &= (1 << bits) - 1;
            }
        }
        return salida.ToArray();
    }
}
