namespace SignLib
{
    /// <summary>
    /// Cryptographic hash algorithms; the names are given to new Oid(...)
    /// </summary>
    public enum HashAlgorithm
    {
        SHA1,
        SHA256,
        SHA384,
        SHA512
    }
}
