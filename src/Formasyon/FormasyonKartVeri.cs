/*
 * Mutable holder for one formasyon card, filled by FormasyonKartFactory.Olustur.
 */
using System.Collections.Generic;

namespace ideal.Formasyon
{
    public sealed class FormasyonKartVeri
    {
        public string Sembol { get; set; }
        public string Periyot { get; set; }
        public FormasyonTipi Tip { get; set; }

        public string FormasyonAdi { get; set; }
        public string Yonu { get; set; }

        /// <summary>
        /// The factory puts 999 into OnayaUzaklik, DalgaKalanAlan and GriNoktaFiyataUzaklik when no
        /// value is found, so 999 marks a missing value rather than a real distance.
        /// </summary>
        public float OnayaUzaklik { get; set; }
        public float OnayBarSayisi { get; set; }
        public float DalgaKalanAlan { get; set; }

        public string GriNoktaFiyatDurum { get; set; }
        public float GriNoktaFiyataUzaklik { get; set; }
        public float GriNoktaEgim { get; set; }
        public float GriNoktaEgimSayac { get; set; }

        public string FormasyonTrendi { get; set; }

        /// <summary>
        /// These dictionaries start empty, so consumers can enumerate them without a null check
        /// unless a caller assigns null.
        /// </summary>
        public Dictionary<string, float> TrendUzakliklari { get; set; } = new Dictionary<string, float>();
        public Dictionary<string, string> TrendKonumlari { get; set; } = new Dictionary<string, string>();
        public Dictionary<string, float> TrendEğimleri { get; set; } = new Dictionary<string, float>();

        public string Zigzag3 { get; set; }
        public string Zigzag4 { get; set; }
        public string Zigzag5 { get; set; }
        public float Zigzag5No { get; set; }

        public string Aciklama1 { get; set; }
        public string Aciklama2 { get; set; }
        public string Aciklama3 { get; set; }

        /// <summary>
        /// Copied unchanged from the rule result's score.
        /// </summary>
        public int IcGucPuani { get; set; }
    }
}
