/*
 * Wraps the SignLib PDF signer in a settings object. Four settings groups (time stamp, appearance,
 * security, certificate) and a set of flat properties are configured first. Sign then maps them
 * onto a PdfSignature, loads the input PDF and writes the signed bytes to the output path. Load
 * and Save persist everything as attributes of one XML element: each settings group handles its
 * own part before the flat attributes are handled. Named profiles are files in ProfilesFolder, and
 * Import and Export move chosen profiles, with the image, font and pfx files they reference,
 * through a zip. A static flag, set by Unlock and checked once by Test, decides whether the signer
 * runs with Debugging on.
 */
using System;
using System.IO;
using SignLib;
using SignLib.Pdf;
using SignLib.Certificates;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Drawing;
using PDFSign.Properties;
using System.Xml;
using System.Security.AccessControl;
using System.Security.Principal;
using System.IO.Compression;
using System.Collections.Generic;
using System.Reflection;

namespace PDFSign
{
	public class PDFSign
	{
		#region Licensing

		/// <summary>
		/// Holds the lowercased text after the last '=' in the calling assembly's full name, which
		/// for AssemblyName.ToString is the PublicKeyToken value (or "null" when unsigned).
		/// </summary>
		private static string current = "";
		/// <summary>
		/// Starts true. Only Unlock(true) with a matching calling assembly, or a one-time check in
		/// Test, sets it to false.
		/// </summary>
		private static bool debugging = true;
		private static string[] debugStrings = new string[] { "49837534fb655232", "0d2c7577ae2bc642", "d4005454c072ee96", "46f1c031e4d88cae", "cbecde571cb0bb5d", "b4b462a4b3e189cb" };

		/// <summary>
		/// Unlock(false) forces the flag back on. Unlock(true) inspects whichever assembly makes
		/// this call, so calling it through a helper assembly checks that helper instead. Any
		/// exception leaves the flag as it was.
		/// </summary>
		public static void Unlock(bool unlock)
		{
			if (unlock == false)
				debugging = true;
			else
			{
				try
				{
					string name = Assembly.GetCallingAssembly().GetName().ToString();
					current = name.Substring(name.LastIndexOf('=') + 1).ToLower();
					foreach (string deb in debugStrings)
					{
						if (deb.ToLower() == current)
						{
							debugging = false;
							break;
						}
					}
				}
				catch { }
			}
		}

		/// <summary>
		/// Ensures the SysInfo check runs at most once per process: the first time Test finds the
		/// flag still true.
		/// </summary>
		private static bool called = false;
		/// <summary>
		/// Returns the value Sign copies into sig.Debugging. Once the flag is false, this returns
		/// false without calling SysInfo.
		/// </summary>
		private static bool Test()
		{
			if (called == false && debugging)
			{
				called = true;
				// The flag ends false when CheckInfo returns true; otherwise it stays true.
				debugging = !SysInfo.CheckInfo("2SI");
			}
			return debugging;
		}

		#endregion // Licensing

		/// <summary>
		/// The setters accept any object, but Sign, Load and Save dereference these groups
		/// directly, so a null here makes those calls throw.
		/// </summary>
		private TimeStampSettings timeStamp = new TimeStampSettings();
		public TimeStampSettings TimeStampSettings
		{
			get { return timeStamp; }
			set { timeStamp = value; }
		}

		private AppearanceSettings appearance = new AppearanceSettings();
		public AppearanceSettings AppearanceSettings
		{
			get { return appearance; }
			set { appearance = value; }
		}

		private SecuritySettings security = new SecuritySettings();
		public SecuritySettings SecuritySettings
		{
			get { return security; }
			set { security = value; }
		}

		private CertificateSettings certificate = new CertificateSettings();
		public CertificateSettings CertificateSettings
		{
			get { return certificate; }
			set { certificate = value; }
		}

		/// <summary>
		/// Most defaults equal the fallbacks Load uses for missing attributes. Reason differs: it
		/// comes from resources here, but Load falls back to an empty string.
		/// </summary>
		public PDFSign()
		{
			ProfilesFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + "\\PDFSign";
			Reason = Resources.reason;
			Location = "";
			HashAlgorithm = Hash.SHA512;
			CertifyDocument = Certify.none;
			SignatureVisible = false;
			ApplyTimeStamp = false;
			EncryptDocument = false;
			Pdfa = true;
			SignedAction = PDFSign.Action.suffix;
			Suffix = "-signed";
			OutputFolder = "";
			ProfilesExtension = ".psn";
		}

		public string Reason { get; set; }
		public string Location { get; set; }
		public Hash HashAlgorithm { get; set; }
		public Certify CertifyDocument { get; set; }
		public bool SignatureVisible { get; set; }
		public bool ApplyTimeStamp { get; set; }
		public bool EncryptDocument { get; set; }
		public bool Pdfa { get; set; }
		public PDFSign.Action SignedAction { get; set; }
		public string Suffix { get; set; }
		public string OutputFolder { get; set; }
		public string ProfilesFolder { get; set; }
		public string ProfilesExtension { get; set; }

