/*
 * Round-trips PDFSign settings through profile files, a zip export and import, and the registry,
 * comparing saved and loaded objects with AssertSameSettings. Changed gives a source whose
 * settings all differ from a new PDFSign, so a value lost on the way fails the comparison. Saved
 * profile text must not hold any password, yet loading must bring the passwords back. The last
 * test shows the About window and checks its buttons.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using PDFSign;
using Xunit;

namespace Security.Tests
{
    public class ProfileTests
    {
        // Every setting away from its default.
        static PDFSign.PDFSign Changed(string folder)
        {
            PDFSign.PDFSign sign = new PDFSign.PDFSign();
            sign.ProfilesFolder = folder;
            sign.Reason = "reason"; sign.Location = "place"; sign.HashAlgorithm = PDFSign.PDFSign.Hash.SHA384;
            sign.CertifyDocument = PDFSign.PDFSign.Certify.noChanges; sign.SignatureVisible = true; sign.ApplyTimeStamp = true;
            sign.EncryptDocument = true; sign.Pdfa = false; sign.SignedAction = PDFSign.PDFSign.Action.outputFolder;
            sign.Suffix = "-s"; sign.OutputFolder = "out";
            sign.CertificateSettings = new CertificateSettings("cert.pfx", "certpass") { Store = CertificateSettings.certificateStore.localMachine, Pin = "pin1234" };
            sign.TimeStampSettings = new TimeStampSettings { Url = "http://localhost/tsa", Authentication = true, User = "user",
                Password = "tspass", Policy = "1.2.3", Algorythm = "SHA512", Nonce = true };
            sign.SecuritySettings = new SecuritySettings { Encrypt = true, OwnerPassword = false, Password = "encpass",
                Level = SecuritySettings.EncLevel.rc40, Permission = SecuritySettings.Permissions.copy | SecuritySettings.Permissions.assembly };
            sign.AppearanceSettings = new AppearanceSettings { Pages = AppearanceSettings.pages.all, Position = AppearanceSettings.position.custom,
                CustomPosition = new RectangleF(1.5f, 2, 30, 40), LargeBox = true, ImagePath = "logo.png",
                ImageTextRelation = AppearanceSettings.imageTextRelation.imageOnly, StatusImage = true, CustomFont = true,
                FontName = "font.ttf", FontSize = 9.5f, Right2LeftText = true, SignatureBox = AppearanceSettings.signatureBox.subject,
                DateFormat = "dd/MM/yyyy", CustomText = "custom", UseCustomText = true, Labels = true, LabelSigner = "By",
                LabelLocation = "At", LabelReason = "For", LabelDate = "On", TextAlign = AppearanceSettings.SignatureTextAlign.justify };
            return sign;
        }

        /// <summary>
        /// Properties whose type is declared in the PDFSign namespace are compared by recursing
        /// into their own properties; every other property is compared with Assert.Equal.
        /// </summary>
        static void AssertSameSettings(object expected, object actual)
        {
            foreach (PropertyInfo p in expected.GetType().GetProperties())
                if (p.PropertyType.Namespace == "PDFSign")
                    AssertSameSettings(p.GetValue(expected), p.GetValue(actual));
                else
                    Assert.Equal(p.GetValue(expected), p.GetValue(actual));
        }

        [Fact]
        public void ProfilesSaveLoadRenameAndDeleteKeepingPasswordsHidden()
        {
            // Temp is called only for its new empty folder; no file named x is written.
            string folder = Path.GetDirectoryName(Fixtures.Temp("x"));
            PDFSign.PDFSign saved = Changed(folder);
            saved.SaveProfile("first");
            string text = File.ReadAllText(Path.Combine(folder, "first.psn"));
            // Each password set in Changed must be absent from the saved profile text.
            foreach (string secret in new[] { "certpass", "pin1234", "tspass", "encpass" })
                Assert.DoesNotContain(secret, text);

            saved.RenameProfile("first", "second");
            PDFSign.PDFSign loaded = new PDFSign.PDFSign();
            loaded.ProfilesFolder = folder;
            Assert.Equal(new[] { "second" }, loaded.GetProfiles());
            loaded.LoadProfile("second");
            // The comparison includes the passwords, so they must be restored even though they are
            // not stored as plain text.
            AssertSameSettings(saved, loaded);
            loaded.DeleteProfile("second");
            Assert.Empty(loaded.GetProfiles());
        }

        [Fact]
        public void ExportAndImportCarryTheFilesAndRewriteTheirPaths()
        {
            string from = Path.GetDirectoryName(Fixtures.Temp("x"));
            PDFSign.PDFSign source = Changed(from);
            // Absolute paths point at files in the source folder; each file holds its own name so
            // its content can be checked after import.
            source.AppearanceSettings.ImagePath = Path.Combine(from, "logo.png");
            source.AppearanceSettings.FontName = Path.Combine(from, "font.ttf");
            source.CertificateSettings.IssuerOrPath = Path.Combine(from, "cert.pfx");
            foreach (string file in new[] { "logo.png", "font.ttf", "cert.pfx" })
                File.WriteAllText(Path.Combine(from, file), file);
            source.SaveProfile("p");
            source.SaveProfile("other");
            string archive = Fixtures.Temp("profiles.zip");
            source.Export(new[] { "p", "other" }, archive);

            PDFSign.PDFSign target = new PDFSign.PDFSign();
            target.ProfilesFolder = Path.GetDirectoryName(Fixtures.Temp("x"));
            // Both exported profiles are listed from the archive, in export order, before anything
            // is imported.
            Assert.Equal(new[] { "p", "other" }, target.GetProfilesFromPfx(archive));
            // Only "p" is imported, so "other" must not appear in the target folder.
            target.Import(archive, new[] { "p" });

            Assert.Equal(new[] { "p" }, target.GetProfiles());
            target.LoadProfile("p");
            string[] paths = { target.AppearanceSettings.ImagePath, target.AppearanceSettings.FontName, target.CertificateSettings.IssuerOrPath };
            string[] folders = { "Images", "Fonts", "Certificates" };
            for (int i = 0; i < 3; i++)
            {
                // Imported files go to Images, Fonts and Certificates under the profiles folder,
                // joined with backslashes.
                Assert.StartsWith(target.ProfilesFolder + "\\" + folders[i] + "\\", paths[i]);
                // Backslashes are turned into slashes so GetFileName finds the file name on any
                // platform.
                Assert.Equal(Path.GetFileName(paths[i].Replace('\\', '/')), File.ReadAllText(paths[i]));
            }
        }

        [Fact]
        public void SettingsRoundTripThroughTheRegistry()
        {
            // An empty profiles folder is enough, since only the registry is used here.
            PDFSign.PDFSign saved = Changed("");
            PDFSign.PDFSign loaded = new PDFSign.PDFSign();
            // A unique key under HKCU keeps runs apart; it is not deleted afterwards.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\SecurityTests\" + Guid.NewGuid().ToString("N")))
            {
                // Certificate and appearance settings share one key while time stamp and security
                // get subkeys, and loading must read the same layout.
                saved.CertificateSettings.SaveToRegistry(key);
                saved.TimeStampSettings.SaveToRegistry(key.CreateSubKey("timestamp"));
                saved.AppearanceSettings.SaveToRegistry(key);
                saved.SecuritySettings.SaveToRegistry(key.CreateSubKey("security"));
                loaded.CertificateSettings.LoadFromRegistry(key);
                loaded.TimeStampSettings.LoadFromRegistry(key.OpenSubKey("timestamp"));
                loaded.AppearanceSettings.LoadFromRegistry(key);
                loaded.SecuritySettings.LoadFromRegistry(key.OpenSubKey("security"));
            }
            AssertSameSettings(saved.CertificateSettings, loaded.CertificateSettings);
            AssertSameSettings(saved.TimeStampSettings, loaded.TimeStampSettings);
            AssertSameSettings(saved.AppearanceSettings, loaded.AppearanceSettings);
            AssertSameSettings(saved.SecuritySettings, loaded.SecuritySettings);
        }

        [Theory]
        [InlineData(true, "Activate")]
        [InlineData(false, "Close")]
        public void AboutShowsActivateOrClose(bool showActivation, string button)
        {
            using (About about = new About(showActivation))
            {
                about.Show();
                // DoEvents lets the shown form process its pending messages before its controls
                // are read.
                Application.DoEvents();
                Control panel = about.Controls[0];
                Assert.Contains("PDFSign", string.Join(" ", panel.Controls.Cast<Control>().Select(c => c.Text)));
                // Exactly one button may be visible, and its text depends on showActivation.
                Assert.Equal(new[] { button }, panel.Controls.OfType<Button>().Where(b => b.Visible).Select(b => b.Text));
            }
        }
    }
}
