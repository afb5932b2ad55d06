/*
 * Holds a code requirement blob whose data is a big-endian 32-bit kind, which must be the
 * expression form, followed by one expression operand. The Blob constructor parses Data into
 * Expression. Calculate and Write do the reverse: they re-encode Expression into Data before the
 * base Blob sizes or writes it, so edits made to Expression are what gets written.
 */
using System.Diagnostics;
using Solid.Common.Extensions;
using Solid.Common.IO;

namespace Solid.MachO;

/// <summary>
/// Represents a code requirement blob: the requirement kind (1 = expression) followed by the expression
/// </summary>
public class RequirementBlob : Blob
{
    public const uint ExpressionForm = 1;

    public ExpressionOperand Expression;

    public RequirementBlob()
    {
        Magic = (uint)CODE_SIGNATURE_MAGIC.CSMAGIC_REQUIREMENT;
    }

    public RequirementBlob(Blob b) : base(b)
    {
        // A blob with no data leaves Expression null.
        if (Data is {} d)
            d.ReadFromArray(ReadData);
    }

    public void ReadData(BinaryReader reader)
    {
        if (reader.ReadUInt32BE() != ExpressionForm)
            throw new InvalidDataException("Unknown requirement kind");

        Expression = new ExpressionOperand();
        Expression.Read(reader);
    }

    public void WriteData(BinaryWriter writer)
    {
        writer.WriteUInt32BE(ExpressionForm);
        Expression.Write(writer);
    }

    public override uint Calculate()
    {
        Data = BinaryWriterExtensions.WriteToArray(WriteData);

        return base.Calculate();
    }

    public override void Write(BinaryWriter writer)
    {
        Data = BinaryWriterExtensions.WriteToArray(WriteData);

        base.Write(writer);
    }

    public void Print()
    {
        Trace.WriteLine(Expression?.ToString(true));
    }
}
