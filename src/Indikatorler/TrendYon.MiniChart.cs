using ideal.Models;
using ideal.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ideal.Indikatorler
{
    public static partial class TrendYon
    {
        // A mini chart shows this many of the newest bars, under the newest bars of the main chart.
        internal const int MiniBarSayisi = 40;
        // The panel runs 0..100; each of the four mini charts gets a quarter, slot 0 on top.
        internal const float MiniKutuYuksekligi = 21f;

        internal static float MiniKutuAlt(int yCounter) => 75f - yCounter * 25f + 2f;

        /// <summary>
        /// Frame index for labels and markers drawn on the indicator's panel. It stays 2 unless
        /// more than one frame holds indicators, then it becomes the position after the last such
        /// frame.
        /// </summary>
        internal static int GostergePaneli()
        {
            int num = 2;
            ideal.formChart formChart = Enumerable.OfType<ideal.formChart>(Application.OpenForms).LastOrDefault<ideal.formChart>();
            if (formChart != null)
            {
                ChartControl chartControl = Enumerable.OfType<ChartControl>(formChart.Controls).FirstOrDefault<ChartControl>();
                if (chartControl != null)
                {
                    List<cxFrame> list = Enumerable.ToList<cxFrame>(Enumerable.Where<cxFrame>(chartControl.Frames, (cxFrame f) => f.Indicators != null && f.Indicators.Count > 0));
                    if (list.Count > 1)
                    {
                        // Example: frames with indicators at indices 1 and 3 give num = 4.
                        num = chartControl.Frames.IndexOf(Enumerable.Last<cxFrame>(list)) + 1;
                    }
                }
            }
            return num;
        }

        // Transparent lines at 0 and 100 hold the panel's scale for the mini charts.
        internal static void MiniPanelOlcegi(dynamic Sistem, int barSayisi)
        {
            if (Sistem.Cizgiler.Count < 2) return;
            Sistem.Cizgiler[0].Deger = Enumerable.Repeat(0f, barSayisi).ToList();
            Sistem.Cizgiler[1].Deger = Enumerable.Repeat(100f, barSayisi).ToList();
            Sistem.Cizgiler[0].Renk = Color.Transparent;
            Sistem.Cizgiler[1].Renk = Color.Transparent;
        }

        // Colour of a TrendYön state, as the indicator draws its summary label.
        internal static Color DurumRengi(string durum)
        {
            return durum == "BOĞA" || durum == "Yeni BOĞA" ? Color.Lime
                : durum == "AYI" || durum == "Yeni AYI" ? Color.Red
                : durum == "AYI KARARSIZ" || durum == "BOĞA KARARSIZ" ? Color.Aqua
                : durum == "BOĞA AŞIRI ALIŞ" ? Color.Orange
                : durum == "AYI AŞIRI SATIŞ" ? Color.Blue
                : Color.Gray;
        }

        /// <summary>
        /// Draws one period's TrendYön in its quarter of the indicator panel: the line (cc) of
        /// its newest bars under the newest bars of the main chart, lime where it rises and red
        /// where it falls, framed, with the period's state and its bar count at the right.
        /// </summary>
        private static void CizMiniChartPeriyotOverlay(dynamic Sistem, GrafikVerileri gvAna, GrafikServisi servis, string periyot, int yCounter)
        {
            GrafikVerileri gv = servis.GrafikVerileriniAl(Sistem, Sistem.Sembol, periyot, 500);
            TrendYonVerileriDetay d = HesaplaDetay(Sistem, gv);
            int adet = Math.Min(MiniBarSayisi, Math.Min(gv.BarSayisi, gvAna.BarSayisi));
            if (adet < 2) return;

            int panel = GostergePaneli();
            MiniPanelOlcegi(Sistem, gvAna.BarSayisi);
            float alt = MiniKutuAlt(yCounter);
            int x0 = gvAna.BarSayisi - adet, i0 = gv.BarSayisi - adet, sonX = gvAna.BarSayisi - 1;
            float Y(float deger) => alt + deger / 100f * MiniKutuYuksekligi;

            Sistem.DortgenCiz(panel, x0, alt, x0, alt + MiniKutuYuksekligi, sonX, alt + MiniKutuYuksekligi, sonX, alt, Color.DimGray, 1, 1, Color.FromArgb(25, Color.DimGray), 0, Color.DimGray);
            for (int k = 1; k < adet; k++)
            {
                float once = d.cc[i0 + k - 1], simdi = d.cc[i0 + k];
                Sistem.CizgiCiz(panel, x0 + k - 1, Y(once), x0 + k, Y(simdi), simdi >= once ? Color.Lime : Color.Red, 2, 1);
            }
            string durum = d.trendyonnedir[gv.BarSayisi - 1];
            Sistem.YaziEkle($"{periyot}: {durum} ({d.sayac[gv.BarSayisi - 1]})", panel, gvAna.BarSayisi, alt + MiniKutuYuksekligi / 2f, DurumRengi(durum), "Bold", 8);
        }
    }
}
