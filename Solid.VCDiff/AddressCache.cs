/*
 * Implements the RFC 3284 VCDIFF address cache, which encodes and decodes COPY addresses
 * compactly. Encode picks an addressing mode and Decode applies one: mode 0 is self, mode 1 is
 * here, then come the near modes and then the same modes. Both call Update afterwards with the
 * resolved address. An encoder and a decoder that see the same addresses in the same order
 * therefore keep identical near and same arrays. Reset must be called before Decode to supply the
 * address section bytes it reads from.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Solid.Common.Extensions;

namespace Solid.VCDiff;

public class AddressCache(short nearSize, short sameSize)
{
    
    public const short DefaultNearSize = 4;
    public const short DefaultSameSize = 3;
    private short nextSlot;
    /// <summary>
    /// Circular buffer of the last nearSize addresses; nextSlot is where the next address goes.
    /// </summary>
    private long[] near = new long[nearSize];
    /// <summary>
    /// Hash table of sameSize groups of 256 slots, indexed by address modulo its length; a
    /// same-mode address is sent as one byte selecting the slot inside the group the mode names.
    /// </summary>
    private long[] same = new long[sameSize * 256];
    private MemoryStream? addressStream;

    public AddressCache() : this(DefaultNearSize, DefaultSameSize)
    {
    }

    public short NearSize { get; private set; } = nearSize;
    public short SameSize { get; private set; } = sameSize;

    public void Dispose()
    {
        near = null;
        same = null;
        if (addressStream is not null)
        {
            addressStream.Dispose();
            addressStream = null;
        }
    }
    
    /// <summary>
    /// Equals LastMode for the default sizes: 2 + 4 near + 3 same - 1 = 8.
    /// </summary>
    public static short DefaultLastMode => 8;

    public void Reset(byte[] addresses, int size)
    {
        // Clearing both arrays and the slot restores the starting state, which a decoding cache
        // must share with the encoding cache that produced the addresses.
        nextSlot = 0;
        Array.Clear(near, 0, near.Length);
        Array.Clear(same, 0, same.Length);
        addressStream = new MemoryStream(addresses, 0, size);
    }

    public void Reset(byte[] addresses)
    {
        Reset(addresses, addresses.Length);
    }

    private void Update(long address)
    {
        // A zero-sized near or same table simply disables that family of modes.
        if (near.Length != 0)
        {
            near[nextSlot] = address;
            nextSlot = (short)((nextSlot + 1) % near.Length);
        }
        if (same.Length != 0)
        {
            same[address % same.Length] = address;
        }
    }

    public long Decode(long here, short mode)
    {
        long address = 0;

        if (mode == 0)
        {
            address = VarInt.ReadVarInt64(addressStream!);
        }
        else if (mode == 1)
        {
            address = here - VarInt.ReadVarInt64(addressStream!);
        }
        else if (mode <= near.Length + 1)
        {
            // Near modes 2 to near.Length + 1 add a varint offset to a remembered address.
            address = near[mode - 2] + VarInt.ReadVarInt64(addressStream!);
        }
        else if (mode <= LastMode())
        {
            var b = addressStream!.ReadByte();
            if (b < 0)
            {
                throw new InvalidDataException("Unexpected end of address data");
            }
            // Example with default sizes: mode 7 gives group m = 7 - 6 = 1, so the byte b selects
            // same[256 + b].
            var m = mode - (near.Length + 2);
            address = same[(m * 256) + b];
        }
        else
        {
            throw new ArgumentOutOfRangeException(nameof(mode));
        }
        // Every decoded address must lie before the current position here, so corrupt address data
        // is rejected instead of indexing out of range later.
        if (address < 0 || address >= here)
        {
            throw new InvalidDataException("Invalid copy address");
        }
        Update(address);
        return address;
    }

    public short Encode(long address, long hereAddress, out long encoded)
    {
        if (address < 0L || address >= hereAddress)
        {
            throw new ArgumentOutOfRangeException(nameof(address));
        }

        // Handle possibility of not using a "same" mode.
        if (same.Length != 0)
        {
            // Same mode is tried first since it costs one byte. Example with defaults (768 slots):
            // address 1000 hashes to 232, so if same[232] is 1000 the result is mode 6 + 232 / 256
            // = 6 with byte 232.
            var sameHash = address % same.Length;
            if (same[sameHash] == address)
            {
                Update(address);
                encoded = sameHash % 256L;
                return (short)(FirstSameMode() + (sameHash / 256L));
            }
        }
        
        // Otherwise the smallest value wins: self sends the address itself, here sends the
        // distance back from hereAddress, and near sends a non-negative distance past a remembered
        // address. Example: address 100, here 150 and near[0] = 90 give self 100, here 50 and near
        // 10, so mode 2 with 10.
        var mode = (short) 0;
        var bestAddr = address;
        var difHere = hereAddress - address;
        if (difHere < bestAddr)
        {
            mode = 1;
            bestAddr = difHere;
        }
        for (var i = 0; i < near.Length; i++)
        {
            var dif = address - near[i];
            if (dif >= 0)
            {
                if (dif < bestAddr)
                {
                    mode = (short)(FirstNearMode() + i);
                    bestAddr = dif;
                }
            }
        }

        // Update runs whatever mode was chosen, mirroring Decode.
        Update(address);
        encoded = bestAddr;
        return mode;
    }

    private static short FirstNearMode()
    {
        return 2;
    }

    private short FirstSameMode()
    {
        return (short) (2 + near.Length);
    }
    
    public short LastMode()
    {
        return (short)(FirstSameMode() + SameSize - 1);
    }

    public bool IsSameMode(short mode)
    {
        return mode >= FirstSameMode() && mode <= LastMode();
    }

    /// <summary>
    /// Only same modes write a raw byte; every other mode writes a varint.
    /// </summary>
    public bool WriteAddressAsVarIntForMode(short mode)
    {
        return IsSameMode(mode) == false;
    }
}
