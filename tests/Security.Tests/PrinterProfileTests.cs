/*
 * Checks PrinterProfile through its IPrinterProfile interface: printer names supplied by the port,
 * profile files counted and named in a folder, and a profile folder and profile name kept for each
 * printer name. Missing or out-of-range input is expected to give 0 or an empty string, not an
 * exception.
 */
using System;
using System.IO;
using PdfSignPrinterProfile;
using Xunit;

namespace Security.Tests
{
    // PrinterProfile as its COM host calls it; the port's printers come from stubs/eDocPort32 (LD_LIBRARY_PATH).
    public class PrinterProfileTests
    {
        /// <summary>
        /// xUnit builds a new test class instance for each test, so each test gets its own
        /// PrinterProfile.
        /// </summary>
        readonly IPrinterProfile printers = new PrinterProfile();

        [Fact]
        public void PrintersComeFromThePort()
        {
            string list = Fixtures.Temp("printers.txt");
            File.WriteAllText(list, "First Printer\nSecond Printer\n");
            // The variable names a file with one printer per line; it is process-wide, which the
            // serial test run keeps from affecting other tests.
            Environment.SetEnvironmentVariable("EDOCPORT_PRINTERS", list);

            Assert.Equal(2, printers.GetPrinterCount());
            Assert.Equal("First Printer", printers.GetPrinterName(0));
            Assert.Equal("Second Printer", printers.GetPrinterName(1));

            // A file that does not exist gives no printers, and index 0 then gives an empty name.
            Environment.SetEnvironmentVariable("EDOCPORT_PRINTERS", list + ".missing");
            Assert.Equal(0, printers.GetPrinterCount());
            Assert.Equal("", printers.GetPrinterName(0));
        }

        [Fact]
        public void ProfilesInAFolder()
        {
            string folder = Path.GetDirectoryName(Fixtures.Temp("x"));
            // An empty folder, a missing one and an empty path all count 0 without throwing.
            Assert.Equal(0, printers.GetProfileCount("P", folder));
            Assert.Equal(0, printers.GetProfileCount("P", folder + "-missing"));
            Assert.Equal(0, printers.GetProfileCount("P", ""));
            // Only the .psn file counts, and its name comes back without the extension.
            File.WriteAllText(Path.Combine(folder, "Invoices.psn"), "<PDFSign />");
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "");

            Assert.Equal(1, printers.GetProfileCount("P", folder));
            Assert.Equal("Invoices", printers.GetProfileName("P", folder, 0));
            // Indexes past the end or below zero give an empty name.
            Assert.Equal("", printers.GetProfileName("P", folder, 1));
            Assert.Equal("", printers.GetProfileName("P", folder, -1));
        }

        [Fact]
        public void FolderAndProfileAreKeptPerPrinter()
        {
            // Fresh names keep values stored by earlier runs from matching.
            string first = "Printer " + Guid.NewGuid().ToString("N"), second = "Printer " + Guid.NewGuid().ToString("N");
            printers.SetProfilesFolder(first, "/profiles/first");
            printers.SetPrinterProfile(first, "Invoices");
            printers.SetPrinterProfile(second, "Contracts");

            Assert.Equal("/profiles/first", printers.GetProfilesFolder(first));
            Assert.Equal("Invoices", printers.GetPrinterProfile(first));
            // Setting only a profile leaves the folder empty, and a printer never set gives an
            // empty profile.
            Assert.Equal("", printers.GetProfilesFolder(second));
            Assert.Equal("Contracts", printers.GetPrinterProfile(second));
            Assert.Equal("", printers.GetPrinterProfile("Printer " + Guid.NewGuid().ToString("N")));
        }
    }
}
