using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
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
        public static readonly byte[] Pfx = MakePfx("Test Signer");
        public static readonly string TsaUrl = StartTsa();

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
            return new X509Certificate2(Pfx, PfxPassword, X509KeyStorageFlags.Exportable);
        }

        public static byte[] MakePfx(string commonName)
        {
            X509CertificateGenerator gen = new X509CertificateGenerator();
            gen.AddToSubject(SubjectType.CN, commonName);
            gen.Extensions.AddKeyUsage(CertificateKeyUsage.DigitalSignature);
            return gen.GenerateCertificate(PfxPassword, false);
        }

        static string StartTsa()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            new TimestampServer.TimestampServer().Start(port);
            return "http://127.0.0.1:" + port + "/";
        }
    }
}
