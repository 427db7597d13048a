/*
 * Handles symbols that may carry a market prefix joined by an apostrophe: Clean strips the prefix
 * and AttachMarket adds one only when none exists, for example ("M", "ABC") gives "M'ABC".
 * SameSide compares two order sides after mapping buy and sell spellings to AL or SAT.
 */
using System;

namespace ideal.Robot
{
    public static class SymbolUtil
    {
        public static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            var idx = s.IndexOf('\'');
            // Splits only at the first apostrophe, so "A'B'C" gives "B'C".
            return (idx < 0) ? s : s.Substring(idx + 1);
        }

        public static bool IsMarketQualified(string s)
            => !string.IsNullOrEmpty(s) && s.IndexOf('\'') >= 0;

        public static string AttachMarket(string market, string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            return IsMarketQualified(s) ? s : (market + "'" + s);
        }

        // ===== side normalize =====
        private static string NormalizeSide(string side)
        {
            // Empty input maps to "?", so two empty sides count as the same side.
            if (string.IsNullOrEmpty(side)) return "?";

            side = side.Trim().ToUpperInvariant();

            // AL/ALIŞ/BUY => AL
            if (side.Contains("AL") || side.Contains("ALIŞ") || side.Contains("BUY")) return "AL";

            // SAT/SATIŞ/SELL => SAT
            if (side.Contains("SAT") || side.Contains("SATIŞ") || side.Contains("SELL")) return "SAT";

            // Unrecognised text comes back trimmed and upper-cased, so " x " and "X" still match.
            return side;
        }

        public static bool SameSide(string a, string b)
        {
            return NormalizeSide(a) == NormalizeSide(b);
        }
    }
}
