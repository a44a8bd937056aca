/*
 * Holds the options that shape a visible signature (which pages, where, image, font, text content
 * and labels) and copies them to and from a registry key or an appearance child element of an XML
 * settings node. The constructor sets the defaults, and the four Save/Load methods write and read
 * each property under the same key names in both stores. Enums are kept as integers, booleans as
 * "yes"/"no", and floats pass through FloatToString and StringToFloat, so the text uses a '.'
 * decimal point whatever the machine's culture. Loading from the registry overwrites every
 * property, while loading from XML does so only when the appearance element exists.
 */
using System;
using System.Drawing;
using Microsoft.Win32;
using System.Xml;
using System.Globalization;

namespace PDFSign {
	public class AppearanceSettings {
		public pages Pages { get; set; }
		public position Position { get; set; }
		public RectangleF CustomPosition { get; set; }
		public bool LargeBox { get; set; }
		public string ImagePath { get; set; }
		public imageTextRelation ImageTextRelation { get; set; }
		public bool StatusImage { get; set; }
		public bool CustomFont { get; set; }
		public string FontName { get; set; }
		public float FontSize { get; set; }
		public bool Right2LeftText { get; set; }
		public signatureBox SignatureBox { get; set; }
		public string DateFormat { get; set; }
		public string CustomText { get; set; }
		public bool UseCustomText { get; set; }
		public bool Labels { get; set; }
		public string LabelSigner { get; set; }
		public string LabelLocation { get; set; }
		public string LabelReason { get; set; }
		public string LabelDate { get; set; }
		public SignatureTextAlign TextAlign { get; set; }

		public enum pages { first, last, all }
		public enum position { topRight, topMiddle, topLeft, bottomRight, bottomMiddle, bottomLeft, custom }
		public enum imageTextRelation { imageAndText, imageAsBackground, imageOnly }
		/// <summary>
		/// Bit flags that choose the signature text and combine with |. The constructor default
		/// signer|location|reason|date is 1+2+4+8 = 15, which is also the fallback both Load
		/// methods use for "content".
		/// </summary>
		[Flags]
		public enum signatureBox { signer = 0x01, location = 0x02, reason = 0x04, date = 0x08, subject = 0x10, custom = 0x20 }
		public enum SignatureTextAlign { left, center, right, justify }

		public AppearanceSettings() {
			Pages = pages.first;
			Position = position.bottomRight;
			CustomPosition = RectangleF.Empty;
			LargeBox = false;
			ImagePath = "";
			ImageTextRelation = imageTextRelation.imageAndText;
			StatusImage = false;
			CustomFont = false;
			FontName = "Helvetica";
			FontSize = 8;
			Right2LeftText = false;
			SignatureBox = signatureBox.signer | signatureBox.location | signatureBox.reason | signatureBox.date;
			DateFormat = "yyyy.MM.dd";
			CustomText = "";
			UseCustomText = false;
			Labels = false;
			LabelSigner = Properties.Resources.signedBy;
			LabelLocation = Properties.Resources.location;
			LabelReason = Properties.Resources.reas;
			LabelDate = Properties.Resources.date;
			TextAlign = SignatureTextAlign.left;
		}

