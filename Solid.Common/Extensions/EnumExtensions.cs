namespace Solid.Common.Extensions {
    using System;

    public static class EnumExtensions {
        /// <summary>
        /// flag must be the same enum type as value, or HasFlag throws ArgumentException.
        /// </summary>
        public static bool IsSet(this Enum value, Enum flag) {
            return value.HasFlag(flag);
        }

        public static bool IsNotSet(this Enum value, Enum flag) {
            return !value.HasFlag(flag);
        }
    }
}
