// Does the COM client's part for PrinterProfile: PrinterExample.exe PROFILES-FOLDER PROFILE
using System;
using PdfSignPrinterProfile;

class Program
{
	static void Main(string[] args)
	{
		IPrinterProfile printers = new PrinterProfile();
		int count = printers.GetPrinterCount();
		Console.WriteLine(count + " printer(s) on the port");
		for (int i = 0; i < count; i++)
		{
			string printer = printers.GetPrinterName(i);
			printers.SetProfilesFolder(printer, args[0]);
			printers.SetPrinterProfile(printer, args[1]);
			Console.WriteLine(printer + ": folder " + printers.GetProfilesFolder(printer) + ", profile " + printers.GetPrinterProfile(printer));
			for (int p = 0; p < printers.GetProfileCount(printer, args[0]); p++)
				Console.WriteLine("  profile in the folder: " + printers.GetProfileName(printer, args[0], p));
		}
	}
}
