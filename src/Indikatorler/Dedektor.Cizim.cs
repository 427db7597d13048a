/*
 * Draws the indicator on the chart: computes results with the given periods, shows Mom1 as the
 * first line, then labels the points in Son3A and Son3S with numbered up and down markers.
 */
using System;
using System.Linq;
using System.Drawing;
using ideal.Models;

namespace ideal.Indikatorler
{
    public static partial class Dedektor
    {
        public static void Ciz(dynamic Sistem, GrafikVerileri gv, int panelIndex = 2, int atrPeriyot = 115, int qmaPeriyot = 8, int atrmaPeriyot = 55)
        {
            // Hesapla runs before the Cizgiler check, so it still runs when nothing can be drawn.
            dynamic sonuclar = Hesapla(Sistem, gv, atrPeriyot, qmaPeriyot, atrmaPeriyot);

            if (Sistem?.Cizgiler == null || Sistem.Cizgiler.Count < 1) return;

            Sistem.Cizgiler[0].Deger = sonuclar.Mom1;
            Sistem.Cizgiler[0].Aciklama = "WELROVIO - Hareket Dedektör";

            Sistem.Cizgiler[0].Renk = Color.DeepSkyBlue;
            Sistem.Cizgiler[0].Kalinlik = 2;

            int sayac = 1;
            // Item1 and Item2 of each entry go to YaziEkle after panelIndex; sayac numbers labels
            // in enumeration order, giving A1, A2, A3.
            foreach (var s in sonuclar.Son3A)
            {
                Sistem.YaziEkle(
                    $"▲A{sayac}",
                    panelIndex,
                    s.Item1,
                    s.Item2,
                    Color.Lime,
                    "Bold",
                    9);
                sayac++;
            }

            // Reset so sell labels start at S1, independent of the buy count.
            sayac = 1;
            foreach (var s in sonuclar.Son3S)
            {
                Sistem.YaziEkle(
                    $"▼S{sayac}",
                    panelIndex,
                    s.Item1,
                    s.Item2,
                    Color.Red,
                    "Bold",
                    9);
                sayac++;
            }
        }
    }
}
