/*
 * Reads, writes, builds and prints one node of a code requirement expression tree, where opAnd and
 * opOr nodes own two child operands and every other operator is a leaf carrying some mix of a key
 * match, key bytes, value match and value bytes. Read and Write switch on the same operator set
 * and must stay in step, because the serialized layout is implied entirely by the operator:
 * big-endian 32-bit codes, then length-prefixed byte strings aligned to 4 bytes. And, Or and Add
 * assemble trees in memory, Find searches them, and ToString renders them as readable requirement
 * text.
 */
namespace Solid.MachO;

using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Solid.Common.Extensions;
using Solid.Common.IO;

public class ExpressionOperand
{
	#region Constructors

		public ExpressionOperand()
		{

		}

		public ExpressionOperand(ExpressionOperation type)
		{
			Operator = type;
		}

		public ExpressionOperand(MatchOperation keyMatch)
		{
			KeyMatch = keyMatch;
		}

		/// <summary>
		/// Chains to the key-match constructor, so both match fields are set and Operator stays at
		/// its default.
		/// </summary>
		public ExpressionOperand(MatchOperation keyMatch, MatchOperation valueMatch)
			: this(keyMatch)
		{
			ValueMatch = valueMatch;
		}

	#endregion	

	#region Properties

		public ExpressionOperation Operator;

		/// <summary>
		/// For certificate operators ToString also reads this as a certificate slot index through
		/// GetSlotString, not only as a comparison.
		/// </summary>
		public MatchOperation KeyMatch;

		/// <summary>
		/// KeyString (ASCII) and KeyHashString (hex) are both views over this same array, so
		/// setting either one replaces it.
		/// </summary>
		public byte[]? Key;
		public string KeyString
		{
			get
			{
				return Encoding.ASCII.GetString(Key);
			}
			set
			{
				Key = Encoding.ASCII.GetBytes(value);
			}
		}


		public MatchOperation ValueMatch;

		public byte[]? Value;
		public string ValueString
		{
			get
			{
				return Encoding.ASCII.GetString(Value);
			}
			set
			{
				Value = Encoding.ASCII.GetBytes(value);
			}		
		}

		public string KeyHashString
		{
			get
			{	
				return Key.ToHexString();
			}
			set
			{
				Key = value.ToBytesFromHexString();
			}
		}

		/// <summary>
		/// Only meaningful when Operator is opAnd or opOr; Read, Write, Find and ToString use them
		/// only in those cases.
		/// </summary>
		public ExpressionOperand? Operand1, Operand2;
	#endregion

	#region IO

		/// <summary>
		/// Consumes exactly the fields the operator implies, recursing for opAnd and opOr, so one
		/// call reads a whole subtree from the stream.
		/// </summary>
		public void Read(BinaryReader reader)
		{
			Operator = (ExpressionOperation)reader.ReadUInt32BE();

			switch (Operator)
			{
				case ExpressionOperation.opFalse:
				case ExpressionOperation.opTrue:
				case ExpressionOperation.opAppleAnchor:
				case ExpressionOperation.opAppleGenericAnchor:
				case ExpressionOperation.opTrustedCerts:
					break;
				case ExpressionOperation.opIdent:
					ReadKey(reader);
					break;
				case ExpressionOperation.opNamedAnchor:
				case ExpressionOperation.opNamedCode:
					ReadValue(reader);
					break;
				case ExpressionOperation.opTrustedCert:
					ReadKeyMatch(reader);
					break;
				case ExpressionOperation.opCertGeneric:
					ReadKeyMatch(reader);
					ReadKey(reader);
					ReadValueMatch(reader);
					// opCertGeneric omits the value when the match is matchExists, since existence
					// needs nothing to compare against; Write applies the same test, so the two
					// stay symmetric.
					if (ValueMatch != MatchOperation.matchExists) ReadValue(reader);
					break;
				case ExpressionOperation.opCertField:
					ReadKeyMatch(reader);
					ReadKey(reader);
					ReadValueMatch(reader);
					ReadValue(reader);
					break;
				case ExpressionOperation.opAnchorHash:
					ReadKeyMatch(reader);
					ReadKey(reader);
					break;
				case ExpressionOperation.opAnd:
				case ExpressionOperation.opOr:
					// Children are read depth-first in stream order: the entire left subtree comes
					// first, then the right.
					ExpressionOperand operand = new();
					operand.Read(reader);
					Operand1 = operand;

					operand = new ExpressionOperand();
					operand.Read(reader);
					Operand2 = operand;
					break;
				default:
					// Unknown codes stop the read, because without a known layout the rest of the
					// stream cannot be parsed.
					throw new Exception("Unknown requirements expression operator - " + (uint)Operator);			
			}
		}

		public void ReadKeyMatch(BinaryReader reader)
		{
			KeyMatch = (MatchOperation)reader.ReadUInt32BE();
		}

