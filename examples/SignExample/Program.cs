// Example of the PDFSign library:
//   SignExample.exe cert PFX PASSWORD                      makes a self-signed certificate
//   SignExample.exe sign IN.pdf OUT.pdf PROFILE.psn        signs with a saved profile
//   SignExample.exe sign IN.pdf OUT.pdf PFX PASSWORD [TSA-URL]   signs visibly with a certificate file
//   SignExample.exe about                                  shows the About dialog
using System;
using System.Windows.Forms;
using PDFSign;

class Program
{
	static void Main(string[] args)
	{
		if (args[0] == "cert")
		{
			SelfSignedCertificate cert = new SelfSignedCertificate();
			cert.CN = "Example Signer"; cert.O = "Example"; cert.OU = ""; cert.T = ""; cert.E = "signer@example.org"; cert.C = "US";
			cert.FriendlyName = "Example Signer";
			cert.ValidFrom = DateTime.Now;
			cert.ValidTo = DateTime.Now.AddYears(1);
			cert.KeySize = SignLib.Certificates.KeySize.KeySize2048Bit;
			cert.Algorithm = SignLib.Certificates.SignatureAlgorithm.SHA256WithRSA;
			cert.SaveAsPfx(args[1], args[2]);
		}
		else if (args[0] == "about")
		{
			Application.Run(new About(true));
		}
		else
		{
			PDFSign.PDFSign sign = new PDFSign.PDFSign();
			if (args.Length == 4)
				sign.Load(args[3]);
			else
			{
				sign.CertificateSettings = new CertificateSettings(args[3], args[4]);
				sign.SignatureVisible = true;
				sign.Location = "Example City";
				sign.AppearanceSettings.Labels = true;
				if (args.Length > 5)
				{
					sign.ApplyTimeStamp = true;
					sign.TimeStampSettings.Url = args[5];
				}
			}
			sign.Sign(args[1], args[2], null);
			Console.WriteLine("Signed " + args[2]);
		}
	}
}
