/*
 * Holds a VCDIFF code table of 256 opcodes, each mapped to a pair of instructions in which the
 * second is often NO_OP. Default builds the RFC 3284 default table. The byte constructor and
 * ToArray convert to and from a 1536-byte layout of six 256-byte arrays: first and second
 * operation, first and second size, then first and second mode. A size of 0 in an entry means the
 * real size is sent separately.
 */
using System.Diagnostics.CodeAnalysis;
using Solid.Common.Extensions;

namespace Solid.VCDiff;

public class CodeTable
{
    #region Properties

    public const short CodeTableSize = 256;
    public Instruction[,] Entries { get; private set; }

    #endregion

    #region Constructors

    /// <summary>
    /// bytes must hold at least 1536 values; each size and mode is read from a single byte.
    /// </summary>
    public CodeTable(byte[] bytes)
    {
        Entries = InitEntries();

        for (var i = 0; i < CodeTableSize; i++)
        {
            Entries[i, 0] = new Instruction((Operation) bytes[i], bytes[i + 512].ToShort(), bytes[i + 1024].ToShort());
            Entries[i, 1] = new Instruction((Operation) bytes[i + 256], bytes[i + 768].ToShort(),
                bytes[i + 1280].ToShort());
        }
    }

    private CodeTable(Instruction[,] entries)
    {
        Entries = entries;
    }

    #endregion

    #region Methods

    private static CodeTable BuildDefault()
    {
        var entries = InitEntries();
        // Opcode 0 is a RUN with separately sent size; opcodes 1 to 18 are ADD with size 0 (sent
        // separately) or 1 to 17.
        entries[0, 0] = new Instruction(Operation.RUN, 0, 0);
        entries[0, 1] = new Instruction(Operation.NO_OP, 0, 0);
        var i = 1;
        while (i <= 18)
        {
            entries[i, 0] = new Instruction(Operation.ADD, (short) (i - 1), 0);
            entries[i++, 1] = new Instruction(Operation.NO_OP, 0, 0);
        }
        // For each of the 9 modes, one COPY with separately sent size and fifteen with sizes 4 to
        // 18, filling opcodes 19 to 162.
        for (short j = 0; j < 9; j++)
        {
            entries[i, 0] = new Instruction(Operation.COPY, 0, j);
            entries[i++, 1] = new Instruction(Operation.NO_OP, 0, 0);
            for (short k = 4; k <= 18; k++)
            {
                entries[i, 0] = new Instruction(Operation.COPY, k, j);
                entries[i++, 1] = new Instruction(Operation.NO_OP, 0, 0);
            }
        }
        // ADD of 1 to 4 bytes followed by COPY of 4 to 6 bytes for modes 0 to 5: 72 opcodes, 163
        // to 234.
        for (short j = 0; j <= 5; j++)
        {
            for (short k = 1; k <= 4; k++)
            {
                for (short l = 4; l <= 6; l++)
                {
                    entries[i, 0] = new Instruction(Operation.ADD, k, 0);
                    entries[i++, 1] = new Instruction(Operation.COPY, l, j);
                }
            }
        }
        // Modes 6 to 8 pair only with a 4-byte COPY, filling opcodes 235 to 246.
        for (short l = 6; l <= 8; l++)
        {
            for (short k = 1; k <= 4; k++)
            {
                entries[i, 0] = new Instruction(Operation.ADD, k, 0);
                entries[i++, 1] = new Instruction(Operation.COPY, 4, l);
            }
        }
        // COPY of 4 followed by ADD of 1 for every mode fills the last nine opcodes, 247 to 255.
        for (short j = 0; j <= 8; j++)
        {
            entries[i, 0] = new Instruction(Operation.COPY, 4, j);
            entries[i++, 1] = new Instruction(Operation.ADD, 1, 0);
        }
        return new CodeTable(entries);
    }
    /// <summary>
    /// Every slot gets a default Instruction so no entry is null.
    /// </summary>
    private static Instruction[,] InitEntries()
    {
        var entries = new Instruction[CodeTableSize, 2];
        for (var i = 0; i < CodeTableSize; ++i)
        {
            entries[i, 0] = new Instruction();
            entries[i, 1] = new Instruction();
        }
        return entries;
    }

    public byte[] ToArray()
    {
        // Offsets into result mirror the layout read by the byte constructor; sizes and modes are
        // truncated to a byte.
        var result = new byte[3 * 512];
        for (var i = 0; i < CodeTableSize; i++)
        {
            result[i] = (byte) Entries[i, 0].Op;
            result[i + 256] = (byte) Entries[i, 1].Op;

            result[i + 512] = (byte) Entries[i, 0].Size;
            result[i + 768] = (byte) Entries[i, 1].Size;

            result[i + 1024] = (byte) Entries[i, 0].Mode;
            result[i + 1280] = (byte) Entries[i, 1].Mode;
        }
        return result;
    }

    public Instruction Get(int opCode, int i)
    {
        return Entries[opCode, i];
    }

    #endregion

    public static readonly CodeTable Default = BuildDefault();
}
