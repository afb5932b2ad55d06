using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Solid.Common
{
    public class Query
    {
        private static Regex Double = new Regex(@"^[0-9]+\.[0-9]+");
        private static Regex Number = new Regex(@"^\d+");
        private static Regex Keyword = new Regex(@"^[a-zA-Z_][a-zA-Z_0-9.\[\]]*");

        enum Expect
        {
            Operand,
            Operator,
        }

        Dictionary<string, Func<QueryToken[], int, QueryToken>> Functions = new Dictionary<string, Func<QueryToken[], int, QueryToken>>();

        public Query(QueryFunctionFlags Flags)
        {
            if (Flags.HasFlag(QueryFunctionFlags.Basic))
            {
                AddFunction("uuid", QueryFunctions.Uuid);
                AddFunction("min", QueryFunctions.Min);
                AddFunction("max", QueryFunctions.Max);
                AddFunction("upper", QueryFunctions.Upper);
                AddFunction("lower", QueryFunctions.Lower);
                AddFunction("coalesce", QueryFunctions.Coalesce);
                AddFunction("str", QueryFunctions.Str);
                AddFunction("substr", QueryFunctions.SubStr);
                AddFunction("left", QueryFunctions.Left);
                AddFunction("right", QueryFunctions.Right);
                AddFunction("padl", QueryFunctions.PadL);
                AddFunction("padr", QueryFunctions.PadR);
                AddFunction("int", QueryFunctions.Int);
                AddFunction("long", QueryFunctions.Long);
                AddFunction("float", QueryFunctions.Float);
                AddFunction("double", QueryFunctions.Double);
                AddFunction("replace", QueryFunctions.Replace);
                AddFunction("round", QueryFunctions.Round);
                AddFunction("ceil", QueryFunctions.Ceil);
                AddFunction("floor", QueryFunctions.Floor);
                AddFunction("isodate", QueryFunctions.IsoDate);
                AddFunction("year", QueryFunctions.Year);
                AddFunction("month", QueryFunctions.Month);
                AddFunction("day", QueryFunctions.Day);
                AddFunction("hour", QueryFunctions.Hour);
                AddFunction("minute", QueryFunctions.Minute);
                AddFunction("second", QueryFunctions.Second);
                AddFunction("week", QueryFunctions.Week);
                AddFunction("env", QueryFunctions.Env);
                AddFunction("sha1", QueryFunctions.Sha1);
                AddFunction("sha256", QueryFunctions.Sha256);
                AddFunction("sha384", QueryFunctions.Sha384);
                AddFunction("sha512", QueryFunctions.Sha512);
            }

            if (Flags.HasFlag(QueryFunctionFlags.Directory))
            {
                AddFunction("commonAppData", QueryFunctions.CommonAppData);
                AddFunction("userHome", QueryFunctions.UserHome);
                AddFunction("userDocuments", QueryFunctions.UserDocuments);
                AddFunction("userDesktop", QueryFunctions.UserDesktop);
                AddFunction("pathJoin", QueryFunctions.PathJoin);
            }
        }

        public void AddFunction(string Name, Func<QueryToken[], int, QueryToken> Value)
        {
            Functions.Add(Name.ToLower(), Value);
        }

        public Stack<QueryToken> Compile(string Data)
        {
            return new Stack<QueryToken>(ShuntingYard(Parse(Data, 0, Data.Length)));
        }

        public static string ExpandString(QueryFunctionFlags Flags, string Source, Dictionary<string, object> Variables)
        {
            var q = new Query(Flags);
            var s = q.Compile(Source);
            var o = q.Run(s, Variables);
            
            return o?.ToString() ?? string.Empty;
        }

        public static Dictionary<string, object> ExpandDictionary(QueryFunctionFlags Flags, Dictionary<string, object> TokenObject, Dictionary<string, object> Variables)
        {
            var output = new Dictionary<string, object>();

            foreach (var jt in TokenObject)
            {
                output.Add(jt.Key, Expand(Flags, jt.Value, Variables));
            }

            return output;
        }

        public static List<object> ExpandList(QueryFunctionFlags Flags, List<object> TokenList, Dictionary<string, object> Variables)
        {
            var output = new List<object>();

            foreach (var jt in TokenList)
            {
                output.Add(Expand(Flags, jt, Variables));
            }

            return output;
        }

        public static object Expand(QueryFunctionFlags Flags, object Token, Dictionary<string, object> Variables)
        {
            if (Token == null)
            {
                return null;
            }

            else if (Token is string)
            {
                return ExpandString(Flags, Token as string, Variables);
            }

            else if (Token is Dictionary<string, object> dictionaryObject)
            {
                return ExpandDictionary(Flags, dictionaryObject, Variables);
            }

            else if (Token is List<object> listObject)
            {
                return ExpandList(Flags, listObject, Variables);
            }

            return null;
        }

        public bool Compare(Stack<QueryToken> PostfixNotation, Dictionary<string, object> Variables)
        {
            return EvaluateStack(new Stack<QueryToken>(new Stack<QueryToken>(PostfixNotation)), Variables).BoolValue;
        }

        public object Run(Stack<QueryToken> PostfixNotation, Dictionary<string, object> Variables)
        {
            QueryToken t = EvaluateStack(new Stack<QueryToken>(new Stack<QueryToken>(PostfixNotation)), Variables);

            switch (t.Type)
            {
                case QueryTokenType.Null:
                    return null;

                case QueryTokenType.Boolean:
                    return t.BoolValue;

                case QueryTokenType.Double:
                    return t.DblValue;

                case QueryTokenType.Number:
                    return t.NumValue;

                default:
                    return t.StrValue;
            }
        }

        private string ParseString(string Data, int Offset, int Count, char EndChar, out int CharsRead)
        {
            StringBuilder sb = new StringBuilder();
            bool bEscaped = false;

            CharsRead = 0;
            for (var i = Offset; i < Count; i++)
            {
                CharsRead++;

                if ((!bEscaped) && (Data[i] == '\\'))
                {
                    bEscaped = true;
                }

                else if ((!bEscaped) && (Data[i] == EndChar))
                {
                    break;
                }

                else if (bEscaped)
                {
                    switch (Data[i])
                    {
                        case 'b':
                            sb.Append('\b');
                            break;

                        case 'f':
                            sb.Append('\f');
                            break;

                        case 'n':
                            sb.Append('\n');
                            break;

                        case 'r':
                            sb.Append('\r');
                            break;

                        case 't':
                            sb.Append('\t');
                            break;

                        case 'v':
                            sb.Append((char)0x0b); // Vertical Tab
                            break;

                        case 'u': // Unicode literal
                            sb.Append((char)int.Parse(Data.Substring(i + 1, 4), System.Globalization.NumberStyles.HexNumber));
                            CharsRead += 4;
                            i += 4;
                            break;

                        default:
                            sb.Append(Data[i]);
                            break;
                    }

                    bEscaped = false;
                }

                else
                {
                    sb.Append(Data[i]);
                }
            }

            return sb.ToString();
        }

        private static bool IsFloatType(object o)
        {
            var t = Type.GetTypeCode(o.GetType());
            if ((t == TypeCode.Decimal) || (t == TypeCode.Double) || (t == TypeCode.Single))
            { return true; }

            return false;
        }

        private static bool IsNumericType(object o)
        {
            var t = Type.GetTypeCode(o.GetType());
            if ((t == TypeCode.SByte) || (t == TypeCode.Byte) || (t == TypeCode.Int16) || (t == TypeCode.UInt16) || (t == TypeCode.Int32) || (t == TypeCode.UInt32) ||
                (t == TypeCode.Int64) || (t == TypeCode.UInt64) || (t == TypeCode.Single) || (t == TypeCode.Double) || (t == TypeCode.Decimal))
            { return true; }

            return false;
        }

        private object GetValue(string Key, object CurrentValue)
        {
            if (CurrentValue == null)
            {
                return null;
            }

            if (CurrentValue is Dictionary<string, object> dict)
            {
                if (dict.TryGetValue(Key, out var output))
                {
                    return output;
                }
            }

            else if (CurrentValue is IList list)
            {
                var nKey = int.Parse(Key);
                return list[nKey];
            }

            return null;
        }

        private QueryToken EvaluateStack(Stack<QueryToken> TokStack, Dictionary<string, object> Variables)
        {
            QueryToken q, s;
            QueryToken[] a;
            string n;
            Func<QueryToken[], int, QueryToken> m;

            QueryToken qt = TokStack.Pop();

            switch (qt.Type)
            {
                case QueryTokenType.Variable:
                    var obj = (object)Variables;

                    foreach (var key in qt.StrValue.Split('.'))
                    {
                        if (key.IndexOf("[") >= 0)
                        {
                            var parts = key.Replace('[', '.').Split('.');
                            obj = GetValue(parts[0], obj);

                            foreach (var pp in parts.Skip(1))
                            {
                                obj = GetValue(pp.TrimEnd(']'), obj);

                                if (obj == null)
                                {
                                    break;
                                }
                            }
                        }

                        else
                        {
                            obj = GetValue(key, obj);
                        }
                                                
                        if (obj == null)
                        {
                            break;
                        }
                    }

                    if (obj == null)
                    {
                        return new QueryToken(QueryTokenType.Null, qt.Position);
                    }
                    else if ((obj is int) || (obj is float) || (obj is long))
                    {
                        return new QueryToken(QueryTokenType.Number, qt.Position, obj.ToString());
                    }
                    else if (IsFloatType(obj))
                    {
                        return new QueryToken(QueryTokenType.Double, qt.Position, obj.ToString());
                    }
                    else if (IsNumericType(obj))
                    {
                        return new QueryToken(QueryTokenType.Number, qt.Position, obj.ToString());
                    }
                    else if (obj is List<object> || obj is Dictionary<string, object>)
                    {
                        throw new QueryException(string.Format("{0}: Invalid type for variable ({1})", qt.Position, qt.StrValue));
                    }

                    return new QueryToken(QueryTokenType.String, qt.Position, obj.ToString());

                case QueryTokenType.Function:
                    a = new QueryToken[qt.ArgCount];

                    for (var k = 0; k < a.Length; k++)
                    {
                        a[k] = EvaluateStack(TokStack, Variables);
                    }

                    Array.Reverse(a);

                    m = null;
                    n = qt.StrValue.ToLower();
                    if (!Functions.TryGetValue(n, out m))
                    {
                        throw new QueryException(string.Format("{0}: Function not found ({1})", qt.Position, n));
                    }

                    return m(a, qt.Position);

                case QueryTokenType.Operator:
                    q = EvaluateStack(TokStack, Variables);
                    s = EvaluateStack(TokStack, Variables);   // NOTE the order of evaluation
                    return (qt.Value as QueryOperator).Evaluate(s, q, qt.Position);

                default:
                    return qt;
            };
        }

        private QueryToken Identify(string Data, int Position, char Next)
        {
            var dblMatch = Double.Match(Data);
            if (dblMatch.Success)
            {
                return new QueryToken(QueryTokenType.Double, Position, Data);
            }

            var numMatch = Number.Match(Data);
            if (numMatch.Success)
            {
                return new QueryToken(QueryTokenType.Number, Position, Data);
            }

            else if (string.Compare(Data, "true", true) == 0)
            {
                return new QueryToken(QueryTokenType.Boolean, Position, true);
            }

            else if (string.Compare(Data, "false", true) == 0)
            {
                return new QueryToken(QueryTokenType.Boolean, Position, false);
            }

            else if (string.Compare(Data, "null", true) == 0)
            {
                return new QueryToken(QueryTokenType.Null, Position);
            }

            else if (string.Compare(Data, "and", true) == 0)
            {
                return new QueryToken(QueryTokenType.Operator, Position, new QueryOperator(1, QueryOperator.Association.Left, false, QueryComparisons.And));
            }

            else if (string.Compare(Data, "or", true) == 0)
            {
                return new QueryToken(QueryTokenType.Operator, Position, new QueryOperator(1, QueryOperator.Association.Left, false, QueryComparisons.Or));
            }

            else if (string.Compare(Data, "match", true) == 0)
            {
                return new QueryToken(QueryTokenType.Operator, Position, new QueryOperator(2, QueryOperator.Association.Left, false, QueryComparisons.Match));
            }

            else if (Keyword.Match(Data).Success)
            {
                if (Next == '(')
                {
                    return new QueryToken(QueryTokenType.Function, Position, Data);
                }

                return new QueryToken(QueryTokenType.Variable, Position, Data);
            }

            throw new QueryException(string.Format("{0}: Unable to identify {1}", Position, Data));
        }

        private void ParseBuilderFlush(List<QueryToken> TokenList, StringBuilder Builder, int Position, char Next)
        {
            if (Builder.Length > 0)
            {
                TokenList.Add(Identify(Builder.ToString(), Position - Builder.Length, Next));
                Builder.Clear();
            }
        }

        private IEnumerable<QueryToken> Parse(string Data, int Offset, int Count)
        {
            StringBuilder Builder = new StringBuilder();
            List<QueryToken> TokenList = new List<QueryToken>();

            for (var i = Offset; i < Count; ++i)
            {
                if (Char.IsWhiteSpace(Data[i]))
                {
                    ParseBuilderFlush(TokenList, Builder, i, Data[i]);
                    continue;
                }

                char chNext = '\0';
                if (i + 1 < Count)
                {
                    chNext = Data[i + 1];
                }

                int chars_read = 0;

                switch (Data[i])
                {
                    case '+':
                        ParseBuilderFlush(TokenList, Builder, i, Data[i]);
                        TokenList.Add(new QueryToken(QueryTokenType.Operator, i, new QueryOperator(3, QueryOperator.Association.Left, true, QueryOperations.Add)));
                        break;

                    case '-':
                        ParseBuilderFlush(TokenList, Builder, i, Data[i]);
                        TokenList.Add(new QueryToken(QueryTokenType.Operator, i, new QueryOperator(3, QueryOperator.Association.Left, true, QueryOperations.Sub)));
                        break;

                    case '*': // Operators
                        ParseBuilderFlush(TokenList, Builder, i, Data[i]);
                        TokenList.Add(new QueryToken(QueryTokenType.Operator, i, new QueryOperator(4, QueryOperator.Association.Left, false, QueryOperations.Mul)));
                        break;

                    case '/':
                        ParseBuilderFlush(TokenList, Builder, i, Data[i]);
                        TokenList.Add(new QueryToken(QueryTokenType.Operator, i, new QueryOperator(4, QueryOperator.Association.Left, false, QueryOperations.Div)));
                        break;

                    case '%':
                        ParseBuilderFlush(TokenList, Builder, i, Data[i]);
                        TokenList.Add(new QueryToken(QueryTokenType.Operator, i, new QueryOperator(4, QueryOperator.Association.Left, false, QueryOperations.Mod)));
                        break;

                    case '^':
                        ParseBuilderFlush(TokenList, Builder, i, Data[i]);
                        TokenList.Add(new QueryToken(QueryTokenType.Operator, i, new QueryOperator(5, QueryOperator.Association.Right, false, QueryOperations.Pow)));
                        break;

                    case '"':
                    case '\'': // String
                        ParseBuilderFlush(TokenList, Builder, i, Data[i]);
                        TokenList.Add(new QueryToken(QueryTokenType.String, i, ParseString(Data, i + 1, Count, Data[i], out chars_read)));
                        break;

                    case ',':
                        ParseBuilderFlush(TokenList, Builder, i, Data[i]);
                        TokenList.Add(new QueryToken(QueryTokenType.Comma, i, string.Empty));
                        break;

                    case '(':
                        ParseBuilderFlush(TokenList, Builder, i, Data[i]);
                        TokenList.Add(new QueryToken(QueryTokenType.ParenStart, i, string.Empty));
                        break;

                    case ')':
                        ParseBuilderFlush(TokenList, Builder, i, Data[i]);
                        TokenList.Add(new QueryToken(QueryTokenType.ParenEnd, i, string.Empty));
                        break;

                    case '!':
                        if (chNext == '=')
                        {
                            ParseBuilderFlush(TokenList, Builder, i, Data[i]);
                            chars_read = 1;
                            TokenList.Add(new QueryToken(QueryTokenType.Operator, i, new QueryOperator(2, QueryOperator.Association.Left, false, QueryComparisons.NotEqual)));
                        }
                        break;

                    case '>':
                        ParseBuilderFlush(TokenList, Builder, i, Data[i]);
                        if (chNext == '=')
                        {
                            chars_read = 1;
                            TokenList.Add(new QueryToken(QueryTokenType.Operator, i, new QueryOperator(2, QueryOperator.Association.Left, false, QueryComparisons.GE)));
                        }
                        else
                        {
                            TokenList.Add(new QueryToken(QueryTokenType.Operator, i, new QueryOperator(2, QueryOperator.Association.Left, false, QueryComparisons.GT)));
                        }
                        break;

                    case '<':
                        ParseBuilderFlush(TokenList, Builder, i, Data[i]);
                        if (chNext == '=')
                        {
                            chars_read = 1;
                            TokenList.Add(new QueryToken(QueryTokenType.Operator, i, new QueryOperator(2, QueryOperator.Association.Left, false, QueryComparisons.LE)));
                        }
                        else
                        {
                            TokenList.Add(new QueryToken(QueryTokenType.Operator, i, new QueryOperator(2, QueryOperator.Association.Left, false, QueryComparisons.LT)));
                        }
                        break;

                    case '=':
                        ParseBuilderFlush(TokenList, Builder, i, Data[i]);
                        TokenList.Add(new QueryToken(QueryTokenType.Operator, i, new QueryOperator(2, QueryOperator.Association.Left, false, QueryComparisons.Equal)));
                        break;

                    default:
                        Builder.Append(Data[i]);
                        break;
                }

                /* Save Parsed Tokens */
                i += chars_read;
                foreach (QueryToken Tok in TokenList)
                {
                    yield return Tok;
                }

                TokenList.Clear();
            }

            ParseBuilderFlush(TokenList, Builder, Count, '\0');
            foreach (QueryToken Tok in TokenList)
            {
                yield return Tok;
            }

            TokenList.Clear();
        }

        private static bool CompareOperators(QueryOperator op1, QueryOperator op2)
        {
            if (op1.Assoc == QueryOperator.Association.Right)
            {
                return op1.Precedence < op2.Precedence;
            }

            return op1.Precedence <= op2.Precedence;
        }

        private static IEnumerable<QueryToken> ShuntingYard(IEnumerable<QueryToken> Tokens)
        {
            Expect State = Expect.Operand;
            Stack<QueryToken> TokenStack = new Stack<QueryToken>();
            Stack<int> ArgumentStack = new Stack<int>();

            foreach (QueryToken Tok in Tokens)
            {
                switch (Tok.Type)
                {
                    case QueryTokenType.Null:
                    case QueryTokenType.Number:
                    case QueryTokenType.Double:
                    case QueryTokenType.Boolean:
                    case QueryTokenType.String:
                    case QueryTokenType.Variable:
                        if (State != Expect.Operand)
                        {
                            throw new QueryException(string.Format("{0}: Expected operand", Tok.Position));
                        }

                        State = Expect.Operator;
                        yield return Tok;

                        break;

                    case QueryTokenType.Function:
                        if (State != Expect.Operand)
                        {
                            throw new QueryException(string.Format("{0}: Expected operand", Tok.Position));
                        }

                        TokenStack.Push(Tok);
                        ArgumentStack.Push(1);

                        break;

                    case QueryTokenType.Comma:
                        if (State != Expect.Operator)
                        {
                            throw new QueryException(string.Format("{0}: Expected operator", Tok.Position));
                        }

                        State = Expect.Operand;
                        ArgumentStack.Push(ArgumentStack.Pop() + 1);

                        while (TokenStack.Peek().Type != QueryTokenType.ParenStart)
                        {
                            yield return TokenStack.Pop();
                        }

                        break;

                    case QueryTokenType.Operator:
                        if (State != Expect.Operator)
                        {
                            var o = (Tok.Value as QueryOperator);

                            if (!o.AllowUnary)
                            {
                                throw new QueryException(string.Format("{0}: Expected operator", Tok.Position));
                            }

                            yield return new QueryToken(QueryTokenType.Number, Tok.Position, 0L);
                        }
                        else
                        {
                            while (TokenStack.Any() && TokenStack.Peek().Type == QueryTokenType.Operator && CompareOperators(Tok.Value as QueryOperator, TokenStack.Peek().Value as QueryOperator))
                            {
                                yield return TokenStack.Pop();
                            }
                        }

                        TokenStack.Push(Tok);
                        State = Expect.Operand;

                        break;

                    case QueryTokenType.ParenStart:
                        if (State != Expect.Operand)
                        {
                            throw new QueryException(string.Format("{0}: Expected operand", Tok.Position));
                        }

                        TokenStack.Push(Tok);

                        break;

                    case QueryTokenType.ParenEnd:
                        bool EmptyParenGroup = false;

                        if (State != Expect.Operator)
                        {
                            if (TokenStack.Any())
                            {
                                if (TokenStack.Peek().Type != QueryTokenType.ParenStart)
                                {
                                    throw new QueryException(string.Format("{0}: Expected operator", Tok.Position));
                                }
                            }

                            EmptyParenGroup = true;
                            State = Expect.Operator;
                        }

                        while (TokenStack.Any() && TokenStack.Peek().Type != QueryTokenType.ParenStart)
                        {
                            yield return TokenStack.Pop();
                        }

                        if (!TokenStack.Any())
                        {
                            throw new QueryException(string.Format("{0}: Mismatched parentheses", Tok.Position));
                        }

                        TokenStack.Pop();

                        if (TokenStack.Any())
                        {
                            if (TokenStack.Peek().Type == QueryTokenType.Function)
                            {
                                var topToken = TokenStack.Pop();
                                topToken.ArgCount = ArgumentStack.Pop();

                                if (EmptyParenGroup)
                                {
                                    topToken.ArgCount = 0;
                                }

                                yield return topToken;
                            }
                        }

                        break;

                    default:
                        throw new QueryException(string.Format("{0}: Invalid EvalParserToken", Tok.Position));
                }
            }

            while (TokenStack.Any())
            {
                var topToken = TokenStack.Pop();

                if (topToken.Type == QueryTokenType.ParenStart || topToken.Type == QueryTokenType.ParenEnd)
                {
                    throw new QueryException(string.Format("{0}: Mismatched parentheses", topToken.Position));
                }

                yield return topToken;
            }
        }
    }
}
