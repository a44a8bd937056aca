using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SignLib.Certificates
{
    /// <summary>
    /// Access to certificates whose keys are held on smart cards and e-tokens
    /// </summary>
    public static class DigitalCertificate
    {
        /// <summary>
        /// The PIN of the smart card or e-token, or null
        /// </summary>
        public static string SmartCardPin { get; set; }

        /// <summary>
        /// Opens the certificate's CSP key on a hardware device with SmartCardPin, so that signing does not prompt for it
        /// </summary>
        public static void LogOnEToken(X509Certificate2 certificate)
        {
            if (string.IsNullOrEmpty(SmartCardPin) || !certificate.HasPrivateKey)
                return;
            RSACryptoServiceProvider key = certificate.PrivateKey as RSACryptoServiceProvider;
            if (key == null || !key.CspKeyContainerInfo.HardwareDevice)
                return;
            SecureString pin = new SecureString();
            foreach (char c in SmartCardPin)
                pin.AppendChar(c);
            CspKeyContainerInfo info = key.CspKeyContainerInfo;
            CspParameters csp = new CspParameters(info.ProviderType, info.ProviderName, info.KeyContainerName, null, pin);
            csp.KeyNumber = (int)info.KeyNumber;
            csp.Flags = CspProviderFlags.NoPrompt | CspProviderFlags.UseExistingKey;
            certificate.PrivateKey = new RSACryptoServiceProvider(csp);
        }
    }
}
