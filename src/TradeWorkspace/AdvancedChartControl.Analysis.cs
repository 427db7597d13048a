/*
 * Draws the formation overlays on the chart through GDI+: RSI markers, earlier zigzag sets that
 * match the current pattern, two kinds of Fibonacci levels, percentage targets, and harmonic ratio
 * segments. Each Draw method reads pivot lists from _formasyon and price series from _grafik. It
 * maps bars and prices to pixels through GetXForBar and MapPriceToY, using range = maxPrice -
 * minPrice, and returns early when there are too few pivots. In the Fibonacci, target and harmonic
 * methods, GetPivotBias picks a "BOĞA" or "AYI" branch, and any other value draws nothing.
 * TryFindHighestAfter and TryFindLowestAfter supply the extreme bar after a pivot, which the
 * target and harmonic drawings use as a reference point.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ideal.Indikatorler;
using ideal.Models;

namespace ideal.TradeWorkspace
{
    public sealed partial class AdvancedChartControl
    {
        /// <summary>
        /// Marks each entry of _formasyon.RsiBilgileri with an arrow and its RsiPuNu text at the
        /// entry's bar, skipping bars outside _visibleStart..visibleEnd. Both strings are centred
        /// on the bar's x using the wider of the two measured widths, so the arrow and the text
        /// share one vertical axis.
        /// </summary>
        private void DrawFormasyonRsiLabels(Graphics g, Rectangle rect, float minPrice, float maxPrice, int visibleEnd)
        {
            // With no chart, or with a null or empty RSI list, there is nothing to draw; this
            // check also guards the _grafik reads below.
            if (_grafik == null || _formasyon.RsiBilgileri == null || _formasyon.RsiBilgileri.Count == 0)
            {
                return;
            }

            float range = maxPrice - minPrice;
            using (Font labelFont = new Font("Segoe UI Symbol", 8.5f, FontStyle.Bold))
            using (Font typeFont = new Font("Segoe UI", 8f, FontStyle.Bold))
            {
                foreach (RsiBilgi bilgi in _formasyon.RsiBilgileri)
                {
                    // Clamps the stored bar into 0..BarSayisi-1 so MathEx.Safe and GetXForBar get
                    // an index inside the series. With 200 bars, a stored 250 becomes 199, which
                    // is then drawn only if bar 199 is visible.
                    int bar = Math.Max(0, Math.Min(_grafik.BarSayisi - 1, bilgi.RsiPuNuBarNo));
                    if (bar < _visibleStart || bar > visibleEnd)
                    {
                        continue;
                    }

                    // An entry whose RsiPuNu contains "NU", in any case, is bearish: a red down
                    // arrow above the high. Every other entry, null text included, is bullish: a
                    // green up arrow below the low.
                    bool bearish = (bilgi.RsiPuNu ?? string.Empty).ToUpperInvariant().Contains("NU");
                    // The mark is anchored at the bar's High when bearish and at its Low when
                    // bullish, with 0 passed to MathEx.Safe as the fallback.
                    float y = bearish
                        ? MapPriceToY(MathEx.Safe(_grafik.H, bar, 0f), rect, minPrice, range)
                        : MapPriceToY(MathEx.Safe(_grafik.L, bar, 0f), rect, minPrice, range);
                    Color color = bearish ? Color.IndianRed : Color.DarkSeaGreen;
                    float x = GetXForBar(rect, bar);
                    using (SolidBrush brush = new SolidBrush(color))
                    {
                        string arrow = bearish ? "▼" : "▲";
                        string typeText = bilgi.RsiPuNu ?? string.Empty;
                        SizeF arrowSize = g.MeasureString(arrow, labelFont);
                        SizeF typeSize = g.MeasureString(typeText, typeFont);
                        float boxWidth = Math.Max(arrowSize.Width, typeSize.Width);
                        float boxLeft = x - (boxWidth / 2f);

                        // Offsets are in pixels from the anchor. Bearish puts the arrow 42 px and
                        // the text 60 px above the high, so the text sits over the arrow. Bullish
                        // puts the arrow 34 px and the text 50 px below the low, so the text sits
                        // under the arrow.
                        if (bearish)
                        {
                            g.DrawString(arrow, labelFont, brush, boxLeft + (boxWidth - arrowSize.Width) / 2f, y - 42f);
                            g.DrawString(typeText, typeFont, brush, boxLeft + (boxWidth - typeSize.Width) / 2f, y - 60f);
                        }
                        else
                        {
                            g.DrawString(arrow, labelFont, brush, boxLeft + (boxWidth - arrowSize.Width) / 2f, y + 34f);
                            g.DrawString(typeText, typeFont, brush, boxLeft + (boxWidth - typeSize.Width) / 2f, y + 50f);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Redraws earlier zigzag pattern sets that share the current pattern code and pivot bias,
        /// as polylines through their stored bars and prices. They are blue for "BOĞA" and red
        /// otherwise. The method needs at least three tops and three bottoms, a non-blank code from
        /// GetCurrentPatternCode, and at least two sets from BuildHistoricalPatternSets.
        /// </summary>
        private void DrawFormasyonHistoricalPatterns(Graphics g, Rectangle rect, float minPrice, float maxPrice, int visibleEnd, string zigzagSelection)
        {
            if (_formasyon.TepeBarlar.Count < 3 || _formasyon.DipBarlar.Count < 3)
            {
                return;
            }

            // A blank selection falls back to "3ZigZag". The same value feeds both the code lookup
            // and the set builder, so both describe the same zigzag.
            string selection = string.IsNullOrWhiteSpace(zigzagSelection) ? "3ZigZag" : zigzagSelection;
            string currentBias = GetPivotBias();
            string targetCode = GetCurrentPatternCode(selection);
            if (string.IsNullOrWhiteSpace(targetCode))
            {
                return;
            }

            List<PatternSet> alleskiler = BuildHistoricalPatternSets(selection);
            if (alleskiler.Count < 2)
            {
                return;
            }

            float range = maxPrice - minPrice;
            Color trendColor = currentBias == "BOĞA" ? Color.Blue : Color.Red;
            using (Pen pen = new Pen(trendColor, 2f))
            {
                // Take(Count - 1) leaves out the last set returned by BuildHistoricalPatternSets,
                // so only the sets before it are compared; with exactly two sets, only the first
                // is a candidate.
                foreach (PatternSet karsilastirmaSeti in alleskiler.Take(alleskiler.Count - 1))
                {
                    // A set is drawn only if three things hold: its code equals targetCode
                    // ignoring case, its normalized TrendYonu equals the current bias, and it has
                    // at least two bars to join.
                    if (!string.Equals(karsilastirmaSeti.PatternCode, targetCode, StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(NormalizePatternBias(karsilastirmaSeti.TrendYonu), currentBias, StringComparison.OrdinalIgnoreCase) ||
                        karsilastirmaSeti.Bars.Count < 2)
                    {
                        continue;
                    }

                    // Bars and Prices are read with the same index, so each segment joins pivot
                    // i-1 to pivot i, and Prices must be at least as long as Bars.
                    for (int i = 1; i < karsilastirmaSeti.Bars.Count; i++)
                    {
                        int left = karsilastirmaSeti.Bars[i - 1];
                        int right = karsilastirmaSeti.Bars[i];
                        // A segment is skipped only when both of its ends lie outside the visible
                        // window. One visible end is enough, so lines may run past the window
                        // edge.
                        if ((left < _visibleStart || left > visibleEnd) && (right < _visibleStart || right > visibleEnd))
                        {
                            continue;
                        }

                        float x1 = GetXForBar(rect, left);
                        float y1 = MapPriceToY(karsilastirmaSeti.Prices[i - 1], rect, minPrice, range);
                        float x2 = GetXForBar(rect, right);
                        float y2 = MapPriceToY(karsilastirmaSeti.Prices[i], rect, minPrice, range);
                        g.DrawLine(pen, x1, y1, x2, y2);
                    }
                }
            }
        }

        /// <summary>
        /// Draws classic Fibonacci retracement and extension levels over the wave that
        /// TryGetWaveSelection returns for the selection. Levels rise from the wave's low for
        /// "BOĞA" and fall from its high for "AYI"; any other bias draws nothing.
        /// </summary>
        private void DrawFormasyonClassicFibo(Graphics g, Rectangle rect, float minPrice, float maxPrice, int visibleEnd, string selection, int nbar)
        {
            if (_formasyon.TepeBarlar.Count < 1 || _formasyon.DipBarlar.Count < 1)
            {
                return;
            }

            int bdip;
            float ddip;
            int btepe;
            float dtepe;
            // TryGetWaveSelection fills bdip, dtepe, btepe and ddip. When it fails, no levels are
            // drawn.
            if (!TryGetWaveSelection(selection, out bdip, out dtepe, out btepe, out ddip))
            {
                return;
            }

            string bias = GetPivotBias();
            int sonBar = _grafik.BarSayisi - 1;
            // Levels below 1 fall inside the wave and levels above 1 extend past its end; 0 and 1
            // mark the wave's two ends.
            float[] seviyeler = { 0f, 0.382f, 0.5f, 0.618f, 0.786f, 0.886f, 1f, 1.272f, 1.618f, 2.618f, 3.618f };

            if (bias == "BOĞA")
            {
                // With ddip 100 and dtepe 120, dalga is 20, so level 0.618 lands at 100 + 20 *
                // 0.618 = 112.36 and level 1.618 at 132.36.
                float dalga = dtepe - ddip;
                foreach (float seviye in seviyeler)
                {
                    float fiyat = ddip + (dalga * seviye);
                    // Only the 0 and 1 lines start just after the wave's bottom bar (bdip + 1).
                    // Every other level is a short stub starting at sonBar, which is sonBar - 1
                    // plus the 1 added in the call. All lines end at sonBar + 3, past the last
                    // bar, and Math.Max keeps sonBar - 1 from going negative.
                    int baslangicBar = seviye == 0f || seviye == 1f ? bdip : Math.Max(0, sonBar - 1);
                    DrawFiboLine(g, rect, minPrice, maxPrice, baslangicBar + 1, sonBar + 3, fiyat, Color.DarkSeaGreen, seviye);
                }
                return;
            }

            if (bias == "AYI")
            {
                float dalga = dtepe - ddip;
                foreach (float seviye in seviyeler)
                {
                    // Mirrors the "BOĞA" branch, with levels counting down from dtepe. With dtepe
                    // 120 and ddip 100, level 0.618 sits at 107.64, and the 0 and 1 lines start
                    // after btepe.
                    float fiyat = dtepe - (dalga * seviye);
                    int baslangicBar = seviye == 0f || seviye == 1f ? btepe : Math.Max(0, sonBar - 1);
                    DrawFiboLine(g, rect, minPrice, maxPrice, baslangicBar + 1, sonBar + 3, fiyat, Color.IndianRed, seviye);
                }
            }
        }

        /// <summary>
        /// Draws impulse Fibonacci levels from the latest pivots. It switches to a different base
        /// when the last close has broken the price nbar - 1 bars after the last pivot, and the
        /// colour flips when broken. "BOĞA" needs two bottoms and one top; "AYI" needs two tops and
        /// one bottom.
        /// </summary>
        private void DrawFormasyonImpulseFibo(Graphics g, Rectangle rect, float minPrice, float maxPrice, int visibleEnd, int nbar)
        {
            if (_formasyon.TepeBarlar.Count < 1 || _formasyon.DipBarlar.Count < 1)
            {
                return;
            }

            int sonBar = _grafik.BarSayisi - 1;
            string bias = GetPivotBias();
            // sonBar indexes C directly, so the chart must hold at least one bar here.
            float close = _grafik.C[sonBar];
            float[] seviyeler = { 0f, 0.618f, 1f, 1.272f, 1.618f, 2f, 2.24f, 2.618f, 3.618f };

            if (bias == "BOĞA" && _formasyon.DipBarlar.Count >= 2 && _formasyon.TepeBarlar.Count >= 1)
            {
                // Reads pivots by position from the end: the previous bottom, the latest top, and
                // the latest bottom. Each value list is read in step with its bar list.
                float dipOnceFiyat = _formasyon.DipDegerler[_formasyon.DipDegerler.Count - 2];
                int tepeBar = _formasyon.TepeBarlar[_formasyon.TepeBarlar.Count - 1];
                float tepeFiyat = _formasyon.TepeDegerler[_formasyon.TepeBarlar.Count - 1];
                int dipBar = _formasyon.DipBarlar[_formasyon.DipBarlar.Count - 1];
                float dipFiyat = _formasyon.DipDegerler[_formasyon.DipDegerler.Count - 1];

                // The break test reads L at dipBar + nbar - 1, and nothing is drawn if that bar
                // does not exist yet. With dipBar 50 and nbar 5 it checks L[54], and a last close
                // below that value marks the setup as broken.
                if (dipBar + nbar - 1 >= _grafik.L.Count)
                {
                    return;
                }

                float seriLow = _grafik.L[dipBar + nbar - 1];
                bool bozuldu = close < seriLow;
                float dalgaUp = tepeFiyat - dipFiyat;

                // After a break, the levels hang from the highest High at or after dipBar + 1,
                // clamped into the series. The strict > keeps the earliest bar on ties.
                int destekEksenBar = Math.Min(Math.Max(dipBar + 1, 0), _grafik.H.Count - 1);
                float destekEksenFiyat = _grafik.H[destekEksenBar];
                for (int i = destekEksenBar; i < _grafik.H.Count; i++)
                {
                    if (_grafik.H[i] > destekEksenFiyat)
                    {
                        destekEksenFiyat = _grafik.H[i];
                        destekEksenBar = i;
                    }
                }

                foreach (float inputseviyesi in seviyeler)
                {
                    // Unbroken, levels project up from the latest bottom by the span from the
                    // previous bottom to the latest top: dipOnce 90, tepe 120 and dip 100 put
                    // level 1.618 at 100 + 30 * 1.618 = 148.54. Broken, levels drop from the
                    // highest high by the latest bottom-to-top span: high 125 with span 20 puts
                    // level 1 at 105.
                    float fiyat = bozuldu
                        ? destekEksenFiyat - (dalgaUp * inputseviyesi)
                        : dipFiyat + ((tepeFiyat - dipOnceFiyat) * inputseviyesi);

                    // Level 0 starts at its axis bar, which is the high after a break and tepeBar
                    // otherwise. Levels 1 and 1.618 start three bars before the last bar, and the
                    // rest start at the last bar; all run to sonBar + 5. The float == tests hold
                    // because the literals match the array entries exactly.
                    int baslangicBar = bozuldu
                        ? inputseviyesi == 0f ? destekEksenBar : inputseviyesi == 1f || inputseviyesi == 1.618f ? sonBar - 3 : sonBar
                        : inputseviyesi == 0f ? tepeBar : inputseviyesi == 1f || inputseviyesi == 1.618f ? sonBar - 3 : sonBar;

                    DrawFiboLine(
                        g,
                        rect,
                        minPrice,
                        maxPrice,
                        baslangicBar,
                        sonBar + 5,
                        fiyat,
                        bozuldu ? Color.IndianRed : Color.DarkSeaGreen,
                        inputseviyesi);
                }

                return;
            }

            if (bias == "AYI" && _formasyon.TepeBarlar.Count >= 2 && _formasyon.DipBarlar.Count >= 1)
            {
                float tepeOnceFiyat = _formasyon.TepeDegerler[_formasyon.TepeDegerler.Count - 2];
                float dipFiyat = _formasyon.DipDegerler[_formasyon.DipDegerler.Count - 1];
                int tepeBar = _formasyon.TepeBarlar[_formasyon.TepeBarlar.Count - 1];
                float tepeFiyat = _formasyon.TepeDegerler[_formasyon.TepeBarlar.Count - 1];

                // Mirrors the bullish test: H at tepeBar + nbar - 1 must exist, and a last close
                // above it counts as broken.
                if (tepeBar + nbar - 1 >= _grafik.H.Count)
                {
                    return;
                }

                float seriHigh = _grafik.H[tepeBar + nbar - 1];
                bool bozuldu = close > seriHigh;
                float dalgaDown = tepeOnceFiyat - dipFiyat;

                // After a break, the levels rise from the lowest Low at or after tepeBar + 1,
                // taking the earliest bar on ties.
                int direncEksenBar = Math.Min(Math.Max(tepeBar + 1, 0), _grafik.L.Count - 1);
                float direncEksenFiyat = _grafik.L[direncEksenBar];
                for (int i = direncEksenBar; i < _grafik.L.Count; i++)
                {
                    if (_grafik.L[i] < direncEksenFiyat)
                    {
                        direncEksenFiyat = _grafik.L[i];
                        direncEksenBar = i;
                    }
                }

                foreach (float inputseviyesi in seviyeler)
                {
                    // Unbroken, levels fall from the latest top by the span from the previous top
                    // to the latest bottom, drawn red. Broken, levels rise from the lowest low by
                    // the latest top-to-bottom span, drawn green.
                    float fiyat = bozuldu
                        ? direncEksenFiyat + ((tepeFiyat - dipFiyat) * inputseviyesi)
                        : tepeFiyat - (dalgaDown * inputseviyesi);

                    int baslangicBar = bozuldu
                        ? inputseviyesi == 0f ? direncEksenBar : inputseviyesi == 1f || inputseviyesi == 1.618f ? sonBar - 3 : sonBar
                        : inputseviyesi == 0f ? tepeBar : inputseviyesi == 1f || inputseviyesi == 1.618f ? sonBar - 3 : sonBar;

                    DrawFiboLine(
                        g,
                        rect,
                        minPrice,
                        maxPrice,
                        baslangicBar,
                        sonBar + 5,
                        fiyat,
                        bozuldu ? Color.DarkSeaGreen : Color.IndianRed,
                        inputseviyesi);
                }
            }
        }

        /// <summary>
        /// Draws up to two percentage targets from the latest pivot, toggled by hedef1 and hedef2.
        /// The percents are the last values of HareketlilikOrtalamasi and HareketlilikOrtalamasi2.
        /// Normally the target is projected from the pivot itself. In the stop or broken trend
        /// state it is measured back from the extreme reached after the pivot instead.
        /// </summary>
        private void DrawFormasyonTargets(Graphics g, Rectangle rect, float minPrice, float maxPrice, int visibleEnd, int nbar, bool hedef1, bool hedef2)
        {
            if (_formasyon == null || _grafik == null || (_formasyon.DipBarlar.Count == 0 && _formasyon.TepeBarlar.Count == 0))
            {
                return;
            }

            // Each series gives its last entry, or an empty string or 0 when it is null or empty.
            // A 0 percent is later skipped by the 0.001 threshold.
            string sonTrend = _formasyon.FormasyonTrendi != null && _formasyon.FormasyonTrendi.Count > 0 ? _formasyon.FormasyonTrendi[_formasyon.FormasyonTrendi.Count - 1] : string.Empty;
            float onayUzaklik = _formasyon.FormasyonOnayaUzaklik != null && _formasyon.FormasyonOnayaUzaklik.Count > 0 ? _formasyon.FormasyonOnayaUzaklik[_formasyon.FormasyonOnayaUzaklik.Count - 1] : 0f;
            float hedefYuzde1 = _formasyon.HareketlilikOrtalamasi != null && _formasyon.HareketlilikOrtalamasi.Count > 0 ? _formasyon.HareketlilikOrtalamasi[_formasyon.HareketlilikOrtalamasi.Count - 1] : 0f;
            float hedefYuzde2 = _formasyon.HareketlilikOrtalamasi2 != null && _formasyon.HareketlilikOrtalamasi2.Count > 0 ? _formasyon.HareketlilikOrtalamasi2[_formasyon.HareketlilikOrtalamasi2.Count - 1] : 0f;
            float range = maxPrice - minPrice;
            int lastBar = _grafik.BarSayisi - 1;

            // Draws a diagonal from the start pivot to the target price at hedefBar, then a
            // horizontal line to the right edge of the visible window, and writes the price to the
            // right of it.
            void DrawTargetLine(int hedefBar, int startBar, float startFiyat, float targetPrice, Pen pen, Font font, Brush brush, int decimals)
            {
                if (!IsFinitePositive(targetPrice))
                {
                    return;
                }

                // Clamping hedefBar between _visibleStart and lastBar keeps the corner on the
                // chart even when pivot bar + nbar - 1 runs past the last bar.
                int bitisBar = Math.Max(_visibleStart, Math.Min(hedefBar, lastBar));
                int sagBar = Math.Min(lastBar, _visibleStart + _visibleCount - 1);
                float y = MapPriceToY(targetPrice, rect, minPrice, range);
                g.DrawLine(pen, GetXForBar(rect, Math.Max(_visibleStart, startBar)), MapPriceToY(startFiyat, rect, minPrice, range), GetXForBar(rect, bitisBar), y);
                g.DrawLine(pen, GetXForBar(rect, bitisBar), y, GetXForBar(rect, sagBar), y);
                g.DrawString(FormatAdaptivePrice(targetPrice, decimals), font, brush, GetXForBar(rect, sagBar) + 4f, y - 8f);
            }

            // Draws three segments: the pivot to the reference extreme, a one-bar step from the
            // extreme down or up to the target, and the horizontal target line to the visible
            // right edge. It then writes the price label.
            void DrawBrokenTargetLine(int startBar, float startPrice, int refBar, float refPrice, float targetPrice, Pen pen, Font font, Brush brush, int decimals)
            {
                if (!IsFinitePositive(targetPrice))
                {
                    return;
                }

                int safeRefBar = Math.Max(_visibleStart, Math.Min(refBar, lastBar));
                int sagBar = Math.Min(lastBar, _visibleStart + _visibleCount - 1);
                // Gives up when the visible window is empty, or when the clamped reference bar
                // lies right of the window's last drawable bar.
                if (sagBar < _visibleStart || safeRefBar > sagBar)
                {
                    return;
                }

                float refY = MapPriceToY(refPrice, rect, minPrice, range);
                float targetY = MapPriceToY(targetPrice, rect, minPrice, range);

                g.DrawLine(
                    pen,
                    GetXForBar(rect, Math.Max(_visibleStart, startBar)),
                    MapPriceToY(startPrice, rect, minPrice, range),
                    GetXForBar(rect, Math.Max(_visibleStart, refBar)),
                    refY);

                g.DrawLine(
                    pen,
                    GetXForBar(rect, Math.Max(_visibleStart, refBar)),
                    refY,
                    GetXForBar(rect, Math.Min(refBar + 1, sagBar)),
                    targetY);

                g.DrawLine(
                    pen,
                    GetXForBar(rect, Math.Min(refBar + 1, sagBar)),
                    targetY,
                    GetXForBar(rect, sagBar),
                    targetY);

                g.DrawString(FormatAdaptivePrice(targetPrice, decimals), font, brush, GetXForBar(rect, sagBar) + 4f, targetY - 8f);
            }

            // One decimal count, from the price range and last bar, is used for both target
            // labels, so they format alike.
            int decimals = ResolveAdaptivePriceDecimals(minPrice, maxPrice, lastBar);
            using (Pen color1 = new Pen(Color.DodgerBlue, 1f))
            using (Pen color2 = new Pen(Color.DodgerBlue, 1f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
            using (Font font = new Font("Segoe UI", 8f, FontStyle.Bold))
            using (SolidBrush targetBrush = new SolidBrush(Color.DodgerBlue))
            {
                // The bullish side runs only when the bias is "BOĞA" and a bottom exists. It
                // returns afterwards, so the "AYI" block is never reached in the same call.
                if (GetPivotBias() == "BOĞA" && _formasyon.DipBarlar.Count > 0)
                {
                    int dipBar = _formasyon.DipBarlar[_formasyon.DipBarlar.Count - 1];
                    float dipFiyat = _formasyon.DipDegerler[_formasyon.DipDegerler.Count - 1];
                    int sagBar = dipBar + nbar - 1;

                    // In the stop or broken state, the target sits below the highest high after
                    // the latest bottom: a reference of 130 at 8 percent gives 130 * 0.92 = 119.6.
                    // If TryFindHighestAfter fails, nothing is drawn.
                    if (IsBoğaStopVeyaBozulmuş(sonTrend, onayUzaklik))
                    {
                        int referansBar;
                        float referansFiyat;
                        if (TryFindHighestAfter(dipBar, out referansBar, out referansFiyat))
                        {
                            if (hedef1 && Math.Abs(hedefYuzde1) > 0.001f)
                            {
                                float hedefFiyat = referansFiyat * (1f - (hedefYuzde1 / 100f));
                                DrawBrokenTargetLine(dipBar, dipFiyat, referansBar, referansFiyat, hedefFiyat, color1, font, targetBrush, decimals);
                            }

                            if (hedef2 && Math.Abs(hedefYuzde2) > 0.001f)
                            {
                                float hedefFiyat = referansFiyat * (1f - (hedefYuzde2 / 100f));
                                DrawBrokenTargetLine(dipBar, dipFiyat, referansBar, referansFiyat, hedefFiyat, color2, font, targetBrush, decimals);
                            }
                        }
                    }
                    else
                    {
                        if (hedef1 && Math.Abs(hedefYuzde1) > 0.001f)
                        {
                            // In the normal case, the target sits above the bottom by the percent:
                            // a bottom of 100 at 8 percent gives 108, with the corner at dipBar +
                            // nbar - 1.
                            float fiyat = dipFiyat * (1f + (hedefYuzde1 / 100f));
                            DrawTargetLine(sagBar, dipBar, dipFiyat, fiyat, color1, font, targetBrush, decimals);
                        }

                        if (hedef2 && Math.Abs(hedefYuzde2) > 0.001f)
                        {
                            float fiyat = dipFiyat * (1f + (hedefYuzde2 / 100f));
                            DrawTargetLine(sagBar, dipBar, dipFiyat, fiyat, color2, font, targetBrush, decimals);
                        }
                    }

                    return;
                }

                if (GetPivotBias() == "AYI" && _formasyon.TepeBarlar.Count > 0)
                {
                    int tepeBar = _formasyon.TepeBarlar[_formasyon.TepeBarlar.Count - 1];
                    float tepeFiyat = _formasyon.TepeDegerler[_formasyon.TepeBarlar.Count - 1];
                    int sagBar = tepeBar + nbar - 1;

                    if (IsAyiStopVeyaBozulmuş(sonTrend, onayUzaklik))
                    {
                        int referansBar;
                        float referansFiyat;
                        // Mirrors the bullish logic. In the stop or broken state, the target sits
                        // above the lowest low after the latest top: 80 at 5 percent gives 84.
                        // Otherwise it sits below the top: 120 at 5 percent gives 114.
                        if (TryFindLowestAfter(tepeBar, out referansBar, out referansFiyat))
                        {
                            if (hedef1 && Math.Abs(hedefYuzde1) > 0.001f)
                            {
                                float hedefFiyat = referansFiyat * (1f + (hedefYuzde1 / 100f));
                                DrawBrokenTargetLine(tepeBar, tepeFiyat, referansBar, referansFiyat, hedefFiyat, color1, font, targetBrush, decimals);
                            }

                            if (hedef2 && Math.Abs(hedefYuzde2) > 0.001f)
                            {
                                float hedefFiyat = referansFiyat * (1f + (hedefYuzde2 / 100f));
                                DrawBrokenTargetLine(tepeBar, tepeFiyat, referansBar, referansFiyat, hedefFiyat, color2, font, targetBrush, decimals);
                            }
                        }
                    }
                    else
                    {
                        if (hedef1 && Math.Abs(hedefYuzde1) > 0.001f)
                        {
                            float fiyat = tepeFiyat * (1f - (hedefYuzde1 / 100f));
                            DrawTargetLine(sagBar, tepeBar, tepeFiyat, fiyat, color1, font, targetBrush, decimals);
                        }

                        if (hedef2 && Math.Abs(hedefYuzde2) > 0.001f)
                        {
                            float fiyat = tepeFiyat * (1f - (hedefYuzde2 / 100f));
                            DrawTargetLine(sagBar, tepeBar, tepeFiyat, fiyat, color2, font, targetBrush, decimals);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True for exactly "BOĞA(stop)", or for "BOĞA(BozulmuşFormasyon)" when onayUzaklik is
        /// positive. Any other text, plain "BOĞA" included, gives false.
        /// </summary>
        private bool IsBoğaStopVeyaBozulmuş(string trend, float onayUzaklik)
        {
            return trend == "BOĞA(stop)" || (onayUzaklik > 0f && trend == "BOĞA(BozulmuşFormasyon)" && trend != "BOĞA");
        }

        /// <summary>
        /// Mirrors the bullish check: "AYI(stop)" is always true, and "AYI(BozulmuşFormasyon)" is
        /// true only with a negative onayUzaklik.
        /// </summary>
        private bool IsAyiStopVeyaBozulmuş(string trend, float onayUzaklik)
        {
            return trend == "AYI(stop)" || (onayUzaklik < 0f && trend == "AYI(BozulmuşFormasyon)" && trend != "AYI");
        }

        /// <summary>
        /// Finds the highest High strictly after startBar, up to the end of the series, keeping the
        /// earliest bar on ties. It returns false with refBar -1 when no bar follows startBar, or
        /// when the maximum fails IsFinitePositive.
        /// </summary>
        private bool TryFindHighestAfter(int startBar, out int refBar, out float refFiyat)
        {
            refBar = -1;
            refFiyat = float.MinValue;
            if (_grafik == null || startBar + 1 >= _grafik.H.Count)
            {
                return false;
            }

            for (int i = startBar + 1; i < _grafik.H.Count; i++)
            {
                float value = _grafik.H[i];
                if (value > refFiyat)
                {
                    refFiyat = value;
                    refBar = i;
                }
            }

            return refBar >= 0 && IsFinitePositive(refFiyat);
        }

        /// <summary>
        /// Lowest-Low counterpart of TryFindHighestAfter, with the same tie and failure rules.
        /// refFiyat starts at float.MaxValue so that any finite low replaces it.
        /// </summary>
        private bool TryFindLowestAfter(int startBar, out int refBar, out float refFiyat)
        {
            refBar = -1;
            refFiyat = float.MaxValue;
            if (_grafik == null || startBar + 1 >= _grafik.L.Count)
            {
                return false;
            }

            for (int i = startBar + 1; i < _grafik.L.Count; i++)
            {
                float value = _grafik.L[i];
                if (value < refFiyat)
                {
                    refFiyat = value;
                    refBar = i;
                }
            }

            return refBar >= 0 && IsFinitePositive(refFiyat);
        }

        /// <summary>
        /// Draws the last five alternating pivots as a solid path, a dashed guide to the extreme
        /// after the last pivot, and up to six labelled ratio segments. Each segment has its own
        /// flag in the current formation settings. The HarmonicFiboAcik flag and a "BOĞA" or "AYI"
        /// bias are both required.
        /// </summary>
        private void DrawFormasyonHarmonicFibos(Graphics g, Rectangle rect, float minPrice, float maxPrice, int visibleEnd)
        {
            // Settings are read once, so every flag in one paint comes from the same object.
            TradeWorkspaceFormasyonSettings settings = TradeWorkspaceFormasyonSettingsStore.Current;
            if (_formasyon == null || _grafik == null || !settings.HarmonicFiboAcik)
            {
                return;
            }

            string bias = GetPivotBias();
            if (bias != "BOĞA" && bias != "AYI")
            {
                return;
            }

            float range = maxPrice - minPrice;
            using (Font harmonicFont = new Font("Segoe UI", 7.5f, FontStyle.Bold))
            {
                if (bias == "BOĞA")
                {
                    // The bullish pattern needs three bottoms and two tops. p0, p1 and p2 are the
                    // last three bottoms, px0 and p3 the last two tops, and bex and bex2 the
                    // highest high after p2.
                    if (_formasyon.DipBarlar.Count < 3 || _formasyon.TepeBarlar.Count < 2)
                    {
                        return;
                    }

                    int p0 = _formasyon.DipBarlar[_formasyon.DipBarlar.Count - 3];
                    float p0f = _formasyon.DipDegerler[_formasyon.DipDegerler.Count - 3];
                    int p1 = _formasyon.DipBarlar[_formasyon.DipBarlar.Count - 2];
                    float p1f = _formasyon.DipDegerler[_formasyon.DipDegerler.Count - 2];
                    int p2 = _formasyon.DipBarlar[_formasyon.DipBarlar.Count - 1];
                    float p2f = _formasyon.DipDegerler[_formasyon.DipDegerler.Count - 1];
                    int px0 = _formasyon.TepeBarlar[_formasyon.TepeBarlar.Count - 2];
                    float px0f = _formasyon.TepeDegerler[_formasyon.TepeBarlar.Count - 2];
                    int p3 = _formasyon.TepeBarlar[_formasyon.TepeBarlar.Count - 1];
                    float p3f = _formasyon.TepeDegerler[_formasyon.TepeBarlar.Count - 1];
                    int bex;
                    float bex2;
                    if (!TryFindHighestAfter(p2, out bex, out bex2))
                    {
                        return;
                    }

                    // The path runs bottom, top, bottom, top, bottom in time order: p0, px0, p1,
                    // p3, p2.
                    DrawPivotPath(
                        g,
                        rect,
                        minPrice,
                        range,
                        Color.DodgerBlue,
                        (p0, p0f), (px0, px0f), (p1, p1f), (p3, p3f), (p2, p2f));

                    DrawDashedPivotGuide(g, rect, minPrice, range, p2, p2f, bex, bex2, Color.DodgerBlue);

                    Color bogaHarmonicColor = Color.LimeGreen;
                    if (settings.HarmonicFibo0XC0BCAcik)
                    {
                        // Uses the higher of the two tops as the base. With px0f 120, p3f 115, p0f
                        // 100 and p2f 105, it gives (120 - 105) / (120 - 100) = 75% labelled
                        // "0XC"; a higher p3f switches the label to "0BC".
                        float percentage = px0f >= p3f
                            ? ((px0f - p2f) / (px0f - p0f)) * 100f
                            : ((p3f - p2f) / (p3f - p0f)) * 100f;
                        DrawHarmonicSegment(g, rect, minPrice, range, p0, p0f, p2, p2f, $"{percentage:0.#}% ({(px0f >= p3f ? "0XC" : "0BC")})", bogaHarmonicColor, harmonicFont);
                    }

                    if (settings.HarmonicFiboAAcik)
                    {
                        // Each percent is a ratio of price moves times 100, shown with at most one
                        // decimal. For A, px0f 120, p0f 100 and p1f 110 give (120 - 110) / 20 =
                        // 50%.
                        float percentage = ((px0f - p1f) / (px0f - p0f)) * 100f;
                        DrawHarmonicSegment(g, rect, minPrice, range, p0, p0f, p1, p1f, $"{percentage:0.#}% (A)", bogaHarmonicColor, harmonicFont);
                    }

                    if (settings.HarmonicFiboBAcik)
                    {
                        float percentage = ((p3f - p1f) / (px0f - p1f)) * 100f;
                        DrawHarmonicSegment(g, rect, minPrice, range, px0, px0f, p3, p3f, $"{percentage:0.#}% (B)", bogaHarmonicColor, harmonicFont);
                    }

                    if (settings.HarmonicFiboCAcik)
                    {
                        float percentage = ((p3f - p2f) / (p3f - p1f)) * 100f;
                        DrawHarmonicSegment(g, rect, minPrice, range, p1, p1f, p2, p2f, $"{percentage:0.#}% (C)", bogaHarmonicColor, harmonicFont);
                    }

                    if (settings.HarmonicFiboDAcik)
                    {
                        // D compares the rise from p2 to the later high with the p3-to-p2 leg:
                        // bex2 112, p2f 105 and p3f 115 give 7 / 10 = 70%.
                        float percentage = ((bex2 - p2f) / (p3f - p2f)) * 100f;
                        DrawHarmonicSegment(g, rect, minPrice, range, p3, p3f, bex, bex2, $"{percentage:0.#}% (D)", bogaHarmonicColor, harmonicFont);
                    }

                    if (settings.HarmonicFiboXDAcik)
                    {
                        float percentage = ((bex2 - p1f) / (px0f - p1f)) * 100f;
                        DrawHarmonicSegment(g, rect, minPrice, range, px0, px0f, bex, bex2, $"{percentage:0.#}% (XD)", bogaHarmonicColor, harmonicFont);
                    }

                    return;
                }

                // The bearish pattern mirrors the bullish one: s0, s1 and s2 are the last three
                // tops, s01 and s11 the last two bottoms, and ex and ex2 the lowest low after s2.
                // Its path runs s0, s01, s1, s11, s2.
                if (_formasyon.TepeBarlar.Count < 3 || _formasyon.DipBarlar.Count < 2)
                {
                    return;
                }

                int s0 = _formasyon.TepeBarlar[_formasyon.TepeBarlar.Count - 3];
                float s0f = _formasyon.TepeDegerler[_formasyon.TepeBarlar.Count - 3];
                int s1 = _formasyon.TepeBarlar[_formasyon.TepeBarlar.Count - 2];
                float s1f = _formasyon.TepeDegerler[_formasyon.TepeBarlar.Count - 2];
                int s2 = _formasyon.TepeBarlar[_formasyon.TepeBarlar.Count - 1];
                float s2f = _formasyon.TepeDegerler[_formasyon.TepeBarlar.Count - 1];
                int s01 = _formasyon.DipBarlar[_formasyon.DipBarlar.Count - 2];
                float s01f = _formasyon.DipDegerler[_formasyon.DipBarlar.Count - 2];
                int s11 = _formasyon.DipBarlar[_formasyon.DipBarlar.Count - 1];
                float s11f = _formasyon.DipDegerler[_formasyon.DipBarlar.Count - 1];
                int ex;
                float ex2;
                if (!TryFindLowestAfter(s2, out ex, out ex2))
                {
                    return;
                }

                DrawPivotPath(
                    g,
                    rect,
                    minPrice,
                    range,
                    Color.DodgerBlue,
                    (s0, s0f), (s01, s01f), (s1, s1f), (s11, s11f), (s2, s2f));

                DrawDashedPivotGuide(g, rect, minPrice, range, s2, s2f, ex, ex2, Color.DodgerBlue);

                Color harmonicColor = Color.Red;
                if (settings.HarmonicFibo0XC0BCAcik)
                {
                    // Here the lower of the two bottoms is the base; s01f at or below s11f gives
                    // the "0XC" label.
                    float percentage = s01f <= s11f
                        ? ((s2f - s01f) / (s0f - s01f)) * 100f
                        : ((s2f - s11f) / (s0f - s11f)) * 100f;
                    DrawHarmonicSegment(g, rect, minPrice, range, s0, s0f, s2, s2f, $"{percentage:0.#}% ({(s01f <= s11f ? "0XC" : "0BC")})", harmonicColor, harmonicFont);
                }

                if (settings.HarmonicFiboAAcik)
                {
                    float percentage = ((s1f - s01f) / (s0f - s01f)) * 100f;
                    DrawHarmonicSegment(g, rect, minPrice, range, s0, s0f, s1, s1f, $"{percentage:0.#}% (A)", harmonicColor, harmonicFont);
                }

                if (settings.HarmonicFiboBAcik)
                {
                    float percentage = ((s1f - s11f) / (s1f - s01f)) * 100f;
                    DrawHarmonicSegment(g, rect, minPrice, range, s11, s11f, s01, s01f, $"{percentage:0.#}% (B)", harmonicColor, harmonicFont);
                }

                if (settings.HarmonicFiboCAcik)
                {
                    float percentage = ((s2f - s11f) / (s1f - s11f)) * 100f;
                    DrawHarmonicSegment(g, rect, minPrice, range, s1, s1f, s2, s2f, $"{percentage:0.#}% (C)", harmonicColor, harmonicFont);
                }

                if (settings.HarmonicFiboDAcik)
                {
                    float percentage = ((s2f - ex2) / (s2f - s11f)) * 100f;
                    DrawHarmonicSegment(g, rect, minPrice, range, s11, s11f, ex, ex2, $"{percentage:0.#}% (D)", harmonicColor, harmonicFont);
                }

                if (settings.HarmonicFiboXDAcik)
                {
                    // XD takes the higher of s1f and s2f as its top. With s1f 130, s2f 125, s01f
                    // 100 and ex2 110, it gives (130 - 110) / 30 = 66.7%.
                    float percentage = s1f >= s2f
                        ? ((s1f - ex2) / (s1f - s01f)) * 100f
                        : ((s2f - ex2) / (s2f - s01f)) * 100f;
                    DrawHarmonicSegment(g, rect, minPrice, range, s01, s01f, ex, ex2, $"{percentage:0.#}% (XD)", harmonicColor, harmonicFont);
                }
            }
        }

        /// <summary>
        /// Joins consecutive pivots with round-capped 2 px lines. A segment is skipped when either
        /// end's price fails IsFinitePositive, so one bad pivot drops only its two adjacent
        /// segments.
        /// </summary>
        private void DrawPivotPath(Graphics g, Rectangle rect, float minPrice, float range, Color color, params (int bar, float price)[] pivots)
        {
            if (pivots == null || pivots.Length < 2)
            {
                return;
            }

            using (Pen trendPen = new Pen(color, 2f)
            {
                LineJoin = System.Drawing.Drawing2D.LineJoin.Round,
                StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round
            })
            for (int i = 1; i < pivots.Length; i++)
            {
                if (!IsFinitePositive(pivots[i - 1].price) || !IsFinitePositive(pivots[i].price))
                {
                    continue;
                }

                g.DrawLine(
                    trendPen,
                    GetXForBar(rect, pivots[i - 1].bar),
                    MapPriceToY(pivots[i - 1].price, rect, minPrice, range),
                    GetXForBar(rect, pivots[i].bar),
                    MapPriceToY(pivots[i].price, rect, minPrice, range));
            }
        }

        /// <summary>
        /// Draws one semi-transparent (alpha 150) dashed line between two points. It is skipped for
        /// negative bars or for prices that fail IsFinitePositive.
        /// </summary>
        private void DrawDashedPivotGuide(Graphics g, Rectangle rect, float minPrice, float range, int startBar, float startPrice, int endBar, float endPrice, Color color)
        {
            if (!IsFinitePositive(startPrice) || !IsFinitePositive(endPrice) || startBar < 0 || endBar < 0)
            {
                return;
            }

            using (Pen guidePen = new Pen(Color.FromArgb(150, color), 1.2f)
            {
                DashStyle = System.Drawing.Drawing2D.DashStyle.Dash,
                StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round,
                LineJoin = System.Drawing.Drawing2D.LineJoin.Round
            })
            {
                g.DrawLine(
                    guidePen,
                    GetXForBar(rect, startBar),
                    MapPriceToY(startPrice, rect, minPrice, range),
                    GetXForBar(rect, endBar),
                    MapPriceToY(endPrice, rect, minPrice, range));
            }
        }

        /// <summary>
        /// Builds a dotted line by hand from 2.2 px dashes with 4.5 px gaps: from 0 to 10 it draws
        /// 0–2.2 and 6.7–8.9. Nothing is drawn for non-finite input or when x2 is not right of x1.
        /// </summary>
        private void DrawDottedHorizontalLine(Graphics g, float x1, float x2, float y, Color color)
        {
            if (!IsFinite(x1) || !IsFinite(x2) || !IsFinite(y) || x2 <= x1)
            {
                return;
            }

            using (Pen dotPen = new Pen(Color.FromArgb(200, color), 1f)
            {
                StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round,
                LineJoin = System.Drawing.Drawing2D.LineJoin.Round
            })
            {
                float x = x1;
                while (x < x2)
                {
                    float segmentEnd = Math.Min(x + 2.2f, x2);
                    g.DrawLine(dotPen, x, y, segmentEnd, y);
                    x = segmentEnd + 4.5f;
                }
            }
        }

        /// <summary>
        /// Draws a faint (alpha 140) line between two pivots and writes its label in full colour,
        /// centred on the segment's midpoint and 14 px above it.
        /// </summary>
        private void DrawHarmonicSegment(Graphics g, Rectangle rect, float minPrice, float range, int startBar, float startPrice, int endBar, float endPrice, string label, Color color, Font font)
        {
            if (!IsFinitePositive(startPrice) || !IsFinitePositive(endPrice) || startBar < 0 || endBar < 0)
            {
                return;
            }

            float x1 = GetXForBar(rect, startBar);
            float y1 = MapPriceToY(startPrice, rect, minPrice, range);
            float x2 = GetXForBar(rect, endBar);
            float y2 = MapPriceToY(endPrice, rect, minPrice, range);
            using (Pen pen = new Pen(Color.FromArgb(140, color), 1.2f)
            {
                LineJoin = System.Drawing.Drawing2D.LineJoin.Round,
                StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round
            })
            using (SolidBrush brush = new SolidBrush(color))
            {
                g.DrawLine(pen, x1, y1, x2, y2);
                float labelX = (x1 + x2) * 0.5f;
                float labelY = (y1 + y2) * 0.5f;
                SizeF size = g.MeasureString(label, font);
                float drawX = labelX - (size.Width * 0.5f);
                float drawY = labelY - 14f;
                // The label is clamped 2 px inside rect on every side, so labels for segments near
                // the chart edges stay fully visible.
                drawX = Math.Max(rect.Left + 2f, Math.Min(drawX, rect.Right - size.Width - 2f));
                drawY = Math.Max(rect.Top + 2f, Math.Min(drawY, rect.Bottom - size.Height - 2f));
                g.DrawString(label, font, brush, drawX, drawY);
            }
        }
    }
}
