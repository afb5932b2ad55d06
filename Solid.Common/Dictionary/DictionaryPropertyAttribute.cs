/*
 * Attribute for a property or constructor parameter, at most once, carrying a key Name, an Ignore
 * flag, a Converter type and a Default value.
 */
using System;

namespace Solid.Common.Dictionary
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Property, AllowMultiple = false)]
    public sealed class DictionaryPropertyAttribute : Attribute
    {
        public string Name { get; set; }

        public bool Ignore { get; set; }

        public Type Converter { get; set; }

        public object Default { get; set; }
    }
}
