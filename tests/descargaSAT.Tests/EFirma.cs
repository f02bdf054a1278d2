/*
 * Generates a 2048-bit RSA key pair and a self-signed X.509 certificate for it with BouncyCastle.
 * It then writes the certificate as DER and the private key as password-encrypted PKCS#8. The
 * caller sets the validity bounds, so tests can make expired or current certificates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace descargaSAT.Tests
{
    /// <summary>Makes a test e.firma: a self-signed certificate carrying "RFC / REPRFC" in x500UniqueIdentifier and its PKCS#8 key encrypted with the password.</summary>
    static class EFirma
    {
        public static void Crear(string cer, string key, string rfc, string pwd, DateTime desde, DateTime hasta)
        {
            RsaKeyPairGenerator gen = new RsaKeyPairGenerator();
            gen.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair par = gen.GenerateKeyPair();
            // OIDs and values pair up by position; the unique identifier gets the RFC followed by
            // " / XAXX010101000".
            IList<DerObjectIdentifier> oids = new List<DerObjectIdentifier> { X509Name.CN, X509Name.O, X509Name.EmailAddress, X509Name.UniqueIdentifier };
            IList<string> valores = new List<string> { "CONTRIBUYENTE DE PRUEBA", "CONTRIBUYENTE DE PRUEBA", "prueba@example.com", rfc + " / XAXX010101000" };
            X509Name sujeto = new X509Name(oids, valores);
            X509V3CertificateGenerator cg = new X509V3CertificateGenerator();
            // The serial comes from current UTC ticks, so certificates made at different moments
            // get different serials.
            cg.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            cg.SetIssuerDN(new X509Name("CN=AC DE PRUEBA"));
            cg.SetSubjectDN(sujeto);
            cg.SetNotBefore(desde);
            cg.SetNotAfter(hasta);
            cg.SetPublicKey(par.Public);
            X509Certificate c = cg.Generate(new Asn1SignatureFactory("SHA256WITHRSA", par.Private));
            File.WriteAllBytes(cer, c.GetEncoded());
            // The key is encrypted with the SHA-1 and triple-DES PBE scheme; Content is the
            // encoded bytes without PEM armor.
            Pkcs8Generator p8 = new Pkcs8Generator(par.Private, Pkcs8Generator.PbeSha1_3DES) { Password = pwd.ToCharArray() };
            File.WriteAllBytes(key, p8.Generate().Content);
        }
    }
}
