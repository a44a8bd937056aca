/*
 * Checks that signatures made by CadesSignature, in the CAdES or PKCS#7 standard and enveloping or
 * detached, are read back by CadesVerify with the expected certificate, hash algorithm, time and
 * content. Each test starts from Signer, which uses the shared certificate from Fixtures and
 * SHA-256, and may change settings before signing. Some tests then parse the output with
 * BouncyCastle's CMS classes to inspect the signed and unsigned attributes directly. The
 * time-stamping test uses the local server that Fixtures starts on first use.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Security;
using SignLib;
using SignLib.Cades;
using Xunit;

namespace Security.Tests
{
    public class CadesTests
    {
        /// <summary>
        /// The "version 1." text is what SignatureOverChangedContentIsNotValid searches for inside
        /// the enveloping signature.
        /// </summary>
        static readonly byte[] Document = Encoding.ASCII.GetBytes("The document to be signed, version 1.");

        /// <summary>
        /// With detached true the content is left out of the signature, so the verifier cannot
        /// return it.
        /// </summary>
        static CadesSignature Signer(SignatureStandard standard, bool detached)
        {
            CadesSignature cs = new CadesSignature();
            cs.DigitalSignatureCertificate = Fixtures.Certificate();
            cs.SignatureStandard = standard;
            cs.IsDetachedSignature = detached;
            cs.HashAlgorithm = HashAlgorithm.SHA256;
            return cs;
        }

        [Theory]
        [InlineData(SignatureStandard.Cades)]
        [InlineData(SignatureStandard.Pkcs7)]
        public void EnvelopingSignatureVerifiesAndGivesTheDocumentBack(SignatureStandard standard)
        {
            // Signing bytes with detached false embeds the document, so the same bytes must come
            // back from UnsignedDocument.
            CadesVerify verify = new CadesVerify(Signer(standard, false).ApplyDigitalSignature(Document));

            CadesSignatureInfo info = Assert.Single(verify.Signatures);
            Assert.True(info.SignatureIsValid);
            Assert.False(info.SignatureIsTimestamped);
            Assert.Equal(Fixtures.Certificate().Thumbprint, info.SignatureCertificate.Thumbprint);
            // This OID is SHA-256, matching the HashAlgorithm set in Signer.
            Assert.Equal("2.16.840.1.101.3.4.2.1", info.HashAlgorithm.Value);
            // SignatureTime is converted to local time before comparing with DateTime.Now; five
            // minutes allows for a slow run.
            Assert.True(Math.Abs((DateTime.Now - info.SignatureTime.ToLocalTime()).TotalMinutes) < 5);
            Assert.Equal(Document, verify.UnsignedDocument);
        }

        [Theory]
        [InlineData(SignatureStandard.Cades)]
        [InlineData(SignatureStandard.Pkcs7)]
        public void DetachedSignatureOfAFileKeepsTheDocumentOutAndReadsFromPem(SignatureStandard standard)
        {
            string input = Path.GetTempFileName();
            string signed = Path.GetTempFileName();
            File.WriteAllBytes(input, Document);
            byte[] signature = Signer(standard, true).ApplyDigitalSignature(input);
            // The DER signature is wrapped in PEM armour with Base64 broken into lines, so
            // CadesVerify must recognise PEM text in a file, not only raw bytes.
            File.WriteAllText(signed, "-----BEGIN PKCS7-----\n" + Convert.ToBase64String(signature, Base64FormattingOptions.InsertLineBreaks) + "\n-----END PKCS7-----\n");

            CadesVerify verify = new CadesVerify(signed);

            // A detached signature carries no content, so UnsignedDocument is null.
            Assert.Null(verify.UnsignedDocument);
            Assert.Equal(Fixtures.Certificate().Thumbprint, Assert.Single(verify.Signatures).SignatureCertificate.Thumbprint);
        }

        [Theory]
        [InlineData(HashAlgorithm.SHA1, "1.2.840.113549.1.9.16.2.12", "SHA-1")]
        [InlineData(HashAlgorithm.SHA256, "1.2.840.113549.1.9.16.2.47", "SHA-256")]
        public void CadesSignatureCarriesTheSigningCertificatesHash(HashAlgorithm hash, string attribute, string certHash)
        {
            CadesSignature cs = Signer(SignatureStandard.Cades, false);
            cs.HashAlgorithm = hash;

            byte[] signature = cs.ApplyDigitalSignature(Document);
            Assert.True(Assert.Single(new CadesVerify(signature).Signatures).SignatureIsValid);

            // BouncyCastle parses the CMS structure independently of SignLib; Single also asserts
            // there is exactly one signer.
            SignerInformation signer = new CmsSignedData(signature).GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
            Asn1Encodable value = signer.SignedAttributes[new DerObjectIdentifier(attribute)].AttrValues[0];

            byte[] expected = DigestUtilities.CalculateDigest(certHash, Fixtures.Certificate().RawData);
            // SHA-1 signatures hold the older SigningCertificate structure and others
            // SigningCertificateV2, so each is decoded by its own type before taking the first
            // certificate's hash.
            Assert.Equal(expected, hash == HashAlgorithm.SHA1 ? SigningCertificate.GetInstance(value).GetCerts()[0].GetCertHash() : SigningCertificateV2.GetInstance(value).GetCerts()[0].GetCertHash());
        }

        [Fact]
        public void TimeStampedSignatureCarriesTheServersTime()
        {
            CadesSignature cs = Signer(SignatureStandard.Cades, false);
            cs.TimeStamping.ServerUrl = new Uri(Fixtures.TsaUrl);
            cs.TimeStamping.HashAlgorithm = HashAlgorithm.SHA256;
            cs.TimeStamping.UseNonce = true;

            byte[] signature = cs.ApplyDigitalSignature(Document);
            CadesSignatureInfo info = Assert.Single(new CadesVerify(signature).Signatures);

            Assert.True(info.SignatureIsValid);
            Assert.True(info.SignatureIsTimestamped);
            // TimestampInfo.Time is compared with UtcNow directly, unlike SignatureTime above,
            // which is converted to local time first.
            Assert.True(Math.Abs((DateTime.UtcNow - info.TimestampInfo.Time).TotalMinutes) < 5);
            // the token is the signature's time-stamp only
            SignerInformation signer = new CmsSignedData(signature).GetSignerInfos().GetSigners().Cast<SignerInformation>().Single();
            // The only unsigned attribute must be signatureTimeStampToken.
            Assert.Equal("1.2.840.113549.1.9.16.2.14", Assert.Single(signer.UnsignedAttributes.ToAttributes().GetAttributes()).AttrType.Id);
        }

        [Fact]
        public void SigningWithoutCertificateFails()
        {
            // Without DigitalSignatureCertificate, ApplyDigitalSignature throws
            // NullReferenceException carrying the library's own message.
            NullReferenceException ex = Assert.Throws<NullReferenceException>(() => new CadesSignature().ApplyDigitalSignature(Document));
            Assert.Equal(CustomExceptions.DigitalCertificateIsNotSet, ex.Message);
        }

        [Fact]
        public void SignatureOverChangedContentIsNotValid()
        {
            byte[] signature = Signer(SignatureStandard.Cades, false).ApplyDigitalSignature(Document);
            // ISO-8859-1 maps each byte to one character, so the character index from IndexOf is
            // also the byte offset; at + 8 skips the 8 characters of "version " and lands on the
            // '1', which becomes '2' in the embedded content.
            string text = Encoding.GetEncoding("ISO-8859-1").GetString(signature);
            int at = text.IndexOf("version 1.");
            signature[at + 8] = (byte)'2';

            // The changed signature still parses to one signer, but its content no longer matches
            // the signed digest.
            Assert.False(Assert.Single(new CadesVerify(signature).Signatures).SignatureIsValid);
        }
    }
}
