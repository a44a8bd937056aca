using System;
using System.Collections;
using System.IO;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace SignLib.Certificates
{
    public enum KeySize
    {
        KeySize1024Bit = 1024,
        KeySize2048Bit = 2048,
        KeySize4096Bit = 4096
    }

    public enum SignatureAlgorithm
    {
        SHA1WithRSA,
        SHA256WithRSA,
        SHA384WithRSA,
        SHA512WithRSA
    }

    /// <summary>
    /// Parts of the certificate's subject: common name, organization, organizational unit, title, e-mail, country
    /// </summary>
    public enum SubjectType
    {
        CN,
        O,
        OU,
        T,
        E,
        C
    }

    [Flags]
    public enum CertificateKeyUsage
    {
        /// <summary>
        /// Values equal Bouncy Castle's KeyUsage bits, so OR-ing them yields the KeyUsage bitmask
        /// directly.
        /// </summary>
        DigitalSignature = KeyUsage.DigitalSignature,
        DataEncipherment = KeyUsage.DataEncipherment,
        KeyAgreement = KeyUsage.KeyAgreement
    }

    /// <summary>
    /// The extensions of the generated certificate
    /// </summary>
    public class CertificateExtensions
    {
        internal int KeyUsages { get; private set; }

        public void AddKeyUsage(CertificateKeyUsage usage)
        {
            KeyUsages |= (int)usage;
        }
    }

    /// <summary>
    /// Generates self-signed certificates with a new RSA key pair
    /// </summary>
    public class X509CertificateGenerator
    {
        private static readonly DerObjectIdentifier[] subjectOids = { X509Name.CN, X509Name.O, X509Name.OU, X509Name.T, X509Name.E, X509Name.C };

        private IList subjectOrder = new ArrayList();
        private IList subjectValues = new ArrayList();

        public string FriendlyName { get; set; }
        public DateTime ValidFrom { get; set; }
        public DateTime ValidTo { get; set; }
        public KeySize KeySize { get; set; }
        public SignatureAlgorithm SignatureAlgorithm { get; set; }
        public CertificateExtensions Extensions { get; private set; }

        public X509CertificateGenerator()
        {
            FriendlyName = "";
            ValidFrom = DateTime.Now;
            ValidTo = DateTime.Now.AddYears(1);
            KeySize = KeySize.KeySize2048Bit;
            SignatureAlgorithm = SignatureAlgorithm.SHA256WithRSA;
            Extensions = new CertificateExtensions();
        }

        /// <summary>
        /// Parts appear in the subject in the order added, and duplicates are kept.
        /// </summary>
        public void AddToSubject(SubjectType type, string value)
        {
            subjectOrder.Add(subjectOids[(int)type]);
            subjectValues.Add(value);
        }

        /// <summary>
        /// Generates the key pair and the self-signed certificate
        /// </summary>
        /// <returns>
        /// A PFX (PKCS#12) holding the certificate and its private key, protected by the password
        /// </returns>
        public byte[] GenerateCertificate(string password, bool isCertificateAuthority)
        {
            SecureRandom random = new SecureRandom();
            RsaKeyPairGenerator keyGenerator = new RsaKeyPairGenerator();
            // KeySize values are the RSA modulus length in bits.
            keyGenerator.Init(new KeyGenerationParameters(random, (int)KeySize));
            AsymmetricCipherKeyPair keys = keyGenerator.GenerateKeyPair();

            X509Name subject = new X509Name(subjectOrder, subjectValues);
            X509V3CertificateGenerator gen = new X509V3CertificateGenerator();
            // A 120-bit probable prime gives a positive, random serial.
            gen.SetSerialNumber(BigInteger.ProbablePrime(120, random));
            // Issuer equals subject, which makes the certificate self-signed with its own key.
            gen.SetIssuerDN(subject);
            gen.SetSubjectDN(subject);
            gen.SetNotBefore(ValidFrom.ToUniversalTime());
            gen.SetNotAfter(ValidTo.ToUniversalTime());
            gen.SetPublicKey(keys.Public);
            gen.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(isCertificateAuthority));
            // KeyUsage is added only when at least one usage was set. An empty extension is never
            // written.
            if (Extensions.KeyUsages != 0)
                gen.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(Extensions.KeyUsages));
            // The enum name, e.g. "SHA256WithRSA", is passed as the Bouncy Castle signature
            // algorithm name, so members must keep names it recognises.
            X509Certificate cert = gen.Generate(new Asn1SignatureFactory(SignatureAlgorithm.ToString(), keys.Private, random));

            Pkcs12Store store = new Pkcs12StoreBuilder().SetUseDerEncoding(true)
                .SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc).Build();
            string alias = string.IsNullOrEmpty(FriendlyName) ? "certificate" : FriendlyName;
            store.SetKeyEntry(alias, new AsymmetricKeyEntry(keys.Private), new X509CertificateEntry[] { new X509CertificateEntry(cert) });
            using (MemoryStream ms = new MemoryStream())
            {
                // A null password is stored as an empty one.
                store.Save(ms, (password ?? "").ToCharArray(), random);
                return ms.ToArray();
            }
        }
    }
}