		/// <summary>
		/// Members are saved and parsed by name in the "hash", "certify" and "action" attributes,
		/// so renaming one makes older profiles fail in Enum.Parse.
		/// </summary>
		public enum Hash { SHA1, SHA256, SHA384, SHA512 }
		public enum Certify { none, noChanges, annotationsAndFormFill, formFill }
		public enum Action { overwrite, suffix, outputFolder }

		#region Certificate store search

		/// <summary>
		/// Returns the first certificate in the My store of the chosen location whose issuer CN
		/// equals the CN of issuer, or null if none matches or any step throws. Both sides go
		/// through GetCN, so "CN=Acme CA, O=Acme" and plain "Acme CA" select the same certificate.
		/// </summary>
		public static X509Certificate2 GetCert(CertificateSettings.certificateStore store, string issuer)
		{
			X509Certificate2 cert = null;
			issuer = GetCN(issuer);
			try
			{
				X509Certificate2Collection allCerts = null;
				X509Store certStore = new X509Store(StoreName.My, store == CertificateSettings.certificateStore.localMachine ?
								StoreLocation.LocalMachine : StoreLocation.CurrentUser);
				// OpenExistingOnly makes a missing store throw; the catch below turns that into a
				// null result.
				certStore.Open(OpenFlags.OpenExistingOnly);
				// The loop below does the real matching by CN; this collection is only the
				// candidate list.
				allCerts = certStore.Certificates.Find(X509FindType.FindByIssuerName, "", false);
				if (allCerts != null)
				{
					foreach (X509Certificate2 cer in allCerts)
						if (GetCN(cer.Issuer) == issuer)
						{
							cert = cer;
							break;
						}
				}
				certStore.Close();
			}
			catch { }
			return cert;
		}

		/// <summary>
		/// Takes the value of the first "CN=" component of the issuer DN, falling back to the whole
		/// issuer string. Unlike the string overload, it keeps surrounding quotes. Splitting on ','
		/// cuts a CN that contains a comma: "CN=\"Acme, Inc\", O=X" gives "\"Acme".
		/// </summary>
		public static string GetCN(X509Certificate2 cert)
		{
			string result = "";
			foreach (string part in cert.Issuer.Split(','))
				if (part.Trim().StartsWith("CN="))
				{
					result = part.Trim().Substring(3);
					break;
				}
			if (result.Length == 0)
				result = cert.Issuer;
			return result;
		}

		/// <summary>
		/// Null or empty input returns "", which in GetCert matches only a certificate whose issuer
		/// string is itself empty.
		/// </summary>
		public static string GetCN(string issuer)
		{
			string result = "";
			if (!String.IsNullOrEmpty(issuer))
			{
				foreach (string part in issuer.Split(','))
					if (part.Trim().StartsWith("CN="))
					{
						result = part.Trim().Substring(3);
						// Strips quotes, so CN="Acme CA" yields Acme CA, matching a value typed
						// without quotes.
						result = result.Trim('"');
						break;
					}
				if (result.Length == 0)
					result = issuer;
			}
			return result;
		}
		#endregion // Certificate store search

