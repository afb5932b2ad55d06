/*
 * Reflection helpers for converting enums to and from lower-case flag-name lists and
 * DescriptionAttribute text. Others read fields and properties by name, including non-public ones,
 * or copy same-named public properties between objects. Name lookups are case-sensitive except in
 * FromNameString, which ignores case by default.
 */
namespace Solid.Common.Extensions {
    using System;
    using System.ComponentModel;
    using System.Linq;
    using System.Reflection;

    public static class Reflection {
        /// <summary>
        /// Example: Read | Write formats as "Read, Write", which becomes "read,write"; skip = 1
        /// drops the first name and gives "write".
        /// </summary>
        public static string ToNameString(this Enum value, int skip = 0) {
            // these are flags, so string represenation separated by ",", linq.Select removes whitespace
            var names = value.ToString("F").ToLowerInvariant(); 
            return string.Join(",", names.Split(',').Skip(skip).Select(x => x.Trim()));
        }
        /// <summary>
        /// Accepts the comma-separated output of ToNameString, because Enum.Parse combines flag
        /// names; unknown names throw.
        /// </summary>
        public static T FromNameString<T>(this string names, bool ignoreCase = true) {
            return (T) Enum.Parse(typeof(T), names, ignoreCase);
       }

        public static string ToDescriptionString(this Enum value) {
            var val = value.ToString();
            // Only single named values have a matching field; combined flags and undefined numbers
            // find none and fall back to the ToString text.
            var atts = (DescriptionAttribute[])value.GetType().GetField(val)?.GetCustomAttributes(typeof(DescriptionAttribute), false);
            return atts?.Length > 0 ? atts[0].Description : val;
        }

        public static T FromDescriptionString<T>(this string description) {
            var type = typeof(T);
            if (!type.IsEnum) {
                throw new InvalidOperationException();
            }

            // For each field, a description match is checked before a name match, and the first
            // match found wins; an unmatched string returns default(T), i.e. zero, rather than
            // throwing.
            foreach (var field in type.GetFields()) {
                if (Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)) is DescriptionAttribute attribute) {
                    if (attribute.Description == description) {
                        return (T)field.GetValue(null);
                    }
                }

                if (field.Name == description) {
                    return (T)field.GetValue(null);
                }
            }

            return default(T);
        }
        public static object GetField<T>(this object instance, string name) {
            // The field is looked up on T, not on the instance's runtime type, so T must declare
            // it or inherit it as a visible member.
            var info = GetFieldInfo<T>(instance, name);
            return info.GetValue(instance);
        }

        public static FieldInfo GetFieldInfo<T>(this object instance, string name) {
            var bindFlags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            return typeof(T).GetField(name, bindFlags);
        }

        public static object GetProperty<T>(this object instance, string name) {
            var bindFlags = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            // Like GetField, the lookup uses T; for a static property the instance argument is
            // ignored.
            return typeof(T).GetProperty(name, bindFlags).GetValue(instance, null);
        }

        /// <summary>
        /// Copies by name only: absent target names are skipped, while a target without a setter or
        /// with an incompatible type makes SetValue throw. Reference-type values are shared, not
        /// cloned.
        /// </summary>
        public static void CopyProperties(this object targetInstance, object sourceInstance) {
            if (sourceInstance == null) {
                return;
            }

            // Iterate the Properties of the source instance and  
            // populate their destination counterparts   
            var sourceProperties = sourceInstance.GetType().GetProperties();
            foreach (PropertyInfo sourceProperty in sourceProperties) {
                // Get the matching property in the destination object  
                var targetProperty = targetInstance.GetType().GetProperty(sourceProperty.Name);
                // value from source assigned to the destination  
                targetProperty?.SetValue(targetInstance, sourceProperty.GetValue(sourceInstance, null), null);
            }
        }
    }
}
