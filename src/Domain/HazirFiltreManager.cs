using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace ideal.Domain
{
    public static class HazirFiltreManager
    {
        /// <summary>
        /// The static initializer creates the WELROVIO folder next to the executable the first time
        /// the class is used.
        /// </summary>
        private static readonly string DosyaYolu = Path.Combine(Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WELROVIO")).FullName, "hazir_filtreler.json");
        public static List<Filtre> GetHazirFiltreler()
        {
            // A missing file, a read error, invalid JSON or a JSON null all give an empty list.
            try
            {
                if (!File.Exists(DosyaYolu)) return new List<Filtre>();
                var json = File.ReadAllText(DosyaYolu);
                return JsonConvert.DeserializeObject<List<Filtre>>(json) ?? new List<Filtre>();
            }
            catch { return new List<Filtre>(); }
        }
        /// <summary>
        /// Rewrites the whole file. Write errors are not caught here.
        /// </summary>
        public static void Kaydet(List<Filtre> filtreler)
        {
            string json = JsonConvert.SerializeObject(filtreler, Formatting.Indented);
            File.WriteAllText(DosyaYolu, json);
        }
        public static void Guncelle(Filtre yeni)
        {
            var liste = File.Exists(DosyaYolu)
                ? JsonConvert.DeserializeObject<List<Filtre>>(File.ReadAllText(DosyaYolu)) ?? new List<Filtre>()
                : new List<Filtre>();
            // Ad matches case-insensitively. A match is replaced in place; otherwise the filter is
            // appended. If the file cannot be read or parsed, the error propagates and nothing is saved.
            int idx = liste.FindIndex(x => string.Equals(x.Ad, yeni.Ad, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0)
                liste[idx] = yeni;
            else
                liste.Add(yeni);
            Kaydet(liste);
        }
    }
}