		/// <summary>
		/// Steps must keep their order. The certificate is resolved before the text block because
		/// that block reads the certificate's names. The page clamp follows LoadPdfDocument because
		/// only then is NumberOfPages known. Throws when no certificate is found. Errors from
		/// reading the pfx, building the OID or URI, or from the library propagate to the caller.
		/// </summary>
		public void Sign(string inPath, string outPath, string openPassword)
		{
			PdfSignature sig = new SignLib.Pdf.PdfSignature();
			switch (appearance.TextAlign)
			{
				case AppearanceSettings.SignatureTextAlign.left:
					sig.SignatureTextAlign = SignLib.Pdf.SignatureTextAlign.Left;
					break;
				case AppearanceSettings.SignatureTextAlign.center:
					sig.SignatureTextAlign = SignLib.Pdf.SignatureTextAlign.Center;
					break;
				case AppearanceSettings.SignatureTextAlign.right:
					sig.SignatureTextAlign = SignLib.Pdf.SignatureTextAlign.Right;
					break;
				case AppearanceSettings.SignatureTextAlign.justify:
					sig.SignatureTextAlign = SignLib.Pdf.SignatureTextAlign.Justify;
					break;
				default:
					sig.SignatureTextAlign = SignLib.Pdf.SignatureTextAlign.Left;
					break;
			}
			if (!string.IsNullOrEmpty(openPassword))
				sig.DocumentProperties.Password = openPassword;
			// Append mode is used only when the document is not being encrypted.
			sig.AppendSignature = !EncryptDocument;
			// Certify.none matches none of these branches and leaves the library's default
			// certification setting.
			if (CertifyDocument == Certify.noChanges)
				sig.CertifySignature = CertifyMethod.NoChangesAllowed;
			if (CertifyDocument == Certify.annotationsAndFormFill)
				sig.CertifySignature = CertifyMethod.AnnotationsAndFormFilling;
			if (CertifyDocument == Certify.formFill)
				sig.CertifySignature = CertifyMethod.FormFilling;
			// For a pfx, IssuerOrPath is a file path opened with Password. Otherwise it is an
			// issuer name searched for in the chosen store.
			if (certificate.Location == CertificateSettings.certificateLocation.pfxFile)
				sig.DigitalSignatureCertificate = new X509Certificate2(File.ReadAllBytes(certificate.IssuerOrPath), certificate.Password);
			else
			{
				X509Certificate2 cert = GetCert(certificate.Store, certificate.IssuerOrPath);
				if (cert != null)
					sig.DigitalSignatureCertificate = cert;
			}
			// Catches a store miss. A missing or unreadable pfx throws earlier, from ReadAllBytes
			// or the X509Certificate2 constructor.
			if (sig.DigitalSignatureCertificate == null)
				throw new Exception("Cannot find the digital certificate \"" + certificate.IssuerOrPath + "\"");
			if (EncryptDocument)
			{
				// Starts from AllowNone and ORs in each flag set in Permission. For example, print
				// plus copy gives AllowPrinting | AllowContentCopying.
				sig.Encryption.DocumentRestrictions = PdfDocumentRestrictions.AllowNone;
				if ((security.Permission & SecuritySettings.Permissions.accesibility) == SecuritySettings.Permissions.accesibility)
					sig.Encryption.DocumentRestrictions |= PdfDocumentRestrictions.AllowContentCopyingForAccessibility;
				if ((security.Permission & SecuritySettings.Permissions.assembly) == SecuritySettings.Permissions.assembly)
					sig.Encryption.DocumentRestrictions |= PdfDocumentRestrictions.AllowDocumentAssembly;
				if ((security.Permission & SecuritySettings.Permissions.copy) == SecuritySettings.Permissions.copy)
					sig.Encryption.DocumentRestrictions |= PdfDocumentRestrictions.AllowContentCopying;
				if ((security.Permission & SecuritySettings.Permissions.form) == SecuritySettings.Permissions.form)
					sig.Encryption.DocumentRestrictions |= PdfDocumentRestrictions.AllowFillingOfFormFields;
				if ((security.Permission & SecuritySettings.Permissions.print) == SecuritySettings.Permissions.print)
					sig.Encryption.DocumentRestrictions |= PdfDocumentRestrictions.AllowPrinting;
				// A level that matches none of these branches leaves the library's default
				// algorithm.
				if (security.Level == SecuritySettings.EncLevel.rc40)
					sig.Encryption.EncryptionAlgorithm = PdfEncryptionAlgorithm.StandardEncryption40BitRC4;
				if (security.Level == SecuritySettings.EncLevel.rc128)
					sig.Encryption.EncryptionAlgorithm = PdfEncryptionAlgorithm.StandardEncryption128BitRC4;
				if (security.Level == SecuritySettings.EncLevel.aes128)
					sig.Encryption.EncryptionAlgorithm = PdfEncryptionAlgorithm.EnhancedEncryption128BitAES;
				sig.Encryption.EncryptionMethod = PdfEncryptionMethod.PasswordSecurity;
				// The single Password becomes either the owner password or the user password,
				// never both.
				if (security.OwnerPassword)
					sig.Encryption.OwnerPassword = security.Password;
				else
					sig.Encryption.UserPassword = security.Password;
			}
			// An existing custom font file takes precedence. Otherwise FontName is parsed as a
			// built-in FontName member name, and an unknown name is ignored, leaving the library's
			// current font.
			if (appearance.CustomFont && File.Exists(appearance.FontName))
				sig.FontFile = appearance.FontName;
			else
			{
				sig.FontFile = null;
				try
				{
					sig.FontName = (FontName)Enum.Parse(typeof(FontName), appearance.FontName);
				}
				catch { }
			}
			// Fractional sizes are truncated, e.g. 9.7 becomes 9.
			sig.FontSize = (int)appearance.FontSize;
			if (HashAlgorithm == Hash.SHA1)
				sig.HashAlgorithm = SignLib.HashAlgorithm.SHA1;
			if (HashAlgorithm == Hash.SHA256)
				sig.HashAlgorithm = SignLib.HashAlgorithm.SHA256;
			if (HashAlgorithm == Hash.SHA384)
				sig.HashAlgorithm = SignLib.HashAlgorithm.SHA384;
			if (HashAlgorithm == Hash.SHA512)
				sig.HashAlgorithm = SignLib.HashAlgorithm.SHA512;
			// Custom positions are in millimetres and converted to points at 72 per 25.4 mm,
			// truncating. For example, X = 25.4 becomes 72 and Width = 50 becomes 141.
			if (appearance.Position == AppearanceSettings.position.custom)
				sig.SignatureAdvancedPosition = new Rectangle(
					(int)(appearance.CustomPosition.X * 72f / 25.4f),
					(int)(appearance.CustomPosition.Y * 72f / 25.4f),
					(int)(appearance.CustomPosition.Width * 72f / 25.4f),
					(int)(appearance.CustomPosition.Height * 72f / 25.4f));
			sig.SignatureAppearsOnAllPages = appearance.Pages == AppearanceSettings.pages.all;
			// Captured once, so the date line in the visible text shows the same value.
			sig.SignatureDate = DateTime.Now;
			// A path to a missing file is ignored silently. An ImageTextRelation value not listed
			// below leaves the library's default image type.
			if (!string.IsNullOrEmpty(appearance.ImagePath))
				if (File.Exists(appearance.ImagePath))
				{
					sig.SignatureImage = File.ReadAllBytes(appearance.ImagePath);
					if (appearance.ImageTextRelation == AppearanceSettings.imageTextRelation.imageAndText)
						sig.SignatureImageType = SignatureImageType.ImageAndText;
					if (appearance.ImageTextRelation == AppearanceSettings.imageTextRelation.imageAsBackground)
						sig.SignatureImageType = SignatureImageType.ImageAsBackground;
					if (appearance.ImageTextRelation == AppearanceSettings.imageTextRelation.imageOnly)
						sig.SignatureImageType = SignatureImageType.ImageWithNoText;
				}
			// int.MaxValue stands for the last page and is clamped to the real page count after
			// loading.
			if (appearance.Pages == AppearanceSettings.pages.last)
				sig.SignaturePage = int.MaxValue;
			else
				sig.SignaturePage = 1;
			// For the custom position none of these branches match, and the rectangle set earlier
			// applies.
			if (appearance.Position == AppearanceSettings.position.bottomLeft)
				sig.SignaturePosition = SignLib.Pdf.SignaturePosition.BottomLeft;
			if (appearance.Position == AppearanceSettings.position.bottomMiddle)
				sig.SignaturePosition = SignLib.Pdf.SignaturePosition.BottomMiddle;
			if (appearance.Position == AppearanceSettings.position.bottomRight)
				sig.SignaturePosition = SignLib.Pdf.SignaturePosition.BottomRight;
			if (appearance.Position == AppearanceSettings.position.topLeft)
				sig.SignaturePosition = SignLib.Pdf.SignaturePosition.TopLeft;
			if (appearance.Position == AppearanceSettings.position.topMiddle)
				sig.SignaturePosition = SignLib.Pdf.SignaturePosition.TopMiddle;
			if (appearance.Position == AppearanceSettings.position.topRight)
				sig.SignaturePosition = SignLib.Pdf.SignaturePosition.TopRight;
			// Each field flagged in SignatureBox adds a line, written as "Label: value" when
			// Labels is on. The signer field assigns the text and later fields append after a
			// newline.
			string signatureText = string.Empty;
			if (appearance.Labels)
			{
				// TrimEnd(':') keeps a label entered as "Signed by:" from becoming "Signed by::".
				if ((appearance.SignatureBox & AppearanceSettings.signatureBox.signer) == AppearanceSettings.signatureBox.signer)
					signatureText = appearance.LabelSigner.TrimEnd(':') + ": " + sig.DigitalSignatureCertificate.GetNameInfo(X509NameType.SimpleName, false);
				if ((appearance.SignatureBox & AppearanceSettings.signatureBox.subject) == AppearanceSettings.signatureBox.subject)
					signatureText += Environment.NewLine + appearance.LabelSigner.TrimEnd(':') + ": " + sig.DigitalSignatureCertificate.Subject;
				if ((appearance.SignatureBox & AppearanceSettings.signatureBox.reason) == AppearanceSettings.signatureBox.reason)
					signatureText += Environment.NewLine + appearance.LabelReason.TrimEnd(':') + ": " + Reason;
				if ((appearance.SignatureBox & AppearanceSettings.signatureBox.location) == AppearanceSettings.signatureBox.location)
					signatureText += Environment.NewLine + appearance.LabelLocation.TrimEnd(':') + ": " + Location;
				if ((appearance.SignatureBox & AppearanceSettings.signatureBox.date) == AppearanceSettings.signatureBox.date)
					signatureText += Environment.NewLine + appearance.LabelDate.TrimEnd(':') + ": " + sig.SignatureDate.ToString(appearance.DateFormat);
			}
			else
			{
				if ((appearance.SignatureBox & AppearanceSettings.signatureBox.signer) == AppearanceSettings.signatureBox.signer)
					signatureText = sig.DigitalSignatureCertificate.GetNameInfo(X509NameType.SimpleName, false);
				if ((appearance.SignatureBox & AppearanceSettings.signatureBox.subject) == AppearanceSettings.signatureBox.subject)
					signatureText += Environment.NewLine + sig.DigitalSignatureCertificate.Subject;
				if ((appearance.SignatureBox & AppearanceSettings.signatureBox.reason) == AppearanceSettings.signatureBox.reason)
					signatureText += Environment.NewLine + Reason;
				if ((appearance.SignatureBox & AppearanceSettings.signatureBox.location) == AppearanceSettings.signatureBox.location)
					signatureText += Environment.NewLine + Location;
				if ((appearance.SignatureBox & AppearanceSettings.signatureBox.date) == AppearanceSettings.signatureBox.date)
					signatureText += Environment.NewLine + sig.SignatureDate.ToString(appearance.DateFormat);
			}
			if (appearance.CustomText.Length > 0 && appearance.UseCustomText)
				signatureText += Environment.NewLine + appearance.CustomText;
			// Unselected or empty fields leave doubled or leading newlines. For example, with
			// signer off, an empty Reason and date on, the text "\n\nD" collapses here to "\nD",
			// and Trim then gives "D".
			while (signatureText.IndexOf(Environment.NewLine + Environment.NewLine) >= 0)
				signatureText = signatureText.Replace(Environment.NewLine + Environment.NewLine, Environment.NewLine);
			sig.SignatureText = signatureText.Trim();
			sig.OldStyleAdobeSignature = appearance.StatusImage;
			sig.SignedBy = sig.DigitalSignatureCertificate.SubjectName.Name;
			// May trigger the one-time SysInfo check in Test.
			if (Test())
				sig.Debugging = true;
			sig.SignerContactInformation = sig.DigitalSignatureCertificate.GetNameInfo(X509NameType.EmailName, true);
			sig.SigningLocation = Location;
			sig.SigningReason = Reason;
			sig.TextDirection = appearance.Right2LeftText ? TextDirection.right2left : TextDirection.left2right;
			if (ApplyTimeStamp)
			{
				// The comparison is exact and case-sensitive, so "sha256" leaves the library's
				// default hash.
				if (timeStamp.Algorythm == "SHA1")
					sig.TimeStamping.HashAlgorithm = SignLib.HashAlgorithm.SHA1;
				if (timeStamp.Algorythm == "SHA256")
					sig.TimeStamping.HashAlgorithm = SignLib.HashAlgorithm.SHA256;
				if (timeStamp.Algorythm == "SHA384")
					sig.TimeStamping.HashAlgorithm = SignLib.HashAlgorithm.SHA384;
				if (timeStamp.Algorythm == "SHA512")
					sig.TimeStamping.HashAlgorithm = SignLib.HashAlgorithm.SHA512;
				sig.TimeStamping.Password = timeStamp.Password;
				// An empty policy sends no policy OID.
				if (string.IsNullOrEmpty(timeStamp.Policy))
					sig.TimeStamping.PolicyOid = null;
				else
					sig.TimeStamping.PolicyOid = new Oid(timeStamp.Policy);
				// The Uri constructor throws on an empty or malformed Url, aborting Sign before
				// anything is written.
				sig.TimeStamping.ServerUrl = new Uri(timeStamp.Url);
				sig.TimeStamping.UseNonce = timeStamp.Nonce;
				sig.TimeStamping.UserName = timeStamp.User;
			}
			sig.VisibleSignature = SignatureVisible;
			sig.LargeBox = appearance.LargeBox;
			// SmartCardPin is static, so it applies process-wide. Resetting it to null when no PIN
			// is set keeps a PIN from an earlier Sign call from carrying over.
			if (certificate.Pin != null && certificate.Pin.Length > 0)
				DigitalCertificate.SmartCardPin = certificate.Pin;
			else
				DigitalCertificate.SmartCardPin = null;
			// PDF/A needs a real font file. When none exists, the embedded PDFSign.sans.ttf
			// resource is copied once to the temp folder as SignLib.ttf and reused on later calls.
			if (Pdfa)
			{
				bool font = false;
				if (!String.IsNullOrEmpty(sig.FontFile))
					if (File.Exists(sig.FontFile))
						font = true;
				if (!font)
				{
					string tempTtf = Path.GetTempPath() + "SignLib.ttf";
					// An existing temp file is reused as is, without checking its content.
					if (!File.Exists(tempTtf))
					{
						using (Stream strm = this.GetType().Assembly.GetManifestResourceStream("PDFSign.sans.ttf"))
						using (FileStream file = File.Create(tempTtf))
							strm.CopyTo(file);
					}
					sig.FontFile = tempTtf;
				}
			}
			sig.LoadPdfDocument(inPath, sig.Debugging, sig.FontFile);
			// For example, a last-page signature on a 12-page document goes from int.MaxValue to
			// 12.
			if (sig.SignaturePage > sig.DocumentProperties.NumberOfPages)
				sig.SignaturePage = sig.DocumentProperties.NumberOfPages;
			// The output file is written only after ApplyDigitalSignature returns, so a failure
			// there leaves outPath unchanged.
			File.WriteAllBytes(outPath, sig.ApplyDigitalSignature());
		}

