using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;

namespace SignLib.Cades
{
    /// <summary>
    /// Signs with the private key of a .NET certificate through Bouncy Castle's CmsSignedDataGenerator
    /// </summary>
    internal static class CmsGeneratorExtensions
    {
        /// <summary>
        /// Converts the .NET certificate's private key into a Bouncy Castle key pair and registers
        /// it as the signer together with the given certificate.
        /// </summary>
        public static void AddSigner(this CmsSignedDataGenerator generator, X509Certificate2 signerCert,
            Org.BouncyCastle.X509.X509Certificate cert, string digestOid, AttributeTable signedAttributes, AttributeTable unsignedAttributes)
        {
            generator.AddSigner(DotNetUtilities.GetKeyPair(signerCert.PrivateKey).Private, cert, digestOid, signedAttributes, unsignedAttributes);
        }

        public static CmsSignedData Generate(this CmsSignedDataGenerator generator, X509Certificate2 signerCert, bool addDefaultAttributes,
            string contentType, CmsProcessable content, bool encapsulate, List<byte[]> crls, List<byte[]> ocspResponses)
        {
            return generator.Generate(contentType, content, encapsulate);
        }
    }
}
