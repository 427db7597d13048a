using System.Drawing;
using ideal.Models;

namespace ideal.Indikatorler
{
    public static partial class Dedektor
    {
        /// <summary>
        /// Draws the detector on the chart. panelIndex is never read here. The three periods go
        /// straight to Hesapla.
        /// </summary>
        public static void CizOlasilikdikey(dynamic Sistem, GrafikVerileri gv, int panelIndex = 2, int atrPeriyot = 115, int qmaPeriyot = 8, int atrmaPeriyot = 55)
        {
            // Hesapla the detector values and signal bars
            var sonuc = Hesapla(Sistem, gv, atrPeriyot, qmaPeriyot, atrmaPeriyot);
            // The computation runs before this check, so with no chart lines the result is dropped
            // and nothing is drawn, not even the signal bars.
            if (Sistem?.Cizgiler == null || Sistem.Cizgiler.Count == 0) return;

            // Main line with its caption, colour and width
            Sistem.Cizgiler[0].Deger = sonuc.Mom1;
            Sistem.Cizgiler[0].Aciklama = "WELROVIO - Hareket Dedektör";
            Sistem.Cizgiler[0].Renk = Color.DeepSkyBlue;
            Sistem.Cizgiler[0].Kalinlik = 2;

            // Draw Lime vertical lines for positive signals
            foreach (int ef in sonuc.YonABarlar)
            {
                // Each entry is a bar index, and duplicates add one line each.
                Sistem.DikeyCizgiEkle(ef, Color.Lime, 1, 1);
            }

            // Draw Red vertical lines for negative signals
            foreach (int ef in sonuc.YonSBarlar)
            {
                Sistem.DikeyCizgiEkle(ef, Color.Red, 1, 1);
            }
        }
    }
}