		/// <summary>
		/// Formats with the invariant culture, so 12.5 is written as "12.5" even where the local
		/// decimal separator is a comma; StringToFloat reads it back the same way.
		/// </summary>
		public string FloatToString(float f) {
			return f.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Parses invariant text allowing only digits and a decimal point. On failure (empty text,
		/// a sign, an exponent or group separators) TryParse leaves ret at 0, so "8.5" gives 8.5
		/// and "-3" gives 0.
		/// </summary>
		public float StringToFloat(string s) {
			float ret = 0;
			float.TryParse(s, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out ret);
			return ret;
		}

		/// <summary>
		/// Enums and SignatureBox are written as ints, which SetValue stores as DWORD values;
		/// LoadFromRegistry relies on that because it unboxes them straight to the enum types. The
		/// custom rectangle is flattened to "left;top;width;height", so (10, 20, 150.5, 40) becomes
		/// "10;20;150.5;40".
		/// </summary>
		public void SaveToRegistry(RegistryKey rk) {
			rk.SetValue("pages", (int)Pages);
			rk.SetValue("position", (int)Position);
			rk.SetValue("align", (int)TextAlign);
			rk.SetValue("custom-position", FloatToString(CustomPosition.Left) + ";" + FloatToString(CustomPosition.Top) + ";" + FloatToString(CustomPosition.Width) + ";" + FloatToString(CustomPosition.Height));
			rk.SetValue("large-box", LargeBox ? "yes" : "no");
			rk.SetValue("image-path", ImagePath);
			rk.SetValue("image-text", (int)ImageTextRelation);
			rk.SetValue("status-image", StatusImage ? "yes" : "no");
			rk.SetValue("custom-font", CustomFont ? "yes" : "no");
			rk.SetValue("font-name", FontName);
			rk.SetValue("font-size", FloatToString(FontSize));
			rk.SetValue("right-to-left", Right2LeftText ? "yes" : "no");
			rk.SetValue("content", (int)SignatureBox);
			rk.SetValue("date-format", DateFormat);
			rk.SetValue("custom-text", CustomText);
			rk.SetValue("use-custom-text", UseCustomText ? "yes" : "no");
			rk.SetValue("labels", Labels ? "yes" : "no");
			rk.SetValue("label-signer", LabelSigner);
			rk.SetValue("label-location", LabelLocation);
			rk.SetValue("label-reason", LabelReason);
			rk.SetValue("label-date", LabelDate);
		}

		public void LoadFromRegistry(RegistryKey rk) {
			// GetValue returns a boxed int for a DWORD value, which unboxes directly to the enum;
			// a value stored as a string would throw InvalidCastException here. Missing values
			// give 0, i.e. pages.first, position.topRight and left alignment, not the
			// constructor's bottomRight.
			Pages = (pages)rk.GetValue("pages", 0);
			Position = (position)rk.GetValue("position", 0);
			TextAlign = (SignatureTextAlign)rk.GetValue("align", 0);
			// Reset first so that a missing, empty or malformed value leaves an empty rectangle
			// rather than the previous one. Only exactly four ';'-separated parts are accepted,
			// and each is parsed by StringToFloat.
			CustomPosition = Rectangle.Empty;
			string cp = rk.GetValue("custom-position", "").ToString();
			if (cp.Length > 0) {
				string[] pos = cp.Split(new char[] { ';' });
				if (pos.Length == 4) {
					CustomPosition = new RectangleF(StringToFloat(pos[0]), StringToFloat(pos[1]), StringToFloat(pos[2]), StringToFloat(pos[3]));
				}
			}
			LargeBox = rk.GetValue("large-box", "no").ToString() == "yes";
			ImagePath = rk.GetValue("image-path", "").ToString();
			ImageTextRelation = (imageTextRelation)rk.GetValue("image-text", 0);
			StatusImage = rk.GetValue("status-image", "no").ToString() == "yes";
			CustomFont = rk.GetValue("custom-font", "no").ToString() == "yes";
			FontName = rk.GetValue("font-name", "Helvetica").ToString();
			// A missing value falls back to "8"; text that does not parse becomes 0 through
			// StringToFloat.
			FontSize = StringToFloat(rk.GetValue("font-size", "8").ToString());
			Right2LeftText = rk.GetValue("right-to-left", "no").ToString() == "yes";
			SignatureBox = (signatureBox)rk.GetValue("content", 15);
			DateFormat = rk.GetValue("date-format", "yyyy.MM.dd").ToString();
			CustomText = rk.GetValue("custom-text", "").ToString();
			UseCustomText = rk.GetValue("use-custom-text", "no").ToString() == "yes";
			Labels = rk.GetValue("labels", "no").ToString() == "yes";
			// Missing labels fall back to these literal texts, not to the resource strings the
			// constructor uses.
			LabelSigner = rk.GetValue("label-signer", "Signed by").ToString();
			LabelLocation = rk.GetValue("label-location", "Location").ToString();
			LabelReason = rk.GetValue("label-reason", "Reason").ToString();
			LabelDate = rk.GetValue("label-date", "Date").ToString();
		}

		public void SaveToXmlElement(XmlElement parent) {
			// Reuses the first existing appearance child if there is one, so repeated saves into
			// the same parent target one element instead of adding another.
			XmlElement xx = parent["appearance"];
			if (xx == null) {
				xx = parent.OwnerDocument.CreateElement("appearance");
				parent.AppendChild(xx);
			}
			PDFSign.AddAttribute(xx, "pages", ((int)Pages).ToString());
			PDFSign.AddAttribute(xx, "position", ((int)Position).ToString());
			PDFSign.AddAttribute(xx, "align", ((int)TextAlign).ToString());
			PDFSign.AddAttribute(xx, "custom-position", FloatToString(CustomPosition.Left) + ";" + FloatToString(CustomPosition.Top) + ";" + FloatToString(CustomPosition.Width) + ";" + FloatToString(CustomPosition.Height));
			PDFSign.AddAttribute(xx, "large-box", LargeBox ? "yes" : "no");
			PDFSign.AddAttribute(xx, "image-path", ImagePath);
			PDFSign.AddAttribute(xx, "image-text", ((int)ImageTextRelation).ToString());
			PDFSign.AddAttribute(xx, "status-image", StatusImage ? "yes" : "no");
			PDFSign.AddAttribute(xx, "custom-font", CustomFont ? "yes" : "no");
			PDFSign.AddAttribute(xx, "font-name", FontName);
			PDFSign.AddAttribute(xx, "font-size", FloatToString(FontSize));
			PDFSign.AddAttribute(xx, "right-to-left", Right2LeftText ? "yes" : "no");
			PDFSign.AddAttribute(xx, "content", ((int)SignatureBox).ToString());
			PDFSign.AddAttribute(xx, "date-format", DateFormat);
			PDFSign.AddAttribute(xx, "custom-text", CustomText);
			PDFSign.AddAttribute(xx, "use-custom-text", UseCustomText ? "yes" : "no");
			PDFSign.AddAttribute(xx, "labels", Labels ? "yes" : "no");
			PDFSign.AddAttribute(xx, "label-signer", LabelSigner);
			PDFSign.AddAttribute(xx, "label-location", LabelLocation);
			PDFSign.AddAttribute(xx, "label-reason", LabelReason);
			PDFSign.AddAttribute(xx, "label-date", LabelDate);
		}

		/// <summary>
		/// Does nothing when the parent has no appearance child, which leaves current values in
		/// place. Integer attributes go through int.Parse, so a non-numeric value throws
		/// FormatException, while floats go through StringToFloat and become 0 instead.
		/// </summary>
		public void LoadFromXmlElement(XmlElement parent) {
			XmlElement xx = parent["appearance"];
			if (xx != null) {
				Pages = (pages)int.Parse(PDFSign.GetAttributeValue(xx, "pages", "0"));
				Position = (position)int.Parse(PDFSign.GetAttributeValue(xx, "position", "0"));
				TextAlign = (SignatureTextAlign)int.Parse(PDFSign.GetAttributeValue(xx, "align", "0"));
				CustomPosition = Rectangle.Empty;
				string cp = PDFSign.GetAttributeValue(xx, "custom-position", "");
				if (cp.Length > 0) {
					string[] pos = cp.Split(new char[] { ';' });
					if (pos.Length == 4) {
						CustomPosition = new RectangleF(StringToFloat(pos[0]), StringToFloat(pos[1]), StringToFloat(pos[2]), StringToFloat(pos[3]));
					}
				}
				LargeBox = PDFSign.GetAttributeValue(xx, "large-box", "no") == "yes";
				ImagePath = PDFSign.GetAttributeValue(xx, "image-path", "");
				ImageTextRelation = (imageTextRelation)int.Parse(PDFSign.GetAttributeValue(xx, "image-text", "0"));
				StatusImage = PDFSign.GetAttributeValue(xx, "status-image", "no") == "yes";
				CustomFont = PDFSign.GetAttributeValue(xx, "custom-font", "no") == "yes";
				FontName = PDFSign.GetAttributeValue(xx, "font-name", "Helvetica");
				FontSize = StringToFloat(PDFSign.GetAttributeValue(xx, "font-size", "8"));
				Right2LeftText = PDFSign.GetAttributeValue(xx, "right-to-left", "no") == "yes";
				SignatureBox = (signatureBox)int.Parse(PDFSign.GetAttributeValue(xx, "content", "15"));
				DateFormat = PDFSign.GetAttributeValue(xx, "date-format", "yyyy.MM.dd");
				CustomText = PDFSign.GetAttributeValue(xx, "custom-text", "");
				UseCustomText = PDFSign.GetAttributeValue(xx, "use-custom-text", "no") == "yes";
				Labels = PDFSign.GetAttributeValue(xx, "labels", "no") == "yes";
				LabelSigner = PDFSign.GetAttributeValue(xx, "label-signer", "Signed by");
				LabelLocation = PDFSign.GetAttributeValue(xx, "label-location", "Location");
				LabelReason = PDFSign.GetAttributeValue(xx, "label-reason", "Reason");
				LabelDate = PDFSign.GetAttributeValue(xx, "label-date", "Date");
			}
		}

	}
}
