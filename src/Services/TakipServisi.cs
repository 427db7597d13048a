/*
 * Holds the followed records in memory, loaded once by the static constructor from
 * takip_edilenler.json; a missing or unreadable file gives an empty list. Ekle and Kaldir change
 * the list under one lock, rewrite the whole file and append to the log, then raise
 * TakipListesiDegisti outside the lock, swallowing handler exceptions. Kaldir looks up an exit
 * price for each removed record outside the lock, computes the percent result and takes the lock
 * again to log it. File errors are swallowed, so the memory list and the files can differ.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ideal.Models;
using Newtonsoft.Json;

namespace ideal.Services
{
    /// <summary>
    /// The watch list shared by every screen. Records are kept in memory and saved to
    /// WELROVIO/takip_edilenler.json on each change; every add and remove is also written to
    /// WELROVIO/takip_log.json, which the watch table's log window reads.
    /// </summary>
    public static class TakipServisi
    {
        /// <summary>
        /// One lock covers the list, the records file and the log file.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// The list is replaced only in the static constructor. Ekle and Kaldir change it in place.
        /// </summary>
        public static List<TakipKaydi> TakipEdilenler { get; private set; }

        // Ekle ve Kaldir sonrasi tetiklenir.
        public static event Action TakipListesiDegisti;

        /// <summary>
        /// The folder is created on every access, so the paths are valid before anything has been
        /// saved.
        /// </summary>
        private static string Klasor => Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WELROVIO")).FullName;
        private static string TakipDosyasi => Path.Combine(Klasor, "takip_edilenler.json");
        private static string LogDosyasi => Path.Combine(Klasor, "takip_log.json");

        static TakipServisi()
        {
            TakipEdilenler = new List<TakipKaydi>();
            try
            {
                if (File.Exists(TakipDosyasi))
                    TakipEdilenler = JsonConvert.DeserializeObject<List<TakipKaydi>>(File.ReadAllText(TakipDosyasi)) ?? new List<TakipKaydi>();
            }
            catch { }
        }

        /// <summary>
        /// There is no key check, so a record matching an existing symbol, period and currency is
        /// added as a second entry.
        /// </summary>
        public static void Ekle(TakipKaydi kayit)
        {
            if (kayit == null) return;

            lock (_lock)
            {
                TakipEdilenler.Add(kayit);
                Kaydet();
                // The log entry uses the record's own Zaman, not the current time.
                LogEkle(new TakipIslemLog { IslemTipi = "EKLENDI", Zaman = kayit.Zaman, Kayit = kayit });
            }

            // The event is raised after the lock is released.
            try { TakipListesiDegisti?.Invoke(); } catch { }
        }

        /// <summary>
        /// Removes the records of the symbol, period and currency (a null currency counts as
        /// "Orjinal") and logs each one as closed at the current price.
        /// </summary>
        public static void Kaldir(string sembol, string periyot, string paraBirimi)
        {
            string para = paraBirimi ?? "Orjinal";
            List<TakipKaydi> kalkanlar;

            lock (_lock)
            {
                // Symbol and period use case-sensitive ==, and a null currency on either side
                // counts as "Orjinal". For example, paraBirimi null also matches records stored
                // with "Orjinal".
                kalkanlar = TakipEdilenler.Where(x => x.Sembol == sembol && x.Periyot == periyot && (x.ParaBirimi ?? "Orjinal") == para).ToList();
                // With no match, nothing is saved or logged and no event is raised.
                if (kalkanlar.Count == 0) return;

                // Contains uses default equality, so only the matched record objects are removed.
                TakipEdilenler.RemoveAll(kalkanlar.Contains);
                Kaydet();
            }

            // The chart reads for exit prices run outside the lock.
            foreach (var kayit in kalkanlar)
            {
                decimal? cikis = SonFiyatAl(kayit);
                decimal? karZarar = null;
                if (cikis.HasValue && kayit.SonFiyat > 0)
                {
                    // For example, SonFiyat 50 and an exit of 55 give 10. For a SHORT record the
                    // result is -10. It stays null without an exit price or when SonFiyat is not
                    // above 0.
                    karZarar = (cikis.Value - kayit.SonFiyat) / kayit.SonFiyat * 100m;
                    if (string.Equals(kayit.Yonu, "SHORT", StringComparison.OrdinalIgnoreCase))
                        karZarar = -karZarar;
                }

                lock (_lock)
                {
                    // Zaman keeps the entry time, and CikisZamani records the moment of closing.
                    LogEkle(new TakipIslemLog
                    {
                        IslemTipi = "KAPATILDI",
                        Zaman = kayit.Zaman,
                        Kayit = kayit,
                        CikisFiyat = cikis,
                        CikisZamani = DateTime.Now,
                        KarZararYuzde = karZarar
                    });
                }
            }

            try { TakipListesiDegisti?.Invoke(); } catch { }
        }

        private static void Kaydet()
        {
            try { File.WriteAllText(TakipDosyasi, JsonConvert.SerializeObject(TakipEdilenler, Formatting.Indented)); } catch { }
        }

        private static void LogEkle(TakipIslemLog log)
        {
            try
            {
                // The whole log is reread and rewritten for each entry. If reading or parsing
                // fails, this entry is lost and the file is left as it was.
                var loglar = File.Exists(LogDosyasi)
                    ? JsonConvert.DeserializeObject<List<TakipIslemLog>>(File.ReadAllText(LogDosyasi)) ?? new List<TakipIslemLog>()
                    : new List<TakipIslemLog>();
                loglar.Add(log);
                File.WriteAllText(LogDosyasi, JsonConvert.SerializeObject(loglar, Formatting.Indented));
            }
            catch { }
        }

        // Cikis fiyati: kaydin para birimindeki son gunluk kapanis (tablodaki gibi).
        private static decimal? SonFiyatAl(TakipKaydi kayit)
        {
            try
            {
                string oranSembol;
                // A null or unknown currency reads the plain series, with no ratio symbol.
                switch (kayit.ParaBirimi?.ToUpperInvariant())
                {
                    case "USD": oranSembol = "FX'USDTRY"; break;
                    case "EUR": oranSembol = "FX'EURTRY"; break;
                    case "ALTIN": oranSembol = "KIYM'GLD"; break;
                    case "GÜMÜŞ": oranSembol = "KIYM'SLV"; break;
                    case "ENDEKS": oranSembol = "IMKBH'XU100"; break;
                    default: oranSembol = null; break;
                }

                // Two daily bars are read, and the last close is used.
                var servis = new GrafikServisi();
                GrafikVerileri veri = oranSembol == null
                    ? servis.GrafikVerileriniAl(SistemCache.GetOrCreate(), kayit.Sembol, "G", 2, tarama: true)
                    : servis.GrafikVerileriniAl(SistemCache.GetOrCreate(), kayit.Sembol, oranSembol, "G", 2, tarama: true);

                if (veri?.C != null && veri.C.Count > 0)
                    return Convert.ToDecimal(veri.C[veri.C.Count - 1]);
            }
            catch { }
            // null leaves CikisFiyat and KarZararYuzde empty in the KAPATILDI entry.
            return null;
        }
    }
}
