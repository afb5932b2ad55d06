/*
 * Evaluates small infix expressions against a dictionary of variables. Parse turns the text into
 * tokens lazily, ShuntingYard reorders them into postfix, and Compile collects that sequence into
 * a stack whose top is the last postfix token. Run and Compare copy that stack and let
 * EvaluateStack pop it recursively, starting from the root operator. The function table is filled
 * per instance by the constructor and AddFunction and is read during evaluation, so it must be
 * complete before Run or Compare. The static Expand helpers walk nested dictionaries and lists,
 * compiling and running every string they meet with a fresh instance.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Solid.Common.Expression
{
    /// <summary>
    /// An instance holds only its function table; the compiled stack is passed in by the caller, so
    /// one instance can run many compiled expressions.
    /// </summary>
    public class Expression
    {
        /// <summary>
        /// Needs digits on both sides of the dot, so 1.5 is a Double while 5 falls through to
        /// Number; each pattern is anchored at the start of the collected word.
        /// </summary>
        private static Regex Double = new Regex(@"^[0-9]+\.[0-9]+");
        private static Regex Number = new Regex(@"^\d+");
        /// <summary>
        /// Allows dots and square brackets after the first character, so a whole path such as
        /// a.b[0].c stays one token for the variable walk in EvaluateStack.
        /// </summary>
        private static Regex Keyword = new Regex(@"^[a-zA-Z_][a-zA-Z_0-9.\[\]]*");

        /// <summary>
        /// Tracks what ShuntingYard may accept next: after an operand or closing paren an operator
        /// is due, after an operator, comma or opening paren an operand. A + or - met while an
        /// operand is due is taken as unary.
        /// </summary>
        enum Expect
        {
            Operand,
            Operator,
        }

        /// <summary>
        /// Keys are stored lower-cased by AddFunction and EvaluateStack lower-cases the called
        /// name, so calls are case-insensitive. Each function receives its evaluated arguments in
        /// source order plus the token position for error messages.
        /// </summary>
        Dictionary<string, Func<ExpressionToken[], int, ExpressionToken>> Functions = new Dictionary<string, Func<ExpressionToken[], int, ExpressionToken>>();

        /// <summary>
        /// Registers built-ins by flag group; names from a group whose flag is not set stay
        /// unknown, and calling them fails during evaluation with Function not found, not during
        /// Compile.
        /// </summary>
        public Expression(ExpressionFunctionFlags Flags)
        {
            if (Flags.HasFlag(ExpressionFunctionFlags.Basic))
            {
                AddFunction("uuid", ExpressionFunctions.Uuid);
                AddFunction("min", ExpressionFunctions.Min);
                AddFunction("max", ExpressionFunctions.Max);
                AddFunction("upper", ExpressionFunctions.Upper);
                AddFunction("lower", ExpressionFunctions.Lower);
                AddFunction("coalesce", ExpressionFunctions.Coalesce);
                AddFunction("str", ExpressionFunctions.Str);
                AddFunction("substr", ExpressionFunctions.SubStr);
                AddFunction("left", ExpressionFunctions.Left);
                AddFunction("right", ExpressionFunctions.Right);
                AddFunction("padl", ExpressionFunctions.PadL);
                AddFunction("padr", ExpressionFunctions.PadR);
                AddFunction("int", ExpressionFunctions.Int);
                AddFunction("long", ExpressionFunctions.Long);
                AddFunction("float", ExpressionFunctions.Float);
                AddFunction("double", ExpressionFunctions.Double);
                AddFunction("replace", ExpressionFunctions.Replace);
                AddFunction("round", ExpressionFunctions.Round);
                AddFunction("ceil", ExpressionFunctions.Ceil);
                AddFunction("floor", ExpressionFunctions.Floor);
                AddFunction("isodate", ExpressionFunctions.DateIso);
                AddFunction("year", ExpressionFunctions.Year);
                AddFunction("month", ExpressionFunctions.Month);
                AddFunction("day", ExpressionFunctions.Day);
                AddFunction("hour", ExpressionFunctions.Hour);
                AddFunction("minute", ExpressionFunctions.Minute);
                AddFunction("second", ExpressionFunctions.Second);
                AddFunction("week", ExpressionFunctions.Week);
                AddFunction("env", ExpressionFunctions.Env);
                AddFunction("sha1", ExpressionFunctions.Sha1);
                AddFunction("sha256", ExpressionFunctions.Sha256);
                AddFunction("sha384", ExpressionFunctions.Sha384);
                AddFunction("sha512", ExpressionFunctions.Sha512);
            }

            if (Flags.HasFlag(ExpressionFunctionFlags.Directory))
            {
                AddFunction("commonAppData", ExpressionFunctions.CommonAppData);
                AddFunction("userHome", ExpressionFunctions.UserHome);
                AddFunction("userDocuments", ExpressionFunctions.UserDocuments);
                AddFunction("userDesktop", ExpressionFunctions.UserDesktop);
                AddFunction("pathJoin", ExpressionFunctions.PathJoin);
            }
        }

        /// <summary>
        /// Dictionary.Add throws ArgumentException when the lower-cased name is already present, so
        /// a registered name cannot be replaced here and names differing only by case collide.
        /// </summary>
        public void AddFunction(string Name, Func<ExpressionToken[], int, ExpressionToken> Value)
        {
            Functions.Add(Name.ToLower(), Value);
        }

        /// <summary>
        /// Parse and ShuntingYard are lazy iterators; the Stack constructor drives them to the end,
        /// so parse and syntax exceptions surface here. Pushing the postfix sequence in order
        /// leaves its last token on top: for 1 + 2 * 3 the postfix is 1 2 3 * + and + is on top.
        /// </summary>
        public Stack<ExpressionToken> Compile(string Data)
        {
            return new Stack<ExpressionToken>(ShuntingYard(Parse(Data, 0, Data.Length)));
        }

        /// <summary>
        /// The source is compiled as an expression, not used as plain text. Quoted text such as
        /// 'hello' is a String literal, while unquoted hello becomes a variable lookup, yields null
        /// when no such variable exists, and so returns the empty string.
        /// </summary>
        public static string ExpandString(ExpressionFunctionFlags Flags, string Source, IDictionary<string, object> Variables)
        {
            var expression = new Expression(Flags);
            var postfix = expression.Compile(Source);
            var result = expression.Run(postfix, Variables);
            
            return result?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Only values are expanded; keys are copied unchanged into a new dictionary and the input
        /// is not modified.
        /// </summary>
        public static Dictionary<string, object> ExpandDictionary(ExpressionFunctionFlags Flags, Dictionary<string, object> TokenObject, Dictionary<string, object> Variables)
        {
            var output = new Dictionary<string, object>();

            foreach (var jt in TokenObject)
            {
                output.Add(jt.Key, Expand(Flags, jt.Value, Variables));
            }

            return output;
        }

        /// <summary>
        /// Each item is expanded in order into a new list; nested lists and dictionaries are
        /// handled by Expand.
        /// </summary>
        public static List<object> ExpandList(ExpressionFunctionFlags Flags, List<object> TokenList, Dictionary<string, object> Variables)
        {
            var output = new List<object>();

            foreach (var jt in TokenList)
            {
                output.Add(Expand(Flags, jt, Variables));
            }

            return output;
        }

        /// <summary>
        /// Dispatches on runtime type and recurses through nested containers. Only
        /// Dictionary&lt;string, object&gt; and List&lt;object&gt; values are descended into;
        /// numbers, booleans and other collections are returned as given.
        /// </summary>
        public static object Expand(ExpressionFunctionFlags Flags, object Token, Dictionary<string, object> Variables)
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

            return Token;
        }

        /// <summary>
        /// The double copy keeps the caller's stack intact: each Stack(IEnumerable) copy reverses
        /// the order, so two copies restore the original top while EvaluateStack consumes only the
        /// copy.
        /// </summary>
        public bool Compare(Stack<ExpressionToken> PostfixNotation, IDictionary<string, object> Variables)
        {
            return EvaluateStack(new Stack<ExpressionToken>(new Stack<ExpressionToken>(PostfixNotation)), Variables).BoolValue;
        }

        /// <summary>
        /// Uses the same double copy as Compare, so one compiled stack can be run repeatedly.
        /// </summary>
        public object Run(Stack<ExpressionToken> PostfixNotation, IDictionary<string, object> Variables)
        {
            ExpressionToken t = EvaluateStack(new Stack<ExpressionToken>(new Stack<ExpressionToken>(PostfixNotation)), Variables);

            // Maps the result token to a plain value; String and any other token type fall to the
            // default and return the token's text.
            switch (t.Type)
            {
                case ExpressionTokenType.Null:
                    return null;

                case ExpressionTokenType.Boolean:
                    return t.BoolValue;

                case ExpressionTokenType.Double:
                    return t.DblValue;

                case ExpressionTokenType.Number:
                    return t.NumValue;

                default:
                    return t.StrValue;
            }
        }

        /// <summary>
        /// Reads a quoted literal starting just after the opening quote. CharsRead counts every
        /// character consumed, including the closing quote, so Parse can skip them: for 'ab' at
        /// index 0 it reads a, b and the quote, returns ab and reports 3. Without a closing EndChar
        /// the loop stops at Count and returns what was collected.
        /// </summary>
        private string ParseString(string Data, int Offset, int Count, char EndChar, out int CharsRead)
        {
            StringBuilder sb = new StringBuilder();
            bool bEscaped = false;

            CharsRead = 0;
            // Count is the end index, not a length, matching how Parse passes it.
            for (var i = Offset; i < Count; i++)
            {
                CharsRead++;

                // A backslash is not copied; it only marks the next character for translation.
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
                            // Reads exactly four hex digits after the u and advances i and
                            // CharsRead past them; fewer than four remaining characters make
                            // Substring throw, and non-hex characters make int.Parse throw.
                            sb.Append((char)int.Parse(Data.Substring(i + 1, 4), System.Globalization.NumberStyles.HexNumber));
                            CharsRead += 4;
                            i += 4;
                            break;

                        // Any other escaped character, such as a backslash or the quote itself, is
                        // copied as is, which is how a quote is embedded in a literal.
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

        /// <summary>
        /// Decimal counts as a float type here, so decimal variables become Double tokens.
        /// </summary>
        private static bool IsFloatType(object o)
        {
            var t = Type.GetTypeCode(o.GetType());
            if ((t == TypeCode.Decimal) || (t == TypeCode.Double) || (t == TypeCode.Single))
            { return true; }

            return false;
        }

        /// <summary>
        /// Also matches the float types, but EvaluateStack tests IsFloatType first, so this branch
        /// only sees the remaining integral types such as byte, uint or ulong.
        /// </summary>
        private static bool IsNumericType(object o)
        {
            var t = Type.GetTypeCode(o.GetType());
            if ((t == TypeCode.SByte) || (t == TypeCode.Byte) || (t == TypeCode.Int16) || (t == TypeCode.UInt16) || (t == TypeCode.Int32) || (t == TypeCode.UInt32) ||
                (t == TypeCode.Int64) || (t == TypeCode.UInt64) || (t == TypeCode.Single) || (t == TypeCode.Double) || (t == TypeCode.Decimal))
            { return true; }

            return false;
        }

        /// <summary>
        /// Resolves one path segment: dictionary entries by key, list items by integer index. A
        /// null current value, a missing key or any other container type gives null, which ends the
        /// walk. A non-numeric index makes int.Parse throw and an out-of-range index makes the list
        /// indexer throw.
        /// </summary>
        private object GetValue(string Key, object CurrentValue)
        {
            if (CurrentValue == null)
            {
                return null;
            }

            if (CurrentValue is IDictionary<string, object> dict)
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

        /// <summary>
        /// Pops the top token, the root of a postfix subtree, and recurses for its operands, so one
        /// call consumes exactly one subtree and leaves the rest of the stack to its caller.
        /// Literal tokens are returned unchanged by the default case.
        /// </summary>
        private ExpressionToken EvaluateStack(Stack<ExpressionToken> TokStack, IDictionary<string, object> Variables)
        {
            ExpressionToken right, left;
            ExpressionToken[] arguments;
            string name;
            Func<ExpressionToken[], int, ExpressionToken> function;

            ExpressionToken token = TokStack.Pop();

            switch (token.Type)
            {
                case ExpressionTokenType.Variable:
                    // The walk starts at the variables dictionary itself; each dot-separated
                    // segment descends one level.
                    var obj = (object)Variables;

                    foreach (var key in token.StrValue.Split('.'))
                    {
                        // A segment with indexes is split into its name and each index: b[0]
                        // becomes b and 0], m[1][2] becomes m, 1] and 2]; the trailing bracket is
                        // trimmed before each lookup.
                        if (key.IndexOf("[") >= 0)
                        {
                            var parts = key.Replace('[', '.').Split('.');
                            obj = GetValue(parts[0], obj);

                            foreach (var part in parts.Skip(1))
                            {
                                obj = GetValue(part.TrimEnd(']'), obj);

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

                    // int and long are tested first so the common integer types become Number
                    // directly. A bool or any other non-container value becomes a String token
                    // holding its ToString text, so true becomes True.
                    if (obj == null)
                    {
                        return new ExpressionToken(ExpressionTokenType.Null, token.Position);
                    }
                    else if ((obj is int) || (obj is long))
                    {
                        return new ExpressionToken(ExpressionTokenType.Number, token.Position, obj.ToString());
                    }
                    else if (IsFloatType(obj))
                    {
                        return new ExpressionToken(ExpressionTokenType.Double, token.Position, obj.ToString());
                    }
                    else if (IsNumericType(obj))
                    {
                        return new ExpressionToken(ExpressionTokenType.Number, token.Position, obj.ToString());
                    }
                    else if (obj is List<object> || obj is IDictionary<string, object>)
                    {
                        throw new ExpressionException(string.Format("{0}: Invalid type for variable ({1})", token.Position, token.StrValue));
                    }

                    return new ExpressionToken(ExpressionTokenType.String, token.Position, obj.ToString());

                case ExpressionTokenType.Function:
                    // Arguments lie below the function in the stack: for max(1,2) the postfix is 1
                    // 2 max, so the first pop yields 2 and the second 1, and Array.Reverse
                    // restores source order [1, 2].
                    arguments = new ExpressionToken[token.ArgCount];

                    for (var k = 0; k < arguments.Length; k++)
                    {
                        arguments[k] = EvaluateStack(TokStack, Variables);
                    }

                    Array.Reverse(arguments);

                    function = null;
                    name = token.StrValue.ToLower();
                    // The name is resolved only at evaluation, so an unknown function is reported
                    // here with its position.
                    if (!Functions.TryGetValue(name, out function))
                    {
                        throw new ExpressionException(string.Format("{0}: Function not found ({1})", token.Position, name));
                    }

                    return function(arguments, token.Position);

                case ExpressionTokenType.Operator:
                    // Right is popped first because it was emitted last: for 7 - 2 the postfix is
                    // 7 2 -, so right is 2 and left is 7.
                    right = EvaluateStack(TokStack, Variables);
                    left = EvaluateStack(TokStack, Variables);   // NOTE the order of evaluation
                    return (token.Value as ExpressionOperator).Evaluate(left, right, token.Position);

                default:
                    return token;
            };
        }

        /// <summary>
        /// Classifies a finished word. Next is the character that ended it, so only a keyword
        /// directly followed by ( becomes a function; a space before the paren yields a variable.
        /// The words true, false, null, and, or and match are tested case-insensitively before the
        /// keyword rule, so they never act as variable names.
        /// </summary>
        private ExpressionToken Identify(string Data, int Position, char Next)
        {
            var dblMatch = Double.Match(Data);
            if (dblMatch.Success)
            {
                return new ExpressionToken(ExpressionTokenType.Double, Position, Data);
            }

            var numMatch = Number.Match(Data);
            if (numMatch.Success)
            {
                return new ExpressionToken(ExpressionTokenType.Number, Position, Data);
            }

            else if (string.Compare(Data, "true", true) == 0)
            {
                return new ExpressionToken(ExpressionTokenType.Boolean, Position, true);
            }

            else if (string.Compare(Data, "false", true) == 0)
            {
                return new ExpressionToken(ExpressionTokenType.Boolean, Position, false);
            }

            else if (string.Compare(Data, "null", true) == 0)
            {
                return new ExpressionToken(ExpressionTokenType.Null, Position);
            }

            else if (string.Compare(Data, "and", true) == 0)
            {
                // and and or share the lowest precedence and associate left, so a or b and c
                // groups as (a or b) and c; comparisons and match sit one level higher.
                return new ExpressionToken(ExpressionTokenType.Operator, Position, new ExpressionOperator(1, ExpressionOperator.Association.Left, false, ExpressionComparisons.And));
            }

            else if (string.Compare(Data, "or", true) == 0)
            {
                return new ExpressionToken(ExpressionTokenType.Operator, Position, new ExpressionOperator(1, ExpressionOperator.Association.Left, false, ExpressionComparisons.Or));
            }

            else if (string.Compare(Data, "match", true) == 0)
            {
                return new ExpressionToken(ExpressionTokenType.Operator, Position, new ExpressionOperator(2, ExpressionOperator.Association.Left, false, ExpressionComparisons.Match));
            }

            else if (Keyword.Match(Data).Success)
            {
                if (Next == '(')
                {
                    return new ExpressionToken(ExpressionTokenType.Function, Position, Data);
                }

                return new ExpressionToken(ExpressionTokenType.Variable, Position, Data);
            }

            throw new ExpressionException(string.Format("{0}: Unable to identify {1}", Position, Data));
        }

        /// <summary>
        /// Position is the index of the character that ended the word, so subtracting the builder
        /// length gives its start: for abc+1 the flush at index 3 records abc at 0.
        /// </summary>
        private void ParseBuilderFlush(List<ExpressionToken> TokenList, StringBuilder Builder, int Position, char Next)
        {
            if (Builder.Length > 0)
            {
                TokenList.Add(Identify(Builder.ToString(), Position - Builder.Length, Next));
                Builder.Clear();
            }
        }

        /// <summary>
        /// Scans Data from Offset up to the end index Count. Characters that are not operators,
        /// quotes, commas, parentheses or whitespace collect in Builder until one of those ends the
        /// word, and Identify classifies it. Tokens are yielded after each character, so the caller
        /// pulls them lazily and TokenList is reused.
        /// </summary>
        private IEnumerable<ExpressionToken> Parse(string Data, int Offset, int Count)
        {
            StringBuilder Builder = new StringBuilder();
            List<ExpressionToken> TokenList = new List<ExpressionToken>();

            for (var i = Offset; i < Count; ++i)
            {
                if (Char.IsWhiteSpace(Data[i]))
                {
                    ParseBuilderFlush(TokenList, Builder, i, Data[i]);
                    continue;
                }

                // The NUL character stands for no following character at the end of input.
                char chNext = '\0';
                if (i + 1 < Count)
                {
                    chNext = Data[i + 1];
                }

                // Extra characters consumed beyond Data[i]: one for the second character of !=, >=
                // and <=, or the literal's length including its closing quote.
                int chars_read = 0;

                switch (Data[i])
                {
                    // + and - allow unary use; ShuntingYard inserts a 0 operand before them when
                    // an operand is expected.
                    case '+':
                        ParseBuilderFlush(TokenList, Builder, i, Data[i]);
                        TokenList.Add(new ExpressionToken(ExpressionTokenType.Operator, i, new ExpressionOperator(3, ExpressionOperator.Association.Left, true, ExpressionOperations.Add)));
                        break;

                    case '-':
                        ParseBuilderFlush(TokenList, Builder, i, Data[i]);
                        TokenList.Add(new ExpressionToken(ExpressionTokenType.Operator, i, new ExpressionOperator(3, ExpressionOperator.Association.Left, true, ExpressionOperations.Sub)));
                        break;

                    case '*': // Operators
                        ParseBuilderFlush(TokenList, Builder, i, Data[i]);
                        TokenList.Add(new ExpressionToken(ExpressionTokenType.Operator, i, new ExpressionOperator(4, ExpressionOperator.Association.Left, false, ExpressionOperations.Mul)));
                        break;

                    case '/':
                        ParseBuilderFlush(TokenList, Builder, i, Data[i]);
                        TokenList.Add(new ExpressionToken(ExpressionTokenType.Operator, i, new ExpressionOperator(4, ExpressionOperator.Association.Left, false, ExpressionOperations.Div)));
                        break;

                    case '%':
                        ParseBuilderFlush(TokenList, Builder, i, Data[i]);
                        TokenList.Add(new ExpressionToken(ExpressionTokenType.Operator, i, new ExpressionOperator(4, ExpressionOperator.Association.Left, false, ExpressionOperations.Mod)));
                        break;

                    // ^ binds tightest and associates right, so 2^3^2 groups as 2^(3^2).
                    case '^':
                        ParseBuilderFlush(TokenList, Builder, i, Data[i]);
                        TokenList.Add(new ExpressionToken(ExpressionTokenType.Operator, i, new ExpressionOperator(5, ExpressionOperator.Association.Right, false, ExpressionOperations.Pow)));
                        break;

                    case '"':
                    case '\'': // String
                        ParseBuilderFlush(TokenList, Builder, i, Data[i]);
                        TokenList.Add(new ExpressionToken(ExpressionTokenType.String, i, ParseString(Data, i + 1, Count, Data[i], out chars_read)));
                        break;

                    case ',':
                        ParseBuilderFlush(TokenList, Builder, i, Data[i]);
                        TokenList.Add(new ExpressionToken(ExpressionTokenType.Comma, i, string.Empty));
                        break;

                    case '(':
                        ParseBuilderFlush(TokenList, Builder, i, Data[i]);
                        TokenList.Add(new ExpressionToken(ExpressionTokenType.ParenStart, i, string.Empty));
                        break;

                    case ')':
                        ParseBuilderFlush(TokenList, Builder, i, Data[i]);
                        TokenList.Add(new ExpressionToken(ExpressionTokenType.ParenEnd, i, string.Empty));
                        break;

                    // Only != is recognised; a lone ! is rejected with its position.
                    case '!':
                        if (chNext == '=')
                        {
                            ParseBuilderFlush(TokenList, Builder, i, Data[i]);
                            chars_read = 1;
                            TokenList.Add(new ExpressionToken(ExpressionTokenType.Operator, i, new ExpressionOperator(2, ExpressionOperator.Association.Left, false, ExpressionComparisons.NotEqual)));
                        }
                        else
                        {
                            throw new ExpressionException(string.Format("{0}: Unable to identify {1}", i, Data[i]));
                        }
                        break;

                    case '>':
                        ParseBuilderFlush(TokenList, Builder, i, Data[i]);
                        if (chNext == '=')
                        {
                            chars_read = 1;
                            TokenList.Add(new ExpressionToken(ExpressionTokenType.Operator, i, new ExpressionOperator(2, ExpressionOperator.Association.Left, false, ExpressionComparisons.GE)));
                        }
                        else
                        {
                            TokenList.Add(new ExpressionToken(ExpressionTokenType.Operator, i, new ExpressionOperator(2, ExpressionOperator.Association.Left, false, ExpressionComparisons.GT)));
                        }
                        break;

                    case '<':
                        ParseBuilderFlush(TokenList, Builder, i, Data[i]);
                        if (chNext == '=')
                        {
                            chars_read = 1;
                            TokenList.Add(new ExpressionToken(ExpressionTokenType.Operator, i, new ExpressionOperator(2, ExpressionOperator.Association.Left, false, ExpressionComparisons.LE)));
                        }
                        else
                        {
                            TokenList.Add(new ExpressionToken(ExpressionTokenType.Operator, i, new ExpressionOperator(2, ExpressionOperator.Association.Left, false, ExpressionComparisons.LT)));
                        }
                        break;

                    // A single = means equality; == yields two Equal operators in a row, and
                    // ShuntingYard rejects the second because it cannot be unary.
                    case '=':
                        ParseBuilderFlush(TokenList, Builder, i, Data[i]);
                        TokenList.Add(new ExpressionToken(ExpressionTokenType.Operator, i, new ExpressionOperator(2, ExpressionOperator.Association.Left, false, ExpressionComparisons.Equal)));
                        break;

                    // Anything else, including digits, letters, dots and brackets, extends the
                    // current word.
                    default:
                        Builder.Append(Data[i]);
                        break;
                }

                /* Save Parsed Tokens */
                i += chars_read;
                // i has already skipped the chars_read extra characters, so the loop's ++i lands
                // on the first unread one.
                foreach (ExpressionToken Tok in TokenList)
                {
                    yield return Tok;
                }

                TokenList.Clear();
            }

            // Flushes a word that runs to the end of input; Next is the NUL character, so a
            // trailing name is always a variable.
            ParseBuilderFlush(TokenList, Builder, Count, '\0');
            foreach (ExpressionToken Tok in TokenList)
            {
                yield return Tok;
            }

            TokenList.Clear();
        }

        /// <summary>
        /// op1 is the incoming operator and op2 the one on top of the stack; true means op2 is
        /// emitted first. Left-associative operators pop equal precedence, right-associative ones
        /// only higher: in 1 - 2 - 3 the second - pops the first, giving 1 2 - 3 -.
        /// </summary>
        private static bool CompareOperators(ExpressionOperator op1, ExpressionOperator op2)
        {
            if (op1.Assoc == ExpressionOperator.Association.Right)
            {
                return op1.Precedence < op2.Precedence;
            }

            return op1.Precedence <= op2.Precedence;
        }

        /// <summary>
        /// Converts infix tokens to postfix with the shunting-yard algorithm, checking via State
        /// that operands and operators alternate. Operands are emitted at once; operators,
        /// functions and opening parens wait on TokenStack. ArgumentStack holds one argument count
        /// per open function call, starting at 1.
        /// </summary>
        private static IEnumerable<ExpressionToken> ShuntingYard(IEnumerable<ExpressionToken> Tokens)
        {
            Expect State = Expect.Operand;
            Stack<ExpressionToken> TokenStack = new Stack<ExpressionToken>();
            Stack<int> ArgumentStack = new Stack<int>();

            foreach (ExpressionToken Tok in Tokens)
            {
                switch (Tok.Type)
                {
                    case ExpressionTokenType.Null:
                    case ExpressionTokenType.Number:
                    case ExpressionTokenType.Double:
                    case ExpressionTokenType.Boolean:
                    case ExpressionTokenType.String:
                    case ExpressionTokenType.Variable:
                        if (State != Expect.Operand)
                        {
                            throw new ExpressionException(string.Format("{0}: Expected operand", Tok.Position));
                        }

                        State = Expect.Operator;
                        yield return Tok;

                        break;

                    case ExpressionTokenType.Function:
                        if (State != Expect.Operand)
                        {
                            throw new ExpressionException(string.Format("{0}: Expected operand", Tok.Position));
                        }

                        // The function waits for its closing paren; State stays Operand so the
                        // following ( is accepted.
                        TokenStack.Push(Tok);
                        ArgumentStack.Push(1);

                        break;

                    case ExpressionTokenType.Comma:
                        if (State != Expect.Operator)
                        {
                            throw new ExpressionException(string.Format("{0}: Expected operator", Tok.Position));
                        }

                        State = Expect.Operand;
                        // Each comma adds one argument to the innermost open call and emits the
                        // operators of the finished argument down to its opening paren, which
                        // stays on the stack.
                        ArgumentStack.Push(ArgumentStack.Pop() + 1);

                        while (TokenStack.Peek().Type != ExpressionTokenType.ParenStart)
                        {
                            yield return TokenStack.Pop();
                        }

                        break;

                    case ExpressionTokenType.Operator:
                        // An operator where an operand is due must be unary: -5 becomes 0 5 -,
                        // with the inserted 0 a Number token carrying a long.
                        if (State != Expect.Operator)
                        {
                            var o = (Tok.Value as ExpressionOperator);

                            if (!o.AllowUnary)
                            {
                                throw new ExpressionException(string.Format("{0}: Expected operator", Tok.Position));
                            }

                            yield return new ExpressionToken(ExpressionTokenType.Number, Tok.Position, 0L);
                        }
                        else
                        {
                            // Pops stacked operators that must apply first: in 1 + 2 * 3, * meets
                            // + on the stack, 4 <= 3 is false, so * is pushed and the postfix ends
                            // 3 * +.
                            while (TokenStack.Any() && TokenStack.Peek().Type == ExpressionTokenType.Operator && CompareOperators(Tok.Value as ExpressionOperator, TokenStack.Peek().Value as ExpressionOperator))
                            {
                                yield return TokenStack.Pop();
                            }
                        }

                        TokenStack.Push(Tok);
                        State = Expect.Operand;

                        break;

                    case ExpressionTokenType.ParenStart:
                        if (State != Expect.Operand)
                        {
                            throw new ExpressionException(string.Format("{0}: Expected operand", Tok.Position));
                        }

                        TokenStack.Push(Tok);

                        break;

                    // A closing paren where an operand is due is allowed only right after an
                    // opening paren, which is how uuid() is accepted; EmptyParenGroup then sets
                    // ArgCount to 0 instead of the initial 1.
                    case ExpressionTokenType.ParenEnd:
                        bool EmptyParenGroup = false;

                        if (State != Expect.Operator)
                        {
                            if (TokenStack.Any())
                            {
                                if (TokenStack.Peek().Type != ExpressionTokenType.ParenStart)
                                {
                                    throw new ExpressionException(string.Format("{0}: Expected operator", Tok.Position));
                                }
                            }

                            EmptyParenGroup = true;
                            State = Expect.Operator;
                        }

                        while (TokenStack.Any() && TokenStack.Peek().Type != ExpressionTokenType.ParenStart)
                        {
                            yield return TokenStack.Pop();
                        }

                        if (!TokenStack.Any())
                        {
                            throw new ExpressionException(string.Format("{0}: Mismatched parentheses", Tok.Position));
                        }

                        // Discards the matching opening paren; if a function sits beneath it, the
                        // group was its argument list and the function is emitted with its final
                        // count.
                        TokenStack.Pop();

                        if (TokenStack.Any())
                        {
                            if (TokenStack.Peek().Type == ExpressionTokenType.Function)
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
                        throw new ExpressionException(string.Format("{0}: Invalid EvalParserToken", Tok.Position));
                }
            }

            // Remaining operators are emitted in stack order; a leftover opening paren means a (
            // was never closed.
            while (TokenStack.Any())
            {
                var topToken = TokenStack.Pop();

                if (topToken.Type == ExpressionTokenType.ParenStart || topToken.Type == ExpressionTokenType.ParenEnd)
                {
                    throw new ExpressionException(string.Format("{0}: Mismatched parentheses", topToken.Position));
                }

                yield return topToken;
            }
        }
    }
}
