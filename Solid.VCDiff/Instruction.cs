/*
 * A single code table instruction (operation, size with 0 meaning it is sent separately, and
 * address mode) with value equality over all three fields and a matching hash code.
 */
using System;

namespace Solid.VCDiff;

public class Instruction
{
    public Instruction()
    {
    }

    public Instruction(Operation op, short size, short mode)
    {
        Op = op;
        Size = size;
        Mode = mode;
    }

    public Operation Op { get; private set; }
    public short Size { get; private set; }
    public short Mode { get; private set; }

    public override bool Equals(object? obj)
    {
        if (obj == null)
        {
            return false;
        }

        return Equals(obj as Instruction);
    }

    public bool Equals(Instruction? p)
    {
        if (p is null)
        {// If p is not a Instruction or null object, return false.
            return false;
        }

        return Op == p.Op && Size == p.Size && Mode == p.Mode;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Op, Size, Mode);
    }
}
