/*
 * Converts Finder view settings between text, in-memory values and big-endian binary.
 * ConvertFinderIconView maps view names to FinderIconView. FinderWindowRect parses
 * "x,y,width,height" into edge coordinates and serializes them as four UInt16 values.
 * FinderIconPosition parses "x,y[,path]" and serializes only its two centers, as UInt32 values.
 * Wrong field counts throw, and the rect and position Parse methods return null for null or empty
 * text.
 */
using System;
using System.IO;
using Solid.Common.Extensions;
using Solid.MachO;

namespace Solid.DMG
{
    public static class ConvertFinderIconView
    {
        /// <summary>
        /// Matching is case-sensitive, so "Icons", an unknown word or null all fall back to
        /// FinderIconView.Icons.
        /// </summary>
        public static FinderIconView Parse(string String)
        {
            FinderIconView Result = FinderIconView.Icons;

            if (string.Compare(String, "icons") == 0)
            {
                Result = FinderIconView.Icons;
            }
            else if (string.Compare(String, "columns") == 0)
            {
                Result = FinderIconView.Columns;
            }
            else if (string.Compare(String, "list") == 0)
            {
                Result = FinderIconView.List;
            }
            else if (string.Compare(String, "coverflow") == 0)
            {
                Result = FinderIconView.Coverflow;
            }

            return Result;
        }

        /// <summary>
        /// An instance ToString always wins over an extension method, so the description code is
        /// only reached by calling ConvertFinderIconView.ToString(view) directly.
        /// </summary>
        public static string ToString(this FinderIconView View)
        {
            return View.ToDescriptionString();
        }
    }

    public class FinderWindowRect
    {
        public UInt16 Top;
        public UInt16 Left;
        public UInt16 Bottom;
        public UInt16 Right;

        public FinderWindowRect()
        {
        }

        public void Read(BinaryReader Reader)
        {
            Top = Reader.ReadUInt16BE();
            Left = Reader.ReadUInt16BE();
            Bottom = Reader.ReadUInt16BE();
            Right = Reader.ReadUInt16BE();
        }

        public void Write(BinaryWriter Writer)
        {
            Writer.WriteUInt16BE(Top);
            Writer.WriteUInt16BE(Left);
            Writer.WriteUInt16BE(Bottom);
            Writer.WriteUInt16BE(Right);
        }

        public static FinderWindowRect Parse(string String)
        {
            if (string.IsNullOrEmpty(String))
            {
                return null;
            }

            // Split keeps empty entries, so "10,,300,200" still has four parts and then fails in
            // Convert.ToUInt16 with a FormatException.
            string[] Parameters = String.Trim().Split(new char[] { ',' }, StringSplitOptions.None);
            if (Parameters.Length != 4)
            {
                throw new Exception(string.Format("Invalid finder window rect params ({0})", String));
            }

            FinderWindowRect Rect = new FinderWindowRect()
            {
                Left = Convert.ToUInt16(Parameters[0]),
                Top = Convert.ToUInt16(Parameters[1])
            };
            // The input is x, y, width, height: "10,20,300,200" gives Left 10, Top 20, Right 310
            // and Bottom 220. The sum is computed as int and cast to UInt16, so totals above 65535
            // wrap.
            Rect.Right = (UInt16)(Rect.Left + Convert.ToUInt16(Parameters[2]));
            Rect.Bottom = (UInt16)(Rect.Top + Convert.ToUInt16(Parameters[3]));

            return Rect;
        }

        public override string ToString()
        {
            // The output order is top, left, bottom, right. This matches Write but not the
            // x,y,width,height input that Parse expects.
            return string.Format("{0},{1},{2},{3}", Top, Left, Bottom, Right);
        }
    }

    public class FinderIconPosition
    {
        /// <summary>
        /// The fields are 32 bits wide, but Parse limits each one to 0-65535 through
        /// Convert.ToUInt16.
        /// </summary>
        public UInt32 HorizontalCenter;
        public UInt32 VerticalCenter;
        /// <summary>
        /// Name of the entry this position belongs to. It is never read from or written to the
        /// binary form.
        /// </summary>
        public string Path;

        public FinderIconPosition()
        {
            // NOOP
        }

        public FinderIconPosition(BinaryReader Reader)
            : this()
        {
            Read(Reader);
        }

        public FinderIconPosition(string String)
        {
            // Parse returns null for null or empty text, so this constructor needs a non-empty
            // string.
            FinderIconPosition Position = Parse(String);
            HorizontalCenter = Position.HorizontalCenter;
            VerticalCenter = Position.VerticalCenter;
            Path = Position.Path;
        }

        public static FinderIconPosition Parse(string String)
        {
            if (string.IsNullOrEmpty(String))
            {
                return null;
            }

            string[] Parameters = String.Trim().Split(new char[] { ',' }, StringSplitOptions.None);
            // Two parts are required. A third becomes Path, and any further parts are ignored:
            // "100,150,Docs" gives centers 100 and 150 with Path "Docs".
            if (Parameters.Length < 2)
            {
                throw new Exception(string.Format("Invalid icon position params ({0})", String));
            }

            FinderIconPosition Position = new FinderIconPosition();
            Position.HorizontalCenter = Convert.ToUInt16(Parameters[0]);
            Position.VerticalCenter = Convert.ToUInt16(Parameters[1]);

            if (Parameters.Length > 2)
            {
                Position.Path = Parameters[2];
            }

            return Position;
        }

        /// <summary>
        /// The binary form is 8 bytes: the horizontal center and then the vertical center, each
        /// big-endian.
        /// </summary>
        public void Read(BinaryReader Reader)
        {
            HorizontalCenter = Reader.ReadUInt32BE();
            VerticalCenter = Reader.ReadUInt32BE();
        }

        public void Write(BinaryWriter Writer)
        {
            Writer.WriteUInt32BE(HorizontalCenter);
            Writer.WriteUInt32BE(VerticalCenter);
        }
    }
}
