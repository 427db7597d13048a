using System.Collections.Generic;
using System.Linq;

namespace ideal.Indikatorler
{
    /// <summary>
    /// Result of Pivot1453.Hesapla: the bars it was computed on, the five EMAs, the bars and prices
    /// where Mov270 crossed Mov360, the level ladders drawn last, and the last-bar summaries.
    /// </summary>
    public class Pivot1453Verileri
    {
        public int BarSayisi { get; set; }
        public List<float> H { get; set; } = new List<float>();
        public List<float> O { get; set; } = new List<float>();
        public List<float> L { get; set; } = new List<float>();
        public List<float> C { get; set; } = new List<float>();
        public List<float> V { get; set; } = new List<float>();

        public List<float> Mov60 { get; set; } = new List<float>();
        public List<float> Mov90 { get; set; } = new List<float>();
        public List<float> Mov180 { get; set; } = new List<float>();
        public List<float> Mov270 { get; set; } = new List<float>();
        public List<float> Mov360 { get; set; } = new List<float>();

        // Kros barları ve o barlardaki fiyatlar aynı sırayla eklenir (paralel listeler).
        public List<int> PozitifKrosBar { get; set; } = new List<int>();
        public List<float> PozitifKrosFiyat { get; set; } = new List<float>();
        public List<int> NegatifKrosBar { get; set; } = new List<int>();
        public List<float> NegatifKrosFiyat { get; set; } = new List<float>();

        // Bir liste her katsayı için (18 katsayı); CizPivotAlanlar doldurur.
        public List<List<float>> BogaSeviyeler { get; set; } = YeniSeviyeListesi();
        public List<List<float>> AyiSeviyeler { get; set; } = YeniSeviyeListesi();

        public List<PivotSonBarBilgi> SonBarBilgileri { get; set; } = new List<PivotSonBarBilgi>();

        private static List<List<float>> YeniSeviyeListesi()
        {
            return Enumerable.Range(0, 18).Select(i => new List<float>()).ToList();
        }
    }

    /// <summary>
    /// Status of one bar as HesaplaSonBarBilgileri sees it; distances are percent of the close.
    /// </summary>
    public class PivotSonBarBilgi
    {
        public string Sembol { get; set; }
        public float Fiyat { get; set; }
        public string Durum { get; set; }
        public int KacBarOldu { get; set; }
        public float Seviye1Uzaklik { get; set; }
        public string HangiSeviye { get; set; }
        public float AnaSeviyeAltUzaklik { get; set; }
        public float AnaSeviyeUstUzaklik { get; set; }
        public string PivotBreak { get; set; }
        public string OncekiBarPivotBreak { get; set; }
        public float EMA60 { get; set; }
        public float EMA360 { get; set; }
        public string AraSeviyeler { get; set; }
        public float AraSeviyeAltUzaklik { get; set; }
        public float AraSeviyeUstUzaklik { get; set; }
        public float PivotPrim { get; set; }
    }
}
