/*
 * Holds the results of an indicator run in plain data containers, with a small float helper.
 * FpivotVerileri gathers index lists, value lists, derived float series, two TrendSegment lines,
 * two nullable scalars and lists of TrendBilgi, RsiBilgi, FormasyonBilgi and FibonacciBilgi
 * records. These types compute nothing; other code fills them and reads them back. MathEx supplies
 * a finite-number check and a list read that returns a fallback instead of throwing on a bad index
 * or returning a non-finite value.
 */
using System.Collections.Generic;

namespace ideal.Indikatorler
{
    /// <summary>
    /// The constructor gives every list property an empty list, so callers can Add without null
    /// checks, but DipTrend and TepeTrend are not assigned there and stay null until set.
    /// </summary>
    public class FpivotVerileri
    {
        /// <summary>
        /// DipBarlar and DipDegerler are independent lists, and nothing here keeps their counts
        /// equal, so pairing an index with a value by position depends on the code that fills them;
        /// the same holds for TepeBarlar and TepeDegerler.
        /// </summary>
        public List<int> DipBarlar { get; set; }
        public List<float> DipDegerler { get; set; }
        public List<int> TepeBarlar { get; set; }
        public List<float> TepeDegerler { get; set; }
        public TrendSegment DipTrend { get; set; }
        public TrendSegment TepeTrend { get; set; }
        public List<float> DipTrendSeri { get; set; }
        public List<float> TepeTrendSeri { get; set; }
        public List<float> Dip31 { get; set; }
        public List<float> Dip21 { get; set; }
        public List<float> Tepe31 { get; set; }
        public List<float> Tepe21 { get; set; }
        public List<string> FormasyonTrendi { get; set; }
        public List<int> FormasyonOnayBarSayisi { get; set; }
        public List<float> FormasyonOnayaUzaklik { get; set; }
        public List<float> FormasyonOnayaUzaklik2 { get; set; }
        public List<float> HareketlilikOrtalamasi { get; set; }
        public List<float> HareketlilikOrtalamasi2 { get; set; }
        public List<float> KalanHareketliAlan { get; set; }
        public List<float> KalanHareketliAlan2 { get; set; }
        public List<float> KalanHareketliAlan3 { get; set; }
        public List<float> KalanHareketliAlan4 { get; set; }
        /// <summary>
        /// These two stay null until a value is stored, so null reads as not computed rather than
        /// zero.
        /// </summary>
        public float? T3T1D3D1Sikisma { get; set; }
        public float? T2T1D2D1Sikisma { get; set; }
        public List<TrendBilgi> TrendBilgileri { get; set; }
        public List<RsiBilgi> RsiBilgileri { get; set; }
        public List<FormasyonBilgi> FormasyonBilgileri { get; set; }
        public List<FibonacciBilgi> FibonacciBilgileri { get; set; }
        /// <summary>
        /// BarSayisi is not set by the constructor and reads 0 until assigned.
        /// </summary>
        public int BarSayisi { get; set; }
        public FpivotVerileri()
        {
            DipBarlar = new List<int>();
            DipDegerler = new List<float>();
            TepeBarlar = new List<int>();
            TepeDegerler = new List<float>();
            DipTrendSeri = new List<float>();
            TepeTrendSeri = new List<float>();
            Dip31 = new List<float>();
            Dip21 = new List<float>();
            Tepe31 = new List<float>();
            Tepe21 = new List<float>();
            FormasyonTrendi = new List<string>();
            FormasyonOnayBarSayisi = new List<int>();
            FormasyonOnayaUzaklik = new List<float>();
            FormasyonOnayaUzaklik2 = new List<float>();
            HareketlilikOrtalamasi = new List<float>();
            HareketlilikOrtalamasi2 = new List<float>();
            KalanHareketliAlan = new List<float>();
            KalanHareketliAlan2 = new List<float>();
            KalanHareketliAlan3 = new List<float>();
            KalanHareketliAlan4 = new List<float>();
            T3T1D3D1Sikisma = null;
            T2T1D2D1Sikisma = null;
            TrendBilgileri = new List<TrendBilgi>();
            RsiBilgileri = new List<RsiBilgi>();
            FormasyonBilgileri = new List<FormasyonBilgi>();
            FibonacciBilgileri = new List<FibonacciBilgi>();
        }
    }
    /// <summary>
    /// This class has no constructor, so every list property starts null and must be assigned
    /// before any Add or read.
    /// </summary>
    public class FibonacciBilgi
    {
        public List<float> D3T3D2Fibo { get; set; }
        public List<float> T3D2T2Fibo { get; set; }
        public List<float> T3D2T1Fibo { get; set; }
        public List<float> T3D1T1Fibo { get; set; }
        public List<float> D2T2D1Fibo { get; set; }
        public List<float> T2D1T1Fibo { get; set; }
        public List<float> D1T1EndipFibo { get; set; }
        public List<float> D2T2EndipFibo { get; set; }
        public List<float> D2T1EndipFibo { get; set; }
        public List<float> T1EndipSonFiyatFibo { get; set; }
        public List<float> T3D3T2Fibo { get; set; }
        public List<float> D3T2D2Fibo { get; set; }
        public List<float> D3T2D1Fibo { get; set; }
        public List<float> D3T1D1Fibo { get; set; }
        public List<float> T2D2T1Fibo { get; set; }
        public List<float> D2T1D1Fibo { get; set; }
        public List<float> T1D1EnTepeFibo { get; set; }
        public List<float> T2D2EnTepeFibo { get; set; }
        public List<float> T2D1EnTepeFibo { get; set; }
        public List<float> D1EnTepeSonFiyatFibo { get; set; }
        public List<float> impulseABCDFibo { get; set; }
    }
    /// <summary>
    /// A plain record; its string properties start null and its float properties start at 0 until
    /// set.
    /// </summary>
    public class TrendBilgi
    {
        public string Kod { get; set; }
        public float TrendDeger { get; set; }
        public string Egim { get; set; }
        public float UzaklikYuzde { get; set; }
        public string Konum { get; set; }
        public string OncekiBarKonum { get; set; }
        public float EgimAci { get; set; }
    }
    public class FormasyonBilgi
    {
        public string Zigzag3 { get; set; }
        public string Zigzag4 { get; set; }
        public string Zigzag5 { get; set; }
        public string Zigzag5No { get; set; }
    }
    public class RsiBilgi
    {
        public string RsiPuNu { get; set; }
        public int RsiPuNuBarNo { get; set; }
    }
    /// <summary>
    /// Bars and Prices start as empty lists, while PatternCode and TrendYonu start null.
    /// </summary>
    public class PatternSet
    {
        public string PatternCode;
        public string TrendYonu;
        public List<int> Bars = new List<int>();
        public List<float> Prices = new List<float>();
    }
    /// <summary>
    /// A line given by two points, (X1, Y1) and (X2, Y2), with integer X and float Y values.
    /// </summary>
    public class TrendSegment
    {
        public int X1;
        public float Y1;
        public int X2;
        public float Y2;
        /// <summary>
        /// Stores the four arguments into the matching fields without any check, so the first point
        /// need not lie left of the second.
        /// </summary>
        public TrendSegment(int x1, float y1, int x2, float y2)
        {
            X1 = x1;
            Y1 = y1;
            X2 = x2;
            Y2 = y2;
        }
    }
    internal static class MathEx
    {
        /// <summary>
        /// Returns false for NaN and for both infinities, and true for every finite value, zero
        /// included.
        /// </summary>
        public static bool IsNum(float x) { return !float.IsNaN(x) && !float.IsInfinity(x); }

        /// <summary>
        /// Extension method on any IList&lt;float&gt;; if arr is null, reading arr.Count throws.
        /// Example with arr = [1.5, NaN]: Safe(arr, 0) gives 1.5, Safe(arr, 1) gives 0, and
        /// Safe(arr, 5, -1f) gives -1.
        /// </summary>
        public static float Safe(this IList<float> arr, int i, float fb = 0f)
        {
            // The bounds tests come first so that arr[i] is only read once i is known to be in
            // range; a negative index or one at or past Count returns fb.
            if (i < 0 || i >= arr.Count || !IsNum(arr[i])) return fb;
            return arr[i];
        }
    }
    public static partial class Dedektor
    {
    }
}