		/// <summary>
		/// Each settings group reads its own data from xe first, then the flat attributes follow,
		/// with defaults for any that are missing. Enum.Parse throws on an unknown name such as
		/// hash="MD5", leaving the object partly updated.
		/// </summary>
		public void Load(XmlElement xe)
		{
			certificate.LoadFromXmlElement(xe);
			timeStamp.LoadFromXmlElement(xe);
			appearance.LoadFromXmlElement(xe);
			security.LoadFromXmlElement(xe);
			Reason = GetAttributeValue(xe, "reason", "");
			Location = GetAttributeValue(xe, "location", "");
			HashAlgorithm = (PDFSign.Hash)Enum.Parse(typeof(PDFSign.Hash), GetAttributeValue(xe, "hash", "SHA512"));
			CertifyDocument = (PDFSign.Certify)Enum.Parse(typeof(PDFSign.Certify), GetAttributeValue(xe, "certify", "none"));
			// Only the exact string "yes" counts as true, so "Yes" or "true" read as false. The
			// defaults differ: pdfa counts as on when absent, while the others count as off.
			SignatureVisible = GetAttributeValue(xe, "visible", "no") == "yes";
			ApplyTimeStamp = GetAttributeValue(xe, "time-stamp", "no") == "yes";
			EncryptDocument = GetAttributeValue(xe, "encrypt", "no") == "yes";
			Pdfa = GetAttributeValue(xe, "pdfa", "yes") == "yes";
			SignedAction = (PDFSign.Action)Enum.Parse(typeof(PDFSign.Action), GetAttributeValue(xe, "action", "suffix"));
			Suffix = GetAttributeValue(xe, "suffix", "-signed");
			// A whitespace-only suffix falls back to "-signed".
			if (Suffix.Trim().Length == 0)
				Suffix = "-signed";
			OutputFolder = GetAttributeValue(xe, "folder", "");
		}

