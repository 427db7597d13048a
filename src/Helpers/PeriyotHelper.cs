/*
 * Maps a system period code to a fixed set of four period codes. Any code not in the table falls
 * back to a default set.
 */
using System.Collections.Generic;

namespace ideal.Helpers
{
    public static class PeriyotHelper
    {
        /// <summary>
        /// In every entry the last code is the key itself, preceded by three other codes; for
        /// example "60" gives 8, 15, 30, 60 and "H" gives 120, 240, G, H.
        /// </summary>
        private static readonly Dictionary<string, string[]> otoMap = new Dictionary<string, string[]>
        {
            { "A",   new[] { "240", "G", "H", "A" } },
            { "H",   new[] { "120", "240", "G", "H" } },
            { "G",   new[] { "60", "120", "240", "G" } },
            { "S",   new[] { "60", "120", "240", "S" } },

            { "240", new[] { "30", "60", "120", "240" } },
            { "120", new[] { "15", "30", "60", "120" } },
            { "60",  new[] { "8", "15", "30", "60" } },
            { "30",  new[] { "4", "8", "15", "30" } },
            { "20",  new[] { "3", "5", "10", "20" } },
            { "15",  new[] { "2", "4", "8", "15" } },
            { "10",  new[] { "1", "3", "5", "10" } },
            { "8",   new[] { "1", "2", "4", "8" } },
            { "5",   new[] { "1", "2", "3", "5" } },
            { "4",   new[] { "1", "2", "8", "4" } },
            { "2",   new[] { "1", "4", "8", "2" } },
            { "1",   new[] { "2", "4", "8", "1" } }
        };

        public static string[] GetOtoSet(string sistemPeriyot)
        {
            // An unknown key such as "45" gets the same set as the "G" entry; a null key makes
            // ContainsKey throw an ArgumentNullException.
            if (!otoMap.ContainsKey(sistemPeriyot))
                return new[] { "60", "120", "240", "G" };

            return otoMap[sistemPeriyot];
        }
    }
}
