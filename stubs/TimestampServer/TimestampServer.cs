/*
 * Stand-in for an outside RFC 3161 time-stamping server, for trying and testing time-stamped signatures.
 * HTTP on 127.0.0.1 at the given port; answers application/timestamp-query POSTs with a token signed
 * by a TSA certificate that it generates at start.
 * Usage: mono TimestampServer.exe PORT
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Threading;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;

namespace TimestampServer
{
    public class TimestampServer
    {
        private const string DefaultPolicy = "1.3.6.1.4.1.99999.1";

        private HttpListener listener = new HttpListener();
        private AsymmetricCipherKeyPair keys;
        private X509Certificate certificate;
        private int serial;

        public static void Main(string[] args)
        {
            new TimestampServer().Start(int.Parse(args[0]));
            Console.WriteLine("Time-stamping server on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(int port)
        {
            SecureRandom random = new SecureRandom();
            RsaKeyPairGenerator keyGenerator = new RsaKeyPairGenerator();
            keyGenerator.Init(new KeyGenerationParameters(random, 2048));
            keys = keyGenerator.GenerateKeyPair();

            X509V3CertificateGenerator gen = new X509V3CertificateGenerator();
            X509Name name = new X509Name("CN=Test TSA");
            gen.SetSerialNumber(BigInteger.One);
            gen.SetIssuerDN(name);
            gen.SetSubjectDN(name);
            gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            gen.SetNotAfter(DateTime.UtcNow.AddYears(1));
            gen.SetPublicKey(keys.Public);
            gen.AddExtension(X509Extensions.ExtendedKeyUsage, true, new ExtendedKeyUsage(KeyPurposeID.IdKPTimeStamping));
            certificate = gen.Generate(new Asn1SignatureFactory("SHA256WithRSA", keys.Private, random));

            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            listener.BeginGetContext(Answer, null);
        }

        private void Answer(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(Answer, null);
            }
            catch (Exception)
            {
                return;
            }
            try
            {
                MemoryStream body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                TimeStampRequest request = new TimeStampRequest(body.ToArray());
                string policy = request.ReqPolicy ?? DefaultPolicy;
                TimeStampTokenGenerator tokenGenerator = new TimeStampTokenGenerator(keys.Private, certificate, TspAlgorithms.Sha256, policy);
                tokenGenerator.SetCertificates(X509StoreFactory.Create("Certificate/Collection",
                    new X509CollectionStoreParameters(new ArrayList { certificate })));
                TimeStampResponseGenerator responseGenerator = new TimeStampResponseGenerator(tokenGenerator, TspAlgorithms.Allowed);
                byte[] response = responseGenerator.Generate(request, BigInteger.ValueOf(Interlocked.Increment(ref serial)), DateTime.UtcNow).GetEncoded();
                context.Response.ContentType = "application/timestamp-reply";
                context.Response.OutputStream.Write(response, 0, response.Length);
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 400;
                Console.Error.WriteLine(ex.Message);
            }
            context.Response.Close();
        }
    }
}