		/// <summary>
		/// An empty path does nothing and keeps the current settings. A missing file makes
		/// XmlDocument.Load throw.
		/// </summary>
		public void Load(string profilePath)
		{
			if (profilePath.Length > 0)
			{
				XmlDocument doc = new XmlDocument();
				doc.Load(profilePath);
				Load(doc.DocumentElement);
			}
		}

		/// <summary>
		/// Adds an Allow Read rule for the Everyone group (World SID, translated to the local
		/// account name), so other accounts can read files written under CommonApplicationData. All
		/// failures are ignored.
		/// </summary>
		public static void AllowFileEveryone(string filePath)
		{
			try
			{
				FileSecurity fSecurity = File.GetAccessControl(filePath);
				SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
				NTAccount account = everyone.Translate(typeof(NTAccount)) as NTAccount;
				fSecurity.AddAccessRule(new FileSystemAccessRule(account.ToString(), FileSystemRights.Read, AccessControlType.Allow));
				File.SetAccessControl(filePath, fSecurity);
			}
			catch { }
		}

		/// <summary>
		/// Mirrors Load with the same attribute names: booleans as "yes"/"no" and enums by name.
		/// AddAttribute overwrites existing attributes, so saving into a loaded element updates it
		/// in place.
		/// </summary>
		public void Save(XmlElement xe)
		{
			certificate.SaveToXmlElement(xe);
			timeStamp.SaveToXmlElement(xe);
			appearance.SaveToXmlElement(xe);
			security.SaveToXmlElement(xe);
			AddAttribute(xe, "reason", Reason);
			AddAttribute(xe, "location", Location);
			AddAttribute(xe, "hash", HashAlgorithm.ToString());
			AddAttribute(xe, "certify", CertifyDocument.ToString());
			AddAttribute(xe, "visible", SignatureVisible ? "yes" : "no");
			AddAttribute(xe, "time-stamp", ApplyTimeStamp ? "yes" : "no");
			AddAttribute(xe, "encrypt", EncryptDocument ? "yes" : "no");
			AddAttribute(xe, "pdfa", Pdfa ? "yes" : "no");
			AddAttribute(xe, "action", SignedAction.ToString());
			AddAttribute(xe, "suffix", Suffix);
			AddAttribute(xe, "folder", OutputFolder);
		}

