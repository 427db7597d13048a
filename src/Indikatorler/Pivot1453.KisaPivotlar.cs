/*
 * Draws short pivot levels from the latest moving-average cross: eight fixed multipliers each give
 * one horizontal line and price label, set below the last negative cross price while Mov270 is
 * under Mov360, or above the last positive cross price while it is over, so equal averages draw
 * nothing.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Net.Http;
using Newtonsoft.Json;

namespace ideal.Indikatorler
{
    public static partial class Pivot1453
    {
        static void CizKisaPivotlar(dynamic Sistem, Pivot1453Verileri d)
        {
            CizKisaPivot(Sistem, d, 1.01, Color.Lime);
            CizKisaPivot(Sistem, d, 1.02, Color.Gray);
            CizKisaPivot(Sistem, d, 1.03, Color.Fuchsia);
            CizKisaPivot(Sistem, d, 1.045, Color.Turquoise);
            CizKisaPivot(Sistem, d, 1.1, Color.Lime);
            CizKisaPivot(Sistem, d, 1.2, Color.Gray);
            CizKisaPivot(Sistem, d, 1.3, Color.Fuchsia);
            CizKisaPivot(Sistem, d, 1.45, Color.Turquoise);
        }
        /// <summary>
        /// Reads the last bar's averages, so BarSayisi must be at least one; a side with no
        /// recorded cross is skipped.
        /// </summary>
        static void CizKisaPivot(dynamic Sistem, Pivot1453Verileri d, double carpan, Color renk)
        {
            int iBarSayisi = d.BarSayisi;
            if (d.NegatifKrosBar.Count >= 1)
                if (d.Mov270[iBarSayisi - 1] < d.Mov360[iBarSayisi - 1])
                {
                    // The line runs from the cross bar to the last bar, e.g. cross price 100 with
                    // multiplier 1.045 gives 95.69.
                    Sistem.CizgiCiz(1, d.NegatifKrosBar.Last(), d.NegatifKrosFiyat.Last() / carpan, iBarSayisi, d.NegatifKrosFiyat.Last() / carpan, renk, 1, 2);
                    Sistem.YaziEkle("\r\n " + Math.Round(d.NegatifKrosFiyat.Last() / carpan, 2).ToString(), 1, iBarSayisi, Convert.ToSingle(d.NegatifKrosFiyat.Last() / carpan), renk, "Tahoma", 8);
                }
            if (d.PozitifKrosBar.Count >= 1)
                if (d.Mov270[iBarSayisi - 1] > d.Mov360[iBarSayisi - 1])
                {
                    Sistem.CizgiCiz(1, d.PozitifKrosBar.Last(), d.PozitifKrosFiyat.Last() * carpan, iBarSayisi, d.PozitifKrosFiyat.Last() * carpan, renk, 1, 2);
                    // Rising side mirrors this by multiplying, so 100 with 1.045 gives 104.5.
                    Sistem.YaziEkle("\r\n " + Math.Round(d.PozitifKrosFiyat.Last() * carpan, 2).ToString(), 1, iBarSayisi, Convert.ToSingle(d.PozitifKrosFiyat.Last() * carpan), renk, "Tahoma", 8);
                }
        }
    }
}