		public void ReadKey(BinaryReader reader)
		{
			uint keyLength = reader.ReadUInt32BE();

			if (keyLength > 0)
			{
				// A zero length leaves Key as it was, so a reused instance keeps old bytes rather
				// than getting an empty array.
				Key = reader.ReadBytes(ClampToRemaining(reader, keyLength));
			}

			// Skips the padding after the key bytes so the next field starts on the 4-byte
			// boundary that WriteKey produces.
			reader.ReadAlign(4);
		}

		/// <summary>
		/// Limits a declared length to the bytes left in the stream and to int.MaxValue, e.g. a
		/// declared 100 with 40 bytes remaining yields 40; a position past the end counts as 0
		/// remaining.
		/// </summary>
		private static int ClampToRemaining(BinaryReader reader, uint length)
		{
			long remaining = Math.Max(reader.BaseStream.Length - reader.BaseStream.Position, 0L);
			return (int)Math.Min(Math.Min((long)length, remaining), int.MaxValue);
		}

		public void ReadValueMatch(BinaryReader reader)
		{
			ValueMatch = (MatchOperation)reader.ReadUInt32BE();
		}

		public void ReadValue(BinaryReader reader)
		{
			uint valueLength = reader.ReadUInt32BE();

			if (valueLength > 0)
			{
				Value = reader.ReadBytes(ClampToRemaining(reader, valueLength));
			}

			reader.ReadAlign(4);
		}

		/// <summary>
		/// Mirrors Read field for field, so a tree read and then written again yields the same
		/// operator sequence and lengths.
		/// </summary>
		public void Write(BinaryWriter writer)
		{
			writer.WriteUInt32BE((uint)Operator);

			switch (Operator)
			{
				case ExpressionOperation.opFalse:
				case ExpressionOperation.opTrue:
				case ExpressionOperation.opAppleAnchor:
				case ExpressionOperation.opAppleGenericAnchor:
				case ExpressionOperation.opTrustedCerts:
					break;
				case ExpressionOperation.opIdent:
					WriteKey(writer);
					break;
				case ExpressionOperation.opNamedAnchor:
				case ExpressionOperation.opNamedCode:
					WriteValue(writer);
					break;
				case ExpressionOperation.opTrustedCert:
					WriteKeyMatch(writer);
					break;
				case ExpressionOperation.opCertGeneric:
					WriteKeyMatch(writer);
					WriteKey(writer);
					WriteValueMatch(writer);
					if (ValueMatch != MatchOperation.matchExists) WriteValue(writer);
					break;
				case ExpressionOperation.opCertField:
					WriteKeyMatch(writer);
					WriteKey(writer);
					WriteValueMatch(writer);
					WriteValue(writer);
					break;
				case ExpressionOperation.opAnchorHash:
					WriteKeyMatch(writer);
					WriteKey(writer);
					break;
				case ExpressionOperation.opAnd:
				case ExpressionOperation.opOr:
					// Recurses left then right, matching the order Read expects.
					Operand1.Write(writer);
					Operand2.Write(writer);
					break;
				default:
					throw new Exception("Unknown requirements expression operator - " + (uint)Operator);			
			}
		}
	
		public void WriteKeyMatch(BinaryWriter writer)
		{
			writer.WriteUInt32BE((uint)KeyMatch);
		}

		public void WriteKey(BinaryWriter writer)
		{
			// byte[] string -- length prefix, no null, 4-byte align 
			uint keyLength = 0;

			// A null Key is written as length 0 with no bytes, the same encoding an empty array
			// gets.
			if (Key != null) keyLength = (uint)Key.Length;

			writer.WriteUInt32BE(keyLength);

			if (keyLength > 0)
			{
				writer.Write(Key);
			}

			writer.WriteAlign(4);
		}

		public void WriteValueMatch(BinaryWriter writer)
		{
			writer.WriteUInt32BE((uint)ValueMatch);
		}
		
		public void WriteValue(BinaryWriter writer)
		{
			uint valueLength = 0;
			if (Value != null) valueLength = (uint)Value.Length;

			writer.WriteUInt32BE(valueLength);

			if (valueLength > 0)
			{
				writer.Write(Value);
			}

			writer.WriteAlign(4);
		}

		public ExpressionOperand And(ExpressionOperand operand)
		{
			return Add(operand, ExpressionOperation.opAnd);
		}

		public ExpressionOperand Or(ExpressionOperand operand)
		{
			return Add(operand, ExpressionOperation.opOr);
		}

		/// <summary>
		/// Fills Operand1 and then Operand2; once both are taken it nests instead, so this node's
		/// own Operator is never changed here.
		/// </summary>
		public ExpressionOperand Add(ExpressionOperand operand, ExpressionOperation @operator)
		{
			if (Operand1 == null)
			{
				Operand1 = operand;
			}
			else if (Operand2 == null)
			{
				Operand2 = operand;
			}
			else
			{
				// Example: with Operand1 = A and Operand2 = B, Add(C, opAnd) makes Operand2 the
				// new node (B and C) and returns that node, so further chained calls nest deeper
				// on the right.
				Operand2 = new ExpressionOperand(@operator) {	Operand1 = Operand2,  Operand2 = operand };
				return Operand2;
			}	

			return this;
		}

