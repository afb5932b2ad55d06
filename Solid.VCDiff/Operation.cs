namespace Solid.VCDiff;

/// <summary>Instruction types of RFC 3284 (section 5.4).</summary>
public enum Operation : byte
{
    /// <summary>
    /// CodeTable.ToArray writes these values as code table bytes, so they must not change.
    /// </summary>
    NO_OP = 0,
    ADD = 1,
    RUN = 2,
    COPY = 3
}
