/*
 * Turns mouse input into chart viewport changes and bar picks, and supplies the colours, number
 * formats and price-to-pixel mapping that the chart's painting uses. MouseDown arms a drag or
 * records a two-click bar pick. MouseMove turns a drag into a horizontal bar pan or a vertical
 * price pan once it passes 4 pixels, and MouseUp ends it. MouseWheel zooms either the price scale
 * or the bar count around the cursor. These handlers share _visibleStart, _visibleCount and
 * _futureBars, and their bounds come from GetEffectiveTotalCount, so bars after a replay cutoff
 * are out of reach for panning, zooming and hovering. TradeWorkspaceSnapshot bundles chart data,
 * indicator results and view settings, including the replay cutoff.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using ideal;
using ideal.Indikatorler;
using ideal.Models;
using Newtonsoft.Json;

namespace ideal.TradeWorkspace
{
    public sealed partial class AdvancedChartControl : Control
    {
        /// <summary>
        /// Records the cursor, may turn a replay-mode press into a pan, chooses a pan direction or
        /// applies the current pan, then refreshes the hover index and repaints.
        /// </summary>
        private void AdvancedChartControl_MouseMove(object sender, MouseEventArgs e)
        {
            // DrawSelectionHint positions its label from _mousePoint, and treats Point.Empty there
            // as no position yet.
            _mousePoint = e.Location;

            // Replay seçim modundayken sol tuş basılıyken başlayan mouse hareketi, gerçek bir pan niyetine dönüşür
            if (_replaySelectionArmed && (Control.MouseButtons & MouseButtons.Left) == MouseButtons.Left && !_dragging && _replaySelectionDownPoint != Point.Empty)
            {
                // Movement is measured from where the replay-mode press happened, not from the
                // previous move event, so a slow drag still adds up past the threshold.
                int distX = Math.Abs(e.X - _replaySelectionDownPoint.X);
                int distY = Math.Abs(e.Y - _replaySelectionDownPoint.Y);

                // Past 4 pixels on either axis the press becomes a pan and captures the same
                // anchors MouseDown sets for a normal press. The pending bar candidate is dropped,
                // so the next click starts the two-click pick over.
                if (distX > 4 || distY > 4)
                {
                    _dragging = true;
                    _dragStartX = e.X;
                    _dragVisibleStart = _visibleStart;
                    _dragStartPoint = e.Location;
                    _dragStartPriceOffset = _pricePanOffset;
                    _dragStartPriceRange = GetCurrentVisiblePriceRange();
                    _dragMode = PanMode.None;
                    _replaySelectionPendingIndex = null;
                }
            }

            if (_dragging)
            {
                if (_dragMode == PanMode.None)
                {
                    // Direction is chosen once per drag: while _dragMode is None it is picked as
                    // soon as the cursor is more than 4 pixels from the press point, and it is
                    // kept until MouseUp.
                    int deltaX = Math.Abs(e.X - _dragStartPoint.X);
                    int deltaY = Math.Abs(e.Y - _dragStartPoint.Y);

                    Rectangle volumeRect, mainRect, priceRect, timeRect;
                    int g, f2;
                    GetLayoutRects(out volumeRect, out mainRect, out priceRect, out timeRect, out g, out f2);
                    // A drag that starts inside priceRect always pans vertically, whatever its
                    // direction.
                    bool isTimeScaleArea = priceRect.Contains(_dragStartPoint);

                    if (deltaX > 4 || deltaY > 4) // Small threshold to detect drag direction
                    {
                        // Ties go horizontal, because deltaY must be strictly larger than deltaX;
                        // a 6 by 6 pixel move pans bars.
                        _dragMode = isTimeScaleArea || deltaY > deltaX ? PanMode.Vertical : PanMode.Horizontal;
                    }
                }

                if (_dragMode == PanMode.Horizontal)
                {
                    // Bar width is the plot width (control width minus the price scale and a 20
                    // pixel margin) divided by the visible count. For example, 800 pixels over 100
                    // bars is 8 pixels per bar, so dragging right by 40 pixels gives deltaBars 5
                    // and moves the window 5 bars earlier.
                    float barWidth = Math.Max(1f, Width - PriceScaleWidth - 20) / Math.Max(1, _visibleCount);
                    int deltaBars = (int)Math.Round((e.X - _dragStartX) / barWidth);
                    int newStart = _dragVisibleStart - deltaBars;
                    int maxStart = GetMaxVisibleStart(GetEffectiveTotalCount(_grafik.BarSayisi));

                    // Dragging past the newest allowed start turns the excess into empty future
                    // slots on the right, capped at 150, and raises FutureBarsChanged. maxStart is
                    // recomputed because it includes _futureBars.
                    if (newStart > maxStart)
                    {
                        int overDrag = newStart - maxStart;
                        int newFuture = Math.Max(0, Math.Min(150, _futureBars + overDrag));
                        if (newFuture != _futureBars)
                        {
                            _futureBars = newFuture;
                            OnFutureBarsChanged();
                            maxStart = GetMaxVisibleStart(GetEffectiveTotalCount(_grafik.BarSayisi));
                        }
                    }

                    // The start is clamped to 0..maxStart, so dragging beyond the future-slot cap
                    // stops at the edge.
                    _visibleStart = Math.Max(0, Math.Min(newStart, maxStart));
                }
                else if (_dragMode == PanMode.Vertical)
                {
                    Rectangle volumeRect, mainRect, priceRect, timeRect;
                    int h, f1;
                    GetLayoutRects(out mainRect, out volumeRect, out priceRect, out timeRect, out h, out f1);
                    
                    // The shift is the drag distance as a share of mainRect's height, times the
                    // price range captured at press time. For example, 100 pixels on a 400 pixel
                    // area with a range of 20 shifts the offset by 5. Using the captured range
                    // keeps the pixel-to-price ratio fixed for the whole drag.
                    float deltaY = e.Y - _dragStartPoint.Y;
                    float pricePerPixel = (_dragStartPriceRange <= 0 || mainRect.Height <= 0) ? 0f : deltaY / Math.Max(1f, mainRect.Height) * _dragStartPriceRange;

                    // The offset is rebuilt from the press-time value on every move, not
                    // accumulated, so repeated move events do not compound.
                    _pricePanOffset = _dragStartPriceOffset + pricePerPixel;
                }
            }

            UpdateHoverIndex(e.Location);
            Invalidate();
        }

        /// <summary>
        /// Reacts only to left presses when bars exist. The scroll-to-tail button is checked first,
        /// then replay picking, then similarity picking; otherwise a pan is armed.
        /// </summary>
        private void AdvancedChartControl_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left || _grafik == null || _grafik.BarSayisi == 0)
            {
                return;
            }

            // X butonuna tıklama kontrolü
            if (_scrollToTailButtonRect.Contains(e.Location))
            {
                // A click on the tail button resets the viewport and starts no drag.
                ResetViewportToInitialWithTailGap();
                return;
            }

            if (_replaySelectionArmed)
            {
                // MouseMove uses this press point to turn the press into a pan if the cursor moves
                // more than 4 pixels with the button held.
                _replaySelectionDownPoint = e.Location;
                UpdateHoverIndex(e.Location);

                // A click that hits no bar leaves any existing candidate unchanged. A click on a
                // different bar than the candidate replaces the candidate rather than confirming.
                if (_hoverIndex.HasValue)
                {
                    // Kilit 1 - Tıklama ile part belirleme
                    if (_replaySelectionPendingIndex.HasValue &&
                        _replaySelectionPendingIndex.Value == _hoverIndex.Value)
                    {
                        // Kilit 2 — Tıklanan bar hâlâ imleç pozisyonunda: onaylandı
                        _replaySelectionArmed = false;
                        _replaySelectionPendingIndex = null;
                        ReplayCutoffIndex = _hoverIndex.Value;
                    }
                    else
                    {
                        // Kilit 1 — birinci tıklama: adaya al, henüz onaylama
                        _replaySelectionPendingIndex = _hoverIndex.Value;
                    }
                }
                Invalidate();
                return;
            }

            // Similarity picking uses the same two clicks on the same bar. MouseMove only promotes
            // replay presses to pans, so dragging in this mode does not pan.
            if (_similaritySelectionArmed)
            {
                _replaySelectionDownPoint = e.Location;
                UpdateHoverIndex(e.Location);

                if (_hoverIndex.HasValue)
                {
                    if (_similaritySelectionPendingIndex.HasValue &&
                        _similaritySelectionPendingIndex.Value == _hoverIndex.Value)
                    {
                        // SimilaritySelectionChanged fires only on the confirming second click,
                        // after the index is stored and the mode is disarmed.
                        SimilaritySelectionIndex = _hoverIndex.Value;
                        _similaritySelectionArmed = false;
                        _similaritySelectionPendingIndex = null;
                        SimilaritySelectionChanged?.Invoke(this, EventArgs.Empty);
                    }
                    else
                    {
                        _similaritySelectionPendingIndex = _hoverIndex.Value;
                    }
                }
                Invalidate();
                return;
            }

            // For a normal press, the drag anchors are recorded and the direction stays None until
            // MouseMove sees enough movement.
            _dragging = true;
            _dragStartX = e.X;
            _dragVisibleStart = _visibleStart;
            _dragStartPoint = e.Location;
            _dragStartPriceOffset = _pricePanOffset;
            // The price range is captured once here, so a vertical pan scales by the range that
            // was visible at press time.
            _dragStartPriceRange = GetCurrentVisiblePriceRange();
            _dragMode = PanMode.None;
        }

        private void AdvancedChartControl_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            // Clearing the press point also stops replay-press-to-pan promotion until the next
            // press.
            _dragging = false;
            _dragMode = PanMode.None;
            _replaySelectionDownPoint = Point.Empty;
        }

        private void AdvancedChartControl_MouseWheel(object sender, MouseEventArgs e)
        {
            if (_grafik == null || _grafik.BarSayisi == 0)
            {
                return;
            }

            // if mouse is over the Price Scale, adjust its zoom
            Rectangle volumeRect, mainRect, priceRect, timeRect;
            int f4, f3;
            GetLayoutRects(out volumeRect, out mainRect, out priceRect, out timeRect, out f4, out f3);

            // The wheel over the price scale zooms prices only. Scrolling up multiplies
            // _priceScaleZoom by 0.85 and scrolling down by 1.15, kept within 0.1..10, and the bar
            // window is left alone.
            if (priceRect.Contains(e.Location))
            {
                float factor = e.Delta > 0 ? _priceScaleZoom * 0.85f : _priceScaleZoom * 1.15f;
                _priceScaleZoom = Math.Max(0.1f, Math.Min(10f, factor));
                Invalidate();
                return;
            }

            int effectiveTotal = GetEffectiveTotalCount(_grafik.BarSayisi);
            int oldVisibleCount = _visibleCount;
            // Each notch changes the bar count by 12, with a floor of 30 when zooming in and a
            // ceiling of the effective total when zooming out. If the count ends up unchanged,
            // nothing else is updated and no event is raised.
            _visibleCount = e.Delta > 0 ? Math.Max(30, _visibleCount - 12) : Math.Min(effectiveTotal, _visibleCount + 12);

            if (_visibleCount == oldVisibleCount)
            {
                return;
            }

            // The bar under the cursor stays under it. With an 800 pixel plot and 100 bars, a
            // cursor at X 410 is bar start+50 at 0.5 of the width, so zooming in to 88 bars gives
            // a new start of that bar minus 44. The 10 subtracted from X is the same left margin
            // UpdateHoverIndex uses.
            float oldBarWidth = Math.Max(1f, Width - PriceScaleWidth - 20) / Math.Max(1, oldVisibleCount);
            int mouseBarIndex = _visibleStart + (int)((e.X - 10) / Math.Max(1f, oldBarWidth));
            float anchorRatio = (e.X - 10) / Math.Max(1f, Width - PriceScaleWidth - 20);
            _visibleStart = mouseBarIndex - (int)(_visibleCount * anchorRatio);

            // Zooming in removes 2 future slots and zooming out adds 2, kept within 0..1000. The
            // start is clamped afterwards because the maximum start depends on both the count and
            // the future slots.
            _futureBars = Math.Max(0, Math.Min(1000, _futureBars + (e.Delta > 0 ? -2 : 2)));
            _visibleStart = Math.Max(0, Math.Min(_visibleStart, GetMaxVisibleStart(effectiveTotal)));
            UpdateHoverIndex(e.Location);
            // Both change events are raised on every zoom step that changed the count, even if
            // _futureBars stayed the same.
            OnVisibleCountChanged();
            OnFutureBarsChanged();
            Invalidate();
        }

        private void AdvancedChartControl_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (_grafik == null || _grafik.BarSayisi == 0)
            {
                return;
            }

            Rectangle volumeRect, mainRect, priceRect, timeRect;
            int f4, f3;
            GetLayoutRects(out volumeRect, out mainRect, out priceRect, out timeRect, out f4, out f3);

            // Only the price scale and the time axis respond. The time axis calls
            // ResetTimeScaleToZoom150, the price scale resets the viewport to its tail view, and
            // anywhere else the handler returns without repainting.
            bool isChartArea = priceRect.Contains(e.Location) || timeRect.Contains(e.Location);

            if (!isChartArea)
            {
                return; // Ignore double clicks in empty lower panels
            }

            if (timeRect.Contains(e.Location))
            {
                ResetTimeScaleToZoom150();
            }
            else
            {
                ResetViewportToInitialWithTailGap();
            }

            Invalidate();
        }

        private void OnVisibleCountChanged()
        {
            VisibleCountChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnFutureBarsChanged()
        {
            FutureBarsChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Maps an X coordinate to a bar index using the same 10 pixel margin and bar width as
        /// panning and zooming. HoverIndexChanged is raised only when the result differs from the
        /// previous value.
        /// </summary>
        private void UpdateHoverIndex(Point location)
        {
            int? previous = _hoverIndex;

            if (_grafik == null || _grafik.BarSayisi == 0)
            {
                _hoverIndex = null;
                if (previous != _hoverIndex)
                {
                    HoverIndexChanged?.Invoke(this, EventArgs.Empty);
                }
                return;
            }

            float barWidth = Math.Max(1f, Width - PriceScaleWidth - 20) / Math.Max(1, _visibleCount);
            int hovered = _visibleStart + (int)((location.X - 10) / Math.Max(1f, barWidth));
            // The last hoverable bar is the end of the visible window, further limited by the
            // effective total and by the replay cutoff.
            int visibleEnd = Math.Min(GetEffectiveTotalCount(_grafik.BarSayisi) - 1, _visibleStart + _visibleCount - 1);
            if (_replayCutoffIndex.HasValue)
                visibleEnd = Math.Min(visibleEnd, _replayCutoffIndex.Value);
            // Positions in the empty future area snap to the last real bar instead of clearing.
            // With visibleEnd 199 and 10 future slots, a computed 205 gives 199 while 215 gives
            // null, and indexes before _visibleStart also give null.
            if (hovered < _visibleStart || hovered > visibleEnd + _futureBars)
            {
                _hoverIndex = null;
                if (previous != _hoverIndex)
                {
                    HoverIndexChanged?.Invoke(this, EventArgs.Empty);
                }
                return;
            }

            _hoverIndex = Math.Max(_visibleStart, Math.Min(hovered, visibleEnd));
            if (previous != _hoverIndex)
            {
                HoverIndexChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Returns the furthest start index, which lets the window run past the last bar by
        /// _futureBars empty slots; 500 bars, 100 visible and 10 future slots give 410, and the
        /// result is never negative.
        /// </summary>
        private int GetMaxVisibleStart(int totalCount)
        {
            return Math.Max(0, totalCount - _visibleCount + _futureBars);
        }

        /// <summary>
        /// Barlar seçilen tarihi geçemeyecek şekilde viewport'u düzelt.
        /// Replay cutoff aktifken sona erişimi kilitler.
        /// </summary>
        private void ClampViewportToReplayCutoff(bool followCutoff = false)
        {
            // Does nothing when there is no cutoff or no bars.
            if (!_replayCutoffIndex.HasValue || _grafik == null || _grafik.BarSayisi == 0)
                return;

            int effectiveTotal = GetEffectiveTotalCount(_grafik.BarSayisi);
            // The visible count is capped to the bars up to the cutoff but never drops below 30,
            // even when fewer bars remain.
            _visibleCount = Math.Max(30, Math.Min(_visibleCount, effectiveTotal));

            if (followCutoff)
            {
                // With followCutoff, the cutoff bar sits near the right edge. The gap is at least
                // DefaultFutureBars slots, grows to a fifth of the visible count, and stops at 50
                // unless DefaultFutureBars is larger. With 100 visible and DefaultFutureBars at
                // most 20, the cutoff bar lands 20 slots from the right. This start is not clamped
                // by GetMaxVisibleStart.
                int extraRight = Math.Max(DefaultFutureBars, Math.Min(50, Math.Max(DefaultFutureBars, _visibleCount / 5)));
                _visibleStart = Math.Max(0, _replayCutoffIndex.Value - _visibleCount + 1 + extraRight);
                return;
            }

            // Without followCutoff, the current start is only pulled back inside the range allowed
            // by the cutoff-limited total.
            _visibleStart = Math.Max(0, Math.Min(_visibleStart, GetMaxVisibleStart(effectiveTotal)));
        }

        /// <summary>
        /// Returns the start that puts the final bars flush against the right edge, with no future
        /// slots.
        /// </summary>
        private int GetTailVisibleStart(int totalCount)
        {
            return Math.Max(0, totalCount - _visibleCount);
        }

        private int GetEffectiveTotalCount(int totalCount)
        {
            // Replay cutoff varsa, görünür toplam bar sayısı cutoff ile sınırla.
            if (!_replayCutoffIndex.HasValue)
                return totalCount;

            // A cutoff at index 99 with 500 bars gives 100, so every caller treats bars after the
            // cutoff as absent.
            return Math.Max(0, Math.Min(totalCount, _replayCutoffIndex.Value + 1));
        }

        private void DrawSelectionHint(Graphics g, Rectangle chartRect, int visibleEnd)
        {
            // The label shows while replay or similarity picking is armed, or while a cutoff is
            // active. Armed replay text takes precedence over similarity text, which takes
            // precedence over the remaining-bars count.
            if (!_replaySelectionArmed && !_replayCutoffIndex.HasValue && !_similaritySelectionArmed) return;

            using (var font = new Font("Segoe UI", 7.5f, FontStyle.Bold))
            using (var bgBrush = new SolidBrush(Color.FromArgb(220, 0, 122, 255)))
            using (var textBrush = new SolidBrush(Color.White))
            {
                string text;
                if (_replaySelectionArmed)
                {
                    text = "Replay: Mouse ile 2 kere tıklayarak ,Baslangic bari seciniz";
                }
                else if (_similaritySelectionArmed)
                {
                    text = "Seçilen Barı Tara: Mouse ile 2 kere tıklayarak, kriter bilgisi alınacak barı seçiniz";
                }
                else
                {
                    text = GetReplayRemainingText(visibleEnd);
                }

                var size = g.MeasureString(text, font);
                // The label sits 16 pixels right of the cursor and just above it, kept inside
                // chartRect. Before the mouse has moved, it goes near the top-left corner.
                float x = _mousePoint != Point.Empty ?
                    Math.Min(chartRect.Right - size.Width - 12, Math.Max(chartRect.Left + 8, _mousePoint.X + 16)) :
                    chartRect.Left + 10;
                float y = _mousePoint != Point.Empty ?
                    Math.Min(chartRect.Bottom - size.Height - 10, Math.Max(chartRect.Top + 8, _mousePoint.Y - size.Height - 10)) :
                    chartRect.Top + 8;
                var rect = new RectangleF(x, y, size.Width + 12, size.Height + 6);
                g.FillRectangle(bgBrush, rect);
                g.DrawString(text, font, textBrush, rect.Left + 6, rect.Top + 2);
            }
        }

        private string GetReplayRemainingText(int visibleEnd)
        {
            // Counts from _replaySourceBarCount when it is set, otherwise from the loaded bars;
            // 1000 source bars with a cutoff at 799 leave 200.
            int sourceCount = _replaySourceBarCount > 0 ? _replaySourceBarCount : (_grafik != null ? _grafik.BarSayisi : 0);
            int effectiveEnd = _replayCutoffIndex.HasValue
                ? Math.Max(0, Math.Min(sourceCount > 0 ? sourceCount - 1 : visibleEnd, _replayCutoffIndex.Value))
                : visibleEnd;
            int remaining = Math.Max(0, sourceCount - (effectiveEnd + 1));
            return string.Format("Replay: {0} bar kaldı", remaining);
        }

        private Color GetAppBackColor()
        {
            // Each theme helper returns the light palette for White and the dark palette for any
            // other theme.
            return _theme == WorkspaceTheme.White ? Color.White : Color.FromArgb(17, 22, 29);
        }

        private Color GetChartPanelColor()
        {
            return _theme == WorkspaceTheme.White ? Color.White : Color.FromArgb(24, 28, 34);
        }

        private Color GetLowerPanelColor()
        {
            return GetChartPanelColor();
        }

        private Color GetGridColor()
        {
            return _theme == WorkspaceTheme.White ? Color.FromArgb(212, 216, 222) : Color.FromArgb(52, 61, 74);
        }

        private Color GetPrimaryTextColor()
        {
            return _theme == WorkspaceTheme.White ? Color.FromArgb(46, 52, 64) : Color.FromArgb(226, 232, 240);
        }

        private Color GetMutedTextColor()
        {
            return _theme == WorkspaceTheme.White ? Color.FromArgb(108, 117, 128) : Color.FromArgb(148, 163, 184);
        }

        private Color GetScaleTextColor()
        {
            return _theme == WorkspaceTheme.White ? Color.FromArgb(123, 132, 143) : Color.FromArgb(203, 213, 225);
        }

        private Color GetWickColor()
        {
            return _theme == WorkspaceTheme.White ? Color.FromArgb(150, 156, 166) : Color.FromArgb(148, 163, 184);
        }

        private Color GetCrosshairColor()
        {
            return _theme == WorkspaceTheme.White ? Color.FromArgb(130, 136, 145) : Color.FromArgb(148, 163, 184);
        }

        private Color GetInfoBackColor()
        {
            // The dark info background is partly transparent, with alpha 225.
            return _theme == WorkspaceTheme.White ? Color.FromArgb(242, 244, 247) : Color.FromArgb(225, 7, 12, 18);
        }

        private Color GetInfoBorderColor()
        {
            return _theme == WorkspaceTheme.White ? Color.FromArgb(201, 206, 214) : Color.FromArgb(71, 85, 105);
        }

        private Color GetPriceTagBackColor()
        {
            return _theme == WorkspaceTheme.White ? Color.FromArgb(59, 130, 246) : Color.FromArgb(34, 197, 94);
        }

        private Color GetPriceTagForeColor()
        {
            return _theme == WorkspaceTheme.White ? Color.White : Color.Black;
        }

        private Color GetPercentageChangeColor(float pctChange)
        {
            // Unlike the other colour helpers, this one tests for Dark explicitly, so any theme
            // other than Dark gets the light greens and reds.
            if (_theme == WorkspaceTheme.Dark)
            {
                if (pctChange > 0) return Color.FromArgb(46, 204, 113); // Emerald green
                if (pctChange < 0) return Color.FromArgb(255, 82, 111); // Crimson red
                return Color.FromArgb(148, 163, 184); // Slate default
            }
            else 
            {
                if (pctChange > 0) return Color.FromArgb(22, 163, 74);
                if (pctChange < 0) return Color.FromArgb(239, 68, 68);
                return Color.FromArgb(130, 136, 145);
            }
        }

        private Color GetLastPriceTagForeColor()
        {
            return Color.White;
        }

        private static void IncludeSeriesValue(List<float> values, int index, ref float minPrice, ref float maxPrice)
        {
            // Widens minPrice and maxPrice by one series value. Null lists, out-of-range indexes
            // and values that are NaN, infinite, zero or negative are skipped. The refs are only
            // compared against here and never reset, so they must already hold starting bounds.
            if (values == null || index < 0 || index >= values.Count)
            {
                return;
            }

            float value = values[index];
            if (!IsFinitePositive(value))
            {
                return;
            }

            minPrice = Math.Min(minPrice, value);
            maxPrice = Math.Max(maxPrice, value);
        }

         private static bool IsFinite(float value)
         {
             return !float.IsNaN(value) && !float.IsInfinity(value);
         }

         private static string FormatRawNumber(float value)
         {
             // Goes through decimal so the text has no exponent notation. Convert.ToDecimal keeps
             // at most seven significant digits of a float, the '#' digits drop trailing zeros,
             // and the current culture supplies the decimal separator.
             if (!IsFinite(value))
             {
                 return "-";
             }

             if (value == 0f)
             {
                 return "0";
             }

             return Convert.ToDecimal(value).ToString("0.###############################", CultureInfo.CurrentCulture);
         }

         private static int GetDecimalPlaces(float value)
         {
             // Counts the digits after the culture's decimal separator in the same text
             // FormatRawNumber builds. For example, 12.345f gives 3, and 1742f gives 0 because no
             // separator appears.
             if (!IsFinite(value))
             {
                 return 0;
             }

             decimal decimalValue = Convert.ToDecimal(value);
             string text = decimalValue.ToString("0.###############################", CultureInfo.CurrentCulture);
             int decimalSeparatorIndex = text.IndexOf(CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator, StringComparison.Ordinal);
             if (decimalSeparatorIndex < 0)
             {
                 return 0;
             }

             string decimals = text.Substring(decimalSeparatorIndex + CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator.Length);
             while (decimals.EndsWith("0", StringComparison.Ordinal))
             {
                 decimals = decimals.Substring(0, decimals.Length - 1);
             }

             return decimals.Length;
         }

        /// <summary>
        /// Fiyat ölçeği için ondalık hane sayısını son barın OHLC değerlerine göre hesapla.
        /// Son bardan sonuç çıkmazsa değer büyüklüğüne göre belirlenir.
        /// </summary>
        private int ResolveAdaptivePriceDecimals(float minPrice, float maxPrice, int visibleEnd)
        {
            // Uses the newest bar in C rather than visibleEnd, and takes the most decimals among
            // its open, high, low and close, capped at 8. For example, 48.9, 49.15, 48.7 and 48.93
            // give 2.
            int latestAvailableIndex = _grafik != null && _grafik.C != null && _grafik.C.Count > 0 ? _grafik.C.Count - 1 : -1;
            if (latestAvailableIndex >= 0)
            {
                int maxDecimals = 0;
                if (_grafik.O != null && _grafik.O.Count > latestAvailableIndex) maxDecimals = Math.Max(maxDecimals, GetDecimalPlaces(_grafik.O[latestAvailableIndex]));
                if (_grafik.H != null && _grafik.H.Count > latestAvailableIndex) maxDecimals = Math.Max(maxDecimals, GetDecimalPlaces(_grafik.H[latestAvailableIndex]));
                if (_grafik.L != null && _grafik.L.Count > latestAvailableIndex) maxDecimals = Math.Max(maxDecimals, GetDecimalPlaces(_grafik.L[latestAvailableIndex]));
                maxDecimals = Math.Max(maxDecimals, GetDecimalPlaces(_grafik.C[latestAvailableIndex]));

                // When the last bar holds only whole numbers the count is 0, and the decimals come
                // from the larger absolute bound of the range instead; a top price of 1742 gives 0
                // and 0.0123 gives 4.
                if (maxDecimals > 0)
                {
                    return Math.Min(maxDecimals, 8);
                }
            }

            float maxAbsValue = Math.Max(Math.Abs(minPrice), Math.Abs(maxPrice));
            return Math.Max(0, Math.Min(MagnitudeToDecimals(maxAbsValue), 8));
        }

        /// <summary>
        /// Tham değerin büyüklüğüne göre uygun ondalık hane sayısını döndür.
        /// Büyük değerlerde az, küçük değerlerde çok ondalık (ölçek okunurluğu için).
        /// </summary>
        private static int MagnitudeToDecimals(float value)
        {
            // The sign is dropped first, so negative values get the same count as positive ones;
            // the bands from 1 and from 10 both give 2.
            value = Math.Abs(value);
            if (!IsFinite(value) || value == 0f) return 0;
            if (value >= 1000f) return 0;  // 1742.45 → 0 ondalık
            if (value >= 100f)  return 1;  // 101.234 → 1
            if (value >= 10f)   return 2;  // 48.93 → 2
            if (value >= 1f)    return 2;  // 1.2345 → 2
            if (value >= 0.1f)  return 3;  // 0.1234 → 3
            if (value >= 0.01f) return 4;  // 0.01234 → 4
            if (value >= 0.001f) return 5; // 0.001234 → 5
            if (value >= 0.0001f) return 6;
            if (value >= 0.00001f) return 7;
            return 8;
        }

        /// <summary>
        /// Sayıyı en fazla verilen ondalık hane ile formatla.
        /// </summary>
        private static string FormatAdaptivePrice(float value, int decimals)
        {
            if (!IsFinite(value))
            {
                return "-";
            }

            if (decimals <= 0)
            {
                // With no decimals the value is rounded to a whole number.
                return Convert.ToDecimal(value).ToString("0", CultureInfo.CurrentCulture);
            }

            // The '#' placeholders print only the digits that are needed, so decimals is an upper
            // bound. 48.90 with 2 prints 48.9, and 1.23456 with 3 rounds to 1.235.
            string format = "0." + new string('#', decimals);
            return Convert.ToDecimal(value).ToString(format, CultureInfo.CurrentCulture);
        }

        private static bool IsFinitePositive(float value)
        {
            return IsFinite(value) && value > 0f;
        }

        private float MapPriceToY(float price, Rectangle rect, float minPrice, float range)
        {
            // Prices map linearly to pixels, with higher prices nearer the top. A rect spanning
            // 0..400 with minPrice 90 and range 20 puts 95 at ratio 0.25 and Y 300. Any non-finite
            // input, a non-positive range or an empty rect returns rect.Bottom.
            if (!IsFinite(price) || !IsFinite(minPrice) || !IsFinite(range) || range <= 0f || rect.Height <= 0)
            {
                return rect.Bottom;
            }

            float ratio = (price - minPrice) / range;
            if (!IsFinite(ratio))
            {
                return rect.Bottom;
            }

            return ClampToChartY(rect.Bottom - ratio * rect.Height, rect);
        }

        private static float ClampToChartY(float y, Rectangle rect)
        {
            if (!IsFinite(y))
            {
                return rect.Bottom;
            }

            // Out-of-range prices are pinned to 2 pixels beyond the rectangle edges, so a line
            // that leaves the visible range ends just outside it.
            float min = rect.Top - 2f;
            float max = rect.Bottom + 2f;
            if (y < min)
            {
                return min;
            }

            if (y > max)
            {
                return max;
            }

            return y;
        }

        private Color ResolveBarColor(int index, bool up)
        {
            // With the TrendYon layer on, the colour comes from that indicator's text for the bar
            // and prices are ignored. Otherwise the close is compared with the previous close:
            // green up, red down, gray equal. The first bar, having no previous close, compares
            // close with open. The up flag is used only when the index falls outside the close
            // series.
            if ((_layers & WorkspaceIndicatorLayer.TrendYon) == WorkspaceIndicatorLayer.TrendYon)
            {
                return ResolveTrendColorV2(_trendYon != null ? _trendYon.trendyonnedir : null, index);
            }

            if (_grafik == null || index < 0 || index >= _grafik.C.Count)
            {
                return up ? Color.FromArgb(46, 204, 113) : Color.Red;
            }

            if (index == 0)
            {
                if (_grafik.C[index] > _grafik.O[index]) return Color.FromArgb(46, 204, 113);
                else if (_grafik.C[index] < _grafik.O[index]) return Color.Red;
                else return Color.Gray;
            }

            float current = _grafik.C[index];
            float previous = _grafik.C[index - 1];
            if (current > previous) return Color.FromArgb(46, 204, 113);
            if (current < previous) return Color.Red;
            return Color.Gray;
        }

        private static Color ResolveTrendColor(List<string> trendTexts, int index)
        {
            // Maps an indicator text to a colour by keyword after upper-casing it with invariant
            // rules; a missing list, index or keyword gives amber.
            if (trendTexts == null || index < 0 || index >= trendTexts.Count)
            {
                return Color.FromArgb(255, 200, 0);
            }

            string text = (trendTexts[index] ?? string.Empty).ToUpperInvariant();
            if (text.Contains("BOĞA") || text.Contains("BOĞA")) return Color.FromArgb(46, 204, 113);
            if (text.Contains("AYI")) return Color.FromArgb(255, 82, 111);
            if (text.Contains("KARARSIZ")) return Color.FromArgb(96, 165, 250);
            return Color.FromArgb(255, 200, 0);
        }

        private static Color ResolveTrendColorV2(List<string> trendTexts, int index)
        {
            if (trendTexts == null || index < 0 || index >= trendTexts.Count)
            {
                return Color.FromArgb(255, 200, 0);
            }

            string text = (trendTexts[index] ?? string.Empty).ToUpperInvariant();
            // The checks run in order, so the overbought and oversold phrases, in plain and
            // Turkish spellings, win over the undecided and bull or bear words found in the same
            // text.
            if (text.Contains("ASIRI ALIS") || text.Contains("AŞIRI ALIŞ")) return Color.Orange;
            if (text.Contains("ASIRI SATIS") || text.Contains("AŞIRI SATIŞ")) return Color.FromArgb(32, 76, 255);
            if (text.Contains("KARARSIZ")) return Color.Turquoise;
            if (text.Contains("BOĞA") || text.Contains("BO")) return Color.FromArgb(46, 204, 113);
            if (text.Contains("AYI")) return Color.Red;
            return Color.FromArgb(255, 200, 0);
        }

        private void DrawDirectionalSignal(Graphics g, int barIndex, float anchorPrice, bool down, Font glyphFont, Brush upGlyphBrush, Brush downGlyphBrush, CandleRenderCtx c)
        {
            // Signals for bars outside the visible window are skipped. A down arrow is drawn 14
            // pixels above the anchor price and an up arrow 2 pixels below it, both 5 pixels left
            // of the bar's X.
            if (barIndex < _visibleStart || barIndex > c.visibleEnd)
            {
                return;
            }

            float x = GetXForBar(c.rect, barIndex);
            float anchorY = MapPriceToY(anchorPrice, c.rect, c.minPrice, c.range);
            float y = down ? anchorY - 14 : anchorY + 2;
            g.DrawString(down ? "↓" : "↑", glyphFont, down ? downGlyphBrush : upGlyphBrush, x - 5, y);
        }

        /// <summary>
        /// Pairs an indicator layer with the rectangle it gets below the main chart.
        /// </summary>
        private sealed class LowerPanelLayout
        {
            public WorkspaceIndicatorLayer Layer;
            public Rectangle Rect;
        }

        /// <summary>
        /// Groups values shared within one paint pass: the font, the up and down brushes, the
        /// visible end index, and the rect, minPrice and range that MapPriceToY needs.
        /// </summary>
        private struct CandleRenderCtx
        {
            public int nbar;
            public Font font;
            public SolidBrush upBrush;
            public SolidBrush downBrush;
            public int visibleEnd;
            public Rectangle rect;
            public float minPrice;
            public float range;
            public Graphics g;
        }

        private enum PanMode
        {
            /// <summary>
            /// None means a press is active but no direction has been chosen yet; MouseMove picks
            /// Horizontal or Vertical once, and MouseUp resets it to None.
            /// </summary>
            None,
            Horizontal,
            Vertical
        }
    }

    /// <summary>
    /// Holds chart series, indicator results, the symbol, period and currency texts, and the view
    /// settings, including the replay cutoff index and source bar count. All of these are plain
    /// settable properties with no validation.
    /// </summary>
    public sealed class TradeWorkspaceSnapshot
    {
        public TradeWorkspaceSnapshot()
        {
        }

        public GrafikVerileri Grafik { get; set; }
        public FpivotVerileri Formasyon { get; set; }
        public TrendYonVerileriDetay TrendYon { get; set; }
        public FtrendVerileri Ftrend { get; set; }
        public Pivot1453Verileri Pivot1453 { get; set; }

        public string Symbol { get; set; }
        public string Periyot { get; set; }
        public string ParaBirimi { get; set; }
        public WorkspaceIndicatorLayer Layers { get; set; }
        public int? ReplayCutoffIndex { get; set; }
        public int ReplaySourceBarCount { get; set; }
    }
}
