/*
 * Supplies a fixed, ordered catalogue of string names through one static property, with no other
 * state or behavior. Each name starts with a group prefix that ends at its first underscore, such
 * as fiyat_, ftrend_, formasyon_ or pivot1453_. Names of one prefix are mostly listed together,
 * but not always: basic_SistemGetir opens the list while basic_idealRsi follows the fiyat_ names.
 * Callers need no setup or call order; they read the property whenever they need the names.
 */
using System.Collections.Generic;

namespace ideal.Services
{
    /// <summary>
    /// Static holder only, so there is nothing to construct or initialize before use.
    /// </summary>
    public static class IndikatorAdServisi
    {
        /// <summary>
        /// Expression-bodied, so every read builds a brand-new List from this initializer. A caller
        /// may add, remove or sort its copy without affecting other callers or later reads, but
        /// each read allocates, so keep one result locally inside loops. Order is exactly as
        /// written, so fiyat_Acilis sits at index 1. Many names are not plain identifiers: they
        /// contain %, parentheses, dots, hyphens or letters such as ç, ı and ğ, and capitalization
        /// varies between prefixes, as in ZigZag_ versus formasyon_Zigzag3.
        /// </summary>
        public static List<string> TumAdlar => new List<string>
        {
            "basic_SistemGetir", "fiyat_Acilis", "fiyat_Kapanis", "fiyat_Yuksek", "fiyat_Dusuk", "fiyat_Hacim", "fiyat_YuzdeGun", "fiyat_YuzdeGunOnceki", "fiyat_YuzdeBuHafta", "fiyat_YuzdeBirHafta", "fiyat_YuzdeBuAy", "fiyat_YuzdeBirAy", "basic_idealRsi", "trendyon_Histogram", "trendyon_Cizgi",
            "trendyon_YonKacBar", "trendyon_TrendYonNedir", "trendyon_Modeller", "ftrend_GriYon", "ftrend_FusyaYon", "ftrend_TurkuazYon", "ftrend_GriYonSayac", "ftrend_FusyaYonSayac", "ftrend_TurkuazYonSayac", "ftrend_TurkuazNoktaOzelAyiSayac", "ftrend_TurkuazNoktaOzelBogaSayac", "ftrend_GriNoktaFiyatDurum", "ftrend_FusyaNoktaFiyatDurum",
            "ftrend_TurkuazNoktaFiyatDurum", "ftrend_GriCizgiFiyatDurum", "ftrend_FusyaCizgiFiyatDurum", "ftrend_TurkuazCizgiFiyatDurum", "ftrend_GriCizgiEgim", "ftrend_FusyaCizgiEgim", "ftrend_TurkuazCizgiEgim", "ftrend_GriCizgiEgimSayac", "ftrend_FusyaCizgiEgimSayac", "ftrend_TurkuazCizgiEgimSayac", "ftrend_GriNoktaEgim", "ftrend_FusyaNoktaEgim", "ftrend_TurkuazNoktaEgim",
            "ftrend_GriNoktaEgimSayac", "ftrend_FusyaNoktaEgimSayac", "ftrend_TurkuazNoktaEgimSayac", "ftrend_GriNoktaFiyataUzaklik%", "ftrend_FusyaNoktaFiyataUzaklik%", "ftrend_TurkuazNoktaFiyataUzaklik%", "ftrend_GriCizgiFiyataUzaklik%", "ftrend_FusyaCizgiFiyataUzaklik%", "ftrend_TurkuazCizgiFiyataUzaklik%", "formasyon_HighT1iliski", "formasyon_SonFiyatT1iliski",
            "formasyon_LowD1iliski", "formasyon_SonFiyatD1iliski", "formasyon_FormasyonTrendi", "formasyon_FormasyonOnayBarSayisi", "formasyon_FormasyonOnayaUzaklik%", "formasyon_Zigzag3", "formasyon_Zigzag4", "formasyon_Zigzag5", "formasyon_Zigzag5No", "ZigZag_DalgaOrtalamasi1", "ZigZag_Hedef1Kalan%", "ZigZag_Hedef1SonFiyatUzaklik%", "ZigZag_Hedef2SonFiyatUzaklik%", "ZigZag_Hedef2Kalan%", "ZigZag_DalgaOrtKalanAlan2", "trendçizgisi_T3T1Egim", "trendçizgisi_T3T1UzaklikYuzde",
            "trendçizgisi_T3T1Konum", "trendçizgisi_T3T1OncekiBarKonum", "trendçizgisi_T3T1EgimAçısı", "trendçizgisi_T2T1Egim", "trendçizgisi_T2T1UzaklikYuzde", "trendçizgisi_T2T1Konum", "trendçizgisi_T2T1OncekiBarKonum", "trendçizgisi_T2T1EgimAçısı", "trendçizgisi_D3D1Egim", "trendçizgisi_D3D1UzaklikYuzde", "trendçizgisi_D3D1Konum", "trendçizgisi_D3D1OncekiBarKonum",
            "trendçizgisi_D3D1EgimAçısı", "trendçizgisi_D2D1Egim", "trendçizgisi_D2D1UzaklikYuzde", "trendçizgisi_D2D1Konum", "trendçizgisi_D2D1OncekiBarKonum", "trendçizgisi_D2D1EgimAçısı", "trendçizgisi_T2T1D2D1Sıkısma%", "trendçizgisi_T3T1D3D1Sıkısma%", "RSI_RSIUyumsuzluk", "RSI_RSIUyumsuzlukBarNo", "fibonacci_AyıD3T3(D2)Fibo-X",
            "fibonacci_AyıT3D2(T2)Fibo-A", "fibonacci_AyıD2T2(D1)Fibo-B", "fibonacci_AyıT2D1(T1)Fibo-C", "fibonacci_AyıD1T1(Endip)Fibo-D", "fibonacci_AyıD2T2(Endip)Fibo-XAD", "fibonacci_AyıD2T1(Endip)Fibo-XCD", "fibonacci_AyıT1EnDipSonFiyatFibo", "fibonacci_AyıT3D2(T1)Fibo-0XC", "fibonacci_AyıT3D1(T1)Fibo-0BC", "fibonacci_BoğaT3D3(T2)Fibo-X",
            "fibonacci_BoğaD3T2(D2)Fibo-A", "fibonacci_BoğaT2D2(T1)Fibo-B", "fibonacci_BoğaD2T1(D1)Fibo-C", "fibonacci_BoğaT1D1EnTepeFibo-D", "fibonacci_BoğaT2D2EnTepeFibo-XAD", "fibonacci_BoğaT2D1EnTepeFibo-XCD", "fibonacci_BoğaD1EnTepeSonFiyatFibo", "fibonacci_impulseABCDFibo", "fibonacci_BoğaD3T2(D1)Fibo-0XC",
            "fibonacci_BoğaD3T1(D1)Fibo-0BC", "pivot1453_Yön", "pivot1453_YönSayac", "pivot1453_1.ANASeviyeyeUzaklik%", "pivot1453_HangiANASeviyede", "pivot1453_AnaSeviyeAltUzaklik%", "pivot1453_AnaSeviyeUstUzaklik%", "pivot1453_AraVeAnaSeviyeKıranlar", "pivot1453_AraVeAnaSeviyeOncekiBarKıranlar", "pivot1453_FiyatEMA60Uzaklik%", "pivot1453_FiyatEMA360Uzaklik%",
            "pivot1453_HangiARASeviyede", "pivot1453_AraSeviyeAltUzaklik%", "pivot1453_AraSeviyeUstUzaklik%", "pivot1453_YönPrimiNeKadarYaptı"
        };
    }
}
