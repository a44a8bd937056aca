/*
 * Class CadesVerify
 * Verifies CADES-type signatures on a file/data and returns an instance of CadesSignatureInfo with the validitu result
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using Org.BouncyCastle.Math;
using Org.BouncyCastle.Crypto;

using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using Org.BouncyCastle.Cms;

using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;

using SignLib.Timestamping;

namespace SignLib.Cades
{
    /// <summary>
    /// Cades signatures verfication
    /// </summary>
    public class CadesVerify
    {
        /// <summary>
        /// Must match the signature timestamp OID that CadesSignature writes.
        /// </summary>
        private const string _ID_TIME_STAMP_TOKEN_ = "1.2.840.113549.1.9.16.2.14";

        private CmsSignedData cmsSignedData;

        private List<CadesSignatureInfo> signatureInfos;

        /// <summary>
        /// Gets the name of the signed document, if stored in the PKCS7 signature
        /// </summary>
        /// <value>
        /// A string containing the document name as stored in the digital signature
        /// </value>
        public string DocumentName { get; private set; }

        /// <summary>
        /// Gets the unsigned document, if stored in the PKCS7 signature
        /// </summary>
        /// <value>
        /// A byte array containing the document itself
        /// </value>
        public byte[] UnsignedDocument { get; private set; }

        /// <summary>
        /// Returns the list of digital signatures if the file is signed, or an empty list if the file is unsigned
        /// </summary>
        /// <value>
        /// An instance of List<CadesSignatureInfo>
        /// </value>
        public List<CadesSignatureInfo> Signatures
        {
            get { return signatureInfos; }
        }


        /// <summary>
        /// Constructor for instantioaniting CadesVerify with a signed file
        /// </summary>
        /// <param name="signedFile">
        /// The PKCS7 file signature
        /// </param>
        public CadesVerify(string signedFile)
        {
            if (!File.Exists(signedFile))
                throw new FileNotFoundException();

            // get the document name from the signed file name
            if (Path.GetFileNameWithoutExtension(signedFile).Contains(".")) DocumentName = Path.GetFileNameWithoutExtension(signedFile);

            try
            {
                // base64 format
                string msgString = File.ReadAllText(signedFile).Replace("-----BEGIN PKCS7-----", "").Replace("-----END PKCS7-----", "");
                // Text with or without PKCS7 armor is tried as base64 first. Any exception,
                // including one from processing the decoded bytes, makes the file be processed
                // again as raw binary.
                processSignedFile(Convert.FromBase64String(msgString));
            }
            catch
            {
                processSignedFile(File.ReadAllBytes(signedFile));
            }
        }

        /// <summary>
        /// Constructor for instantiating CadesVerify with a signed byte array
        /// </summary>
        /// <param name="signedArray">
        /// A byte array containing the PKCS7 signature
        /// </param>
        public CadesVerify(byte[] signedArray)
        {
            try
            {
                // base64 format
                string msgString = Encoding.Default.GetString(signedArray).Replace("-----BEGIN PKCS7-----", "").Replace("-----END PKCS7-----", "");
                // Encoding.Default is used here as well, so text signatures must be in the system
                // code page.
                processSignedFile(Convert.FromBase64String(msgString));
            }
            catch
            {
                processSignedFile(signedArray);
            }
        }


        /// <summary>
        /// Processes a PKCS7 signature verification
        /// </summary>
        /// <param name="signedArray">
        /// A byte array containing the PKCS7 signature
        /// </param>
        private void processSignedFile(byte[] signedArray)
        {
            try
            {
                // On a parse failure cmsSignedData stays null. The GetSignerInfos call below then
                // throws, which in the constructors triggers the raw-byte attempt.
                cmsSignedData = new CmsSignedData(signedArray);
            }
            catch // detached signature
            {
            }
            try
            {
                // A detached signature has no content, so UnsignedDocument stays null.
                UnsignedDocument = (byte[])cmsSignedData.SignedContent.GetContent();
            }
            catch
            {
                // do nothing, the document remains undisclosed
            }

            signatureInfos = new List<CadesSignatureInfo>();

            SignerInformationStore signers = cmsSignedData.GetSignerInfos();
            foreach (SignerInformation signer in signers.GetSigners())
            {
                CadesSignatureInfo signatureInfo = new CadesSignatureInfo();

                #region Retrieve information about document, signer, signature timestamping

                // check if the document name is stored in the signature
                try
                {
                    // This is the OID Pkcs9DocumentName uses. A missing attribute throws and is
                    // ignored. DocumentName is shared, so the last signer carrying a name wins.
                    Org.BouncyCastle.Asn1.Cms.Attribute atr = signer.SignedAttributes[new DerObjectIdentifier("1.3.6.1.4.1.311.88.2.1")];
                    Pkcs9DocumentName pkcs9Dn = new Pkcs9DocumentName(atr.AttrValues[0].GetEncoded());
                    if (!string.IsNullOrEmpty(pkcs9Dn.DocumentName)) DocumentName = pkcs9Dn.DocumentName;
                }
                catch
                {
                }
                // check if document description is stored in the signature
                try
                {
                    Org.BouncyCastle.Asn1.Cms.Attribute atr = signer.SignedAttributes[new DerObjectIdentifier("1.3.6.1.4.1.311.88.2.2")];
                    Pkcs9DocumentDescription pkcs9dd = new Pkcs9DocumentDescription(atr.AttrValues[0].GetEncoded());
                    // The document description is reported as the signature reason.
                    if (!string.IsNullOrEmpty(pkcs9dd.DocumentDescription)) signatureInfo.SignatureReason = pkcs9dd.DocumentDescription;
                }
                catch
                {
                }

                // get the signing time
                try
                {
                    Org.BouncyCastle.Asn1.Cms.Attribute atr = signer.SignedAttributes[Org.BouncyCastle.Asn1.Cms.CmsAttributes.SigningTime];
                    Pkcs9SigningTime time = new Pkcs9SigningTime(atr.AttrValues[0].GetEncoded());
                    signatureInfo.SignatureTime = time.SigningTime;
                }
                catch
                {
                    // DateTime.MinValue marks a signature without a signing-time attribute.
                    signatureInfo.SignatureTime = DateTime.MinValue;
                }
                
                // get signature timestamp token
                try
                {
                    Org.BouncyCastle.Asn1.Cms.Attribute atr = signer.UnsignedAttributes[new DerObjectIdentifier(_ID_TIME_STAMP_TOKEN_)];
                    TimestampInfo timestamp = new TimestampInfo(atr.AttrValues[0].GetEncoded());
                    signatureInfo.TimestampInfo = timestamp;
                    signatureInfo.SignatureIsTimestamped = true;
                }
                catch
                {
                    signatureInfo.SignatureIsTimestamped = false;
                }
                #endregion

                #region Verify signer
                // get signer
                try
                {
                    IX509Store x509Certs = cmsSignedData.GetCertificates("Collection");
                    System.Collections.ICollection signerCerts = x509Certs.GetMatches(signer.SignerID);
                    System.Collections.IEnumerator signerEnum = signerCerts.GetEnumerator();
                    // Only the first matching certificate is used. If none matches, Current
                    // throws, and the exception below stops processing for all signers.
                    signerEnum.MoveNext();
                    Org.BouncyCastle.X509.X509Certificate cert = (Org.BouncyCastle.X509.X509Certificate)signerEnum.Current;

                    // current limitation - only one signer certificate
                    // save signature certificate
                    signatureInfo.SignatureCertificate = new X509Certificate2(cert.GetEncoded());

                    // verify signature
                    try { signatureInfo.SignatureIsValid = signer.Verify(cert.GetPublicKey()); }
                    catch { signatureInfo.SignatureIsValid = false; }

                }
                catch (Exception ex)
                {
                    throw new Exception("Signature certificate verification cannot be done: " + ex.Message);
                }
                #endregion

                #region Hash algorithm
                    // HashAlgorithm stays null if the digest OID cannot be wrapped.
                    try { signatureInfo.HashAlgorithm = new Oid(signer.DigestAlgOid); }
                    catch { }
                #endregion


                signatureInfos.Add(signatureInfo);

            }

        }
    }

    /// <summary>
    /// Stores information about Cades signatures
    /// </summary>
    public class CadesSignatureInfo
    {
        public CadesSignatureInfo()
        { }

        /// <summary>
        /// Check if signature is valid or not
        /// </summary>
        public bool SignatureIsValid { get; internal set; }

        /// <summary>
        /// Extracts the digital signing certificate
        /// </summary>
        public X509Certificate2 SignatureCertificate { get; internal set; }

        /// <summary>
        /// Get signing time
        /// </summary>
        public DateTime SignatureTime { get; internal set; }

        /// <summary>
        /// Retrieve the signature reason, if exists
        /// </summary>
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        public string SignatureReason { get; internal set; }

        /// <summary>
        /// Check if signature is timestamped
        /// </summary>
        public bool SignatureIsTimestamped { get; internal set; }

        /// <summary>
        /// Retrieves the hash algorithm id
        /// </summary>
        public Oid HashAlgorithm { get; internal set; }

        /// <summary>
        /// Gets an instance of TimestampInfo that provides the timestamp information 
        /// </summary>
        public TimestampInfo TimestampInfo { get; internal set; }
    }
}
