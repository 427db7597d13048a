/*
 * Draws one mini chart overlay per period on the main chart, giving each a position index that
 * rises from 0. With the auto-period setting on, the caller's periods are replaced by a set
 * derived from the system's current period, and that set's first four entries are saved to
 * settings. Any exception is swallowed, so drawing stops silently.
 */
using ideal.Helpers;
using ideal.Models;
using ideal.Properties;
using ideal.Services;
using System;
using System.Linq;
using System.Net.Http;

namespace ideal.Indikatorler
{
    public static partial class TrendYon
    {

        public static void CizMiniChartOverlay(dynamic Sistem, GrafikVerileri gvAna, GrafikServisi servis,  params string[] periyotlar)
        {
            try
            {
                if (Settings.Default.TrendYon_OtoPeriyotAcKapa)
                {
                    periyotlar = (string[])PeriyotHelper.GetOtoSet(Sistem.Periyot);
                    // 1. Listeyi yeniden en eskiden en yeniye doğru diziyoruz (Eski -> Yeni)
                    periyotlar = periyotlar.Reverse().ToArray();

                    // Fetched again unreversed, so settings slots 1 to 4 keep the helper's order;
                    // fewer than four entries throws and skips all drawing.
                    var otoSet = PeriyotHelper.GetOtoSet(Sistem.Periyot);
                    Settings.Default.TrendYon_MultiPeriyot1Secimi = (string)otoSet[0];
                    Settings.Default.TrendYon_MultiPeriyot2Secimi = (string)otoSet[1];
                    Settings.Default.TrendYon_MultiPeriyot3Secimi = (string)otoSet[2];
                    Settings.Default.TrendYon_MultiPeriyot4Secimi = (string)otoSet[3];
                    Settings.Default.Save();
                }

                // Four periods give indices 0, 1, 2, 3 in list order.
                int yCounter = 0; // 0 = En eski kutu, 3 = En yeni kutu

                foreach (string p in periyotlar)
                {
                    CizMiniChartPeriyotOverlay(Sistem, gvAna, servis, p, yCounter);
                    yCounter++;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
