/*
 * Exercises PDFSign end to end on small PDFs written with iTextSharp. Each test configures a
 * PDFSign, usually through Signer with the shared PFX, signs a fresh document, and reopens the
 * output with PdfReader to check the signature field, its appearance streams, certification level,
 * encryption or time stamp. SignAndVerify is the common path and returns the reader for further
 * checks. The store tests install certificates with the certmgr tool before PDFSign looks them up.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using iTextSharp.text;
using iTextSharp.text.pdf;
using PDFSign;
using Xunit;

namespace Security.Tests
{
    public class PdfSignTests
    {
        /// <summary>
        /// Each page carries one paragraph "Page i"; a password is used as both user and owner
        /// password with 128-bit encryption and printing allowed.
        /// </summary>
        static string MakePdf(int pages, string password = null)
        {
            string path = Fixtures.Temp("in.pdf");
            Document doc = new Document();
            PdfWriter writer = PdfWriter.GetInstance(doc, new FileStream(path, FileMode.Create));
            if (password != null)
                writer.SetEncryption(PdfWriter.STRENGTH128BITS, password, password, PdfWriter.AllowPrinting);
            doc.Open();
            for (int i = 1; i <= pages; i++)
            {
                doc.NewPage();
                doc.Add(new Paragraph("Page " + i));
            }
            doc.Close();
            return path;
        }

        static PDFSign.PDFSign Signer()
        {
            PDFSign.PDFSign sign = new PDFSign.PDFSign();
            // Each call writes a new copy of the shared PFX to its own temporary folder.
            sign.CertificateSettings = new CertificateSettings(Fixtures.PfxFile(), Fixtures.PfxPassword);
            return sign;
        }

        // Signs, then checks that the output holds one signature over the whole document that verifies.
        static PdfReader SignAndVerify(PDFSign.PDFSign sign, string input, string password = null)
        {
            string output = Fixtures.Temp("out.pdf");
            sign.Sign(input, output, password);
            // An encrypted output is reopened with the same password as bytes.
            PdfReader reader = password == null ? new PdfReader(output) : new PdfReader(output, Encoding.ASCII.GetBytes(password));
            string name = Assert.Single(reader.AcroFields.GetSignatureNames());
            Assert.True(reader.AcroFields.SignatureCoversWholeDocument(name));
            Assert.True(reader.AcroFields.VerifySignature(name).Verify());
            return reader;
        }

        static string PageText(PdfReader reader, int page)
        {
            // ISO-8859-1 maps each byte of the raw content stream to one character, so PDF string
            // literals can be searched as text.
            return Encoding.GetEncoding("ISO-8859-1").GetString(reader.GetPageContent(page));
        }

        [Fact]
        public void SignsWithPfxInvisiblyAndInTrialModeEvenWhenUnlockedByAnUnlistedCaller()
        {
            // Unlock is called with true from this test assembly, yet the assertions below expect
            // the trial notice on every page.
            PDFSign.PDFSign.Unlock(true);
            PDFSign.PDFSign sign = Signer();
            // The issued PFX makes issuer and subject differ, so the Name check shows the signer's
            // subject is used.
            sign.CertificateSettings = new CertificateSettings(Fixtures.IssuedPfxFile("Test Signer"), Fixtures.PfxPassword);
            sign.Pdfa = false;
            sign.HashAlgorithm = PDFSign.PDFSign.Hash.SHA256;

            PdfReader reader = SignAndVerify(sign, MakePdf(2));

            string name = reader.AcroFields.GetSignatureNames()[0];
            Assert.Equal("CN=Test Signer", reader.AcroFields.GetSignatureDictionary(name).GetAsString(PdfName.Name).ToUnicodeString());
            // Only the first six characters are compared, which ignores any suffix after the
            // digest name.
            Assert.Equal("SHA256", reader.AcroFields.VerifySignature(name).GetHashAlgorithm().Substring(0, 6));
            // Field positions are page, llx, lly, urx, ury; index 3 minus index 1 is the width,
            // which is zero for an invisible signature.
            Assert.Equal(0f, reader.AcroFields.GetFieldPositions(name)[3] - reader.AcroFields.GetFieldPositions(name)[1]);
            for (int page = 1; page <= 2; page++)
                Assert.Contains("(Signed by an unregistered copy of PDFSign)", PageText(reader, page));
        }

        [Fact]
        public void VisibleSignatureOnTheLastPageOrOnAllPages()
        {
            // A 20 by 10 pixel PNG serves as the appearance image.
            string image = Fixtures.Temp("logo.png");
            using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(20, 10))
                bitmap.Save(image, System.Drawing.Imaging.ImageFormat.Png);
            PDFSign.PDFSign sign = Signer();
            sign.SignatureVisible = true;
            sign.AppearanceSettings.Pages = AppearanceSettings.pages.last;
            sign.AppearanceSettings.ImagePath = image;
            sign.AppearanceSettings.TextAlign = AppearanceSettings.SignatureTextAlign.right;
            sign.AppearanceSettings.StatusImage = true;

            PdfReader reader = SignAndVerify(sign, MakePdf(3));
            float[] position = reader.AcroFields.GetFieldPositions(reader.AcroFields.GetSignatureNames()[0]);
            // Index 0 is the page number, so the field sits on page 3, the last one.
            Assert.Equal(3f, position[0]);
            // The width, urx minus llx, must exceed 100 points for the default box.
            Assert.True(position[3] - position[1] > 100);

            sign.AppearanceSettings.Pages = AppearanceSettings.pages.all;
            sign.AppearanceSettings.Position = AppearanceSettings.position.custom;
            sign.AppearanceSettings.CustomPosition = new System.Drawing.RectangleF(10, 10, 80, 30);
            sign.Pdfa = false;
            reader = SignAndVerify(sign, MakePdf(3));
            // The date shown in the appearance is today's in yyyy.MM.dd form, drawn with Tj.
            Assert.Contains("(" + DateTime.Now.ToString("yyyy.MM.dd") + ")Tj", N2(reader));
            position = reader.AcroFields.GetFieldPositions(reader.AcroFields.GetSignatureNames()[0]);
            // With pages.all the signature field itself is placed on page 1.
            Assert.Equal(1f, position[0]);
            // CustomPosition is in millimetres: 10 mm is 10 * 72 / 25.4 ≈ 28.35 points, compared
            // here at zero decimal places.
            Assert.Equal(10 * 72f / 25.4f, position[1], 0);
            for (int page = 2; page <= 3; page++)
                Assert.Contains(" Do", PageText(reader, page));

            // right-to-left text aligned right sits where left-to-right text aligned right does
            string[] leftToRight = TextLineStarts(reader);
            Assert.NotEmpty(leftToRight);
            sign.AppearanceSettings.Right2LeftText = true;
            // All other settings stay as in the second signing, so only the text direction differs
            // between the two runs.
            Assert.Equal(leftToRight, TextLineStarts(SignAndVerify(sign, MakePdf(3))));
        }

        // The content of the signature's layer n2
        static string N2(PdfReader reader)
        {
            // Walks the widget's normal appearance to its FRM XObject and from there to the n2
            // layer, which holds the appearance's text.
            PdfDictionary frm = reader.AcroFields.GetFieldItem(reader.AcroFields.GetSignatureNames()[0]).GetWidget(0)
                .GetAsDict(PdfName.Ap).GetAsStream(PdfName.N).GetAsDict(PdfName.Resources).GetAsDict(PdfName.Xobject).GetAsStream(new PdfName("FRM"));
            PrStream n2 = (PrStream)frm.GetAsDict(PdfName.Resources).GetAsDict(PdfName.Xobject).GetAsStream(new PdfName("n2"));
            return Encoding.ASCII.GetString(PdfReader.GetStreamBytes(n2));
        }

        // The x of each text line in the signature's layer n2
        static string[] TextLineStarts(PdfReader reader)
        {
            // Captures x from each "1 0 0 1 x y Tm" text matrix in n2, in drawing order.
            return System.Text.RegularExpressions.Regex.Matches(N2(reader), @"1 0 0 1 (\S+) \S+ Tm")
                .Cast<System.Text.RegularExpressions.Match>().Select(m => m.Groups[1].Value).ToArray();
        }

        [Fact]
        public void CertifiesTheDocument()
        {
            PDFSign.PDFSign sign = Signer();
            sign.CertifyDocument = PDFSign.PDFSign.Certify.formFill;

            // formFill must give iText's CERTIFIED_FORM_FILLING level.
            Assert.Equal(PdfSignatureAppearance.CERTIFIED_FORM_FILLING, SignAndVerify(sign, MakePdf(1)).GetCertificationLevel());
        }

        [Fact]
        public void EncryptsWithAes128AndThePermissionsChosen()
        {
            PDFSign.PDFSign sign = Signer();
            sign.EncryptDocument = true;
            sign.SecuritySettings.Level = SecuritySettings.EncLevel.aes128;
            sign.SecuritySettings.Password = "owner";
            // print and form must map to AllowPrinting and AllowFillIn, while copy stays off.
            sign.SecuritySettings.Permission = SecuritySettings.Permissions.print | SecuritySettings.Permissions.form;
            string output = Fixtures.Temp("out.pdf");
            sign.Sign(MakePdf(1), output, null);

            // The output opens without any password and with restricted permissions, which
            // IsOpenedWithFullPermissions confirms.
            PdfReader reader = new PdfReader(output);
            Assert.True(reader.IsEncrypted());
            Assert.False(reader.IsOpenedWithFullPermissions);
            // The AESV2 crypt filter name in the raw file marks AES-128 encryption.
            Assert.Contains("/AESV2", Encoding.ASCII.GetString(File.ReadAllBytes(output)));
            // Masking keeps only the print, fill-in and copy bits, so other permission bits do not
            // affect the comparison.
            Assert.Equal(PdfWriter.AllowPrinting | PdfWriter.AllowFillIn, reader.Permissions & (PdfWriter.AllowPrinting | PdfWriter.AllowFillIn | PdfWriter.AllowCopy));
        }

        [Fact]
        public void TimeStampsThroughTheServer()
        {
            PDFSign.PDFSign sign = Signer();
            sign.ApplyTimeStamp = true;
            sign.TimeStampSettings.Url = Fixtures.TsaUrl;
            sign.TimeStampSettings.Algorythm = "SHA256";
            sign.TimeStampSettings.Nonce = true;

            PdfReader reader = SignAndVerify(sign, MakePdf(1));
            // A non-null TimeStampToken shows the server's token is embedded in the signature.
            Assert.NotNull(reader.AcroFields.VerifySignature(reader.AcroFields.GetSignatureNames()[0]).TimeStampToken);
        }

        [Fact]
        public void SignsAPasswordProtectedDocument()
        {
            // "open" unlocks the input, and the output must still be encrypted and open with the
            // same password.
            Assert.True(SignAndVerify(Signer(), MakePdf(1, "open"), "open").IsEncrypted());
        }

        [Fact]
        public void SelfSignedCertificateSignsFromPfxAndIsFoundInTheStore()
        {
            SelfSignedCertificate cert = new SelfSignedCertificate();
            // A unique CN makes sure GetCert finds this certificate rather than one left in the
            // store by an earlier run.
            cert.CN = "Self Signer " + Guid.NewGuid().ToString("N");
            cert.O = "Tests"; cert.OU = ""; cert.T = ""; cert.E = ""; cert.C = "US"; cert.FriendlyName = "";
            cert.ValidFrom = DateTime.Now.AddDays(-1);
            cert.ValidTo = DateTime.Now.AddYears(1);
            cert.KeySize = SignLib.Certificates.KeySize.KeySize2048Bit;
            cert.Algorithm = SignLib.Certificates.SignatureAlgorithm.SHA256WithRSA;
            string pfx = Fixtures.Temp("self.pfx");
            // The certificate is first used from the PFX file, then saved in the store and looked
            // up by subject.
            cert.SaveAsPfx(pfx, "pw");
            PDFSign.PDFSign sign = new PDFSign.PDFSign();
            sign.CertificateSettings = new CertificateSettings(pfx, "pw");
            SignAndVerify(sign, MakePdf(1));

            cert.SaveInStore();
            System.Security.Cryptography.X509Certificates.X509Certificate2 found =
                PDFSign.PDFSign.GetCert(CertificateSettings.certificateStore.currentUser, "CN=" + cert.CN + ", O=Tests");
            Assert.Contains(cert.CN, found.Subject);
        }

        [Fact]
        public void SignsWithACertificateFromTheStoreFoundByItsIssuer()
        {
            // a new name, so that certificates left in the store by earlier runs are not found instead;
            // Mono's store loses a key one of whose numbers starts with a zero byte, so such keys are made again
            byte[] data;
            do
                data = Fixtures.MakePfx("Store Signer " + Guid.NewGuid().ToString("N"));
            while (KeyHasALeadingZero(data));
            string pfx = Fixtures.Temp("store.pfx");
            File.WriteAllBytes(pfx, data);
            System.Security.Cryptography.X509Certificates.X509Certificate2 cert =
                new System.Security.Cryptography.X509Certificates.X509Certificate2(data, Fixtures.PfxPassword);
            string cer = Fixtures.Temp("signer.cer");
            // Only the public certificate goes into the .cer file; the private key is imported
            // from the PFX in the next step.
            File.WriteAllBytes(cer, cert.RawData);
            // certmgr adds the certificate to the current user's My store, then imports the
            // matching private key from the PFX; both must exit with code 0.
            Assert.Equal(0, Run("certmgr", "-add -c My " + cer));
            Assert.Equal(0, Run("certmgr", "-importKey -c -p " + Fixtures.PfxPassword + " My " + pfx));
            PDFSign.PDFSign sign = new PDFSign.PDFSign();
            // a PIN is for keys on tokens and leaves this software key as it is
            sign.CertificateSettings = new CertificateSettings(CertificateSettings.certificateStore.currentUser, cert.Issuer, "1234");

            SignAndVerify(sign, MakePdf(1));
        }

        static bool KeyHasALeadingZero(byte[] pfx)
        {
            // Exportable is needed so ExportParameters(true) can return the private numbers.
            System.Security.Cryptography.RSAParameters key = ((System.Security.Cryptography.RSA)new System.Security.Cryptography.X509Certificates.X509Certificate2(
                pfx, Fixtures.PfxPassword, System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.Exportable).PrivateKey).ExportParameters(true);
            // A key is rejected when any of its private numbers has a zero first byte.
            return new[] { key.D, key.P, key.Q, key.DP, key.DQ, key.InverseQ }.Any(number => number[0] == 0);
        }

        static int Run(string program, string arguments)
        {
            // Output is redirected and read to the end before WaitForExit, so a full output pipe
            // cannot block the child process.
            System.Diagnostics.Process process = System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
