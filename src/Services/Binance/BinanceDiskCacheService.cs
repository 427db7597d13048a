/*
 * Keeps closed price bars for each symbol and period in small binary files under a root folder,
 * with one subfolder per upper-cased period. Each file holds a version int, the stored symbol, the
 * period and a bar count, followed by fixed 28-byte records (8-byte ticks, then five 4-byte
 * floats). SaveClosedBars merges incoming bars into what Load returns, sorts and trims the result,
 * and rewrites the file; the public write and delete methods then repeat the call on
 * BinanceIdealDataExportService. Reads and deletes look for a file under two candidate names,
 * while writes always use the first. I/O errors are swallowed: reads give null or skip the file,
 * and writes leave no trace of the error.
 */
using ideal.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ideal.Services.Binance
{
    public sealed class BinanceDiskCacheService
    {
        /// <summary>
        /// Written as the first int of every file; Load and ListEntries ignore any file whose first
        /// int differs.
        /// </summary>
        private const int Version = 1;
        /// <summary>
        /// Every period folder and cache file lives under this folder, which the constructor
        /// creates.
        /// </summary>
        private readonly string _rootPath;

        public BinanceDiskCacheService(string rootPath = null)
        {
            // A null or blank argument puts the cache in a fixed subfolder of the application base
            // directory.
            _rootPath = string.IsNullOrWhiteSpace(rootPath)
                ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WELROVIO")
                : rootPath;

            Directory.CreateDirectory(_rootPath);
        }

        /// <summary>
        /// Returns null when neither candidate file exists, when the version differs, or on any
        /// read error.
        /// </summary>
        public GrafikVerileri Load(string sembol, string periyot)
        {
            string path = ResolveExistingPath(sembol, periyot);
            if (!File.Exists(path))
                return null;

            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var br = new BinaryReader(fs))
                {
                    int version = br.ReadInt32();
                    if (version != Version)
                        return null;

                    string storedSymbol = br.ReadString();
                    string storedPeriod = br.ReadString();
                    // The loop trusts this count, so a file with fewer records than its header
                    // says throws EndOfStreamException, and the catch turns that into null.
                    int count = br.ReadInt32();

                    // The stored period is read only to move past it; when the stored symbol is
                    // blank, the normalized argument is used instead.
                    var gv = new GrafikVerileri
                    {
                        Sembol = string.IsNullOrWhiteSpace(storedSymbol) ? NormalizeStoredSymbol(sembol) : storedSymbol
                    };

                    for (int i = 0; i < count; i++)
                    {
                        long ticks = br.ReadInt64();
                        // Ticks are read back as UTC because SaveClosedBars always writes UTC
                        // ticks.
                        gv.T.Add(new DateTime(ticks, DateTimeKind.Utc));
                        gv.O.Add(br.ReadSingle());
                        gv.H.Add(br.ReadSingle());
                        gv.L.Add(br.ReadSingle());
                        gv.C.Add(br.ReadSingle());
                        gv.V.Add(br.ReadSingle());
                    }

                    gv.BarSayisi = gv.C.Count;
                    return gv;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A maxBars of zero or less falls back to the period's configured storage count. Empty or
        /// null input only makes sure a placeholder exists.
        /// </summary>
        public void SaveClosedBars(string sembol, string periyot, GrafikVerileri gv, int maxBars = 0)
        {
            EnsurePeriodFolder(periyot);

            if (maxBars <= 0)
                maxBars = BinancePeriyotHelper.GetStorageBarCount(periyot);

            if (gv == null || gv.C == null || gv.C.Count == 0)
            {
                EnsurePlaceholder(sembol, periyot);
                return;
            }

            var path = BuildPath(sembol, periyot);

            try
            {
                // If the existing file can't be read, the merge starts from an empty series, so
                // the rewrite keeps only the new bars.
                var existing = Load(sembol, periyot) ?? new GrafikVerileri { Sembol = NormalizeStoredSymbol(sembol) };

                // V may be shorter than C or null, and its missing entries become 0. T, O, H and L
                // must have at least C.Count entries; otherwise the exception is caught before the
                // file is opened, and the file stays unchanged.
                for (int i = 0; i < gv.C.Count; i++)
                    UpsertBar(existing, gv.T[i].ToUniversalTime(), gv.O[i], gv.H[i], gv.L[i], gv.C[i], gv.V != null && gv.V.Count > i ? gv.V[i] : 0f);

                // Sorts by time and keeps the newest maxBars. For example, 1000 stored bars plus 3
                // new times with maxBars 1000 drops the 3 oldest.
                TrimToLastBars(existing, maxBars);

                var total = existing.C.Count;

                // FileMode.Create truncates the file, so the whole series is written again on
                // every save.
                using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var bw = new BinaryWriter(fs))
                {
                    bw.Write(Version);
                    bw.Write(NormalizeStoredSymbol(sembol));
                    bw.Write((periyot ?? string.Empty).Trim().ToUpperInvariant());
                    bw.Write(total);

                    for (int i = 0; i < total; i++)
                    {
                        // ToUniversalTime leaves Utc values as they are and converts Local or
                        // Unspecified values as if they were local time.
                        bw.Write(existing.T[i].ToUniversalTime().Ticks);
                        bw.Write(existing.O[i]);
                        bw.Write(existing.H[i]);
                        bw.Write(existing.L[i]);
                        bw.Write(existing.C[i]);
                        bw.Write(existing.V[i]);
                    }
                }
            }
            catch
            {
            }

            // Runs even when the local write failed, and it gets the caller's original bars rather
            // than the merged series.
            BinanceIdealDataExportService.SaveClosedBars(sembol, periyot, gv, maxBars);
        }

        /// <summary>
        /// Writes a header with a bar count of 0, so a later Load returns an empty series with
        /// BarSayisi 0.
        /// </summary>
        public void EnsurePlaceholder(string sembol, string periyot)
        {
            EnsurePeriodFolder(periyot);

            var path = BuildPath(sembol, periyot);
            // The check covers both candidate names, so an existing file under the second name is
            // never shadowed by a new placeholder.
            if (File.Exists(ResolveExistingPath(sembol, periyot)))
                return;

            try
            {
                using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                using (var bw = new BinaryWriter(fs))
                {
                    bw.Write(Version);
                    bw.Write(NormalizeStoredSymbol(sembol));
                    bw.Write((periyot ?? string.Empty).Trim().ToUpperInvariant());
                    bw.Write(0);
                }
            }
            catch
            {
            }

            BinanceIdealDataExportService.EnsurePlaceholder(sembol, periyot);
        }

        /// <summary>
        /// Walks every file in every subfolder of the root. Files with another version, or that
        /// fail to parse, are skipped silently.
        /// </summary>
        public List<CacheFileInfo> ListEntries()
        {
            var list = new List<CacheFileInfo>();

            if (!Directory.Exists(_rootPath))
                return list;

            foreach (var folder in Directory.GetDirectories(_rootPath))
            {
                var folderName = Path.GetFileName(folder) ?? string.Empty;

                foreach (var file in Directory.GetFiles(folder, "*.*"))
                {
                    try
                    {
                        using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                        using (var br = new BinaryReader(fs))
                        {
                            var version = br.ReadInt32();
                            if (version != Version)
                                continue;

                            var sembol = br.ReadString();
                            var periyot = br.ReadString();
                            var bar = br.ReadInt32();

                            DateTime? lastBarTime = null;

                            // All records are read through just to reach the last timestamp, so
                            // the cost grows with the bar count of each file.
                            for (int i = 0; i < bar; i++)
                            {
                                long ticks = br.ReadInt64();
                                // Saved files are sorted by time, so the last record holds the
                                // latest bar.
                                if (i == bar - 1)
                                    lastBarTime = new DateTime(ticks, DateTimeKind.Utc);

                                br.ReadSingle();
                                br.ReadSingle();
                                br.ReadSingle();
                                br.ReadSingle();
                                br.ReadSingle();
                            }

                            var fi = new FileInfo(file);

                            list.Add(new CacheFileInfo
                            {
                                Sembol = NormalizeStoredSymbol(sembol),
                                Periyot = string.IsNullOrWhiteSpace(periyot) ? folderName : periyot,
                                FullPath = file,
                                FileSizeBytes = fi.Exists ? fi.Length : 0,
                                BarSayisi = bar,
                                LastBarTime = lastBarTime
                            });
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Symbols come from file names, not file contents. For example, BTCUSDT_BNC.01 becomes
        /// CRP'BTCUSDT_BNC after normalization, and duplicates are merged case-insensitively.
        /// </summary>
        public List<string> ListSymbolsByPeriod(string periyot)
        {
            var folder = BuildPeriodFolder(periyot);
            if (!Directory.Exists(folder))
                return new List<string>();

            return Directory.GetFiles(folder, "*.*")
                .Select(Path.GetFileNameWithoutExtension)
                .Select(x => x ?? string.Empty)
                .Select(NormalizeStoredSymbol)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x)
                .ToList();
        }

        /// <summary>
        /// Removes the file under both candidate names and ignores failures, then deletes the
        /// export copy.
        /// </summary>
        public void Delete(string sembol, string periyot)
        {
            foreach (var path in GetCandidatePaths(sembol, periyot))
            {
                try
                {
                    if (File.Exists(path))
                        File.Delete(path);
                }
                catch { }
            }

            BinanceIdealDataExportService.Delete(sembol, periyot);
        }

        /// <summary>
        /// Returns the sorted, distinct names of the periods where a file was removed, merged with
        /// the names the export service reports.
        /// </summary>
        public List<string> DeleteSymbolFromAllPeriods(string sembol)
        {
            var deleted = new List<string>();
            // NormalizeDiskSymbol gives the same result when applied a second time: BTCUSDT and
            // BTCUSDT_BNC both become BTCUSDT_BNC. This lets the already normalized value go into
            // GetCandidatePaths.
            var diskSymbol = NormalizeDiskSymbol(sembol);

            if (!Directory.Exists(_rootPath))
                return deleted;

            foreach (var folder in Directory.GetDirectories(_rootPath))
            {
                // The folder name serves as the period, so each period folder under the root is
                // searched, whatever its name.
                var periodName = Path.GetFileName(folder) ?? string.Empty;

                foreach (var path in GetCandidatePaths(diskSymbol, periodName))
                {
                    try
                    {
                        if (File.Exists(path))
                        {
                            File.Delete(path);
                            if (!deleted.Contains(periodName.ToUpperInvariant()))
                                deleted.Add(periodName.ToUpperInvariant());
                        }
                    }
                    catch { }
                }
            }

            foreach (string period in BinanceIdealDataExportService.DeleteSymbolFromAllPeriods(sembol))
            {
                if (!deleted.Contains(period))
                    deleted.Add(period);
            }

            return deleted.OrderBy(x => x).ToList();
        }

        public void EnsurePeriodFolder(string periyot)
        {
            Directory.CreateDirectory(BuildPeriodFolder(periyot));
        }

        public string GetPeriodFolderPath(string periyot)
        {
            return BuildPeriodFolder(periyot);
        }

        /// <summary>
        /// For example, symbol "btcusdt" with period "1" gives root/1/BTCUSDT_BNC.01.
        /// </summary>
        private string BuildPath(string sembol, string periyot)
        {
            var folder = BuildPeriodFolder(periyot);
            var safeSymbol = NormalizeDiskSymbol(sembol);
            var ext = GetPeriyotExtension(periyot);
            return Path.Combine(folder, safeSymbol + "." + ext);
        }

        /// <summary>
        /// Returns the first candidate that exists; otherwise it returns the write path, which Load
        /// then finds missing.
        /// </summary>
        private string ResolveExistingPath(string sembol, string periyot)
        {
            foreach (var candidate in GetCandidatePaths(sembol, periyot))
            {
                if (File.Exists(candidate))
                    return candidate;
            }

            return BuildPath(sembol, periyot);
        }

        private IEnumerable<string> GetCandidatePaths(string sembol, string periyot)
        {
            var periodFolder = BuildPeriodFolder(periyot);
            var diskSymbol = NormalizeDiskSymbol(sembol);
            var normalizedPeriyot = (periyot ?? string.Empty).Trim().ToUpperInvariant();

            // The primary name, which matches BuildPath.
            yield return Path.Combine(periodFolder, diskSymbol + "." + GetPeriyotExtension(normalizedPeriyot));
            // The second name form, for example BTCUSDT_BNC_1.bin, checked only for reads and
            // deletes.
            yield return Path.Combine(periodFolder, diskSymbol + "_" + normalizedPeriyot + ".bin");
        }

        private string BuildPeriodFolder(string periyot)
        {
            // A blank period maps to an UNKNOWN folder instead of the root itself.
            var safePeriyot = string.IsNullOrWhiteSpace(periyot) ? "UNKNOWN" : periyot.Trim().ToUpperInvariant();
            return Path.Combine(_rootPath, safePeriyot);
        }

        private static string GetPeriyotExtension(string periyot)
        {
            var normalized = string.IsNullOrWhiteSpace(periyot)
                ? "UNKNOWN"
                : periyot.Trim().ToUpperInvariant();

            // Only "1" and "5" are padded to two digits; any other period, such as "60", is used
            // as given in upper case.
            switch (normalized)
            {
                case "1":
                    return "01";
                case "5":
                    return "05";
                default:
                    return normalized;
            }
        }

        /// <summary>
        /// Turns a symbol into a file-name stem: it takes the stored form, drops a leading prefix,
        /// and replaces unsafe characters. For example, "crp'eth_fbnc" becomes CRP'ETH_FBNC and
        /// then ETH_FBNC.
        /// </summary>
        internal static string NormalizeDiskSymbol(string value)
        {
            var text = NormalizeStoredSymbol(value);

            if (text.StartsWith("CRP'", StringComparison.OrdinalIgnoreCase))
                text = text.Substring(4);
            else if (text.StartsWith("BIN'", StringComparison.OrdinalIgnoreCase))
                text = text.Substring(4);
            else if (text.StartsWith("BINANCE'", StringComparison.OrdinalIgnoreCase))
                text = text.Substring(8);

            var invalidChars = Path.GetInvalidFileNameChars();
            foreach (var ch in invalidChars)
                text = text.Replace(ch, '_');

            // The quote isn't among the invalid file-name characters, so it is replaced here; this
            // also catches a quote left behind when no prefix was stripped.
            text = text.Replace('\'', '_');
            text = text.Replace('/', '_');
            text = text.Replace('\\', '_');

            return text.ToUpperInvariant();
        }

        /// <summary>
        /// Builds the canonical symbol form. For example, "btcusdt" and "BIN'BTCUSDT_BNC" both
        /// become CRP'BTCUSDT_BNC. Blank input gives an empty string.
        /// </summary>
        private static string NormalizeStoredSymbol(string value)
        {
            string text = string.IsNullOrWhiteSpace(value)
                ? string.Empty
                : value.Trim().ToUpperInvariant();

            string suffix = "_BNC";

            if (text.StartsWith("CRP'", StringComparison.OrdinalIgnoreCase))
                text = text.Substring(4);
            else if (text.StartsWith("BIN'", StringComparison.OrdinalIgnoreCase))
                text = text.Substring(4);
            else if (text.StartsWith("BINANCE'", StringComparison.OrdinalIgnoreCase))
                text = text.Substring(8);

            // The suffix is removed and then added back, so input with or without it gives the
            // same result; _FBNC is kept, and anything else gets _BNC.
            if (text.EndsWith("_FBNC", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(0, text.Length - 5);
                suffix = "_FBNC";
            }
            else if (text.EndsWith("_BNC", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(0, text.Length - 4);
            }

            // Text that still has a quote after the prefix step is returned without any suffix.
            if (!string.IsNullOrWhiteSpace(text) && !text.Contains("'"))
                text = "CRP'" + text + suffix;

            return text;
        }

        /// <summary>
        /// Matches bars by exact tick value. A match is overwritten in place, and a new time is
        /// appended at the end, out of order until TrimToLastBars sorts. Each call scans the whole
        /// series.
        /// </summary>
        private static void UpsertBar(GrafikVerileri gv, DateTime timeUtc, float open, float high, float low, float close, float volume)
        {
            var ticks = timeUtc.Ticks;

            for (int i = 0; i < gv.T.Count; i++)
            {
                if (gv.T[i].Ticks == ticks)
                {
                    gv.T[i] = timeUtc;
                    gv.O[i] = open;
                    gv.H[i] = high;
                    gv.L[i] = low;
                    gv.C[i] = close;
                    gv.V[i] = volume;
                    gv.BarSayisi = gv.C.Count;
                    return;
                }
            }

            gv.T.Add(timeUtc);
            gv.O.Add(open);
            gv.H.Add(high);
            gv.L.Add(low);
            gv.C.Add(close);
            gv.V.Add(volume);
            gv.BarSayisi = gv.C.Count;
        }

        private static void TrimToLastBars(GrafikVerileri gv, int maxBars)
        {
            // Nothing is trimmed when the series is within the limit. The bars are still put in
            // time order and BarSayisi is refreshed.
            if (gv == null || gv.C.Count <= maxBars)
            {
                if (gv != null)
                    Reorder(gv, Enumerable.Range(0, gv.T.Count).OrderBy(i => gv.T[i]).ToList());
                return;
            }

            // OrderBy is stable, so bars with equal times keep their relative order.
            var ordered = Enumerable.Range(0, gv.T.Count)
                .OrderBy(i => gv.T[i])
                .ToList();

            // Skips the copy when the indexes are already in ascending time order.
            if (!ordered.SequenceEqual(Enumerable.Range(0, gv.T.Count)))
                Reorder(gv, ordered);

            // Positive here because the count is above maxBars; the oldest removeCount bars sit at
            // the front after sorting.
            var removeCount = gv.C.Count - maxBars;

            gv.T.RemoveRange(0, removeCount);
            gv.O.RemoveRange(0, removeCount);
            gv.H.RemoveRange(0, removeCount);
            gv.L.RemoveRange(0, removeCount);
            gv.C.RemoveRange(0, removeCount);
            gv.V.RemoveRange(0, removeCount);
            gv.BarSayisi = gv.C.Count;
        }

        /// <summary>
        /// Copies all six lists in the new order before clearing any of them, because rewriting in
        /// place would overwrite values not yet read. Every list must be at least as long as the
        /// largest index.
        /// </summary>
        private static void Reorder(GrafikVerileri gv, List<int> ordered)
        {
            var t = ordered.Select(i => gv.T[i]).ToList();
            var o = ordered.Select(i => gv.O[i]).ToList();
            var h = ordered.Select(i => gv.H[i]).ToList();
            var l = ordered.Select(i => gv.L[i]).ToList();
            var c = ordered.Select(i => gv.C[i]).ToList();
            var v = ordered.Select(i => gv.V[i]).ToList();

            gv.T.Clear();
            gv.O.Clear();
            gv.H.Clear();
            gv.L.Clear();
            gv.C.Clear();
            gv.V.Clear();

            gv.T.AddRange(t);
            gv.O.AddRange(o);
            gv.H.AddRange(h);
            gv.L.AddRange(l);
            gv.C.AddRange(c);
            gv.V.AddRange(v);
            gv.BarSayisi = gv.C.Count;
        }

        /// <summary>
        /// One row produced by ListEntries. FileSizeBytes is 0 if the file is gone by the time it
        /// is measured, and LastBarTime is null for a file with no bars.
        /// </summary>
        public sealed class CacheFileInfo
        {
            public string Sembol { get; set; }
            public string Periyot { get; set; }
            public string FullPath { get; set; }
            public long FileSizeBytes { get; set; }
            public int BarSayisi { get; set; }
            public DateTime? LastBarTime { get; set; }
        }
    }
}
