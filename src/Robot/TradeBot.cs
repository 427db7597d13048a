/*
 * Holds one trading bot's settings and runtime state as a serializable object. This covers account
 * and symbols, buy and sell filters with AND-mode flags, order sizing, position and FIFO tracking,
 * capital figures, a trading-hours window, exit thresholds and a trade log. Every collection is
 * initialised, so a freshly constructed bot has no null lists or dictionaries.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using ideal.Domain;
using ideal.Indikatorler;
using ideal.Models;

namespace ideal.Robot
{
    [Serializable]
    public class TradeBot
    {
        // ===== Temel Bilgiler =====
        public string Ad { get; set; }
        public string Market { get; set; }
        public string Periyot { get; set; }

        public string HesapAdi { get; set; }
        public string HesapNo { get; set; } = "";
        public bool GercekMod { get; set; }

        public List<string> Semboller { get; set; } = new List<string>();
        public DateTime Zaman { get; set; }

        // ===== Durum =====
        public string Durum { get; set; } = "Hazır";
        public bool Aktif { get; set; }
        public bool SonIslemGercekModdaMi { get; set; }
        public bool ManuelDurduruldu { get; set; }

        // ===== Karar Kuralları =====
        public List<ideal.Domain.Filtre> AlisFiltreler { get; set; } = new List<ideal.Domain.Filtre>();
        public List<ideal.Domain.Filtre> SatisFiltreler { get; set; } = new List<ideal.Domain.Filtre>();
        /// <summary>
        /// DefaultValueHandling.Include makes Newtonsoft.Json write false for this flag even when
        /// serializer settings omit default values.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
        public bool AlisAndMode { get; set; } = false;

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
        public bool SatisAndMode { get; set; } = false;

        public string AlisKosulJson { get; set; } = "";
        public string SatisKosulJson { get; set; } = "";

        // ===== Emir / Lot / Tutar =====
        public string EmirTipi { get; set; }          // "Market" vb.
        public int LotMiktar { get; set; }            // lot
        public bool ParaModu { get; set; }            // true => Tutar (TL) üzerinden
        public decimal ParaMiktar { get; set; }       // tutar

        // ===== Pozisyon Takibi =====
        public int AlisSayisi { get; set; }
        public int SatisSayisi { get; set; }
        public decimal KarZararYuzde { get; set; }
        /// <summary>
        /// The case-insensitive comparer treats symbols that differ only in letter case as one
        /// position.
        /// </summary>
        public HashSet<string> AktifPozisyonlar { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // ===== Çoklu Olay / FIFO İçin Kalan Lotlar =====
        public Dictionary<string, int> KalanLotlar = new Dictionary<string, int>();

        // ===== Geçici Satış Matching =====
        public Dictionary<string, List<(decimal aliYuzde, int lot)>> GeciciSatislar = new Dictionary<string, List<(decimal aliYuzde, int lot)>>();

        // ===== Açık Alışlar (FIFO) =====
        public Dictionary<string, List<BotIslemKaydi>> AcikAlislar = new Dictionary<string, List<BotIslemKaydi>>(StringComparer.OrdinalIgnoreCase);

        // AL sinyallerini sakla: sembol -> list of (price, lot, initial lot)
        public Dictionary<string, List<(decimal price, int lot, decimal initLot)>> FifoAlislar = new Dictionary<string, List<(decimal price, int lot, decimal initLot)>>();

        // ===== Sermaye / Performans =====
        public decimal BaslangicSermaye { get; set; } = 100000m;
        /// <summary>
        /// Both capital figures start at 100000, so a new bot begins with current capital equal to
        /// its starting capital.
        /// </summary>
        public decimal MevcutSermaye { get; set; } = 100000m;
        public decimal ToplamKomisyon { get; set; }

        // ===== Saat Kısıtı =====
        public bool SaatKisitAktif { get; set; }
        public string SaatBas { get; set; }
        public string SaatBit { get; set; }

        // ===== Süre Bitiminde Kapat =====
        public bool SureBitimindePozisyonKapat { get; set; }

        // ===== Kâr/Zarar eşiği ile Kapat =====
        public bool KardaIseKapat { get; set; }
        public decimal KardaKapatYuzde { get; set; }

        public bool ZarardaIseKapat { get; set; }
        public decimal ZarardaKapatYuzde { get; set; }

        // ===== İşlem Kayıtları =====
        public List<BotIslemKaydi> Islemler { get; set; } = new List<BotIslemKaydi>();
    }
}
