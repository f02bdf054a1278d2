using System;
using System.Collections.Generic;
using System.IO;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace talnoza.cfdi.v33
{
    /// <summary>
    /// Datos de una e.firma del SAT: el certificado (.cer, DER) y su llave privada (.key, PKCS#8
    /// cifrado con la contraseña). El RFC viene en el x500UniqueIdentifier del sujeto como
    /// "RFC / RFC del representante legal".
    /// </summary>
    public class infoCer
    {
        X509Certificate _cer;
        AsymmetricKeyParameter _llave;
        readonly Dictionary<string, string> _campos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string Password { get; set; }

        public void Load(string cer, string key)
        {
            Load(File.ReadAllBytes(cer), File.ReadAllBytes(key));
        }

        public void Load(byte[] cer, byte[] key)
        {
            _cer = new X509CertificateParser().ReadCertificate(cer);
            if (_cer == null) throw new Exception("El archivo .cer no contiene un certificado");
            // Una contraseña equivocada hace fallar el descifrado de la llave.
            try { _llave = PrivateKeyFactory.DecryptKey((Password ?? "").ToCharArray(), key); }
            catch (Exception) { throw new Exception("La contraseña no corresponde a la llave privada de la e.Firma"); }
            _campos.Clear();
            IList<DerObjectIdentifier> oids = _cer.SubjectDN.GetOidList();
            IList<string> valores = _cer.SubjectDN.GetValueList();
            for (int i = 0; i < oids.Count; i++)
            {
                string nombre;
                if (!X509Name.DefaultSymbols.TryGetValue(oids[i], out nombre)) nombre = oids[i].Id;
                _campos[nombre] = valores[i];
            }
        }

        /// <summary>Campos del sujeto por su nombre corto (CN, O, E, UniqueIdentifier, SERIALNUMBER…).</summary>
        public Dictionary<string, string> TodosLosCampos { get { return _campos; } }

        string Campo(string nombre)
        {
            string v;
            return _campos.TryGetValue(nombre, out v) ? v : "";
        }

        string[] Identificador { get { return Campo("UniqueIdentifier").Split('/'); } }

        public string RFC { get { return Identificador[0].Trim(); } }

        public string RfcRepLegal { get { return Identificador.Length > 1 ? Identificador[1].Trim() : ""; } }

        public string EmitidoPara { get { return Campo("CN") != "" ? Campo("CN") : Campo("O"); } }

        public bool EstoyVigente { get { return _cer.IsValid(DateTime.UtcNow); } }

        /// <summary>El certificado y su llave en un PKCS#12 protegido con la misma contraseña.</summary>
        public byte[] getPFX()
        {
            Pkcs12Store almacen = new Pkcs12StoreBuilder().Build();
            almacen.SetKeyEntry(RFC, new AsymmetricKeyEntry(_llave), new X509CertificateEntry[] { new X509CertificateEntry(_cer) });
            using (MemoryStream ms = new MemoryStream())
            {
                almacen.Save(ms, (Password ?? "").ToCharArray(), new SecureRandom());
                return ms.ToArray();
            }
        }
    }
}
