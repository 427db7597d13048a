using System;

namespace ideal.Services
{
    /// <summary>
    /// One followed symbol: the key is symbol, period and currency; SonFiyat is the price fixed
    /// when the record was added, and MarketFiyat the index price at that moment.
    /// </summary>
    public class TakipKaydi
    {
        public string Sembol { get; set; }
        public string Periyot { get; set; }
        public string ParaBirimi { get; set; }
        public string Yonu { get; set; }            // LONG / SHORT
        public decimal SonFiyat { get; set; }
        public DateTime Zaman { get; set; }
        public string Market { get; set; }          // IMKBX'XU100
        public decimal? MarketFiyat { get; set; }
        public string Not { get; set; }
    }

    /// <summary>
    /// One line of takip_log.json: "EKLENDI" when a record is added, "KAPATILDI" with the exit
    /// price and the result when it is removed.
    /// </summary>
    public class TakipIslemLog
    {
        public string IslemTipi { get; set; }
        public DateTime Zaman { get; set; }
        public TakipKaydi Kayit { get; set; }
        public decimal? CikisFiyat { get; set; }
        public DateTime? CikisZamani { get; set; }
        public decimal? KarZararYuzde { get; set; }
    }
}
