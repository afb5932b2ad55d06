/*
 * Converts any dictionary value to its ToString() text, whatever the destination type; a null
 * source throws.
 */
using System;

namespace Solid.Common.Dictionary
{
    public class DictionaryStringConverter : IDictionaryConverter
    {
        public object ToObjectProperty(Type destinationType, object source)
        {
            return source.ToString();
        }
    }
}
