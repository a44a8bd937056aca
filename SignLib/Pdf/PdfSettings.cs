using System;

namespace SignLib.Pdf
{
    public enum SignatureTextAlign
    {
        Left,
        Center,
        Right,
        Justify
    }

    public enum SignaturePosition
    {
        TopLeft,
        TopMiddle,
        TopRight,
        BottomLeft,
        BottomMiddle,
        BottomRight
    }

    public enum SignatureImageType
    {
        ImageAndText,
        ImageAsBackground,
        ImageWithNoText
    }

    public enum TextDirection
    {
        left2right,
        right2left
    }

    /// <summary>
    /// The standard PDF fonts, in the order of PdfSignature's font names
    /// </summary>
    public enum FontName
    {
        Courier,
        CourierBold,
        CourierOblique,
        CourierBoldOblique,
        Helvetica,
        HelveticaBold,
        HelveticaOblique,
        HelveticaBoldOblique,
        TimesRoman,
        TimesBold,
        TimesItalic,
        TimesBoldItalic,
        Symbol,
        ZapfDingbats
    }

    public enum CertifyMethod
    {
        NoChangesAllowed,
        FormFilling,
        AnnotationsAndFormFilling
    }

    public enum PdfEncryptionMethod
    {
        PasswordSecurity
    }

    public enum PdfEncryptionAlgorithm
    {
        StandardEncryption40BitRC4,
        StandardEncryption128BitRC4,
        EnhancedEncryption128BitAES
    }

    [Flags]
    public enum PdfDocumentRestrictions
    {
        AllowNone = 0,
        AllowPrinting = 0x01,
        AllowContentCopying = 0x02,
        AllowContentCopyingForAccessibility = 0x04,
        AllowFillingOfFormFields = 0x08,
        AllowDocumentAssembly = 0x10
    }

    /// <summary>
    /// Encryption applied while signing; nothing is encrypted while EncryptionMethod is unset
    /// </summary>
    public class PdfEncryption
    {
        public PdfEncryptionMethod? EncryptionMethod { get; set; }
        public PdfEncryptionAlgorithm EncryptionAlgorithm { get; set; }
        public PdfDocumentRestrictions DocumentRestrictions { get; set; }
        public string OwnerPassword { get; set; }
        public string UserPassword { get; set; }
    }

    public class PdfDocumentProperties
    {
        /// <summary>
        /// The password that opens a protected document
        /// </summary>
        public string Password { get; set; }
        public int NumberOfPages { get; internal set; }
    }
}
