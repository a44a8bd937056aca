/*
 * Collects subject fields, validity dates, key size and signature algorithm for a new self-signed
 * certificate. CreateCertificate turns them into a configured generator, and the result is then
 * either installed in the current user's personal store or written to a file.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using SignLib.Certificates;
using System.IO;

namespace PDFSign {
	public class SelfSignedCertificate {
		public string CN { get; set; }
		public string O { get; set; }
		public string OU { get; set; }
		public string T { get; set; }
		public string E { get; set; }
		public string C { get; set; }
		public string FriendlyName { get; set; }
		public DateTime ValidFrom { get; set; }
		public DateTime ValidTo { get; set; }
		public KeySize KeySize { get; set; }
		public SignatureAlgorithm Algorithm { get; set; }

		/// <summary>
		/// Each subject part and the friendly name is added only when it is not blank after
		/// trimming, and all these string properties must be non-null because Trim is called on
		/// each. The key usages digital signature, data encipherment and key agreement are always
		/// added.
		/// </summary>
		X509CertificateGenerator CreateCertificate() {
			X509CertificateGenerator gen = new X509CertificateGenerator();
			if (!String.IsNullOrEmpty(CN.Trim()))
				gen.AddToSubject(SubjectType.CN, CN);
			if (!String.IsNullOrEmpty(O.Trim()))
				gen.AddToSubject(SubjectType.O, O);
			if (!String.IsNullOrEmpty(OU.Trim()))
				gen.AddToSubject(SubjectType.OU, OU);
			if (!String.IsNullOrEmpty(T.Trim()))
				gen.AddToSubject(SubjectType.T, T);
			if (!String.IsNullOrEmpty(E.Trim()))
				gen.AddToSubject(SubjectType.E, E);
			if (!String.IsNullOrEmpty(C.Trim()))
				gen.AddToSubject(SubjectType.C, C);
			if (!String.IsNullOrEmpty(FriendlyName.Trim()))
				gen.FriendlyName = FriendlyName;
			gen.ValidFrom = ValidFrom;
			gen.ValidTo = ValidTo;
			gen.KeySize = KeySize;
			gen.SignatureAlgorithm = Algorithm;
			gen.Extensions.AddKeyUsage(CertificateKeyUsage.DigitalSignature);
			gen.Extensions.AddKeyUsage(CertificateKeyUsage.DataEncipherment);
			gen.Extensions.AddKeyUsage(CertificateKeyUsage.KeyAgreement);
			return gen;
		}

		public void SaveInStore() {
			X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
			store.Open(OpenFlags.ReadWrite);
			try {
				X509CertificateGenerator gen = CreateCertificate();
				byte[] rawdata = gen.GenerateCertificate("", false);
				// PersistKeySet keeps the private key after this object is released, and
				// Exportable allows it to be exported later. The certificate is added only when
				// the store does not already contain it.
				X509Certificate2 cert = new X509Certificate2(rawdata, "", X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
				if (!store.Certificates.Contains(cert)) {
					store.Add(cert);
				}
			} catch (Exception ex) {
				throw ex;
			}
			store.Close();
		}

		public void SaveAsPfx(string path, string password) {
			X509CertificateGenerator gen = CreateCertificate();
			byte[] rawdata = gen.GenerateCertificate(password, false);
			// File.WriteAllBytes replaces any file already at path.
			File.WriteAllBytes(path, rawdata);
		}

	}
}
