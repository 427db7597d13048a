using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace ideal.Domain
{
    /// <summary>
    /// Uses the same WELROVIO folder as HazirFiltreManager, but a separate file.
    /// </summary>
    public static class FiltreManager
    {
        // JSON dosyasının yolu: WELROVIO altında filtreler.json
        private static readonly string DosyaYolu = Path.Combine(Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WELROVIO")).FullName, "filtreler.json");
        // Kaydedilmiş filtreleri oku
        public static List<Filtre> Yukle()
        {
            // Callers cannot tell a missing file from an unreadable one. A JSON null also becomes
            // an empty list.
            try
            {
                if (!File.Exists(DosyaYolu))
                    return new List<Filtre>();

                var json = File.ReadAllText(DosyaYolu);
                return JsonConvert.DeserializeObject<List<Filtre>>(json) ?? new List<Filtre>();
            }
            catch
            {
                // Hata oluştuğunda boş liste dön
                return new List<Filtre>();
            }
        }
        // Filtreleri dosyaya kaydet
        public static void Kaydet(List<Filtre> filtreler)
        {
            // The whole list replaces the file contents, and write errors reach the caller.
            string json = JsonConvert.SerializeObject(filtreler, Formatting.Indented);
            File.WriteAllText(DosyaYolu, json);
        }
    }
}
