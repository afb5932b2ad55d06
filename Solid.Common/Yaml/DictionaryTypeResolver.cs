/*
 * Makes YamlDotNet deserialise untyped YAML into plain CLR containers. Sequences become
 * List<object>, mappings become string-keyed dictionaries, optionally with case-insensitive keys,
 * and every scalar becomes a string, so 42 or true arrive as text.
 */
using System;
using System.Collections.Generic;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

namespace Solid.Common.Yaml;

public class DictionaryTypeResolver : INodeTypeResolver
{
    /// <summary>
    /// Uses ordinal case-insensitive key comparison, so lookups for Name and name find the same
    /// entry.
    /// </summary>
    protected class CaseInsenstiveDictionary : Dictionary<string, object> {
        public CaseInsenstiveDictionary()
            : base(StringComparer.OrdinalIgnoreCase)
        {
        }
    }

    private readonly bool propertyNameCaseInsensitive;

    public DictionaryTypeResolver(bool propertyNameCaseInsensitive = false)
    {
        this.propertyNameCaseInsensitive = propertyNameCaseInsensitive;
    }
    
    bool INodeTypeResolver.Resolve(NodeEvent nodeEvent, ref Type? currentType)
    {
        switch (nodeEvent)
        {
            case SequenceStart:
                currentType = typeof(List<object>);
                break;

            case MappingStart:
                if (propertyNameCaseInsensitive)
                    currentType = typeof(CaseInsenstiveDictionary);
                else
                    currentType = typeof(Dictionary<string, object>);
                break;

            case Scalar:
                currentType = typeof(string);
                break;

            // Other node events return false and leave currentType unchanged for other resolvers.
            default:
                return false;
        }
        return true;
    }
}
