namespace Solid.Common
{
    /// <summary>
    /// HS is HMAC, RS is RSA, ES is ECDSA; the suffix gives the SHA size.
    /// </summary>
    public enum JwsAlgorithm
    {
        HS256, HS384, HS512,
        RS256, RS384, RS512,
        ES256, ES384, ES512,
    }
}
