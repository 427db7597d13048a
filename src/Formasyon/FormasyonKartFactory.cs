/*
 * Turns one symbol's rule result and its list of system values into a display card. Values are
 * read by source name ("formasyon", "ZigZag", "ftrend") and key, with a default when a value is
 * absent: 999 for distance percentages, 0 for counts and slopes, and "" for text. The three
 * description strings are formatted from the card's own fields after the initializer has filled
 * them.
 */
using ideal.Models;
using System.Collections.Generic;

namespace ideal.Formasyon
{
    public static class FormasyonKartFactory
    {
        public static FormasyonKartVeri Olustur(string sembol, string periyot, List<SistemSonDeger> veriler, FormasyonKuralSonuc sonuc)
        {
            // A null value list, a null rule result, or a result with Uygun false yields null, so
            // callers must handle a null card.
            if (veriler == null || sonuc == null || !sonuc.Uygun)
                return null;

            // A symbol such as "IMKBH'ABC" is stored as "ABC", the part after the apostrophe; a
            // symbol without an apostrophe is kept as is.
            var kart = new FormasyonKartVeri
            {
                Sembol = sembol.Contains("'") ? sembol.Split('\'')[1] : sembol,
                Periyot = periyot,
                Tip = sonuc.Tip,

                FormasyonAdi = sonuc.FormasyonAdi,
                Yonu = sonuc.Yonu,

                IcGucPuani = sonuc.IcGucPuani,

                OnayaUzaklik = FormasyonDegerOkuyucu.Get<float>(veriler, "formasyon", "FormasyonOnayaUzaklik%", 999f),
                OnayBarSayisi = FormasyonDegerOkuyucu.Get<float>(veriler, "formasyon", "FormasyonOnayBarSayisi", 0f),

                DalgaKalanAlan = FormasyonDegerOkuyucu.Get<float>(veriler, "ZigZag", "Hedef1SonFiyatUzaklik%", 999f),

                GriNoktaFiyataUzaklik = FormasyonDegerOkuyucu.Get<float>(veriler, "ftrend", "GriNoktaFiyataUzaklik%", 999f),
                GriNoktaEgim = FormasyonDegerOkuyucu.Get<float>(veriler, "ftrend", "GriNoktaEgim", 0f),
                GriNoktaEgimSayac = FormasyonDegerOkuyucu.Get<float>(veriler, "ftrend", "GriNoktaEgimSayac", 0f),

                FormasyonTrendi = FormasyonDegerOkuyucu.Get<string>(veriler, "formasyon", "FormasyonTrendi", ""),

                Zigzag3 = FormasyonDegerOkuyucu.Get<string>(veriler, "formasyon", "Zigzag3", ""),
                Zigzag4 = FormasyonDegerOkuyucu.Get<string>(veriler, "formasyon", "Zigzag4", ""),
                Zigzag5 = FormasyonDegerOkuyucu.Get<string>(veriler, "formasyon", "Zigzag5", ""),
                Zigzag5No = FormasyonDegerOkuyucu.Get<float>(veriler, "formasyon", "Zigzag5No", 0f),

                TrendUzakliklari = FormasyonDegerOkuyucu.GetTrendUzakliklari(veriler),
                TrendKonumlari = FormasyonDegerOkuyucu.GetTrendKonumlari(veriler),
                TrendEğimleri = FormasyonDegerOkuyucu.GetTrendEğimleri(veriler)
            };

            // A missing value shows as "%999.00" because of the reader default. The "0.00" format
            // follows the current culture's decimal separator.
            kart.Aciklama1 = $"Formasyon Stop: %{kart.OnayaUzaklik:0.00}";
            kart.Aciklama2 = $"Gri Nokta Stop: %{kart.GriNoktaFiyataUzaklik:0.00}";
            kart.Aciklama3 = $"Hedef Seviye: %{kart.DalgaKalanAlan:0.00}";

            return kart;
        }
    }
}
