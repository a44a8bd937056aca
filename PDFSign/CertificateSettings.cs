/*
 * Records where the signing certificate comes from, either a Windows certificate store with an
 * issuer or a PFX file path, together with its password or PIN. It saves and loads that choice in
 * a registry key or in a certificate child element. Enums are stored by member name, and the
 * password and PIN pass through Crypting before storage and after reading.
 */
using System;
using System.Xml;
using Microsoft.Win32;

namespace PDFSign {
	public class CertificateSettings {
		public certificateStore Store { get; set; }
		public certificateLocation Location { get; set; }
		public string IssuerOrPath { get; set; }
		public string Password { get; set; }
		public string Pin { get; set; }

		public enum certificateLocation { windowsStore, pfxFile };
		public enum certificateStore { currentUser, localMachine };

		/// <summary>
		/// Leaves Store and Location at their zero members, currentUser and windowsStore, and
		/// leaves all strings null.
		/// </summary>
		public CertificateSettings() {
		}

		public CertificateSettings(certificateStore store, string issuerOrPath, string pin) {
			Store = store;
			Location = certificateLocation.windowsStore;
			IssuerOrPath = issuerOrPath;
			Pin = pin;
		}

		/// <summary>
		/// Store is not set here and stays currentUser.
		/// </summary>
		public CertificateSettings(string path, string password) {
			Location = certificateLocation.pfxFile;
			IssuerOrPath = path;
			Password = password;
		}

		public void SaveToRegistry(RegistryKey rk) {
			rk.SetValue("store", Store.ToString());
			rk.SetValue("location", Location.ToString());
			rk.SetValue("issuerorpath", string.IsNullOrEmpty(IssuerOrPath) ? "" : IssuerOrPath);
			rk.SetValue("password", Crypting.Crypt(Password));
			rk.SetValue("pin", Crypting.Crypt(Pin));
		}

		/// <summary>
		/// Enum.Parse needs a stored member name such as "pfxFile"; a missing value falls back to
		/// "" and makes it throw ArgumentException. An empty IssuerOrPath is turned back into null,
		/// so null and "" both come back as null, while a null Password or Pin comes back as "".
		/// </summary>
		public void LoadFromRegistry(RegistryKey rk) {
			Store = (certificateStore)Enum.Parse(typeof(certificateStore), rk.GetValue("store", "").ToString());
			Location = (certificateLocation)Enum.Parse(typeof(certificateLocation), rk.GetValue("location", "").ToString());
			IssuerOrPath = rk.GetValue("issuerorpath", "").ToString();
			if (IssuerOrPath.Length == 0)
				IssuerOrPath = null;
			Password = Crypting.Decrypt(rk.GetValue("password", "").ToString());
			Pin = Crypting.Decrypt(rk.GetValue("pin", "").ToString());
		}

		public void SaveToXmlElement(XmlElement parent) {
			XmlElement xx = parent["certificate"];
			if (xx == null) {
				xx = parent.OwnerDocument.CreateElement("certificate");
				parent.AppendChild(xx);
			}
			PDFSign.AddAttribute(xx, "store", Store.ToString());
			PDFSign.AddAttribute(xx, "location", Location.ToString());
			PDFSign.AddAttribute(xx, "issuerorpath", string.IsNullOrEmpty(IssuerOrPath) ? "" : IssuerOrPath);
			PDFSign.AddAttribute(xx, "password", Crypting.Crypt(Password));
			PDFSign.AddAttribute(xx, "pin", Crypting.Crypt(Pin));
		}

		public void LoadFromXmlElement(XmlElement parent) {
			XmlElement xx = parent["certificate"];
			if (xx != null) {
				Store = (certificateStore)Enum.Parse(typeof(certificateStore), PDFSign.GetAttributeValue(xx, "store", ""));
				Location = (certificateLocation)Enum.Parse(typeof(certificateLocation), PDFSign.GetAttributeValue(xx, "location", ""));
				IssuerOrPath = PDFSign.GetAttributeValue(xx, "issuerorpath", "");
				if (IssuerOrPath.Length == 0)
					IssuerOrPath = null;
				Password = Crypting.Decrypt(PDFSign.GetAttributeValue(xx, "password", ""));
				Pin = Crypting.Decrypt(PDFSign.GetAttributeValue(xx, "pin", ""));
			}
		}

	}
}
