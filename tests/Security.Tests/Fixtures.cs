using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using SignLib.Certificates;

namespace Security.Tests
{
    // One signing certificate and one time-stamping server for all tests.
    public static class Fixtures
    {
        public const string PfxPassword = "secret";
        public static readonly byte[] Pfx = MakePfx();
        public static readonly string TsaUrl = StartTsa();

        public static X509Certificate2 Certificate()
        {
            return new X509Certificate2(Pfx, PfxPassword, X509KeyStorageFlags.Exportable);
        }

        static byte[] MakePfx()
        {
            X509CertificateGenerator gen = new X509CertificateGenerator();
            gen.AddToSubject(SubjectType.CN, "Test Signer");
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
