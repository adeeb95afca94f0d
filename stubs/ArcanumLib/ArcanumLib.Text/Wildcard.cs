// Stand-in of the maker's type ArcanumLib.Text.Wildcard: case-insensitive '*' / '?' matching of codes.
using System.Text.RegularExpressions;

namespace ArcanumLib.Text
{
    public static class Wildcard
    {
        public static bool Match(string input, string pattern)
        {
            if (input == null || pattern == null) return false;
            string rx = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return Regex.IsMatch(input, rx, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }
    }
}
