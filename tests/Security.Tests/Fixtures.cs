/*
 * Supplies the data shared by every test class: one PFX made at type initialization, copies of it
 * as a file or as X509Certificate2, paths in fresh temporary folders, a second PFX signed by a
 * separate CA key, and a local time-stamping server. Pfx and TsaUrl are static initializers, so
 * the first use of any Fixtures member both generates the certificate and starts the server. Every
 * PFX here is protected by PfxPassword.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using SignLib.Certificates;
using Xunit;

// PDFSign writes its temporary font file once, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    // One signing certificate and one time-stamping server for all tests.
    public static class Fixtures
    {
        public const string PfxPassword = "secret";
        /// <summary>
        /// Generated once per test run; every test that signs with the default certificate uses
        /// this same key.
        /// </summary>
        public static readonly byte[] Pfx = MakePfx("Test Signer");
        public static readonly string TsaUrl = StartTsa();

        /// <summary>
        /// Each call makes a new random folder, so repeated names never collide; tests also call it
        /// with a dummy name only to get an empty folder. Nothing here deletes the folders.
        /// </summary>
        public static string Temp(string name)
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, name);
        }

        public static string PfxFile()
        {
            string path = Temp("signer.pfx");
            File.WriteAllBytes(path, Pfx);
            return path;
        }

        public static X509Certificate2 Certificate()
        {
            // A new X509Certificate2 is built from the bytes on each call; Exportable lets its
            // private key be exported.
            return new X509Certificate2(Pfx, PfxPassword, X509KeyStorageFlags.Exportable);
        }

        public static byte[] MakePfx(string commonName)
        {
            X509CertificateGenerator gen = new X509CertificateGenerator();
            gen.AddToSubject(SubjectType.CN, commonName);
            gen.Extensions.AddKeyUsage(CertificateKeyUsage.DigitalSignature);
            // Returns the PFX as bytes protected by PfxPassword.
            return gen.GenerateCertificate(PfxPassword, false);
        }

        // A PFX whose certificate "Test CA" issued, so its issuer and subject differ
        public static string IssuedPfxFile(string commonName)
        {
            SecureRandom random = new SecureRandom();
            RsaKeyPairGenerator keys = new RsaKeyPairGenerator();
            keys.Init(new KeyGenerationParameters(random, 2048));
            // The CA key pair only signs the certificate; no certificate for "Test CA" itself is
            // built or stored.
            AsymmetricCipherKeyPair ca = keys.GenerateKeyPair(), signer = keys.GenerateKeyPair();
            X509V3CertificateGenerator gen = new X509V3CertificateGenerator();
            // The serial number is fixed at 2 for every certificate made here.
            gen.SetSerialNumber(BigInteger.Two);
            gen.SetIssuerDN(new X509Name("CN=Test CA"));
            gen.SetSubjectDN(new X509Name("CN=" + commonName));
            // Validity starts a day back so clock differences do not leave the certificate not yet
            // valid.
            gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            gen.SetNotAfter(DateTime.UtcNow.AddYears(1));
            gen.SetPublicKey(signer.Public);
            Org.BouncyCastle.X509.X509Certificate cert = gen.Generate(new Asn1SignatureFactory("SHA256WithRSA", ca.Private, random));
            Pkcs12Store store = new Pkcs12StoreBuilder().SetUseDerEncoding(true)
                .SetCertAlgorithm(PkcsObjectIdentifiers.PbeWithShaAnd3KeyTripleDesCbc).Build();
            // The key entry carries only the signer's certificate, under the alias "signer".
            store.SetKeyEntry("signer", new AsymmetricKeyEntry(signer.Private), new[] { new X509CertificateEntry(cert) });
            string path = Temp("issued.pfx");
            using (FileStream file = File.Create(path))
                store.Save(file, PfxPassword.ToCharArray(), random);
            return path;
        }

        static string StartTsa()
        {
            // Binding port 0 lets the system pick a free loopback port; the probe is stopped so
            // the server can bind that port itself.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            new TimestampServer.TimestampServer().Start(port);
            // The URL keeps the trailing slash after the port.
            return "http://127.0.0.1:" + port + "/";
        }
    }
}
