/*
 * Draws the pattern overlay onto the price pane: peak and trough bands and lines, a zigzag, pivot
 * labels, confirmation markers, level lines and cross signals. DrawFormasyon checks the layer
 * flag, reads the settings store once, then calls each enabled drawer in a fixed order, so later
 * items paint over earlier ones. Every helper shares the view window (_visibleStart,
 * _visibleCount, visibleEnd) and maps prices to pixels through minPrice and maxPrice. Pivots come
 * as bar lists (TepeBarlar, DipBarlar) with matching value lists (TepeDegerler, DipDegerler), and
 * the code treats the last entry as the newest pivot. Level lines and signals take their price
 * from the bar just before pivot + nbar, where nbar is passed as 6.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ideal.Indikatorler;

namespace ideal.TradeWorkspace
{
    public sealed partial class AdvancedChartControl : Control
    {
        /// <summary>
        /// Entry point for the overlay; the order of the blocks below is the paint order, so the
        /// filled bands go first and lie under every line, label and marker.
        /// </summary>
        private void DrawFormasyon(Graphics g, Rectangle rect, float minPrice, float maxPrice, int visibleEnd)
        {
            // Both the layer bit and computed pattern data are required; without either nothing is
            // drawn and no sub-drawer is reached, so those drawers can read _formasyon without
            // their own null check.
            if ((_layers & WorkspaceIndicatorLayer.Formasyon) != WorkspaceIndicatorLayer.Formasyon || _formasyon == null)
            {
                return;
            }

            // The settings are read once here and the same snapshot is used for every flag in this
            // paint.
            var formasyonSettings = TradeWorkspaceFormasyonSettingsStore.Current;
            // The trend text decides colours here and is also passed down to pick label names; any
            // value other than "AYI", including an empty string, gets the bullish green.
            string trend = GetFormasyonTrendText();
            Color trendColor = trend == "AYI" ? Color.Red : Color.LimeGreen;
            Color trendStrongColor = trend == "AYI" ? Color.Red : Color.LimeGreen;

            // Each band is drawn only when its flag is on. The alpha depends on the theme: 14 on
            // dark and 30 on light for this band, so the tint stays faint on a dark background.
            if (formasyonSettings.DolguD31T31Acik)
            {
                Color fill31 = _theme == WorkspaceTheme.Dark ? Color.FromArgb(14, Color.Silver) : Color.FromArgb(30, Color.Silver);
                DrawFilledBandBetweenSeries(g, rect, _formasyon.Dip31, _formasyon.Tepe31, fill31, minPrice, maxPrice, visibleEnd);
            }

            if (formasyonSettings.DolguD21T21Acik)
            {
                Color fill21 = _theme == WorkspaceTheme.Dark ? Color.FromArgb(18, Color.Yellow) : Color.FromArgb(50, Color.Yellow);
                DrawFilledBandBetweenSeries(g, rect, _formasyon.Dip21, _formasyon.Tepe21, fill21, minPrice, maxPrice, visibleEnd);
            }

            // The 3-1 boundary lines are always gray at width 1. The 2-1 lines below are drawn
            // thicker (1.2) in the trend colour.
            if (formasyonSettings.TrendD3D1Acik)
            {
                DrawSeriesSkipInvalid(g, rect, _formasyon.Dip31, Color.Gray, minPrice, maxPrice, visibleEnd, 1.0f);
            }

            if (formasyonSettings.TrendT3T1Acik)
            {
                DrawSeriesSkipInvalid(g, rect, _formasyon.Tepe31, Color.Gray, minPrice, maxPrice, visibleEnd, 1.0f);
            }

            if (formasyonSettings.TrendD2D1Acik)
            {
                DrawSeriesSkipInvalid(g, rect, _formasyon.Dip21, trendColor, minPrice, maxPrice, visibleEnd, 1.2f);
            }

            if (formasyonSettings.TrendT2T1Acik)
            {
                DrawSeriesSkipInvalid(g, rect, _formasyon.Tepe21, trendStrongColor, minPrice, maxPrice, visibleEnd, 1.2f);
            }

            if (formasyonSettings.ZigZagAcik)
            {
                DrawFormasyonZigZag(g, rect, minPrice, maxPrice, visibleEnd);
            }

            if (formasyonSettings.TepeDipEtiketAcik)
            {
                DrawFormasyonPivotLabels(g, rect, minPrice, maxPrice, visibleEnd, trend);
            }

            if (formasyonSettings.TrendTDEtiketAcik)
            {
                DrawFormasyonTrendTdLabels(g, rect, minPrice, maxPrice, visibleEnd, trend);
            }

            if (formasyonSettings.OnayEtiketiAcik)
            {
                // The 6 passed here and to the calls below is nbar, the number of bars after a
                // pivot at which confirmation and level prices are taken.
                DrawFormasyonOnayLabels(g, rect, minPrice, maxPrice, visibleEnd, 6);
            }

            if (formasyonSettings.DestekDirencAcik)
            {
                // The same method serves both modes: false draws only the newest pair of levels,
                // true draws one level per pivot in history.
                DrawFormasyonSupportResistance(g, rect, minPrice, maxPrice, visibleEnd, 6, trend, false);
            }

            if (formasyonSettings.GecmisDestekDirencAcik)
            {
                DrawFormasyonSupportResistance(g, rect, minPrice, maxPrice, visibleEnd, 6, trend, true);
            }

            if (formasyonSettings.SinyalAcik)
            {
                // As with the levels, false scans only the newest pivots and true scans every
                // pivot with a bounded range.
                DrawFormasyonSignals(g, rect, minPrice, maxPrice, visibleEnd, 6, false);
            }

            if (formasyonSettings.GecmisSinyalAcik)
            {
                DrawFormasyonSignals(g, rect, minPrice, maxPrice, visibleEnd, 6, true);
            }

            if (formasyonSettings.RsiAcik)
            {
                DrawFormasyonRsiLabels(g, rect, minPrice, maxPrice, visibleEnd);
            }

            if (formasyonSettings.GecmisAyniFormasyonAcik)
            {
                DrawFormasyonHistoricalPatterns(g, rect, minPrice, maxPrice, visibleEnd, formasyonSettings.GecmisAyniZigzagSecimi);
            }

            if (formasyonSettings.KlasikFiboAcik)
            {
                DrawFormasyonClassicFibo(g, rect, minPrice, maxPrice, visibleEnd, formasyonSettings.KlasikFiboSecimi, 6);
            }

            if (formasyonSettings.ImpulseAcik)
            {
                DrawFormasyonImpulseFibo(g, rect, minPrice, maxPrice, visibleEnd, 6);
            }

            // One call covers both targets; the two flags are passed on so the callee can draw
            // either one alone.
            if (formasyonSettings.Hedef1Acik || formasyonSettings.Hedef2Acik)
            {
                DrawFormasyonTargets(g, rect, minPrice, maxPrice, visibleEnd, 6, formasyonSettings.Hedef1Acik, formasyonSettings.Hedef2Acik);
            }

            if (formasyonSettings.HarmonicFiboAcik)
            {
                DrawFormasyonHarmonicFibos(g, rect, minPrice, maxPrice, visibleEnd);
            }
        }

        /// <summary>
        /// Reduces the newest entry of FormasyonTrendi to the two labels the drawers compare
        /// against, "BOĞA" or "AYI", using a case-insensitive prefix match.
        /// </summary>
        private string GetFormasyonTrendText()
        {
            // With no data an empty string is returned, and every trend-specific branch in this
            // file then falls to its default.
            if (_formasyon == null || _formasyon.FormasyonTrendi == null || _formasyon.FormasyonTrendi.Count == 0)
                return string.Empty;

            // A null last entry is treated as empty text, so the StartsWith calls cannot throw.
            string raw = _formasyon.FormasyonTrendi[_formasyon.FormasyonTrendi.Count - 1] ?? string.Empty;
            if (raw.StartsWith("BO", StringComparison.OrdinalIgnoreCase))
                return "BOĞA";
            if (raw.StartsWith("AYI", StringComparison.OrdinalIgnoreCase))
                return "AYI";
            // Text matching neither prefix is returned unchanged and therefore matches neither of
            // the label branches.
            return raw;
        }

        /// <summary>
        /// Draws a series as a polyline over the visible bars, breaking the line wherever a value
        /// is not finite and positive so that gaps in the series are never bridged.
        /// </summary>
        private void DrawSeriesSkipInvalid(Graphics g, Rectangle rect, List<float> series, Color color, float minPrice, float maxPrice, int visibleEnd, float width, bool dashed = false)
        {
            if (series == null || series.Count == 0)
                return;

            // Each visible bar gets an equal horizontal slot. For example, with rect width 800 and
            // _visibleCount 100, stepX is 8, and bar _visibleStart + 3 sits at rect.Left + 3.5 * 8
            // = rect.Left + 28, the centre of its slot.
            float stepX = rect.Width / (float)_visibleCount;
            float rangePrice = maxPrice - minPrice;
            using (Pen pen = new Pen(color, width))
            {
                PointF? previousPoint = null;
                // The loop stops at whichever comes first, the end of the view or the end of the
                // series, so a shorter series is not read past its end.
                for (int i = _visibleStart; i <= visibleEnd && i < series.Count; i++)
                {
                    float value = series[i];
                    if (!IsFinitePositive(value))
                    {
                        // Resetting the previous point means the next valid value starts a new
                        // segment instead of joining across the invalid one.
                        previousPoint = null;
                        continue;
                    }

                    float x = rect.Left + (i - _visibleStart + 0.5f) * stepX;
                    float y = MapPriceToY(value, rect, minPrice, rangePrice);
                    var point = new PointF(x, y);
                    if (previousPoint.HasValue)
                        g.DrawLine(pen, previousPoint.Value, point);
                    previousPoint = point;
                }
            }
        }

        /// <summary>
        /// Fills the area between two series as one polygon across the visible bars.
        /// </summary>
        private void DrawFilledBandBetweenSeries(Graphics g, Rectangle rect, List<float> lowerSeries, List<float> upperSeries, Color fillColor, float minPrice, float maxPrice, int visibleEnd)
        {
            if (lowerSeries == null || upperSeries == null || lowerSeries.Count == 0 || upperSeries.Count == 0)
                return;

            float stepX = rect.Width / (float)_visibleCount;
            float rangePrice = maxPrice - minPrice;
            var upper = new List<PointF>();
            var lower = new List<PointF>();

            for (int i = _visibleStart; i <= visibleEnd && i < lowerSeries.Count && i < upperSeries.Count; i++)
            {
                float low = lowerSeries[i];
                float up = upperSeries[i];
                // Unlike the line drawer, a bar is skipped here when either bound is invalid, and
                // the outline then runs straight across the gap to the next valid bar.
                if (!IsFinitePositive(low) || !IsFinitePositive(up))
                    continue;

                float x = rect.Left + (i - _visibleStart + 0.5f) * stepX;
                upper.Add(new PointF(x, MapPriceToY(up, rect, minPrice, rangePrice)));
                lower.Add(new PointF(x, MapPriceToY(low, rect, minPrice, rangePrice)));
            }

            // A polygon needs at least two columns of points to enclose any area.
            if (upper.Count < 2 || lower.Count < 2)
                return;

            // The upper edge runs left to right and the lower edge is appended reversed, right to
            // left, so the outline closes without crossing itself.
            var polygon = new List<PointF>(upper);
            lower.Reverse();
            polygon.AddRange(lower);
            using (var brush = new SolidBrush(fillColor))
                g.FillPolygon(brush, polygon.ToArray());
        }

        /// <summary>
        /// Joins up to the three newest peaks and three newest troughs in bar order, giving a
        /// zigzag through the latest pivots.
        /// </summary>
        private void DrawFormasyonZigZag(Graphics g, Rectangle rect, float minPrice, float maxPrice, int visibleEnd)
        {
            if (_formasyon.TepeBarlar == null || _formasyon.DipBarlar == null)
                return;
            float rangePrice = maxPrice - minPrice;
            var pivots = new List<(int Bar, float Value, bool IsPeak)>();
            // The count is capped by both the bar list and the value list, so lists of unequal
            // length cannot produce a bar without a value.
            int tepeCount = Math.Min(3, Math.Min(_formasyon.TepeBarlar.Count, _formasyon.TepeDegerler.Count));
            int dipCount = Math.Min(3, Math.Min(_formasyon.DipBarlar.Count, _formasyon.DipDegerler.Count));
            for (int i = _formasyon.TepeBarlar.Count - tepeCount; i < _formasyon.TepeBarlar.Count; i++)
            {
                if (i >= 0 && i < _formasyon.TepeDegerler.Count)
                    pivots.Add((_formasyon.TepeBarlar[i], _formasyon.TepeDegerler[i], true));
            }
            for (int i = _formasyon.DipBarlar.Count - dipCount; i < _formasyon.DipBarlar.Count; i++)
            {
                if (i >= 0 && i < _formasyon.DipDegerler.Count)
                    pivots.Add((_formasyon.DipBarlar[i], _formasyon.DipDegerler[i], false));
            }
            // Only pivots inside the view are kept, then sorted by bar, so the line alternates in
            // time order and not in list order.
            pivots = pivots.Where(x => x.Bar >= _visibleStart && x.Bar <= visibleEnd).OrderBy(x => x.Bar).ToList();
            // With fewer than two visible pivots there is no segment to draw.
            if (pivots.Count < 2)
                return;

            using (var pen = new Pen(Color.FromArgb(44, 138, 255), 1.8f))
            {
                for (int i = 1; i < pivots.Count; i++)
                {
                    var p1 = new PointF(GetXForBar(rect, pivots[i - 1].Bar), MapPriceToY(pivots[i - 1].Value, rect, minPrice, rangePrice));
                    var p2 = new PointF(GetXForBar(rect, pivots[i].Bar), MapPriceToY(pivots[i].Value, rect, minPrice, rangePrice));
                    g.DrawLine(pen, p1, p2);
                }
            }
        }

        /// <summary>
        /// Marks the three newest peaks (red, above) and troughs (lime, below). Index i = 0 is the
        /// newest pivot and gets number 1.
        /// </summary>
        private void DrawFormasyonPivotLabels(Graphics g, Rectangle rect, float minPrice, float maxPrice, int visibleEnd, string trend)
        {
            int tepeCount = Math.Min(3, _formasyon.TepeBarlar.Count);
            int dipCount = Math.Min(3, _formasyon.DipBarlar.Count);
            float rangePrice = maxPrice - minPrice;

            using (Font label = new Font("Segoe UI", 8f, FontStyle.Bold))
            using (SolidBrush red = new SolidBrush(Color.Red))
            using (SolidBrush lime = new SolidBrush(Color.Lime))
            {
                for (int i = 0; i < tepeCount; i++)
                {
                    // Counting back from the end: with 5 peaks, i = 0, 1, 2 reads indices 4, 3, 2,
                    // labelled T1, T2 and T3.
                    int idx = _formasyon.TepeBarlar.Count - 1 - i;
                    int bar = _formasyon.TepeBarlar[idx];
                    if (bar < _visibleStart || bar > visibleEnd)
                        continue;

                    string text = string.Format("T{0}", i + 1);
                    // The trend renames the numbered labels. In a bull trend the peaks become T1-B
                    // and T2-X while T3 keeps its plain name; in a bear trend all three get a
                    // suffix. The trough branch below mirrors this.
                    if (trend == "BOĞA")
                    {
                        if (i + 1 == 2) text = "T2-X";
                        if (i + 1 == 1) text = "T1-B";
                    }
                    else if (trend == "AYI")
                    {
                        if (i + 1 == 3) text = "T3-0";
                        if (i + 1 == 2) text = "T2-A";
                        if (i + 1 == 1) text = "T1-C";
                    }

                    float x = GetXForBar(rect, bar);
                    float y = MapPriceToY(_formasyon.TepeDegerler[idx], rect, minPrice, rangePrice);
                    DrawPeakMarker(g, text, label, Color.Red, x, y);
                }

                for (int i = 0; i < dipCount; i++)
                {
                    int idx = _formasyon.DipBarlar.Count - 1 - i;
                    int bar = _formasyon.DipBarlar[idx];
                    if (bar < _visibleStart || bar > visibleEnd)
                        continue;

                    string text = string.Format("D{0}", i + 1);
                    if (trend == "BOĞA")
                    {
                        if (i + 1 == 3) text = "D3-0";
                        if (i + 1 == 2) text = "D2-A";
                        if (i + 1 == 1) text = "D1-C";
                    }
                    else if (trend == "AYI")
                    {
                        if (i + 1 == 2) text = "D2-X";
                        if (i + 1 == 1) text = "D1-B";
                    }

                    float x = GetXForBar(rect, bar);
                    float y = MapPriceToY(_formasyon.DipDegerler[idx], rect, minPrice, rangePrice);
                    DrawDipMarker(g, text, label, Color.Lime, x, y);
                }
            }
        }

        /// <summary>
        /// Marks the running extreme reached since the newest opposite pivot: in a bull trend the
        /// highest high after the last trough (Tepe-D), in a bear trend the lowest low after the
        /// last peak (Dip-D).
        /// </summary>
        private void DrawFormasyonTrendTdLabels(Graphics g, Rectangle rect, float minPrice, float maxPrice, int visibleEnd, string trend)
        {
            if (_grafik == null)
                return;

            float rangePrice = maxPrice - minPrice;
            using (Font font = new Font("Segoe UI", 8.5f, FontStyle.Bold))
            {
                if (trend == "BOĞA" && _formasyon.DipBarlar.Count > 0)
                {
                    int lastDip = _formasyon.DipBarlar[_formasyon.DipBarlar.Count - 1];
                    int bestBar = -1;
                    float bestH = float.MinValue;
                    // The scan starts one bar after the pivot and runs to the end of the data. The
                    // strict comparison keeps the earliest bar when several bars share the same
                    // high.
                    for (int i = Math.Max(0, lastDip + 1); i < _grafik.H.Count; i++)
                    {
                        if (_grafik.H[i] > bestH)
                        {
                            bestH = _grafik.H[i];
                            bestBar = i;
                        }
                    }

                    // If no bar follows the pivot, bestBar stays -1 and the marker is drawn only
                    // when the found bar lies inside the view.
                    if (bestBar >= _visibleStart && bestBar <= visibleEnd)
                    {
                        float x = GetXForBar(rect, bestBar);
                        float y = MapPriceToY(bestH, rect, minPrice, rangePrice);
                        DrawPeakMarker(g, "Tepe-D", font, Color.Red, x, y);
                    }
                }
                else if (trend == "AYI" && _formasyon.TepeBarlar.Count > 0)
                {
                    int lastTepe = _formasyon.TepeBarlar[_formasyon.TepeBarlar.Count - 1];
                    int bestBar = -1;
                    float bestL = float.MaxValue;
                    for (int i = Math.Max(0, lastTepe + 1); i < _grafik.L.Count; i++)
                    {
                        if (_grafik.L[i] < bestL)
                        {
                            bestL = _grafik.L[i];
                            bestBar = i;
                        }
                    }

                    if (bestBar >= _visibleStart && bestBar <= visibleEnd)
                    {
                        float x = GetXForBar(rect, bestBar);
                        float y = MapPriceToY(bestL, rect, minPrice, rangePrice);
                        DrawDipMarker(g, "Dip-D", font, Color.Lime, x, y);
                    }
                }
            }
        }

        /// <summary>
        /// Draws a dot and a label above a peak. Example: for anchorY 200, the dot's top is 200 -
        /// 2.9 - 8 = 189.1, so it covers 189.1 to 194.9; with a text height of 14, textY = 189.1 -
        /// 1.5 - 14 - 4 = 169.6.
        /// </summary>
        private void DrawPeakMarker(Graphics g, string label, Font font, Color color, float x, float anchorY)
        {
            SizeF textSize = g.MeasureString(label, font);
            // Subtracting 2.9, half the 5.8 dot size, centres the dot on x; the label is centred
            // the same way using its measured width.
            float markerX = x - 2.9f;
            float markerY = anchorY - 2.9f - 8f;
            float textX = x - (textSize.Width / 2f);
            float gap = 1.5f;
            float textY = markerY - gap - textSize.Height - 4f;

            using (SolidBrush brush = new SolidBrush(color))
            {
                g.FillEllipse(brush, markerX, markerY, 5.8f, 5.8f);
                g.DrawString(label, font, brush, textX, textY);
            }
        }

        /// <summary>
        /// Mirror of the peak marker below a trough. Example: for anchorY 200 the dot's top is 200
        /// - 2.9 + 8 = 205.1 and textY = 205.1 + 5.8 + 1.5 + 4 = 216.4.
        /// </summary>
        private void DrawDipMarker(Graphics g, string label, Font font, Color color, float x, float anchorY)
        {
            SizeF textSize = g.MeasureString(label, font);
            float markerX = x - 2.9f;
            float markerY = anchorY - 2.9f + 8f;
            float textX = x - (textSize.Width / 2f);
            float gap = 1.5f;
            float textY = markerY + 5.8f + gap + 4f;

            using (SolidBrush brush = new SolidBrush(color))
            {
                g.FillEllipse(brush, markerX, markerY, 5.8f, 5.8f);
                g.DrawString(label, font, brush, textX, textY);
            }
        }

        /// <summary>
        /// Places an "onay" marker nbar bars after the newest trough (lime, below) and after the
        /// newest peak (red, above).
        /// </summary>
        private void DrawFormasyonOnayLabels(Graphics g, Rectangle rect, float minPrice, float maxPrice, int visibleEnd, int nbar)
        {
            float rangePrice = maxPrice - minPrice;
            using (Font font = new Font("Segoe UI", 7.5f, FontStyle.Bold))
            {
                if (_formasyon.DipBarlar.Count > 0)
                {
                    int dipIndex = _formasyon.DipBarlar.Count - 1;
                    // The bar is clamped into the data range. Example: a trough at bar 95 with
                    // nbar 6 and BarSayisi 100 gives 101, which is clamped to 99.
                    int endBar = Math.Max(0, Math.Min(_grafik.BarSayisi - 1, _formasyon.DipBarlar[dipIndex] + nbar));
                    if (endBar >= _visibleStart && endBar <= visibleEnd)
                    {
                        // The marker is anchored at that bar's low; MathEx.Safe receives the pivot
                        // value as its last argument.
                        float anchorPrice = MathEx.Safe(_grafik.L, endBar, _formasyon.DipDegerler[dipIndex]);
                        DrawOnayMarker(g, rect, "onay", "▲", font, Color.Lime, endBar, anchorPrice, minPrice, rangePrice, false);
                    }
                }

                if (_formasyon.TepeBarlar.Count > 0)
                {
                    int tepeIndex = _formasyon.TepeBarlar.Count - 1;
                    int endBar = Math.Max(0, Math.Min(_grafik.BarSayisi - 1, _formasyon.TepeBarlar[tepeIndex] + nbar));
                    if (endBar >= _visibleStart && endBar <= visibleEnd)
                    {
                        float anchorPrice = MathEx.Safe(_grafik.H, endBar, _formasyon.TepeDegerler[tepeIndex]);
                        DrawOnayMarker(g, rect, "onay", "▼", font, Color.Red, endBar, anchorPrice, minPrice, rangePrice, true);
                    }
                }
            }
        }

        /// <summary>
        /// Draws a triangle and text offset from a price. When above is true, the triangle points
        /// down with its base 24 px above the anchor and the text 42 px above; otherwise it points
        /// up 8 px below the anchor with the text 22 px below.
        /// </summary>
        private void DrawOnayMarker(Graphics g, Rectangle rect, string text, string symbol, Font font, Color color, int bar, float price, float minPrice, float range, bool above)
        {
            SizeF textSize = g.MeasureString(text, font);
            float x = GetXForBar(rect, bar);
            float anchorY = MapPriceToY(price, rect, minPrice, range);
            float textX = x - (textSize.Width / 2f);
            float textY = above ? anchorY - 42f : anchorY + 22f;
            float markerY = above ? anchorY - 24f : anchorY + 8f;
            float triangleHeight = 9.5f;
            float triangleHalfWidth = triangleHeight / 2f;
            PointF[] points = above
                ? new[] { new PointF(x, markerY + triangleHeight), new PointF(x - triangleHalfWidth, markerY), new PointF(x + triangleHalfWidth, markerY) }
                : new[] { new PointF(x, markerY), new PointF(x - triangleHalfWidth, markerY + triangleHeight), new PointF(x + triangleHalfWidth, markerY + triangleHeight) };

            using (SolidBrush brush = new SolidBrush(color))
            using (Pen pen = new Pen(Color.FromArgb(120, 120, 120), 1.2f))
            {
                // This sets antialiasing on the shared Graphics, and it stays set for everything
                // drawn after it in this paint.
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.FillPolygon(brush, points);
                g.DrawPolygon(pen, points);
                g.DrawString(text, font, brush, textX, textY);
            }
        }

        /// <summary>
        /// Draws horizontal levels from pivots: entry levels from troughs use the low of the bar
        /// before trough + nbar, and stop levels from peaks use the high of the bar before peak +
        /// nbar.
        /// </summary>
        private void DrawFormasyonSupportResistance(Graphics g, Rectangle rect, float minPrice, float maxPrice, int visibleEnd, int nbar, string trend, bool historyMode)
        {
            if (_grafik == null || _formasyon.DipBarlar.Count == 0 || _formasyon.TepeBarlar.Count == 0)
                return;

            float rangePrice = maxPrice - minPrice;
            // The decimal count is resolved once and used only for the price labels.
            int adaptiveDecimals = ResolveAdaptivePriceDecimals(minPrice, maxPrice, visibleEnd);
            if (!historyMode)
            {
                int dBar = _formasyon.DipBarlar[_formasyon.DipBarlar.Count - 1];
                int tBar = _formasyon.TepeBarlar[_formasyon.TepeBarlar.Count - 1];
                string pivotBias = GetPivotBias();

                // Example: a trough at bar 40 with nbar 6 gives entryStopX 46, so the price is
                // L[45] and the line starts at bar 45.
                int entryStopX = Math.Min(_grafik.BarSayisi - 1, dBar + nbar);
                // Requiring entryStopX >= 1 keeps the index entryStopX - 1 from going negative.
                if (entryStopX >= 1 && entryStopX < _grafik.L.Count)
                {
                    float entryPrice = _grafik.L[entryStopX - 1];
                    // If the trough is newer than the peak, the entry level runs to the last bar;
                    // otherwise it ends nbar bars after the newest peak. The stop level below
                    // follows the mirrored rule.
                    int entryEndBar = dBar > tBar ? _grafik.BarSayisi - 1 : Math.Min(_grafik.BarSayisi - 1, tBar + nbar);
                    DrawHorizontalPriceLine(g, rect, Math.Max(0, entryStopX - 1), entryEndBar, entryPrice, Color.Lime, minPrice, rangePrice);
                    // The right-edge price label is shown only when the pivot bias agrees with the
                    // level's side; the line itself is drawn either way.
                    if (pivotBias == "BOĞA")
                        DrawStopLabel(g, rect, _grafik.BarSayisi, entryPrice, "Buy Stop", Color.LimeGreen, minPrice, rangePrice, adaptiveDecimals);
                }

                int stopXBarIndex = Math.Min(_grafik.BarSayisi - 1, tBar + nbar);
                if (stopXBarIndex >= 1 && stopXBarIndex < _grafik.H.Count)
                {
                    float stopPrice = _grafik.H[stopXBarIndex - 1];
                    int stopLineEndBar = tBar > dBar ? _grafik.BarSayisi - 1 : Math.Min(_grafik.BarSayisi - 1, dBar + nbar);
                    DrawHorizontalPriceLine(g, rect, Math.Max(0, stopXBarIndex - 1), stopLineEndBar, stopPrice, Color.Red, minPrice, rangePrice);
                    if (pivotBias == "AYI")
                        DrawStopLabel(g, rect, _grafik.BarSayisi, stopPrice, "Sell Stop", Color.Red, minPrice, rangePrice, adaptiveDecimals);
                }

                return;
            }

            // History mode draws one entry level for every trough in the list, with no labels.
            for (int i = 0; i < _formasyon.DipBarlar.Count; i++)
            {
                int dBar = _formasyon.DipBarlar[i];
                int entryStopX = Math.Min(_grafik.BarSayisi - 1, dBar + nbar);
                if (entryStopX >= 1 && entryStopX < _grafik.L.Count)
                {
                    float entryPrice = _grafik.L[entryStopX - 1];
                    int nextTepe = -1;
                    // The end is taken from the first peak, in list order, whose bar is greater
                    // than the trough's bar; the line runs to that peak + nbar, or to the last bar
                    // when no such peak is found.
                    for (int j = 0; j < _formasyon.TepeBarlar.Count; j++)
                    {
                        if (_formasyon.TepeBarlar[j] > dBar)
                        {
                            nextTepe = _formasyon.TepeBarlar[j];
                            break;
                        }
                    }
                    int entryEndBar = nextTepe > 0 ? Math.Min(_grafik.BarSayisi - 1, nextTepe + nbar) : _grafik.BarSayisi - 1;
                    DrawHorizontalPriceLine(g, rect, Math.Max(0, entryStopX - 1), entryEndBar, entryPrice, Color.LimeGreen, minPrice, rangePrice);
                }
            }

            // Mirror of the trough loop: one stop level per peak, ending at the first later trough
            // + nbar or at the last bar.
            for (int i = 0; i < _formasyon.TepeBarlar.Count; i++)
            {
                int tBar = _formasyon.TepeBarlar[i];
                int stopXBarIndex = Math.Min(_grafik.BarSayisi - 1, tBar + nbar);
                if (stopXBarIndex >= 1 && stopXBarIndex < _grafik.H.Count)
                {
                    float stopPrice = _grafik.H[stopXBarIndex - 1];
                    int nextDip = -1;
                    for (int j = 0; j < _formasyon.DipBarlar.Count; j++)
                    {
                        if (_formasyon.DipBarlar[j] > tBar)
                        {
                            nextDip = _formasyon.DipBarlar[j];
                            break;
                        }
                    }
                    int stopLineEndBar = nextDip > 0 ? Math.Min(_grafik.BarSayisi - 1, nextDip + nbar) : _grafik.BarSayisi - 1;
                    DrawHorizontalPriceLine(g, rect, Math.Max(0, stopXBarIndex - 1), stopLineEndBar, stopPrice, Color.IndianRed, minPrice, rangePrice);
                }
            }
        }

        /// <summary>
        /// Writes "price text" to the right of the last visible bar at the level's height. Callers
        /// pass BarSayisi as endBar, so the label sits at whichever comes first, the view's last
        /// slot or that bar.
        /// </summary>
        private void DrawStopLabel(Graphics g, Rectangle rect, int endBar, float price, string text, Color color, float minPrice, float range, int decimals)
        {
            if (_grafik == null || !IsFinitePositive(price))
                return;

            int lastVisible = Math.Min(endBar, _visibleStart + _visibleCount - 1);
            if (lastVisible < _visibleStart)
                return;

            float y = MapPriceToY(price, rect, minPrice, range);
            using (Font font = new Font("Segoe UI", 8f, FontStyle.Bold))
            using (SolidBrush brush = new SolidBrush(color))
            {
                string label = FormatAdaptivePrice(price, decimals) + " " + text;
                // The label starts 4 px right of the bar centre and 8 px above the line so that it
                // sits beside the line end.
                g.DrawString(label, font, brush, GetXForBar(rect, lastVisible) + 4f, y - 8f);
            }
        }

        /// <summary>
        /// Clips a bar range to the view and draws a one-pixel horizontal line at the price.
        /// Example: bars 45 to 120 with a view of 50 to 149 are drawn from 50 to 120.
        /// </summary>
        private void DrawHorizontalPriceLine(Graphics g, Rectangle rect, int startBar, int endBar, float price, Color color, float minPrice, float range)
        {
            if (!IsFinitePositive(price))
                return;

            int start = Math.Max(_visibleStart, startBar);
            int end = Math.Min(_visibleStart + _visibleCount - 1, endBar);
            // A range that ends before the view or is empty after clipping draws nothing.
            if (end < _visibleStart || start > end)
                return;

            float y = MapPriceToY(price, rect, minPrice, range);
            using (Pen pen = new Pen(color, 1f))
                g.DrawLine(pen, GetXForBar(rect, start), y, GetXForBar(rect, end), y);
        }

        /// <summary>
        /// Marks bars where the close crosses a level. At the trough-derived level, a close falling
        /// below it gives a red down arrow above the high, and a close rising back to it or above
        /// gives a green up arrow below the low. At the peak-derived level, a close rising above it
        /// gives an up arrow and a close falling back to it or below gives a down arrow.
        /// </summary>
        private void DrawFormasyonSignals(Graphics g, Rectangle rect, float minPrice, float maxPrice, int visibleEnd, int nbar, bool historyMode)
        {
            if (_grafik == null || _formasyon.DipBarlar.Count == 0 || _formasyon.TepeBarlar.Count == 0)
                return;

            float range = maxPrice - minPrice;
            // The font and brushes are created once, shared by the local functions below, and
            // disposed at the end of both exit paths.
            var glyphFont = new Font("Segoe UI Symbol", 10f, FontStyle.Bold);
            var upBrush = new SolidBrush(Color.Lime);
            var downBrush = new SolidBrush(Color.Red);

            void DrawSignalForLastDip()
            {
                int dipp = _formasyon.DipBarlar[_formasyon.DipBarlar.Count - 1];
                int entryBarX = Math.Min(_grafik.BarSayisi - 1, dipp + nbar);
                if (entryBarX < 1 || entryBarX >= _grafik.L.Count)
                    return;

                float entryPrice = _grafik.L[entryBarX - 1];
                // Current mode scans from the level's bar to the last bar, so every later crossing
                // of the newest level is marked.
                for (int x = entryBarX; x < _grafik.BarSayisi; x++)
                {
                    if (x < 1)
                        continue;

                    // A crossing compares two consecutive closes. Example: with an entry price of
                    // 100, closes of 101 then 99 fire the down arrow, and closes of 99 then 100
                    // fire the up arrow.
                    if (_grafik.C[x - 1] >= entryPrice && _grafik.C[x] < entryPrice)
                        DrawSignalGlyph(x, _grafik.H[x], true);

                    if (_grafik.C[x - 1] < entryPrice && _grafik.C[x] >= entryPrice)
                        DrawSignalGlyph(x, _grafik.L[x], false);
                }
            }

            void DrawSignalForLastTepe()
            {
                int tepe = _formasyon.TepeBarlar[_formasyon.TepeBarlar.Count - 1];
                int stopBarX = Math.Min(_grafik.BarSayisi - 1, tepe + nbar);
                if (stopBarX < 1 || stopBarX >= _grafik.H.Count)
                    return;

                float stopPrice = _grafik.H[stopBarX - 1];
                for (int x = stopBarX; x < _grafik.BarSayisi; x++)
                {
                    if (x < 1)
                        continue;

                    if (_grafik.C[x - 1] <= stopPrice && _grafik.C[x] > stopPrice)
                        DrawSignalGlyph(x, _grafik.L[x], false);

                    if (_grafik.C[x - 1] > stopPrice && _grafik.C[x] <= stopPrice)
                        DrawSignalGlyph(x, _grafik.H[x], true);
                }
            }

            // History mode bounds each trough's scan at the first later peak + nbar, or at the
            // last bar, so older levels stop producing signals once the pattern has moved on.
            void DrawHistoricalDipSignals(int dBar)
            {
                int entryBarX = Math.Min(_grafik.BarSayisi - 1, dBar + nbar);
                if (entryBarX < 1 || entryBarX >= _grafik.L.Count)
                    return;

                float entryPrice = _grafik.L[entryBarX - 1];

                int nextTepe = -1;
                for (int j = 0; j < _formasyon.TepeBarlar.Count; j++)
                {
                    if (_formasyon.TepeBarlar[j] > dBar)
                    {
                        nextTepe = _formasyon.TepeBarlar[j];
                        break;
                    }
                }

                int endBar = nextTepe >= 0 ? Math.Min(_grafik.BarSayisi - 1, nextTepe + nbar) : _grafik.BarSayisi - 1;
                for (int x = entryBarX; x <= endBar; x++)
                {
                    if (x < 1)
                        continue;

                    if (_grafik.C[x - 1] >= entryPrice && _grafik.C[x] < entryPrice)
                        DrawSignalGlyph(x, _grafik.H[x], true);

                    if (_grafik.C[x - 1] < entryPrice && _grafik.C[x] >= entryPrice)
                        DrawSignalGlyph(x, _grafik.L[x], false);
                }
            }

            // Mirror for each peak: the scan ends at the first later trough + nbar or at the last
            // bar.
            void DrawHistoricalTepeSignals(int tBar)
            {
                int stopBarX = Math.Min(_grafik.BarSayisi - 1, tBar + nbar);
                if (stopBarX < 1 || stopBarX >= _grafik.H.Count)
                    return;

                float stopPrice = _grafik.H[stopBarX - 1];

                int nextDip = -1;
                for (int j = 0; j < _formasyon.DipBarlar.Count; j++)
                {
                    if (_formasyon.DipBarlar[j] > tBar)
                    {
                        nextDip = _formasyon.DipBarlar[j];
                        break;
                    }
                }

                int endBar = nextDip >= 0 ? Math.Min(_grafik.BarSayisi - 1, nextDip + nbar) : _grafik.BarSayisi - 1;
                for (int x = stopBarX; x <= endBar; x++)
                {
                    if (x < 1)
                        continue;

                    if (_grafik.C[x - 1] <= stopPrice && _grafik.C[x] > stopPrice)
                        DrawSignalGlyph(x, _grafik.L[x], false);

                    if (_grafik.C[x - 1] > stopPrice && _grafik.C[x] <= stopPrice)
                        DrawSignalGlyph(x, _grafik.H[x], true);
                }
            }

            // Crossings outside the view are detected but not drawn; the down arrow goes 14 px
            // above its anchor high and the up arrow 2 px below its anchor low.
            void DrawSignalGlyph(int barIndex, float anchorPrice, bool down)
            {
                if (barIndex < _visibleStart || barIndex > visibleEnd)
                    return;

                float x = GetXForBar(rect, barIndex);
                float y = MapPriceToY(anchorPrice, rect, minPrice, range);
                float markerY = down ? y - 14f : y + 2f;
                g.DrawString(down ? "↓" : "↑", glyphFont, down ? downBrush : upBrush, x - 5f, markerY);
            }

            // Current mode handles only the newest trough and the newest peak, then releases the
            // shared drawing objects before returning.
            if (!historyMode)
            {
                DrawSignalForLastDip();
                DrawSignalForLastTepe();
                glyphFont.Dispose();
                upBrush.Dispose();
                downBrush.Dispose();
                return;
            }

            // Troughs are processed first and peaks second, so where both mark the same bar the
            // peak's arrow is drawn on top.
            for (int i = 0; i < _formasyon.DipBarlar.Count; i++)
                DrawHistoricalDipSignals(_formasyon.DipBarlar[i]);

            for (int i = 0; i < _formasyon.TepeBarlar.Count; i++)
                DrawHistoricalTepeSignals(_formasyon.TepeBarlar[i]);

            glyphFont.Dispose();
            upBrush.Dispose();
            downBrush.Dispose();
        }
    }
}