		/// <summary>
		/// Pre-order, left-first search that returns the first node whose Operator equals op,
		/// descending only through opAnd and opOr nodes.
		/// </summary>
		public ExpressionOperand Find(ExpressionOperation op) 
		{
			if (Operator == op) return this;

			ExpressionOperand result;

			switch (Operator)
			{
				case ExpressionOperation.opOr:
				case ExpressionOperation.opAnd:
					result = Operand1.Find(op);
					
					if (result != null) return result;

					result = Operand2.Find(op);

					if (result != null) return result;					
				break;				
			}

			return null;
		}

	#endregion

		/// <summary>
		/// Maps a comparison to its requirement-text symbol; matchExists yields a comment marker
		/// because it has no operand, and unlisted values yield an empty string.
		/// </summary>
		public static string GetMatchString(MatchOperation matchOp)
		{
			switch (matchOp)
			{
				case MatchOperation.matchExists:
					return "/* exists */";
				case MatchOperation.matchEqual:
					return "=";
				case MatchOperation.matchContains:
					return "~";
				case MatchOperation.matchLessThan:
					return "<";
				case MatchOperation.matchGreaterThan:
					return ">";
				case MatchOperation.matchLessEqual:
					return "<=";
				case MatchOperation.matchGreaterEqual:
					return ">=";
				default:
					return string.Empty;
			}
		}

		/// <summary>
		/// Reinterprets the match value as a certificate slot: 0 is "leaf", -1 is "root" and any
		/// other value prints as its number, e.g. 2 gives "2".
		/// </summary>
		public static string GetSlotString(MatchOperation matchOp)
		{
			switch ((int)matchOp)
			{
				case 0:
					return "leaf";
				case -1:
					return "root";
				default:
					return ((int)matchOp).ToString();
			}
		}

		/// <summary>
		/// Builds text recursively; verbose only adds brackets around compound nodes, e.g. A and B
		/// renders as "A and B" plainly and "((A) and (B))" when verbose.
		/// </summary>
		public string ToString(bool verbose = false)
		{
			StringBuilder builder = new();

			switch (Operator)
			{
				case ExpressionOperation.opTrue:
					builder.Append("always");
					break;
				case ExpressionOperation.opFalse:
					builder.Append("never");
					break;
				case ExpressionOperation.opIdent:
					builder.AppendFormat("identifier \"{0}\"", KeyString);
					break;
				case ExpressionOperation.opCertGeneric:
					// The key here is rendered through ConvertOid as an OID rather than as ASCII
					// text.
					builder.AppendFormat("certificate {0}[field.{1}] {2}", GetSlotString(KeyMatch), ConvertOid.FromByteArray(Key), GetMatchString(ValueMatch));
					break;
				case ExpressionOperation.opCertField:
					builder.AppendFormat("certificate {0}[{1}] {2} \"{3}\"", GetSlotString(KeyMatch), KeyString, GetMatchString(ValueMatch), ValueString);
					break;
				case ExpressionOperation.opAnchorHash:
					builder.AppendFormat("certificate {0} {1} H\"{2}\"", GetSlotString(KeyMatch), GetMatchString(ValueMatch), KeyHashString);
					break;
				case ExpressionOperation.opAppleAnchor:
					builder.Append("anchor apple");
					break;
				case ExpressionOperation.opNamedAnchor:
					builder.AppendFormat("anchor apple \"{0}\"", ValueString);
					break;
				case ExpressionOperation.opNamedCode:
				builder.AppendFormat("({0})", ValueString);
					break;
				case ExpressionOperation.opAppleGenericAnchor:
					builder.Append("anchor apple generic");
					break;
				case ExpressionOperation.opTrustedCert:
					builder.AppendFormat("certificate {0}trusted", GetSlotString(KeyMatch));
					break;
				case ExpressionOperation.opTrustedCerts:
					builder.Append("anchor trusted");
					break;
				case ExpressionOperation.opAnd:
				case ExpressionOperation.opOr:
					if (verbose) builder.Append("((");
					if (Operand1 != null) builder.Append(Operand1.ToString(verbose));
					if (verbose) builder.Append(')');

					if (Operator == ExpressionOperation.opOr) builder.Append(" or ");
					else if (Operator == ExpressionOperation.opAnd) builder.Append(" and ");

					if (verbose) builder.Append('(');
					if (Operand2 != null) builder.Append(Operand2.ToString(verbose));
					if (verbose) builder.Append("))");
					break;
				default:
					throw new Exception($"Unknown requirements expression operator - {(uint)Operator}");
			}

			return builder.ToString();
		}  

		/// <summary>
		/// Always prints the verbose form so that nesting stays unambiguous in trace output.
		/// </summary>
		public void Print()
		{
			Trace.Write(ToString(true));
		}
}
