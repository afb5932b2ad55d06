namespace Solid.Common.Signing
{
    public enum TimestampFormat
    {
        RFC3161,
        /// <summary>Legacy Authenticode (SpcIndirectDataContent) counter-signature, selected by a "#authenticode" URL.</summary>
        Authenticode,
        /// <summary>
        /// Same underlying value as Authenticode, so either name selects the same branch wherever
        /// the format is compared.
        /// </summary>
        Sectigo = Authenticode,
    }
}
