/*
 * Builds two trend lines for a candle chart from a base bar and price, and appends them to a list
 * the caller supplies. Both lines start at the base point, aim at a price shifted by a percentage
 * a few bars later, and extend to the chart end.
 */
namespace ideal.Forms
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Net.Http;
    using System.Windows.Forms;
    using ideal.Helpers;
    using ideal.Models;
    using ideal.Services;
    using Newtonsoft.Json.Linq;

    public partial class DetayForm : Form
    {
        /// <summary>
        /// Does nothing when the base bar is outside the data or the base price is not positive.
        /// The upDirection flag decides whether the percentages raise or lower the target prices.
        /// </summary>
        private void TrendCizgisiCiz(List<(float Acilis, float Yuksek, float Dusuk, float Kapanis)> ohlcData, int baseBar, float basePrice, float ort1, float ort2, List<CandleChartControl.TrendLineItem> trendCizgiler, bool upDirection)
        {
            // Taban barindan sonraki en dusuk dip barini bul
            int GetChangeoverBarMath(int b)
            {
                int startIdx = Math.Max(0, b + 1);
                if (startIdx >= ohlcData.Count) return (b >= 0 && b < ohlcData.Count) ? b : -1;
                
                int bestIdx = startIdx;
                float lowest = ohlcData[startIdx].Dusuk;
                
                for (int i = startIdx + 1; i < ohlcData.Count; i++)
                {
                    if (ohlcData[i].Dusuk < lowest)
                    {
                        lowest = ohlcData[i].Dusuk;
                        bestIdx = i;
                    }
                }
                return bestIdx;
            }

            // The end bar is six bars after the base, clamped to the last bar. For example, with
            // base 10 and 13 bars it is 12. With no data it becomes -1 and the next checks return.
            int startBar = Math.Min(baseBar + 6, ohlcData.Count - 1);
            if (baseBar < 0 || baseBar >= ohlcData.Count) return;
            if (startBar < 0 || startBar >= ohlcData.Count || basePrice <= 0) return;

            // Taban fiyat ve ortalama oranlarla ayni noktadan cizim yap
            float otoEndPrice = upDirection ? basePrice * (1f + (ort1 / 100f)) : basePrice * (1f - (ort1 / 100f));
            // With a base price of 100 and ort2 of 5, this gives 105 going up and 95 going down.
            float bitEndPrice = upDirection ? basePrice * (1f + (ort2 / 100f)) : basePrice * (1f - (ort2 / 100f));

            // The solid line uses the ort1 target.
            trendCizgiler.Add(new CandleChartControl.TrendLineItem
            {
                StartBar = baseBar,
                StartPrice = basePrice,
                EndBar = startBar,
                EndPrice = otoEndPrice,
                Color = Color.DodgerBlue,
                Width = 1f,
                Dashed = false,
                ExtendToEnd = true
            });

            // The dashed line shares the same anchor as the solid one, so the two lines fan out by
            // the difference between ort1 and ort2.
            trendCizgiler.Add(new CandleChartControl.TrendLineItem
            {
                StartBar = baseBar,
                StartPrice = basePrice,
                EndBar = startBar,
                EndPrice = bitEndPrice,
                Color = Color.DodgerBlue,
                Width = 1f,
                Dashed = true,
                ExtendToEnd = true
            });
        }
    }
}
