namespace SignLib
{
    /// <summary>
    /// The standard of a CMS signature
    /// </summary>
    public enum SignatureStandard
    {
        Cades,
        Pkcs7
    }
}
