/*
 * Matches text against shell-style patterns where '?' stands for one character and '*' for any
 * run, ignoring case unless told otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace IDA.Common.Helper
{
    /// <summary>
    /// https://stackoverflow.com/questions/30299671/matching-strings-with-wildcard
    /// </summary>
    public static class WildcardHelper
    {
        public static bool IsMatch(string input, string pattern, bool ignoreCase = true)
        {
            // Escaping makes other characters literal and the anchors force a whole-string match,
            // so "a*.txt" matches "ab.TXT" but not "xab.txt".
            return Regex.IsMatch(input,
              "^" + Regex.Escape(pattern).Replace(@"\?", ".").Replace(@"\*", ".*") + "$",
              ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
        }

        public static bool AnyMatch(string input, IEnumerable<string> patterns, bool ignoreCase = true)
        {
            // An empty pattern list returns false.
            return patterns.Any(x => IsMatch(input, x, ignoreCase));
        }
    }
}
