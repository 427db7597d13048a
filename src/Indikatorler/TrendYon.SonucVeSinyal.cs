/*
 * Works out the trend direction and buy/sell signal for one bar, returns the result string for the
 * last bar, and draws bold text on a panel whenever it repaints.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ideal.Models;
using ideal.Services;

namespace ideal.Indikatorler
{
    public static partial class TrendYon
    {
        public static Tuple<string, string> TrendVeSinyalFromHHCC(TrendYonVerileriDetay d, int i)
        {
            string trendYonu; // "Yatay", "Yukarı", "Aşağı"

            // Ties between hh and cc give "Yatay".
            if (d.hh[i] > d.cc[i])
                trendYonu = "Yukarı";
            else if (d.hh[i] < d.cc[i])
                trendYonu = "Aşağı";
            else
                trendYonu = "Yatay";

            string sinyal = "-";
            if (d.Buy[i] == 100)
                sinyal = "AL";
            // Sell is checked after Buy, so when both flags are 100 the signal is "SAT".
            if (d.Sell[i] == 100)
                sinyal = "SAT";

            return Tuple.Create(trendYonu, sinyal);
        }



        public static string SonucString(dynamic Sistem, GrafikVerileri gv)
        {
            dynamic d = HesaplaDetay(Sistem, gv);
            int i = gv.BarSayisi - 1;
            // With zero bars, i is -1 and the fixed "0,0,0,0" is returned.
            if (i < 0) return "0,0,0,0";
            return d.SonucString(i);
        }




        private static void CustomYazi(Panel p, string text, int x, int y, Color color, int fontSize)
        {
            // Each call adds one more Paint handler, which draws the text on every repaint.
            p.Paint += (s, e) =>
            {
                using (Font font = new Font("Arial", fontSize, FontStyle.Bold))
                using (SolidBrush brush = new SolidBrush(color))
                {
                    e.Graphics.DrawString(text, font, brush, x, y);
                }
            };
        }
    }
}
