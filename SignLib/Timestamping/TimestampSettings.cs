using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace SignLib.Timestamping
{
    /// <summary>
    /// Settings of the time-stamping server (RFC 3161)
    /// </summary>
    public class TimestampSettings
    {
        /// <summary>
        /// The server's address; null means no time-stamp
        /// </summary>
        public Uri ServerUrl { get; set; }
        /// <summary>
        /// Timeout of the request, in milliseconds
        /// </summary>
        public int ServerTimeout { get; set; }
        /// <summary>
        /// Hash algorithm of the message imprint
        /// </summary>
        public HashAlgorithm HashAlgorithm { get; set; }
        /// <summary>
        /// Policy asked of the server, or null
        /// </summary>
        public Oid PolicyOid { get; set; }
        public bool UseNonce { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// Client certificate for servers that require one
        /// </summary>
        public X509Certificate2 AuthenticationCertificate { get; set; }

        public TimestampSettings()
        {
            ServerTimeout = 100000;
            HashAlgorithm = HashAlgorithm.SHA1;
        }
    }
}
