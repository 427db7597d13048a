using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace ideal.Services
{
    /// <summary>
    /// Favourite symbols (the star column and the STAR tab), kept as full symbols such as
    /// "IMKBH'ARCLK", compared ignoring case and saved to WELROVIO/sembol_favoriler.json.
    /// </summary>
    public static class SembolFavoriServisi
    {
        private static readonly object _lock = new object();

        public static List<string> Favoriler { get; private set; }

        public static event Action FavoriListesiDegisti;

        private static string Dosya => Path.Combine(Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WELROVIO")).FullName, "sembol_favoriler.json");

        static SembolFavoriServisi()
        {
            Favoriler = new List<string>();
            try
            {
                if (File.Exists(Dosya))
                    Favoriler = JsonConvert.DeserializeObject<List<string>>(File.ReadAllText(Dosya)) ?? new List<string>();
            }
            catch { }
        }

        public static bool Contains(string sembol)
        {
            if (string.IsNullOrWhiteSpace(sembol)) return false;
            lock (_lock)
            {
                return Favoriler.Exists(x => string.Equals(x, sembol, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Adds the symbol when it is not a favourite, otherwise removes it; saves and notifies.
        /// </summary>
        public static void Toggle(string sembol)
        {
            if (string.IsNullOrWhiteSpace(sembol)) return;

            lock (_lock)
            {
                if (Favoriler.RemoveAll(x => string.Equals(x, sembol, StringComparison.OrdinalIgnoreCase)) == 0)
                    Favoriler.Add(sembol);

                try { File.WriteAllText(Dosya, JsonConvert.SerializeObject(Favoriler, Formatting.Indented)); } catch { }
            }

            try { FavoriListesiDegisti?.Invoke(); } catch { }
        }
    }
}
