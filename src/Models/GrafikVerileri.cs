/*
 * Holds a symbol's bars as separate time, high, open, low, close and volume lists, plus slots for
 * computed indicator results. It also defines SistemSonDeger, the named per-bar value that
 * FormasyonDegerOkuyucu reads. The Get methods hand this object to indicator calculators and
 * return what those calculators compute.
 */
using ideal.Indikatorler;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ideal.Models
{
    public class GrafikVerileri
    {
        public string Sembol { get; set; }
        public int BarSayisi { get; set; }

        public List<DateTime> T { get; set; }
        public List<float> H { get; set; }
        public List<float> O { get; set; }
        public List<float> L { get; set; }
        public List<float> C { get; set; }
        public List<float> V { get; set; }
        public FpivotVerileri FormasyonVerisi { get; set; }
        public TrendYonVerileriDetay TrendYonVerisi { get; set; }
        public FtrendVerileri FtrendVerisi { get; set; }
        public Pivot1453Verileri Pivot1453Verisi { get; set; }

        /// <summary>
        /// Every series list starts empty so bars can be appended without null checks. BarSayisi is
        /// set separately and is not derived from these lists.
        /// </summary>
        public GrafikVerileri()
        {
            T = new List<DateTime>();
            H = new List<float>();
            O = new List<float>();
            L = new List<float>();
            C = new List<float>();
            V = new List<float>();
        }

        /// <summary>
        /// Returns the calculator's result without assigning FormasyonVerisi, so a caller that
        /// wants it kept must store it; nbar, ileriBarKosulu and barOffset are passed through
        /// unchanged.
        /// </summary>
        public FpivotVerileri GetFormasyon(dynamic Sistem, int nbar = 6, bool ileriBarKosulu = true, int barOffset = 0)
        {
            return ideal.Indikatorler.FormasyonVeTrendler.Hesapla(Sistem, this, nbar, ileriBarKosulu, barOffset);
        }

        /// <summary>
        /// Like GetFormasyon, returns the result without setting TrendYonVerisi.
        /// </summary>
        public TrendYonVerileriDetay GetTrendYon(dynamic Sistem)
        {
            return ideal.Indikatorler.TrendYon.HesaplaDetay(Sistem, this);
        }

        public ideal.Indikatorler.FtrendVerileri GetFtrend(dynamic Sistem)
        {
            return ideal.Indikatorler.Ftrend.Hesapla(Sistem, this);
        }

        public Pivot1453Verileri GetPivot1453(object Sistem)
        {
            return Pivot1453.Hesapla(this);
        }
    }

    public class SistemSonDeger
    {
        public string SistemAdi { get; set; }
        public string DegerAdi { get; set; }
        public object Deger { get; set; }         // float/decimal/string/bool...
        public int BarIndex { get; set; }
        public string Periyot { get; set; }
        public string Sembol { get; set; }
    }
}
