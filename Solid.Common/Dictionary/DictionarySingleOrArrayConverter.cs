/*
 * Turns a dictionary value into a List<T>, whether the source is one value, a newline-separated
 * string or any other enumerable. Elements not already of type T are parsed from their string form
 * when T is a string or numeric type. Anything else is cast directly, which throws
 * InvalidCastException for incompatible values.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Solid.Common.Dictionary
{
    public class DictionarySingleOrArrayConverter<T> : IDictionaryConverter
    {
        /// <summary>
        /// Supports only string and numeric T; for any other TypeCode it returns false and the
        /// caller falls back to a plain cast. The Parse calls use the current culture and throw
        /// FormatException or OverflowException on bad text.
        /// </summary>
        private static bool Parse(object source, out object retVal)
        {
            switch (Type.GetTypeCode(typeof(T)))
            {
                case TypeCode.String:
                    retVal = source.ToString();
                    break;

                case TypeCode.Int16:
                    retVal = Int16.Parse(source.ToString());
                    break;

                case TypeCode.UInt16:
                    retVal = UInt16.Parse(source.ToString());
                    break;

                case TypeCode.UInt32:
                    retVal = UInt32.Parse(source.ToString());
                    break;

                case TypeCode.Int32:
                    retVal = Int32.Parse(source.ToString());
                    break;

                case TypeCode.UInt64:
                    retVal = UInt64.Parse(source.ToString());
                    break;

                case TypeCode.Int64:
                    retVal = Int64.Parse(source.ToString());
                    break;

                case TypeCode.Decimal:
                    retVal = decimal.Parse(source.ToString());
                    break;

                case TypeCode.Double:
                    retVal = Double.Parse(source.ToString());
                    break;

                case TypeCode.Single:
                    retVal = Single.Parse(source.ToString());
                    break;

                default:
                    retVal = null;
                    return false;
            }

            return true;
        }

        public object ToObjectProperty(Type destinationType, object source)
        {
            // A string is also IEnumerable of char, so it is checked here first to split it by
            // line rather than by character.
            if (source is IEnumerable enumerable)
            {
                var l = new List<T>();
                if (source is string str)
                {
                    // foreach line after splitting
                    foreach (object s in str.Split('\n'))
                    {
                        // Split produces strings: when T is string they are added as-is; otherwise
                        // each is parsed. For example, with T int, "1\n2" gives [1, 2].
                        if ((s.GetType() != typeof(T)) && Parse(s, out object retVal))
                        {
                            l.Add((T)retVal);
                        }
                        else
                        {
                            l.Add((T)s);
                        }
                    }
                }
                else
                {
                    // foreach object
                    foreach (var o in enumerable)
                    {
                        // An element already of type T is cast and kept as is, so a mixed list
                        // such as [1, "2"] for int gives [1, 2].
                        if ((o.GetType() != typeof(T)) && Parse(o, out object retVal))
                        {
                            l.Add((T)retVal);
                        }
                        else
                        {
                            l.Add((T)o);
                        }
                    }
                }

                return l;
            }

            // A single non-enumerable value becomes a one-element list, e.g. 5L with T int gives
            // [5].
            if ((source != null) && (source.GetType() != typeof(T)) && Parse(source, out object value))
            {
                return new List<T> { (T)value };
            }

            // A null source reaches this cast: for a reference T the list holds one null, and for
            // a value-type T the unboxing throws.
            return new List<T> { (T)source };
        }
    }
}
