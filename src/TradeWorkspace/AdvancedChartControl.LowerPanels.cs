/*
 * Draws the pivot overlays on the price chart and the TrendYon lower panel, and handles viewport
 * resets and the scroll-to-end button. Pivot helpers read the cross bars, cross prices and moving
 * averages from `_pivot` and the closes from `_grafik`, then map prices to screen rows with
 * `MapPriceToY`. Lower-panel layout is computed by `BuildLowerPanels` and painted by
 * `DrawLowerPanels`, which hands off to `DrawTrendYonPanel`. That panel draws the histogram, line,
 * markers and state label on a fixed value scale. Viewport resets change the shared fields
 * `_visibleStart`, `_visibleCount` and `_futureBars`, then call `Invalidate` and the change
 * notifiers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using ideal.Indikatorler;
using ideal.Models;
using ideal.Properties;

namespace ideal.TradeWorkspace
{
    public sealed partial class AdvancedChartControl : Control
    {
        /// <summary>
        /// Returns the display name of a main pivot level for the given direction. Out-of-range
        /// indices are clamped to the first or last entry, so index -3 gives entry 0 and index 25
        /// gives entry 17, the final "Son" name. The clamp uses the bull array's length, so both
        /// arrays must keep the same 18 entries.
        /// </summary>
        private static string GetPivotMainLevelName(bool bullish, int index)
        {
            var bullLevels = new string[]
            {
                "Boğa 1.ANA Mavi Seviye",
                "Boğa 2.ANA Yeşil Seviye",
                "Boğa 3.ANA Gri Seviye",
                "Boğa 4.ANA Fuşya Seviye",
                "Boğa 5.ANA Turkuaz Seviye",
                "Boğa 6.ANA Yeşil Seviye",
                "Boğa 7.ANA Gri Seviye",
                "Boğa 8.ANA Fuşya Seviye",
                "Boğa 9.ANA Turkuaz Seviye",
                "Boğa 10.ANA Yeşil Seviye",
                "Boğa 11.ANA Gri Seviye",
                "Boğa 12.ANA Fuşya Seviye",
                "Boğa 13.ANA Turkuaz Seviye",
                "Boğa 14.ANA Yeşil Seviye",
                "Boğa 15.ANA Gri Seviye",
                "Boğa 16.ANA Fuşya Seviye",
                "Boğa 17.ANA Turkuaz Seviye",
                "Boğa Son Seviye"
            };

            var bearLevels = new string[]
            {
                "Ayı 1.ANA Kırmızı Seviye",
                "Ayı 2.ANA Yeşil Seviye",
                "Ayı 3.ANA Gri Seviye",
                "Ayı 4.ANA Fuşya Seviye",
                "Ayı 5.ANA Turkuaz Seviye",
                "Ayı 6.ANA Yeşil Seviye",
                "Ayı 7.ANA Gri Seviye",
                "Ayı 8.ANA Fuşya Seviye",
                "Ayı 9.ANA Turkuaz Seviye",
                "Ayı 10.ANA Yeşil Seviye",
                "Ayı 11.ANA Gri Seviye",
                "Ayı 12.ANA Fuşya Seviye",
                "Ayı 13.ANA Turkuaz Seviye",
                "Ayı 14.ANA Yeşil Seviye",
                "Ayı 15.ANA Gri Seviye",
                "Ayı 16.ANA Fuşya Seviye",
                "Ayı 17.ANA Turkuaz Seviye",
                "Ayı Son Seviye"
            };

            // Clamp the index so any int is accepted without an out-of-range exception.
            if (index < 0)
                index = 0;
            if (index >= bullLevels.Length)
                index = bullLevels.Length - 1;
            return bullish ? bullLevels[index] : bearLevels[index];
        }

        /// <summary>
        /// Chooses the direction, reference price, base bar and active band for the pivot overlay
        /// at bar `visibleEnd`. Alignment is given by Mov270 being above or below Mov360, and the
        /// matching cross list must be non-empty. When the close agrees with the alignment, the
        /// reference is the last cross price. When the close sits on the other side of Mov360, the
        /// direction flips, Mov360 itself becomes the reference, and `temporaryContext` is set. It
        /// returns false with the outs at their defaults when data is missing or no case applies,
        /// and also when the chosen reference price is not finite and positive.
        /// </summary>
        private bool TryResolvePivotOverlayContext(
            int visibleEnd,
            out bool bullish,
            out float refPrice,
            out int baseBar,
            out int activeBandIndex,
            out bool temporaryContext)
        {
            // Give every out parameter a defined value first, so the early `return false` paths
            // leave callers with NaN, -1 and 0 rather than unassigned values.
            bullish = false;
            refPrice = float.NaN;
            baseBar = -1;
            activeBandIndex = 0;
            temporaryContext = false;

            if (_pivot == null || _grafik == null || _pivot.BarSayisi <= 0)
                return false;

            // Clamp the requested bar into the pivot's bar range, so a `visibleEnd` past the data
            // reads the last bar.
            var idx = Math.Min(_pivot.BarSayisi - 1, Math.Max(0, visibleEnd));
            if (idx < 0)
                return false;

            // The close is read only when the series is long enough and the value is finite and
            // positive; otherwise it is NaN, which fails the check below.
            var close = IsFinitePositive(_grafik.C != null && _grafik.C.Count > idx ? _grafik.C[idx] : float.NaN)
                ? _grafik.C[idx]
                : float.NaN;
            var mov360 = _pivot.Mov360 != null && _pivot.Mov360.Count > idx ? _pivot.Mov360[idx] : float.NaN;
            var mov270 = _pivot.Mov270 != null && _pivot.Mov270.Count > idx ? _pivot.Mov270[idx] : float.NaN;
            // The strict comparisons mean `bullAligned` and `bearAligned` can't both be true, and
            // neither is true when the two averages are equal.
            var bullAligned = _pivot.PozitifKrosBar != null && _pivot.PozitifKrosBar.Count > 0 &&
                              IsFinitePositive(mov270) && IsFinitePositive(mov360) && mov270 > mov360;
            var bearAligned = _pivot.NegatifKrosBar != null && _pivot.NegatifKrosBar.Count > 0 &&
                              IsFinitePositive(mov270) && IsFinitePositive(mov360) && mov270 < mov360;

            if (!IsFinitePositive(close) || !IsFinitePositive(mov360) || (!bullAligned && !bearAligned))
                return false;

            // Bull alignment with the close at or above Mov360 gives a true bullish context
            // measured from the latest positive cross price.
            if (bullAligned && close >= mov360)
            {
                bullish = true;
                baseBar = _pivot.PozitifKrosBar.Last();
                refPrice = _pivot.PozitifKrosFiyat.Last();
                activeBandIndex = ResolvePivotBandIndex(close, refPrice, true);
                return IsFinitePositive(refPrice);
            }

            // Bull alignment with the close below Mov360 gives a provisional bearish context
            // measured down from Mov360.
            if (bullAligned && close < mov360)
            {
                bullish = false;
                baseBar = _pivot.PozitifKrosBar.Last();
                refPrice = mov360;
                activeBandIndex = ResolvePivotBandIndex(close, refPrice, false);
                temporaryContext = true;
                return IsFinitePositive(refPrice);
            }

            if (bearAligned && close < mov360)
            {
                bullish = false;
                baseBar = _pivot.NegatifKrosBar.Last();
                refPrice = _pivot.NegatifKrosFiyat.Last();
                activeBandIndex = ResolvePivotBandIndex(close, refPrice, false);
                return IsFinitePositive(refPrice);
            }

            // Bear alignment with the close back at or above Mov360 gives a provisional bullish
            // context measured up from Mov360.
            if (bearAligned && close >= mov360)
            {
                bullish = true;
                baseBar = _pivot.NegatifKrosBar.Last();
                refPrice = mov360;
                activeBandIndex = ResolvePivotBandIndex(close, refPrice, true);
                temporaryContext = true;
                return IsFinitePositive(refPrice);
            }

            return false;
        }

        /// <summary>
        /// Finds which multiplicative band the close falls in around `refPrice`. Bullish bands run
        /// upward (ref×1 to ×1.5, ×1.5 to ×2, …). Bearish bands are the mirrored divisions (ref/1.5
        /// to ref/1, ref/2 to ref/1.5, …). For example, bullish with ref 100 and close 160 matches
        /// i=1 (150..200). Bearish with ref 100 and close 60 skips i=0 (66.67..100) and matches i=1
        /// (50..66.67). A close outside every band, or an invalid input, returns 0.
        /// </summary>
        private int ResolvePivotBandIndex(float close, float refPrice, bool bullish)
        {
            var factors = new[]
            {
                1.00f, 1.50f, 2.00f, 3.00f, 4.50f, 10.00f, 20.00f, 30.00f, 45.00f,
                100.00f, 200.00f, 300.00f, 450.00f, 1000.00f, 2000.00f, 3000.00f, 4500.00f, 10000.00f
            };
            if (!IsFinitePositive(close) || !IsFinitePositive(refPrice))
                return 0;

            for (var i = 0; i < factors.Length - 1; i++)
            {
                // For bearish bands the divisor order is reversed so that `lower` is the smaller
                // value, and the swap below only guards the ordering.
                var lower = bullish ? refPrice * factors[i] : refPrice / factors[i + 1];
                var upper = bullish ? refPrice * factors[i + 1] : refPrice / factors[i];
                if (lower > upper)
                {
                    var swap = lower;
                    lower = upper;
                    upper = swap;
                }

                // Lower bound inclusive, upper exclusive, so a close exactly on a boundary belongs
                // to the higher band when bullish. For example, bullish with ref 100 and close 150
                // returns band 1, not band 0.
                if (close >= lower && close < upper)
                    return i;
            }

            return 0;
        }

        /// <summary>
        /// Walks back from the last usable bar to find the most recent bar where the close crossed
        /// Mov360 in the requested direction. Bearish needs the previous close at or above the
        /// previous average and the current close below it. Bullish needs previous at or below and
        /// current above. If no cross is found, or the data is missing, `fallbackBar` is returned.
        /// </summary>
        private int ResolvePivotTemporaryStartBar(int visibleEnd, bool bullish, int fallbackBar)
        {
            if (_grafik == null || _pivot == null || _grafik.C == null || _pivot.Mov360 == null)
                return fallbackBar;

            // Limit the scan to the shorter of the two series and to the visible end, so `C[i]`
            // and `Mov360[i]` are both valid.
            var maxIndex = Math.Min(Math.Min(_grafik.C.Count, _pivot.Mov360.Count) - 1, visibleEnd);
            if (maxIndex <= 0)
                return fallbackBar;

            // The loop stops at 1 because each step also reads bar i-1.
            for (var i = maxIndex; i >= 1; i--)
            {
                var prevClose = _grafik.C[i - 1];
                var close = _grafik.C[i];
                var prevMov = _pivot.Mov360[i - 1];
                var mov = _pivot.Mov360[i];
                // Bars with NaN or non-positive values are skipped rather than ending the search,
                // so gaps in the averages don't hide an earlier cross.
                if (!IsFinitePositive(prevClose) || !IsFinitePositive(close) || !IsFinitePositive(prevMov) || !IsFinitePositive(mov))
                    continue;

                if (!bullish)
                {
                    if (prevClose >= prevMov && close < mov)
                        return i;
                }
                else
                {
                    if (prevClose <= prevMov && close > mov)
                        return i;
                }
            }

            return fallbackBar;
        }

        /// <summary>
        /// Draws eight dashed short-range levels from the latest cross price. The direction comes
        /// from whichever cross list has the larger last bar index, and a tie counts as bullish.
        /// For a bullish base of 100 the levels are 101, 102, 103, 104.5, 110, 120, 130 and 145.
        /// For a bearish base they are the divisions, for example 100/1.01 ≈ 99.01. Each line runs
        /// from the later of the cross bar and the first visible bar to `visibleEnd`.
        /// </summary>
        private void DrawPivotShortLevels(Graphics g, Rectangle rect, float minPrice, float range, int visibleEnd)
        {
            if (_pivot == null)
                return;

            var posBar = _pivot.PozitifKrosBar.Count > 0 ? _pivot.PozitifKrosBar.Last() : -1;
            var negBar = _pivot.NegatifKrosBar.Count > 0 ? _pivot.NegatifKrosBar.Last() : -1;
            if (posBar < 0 && negBar < 0)
                return;

            var bullish = posBar >= negBar;
            var baseBar = bullish ? posBar : negBar;
            var basePrice = bullish
                ? _pivot.PozitifKrosFiyat.Last()
                : _pivot.NegatifKrosFiyat.Last();
            if (!IsFinitePositive(basePrice) || baseBar < 0)
                return;

            // Start no earlier than the first visible bar, and return when the cross lies after
            // the visible end.
            var start = Math.Max(_visibleStart, baseBar);
            var end = visibleEnd;
            if (end < start)
                return;

            var factors = new[] { 1.01f, 1.02f, 1.03f, 1.045f, 1.10f, 1.20f, 1.30f, 1.45f };
            // Colours repeat every four levels; the modulo below also keeps the index valid if
            // `factors` grows beyond the palette.
            Color[] palette =
            {
                Color.Lime, Color.Gray, Color.Fuchsia, Color.Turquoise,
                Color.Lime, Color.Gray, Color.Fuchsia, Color.Turquoise
            };

            for (var i = 0; i < factors.Length; i++)
            {
                var value = bullish ? basePrice * factors[i] : basePrice / factors[i];
                if (!IsFinitePositive(value))
                    continue;

                using (var pen = new Pen(palette[i % palette.Length], 1f) { DashStyle = DashStyle.Dash })
                {
                    var y = MapPriceToY(value, rect, minPrice, range);
                    g.DrawLine(pen, GetXForBar(rect, start), y, GetXForBar(rect, end), y);
                }
            }
        }

        /// <summary>
        /// Writes the latest pivot level name and status as a small label just above that level's
        /// price. It is right-aligned against the chart with a 10 px margin, but never starts left
        /// of `rect.Left` + 6 when the text is wide. The row is clamped by `ClampToChartY` so
        /// labels for off-screen prices stay inside the chart.
        /// </summary>
        private void DrawPivotComparisonHint(Graphics g, Rectangle rect, float minPrice, float range, int visibleEnd)
        {
            if (_pivot == null || _pivot.SonBarBilgileri == null || _pivot.SonBarBilgileri.Count == 0)
                return;

            var latest = _pivot.SonBarBilgileri.Last();
            if (latest == null || !IsFinitePositive(latest.Fiyat))
                return;

            using (var font = new Font("Segoe UI", 7.5f, FontStyle.Bold))
            using (var brush = new SolidBrush(Color.FromArgb(170, 180, 200)))
            {
                var text = "Pivot " + latest.HangiSeviye + " | " + latest.Durum;
                var textSize = g.MeasureString(text, font);
                var x = Math.Max(rect.Left + 6f, rect.Right - textSize.Width - 10f);
                var y = ClampToChartY(MapPriceToY(latest.Fiyat, rect, minPrice, range) - 10f, rect);
                g.DrawString(text, font, brush, x, y);
            }
        }

        /// <summary>
        /// Fills a single panel rectangle with the lower-panel colour and, when the TrendYon layer
        /// is on and its data exists, draws the TrendYon content into it.
        /// </summary>
        private void DrawTrendPanel(Graphics g, Rectangle rect, int visibleEnd)
        {
            using (var bg = new SolidBrush(GetLowerPanelColor()))
                g.FillRectangle(bg, rect);

            if ((_layers & WorkspaceIndicatorLayer.TrendYon) == WorkspaceIndicatorLayer.TrendYon && _trendYon != null)
                DrawTrendYonPanel(g, rect, visibleEnd);
        }

        /// <summary>
        /// Returns the height reserved for lower panels: zero when the TrendYon layer is off or has
        /// no data. Otherwise it is `_lowerPanelHeight` capped by the space left after the header,
        /// time axis and 80 px for the main chart, with a 60 px minimum. For example, a preferred
        /// height of 150 with 100 px available gives 100, and with 40 px available it gives 60. The
        /// formula matches the one in `BuildLowerPanels`, so the two must be changed together.
        /// </summary>
        private int MeasureLowerPanels()
        {
            if (!((_layers & WorkspaceIndicatorLayer.TrendYon) == WorkspaceIndicatorLayer.TrendYon && _trendYon != null))
                return 0;

            return Math.Max(60, Math.Min(_lowerPanelHeight, Height - HeaderHeight - BottomTimeHeight - 80));
        }

        /// <summary>
        /// Builds the layout for the lower panels below `baseChartRect`. At most one TrendYon panel
        /// is produced. It has the same height rule as `MeasureLowerPanels` and starts one pixel
        /// below the chart, leaving a row for a separator line.
        /// </summary>
        private void BuildLowerPanels(Rectangle baseChartRect, out List<LowerPanelLayout> panels, out int lowerHeight)
        {
            panels = new List<LowerPanelLayout>();
            lowerHeight = 0;

            if (!((_layers & WorkspaceIndicatorLayer.TrendYon) == WorkspaceIndicatorLayer.TrendYon && _trendYon != null))
                return;

            lowerHeight = Math.Max(60, Math.Min(_lowerPanelHeight, Height - HeaderHeight - BottomTimeHeight - 80));
            panels.Add(new LowerPanelLayout
            {
                Layer = WorkspaceIndicatorLayer.TrendYon,
                Rect = new Rectangle(baseChartRect.Left, baseChartRect.Bottom + 1, baseChartRect.Width, lowerHeight)
            });
        }

        /// <summary>
        /// Paints each laid-out panel: background first, then a separator on the spare row above
        /// every panel after the first, then the panel's content. Panels with zero or negative size
        /// are skipped.
        /// </summary>
        private void DrawLowerPanels(Graphics g, List<LowerPanelLayout> panels, int visibleEnd)
        {
            if (panels == null || panels.Count == 0)
                return;

            // One separator pen is shared across all panels, with its colour chosen by theme.
            using (var separatorPen = new Pen((_theme == WorkspaceTheme.Elite)
                ? Color.FromArgb(52, 62, 78)
                : Color.FromArgb(190, 200, 210), 1f))
            {
                for (var i = 0; i < panels.Count; i++)
                {
                    var panel = panels[i];
                    if (panel.Rect.Width <= 0 || panel.Rect.Height <= 0)
                        continue;

                    using (var bg = new SolidBrush(GetLowerPanelColor()))
                        g.FillRectangle(bg, panel.Rect);

                    if (i > 0)
                        g.DrawLine(separatorPen, panel.Rect.Left, panel.Rect.Top - 1, panel.Rect.Right, panel.Rect.Top - 1);

                    if (panel.Layer == WorkspaceIndicatorLayer.TrendYon && _trendYon != null)
                        DrawTrendYonPanel(g, panel.Rect, visibleEnd);
                }
            }
        }

        /// <summary>
        /// Returns the rectangle of the first panel with the given layer, or `Rectangle.Empty` when
        /// the list is null or has no such layer.
        /// </summary>
        private static Rectangle GetLowerPanelRect(List<LowerPanelLayout> panels, WorkspaceIndicatorLayer layer)
        {
            if (panels == null)
                return Rectangle.Empty;

            for (var i = 0; i < panels.Count; i++)
            {
                if (panels[i].Layer == layer)
                    return panels[i].Rect;
            }

            return Rectangle.Empty;
        }

        /// <summary>
        /// Draws a square "scroll to end" button near the bottom right of the price scale, shown
        /// only when the last bar is not in view. The button rectangle is stored in
        /// `_scrollToTailButtonRect`. It is reset to `Rectangle.Empty` whenever the button is
        /// hidden, so an earlier position does not linger after the view reaches the end.
        /// </summary>
        private void DrawScrollToTailButton(Graphics g, Rectangle scaleRect, Rectangle lowerRect, int visibleEnd)
        {
            if (_grafik == null || _grafik.BarSayisi == 0)
            {
                _scrollToTailButtonRect = Rectangle.Empty;
                return;
            }

            var totalCount = GetEffectiveTotalCount(_grafik.BarSayisi);
            // `visibleEnd` at or past the last effective index means the end is already on screen,
            // so no button is drawn.
            if (visibleEnd >= totalCount - 1)
            {
                _scrollToTailButtonRect = Rectangle.Empty;
                return;
            }

            const int size = 28;
            const int margin = 6;
            var x = scaleRect.Right - size - margin;
            // Place the button 8 px above the lower panel, but never closer than 8 px below the
            // top of the scale area.
            var y = Math.Max(scaleRect.Top + 8, lowerRect.Top - size - 8);
            _scrollToTailButtonRect = new Rectangle(x, y, size, size);

            var border = (_theme == WorkspaceTheme.Elite)
                ? Color.FromArgb(210, 210, 210)
                : Color.FromArgb(110, 110, 110);
            var fill = (_theme == WorkspaceTheme.Elite)
                ? Color.FromArgb(235, 42, 49, 61)
                : Color.FromArgb(245, 245, 245);
            var text = (_theme == WorkspaceTheme.Elite)
                ? Color.White
                : Color.FromArgb(48, 48, 48);

            using (var fillBrush = new SolidBrush(fill))
            using (var borderPen = new Pen(border, 1f))
            using (var font = new Font("Segoe UI Symbol", 10f, FontStyle.Bold))
            using (var textBrush = new SolidBrush(text))
            {
                g.FillRectangle(fillBrush, _scrollToTailButtonRect);
                g.DrawRectangle(borderPen, _scrollToTailButtonRect);

                var symbol = "\u00BB";
                var textSize = g.MeasureString(symbol, font);
                // Centre the » glyph inside the 28 px square using its measured size, then nudge
                // it up 1 px.
                var symbolX = _scrollToTailButtonRect.Left + (_scrollToTailButtonRect.Width - textSize.Width) * 0.5f;
                var symbolY = _scrollToTailButtonRect.Top + (_scrollToTailButtonRect.Height - textSize.Height) * 0.5f - 1f;
                g.DrawString(symbol, font, textBrush, symbolX, symbolY);
            }

            // The tooltip is drawn only while the mouse point is set and inside the button.
            if (_mousePoint != Point.Empty && _scrollToTailButtonRect.Contains(_mousePoint))
            {
                using (var tooltipFont = new Font("Segoe UI", 8f, FontStyle.Bold))
                using (var tooltipFill = new SolidBrush((_theme == WorkspaceTheme.Elite)
                    ? Color.FromArgb(230, 36, 42, 52)
                    : Color.FromArgb(250, 245, 245, 245)))
                using (var tooltipText = new SolidBrush((_theme == WorkspaceTheme.Elite)
                    ? Color.White
                    : Color.FromArgb(48, 48, 48)))
                using (var tooltipBorder = new Pen((_theme == WorkspaceTheme.Elite)
                    ? Color.FromArgb(190, 200, 210)
                    : Color.FromArgb(150, 150, 150), 1f))
                {
                    const string tooltip = "Sağa kaydır";
                    var tooltipSize = g.MeasureString(tooltip, tooltipFont);
                    // The tooltip goes to the upper left of the button. It is pushed right to stay
                    // inside the scale area, and moved below the button if there is no room above.
                    var tooltipX = _scrollToTailButtonRect.Left - tooltipSize.Width - 14f;
                    var tooltipY = _scrollToTailButtonRect.Top - tooltipSize.Height - 8f;
                    if (tooltipX < scaleRect.Left + 6f)
                        tooltipX = scaleRect.Left + 6f;
                    if (tooltipY < scaleRect.Top + 6f)
                        tooltipY = _scrollToTailButtonRect.Bottom + 8f;

                    var tooltipRect = new RectangleF(tooltipX, tooltipY, tooltipSize.Width + 12f, tooltipSize.Height + 6f);
                    g.FillRectangle(tooltipFill, tooltipRect);
                    g.DrawRectangle(tooltipBorder, tooltipRect.X, tooltipRect.Y, tooltipRect.Width, tooltipRect.Height);
                    g.DrawString(tooltip, tooltipFont, tooltipText, tooltipRect.Left + 6f, tooltipRect.Top + 2f);
                }
            }
        }

        /// <summary>
        /// Restores the initial zoom and scroll: future bars clamped to 0..1000, visible count
        /// clamped to at least 30, and the view aligned so the last effective bar is the right
        /// edge. Price pan, price zoom and hover are also reset. With 20 bars and an initial count
        /// of 100, the count becomes Max(30, 20) = 30 and the start Max(0, 20 - 30) = 0.
        /// </summary>
        private void ResetViewportToInitial()
        {
            if (_grafik == null || _grafik.BarSayisi == 0)
                return;

            _futureBars = Math.Max(0, Math.Min(1000, _initialFutureBars));
            var totalCount = GetEffectiveTotalCount(_grafik.BarSayisi);
            _visibleCount = Math.Max(30, Math.Min(_initialVisibleCount, totalCount));
            _visibleStart = Math.Max(0, totalCount - _visibleCount);
            _pricePanOffset = 0f;
            _priceScaleZoom = 1f;
            _hoverIndex = null;
            Invalidate();
            OnFutureBarsChanged();
        }

        /// <summary>
        /// Same reset as `ResetViewportToInitial`, except the start comes from
        /// `GetMaxVisibleStart`, which places the view at the furthest start position allowed
        /// instead of total minus visible count.
        /// </summary>
        private void ResetViewportToInitialWithTailGap()
        {
            if (_grafik == null || _grafik.BarSayisi == 0)
                return;

            _futureBars = Math.Max(0, Math.Min(1000, _initialFutureBars));
            var totalCount = GetEffectiveTotalCount(_grafik.BarSayisi);
            _visibleCount = Math.Max(30, Math.Min(_initialVisibleCount, totalCount));
            _visibleStart = GetMaxVisibleStart(totalCount);
            _pricePanOffset = 0f;
            _priceScaleZoom = 1f;
            _hoverIndex = null;
            Invalidate();
            OnFutureBarsChanged();
        }

        /// <summary>
        /// Resets the time scale to 150 visible bars, or to all bars when there are fewer (but at
        /// least 30), scrolls to the furthest start, and resets price pan and zoom. Unlike the
        /// other resets, it also raises `OnVisibleCountChanged`, before `OnFutureBarsChanged`.
        /// </summary>
        private void ResetTimeScaleToZoom150()
        {
            if (_grafik == null || _grafik.BarSayisi == 0)
                return;

            var totalCount = GetEffectiveTotalCount(_grafik.BarSayisi);
            _visibleCount = Math.Max(30, Math.Min(150, totalCount));
            _futureBars = Math.Max(0, Math.Min(1000, _initialFutureBars));
            _visibleStart = GetMaxVisibleStart(totalCount);
            _pricePanOffset = 0f;
            _priceScaleZoom = 1f;
            _hoverIndex = null;
            Invalidate();
            OnVisibleCountChanged();
            OnFutureBarsChanged();
        }

        /// <summary>
        /// Draws the TrendYon histogram on the fixed -20..120 scale. Each bar is a thin body from
        /// the zero row to its `hh` value, placed about 20% into the bar slot. Where `Buy` is at
        /// least 100, a wider blue column fills from zero up to the 100 row. After the bars it
        /// draws the `cc` line, the markers when the `TrendYon_isaretAcKapa` setting is on, and the
        /// last-state label. With a bar width of 10, the body starts 2 px into the slot and is 2.6
        /// px wide, and the Buy column starts at 4.4 px and is 4.2 px wide.
        /// </summary>
        private void DrawTrendYonPanel(Graphics g, Rectangle rect, int visibleEnd)
        {
            if (_trendYon == null || _trendYon.hh == null || _trendYon.hh.Count == 0)
                return;

            // Width of one bar slot; bars are placed by their offset from `_visibleStart`, so
            // index `_visibleStart` sits at the panel's left edge.
            var barWidth = rect.Width / (float)_visibleCount;
            var threshold = MapTrendYonValueToY(100f, rect);
            var zero = MapTrendYonValueToY(0f, rect);
            DrawTrendYonGuides(g, rect);

            for (var i = _visibleStart; i <= visibleEnd && i < _trendYon.hh.Count; i++)
            {
                var value = _trendYon.hh[i];
                var x = rect.Left + (i - _visibleStart) * barWidth;
                var y = MapTrendYonValueToY(value, rect);
                var colorBrush = GetTrendYonHistogramColor(i);

                using (var brush = new SolidBrush(colorBrush))
                {
                    var bodyX = x + Math.Max(0.5f, barWidth * 0.2f);
                    var bodyWidth = Math.Max(1.8f, barWidth * 0.26f);
                    var top = Math.Min(zero, y);
                    // A minimum height of 1 px keeps zero values visible as a thin line.
                    var height = Math.Max(1f, Math.Abs(y - zero));
                    g.FillRectangle(brush, bodyX, top, bodyWidth, height);
                }

                if (_trendYon.Buy != null && i < _trendYon.Buy.Count && _trendYon.Buy[i] >= 100f)
                {
                    var buyable = Color.FromArgb(32, 76, 255);
                    using (var buyableBrush = new SolidBrush(buyable))
                    {
                        var readyX = x + Math.Max(0.5f, barWidth * 0.44f);
                        var readyWidth = Math.Max(3.2f, barWidth * 0.42f);
                        g.FillRectangle(buyableBrush, readyX, threshold, readyWidth, Math.Max(1f, zero - threshold));
                    }
                }
            }

            // The line is drawn after the bars so it stays on top of them.
            DrawTrendYonLine(g, rect, _trendYon.cc, visibleEnd);

            if (Settings.Default.TrendYon_isaretAcKapa)
                DrawTrendYonMarkersV2(g, rect, visibleEnd);

            DrawTrendYonLastState(g, rect, visibleEnd);
        }

        private void DrawTrendYonGuides(Graphics g, Rectangle rect)
        {
        }

        /// <summary>
        /// Draws a polyline through the centres of consecutive visible bars, with each segment
        /// coloured by `GetTrendYonLineColor` for its right-hand bar. The first segment starts at
        /// bar max(`_visibleStart` + 1, 1), so `values[i - 1]` is never read at a negative index.
        /// </summary>
        private void DrawTrendYonLine(Graphics g, Rectangle rect, List<float> values, int visibleEnd)
        {
            if (values == null || values.Count <= 1)
                return;

            var barWidth = rect.Width / (float)_visibleCount;
            for (var i = Math.Max(_visibleStart + 1, 1); i <= visibleEnd && i < values.Count; i++)
            {
                // Centre of bar i-1: its offset i-1-start plus half a slot, written as
                // i-start-0.5.
                var previousCenter = rect.Left + (i - _visibleStart - 0.5f) * barWidth;
                var currentCenter = rect.Left + (i - _visibleStart + 0.5f) * barWidth;
                var previousY = MapTrendYonValueToY(values[i - 1], rect);
                var currentY = MapTrendYonValueToY(values[i], rect);
                using (var pen = new Pen(GetTrendYonLineColor(i), 1.6f))
                    g.DrawLine(pen, previousCenter, previousY, currentCenter, currentY);
            }
        }

        /// <summary>
        /// Draws text-glyph markers for each visible bar from the string states in `trendyonnedir`.
        /// Up arrows go near the bottom of the scale and down arrows near the top; a "KARARSIZ"
        /// state gets a circular arrow. Blank or unrecognised states draw nothing. The glyph is
        /// shifted 4 px left of the bar centre.
        /// </summary>
        private void DrawTrendYonMarkers(Graphics g, Rectangle rect, int visibleEnd)
        {
            var barWidth = rect.Width / (float)_visibleCount;
            using (var markerFont = new Font("Segoe UI Symbol", 7.5f, FontStyle.Bold))
            {
                for (var i = _visibleStart; i <= visibleEnd && i < _trendYon.trendyonnedir.Count; i++)
                {
                    var state = _trendYon.trendyonnedir[i] ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(state))
                        continue;
                    var x = rect.Left + (i - _visibleStart + 0.5f) * barWidth - 4f;

                    if (state == "BO\u011eA" || state == "Yeni BO\u011eA")
                    {
                        using (var brush = new SolidBrush(Color.Lime))
                            g.DrawString("\u25B2", markerFont, brush, x, MapTrendYonValueToY(2f, rect));
                    }
                    else if (state == "AYI" || state == "Yeni AYI")
                    {
                        using (var brush = new SolidBrush(Color.Red))
                            g.DrawString("\u25BC", markerFont, brush, x, MapTrendYonValueToY(96f, rect));
                    }
                    else if (state == "BO\u011eA A\u015eIRI ALI\u015e")
                    {
                        using (var brush = new SolidBrush(Color.Orange))
                            g.DrawString("\u25B2", markerFont, brush, x, MapTrendYonValueToY(96f, rect));
                    }
                    else if (state == "AYI A\u015eIRI SATI\u015e")
                    {
                        using (var brush = new SolidBrush(Color.FromArgb(32, 76, 255)))
                            g.DrawString("\u25B2", markerFont, brush, x, MapTrendYonValueToY(2f, rect));
                    }
                    else if (state.Contains("KARARSIZ"))
                    {
                        using (var brush = new SolidBrush(Color.Aqua))
                            g.DrawString("\u21BA", markerFont, brush, x, MapTrendYonValueToY(4f, rect));
                    }
                }
            }
        }

        /// <summary>
        /// Draws shape markers from the numeric state codes. Codes 1, 2 and 4 are upward triangles
        /// whose tips sit at value -5 (lime, lime, orange). Codes 5, 6 and 8 are downward triangles
        /// whose tips sit at value 110 (red, red, blue). Codes 3 and 7 are aqua glyphs offset 0.7
        /// marker sizes inward from the 110 and -5 rows. Any other code draws nothing. The marker
        /// size is 70% of the bar width but at least 6 px.
        /// </summary>
        private void DrawTrendYonMarkersV2(Graphics g, Rectangle rect, int visibleEnd)
        {
            if (_trendYon == null || _trendYon.trendyonnedirnumber == null || _trendYon.trendyonnedirnumber.Count == 0)
                return;

            var barWidth = rect.Width / (float)_visibleCount;
            var markerSize = Math.Max(6f, barWidth * 0.7f);

            for (var i = _visibleStart; i <= visibleEnd && i < _trendYon.trendyonnedirnumber.Count; i++)
            {
                var markerCenterX = rect.Left + (i - _visibleStart + 0.5f) * barWidth;
                // The stored state is converted to an int so it can be matched against the integer
                // codes in the switch.
                var code = Convert.ToInt32(_trendYon.trendyonnedirnumber[i]);
                switch (code)
                {
                    case 1:
                    case 2:
                        DrawTriangleMarker(g, Color.Lime, markerCenterX, MapTrendYonMarkerY(-5f, rect), markerSize, true);
                        break;
                    case 3:
                        DrawTrendYonGlyphMarker(g, "⤵", Color.Aqua, markerCenterX, MapTrendYonMarkerY(110f, rect) - markerSize * 0.70f, markerSize * 1.05f);
                        break;
                    case 7:
                        DrawTrendYonGlyphMarker(g, "⤴´", Color.Aqua, markerCenterX, MapTrendYonMarkerY(-5f, rect) + markerSize * 0.70f, markerSize * 1.05f);
                        break;
                    case 4:
                        DrawTriangleMarker(g, Color.Orange, markerCenterX, MapTrendYonMarkerY(-5f, rect), markerSize, true);
                        break;
                    case 5:
                    case 6:
                        DrawTriangleMarker(g, Color.Red, markerCenterX, MapTrendYonMarkerY(110f, rect), markerSize, false);
                        break;
                    case 8:
                        DrawTriangleMarker(g, Color.FromArgb(32, 76, 255), markerCenterX, MapTrendYonMarkerY(110f, rect), markerSize, false);
                        break;
                }
            }
        }

        /// <summary>
        /// Fills a triangle whose tip is at (`centerX`, `anchorY`). An upward triangle has its base
        /// `size` pixels below the tip and a downward one has it `size` pixels above, so the tip
        /// always touches the anchor row. The base is `size` wide.
        /// </summary>
        private static void DrawTriangleMarker(Graphics g, Color color, float centerX, float anchorY, float size, bool upward)
        {
            var half = size * 0.5f;
            PointF[] points = upward
                ? new[]
                {
                    new PointF(centerX, anchorY),
                    new PointF(centerX - half, anchorY + size),
                    new PointF(centerX + half, anchorY + size)
                }
                : new[]
                {
                    new PointF(centerX, anchorY),
                    new PointF(centerX - half, anchorY - size),
                    new PointF(centerX + half, anchorY - size)
                };

            using (var brush = new SolidBrush(color))
                g.FillPolygon(brush, points);
        }

        /// <summary>
        /// Fills a diamond whose four corners are half of `size` from the centre, horizontally and
        /// vertically.
        /// </summary>
        private static void DrawDiamondMarker(Graphics g, Color color, float centerX, float centerY, float size)
        {
            var half = size * 0.5f;
            PointF[] points =
            {
                new PointF(centerX, centerY - half),
                new PointF(centerX + half, centerY),
                new PointF(centerX, centerY + half),
                new PointF(centerX - half, centerY)
            };

            using (var brush = new SolidBrush(color))
                g.FillPolygon(brush, points);
        }

        /// <summary>
        /// Draws a glyph centred on (`centerX`, `centerY`) using a pixel-sized font of at least 7
        /// px, so `size` maps directly to screen pixels whatever the DPI.
        /// </summary>
        private static void DrawTrendYonGlyphMarker(Graphics g, string glyph, Color color, float centerX, float centerY, float size)
        {
            using (var font = new Font("Segoe UI Symbol", Math.Max(7f, size), FontStyle.Bold, GraphicsUnit.Pixel))
            using (var brush = new SolidBrush(color))
            using (var format = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            })
            {
                g.DrawString(glyph, font, brush, new PointF(centerX, centerY), format);
            }
        }

        /// <summary>
        /// Writes "{count} Bardir {state}" for the last visible bar in the state's colour,
        /// right-aligned near the top of the panel at the value-112 row. The count comes from
        /// `sayac` and is 0 when that series is missing or too short. A blank state writes nothing.
        /// </summary>
        private void DrawTrendYonLastState(Graphics g, Rectangle rect, int visibleEnd)
        {
            // Use the visible end, or the last state when the view extends past the data; a
            // negative result (empty state list) returns early.
            var idx = Math.Min(visibleEnd, _trendYon.trendyonnedir.Count - 1);
            if (idx < 0)
                return;

            var state = _trendYon.trendyonnedir[idx] ?? string.Empty;
            var bars = _trendYon.sayac != null && idx < _trendYon.sayac.Count ? _trendYon.sayac[idx] : 0;
            var text = string.IsNullOrWhiteSpace(state) ? string.Empty : string.Format("{0} Bardir {1}", bars, state);
            if (string.IsNullOrWhiteSpace(text))
                return;

            using (var font = new Font("Segoe UI", 8.5f, FontStyle.Bold))
            using (var brush = new SolidBrush(GetTrendYonStateColorSafe(state)))
            {
                var size = g.MeasureString(text, font);
                var x = Math.Max(rect.Left + 6f, rect.Right - size.Width - 8f);
                var y = MapTrendYonValueToY(112f, rect);
                g.DrawString(text, font, brush, x, y);
            }
        }

        /// <summary>
        /// Maps a TrendYon value onto the panel with -20 at the bottom and 120 at the top, clamping
        /// first so out-of-range values stay inside the panel. For example, value 50 in a panel
        /// with bottom 200 and height 140 gives ratio (50 + 20) / 140 = 0.5 and y = 200 - 70 = 130.
        /// </summary>
        private float MapTrendYonValueToY(float value, Rectangle rect)
        {
            var clamped = Math.Max(-20f, Math.Min(120f, value));
            var ratio = (clamped - (-20f)) / 140f;
            return rect.Bottom - (ratio * rect.Height);
        }

        /// <summary>
        /// Same -20..120 mapping as `MapTrendYonValueToY` but without clamping, so marker anchors
        /// outside that range are placed above or below the panel instead of being pulled to its
        /// edge.
        /// </summary>
        private float MapTrendYonMarkerY(float value, Rectangle rect)
        {
            var ratio = (value - (-20f)) / 140f;
            return rect.Bottom - (ratio * rect.Height);
        }
    }
}
