using ideal.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ideal.Services.Binance
{
    /// <summary>
    /// Mirrors the Binance disk cache as plain text: one CSV file per symbol and period,
    /// WELROVIO/IdealData/PERIOD/SYMBOL.csv (symbol as on disk, e.g. BTCUSDT_BNC), with the
    /// columns Tarih (UTC), Acilis, Yuksek, Dusuk, Kapanis, Hacim in time order.
    /// BinanceDiskCacheService calls it after each save, placeholder and delete.
    /// </summary>
    public static class BinanceIdealDataExportService
    {
        private const string Header = "Tarih,Acilis,Yuksek,Dusuk,Kapanis,Hacim";
        private const string DateFormat = "yyyy-MM-dd HH:mm:ss";

        private static readonly object _sync = new object();

        private static string RootPath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WELROVIO", "IdealData");

        /// <summary>
        /// Merges the bars into the file like the disk cache does: a bar of an existing time
        /// replaces it, and only the newest maxBars are kept.
        /// </summary>
        public static void SaveClosedBars(string sembol, string periyot, GrafikVerileri gv, int maxBars)
        {
            if (gv == null || gv.C == null || gv.C.Count == 0)
                return;

            try
            {
                lock (_sync)
                {
                    string path = BuildPath(sembol, periyot);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));

                    var bars = ReadLines(path);
                    for (int i = 0; i < gv.C.Count; i++)
                    {
                        DateTime t = gv.T[i].ToUniversalTime();
                        bars[t] = string.Join(",",
                            t.ToString(DateFormat, CultureInfo.InvariantCulture),
                            gv.O[i].ToString("R", CultureInfo.InvariantCulture),
                            gv.H[i].ToString("R", CultureInfo.InvariantCulture),
                            gv.L[i].ToString("R", CultureInfo.InvariantCulture),
                            gv.C[i].ToString("R", CultureInfo.InvariantCulture),
                            (gv.V != null && gv.V.Count > i ? gv.V[i] : 0f).ToString("R", CultureInfo.InvariantCulture));
                    }

                    var kept = maxBars > 0 ? bars.Values.Skip(Math.Max(0, bars.Count - maxBars)) : bars.Values;
                    File.WriteAllLines(path, new[] { Header }.Concat(kept));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// An empty file (header only) for a series that has no bars yet; an existing file stays.
        /// </summary>
        public static void EnsurePlaceholder(string sembol, string periyot)
        {
            try
            {
                lock (_sync)
                {
                    string path = BuildPath(sembol, periyot);
                    if (File.Exists(path))
                        return;

                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path, Header + Environment.NewLine);
                }
            }
            catch
            {
            }
        }

        public static void Delete(string sembol, string periyot)
        {
            try
            {
                lock (_sync)
                {
                    string path = BuildPath(sembol, periyot);
                    if (File.Exists(path))
                        File.Delete(path);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deletes the symbol's file in every period folder and returns those periods, upper case.
        /// </summary>
        public static List<string> DeleteSymbolFromAllPeriods(string sembol)
        {
            var deleted = new List<string>();
            if (!Directory.Exists(RootPath))
                return deleted;

            lock (_sync)
            {
                foreach (var folder in Directory.GetDirectories(RootPath))
                {
                    string path = Path.Combine(folder, BinanceDiskCacheService.NormalizeDiskSymbol(sembol) + ".csv");
                    try
                    {
                        if (File.Exists(path))
                        {
                            File.Delete(path);
                            deleted.Add((Path.GetFileName(folder) ?? string.Empty).ToUpperInvariant());
                        }
                    }
                    catch { }
                }
            }

            return deleted;
        }

        private static string BuildPath(string sembol, string periyot)
        {
            string safePeriyot = string.IsNullOrWhiteSpace(periyot) ? "UNKNOWN" : periyot.Trim().ToUpperInvariant();
            return Path.Combine(RootPath, safePeriyot, BinanceDiskCacheService.NormalizeDiskSymbol(sembol) + ".csv");
        }

        /// <summary>
        /// The file's bar lines keyed by time, so merging keeps them in time order. A line that
        /// does not parse is dropped.
        /// </summary>
        private static SortedDictionary<DateTime, string> ReadLines(string path)
        {
            var bars = new SortedDictionary<DateTime, string>();
            if (!File.Exists(path))
                return bars;

            foreach (string line in File.ReadAllLines(path).Skip(1))
            {
                int comma = line.IndexOf(',');
                DateTime t;
                if (comma > 0 && DateTime.TryParseExact(line.Substring(0, comma), DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out t))
                    bars[t] = line;
            }
            return bars;
        }
    }
}
