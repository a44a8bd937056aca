/*
 * Class CadesSignature
 * Applies CADES-type signatures on a file/data
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Windows.Forms;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Pkcs;

using SignLib.Certificates;
using SignLib.Timestamping;

using Org.BouncyCastle.Math;
using Org.BouncyCastle.Crypto;

using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;

using Org.BouncyCastle.Tsp;

using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;

using Org.BouncyCastle.Security;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.Tsp;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Ess;
using AttributeTable = Org.BouncyCastle.Asn1.Cms.AttributeTable;


namespace SignLib.Cades
{
    /// <summary>
    /// Description of CadesSignature.
    /// </summary>
    public class CadesSignature
    {
        // algorithms for cryptographic hash 
        private const string _SHA1_ = "sha1";
        /// <summary>
        /// Friendly names that Oid resolves to digest OIDs for the signer's digest algorithm.
        /// </summary>
        private const string _SHA256_ = "sha256";
        private const string _SHA384_ = "sha384";
        private const string _SHA512_ = "sha512";
        private const string _MD5_ = "md5";

        /// <summary>
        /// Attribute OID for a signature timestamp token. CadesVerify looks up the same value, so
        /// both must stay equal.
        /// </summary>
        private const string _ID_TIME_STAMP_TOKEN_ = "1.2.840.113549.1.9.16.2.14";
        /// <summary>
        /// SHA-1 algorithm OID, used for the ESSCertID certificate hash.
        /// </summary>
        private const string _ID_SHA1_OID_ = "1.3.14.3.2.26";

        /// <summary>
        /// Content type of the encapsulated data that the Bouncy Castle generator signs.
        /// </summary>
        private const string _PKCS7_DATA_ = "1.2.840.113549.1.7.1";

        /// <summary>
        /// Sets/gets the signature standard - Cades/Pkcs7
        /// </summary>
        public SignatureStandard SignatureStandard { get; set; }
        /// <summary>
        /// Sets/gets the certificate used to apply the digital signature
        /// </summary>
        public X509Certificate2 DigitalSignatureCertificate { get; set; }
        /// <summary>
        /// Sets/gets the HashAlgorithm used in cryptographic functions
        /// </summary>
        /// <value>
        /// HashAlgorithm.SHA1
        /// </value>
        public HashAlgorithm HashAlgorithm { get; set; }
        /// <summary>
        /// Settings for timestamping message digests upon signature
        /// </summary>
        /// <value>
        /// An instance of TimestampSettings
        /// </value>
        public TimestampSettings TimeStamping { get; set; }
        /// <summary>
        /// Enables/disables detached signature
        /// </summary>
        /// <value>
        /// False by default - enveloping signature
        /// </value>
        public bool IsDetachedSignature { get; set; }


        /// <summary>
        /// Constructor;
        /// </summary>
        public CadesSignature()
        {
            // Defaults give an enveloping CAdES signature with SHA-1. A timestamp is added only
            // when TimeStamping.ServerUrl is non-null.
            TimeStamping = new TimestampSettings();
            HashAlgorithm = HashAlgorithm.SHA1;
            SignatureStandard = SignatureStandard.Cades;
            IsDetachedSignature = false;        
        }

        /// <summary>
        /// Applies a digital signature on a file
        /// </summary>
        /// <param name="inputFile">
        /// The path to the file to be signed.
        /// </param>
        /// <returns>
        /// The PK7 signature
        /// </returns>
        public byte[] ApplyDigitalSignature(string inputFile)
        {
            try
            {
                if (!File.Exists(inputFile))
                    throw new FileNotFoundException();
                
                if (DigitalSignatureCertificate == null)
                    throw new NullReferenceException(CustomExceptions.DigitalCertificateIsNotSet);
                
                // Any non-null ServerUrl, even an empty string, selects the timestamped path.
                if (TimeStamping.ServerUrl != null)
                    return SignMsgTSA(File.ReadAllBytes(inputFile), DigitalSignatureCertificate);
                else
                    return SignMsg(File.ReadAllBytes(inputFile), DigitalSignatureCertificate);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Applies a digital signature on a byte array
        /// </summary>
        /// <param name="unsignedArray">
        /// The file to be signed, as a byte array
        /// </param>
        /// <returns>
        /// The PK7 signature
        /// </returns>
        public byte[] ApplyDigitalSignature(byte[] unsignedArray)
        {
            try
            {
                if (DigitalSignatureCertificate == null)
                    throw new NullReferenceException(CustomExceptions.DigitalCertificateIsNotSet);
                
                if (TimeStamping.ServerUrl != null)
                    return SignMsgTSA(unsignedArray, DigitalSignatureCertificate);
                else
                    return SignMsg(unsignedArray, DigitalSignatureCertificate);
            }
            catch
            {
                throw;
            }
        }


        /// <summary>
        /// Constructs and validates the certificate chain
        /// </summary>
        /// <param name="signingCertificate">
        /// The certificate from which the chain is built
        /// </param>
        /// <returns>
        /// X509Chain
        /// </returns>
        private X509Chain GetChain(X509Certificate2 signingCertificate)
        {
            try
            {
                X509Chain chain = new X509Chain();
                // Revocation is not checked, so building the chain needs no CRL or OCSP access.
                // The Build result is ignored, so a chain that does not validate is still returned
                // with whatever elements were found. Null is returned only if building throws.
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.Build(signingCertificate);

                return chain;
            }
            catch
            {
                return null;
            }
        }


        /// <summary>
        /// Implementation of AsnEncodedData required for Esscertidv2
        /// </summary>
        /// <param name="cert">
        /// The certificate used to apply signature
        /// </param>
        /// <returns>
        /// AsnEncodedData
        /// </returns>
        private AsnEncodedData GetESSCertIDv2Signature(X509Certificate2 cert, HashAlgorithm hashAlg)
        {
            try
            {
                // SHA-1 is computed first because the version 1 SigningCertificate attribute
                // carries only a SHA-1 ESSCertID.
                byte[] hash = DigestUtilities.CalculateDigest(DigestUtilities.GetAlgorithmName(new DerObjectIdentifier(_ID_SHA1_OID_)), cert.RawData);

                if (hashAlg == HashAlgorithm.SHA1)
                {
                    EssCertID c = new EssCertID(hash);
                    SigningCertificate signCert = new SigningCertificate(c);
                    return new AsnEncodedData(new Oid(PkcsObjectIdentifiers.IdAASigningCertificate.Id), new DerSet(signCert).GetEncoded());
                }
                
                // These OIDs are SHA-256, SHA-384 and SHA-512. Any other value, MD5 included,
                // falls back to SHA-256.
                string hashAlgOid = "2.16.840.1.101.3.4.2.1";
                if (hashAlg == HashAlgorithm.SHA256) hashAlgOid = "2.16.840.1.101.3.4.2.1";
                if (hashAlg == HashAlgorithm.SHA384) hashAlgOid = "2.16.840.1.101.3.4.2.2";
                if (hashAlg == HashAlgorithm.SHA512) hashAlgOid = "2.16.840.1.101.3.4.2.3";
                hash = DigestUtilities.CalculateDigest(DigestUtilities.GetAlgorithmName(new DerObjectIdentifier(hashAlgOid)), cert.RawData);
                EssCertIDv2 certv2 = new EssCertIDv2(new Org.BouncyCastle.Asn1.X509.AlgorithmIdentifier(hashAlgOid), hash);
                SigningCertificateV2 signingCertV2 = new SigningCertificateV2(new EssCertIDv2[] { certv2 });

                return new AsnEncodedData(new Oid(PkcsObjectIdentifiers.IdAASigningCertificateV2.Id), new DerSet(signingCertV2).GetEncoded());
            }
            catch
            {
                // Any hashing or encoding failure yields null instead of an exception.
                return null;
            }
        }


        /// <summary>
        /// Applies the PCS7 signature with .NET crypto API.
        /// </summary>
        /// <param name="msg">
        /// Input byte array as the data to be signed
        /// </param>
        /// <param name="signerCert">
        /// The certificate used for signing
        /// </param>
        /// <returns>
        /// Byte array containing the PKCS7 signature
        /// </returns>
        private byte[] Pkcs7NetSignature(byte[] msg, X509Certificate2 signerCert)
        {
            try
            {
                System.Security.Cryptography.Pkcs.ContentInfo contentInfo = new System.Security.Cryptography.Pkcs.ContentInfo(msg);
                // When detached, the content is not embedded in the encoded result.
                SignedCms signedCms = new SignedCms(contentInfo, IsDetachedSignature);

                CmsSigner cmsSignerInfo = new CmsSigner(signerCert);
                // When a chain is found, the option becomes None and each chain element, including
                // the signer, is added explicitly, so no certificate is embedded twice.
                cmsSignerInfo.IncludeOption = X509IncludeOption.EndCertOnly;
                
                X509Chain chain = GetChain(signerCert);
                if (chain != null)
                {
                    cmsSignerInfo.IncludeOption = X509IncludeOption.None;
                    foreach (X509ChainElement element in chain.ChainElements)
                    {
                        cmsSignerInfo.Certificates.Add(element.Certificate);
                    }
                }
                
                try
                {
                    try
                    {
                        // If msg is already a PKCS7 signature, raw or base64, decoding it loads
                        // its content and existing signers, so ComputeSignature adds another
                        // signer to them. If both decodes fail, the fresh content built above is
                        // kept.
                        signedCms.Decode(msg);
                    }
                    catch
                    {
                        byte[] msgConverted = Convert.FromBase64String(Encoding.Default.GetString(msg));
                        signedCms.Decode(msgConverted);
                    }
                }
                catch
                {
                }

                // The signing time comes from the local clock.
                cmsSignerInfo.SignedAttributes.Add(new Pkcs9SigningTime(DateTime.Now));

                // Values not matched here keep the CmsSigner default digest.
                if (HashAlgorithm == HashAlgorithm.SHA1) cmsSignerInfo.DigestAlgorithm = new Oid(_SHA1_);
                if (HashAlgorithm == HashAlgorithm.SHA256) cmsSignerInfo.DigestAlgorithm = new Oid(_SHA256_);
                if (HashAlgorithm == HashAlgorithm.SHA384) cmsSignerInfo.DigestAlgorithm = new Oid(_SHA384_);
                if (HashAlgorithm == HashAlgorithm.SHA512) cmsSignerInfo.DigestAlgorithm = new Oid(_SHA512_);
                // Passing false for silent lets Windows show UI, such as a PIN prompt, while the
                // key is used.
                signedCms.ComputeSignature(cmsSignerInfo, false);
                return signedCms.Encode();
            }
            catch (Exception ex)
            {
                // Every failure becomes a CryptographicException that carries only the message, so
                // the inner stack is not kept.
                throw new CryptographicException(ex.Message);
            }
        }
		

        
        /// <summary>
        /// Applies the cades signature with Bouncy Castle cryptographic library
        /// </summary>
        /// <param name="msg">
        /// Input byte array as the data to be signed
        /// </param>
        /// <param name="signerCert">
        /// The certificate used for signing
        /// </param>
        /// <returns>
        /// Byte array containing the PKCS7 signature
        /// </returns>
        private byte[] CadesBouncyCastleSignature(byte[] msg, X509Certificate2 signerCert)
        {
            try
            {
                X509CertificateParser parser = new X509CertificateParser();
                Org.BouncyCastle.X509.X509Certificate[] chainBC = new Org.BouncyCastle.X509.X509Certificate[] { parser.ReadCertificate(signerCert.RawData) };
                X509Chain chain = GetChain(signerCert);
                chainBC = new Org.BouncyCastle.X509.X509Certificate[chain.ChainElements.Count];
                
                System.Collections.IList chainCollection = new System.Collections.ArrayList();
                // Chain elements begin with the signer's own certificate. Without a chain, only
                // the signer's certificate is embedded.
                if (chain != null)
                {
                    foreach (X509ChainElement element in chain.ChainElements)
                    {
                        chainCollection.Add(parser.ReadCertificate(element.Certificate.RawData));
                    }
                }
                else
                {
                    chainCollection.Add(parser.ReadCertificate(signerCert.RawData));
                }
                IX509Store store = X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(chainCollection));

                CmsSignedDataGenerator gen = new CmsSignedDataGenerator();
                gen.AddCertificates(store);

                // SHA-1 is used when no other algorithm matches.
                Oid hash = new Oid(_SHA1_);
                if (HashAlgorithm == HashAlgorithm.SHA1) hash = new Oid(_SHA1_);
                if (HashAlgorithm == HashAlgorithm.SHA256) hash = new Oid(_SHA256_);
                if (HashAlgorithm == HashAlgorithm.SHA384) hash = new Oid(_SHA384_);
                if (HashAlgorithm == HashAlgorithm.SHA512) hash = new Oid(_SHA512_);
                AsnEncodedData essCert = GetESSCertIDv2Signature(signerCert, HashAlgorithm);
                // The signing-certificate attribute binds the signer certificate's hash into the
                // signed attributes.
                AttributeTable signedAttributes = new AttributeTable(new DerSet(new Org.BouncyCastle.Asn1.Cms.Attribute(new DerObjectIdentifier(essCert.Oid.Value), (Asn1Set)Asn1Object.FromByteArray(essCert.RawData))));
                gen.AddSigner(signerCert, parser.ReadCertificate(signerCert.RawData), hash.Value, signedAttributes, null);
                // The content is encapsulated only for an enveloping signature. The content type
                // is the data OID above.
                return gen.Generate(signerCert, true, _PKCS7_DATA_, new CmsProcessableByteArray(msg), !IsDetachedSignature, null, null).GetEncoded();
            }
            catch (Exception ex)
            {
                throw new CryptographicException(ex.Message);
            }
        }

        /// <summary>
        /// Wraps both .NET and Bouncy Castle signatures
        /// </summary>
        /// <param name="msg">
        /// Byte array with the input data to be signed
        /// </param>
        /// <param name="signerCert">
        /// The certificated used to apply the signature
        /// </param>
        /// <returns>
        /// A Cades signature - Bouncy Castle
        /// Alternatively, a Pkcs7 signature - .NET 
        /// </returns>
        private byte[] SignMsg(byte[] msg, X509Certificate2 signerCert)
        {
            try
            {
                // This runs once before any signing attempt, including the fallback below.
                DigitalCertificate.LogOnEToken(DigitalSignatureCertificate);

                // CAdES always uses Bouncy Castle. PKCS7 first tries the .NET API and falls back
                // to Bouncy Castle; if both fail, the two messages are joined with ':'.
                if (this.SignatureStandard == SignatureStandard.Cades)
                {
                    try
                    {
                        return CadesBouncyCastleSignature(msg, signerCert);
                    }
                    catch (Exception ex)
                    {
                        throw new CryptographicException(ex.Message);
                    }
                }
                else
                {
                    try
                    {
                        return Pkcs7NetSignature(msg, signerCert);
                    }
                    catch (Exception ex7)
                    {
                        try
                        {
                            return CadesBouncyCastleSignature(msg, signerCert);
                        }
                        catch (Exception exBC)
                        {
                            throw new CryptographicException(ex7.Message + ":" + exBC.Message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new CryptographicException(ex.Message);
            }
        }

        /// <summary>
        /// Wraps a signature with timestamping
        /// The timestamping is always handled with Bouncy Castle.
        /// </summary>
        /// <param name="msg">
        /// Input data to be signed
        /// </param>
        /// <param name="signerCert">
        /// The certified to use for signing
        /// </param>
        /// <returns>
        /// An enriched signature containing a timestamp
        /// </returns>
        private byte[] SignMsgTSA(byte[] msg, X509Certificate2 signerCert)
        {
            try
            {
                // The timestamp covers the signature value, so the signature must be produced
                // before the token is requested.
                byte[] signedMsg = SignMsg(msg, signerCert);

                CmsSignedData signedData = new CmsSignedData(signedMsg);
                SignerInformationStore currentSignerStore = signedData.GetSignerInfos();

                byte[] currentSignatureValue = null;
                SignerInformation currentSigner = null;

                X509CertificateParser parser = new X509CertificateParser();
                Org.BouncyCastle.X509.X509Certificate x509Certificate = parser.ReadCertificate(signerCert.RawData);
                System.Collections.IList collection = new System.Collections.ArrayList();
                    
                foreach (SignerInformation signer in currentSignerStore.GetSigners())
                {
                    // Signers are matched by serial number only. Every other signer is kept as it
                    // is.
                    if (signer.SignerID.SerialNumber.ToString() == x509Certificate.SerialNumber.ToString())
                    {
                        currentSigner = signer;
                    }
                    else
                    {
                        collection.Add(signer);
                    }
                }
                    
                // the signature is the ecnrypted message's digest value - requirement for ETSI SigTST - 
                // An electronic Time-Stamp token shall be applied to the digital signature and not on the data being signed.
                currentSignatureValue = currentSigner.GetSignature();
                        
                // TimeStamping.HashAlgorithm names both the imprint hash here and the request OID
                // in GetTimestampToken, so the two always agree.
                byte[] timestampToken = GetTimestampToken(ComputeHash(currentSignatureValue, TimeStamping.HashAlgorithm));

                // build unsigned attributes
                Asn1InputStream tokenStream = new Asn1InputStream(new MemoryStream(timestampToken));
                Asn1EncodableVector unsignedAttributes = new Asn1EncodableVector();
                Asn1EncodableVector timestampAttribute = new Asn1EncodableVector();

                // signatureTimeStampToken OID
                timestampAttribute.Add(new DerObjectIdentifier(_ID_TIME_STAMP_TOKEN_));

                // signatureTimeStampToken value
                Asn1Sequence tokenSequence = (Asn1Sequence)tokenStream.ReadObject();
                // The attribute is built as SEQUENCE { OID, SET { token } }, the CMS Attribute
                // layout.
                timestampAttribute.Add(new DerSet(tokenSequence));
                unsignedAttributes.Add(new DerSequence(timestampAttribute));

                // build the final object
                AttributeTable unsignedAttributeTable = new AttributeTable(unsignedAttributes);

                // Replace the unsigned attributes containing the timestamp on the current SignerInformation object
                currentSigner = SignerInformation.ReplaceUnsignedAttributes(currentSigner, unsignedAttributeTable);
                    
                // add to the liste of signers returned by the signed data
                collection.Add(currentSigner);

                signedData = CmsSignedData.ReplaceSigners(signedData, new SignerInformationStore(collection));
                        
                return signedData.GetEncoded();
            }
            catch
            {
                throw;
            }
        }
		
		/// <summary>
		/// Computes a cryptographic hash
		/// </summary>
		/// <param name="msg">
		/// Payload on which the hash is applied
		/// </param>
		/// <param name="hashAlgorithm">
		/// The algorithm to be d for cryptographic hash computation
		/// </param>
		/// <returns>
		/// A byte array with the hash value
		/// </returns>
		private byte[] ComputeHash(byte[] msg, HashAlgorithm hashAlgorithm)
        {
            try
            {
                System.Security.Cryptography.HashAlgorithm hashImplementation = null;
                // Any other value leaves hashImplementation null, and the call below then throws
                // NullReferenceException.
                if (hashAlgorithm == HashAlgorithm.SHA1) hashImplementation = new SHA1CryptoServiceProvider();
                if (hashAlgorithm == HashAlgorithm.SHA256) hashImplementation = new SHA256Managed();
                if (hashAlgorithm == HashAlgorithm.SHA384) hashImplementation = new SHA384Managed();
                if (hashAlgorithm == HashAlgorithm.SHA512) hashImplementation = new SHA512Managed();

                return hashImplementation.ComputeHash(msg);
            }
            catch
            {
                throw;
            }
        }
		
		
        /// <summary>
        /// Builds and validates the timestamp token.
        /// Bouncy Castle is always used for timestamping, although .NET can apply timestamps 
        /// upon a signature.
        /// </summary>
        /// <param name="imprint">
        /// Input data to be timestamped
        /// </param>
        /// <returns>
        /// A timestamp token as an encoded byte array
        /// </returns>
        private byte[] GetTimestampToken(byte[] imprint)
        {
            try
            {
                // The enum member name is resolved as an Oid friendly name, so member names must
                // match names Oid recognises.
                string hashOid = new Oid(TimeStamping.HashAlgorithm.ToString()).Value;

                TimeStampRequestGenerator requestGenerator = new TimeStampRequestGenerator();
                // Asks the TSA to include its signing certificate in the token.
                requestGenerator.SetCertReq(true);
                if (TimeStamping.PolicyOid != null) requestGenerator.SetReqPolicy(TimeStamping.PolicyOid.Value);

				TimeStampRequest request = null;
				if (TimeStamping.UseNonce)
				{
					// The nonce ties the response to this request; Validate checks that the two
					// match.
					BigInteger nonce = BigInteger.ValueOf(Environment.TickCount + DateTime.Now.Ticks);
					request = requestGenerator.Generate(hashOid, imprint, nonce);
				}
				else
				{
					request = requestGenerator.Generate(hashOid, imprint);
				}
                byte[] postData = request.GetEncoded();

                byte[] tsaResponse = GetTSAResponse(postData);

                TimeStampResponse response = new TimeStampResponse(tsaResponse);
                // Validate throws when the response does not match the request, for example its
                // imprint or nonce.
                response.Validate(request);

                // A non-null failure info means the TSA rejected the request; its status and text
                // are reported in the exception.
                if (response.GetFailInfo() != null)
                {
                    throw new WebException(CustomExceptions.InvalidTimeStampingResponse + 
                                           "Status: " + response.Status.ToString() + "; " +
                                           "Status information : " + response.GetStatusString());
                }

                TimeStampToken tsToken = response.TimeStampToken;

                if (tsToken == null)
                    throw new WebException(CustomExceptions.InvalidTimeStampingResponse);

                return tsToken.GetEncoded();
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Interrogates the Internet TSA server
        /// </summary>
        /// <param name="requestBytes">
        /// Timestamping generated request
        /// </param>
        /// <returns>
        /// A timestamping response as a byte array
        /// </returns>
        private byte[] GetTSAResponse(byte[] requestBytes)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(TimeStamping.ServerUrl);
                // HttpWebRequest.Timeout is in milliseconds, so ServerTimeout is read in
                // milliseconds.
                request.Timeout = TimeStamping.ServerTimeout;
                // This is the media type a time-stamp server expects for a request sent over HTTP.
                request.ContentType = "application/timestamp-query";
                request.Method = "POST";

				// Add authentication to request.
				if (!string.IsNullOrEmpty(TimeStamping.UserName))
				{
					// The Basic header is sent with the first request rather than after a
					// challenge. Encoding.ASCII turns non-ASCII characters in the credentials into
					// '?'.
					request.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(
						Encoding.ASCII.GetBytes(TimeStamping.UserName + ":" + TimeStamping.Password)));
				}
				
				// Add certificate fo authentication
				if (TimeStamping.AuthenticationCertificate != null)
					request.ClientCertificates.Add(TimeStamping.AuthenticationCertificate);

				// Write request.
				request.ContentLength = requestBytes.Length;
				Stream requestStream = request.GetRequestStream();
				requestStream.Write(requestBytes, 0, requestBytes.Length);
				// Closing the stream completes the request body before GetResponse is called.
				requestStream.Close();

				// Get reply.
				WebResponse response = request.GetResponse();
				Stream responseStream = response.GetResponseStream();

				byte[] responseBytes;
				using (MemoryStream ms = new MemoryStream()) 
				{
				    byte[] buffer = new byte[4096];
				    int read = 0;
				    do
				    {
				        // The loop ends when Read returns 0; writing 0 bytes on that last pass is
				        // a no-op.
				        read = responseStream.Read(buffer, 0, buffer.Length);
				        ms.Write(buffer, 0, read);
				    } while (read > 0);
				    responseBytes = ms.ToArray();
				}
				
				response.Close();

				return responseBytes;
            }
            catch
            {
                throw;
            }
        }

    }
}
