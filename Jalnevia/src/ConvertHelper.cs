/*
 * Parses strings into numbers and enum values, and gives the caller's default when the text is
 * null or does not parse.
 */
using System;

namespace Jalnevia {
    public static class ConvertHelper {
        public static long ToInt64(string value, long defaultValue) {
            long result;
            return long.TryParse(value, out result) ? result : defaultValue;
        }

        /// <summary>
        /// Enum.TryParse also accepts a numeric string or comma-separated names.
        /// </summary>
        public static T ToEnum<T>(string value, T defaultValue, bool ignoreCase) where T : struct {
            T result;
            return Enum.TryParse(value, ignoreCase, out result) ? result : defaultValue;
        }
    }
}
