using System;

namespace ideal.Robot
{
    /// <summary>
    /// One executed trade of a bot; Tutar is derived, so Fiyat 12.50 and Miktar 100 give 1250.
    /// </summary>
    public class BotIslemKaydi
    {
        public DateTime Tarih { get; set; }
        public string Sembol { get; set; }
        public string Yon { get; set; } // AL / SAT
        public decimal Fiyat { get; set; }
        public int Miktar { get; set; }

        public decimal Tutar => Fiyat * Miktar;
        public decimal KarZarar { get; set; }

        public bool GercekModdaMi { get; set; }          // true=Ideal gerçek emir, false=Simülasyon
        public decimal Komisyon { get; set; }            // Toplam komisyon / masraf
        public decimal BrutKarZarar { get; set; }        // Komisyon dahil edilmemiş K/Z farkı
        public decimal NetKarZarar { get; set; }         // Komisyon düşülmüş net sonuç
    }


}
