/*
 * Returns true for null or for a non-empty string made only of whitespace, and false for an empty
 * string.
 */
using System;
using System.Linq;

namespace ELREVIA.Installer.Utils
{
    public static class StringExtension
    {
        public static bool IsOnlyNullOrWhiteSpace(this string? value)
        {
            if (value == null) return true;
            if (value.Length == 0) return false;

            return value.All(t => char.IsWhiteSpace(t));
        }
    }
}
