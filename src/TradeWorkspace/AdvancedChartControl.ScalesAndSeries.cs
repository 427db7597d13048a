/*
 * Draws the chart's price and time scales, the crosshair with its hover readouts, the last-price
 * tag with a countdown to bar close, and the line, dot, segment and histogram layers for the price
 * and lower panels. The TrendYon color helpers reduce the hh and cc series and the trendyonnedir
 * labels to per-bar colors. Every drawing method maps a bar index to the center of its slot as
 * rect.Left + (i - _visibleStart + 0.5) * rect.Width / _visibleCount, so all layers share one
 * horizontal grid. Each method reads shared control state (_grafik, _trendYon, _visibleStart,
 * _visibleCount, _mousePoint, _hoverIndex) and keeps no state of its own between calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using ideal.Indikatorler;
using ideal.Models;

namespace ideal.TradeWorkspace
{
    public sealed partial class AdvancedChartControl : Control
    {
        /// <summary>
        /// Picks the histogram color for one bar from four rules, checked in order. When both hh
        /// and cc are at 100 or above, it returns a fixed orange-like color. When the two series
        /// move in opposite directions, or the bar's trend label contains "KARARSIZ", it returns
        /// Turquoise. Otherwise it returns the hh direction color.
        /// </summary>
        private Color GetTrendYonHistogramColor(int index)
        {
            // The bounds checks cover both lists, so an index past either list skips this rule
            // instead of throwing.
            if (_trendYon.hh != null && _trendYon.cc != null && index >= 0 && index < _trendYon.hh.Count && index < _trendYon.cc.Count && _trendYon.hh[index] >= 100f && _trendYon.cc[index] >= 100f)
            {
                return Color.FromArgb(255, 170, 0);
            }

            Color lineDirectionColor = GetTrendYonDirectionalColor(_trendYon.hh, index);
            Color signalDirectionColor = GetTrendYonDirectionalColor(_trendYon.cc, index);
            // The two opposite-direction pairings are tested separately, but both give Turquoise.
            // This is the same test GetTrendYonLineColor makes in a single condition.
            if (lineDirectionColor == Color.Red && signalDirectionColor == Color.Lime)
            {
                return Color.Turquoise;
            }

            if (lineDirectionColor == Color.Lime && signalDirectionColor == Color.Red)
            {
                return Color.Turquoise;
            }

            // A missing or null label becomes an empty string, so the Contains test below is false
            // and the hh direction decides the color.
            string trend = index < 0 || index >= _trendYon.trendyonnedir.Count ? string.Empty : _trendYon.trendyonnedir[index] ?? string.Empty;
            if (trend.Contains("KARARSIZ"))
            {
                return Color.Turquoise;
            }

            return lineDirectionColor;
        }

        /// <summary>
        /// The line color follows cc's direction, except that opposite hh and cc directions give
        /// Turquoise. A Gray result, meaning no change yet or an invalid index, is shown as Gold
        /// rather than Gray.
        /// </summary>
        private Color GetTrendYonLineColor(int index)
        {
            Color signalDirectionColor = GetTrendYonDirectionalColor(_trendYon.cc, index);
            Color lineDirectionColor = GetTrendYonDirectionalColor(_trendYon.hh, index);
            if ((signalDirectionColor == Color.Lime && lineDirectionColor == Color.Red) || (signalDirectionColor == Color.Red && lineDirectionColor == Color.Lime))
            {
                return Color.Turquoise;
            }

            return signalDirectionColor == Color.Gray ? Color.Gold : signalDirectionColor;
        }

        /// <summary>
        /// Compares values[index] with the bar before it: up gives Lime, down gives Red. A tie
        /// recurses one bar back, so a flat stretch takes the color of the last real change.
        /// Example with [1, 2, 2, 2] at index 3: 2 equals 2, then index 2 ties too, then index 1
        /// has 2 &gt; 1, so the result is Lime. Reaching index 0 without a change gives Gray.
        /// </summary>
        private static Color GetTrendYonDirectionalColor(List<float> values, int index)
        {
            if (values == null || index < 0 || index >= values.Count)
            {
                return Color.Gray;
            }

            if (index == 0)
            {
                return Color.Gray;
            }

            if (values[index] > values[index - 1])
            {
                return Color.Lime;
            }

            if (values[index] < values[index - 1])
            {
                return Color.Red;
            }

            return GetTrendYonDirectionalColor(values, index - 1);
        }

        /// <summary>
        /// Maps exact trend labels to colors with case-sensitive equality. The one exception is the
        /// "KARARSIZ" rule, which matches the text anywhere in the label. Unknown labels give Gray.
        /// </summary>
        private static Color GetTrendYonStateColor(string trend)
        {
            if (string.IsNullOrWhiteSpace(trend))
            {
                return Color.Gray;
            }

            if (trend == "BOĞA" || trend == "Yeni BOĞA")
            {
                return Color.Lime;
            }

            if (trend == "AYI" || trend == "Yeni AYI")
            {
                return Color.Red;
            }

            // This check comes before the two exact multi-word labels below, but neither of those
            // contains "KARARSIZ", so the order does not change their result.
            if (trend.Contains("KARARSIZ"))
            {
                return Color.Aqua;
            }

            if (trend == "BOĞA AŞIRI ALIŞ")
            {
                return Color.Orange;
            }

            if (trend == "AYI AŞIRI SATIŞ")
            {
                return Color.FromArgb(32, 76, 255);
            }

            return Color.Gray;
        }

        /// <summary>
        /// Does the same mapping as GetTrendYonStateColor, but the exact labels are compared with
        /// OrdinalIgnoreCase. It also adds substring fallbacks, so labels that match no exact form
        /// can still get Lime or Red instead of Gray.
        /// </summary>
        private static Color GetTrendYonStateColorSafe(string trend)
        {
            if (string.IsNullOrWhiteSpace(trend))
            {
                return Color.Gray;
            }

            if (trend.Equals("BOĞA", StringComparison.OrdinalIgnoreCase) ||
                trend.Equals("Yeni BOĞA", StringComparison.OrdinalIgnoreCase))
            {
                return Color.Lime;
            }

            if (trend.Equals("AYI", StringComparison.OrdinalIgnoreCase) ||
                trend.Equals("Yeni AYI", StringComparison.OrdinalIgnoreCase))
            {
                return Color.Red;
            }

            // The Contains test here is ordinal and case-sensitive, unlike the Equals tests before
            // it.
            if (trend.Equals("BOĞA KARARSIZ", StringComparison.OrdinalIgnoreCase) ||
                trend.Equals("AYI KARARSIZ", StringComparison.OrdinalIgnoreCase) ||
                trend.Contains("KARARSIZ"))
            {
                return Color.Aqua;
            }

            if (trend.Equals("BOĞA AŞIRI ALIŞ", StringComparison.OrdinalIgnoreCase))
            {
                return Color.Orange;
            }

            if (trend.Equals("AYI AŞIRI SATIŞ", StringComparison.OrdinalIgnoreCase))
            {
                return Color.FromArgb(32, 76, 255);
            }

            // This fallback runs before the "AYI" test, so a label containing both substrings
            // resolves to Lime.
            if (trend.Contains("BOĞA") || trend.Contains("BO"))
            {
                return Color.Lime;
            }

            if (trend.Contains("AYI"))
            {
                return Color.Red;
            }

            return Color.Gray;
        }

        /// <summary>
        /// Draws nine evenly spaced price labels, from maxPrice at the chart top down to minPrice
        /// at the bottom. When a trend panel exists, it also draws that panel's fixed 0/50/100
        /// labels and its hover tag, then the scroll-to-tail button. Example with min 100, max 180:
        /// the step is 10, so i = 3 labels 150 at three eighths of the chart height.
        /// </summary>
        private void DrawPriceScale(Graphics g, Rectangle scaleRect, float minPrice, float maxPrice, Rectangle chartRect, Rectangle lowerRect, int visibleEnd, Rectangle trendPanelRect, Rectangle volumePanelRect)
        {
            int priceDecimals = ResolveAdaptivePriceDecimals(minPrice, maxPrice, visibleEnd);
            using (Font font = new Font("Segoe UI", 8f))
            using (SolidBrush textBrush = new SolidBrush(GetScaleTextColor()))
            {
                for (int i = 0; i <= 8; i++)
                {
                    float price = maxPrice - ((maxPrice - minPrice) / 8f) * i;
                    // The -8 offset lifts each label so its text sits roughly centered on its grid
                    // height, not hanging below it.
                    float y = chartRect.Top + (chartRect.Height / 8f) * i - 8f;
                    g.DrawString(FormatAdaptivePrice(price, priceDecimals), font, textBrush, scaleRect.Left, y);
                }

                g.DrawString("Price", font, textBrush, scaleRect.Left, chartRect.Top - 22);
                if (trendPanelRect != Rectangle.Empty)
                {
                    g.DrawString("Trend", font, textBrush, scaleRect.Left, trendPanelRect.Top + 6);
                    g.DrawString("100,00", font, textBrush, scaleRect.Left, MapTrendYonValueToY(100f, trendPanelRect) - 8f);
                    g.DrawString("50,00", font, textBrush, scaleRect.Left, MapTrendYonValueToY(50f, trendPanelRect) - 8f);
                    g.DrawString("0,00", font, textBrush, scaleRect.Left, MapTrendYonValueToY(0f, trendPanelRect) - 8f);
                    // Drawn after the fixed labels, so the hover tag paints over them where they
                    // overlap.
                    DrawTrendYonHoverTag(g, scaleRect, trendPanelRect);
                }

                DrawScrollToTailButton(g, scaleRect, lowerRect, visibleEnd);
            }
        }

        /// <summary>
        /// Shows the panel value under the mouse as a tag on the scale. It does this only while a
        /// hover index exists and the mouse Y lies within the panel passed as lowerRect.
        /// </summary>
        private void DrawTrendYonHoverTag(Graphics g, Rectangle scaleRect, Rectangle lowerRect)
        {
            if (_mousePoint == Point.Empty || !_hoverIndex.HasValue)
            {
                return;
            }

            if (_mousePoint.Y < lowerRect.Top || _mousePoint.Y > lowerRect.Bottom)
            {
                return;
            }

            // Math.Max(1, ...) avoids dividing by zero for a panel with zero height.
            float ratio = (_mousePoint.Y - lowerRect.Top) / (float)Math.Max(1, lowerRect.Height);
            // Maps the panel top to 120 and the bottom to -20. Example: the mouse at the vertical
            // middle gives ratio 0.5, so 120 - 70 = 50.
            float value = 120f - (ratio * 140f);
            using (Font font = new Font("Segoe UI", 8f, FontStyle.Bold))
            using (SolidBrush back = new SolidBrush(GetPriceTagBackColor()))
            using (SolidBrush fore = new SolidBrush(GetPriceTagForeColor()))
            {
                string text = FormatAdaptivePrice(value, 2);
                SizeF size = g.MeasureString(text, font);
                // Keeps the tag inside the panel's vertical span. The outer Max is applied last,
                // so if the panel is shorter than the tag, the top bound wins.
                float y = Math.Max(lowerRect.Top - 2f, Math.Min(lowerRect.Bottom - size.Height - 2f, _mousePoint.Y - (size.Height / 2f)));
                RectangleF tag = new RectangleF(scaleRect.Left, y, size.Width + 12f, size.Height + 4f);
                g.FillRectangle(back, tag);
                g.DrawString(text, font, fore, tag.Left + 6f, tag.Top + 2f);
            }
        }

        /// <summary>
        /// Draws six time labels at fractions 0, 1/5, ..., 1 of the visible bar range, each placed
        /// at the matching fraction of the axis width.
        /// </summary>
        private void DrawTimeAxis(Graphics g, Rectangle rect, int visibleEnd)
        {
            using (Font font = new Font("Segoe UI", 8f))
            using (SolidBrush textBrush = new SolidBrush(GetMutedTextColor()))
            {
                for (int i = 0; i <= 5; i++)
                {
                    // Example: with _visibleStart 100 and _visibleCount 51, i = 1 gives 100 +
                    // (int)(50 * 0.2) = 110. Indices past visibleEnd are pulled back to it.
                    int index = _visibleStart + (int)((_visibleCount - 1) * (i / 5f));
                    if (index > visibleEnd)
                    {
                        index = visibleEnd;
                    }

                    string text = index.ToString();
                    // When T is missing or too short, the label falls back to the bare bar index.
                    if (_grafik.T != null && _grafik.T.Count > index)
                    {
                        text = _grafik.T[index].ToString("dd.MM HH:mm");
                    }

                    float x = rect.Left + (rect.Width / 5f) * i;
                    g.DrawString(text, font, textBrush, x, rect.Top + 4);
                }
            }
        }

        /// <summary>
        /// The vertical line spans from the chart top through the lower panels, and the horizontal
        /// line only crosses the price chart at the mouse Y. The index is clamped to
        /// visibleEndVirtual, so the crosshair can sit in empty slots past the data. The info box
        /// appears only for indices up to visibleEnd.
        /// </summary>
        private void DrawCrosshair(Graphics g, Rectangle chartRect, Rectangle lowerRect, float minPrice, float maxPrice, int visibleEnd, int visibleEndVirtual)
        {
            if (!_hoverIndex.HasValue || _mousePoint == Point.Empty)
            {
                return;
            }

            int index = Math.Max(_visibleStart, Math.Min(visibleEndVirtual, _hoverIndex.Value));
            float slotWidth = chartRect.Width / (float)_visibleCount;
            float x = chartRect.Left + ((index - _visibleStart) + 0.5f) * slotWidth;
            bool replayMode = _replaySelectionArmed;
            using (Pen pen = new Pen(replayMode ? Color.FromArgb(0, 122, 255) : GetCrosshairColor(), replayMode ? 2.5f : 1f)
            {
                DashStyle = replayMode ? System.Drawing.Drawing2D.DashStyle.Solid : System.Drawing.Drawing2D.DashStyle.Dash
            })
            {
                g.DrawLine(pen, x, chartRect.Top, x, lowerRect.Bottom);
                g.DrawLine(pen, chartRect.Left, _mousePoint.Y, chartRect.Right, _mousePoint.Y);
            }

            if (index <= visibleEnd)
            {
                DrawHoverInfo(g, index, chartRect, minPrice, maxPrice);
            }
        }

        /// <summary>
        /// Marks the last element of C with a dotted line and a tag on the right edge. It uses the
        /// last element of the whole series, whether or not it is in view. The color comes from the
        /// percentage change against the element before it, and the tag can stack a countdown to
        /// the bar's close below the price.
        /// </summary>
        private void DrawLastPriceTag(Graphics g, Rectangle chartRect, float minPrice, float maxPrice)
        {
            if (_grafik == null || _grafik.C == null || _grafik.C.Count == 0)
            {
                return;
            }

            float range = maxPrice - minPrice;
            // A non-finite or non-positive range, or an empty chart area, would make the Y mapping
            // meaningless, so nothing is drawn.
            if (!IsFinite(range) || range <= 0f || chartRect.Width <= 0 || chartRect.Height <= 0)
            {
                return;
            }

            float lastClose = _grafik.C[_grafik.C.Count - 1];
            if (!IsFinite(lastClose))
            {
                return;
            }

            int priceDecimals = ResolveAdaptivePriceDecimals(minPrice, maxPrice, _grafik.C.Count - 1);
            float previousClose = _grafik.C.Count > 1 ? _grafik.C[_grafik.C.Count - 2] : lastClose;
            // Example: previous 200, last 202 gives +1%. With a single element the previous value
            // equals the last, so the change is 0%. A previous value of 0 also gives 0%, which
            // avoids dividing by zero.
            float changePct = previousClose != 0f ? ((lastClose - previousClose) / Math.Abs(previousClose)) * 100f : 0f;
            Color lineColor = GetPercentageChangeColor(changePct);
            float y = MapPriceToY(lastClose, chartRect, minPrice, range);
            y = ClampToChartY(y, chartRect);
            if (!IsFinite(y))
            {
                return;
            }

            // The +2 carries the dotted line just past the chart edge so it meets the tag, which
            // starts at Right + 4.
            DrawDottedHorizontalLine(g, chartRect.Left, chartRect.Right + 2, y, lineColor);
            using (Font valueFont = new Font("Segoe UI", 9f, FontStyle.Bold))
            using (SolidBrush back = new SolidBrush(lineColor))
            using (SolidBrush fore = new SolidBrush(GetLastPriceTagForeColor()))
            using (Font timerFont = new Font("Segoe UI", 7.5f, FontStyle.Regular))
            using (SolidBrush countdownFore = new SolidBrush(GetLastPriceTagForeColor()))
            {
                string text = FormatAdaptivePrice(lastClose, priceDecimals);
                SizeF size = g.MeasureString(text, valueFont);
                string countdown = GetRemainingBarTimeText();
                SizeF countdownSize = string.IsNullOrWhiteSpace(countdown) ? SizeF.Empty : g.MeasureString(countdown, timerFont);
                // The countdown row adds its own height plus 1 pixel only when there is countdown
                // text. With no text the tag is just the price row.
                float totalHeight = size.Height + (countdownSize.IsEmpty ? 0f : countdownSize.Height + 1f);
                // Centers the whole tag on the line, then applies ClampToChartY against chartRect.
                float tagY = ClampToChartY(y - totalHeight / 2f - 1f, chartRect);
                RectangleF tag = new RectangleF(chartRect.Right + 4, tagY, Math.Max(size.Width, countdownSize.Width) + 12f, totalHeight + 2f);
                g.FillRectangle(back, tag);
                g.DrawString(text, valueFont, fore, tag.Left + 6f, tag.Top + 1f);
                if (!string.IsNullOrWhiteSpace(countdown))
                {
                    float countdownY = tag.Top + size.Height + 1f;
                    g.DrawString(countdown, timerFont, countdownFore, tag.Left + 6f, countdownY);
                }
            }
        }

        /// <summary>
        /// Formats the time left in the current bar. Zero or less gives an empty string, which
        /// drops the countdown row from the last-price tag. Example: 75 seconds gives "01:15", and
        /// 1 h 5 min gives "01:05:00".
        /// </summary>
        private string GetRemainingBarTimeText()
        {
            TimeSpan remaining = GetRemainingBarTimeSpan();
            if (remaining <= TimeSpan.Zero)
            {
                return string.Empty;
            }

            if (remaining.TotalHours >= 1d)
            {
                return remaining.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);
            }

            return remaining.ToString(@"mm\:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Works out the close time as the last T entry plus the period duration, then subtracts
        /// the local DateTime.Now. Example: a bar at 10:15 with period "15" closes at 10:30, so at
        /// 10:27:20 the result is 2:40. An unreadable time, a non-positive duration or a past close
        /// time all give zero.
        /// </summary>
        private TimeSpan GetRemainingBarTimeSpan()
        {
            if (_grafik == null || _grafik.T == null || _grafik.T.Count == 0)
            {
                return TimeSpan.Zero;
            }

            int lastIndex = _grafik.T.Count - 1;
            DateTime? barTime = TryGetDateTime(_grafik.T[lastIndex]);
            if (!barTime.HasValue)
            {
                return TimeSpan.Zero;
            }

            TimeSpan duration = ResolvePeriodDuration();
            if (duration <= TimeSpan.Zero)
            {
                return TimeSpan.Zero;
            }

            DateTime closeTime = barTime.Value.Add(duration);
            DateTime now = DateTime.Now;
            TimeSpan remaining = closeTime - now;
            if (remaining < TimeSpan.Zero)
            {
                remaining = TimeSpan.Zero;
            }

            return remaining;
        }

        /// <summary>
        /// Turns _period into a bar length after trimming it and converting it to upper case. Known
        /// codes use the fixed table. Other positive integers are read as minutes, so " 45 " gives
        /// 45 minutes. Anything else, including "0", negative numbers and null, falls back to 60
        /// minutes.
        /// </summary>
        private TimeSpan ResolvePeriodDuration()
        {
            string period = (_period ?? string.Empty).Trim().ToUpperInvariant();
            switch (period)
            {
                case "1":
                    return TimeSpan.FromMinutes(1);
                case "2":
                    return TimeSpan.FromMinutes(2);
                case "4":
                    return TimeSpan.FromMinutes(4);
                case "8":
                    return TimeSpan.FromMinutes(8);
                case "15":
                    return TimeSpan.FromMinutes(15);
                case "30":
                    return TimeSpan.FromMinutes(30);
                case "60":
                case "G":
                    return TimeSpan.FromMinutes(60);
                case "120":
                    return TimeSpan.FromMinutes(120);
                case "240":
                    return TimeSpan.FromMinutes(240);
                case "H":
                    return TimeSpan.FromHours(1);
                case "A":
                    return TimeSpan.FromDays(1);
                default:
                    int parsedMinutes;
                    if (int.TryParse(period, out parsedMinutes) && parsedMinutes > 0)
                    {
                        return TimeSpan.FromMinutes(parsedMinutes);
                    }
                    return TimeSpan.FromMinutes(60);
            }
        }

        /// <summary>
        /// Returns a boxed DateTime as is. Any other value is converted to a string and parsed with
        /// the invariant culture. AssumeLocal treats a string with no zone as local time, which
        /// matches the DateTime.Now it is later compared with.
        /// </summary>
        private static DateTime? TryGetDateTime(object value)
        {
            if (value == null)
            {
                return null;
            }

            if (value is DateTime)
            {
                return (DateTime)value;
            }

            DateTime parsed;
            if (DateTime.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out parsed))
            {
                return parsed;
            }

            return null;
        }

        /// <summary>
        /// Builds the text box in the top-left corner of the chart, then the hover-price tag on the
        /// right edge. The caller passes only indices up to visibleEnd, because O, H, L and C are
        /// indexed here without bounds checks.
        /// </summary>
        private void DrawHoverInfo(Graphics g, int index, Rectangle chartRect, float minPrice, float maxPrice)
        {
            int priceDecimals = ResolveAdaptivePriceDecimals(minPrice, maxPrice, index);
            List<string> lines = new List<string>
            {
                string.Format("#{0}", index),
                string.Format("O {0}  H {1}", FormatAdaptivePrice(_grafik.O[index], priceDecimals), FormatAdaptivePrice(_grafik.H[index], priceDecimals)),
                string.Format("L {0}  C {1}", FormatAdaptivePrice(_grafik.L[index], priceDecimals), FormatAdaptivePrice(_grafik.C[index], priceDecimals))
            };

            if (_grafik.V != null && _grafik.V.Count > index)
            {
                // Zero decimals, whatever precision the price lines use.
                lines.Add("V " + FormatAdaptivePrice(_grafik.V[index], 0));
            }

            // The TrendYon and Ftrend lines appear only when their layer bit is set in _layers and
            // their series reach this index.
            if ((_layers & WorkspaceIndicatorLayer.TrendYon) == WorkspaceIndicatorLayer.TrendYon && _trendYon != null && _trendYon.cc.Count > index)
            {
                lines.Add(string.Format("TY cc {0} hh {1}", FormatAdaptivePrice(_trendYon.cc[index], priceDecimals), FormatAdaptivePrice(_trendYon.hh[index], priceDecimals)));
            }

            if ((_layers & WorkspaceIndicatorLayer.Ftrend) == WorkspaceIndicatorLayer.Ftrend && _ftrend != null && _ftrend.GriCizgi.Count > index)
            {
                lines.Add("Ftrend " + FormatAdaptivePrice(_ftrend.GriCizgi[index], priceDecimals));
            }

            string timeText = _grafik.T != null && _grafik.T.Count > index ? _grafik.T[index].ToString("dd.MM.yyyy HH:mm") : string.Empty;
            if (!string.IsNullOrWhiteSpace(timeText))
            {
                // Inserting at position 1 puts the date right under the "#index" header and above
                // the price lines.
                lines.Insert(1, timeText);
            }

            using (Font font = new Font("Consolas", 8.5f, FontStyle.Regular))
            {
                float width = 0f;
                // Starts at 8 so the box has top and bottom padding around the summed line
                // heights. The rectangle below adds 8 more.
                float height = 8f;
                foreach (string line in lines)
                {
                    SizeF size = g.MeasureString(line, font);
                    width = Math.Max(width, size.Width);
                    height += size.Height;
                }

                RectangleF info = new RectangleF(chartRect.Left + 10, chartRect.Top + 10, width + 16, height + 8);
                using (SolidBrush back = new SolidBrush(GetInfoBackColor()))
                using (Pen border = new Pen(GetInfoBorderColor(), 1f))
                using (SolidBrush textBrush = new SolidBrush(GetPrimaryTextColor()))
                {
                    g.FillRectangle(back, info);
                    g.DrawRectangle(border, info.X, info.Y, info.Width, info.Height);
                    float textY = info.Top + 6;
                    foreach (string line in lines)
                    {
                        g.DrawString(line, font, textBrush, info.Left + 8, textY);
                        // Each line is measured again here so the text steps down by the same
                        // heights used to size the box.
                        textY += g.MeasureString(line, font).Height;
                    }
                }
            }

            if (chartRect.Height <= 0)
            {
                return;
            }

            float hoverY = ClampToChartY(_mousePoint.Y, chartRect);
            // Inverts the linear price mapping. Example: with chart top 0, height 400, mouse Y
            // 100, max 200 and min 100, the price is 200 - 0.25 * 100 = 175.
            float hoverPrice = maxPrice - ((hoverY - chartRect.Top) / chartRect.Height) * (maxPrice - minPrice);
            if (!IsFinite(hoverPrice))
            {
                return;
            }

            using (Font valueFont = new Font("Segoe UI", 8f, FontStyle.Bold))
            using (SolidBrush back = new SolidBrush(GetPriceTagBackColor()))
            using (SolidBrush textBrush = new SolidBrush(GetPriceTagForeColor()))
            {
                // The index used only picks the decimal count. _visibleStart serves when no hover
                // index is set.
                int hoverDecimals = ResolveAdaptivePriceDecimals(minPrice, maxPrice, _hoverIndex.HasValue ? _hoverIndex.Value : _visibleStart);
                string text = FormatAdaptivePrice(hoverPrice, hoverDecimals);
                SizeF size = g.MeasureString(text, valueFont);
                float tagY = hoverY - size.Height / 2f - 2;
                tagY = ClampToChartY(tagY, chartRect);
                RectangleF tag = new RectangleF(chartRect.Right + 4, tagY, size.Width + 12f, size.Height + 4f);
                g.FillRectangle(back, tag);
                g.DrawString(text, valueFont, textBrush, tag.Left + 6f, tag.Top + 2f);
            }
        }

        /// <summary>
        /// Draws a polyline through the visible points that are finite and positive. An invalid
        /// value resets the previous point, so the line shows a gap there instead of bridging the
        /// missing bar.
        /// </summary>
        private void DrawSeries(Graphics g, Rectangle rect, List<float> series, Color color, float minPrice, float maxPrice, int visibleEnd, float width)
        {
            if (series == null || series.Count == 0)
            {
                return;
            }

            float slotWidth = rect.Width / (float)_visibleCount;
            float range = maxPrice - minPrice;
            using (Pen pen = new Pen(color, width))
            {
                pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                PointF? last = null;
                // Stops at whichever comes first, visibleEnd or the end of the series, so a short
                // series is drawn only as far as its data goes.
                for (int i = _visibleStart; i <= visibleEnd && i < series.Count; i++)
                {
                    float value = series[i];
                    if (!IsFinitePositive(value))
                    {
                        last = null;
                        continue;
                    }

                    PointF point = new PointF(rect.Left + ((i - _visibleStart) + 0.5f) * slotWidth, MapPriceToY(value, rect, minPrice, range));
                    if (last.HasValue)
                    {
                        g.DrawLine(pen, last.Value, point);
                    }

                    last = point;
                }
            }
        }

        /// <summary>
        /// Searches back from the last visible index toward _visibleStart for the newest finite,
        /// positive value. It labels that value with the prefix at its Y height near the right
        /// edge. When no such value is in view, no label is drawn.
        /// </summary>
        private void DrawSeriesLastValueLabel(Graphics g, Rectangle rect, List<float> series, int visibleEnd, float minPrice, float maxPrice, string prefix, Color color)
        {
            if (series == null || series.Count == 0)
            {
                return;
            }

            int lastIndexToConsider = Math.Min(visibleEnd, series.Count - 1);
            int lastValidIndex = -1;
            float lastValue = float.NaN;
            for (int i = lastIndexToConsider; i >= _visibleStart && i < series.Count; i--)
            {
                float candidate = series[i];
                if (IsFinitePositive(candidate))
                {
                    lastValidIndex = i;
                    lastValue = candidate;
                    break;
                }
            }

            if (lastValidIndex < 0 || !IsFinitePositive(lastValue))
            {
                return;
            }

            int priceDecimals = ResolveAdaptivePriceDecimals(minPrice, maxPrice, lastValidIndex);
            string valueText = prefix + " " + FormatAdaptivePrice(lastValue, priceDecimals);

            using (Font font = new Font("Segoe UI", 7.5f, FontStyle.Bold))
            {
                SizeF valueSize = g.MeasureString(valueText, font);
                float lineY = MapPriceToY(lastValue, rect, minPrice, maxPrice - minPrice);
                float textY = ClampToChartY(lineY - valueSize.Height / 2f, rect);
                // Keeps the label right-aligned 10 pixels from the edge, but never starting before
                // Left + 6 when the rect is narrow.
                float textX = Math.Max(rect.Left + 6f, rect.Right - valueSize.Width - 10f);

                // A semi-transparent backing, darker for the dark theme and lighter otherwise,
                // keeps the colored text readable over the series lines.
                using (SolidBrush back = new SolidBrush(_theme == WorkspaceTheme.Dark ? Color.FromArgb(145, 10, 12, 18) : Color.FromArgb(225, 245, 247, 249)))
                using (SolidBrush fore = new SolidBrush(color))
                {
                    g.FillRectangle(back, textX - 4f, textY, valueSize.Width + 8f, valueSize.Height + 3f);
                    g.DrawString(valueText, font, fore, textX, textY + 1f);
                }
            }
        }

        /// <summary>
        /// Draws one dot per visible, finite, positive value. A single brush is reused and
        /// recolored for each point through colorSelector, which receives the bar index. A null
        /// selector gives Silver dots.
        /// </summary>
        private void DrawDots(Graphics g, Rectangle rect, List<float> series, float minPrice, float maxPrice, int visibleEnd, Func<int, Color> colorSelector, float dotSize = 4.8f)
        {
            if (series == null || series.Count == 0)
            {
                return;
            }

            float slotWidth = rect.Width / (float)_visibleCount;
            float range = maxPrice - minPrice;
            using (SolidBrush brush = new SolidBrush(Color.Silver))
            {
                for (int i = _visibleStart; i <= visibleEnd && i < series.Count; i++)
                {
                    float value = series[i];
                    if (!IsFinitePositive(value))
                    {
                        continue;
                    }
                    float x = rect.Left + ((i - _visibleStart) + 0.5f) * slotWidth;
                    float y = MapPriceToY(value, rect, minPrice, range);
                    brush.Color = colorSelector == null ? Color.Silver : colorSelector(i);
                    float half = Math.Max(1.5f, dotSize * 0.5f);
                    g.FillEllipse(brush, x - half, y - half, dotSize, dotSize);
                }
            }
        }

        /// <summary>
        /// Draws a dashed line between the two segment endpoints, with X given as bar indices and Y
        /// as prices. It is skipped only when the segment lies wholly before the visible window or
        /// starts after it. A segment that overlaps the window is drawn in full, from one endpoint
        /// to the other.
        /// </summary>
        private void DrawTrendSegment(Graphics g, Rectangle rect, TrendSegment segment, Color color, float minPrice, float maxPrice)
        {
            if (segment == null)
            {
                return;
            }

            if (segment.X2 < _visibleStart || segment.X1 > _visibleStart + _visibleCount)
            {
                return;
            }

            float range = maxPrice - minPrice;
            float slotWidth = rect.Width / (float)_visibleCount;
            PointF start = new PointF(rect.Left + ((segment.X1 - _visibleStart) + 0.5f) * slotWidth, MapPriceToY(segment.Y1, rect, minPrice, range));
            PointF end = new PointF(rect.Left + ((segment.X2 - _visibleStart) + 0.5f) * slotWidth, MapPriceToY(segment.Y2, rect, minPrice, range));
            using (Pen pen = new Pen(color, 1.4f)
            {
                DashStyle = System.Drawing.Drawing2D.DashStyle.Dash
            })
            {
                g.DrawLine(pen, start, end);
            }
        }

        /// <summary>
        /// Draws bars above or below the panel's center line, each scaled by the largest absolute
        /// visible value. The tallest bar reaches 42% of the panel height on its side of center,
        /// and each bar's color comes from ResolveTrendColor for that index.
        /// </summary>
        private void DrawTrendHistogram(Graphics g, Rectangle rect, List<float> values, List<string> trendTexts, int visibleEnd)
        {
            if (values == null || values.Count == 0)
            {
                return;
            }

            // Starting at 1 keeps values within ±1 from being stretched to full height, and it
            // keeps the division below from using zero.
            float maxAbs = 1f;
            for (int i = _visibleStart; i <= visibleEnd && i < values.Count; i++)
            {
                maxAbs = Math.Max(maxAbs, Math.Abs(values[i]));
            }

            float slotWidth = rect.Width / (float)_visibleCount;
            float centerY = rect.Top + rect.Height * 0.5f;
            for (int i = _visibleStart; i <= visibleEnd && i < values.Count; i++)
            {
                // Example: with a visible maximum of 50, a value of -25 gives -0.5. The bar then
                // hangs 0.21 * rect.Height below the center.
                float normalized = values[i] / maxAbs;
                float barHeight = Math.Abs(normalized) * (rect.Height * 0.42f);
                // Bars start at the slot's left edge, not its center, and are inset by 1 pixel on
                // each side. They stay at least 1 pixel wide.
                float x = rect.Left + (i - _visibleStart) * slotWidth;
                float y = normalized >= 0 ? centerY - barHeight : centerY;
                using (SolidBrush brush = new SolidBrush(ResolveTrendColor(trendTexts, i)))
                {
                    g.FillRectangle(brush, x + 1, y, Math.Max(1f, slotWidth - 2f), barHeight);
                }
            }
        }

        /// <summary>
        /// Draws a line that auto-scales to the visible values' own minimum and maximum, with 6
        /// pixels of padding at the top and bottom of the panel.
        /// </summary>
        private void DrawLowerSeries(Graphics g, Rectangle rect, List<float> values, Color color, int visibleEnd)
        {
            if (values == null || values.Count == 0)
            {
                return;
            }

            float min = float.MaxValue;
            float max = float.MinValue;
            for (int i = _visibleStart; i <= visibleEnd && i < values.Count; i++)
            {
                min = Math.Min(min, values[i]);
                max = Math.Max(max, values[i]);
            }

            // A flat or single-value window is widened by ±1, so the division below never uses
            // zero and the line sits mid-panel.
            if (max <= min)
            {
                max += 1f;
                min -= 1f;
            }

            float slotWidth = rect.Width / (float)_visibleCount;
            using (Pen pen = new Pen(color, 1.6f))
            {
                PointF? last = null;
                for (int i = _visibleStart; i <= visibleEnd && i < values.Count; i++)
                {
                    float x = rect.Left + ((i - _visibleStart) + 0.5f) * slotWidth;
                    // Example: with min 10, max 30, value 20 and a panel 112 high, y = Bottom - 6
                    // - 0.5 * 100 = Bottom - 56.
                    float y = rect.Bottom - 6f - (((values[i] - min) / (max - min)) * (rect.Height - 12f));
                    PointF point = new PointF(x, y);
                    if (last.HasValue)
                    {
                        g.DrawLine(pen, last.Value, point);
                    }

                    last = point;
                }
            }
        }
    }
}