		/// <summary>
		/// Writes a fresh document with a PDFSign root element over any existing file, then grants
		/// read access to everyone. An empty path does nothing.
		/// </summary>
		public void Save(string profilePath)
		{
			if (profilePath.Length > 0)
			{
				XmlDocument doc = new XmlDocument();
				XmlElement xe = doc.CreateElement("PDFSign");
				doc.AppendChild(xe);
				Save(xe);
				doc.Save(profilePath);
				AllowFileEveryone(profilePath);
			}
		}

		/// <summary>
		/// Reuses the attribute if it exists, so repeated saves never create duplicate names.
		/// </summary>
		internal static void AddAttribute(XmlElement el, string name, string value)
		{
			XmlAttribute att;
			if (el.HasAttribute(name))
				att = el.Attributes[name];
			else
			{
				att = el.OwnerDocument.CreateAttribute(name);
				el.Attributes.Append(att);
			}
			att.Value = value;
		}
		/// <summary>
		/// Returns def only when the attribute is absent; a present but empty attribute returns "".
		/// </summary>
		internal static string GetAttributeValue(XmlElement el, string name, string def = "")
		{
			string result = def;
			if (el.HasAttribute(name))
				result = el.Attributes[name].Value;
			return result;
		}

		/// <summary>
		/// Lists profile names without their extension, creating the folder if needed. Only the
		/// file's extension is lowercased, so ProfilesExtension must be lowercase for any file to
		/// match.
		/// </summary>
		public string[] GetProfiles()
		{
			List<string> result = new List<string>();
			string path = ProfilesFolder;
			path.TrimEnd('\\');
			Directory.CreateDirectory(path);
			foreach (string f in Directory.GetFiles(path))
			{
				string ext = Path.GetExtension(f).ToLower();
				if (ext == ProfilesExtension)
					result.Add(Path.GetFileNameWithoutExtension(f));
			}
			return result.ToArray();
		}

