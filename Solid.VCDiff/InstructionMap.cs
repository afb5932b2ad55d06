/*
 * Builds two lookup tables from a code table so that an encoder can pick opcodes. The first maps
 * an instruction's operation, size and mode to an opcode that carries it alone. The second maps a
 * preceding single-instruction opcode plus the next instruction to an opcode that carries both.
 * The constructor fills the first table before the second, because pair entries are keyed by the
 * single opcode of their first half. Lookups return -1 when no opcode fits.
 */
using System.Collections.Generic;

namespace Solid.VCDiff;

/// <summary>Finds the opcode of a code table that encodes an instruction alone, or as the second half after a given opcode.</summary>
public class InstructionMap
{
    public static readonly InstructionMap Default = new InstructionMap(CodeTable.Default, AddressCache.DefaultLastMode);

    private readonly Dictionary<(Operation, short, short), int> firstMap = new();
    private readonly Dictionary<(byte, Operation, short, short), int> secondMap = new();

    public InstructionMap(CodeTable codeTable, short maxMode)
    {
        for (var opcode = 0; opcode < CodeTable.CodeTableSize; opcode++)
        {
            var first = codeTable.Get(opcode, 0);
            var second = codeTable.Get(opcode, 1);
            if (second.Op == Operation.NO_OP && first.Mode <= maxMode)
            {
                // TryAdd keeps the lowest-numbered opcode when a key repeats, and entries whose
                // mode exceeds maxMode are never added.
                firstMap.TryAdd((first.Op, first.Size, first.Mode), opcode);
            }
            else if (first.Op == Operation.NO_OP && second.Mode <= maxMode)
            {
                firstMap.TryAdd((second.Op, second.Size, second.Mode), opcode);
            }
        }
        for (var opcode = 0; opcode < CodeTable.CodeTableSize; opcode++)
        {
            var first = codeTable.Get(opcode, 0);
            var second = codeTable.Get(opcode, 1);
            if (first.Op != Operation.NO_OP && second.Op != Operation.NO_OP &&
                firstMap.TryGetValue((first.Op, first.Size, first.Mode), out var firstOpcode))
            {
                secondMap.TryAdd(((byte)firstOpcode, second.Op, second.Size, second.Mode), opcode);
            }
        }
    }

    public int FindFirstOpCode(Operation op, short size, short mode)
    {
        return firstMap.TryGetValue((op, size, mode), out var opcode) ? opcode : -1;
    }

    public int FindSecondOpCode(byte firstOpcode, Operation op, short size, short mode)
    {
        return secondMap.TryGetValue((firstOpcode, op, size, mode), out var opcode) ? opcode : -1;
    }
}
