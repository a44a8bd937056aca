using System;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Tsp;

namespace SignLib.Timestamping
{
    /// <summary>
    /// Information of a signature's time-stamp token
    /// </summary>
    public class TimestampInfo
    {
        /// <summary>
        /// The time given by the time-stamping server (UTC)
        /// </summary>
        public DateTime Time { get; private set; }

        /// <param name="encodedToken">
        /// The encoded time-stamp token
        /// </param>
        public TimestampInfo(byte[] encodedToken)
        {
            TimeStampToken token = new TimeStampToken(new CmsSignedData(encodedToken));
            Time = token.TimeStampInfo.GenTime;
        }
    }
}
