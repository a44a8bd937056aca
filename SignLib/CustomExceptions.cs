namespace SignLib
{
    /// <summary>
    /// Messages of the exceptions thrown by the library
    /// </summary>
    public static class CustomExceptions
    {
        public const string DigitalCertificateIsNotSet = "The digital certificate is not set.";
        public const string InvalidTimeStampingResponse = "Invalid time-stamping response. ";
    }
}