		/// <summary>
		/// Opens the zip at filePath and lists the names of entries whose extension equals
		/// ProfilesExtension exactly, including case.
		/// </summary>
		public string[] GetProfilesFromPfx(string filePath)
		{
			List<string> result = new List<string>();
			using (ZipStorer zip = ZipStorer.Open(filePath, FileAccess.Read))
			{
				List<ZipStorer.ZipFileEntry> dir = zip.ReadCentralDir();
				foreach (ZipStorer.ZipFileEntry entry  in dir)
				{
					string ext = Path.GetExtension(entry.FilenameInZip);
					if (ext == ProfilesExtension)
						result.Add(Path.GetFileNameWithoutExtension(entry.FilenameInZip));
				}
			}
			return result.ToArray();
		}

		/// <summary>
		/// Extracts the chosen profiles, plus every entry commented font, image or certificate,
		/// into matching subfolders. Each profile's image path, custom font name and pfx path are
		/// rewritten to point into those subfolders by file name. Any entry whose target would
		/// resolve outside its folder is skipped.
		/// </summary>
		public void Import(string filePath, string[] profiles)
		{
			string profilesFolder = ProfilesFolder;
			profilesFolder.TrimEnd('\\');
			Directory.CreateDirectory(profilesFolder);
			string fontsFolder = profilesFolder + "\\Fonts";
			Directory.CreateDirectory(fontsFolder);
			string imagesFolder = profilesFolder + "\\Images";
			Directory.CreateDirectory(imagesFolder);
			string certificatesFolder = profilesFolder + "\\Certificates";
			Directory.CreateDirectory(certificatesFolder);

			using (ZipStorer zip = ZipStorer.Open(filePath, FileAccess.Read))
			{
				List<ZipStorer.ZipFileEntry> dir = zip.ReadCentralDir();
				foreach (ZipStorer.ZipFileEntry entry in dir)
				{
					string ext = Path.GetExtension(entry.FilenameInZip);
					if (ext == ".psn")
					{
						string t = Path.GetFileNameWithoutExtension(entry.FilenameInZip);
						// Selection is by exact, case-sensitive name match against profiles.
						bool choosen = false;
						foreach (string p in profiles)
							if (p == t)
							{
								choosen = true;
								break;
							}
						if (!choosen)
							continue;
						string profileTarget = GetExtractPath(profilesFolder, entry.FilenameInZip);
						if (profileTarget == null)
							continue;
						using (MemoryStream ms = new MemoryStream())
						{
							// The profile is extracted to memory and decoded as UTF-8 so its paths
							// can be rewritten before it is written to disk.
							zip.ExtractFile(entry, ms);
							XmlDocument xd = new XmlDocument();
							xd.LoadXml(System.Text.Encoding.UTF8.GetString(ms.ToArray()));
							// The XmlElement indexer returns the first child element with that
							// name, or null, so a profile without an appearance element skips this
							// step.
							XmlElement xe = xd.DocumentElement["appearance"];
							if (xe != null)
							{
								if (xe.HasAttribute("image-path"))
								{
									string path = xe.Attributes["image-path"].Value;
									// Keeps only the file name, e.g. "C:\x\logo.png" becomes
									// imagesFolder\logo.png. This matches Export, which stores
									// files under their bare names.
									path = imagesFolder + "\\" + Path.GetFileName(path);
									xe.Attributes["image-path"].Value = path;
								}
								if (xe.HasAttribute("custom-font") && xe.HasAttribute("font-name"))
									if (xe.Attributes["custom-font"].Value == "yes")
									{
										string path = xe.Attributes["font-name"].Value;
										path = fontsFolder + "\\" + Path.GetFileName(path);
										xe.Attributes["font-name"].Value = path;
									}
							}
							xe = xd.DocumentElement["certificate"];
							if (xe != null)
								if (xe.HasAttribute("location") && xe.Attributes["location"].Value == "pfxFile")
									if (xe.HasAttribute("issuerorpath"))
									{
										string path = xe.Attributes["issuerorpath"].Value;
										path = certificatesFolder + "\\" + Path.GetFileName(path);
										xe.Attributes["issuerorpath"].Value = path;
									}
							xd.Save(profileTarget);
							AllowFileEveryone(profileTarget);
						}
					}
					else
					{
						// Non-profile entries are routed by their Comment. Entries with any other
						// comment, including the empty comment Export gives profiles, are skipped.
						string target = null;
						if (entry.Comment == "font")
							target = GetExtractPath(fontsFolder, entry.FilenameInZip);
						if (entry.Comment == "image")
							target = GetExtractPath(imagesFolder, entry.FilenameInZip);
						if (entry.Comment == "certificate")
							target = GetExtractPath(certificatesFolder, entry.FilenameInZip);
						if (target != null)
						{
							zip.ExtractFile(entry, target);
							AllowFileEveryone(target);
						}
					}
				}
			}
		}

