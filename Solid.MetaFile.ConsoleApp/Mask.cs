/*
 * Maintains named piece masks in a MetaFile, where each mask is a bit array with one bit per
 * piece. Add and Remove find files with FilesFind and turn each file's padded byte range into a
 * run of piece indexes through GetIndexByOffset. They then merge that run into the stored mask, by
 * OR for Add and by AND with the complement for Remove. Check, Combine and Invert work on masks
 * already in Meta.Masks, and all of them change those arrays in place.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using Mono.Options;
using Solid.Common.Extensions;

namespace Solid.MetaFile.ConsoleApp
{
    class MaskCRUD
    {
        public static void Add(Common.MetaFile Meta, string Mask, string CurrentPath, string SearchBy = "Name")
        {
            List<Common.MetaFile.FileContainer> files = Meta.FilesFind(SearchBy, CurrentPath);
            if (files.Count == 0)
                return;

            // The bit count is the piece count rounded up to a whole byte, so 10 pieces give
            // (10+7)/8*8 = 16 bits; BitArray.Or and And need arrays of equal length.
            var bits = new BitArray((Meta.Pieces.Digests.Count + 7) / 8 * 8);
            bits.SetAll(false);
            foreach (var file in files)
            {
                int pieceStart = Meta.GetIndexByOffset(file.PaddedOffset);
                // The last piece comes from the file's last padded byte; Math.Max keeps a
                // zero-length file at offset 0 from asking for offset -1.
                int pieceEnd = Meta.GetIndexByOffset(Math.Max(file.PaddedOffset + file.PaddedLength - 1, 0));
                for(int piece = pieceStart; piece <= pieceEnd; ++piece)
                {
                    bits.Set(piece, true);
                }
            }

            if (!Meta.Masks.ContainsKey(Mask))
            {
                Meta.Masks[Mask] = bits;
            }
            else
            {
                // Or changes the stored array in place and returns it, so pieces already in the
                // mask stay set.
                Meta.Masks[Mask] = Meta.Masks[Mask].Or(bits);
            }
        }

        public static void Remove(Common.MetaFile Meta, string Mask, string CurrentPath, string SearchBy = "Name")
        {
            List<Common.MetaFile.FileContainer> files = Meta.FilesFind(SearchBy, CurrentPath);
            if (files.Count == 0)
                return;

            var bits = new BitArray((Meta.Pieces.Digests.Count + 7) / 8 * 8);
            bits.SetAll(false);
            foreach (var file in files)
            {
                int pieceStart = Meta.GetIndexByOffset(file.PaddedOffset);
                int pieceEnd = Meta.GetIndexByOffset(Math.Max(file.PaddedOffset + file.PaddedLength - 1, 0));
                for (int piece = pieceStart; piece <= pieceEnd; ++piece)
                {
                    bits.Set(piece, true);
                }
            }
            
            if (Meta.Masks.ContainsKey(Mask))
            {
                // Not flips the scratch array, so the AND clears just the found files' pieces; a
                // mask left with no set bits is dropped.
                Meta.Masks[Mask] = Meta.Masks[Mask].And(bits.Not());
                if (Meta.Masks[Mask].IsEmpty())
                {
                    Meta.Masks.Remove(Mask);
                }
            }
        }

        public static void Check(Common.MetaFile Meta, string Mask)
        {
            var maskBits = Meta.Masks[Mask];
            foreach(var file in Meta.Files)
            {
                int pieceStart = Meta.GetIndexByOffset(file.PaddedOffset);
                int pieceEnd = Meta.GetIndexByOffset(Math.Max(file.PaddedOffset + file.PaddedLength - 1, 0));
                // A file passes only when every piece it touches matches its first piece.
                bool maskFirst = maskBits.Get(pieceStart);
                for(int piece = pieceStart + 1; piece <= pieceEnd; ++piece)
                {
                    if(maskBits.Get(piece) != maskFirst)
                    {
                        throw new InvalidDataException(String.Format("File ({0}) spans masked/unmasked pieces", file.Name));
                    }
                }
            }
        }

        public static void Combine(Common.MetaFile Meta, string Mask, string MaskCombine)
        {
            var bits = Meta.Masks[MaskCombine];
            if(!Meta.Masks.ContainsKey(Mask))
            {
                // Copying keeps later edits to Mask from changing the MaskCombine array.
                Meta.Masks[Mask] = new BitArray(bits);
            }
            else
            {
                Meta.Masks[Mask] = Meta.Masks[Mask].Or(bits);
            }
        }

        public static void Invert(Common.MetaFile Meta, string Mask)
        {
            var bits = Meta.Masks[Mask];
            // Only bits below the piece count flip; padding bits up to the byte boundary keep
            // their value.
            for (int bit = 0; bit < Meta.Pieces.Digests.Count; ++bit)
            {
                bits.Set(bit, !bits.Get(bit));
            }
        }
    }
}
