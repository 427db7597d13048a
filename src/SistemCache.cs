/*
 * Caches one cxSistem for the current username and keeps a follow target (symbol and period) saved
 * as JSON. GetOrCreate re-reads the username under a lock and replaces the cached system when the
 * name differs, ignoring case, from the last one. GetOrCreate2 creates the system only on first
 * use and never compares usernames. Current is loaded once from the JSON file, and PersistTakip
 * writes that instance back.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace ideal
{
    internal class SistemCache
    {
        private static readonly object _lock = new object();

        private static cxSistem _aktifSistem;
        private static cxDepth.Line _aktifcxDepthSistem;

        private static string _lastUsername;

        private static string GetCurrentUsernameSafe()
        {
            try
            {
                cxMessenger.Deserialize();
                return cxMessenger.MySetting?.MyUserName?.Trim();
            }
            catch { return null; }
        }

        /// <summary>
        /// A null username after a non-null one, or the other way round, also counts as a change
        /// and yields a new system.
        /// </summary>
        public static cxSistem GetOrCreate()
        {
            lock (_lock)
            {
                string current = GetCurrentUsernameSafe();

                // Kullanıcı değiştiyse cache'i sıfırla
                if (_aktifSistem == null || !string.Equals(_lastUsername, current, StringComparison.OrdinalIgnoreCase))
                {
                    _aktifSistem = new cxSistem();
                    _lastUsername = current;
                }

                return _aktifSistem;
            }
        }
        public static cxSistem GetOrCreate2()
        {
            if (_aktifSistem == null)
            {
                _aktifSistem = new cxSistem();
            }
            return _aktifSistem;
        }

        /// <summary>
        /// The symbol and period last chosen for following (the detail chart's heart). Kept in
        /// WELROVIO/takip_hedef.json and read back on first use.
        /// </summary>
        public static SistemCache Current { get; } = TakipHedefiOku();

        public string GlobalTakipSembol { get; set; }
        public string GlobalTakipPeriyot { get; set; }

        /// <summary>
        /// Stored in a WELROVIO folder under the application's base directory.
        /// </summary>
        private static string TakipHedefDosyasi => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WELROVIO", "takip_hedef.json");

        public void PersistTakip()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(TakipHedefDosyasi));
                // Json.NET writes the instance's public properties, which here are the two
                // follow-target strings.
                File.WriteAllText(TakipHedefDosyasi, JsonConvert.SerializeObject(this, Formatting.Indented));
            }
            catch { }
        }

        /// <summary>
        /// A missing file, an unreadable file, or JSON that deserializes to null all give an empty
        /// instance, so Current is never null.
        /// </summary>
        private static SistemCache TakipHedefiOku()
        {
            try
            {
                if (File.Exists(TakipHedefDosyasi))
                    return JsonConvert.DeserializeObject<SistemCache>(File.ReadAllText(TakipHedefDosyasi)) ?? new SistemCache();
            }
            catch { }
            return new SistemCache();
        }
    }
}