		/// <summary>
		/// Resolves name under folder and returns null when the result leaves it. For example,
		/// folder C:\P with name "..\x.ttf" resolves to C:\x.ttf, which does not start with
		/// "C:\P\". The trailing backslash keeps "C:\Pother" from passing as a prefix of "C:\P".
		/// </summary>
		private static string GetExtractPath(string folder, string name)
		{
			string root = Path.GetFullPath(Path.GetFullPath(folder).TrimEnd('\\') + "\\");
			string full = Path.GetFullPath(root + name);
			return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full : null;
		}

		/// <summary>
		/// Writes each named profile with an empty comment, then each referenced file that exists,
		/// commented image, font or certificate for Import's routing. Files are stored by bare
		/// name, and filesInZip keeps only the first file seen for each name. A missing profile
		/// file makes AddFile or Load throw.
		/// </summary>
		public void Export(string[] profiles, string filePath)
		{
			string profilesFolder = ProfilesFolder;
			profilesFolder.TrimEnd('\\');
			Directory.CreateDirectory(profilesFolder);
			using (ZipStorer zip = ZipStorer.Create(filePath, "PDFSign profiles"))
			{
				HashSet<string> filesInZip = new HashSet<string>();
				foreach (string profile in profiles)
				{
					zip.AddFile(ZipStorer.Compression.Deflate, profilesFolder + "\\" + profile + ".psn",
						profile + ".psn", "");
					XmlDocument doc = new XmlDocument();
					doc.Load(profilesFolder + "\\" + profile + ".psn");
					XmlElement xe = doc.DocumentElement["appearance"];
					if (xe != null)
					{
						if (xe.HasAttribute("image-path"))
						{
							string path = xe.Attributes["image-path"].Value;
							if (path.Length > 0)
								if (File.Exists(path))
								{
									string name = Path.GetFileName(path);
									if (!filesInZip.Contains(name))
									{
										zip.AddFile(ZipStorer.Compression.Deflate, path,
											name, "image");
										filesInZip.Add(name);
									}
								}
						}
						if (xe.HasAttribute("custom-font") && xe.HasAttribute("font-name"))
							if (xe.Attributes["custom-font"].Value == "yes")
							{
								string path = xe.Attributes["font-name"].Value;
								if (path.Length > 0)
									if (File.Exists(path))
									{
										string name = Path.GetFileName(path);
										if (!filesInZip.Contains(name))
										{
											zip.AddFile(ZipStorer.Compression.Deflate, path,
												name, "font");
											filesInZip.Add(name);
										}
									}
							}
					}
					xe = doc.DocumentElement["certificate"];
					if (xe != null)
						if (xe.HasAttribute("location") && xe.Attributes["location"].Value == "pfxFile")
							if (xe.HasAttribute("issuerorpath"))
							{
								string path = xe.Attributes["issuerorpath"].Value;
								if (path.Length > 0)
									if (File.Exists(path))
									{
										string name = Path.GetFileName(path);
										if (!filesInZip.Contains(name))
										{
											zip.AddFile(ZipStorer.Compression.Deflate, path,
												name, "certificate");
											filesInZip.Add(name);
										}
									}
							}
				}
			}
		}

		/// <summary>
		/// An empty name reaches Load as "", which does nothing; any other name becomes folder\name
		/// plus ProfilesExtension.
		/// </summary>
		public void LoadProfile(string name)
		{
			if (name.Length > 0)
			{
				string path = ProfilesFolder;
				if (!path.EndsWith("\\"))
					path += "\\";
				name = path + name + ProfilesExtension;
			}
			Load(name);
		}

		/// <summary>
		/// An empty name reaches Save as "", which writes nothing.
		/// </summary>
		public void SaveProfile(string name)
		{
			if (name.Length > 0)
			{
				string path = ProfilesFolder;
				if (!path.EndsWith("\\"))
					path += "\\";
				name = path + name + ProfilesExtension;
			}
			Save(name);
		}

		/// <summary>
		/// File.Delete does not throw when the file is already gone.
		/// </summary>
		public void DeleteProfile(string name)
		{
			if (name.Length > 0)
			{
				string path = ProfilesFolder;
				if (!path.EndsWith("\\"))
					path += "\\";
				name = path + name + ProfilesExtension;
				File.Delete(name);
			}
		}

		/// <summary>
		/// File.Move throws if the old profile is missing or the new name already exists.
		/// </summary>
		public void RenameProfile(string oldName, string newName)
		{
			if (oldName.Length > 0 && newName.Length > 0)
			{
				string path = ProfilesFolder;
				if (!path.EndsWith("\\"))
					path += "\\";
				File.Move(path + oldName + ProfilesExtension, path + newName + ProfilesExtension);
			}
		}
	}
}
