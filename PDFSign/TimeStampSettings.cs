/*
 * Holds the connection options for a timestamp server (URL, optional user and password, policy,
 * hash algorithm name and nonce flag). It saves and loads them in a registry key or a timestamp
 * child element, with the password passed through Crypting.
 */
using System.Xml;
using Microsoft.Win32;

namespace PDFSign {
	public class TimeStampSettings {
		public string Url { get; set; }
		public bool Authentication { get; set; }
		public string User { get; set; }
		public string Password { get; set; }
		public string Policy { get; set; }
		public string Algorythm { get; set; }
		public bool Nonce { get; set; }

		public TimeStampSettings() {
			Url = "http://ca.signfiles.com/TSAServer.aspx";
			Authentication = false;
			User = "";
			Password = "";
			Policy = "";
			Algorythm = "SHA1";
			Nonce = false;
		}

		/// <summary>
		/// User is stored as plain text; only the password is encrypted.
		/// </summary>
		public void SaveToRegistry(RegistryKey rk) {
			rk.SetValue("url", Url);
			rk.SetValue("auth", Authentication ? "yes" : "no");
			rk.SetValue("policy", Policy);
			rk.SetValue("user", User);
			rk.SetValue("password", Crypting.Crypt(Password));
			rk.SetValue("algorythm", Algorythm);
			rk.SetValue("nonce", Nonce ? "yes" : "no");
		}

		public void LoadFromRegistry(RegistryKey rk) {
			// A missing url keeps the current Url, such as the constructor default, but every
			// other missing value becomes "" or false. A missing algorythm therefore gives ""
			// rather than "SHA1".
			Url = rk.GetValue("url", Url).ToString();
			Authentication = rk.GetValue("auth", "").ToString() == "yes";
			Policy = rk.GetValue("policy", "").ToString();
			User = rk.GetValue("user", "").ToString();
			Password = Crypting.Decrypt(rk.GetValue("password", "").ToString());
			Algorythm = rk.GetValue("algorythm", "").ToString();
			Nonce = rk.GetValue("nonce", "").ToString() == "yes";
		}

		public void SaveToXmlElement(XmlElement parent) {
			XmlElement xx = parent["timestamp"];
			if (xx == null) {
				xx = parent.OwnerDocument.CreateElement("timestamp");
				parent.AppendChild(xx);
			}
			PDFSign.AddAttribute(xx, "url", Url);
			PDFSign.AddAttribute(xx, "auth", Authentication ? "yes" : "no");
			PDFSign.AddAttribute(xx, "policy", Policy);
			PDFSign.AddAttribute(xx, "user", User);
			PDFSign.AddAttribute(xx, "password", Crypting.Crypt(Password));
			PDFSign.AddAttribute(xx, "algorythm", Algorythm);
			PDFSign.AddAttribute(xx, "nonce", Nonce ? "yes" : "no");
		}

		public void LoadFromXmlElement(XmlElement parent) {
			XmlElement xx = parent["timestamp"];
			if (xx != null) {
				// Unlike the registry load, a missing url becomes "" here, and nothing changes
				// when there is no timestamp child.
				Url = PDFSign.GetAttributeValue(xx, "url", "");
				Authentication = PDFSign.GetAttributeValue(xx, "auth", "") == "yes";
				Policy = PDFSign.GetAttributeValue(xx, "policy", "");
				User = PDFSign.GetAttributeValue(xx, "user", "");
				Password = Crypting.Decrypt(PDFSign.GetAttributeValue(xx, "password", ""));
				Algorythm = PDFSign.GetAttributeValue(xx, "algorythm", "");
				Nonce = PDFSign.GetAttributeValue(xx, "nonce", "") == "yes";
			}
		}

	}
}
