/*
 * Holds the PDF encryption options (whether to encrypt, whether the password is an owner password,
 * the password itself, the cipher level and the allowed permissions). It saves and loads them in a
 * registry key or a security child element. Numbers are stored as decimal strings, and the
 * password goes through Crypting.
 */
using Microsoft.Win32;
using System.Xml;

namespace PDFSign {
	public class SecuritySettings {
		public bool Encrypt { get; set; }
		public bool OwnerPassword { get; set; }
		public string Password { get; set; }
		public EncLevel Level { get; set; }
		public Permissions Permission { get; set; }

		public enum EncLevel { rc40, rc128, aes128 }
		/// <summary>
		/// Bit values that combine with |; a combination is stored as its integer sum, so
		/// print|copy is 3.
		/// </summary>
		public enum Permissions { none = 0x00, print = 0x01, copy = 0x02, accesibility = 0x04, form = 0x08, assembly = 0x10 }

		public SecuritySettings() {
			Encrypt = false;
			OwnerPassword = true;
			Password = "";
			Level = EncLevel.aes128;
			Permission = Permissions.none;
		}

		public void SaveToRegistry(RegistryKey rk) {
			rk.SetValue("encryption", Encrypt ? "yes" : "no");
			rk.SetValue("owner", OwnerPassword ? "yes" : "no");
			rk.SetValue("password", Crypting.Crypt(Password));
			rk.SetValue("level", ((int)Level).ToString());
			rk.SetValue("permissions", ((int)Permission).ToString());
		}

		/// <summary>
		/// Values are read as strings and parsed with int.Parse, so a non-numeric entry throws
		/// FormatException. The "level" fallback 2 is aes128 and the "owner" fallback is yes,
		/// matching the constructor defaults.
		/// </summary>
		public void LoadFromRegistry(RegistryKey rk) {
			Encrypt = rk.GetValue("encryption", "no").ToString() == "yes";
			OwnerPassword = rk.GetValue("owner", "yes").ToString() == "yes";
			Password = Crypting.Decrypt(rk.GetValue("password", "").ToString());
			Level = (EncLevel)int.Parse(rk.GetValue("level", "2").ToString());
			Permission = (Permissions)int.Parse(rk.GetValue("permissions", "0").ToString());
		}

		public void SaveToXmlElement(XmlElement parent) {
			XmlElement xx = parent["security"];
			if (xx == null) {
				xx = parent.OwnerDocument.CreateElement("security");
				parent.AppendChild(xx);
			}
			PDFSign.AddAttribute(xx, "encryption", Encrypt ? "yes" : "no");
			PDFSign.AddAttribute(xx, "owner", OwnerPassword ? "yes" : "no");
			PDFSign.AddAttribute(xx, "password", Crypting.Crypt(Password));
			PDFSign.AddAttribute(xx, "level", ((int)Level).ToString());
			PDFSign.AddAttribute(xx, "permissions", ((int)Permission).ToString());
		}

		/// <summary>
		/// Leaves all properties unchanged when there is no security child.
		/// </summary>
		public void LoadFromXmlElement(XmlElement parent) {
			XmlElement xx = parent["security"];
			if (xx != null) {
				Encrypt = PDFSign.GetAttributeValue(xx, "encryption", "no") == "yes";
				OwnerPassword = PDFSign.GetAttributeValue(xx, "owner", "yes") == "yes";
				Password = Crypting.Decrypt(PDFSign.GetAttributeValue(xx, "password", ""));
				Level = (EncLevel)int.Parse(PDFSign.GetAttributeValue(xx, "level", "2"));
				Permission = (Permissions)int.Parse(PDFSign.GetAttributeValue(xx, "permissions", "0"));
			}
		}

	}
}
