/*
 * Draws the chart's pattern, Fibonacci, Ftrend and pivot overlays, and builds pattern data from
 * the _formasyon peak lists (TepeBarlar/TepeDegerler) and trough lists (DipBarlar/DipDegerler).
 * The pattern helpers read the newest entries of those lists and pass them to FormasyonVeTrendler.
 * They return either one selected peak/trough pair or one PatternSet per historical window, with
 * Bars and Prices filled pairwise. The drawing methods clip to the window set by _visibleStart and
 * _visibleCount, place bars with GetXForBar and prices with MapPriceToY, and return early when
 * their _layers flag is off or their data is null. DrawPivot paints in a fixed order: EMA lines,
 * level overlay, cross history, short levels, then the latest pivot line, so each later part sits
 * on top of the earlier ones.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using ideal;
using ideal.GrafikAyarlar;
using ideal.Indikatorler;
using ideal.Models;

namespace ideal.TradeWorkspace
{
    public sealed partial class AdvancedChartControl : Control
    {
        /// <summary>
        /// Draws one dotted horizontal Fibonacci level at price value from startBar to endBar,
        /// clipped to the visible window, and labels it at the right end with its ratio as a
        /// percent and the formatted price.
        /// </summary>
        private void DrawFiboLine(Graphics g, Rectangle rect, float minPrice, float maxPrice, int startBar, int endBar, float value, Color color, float ratio)
        {
            // Levels that are NaN, infinite, zero or negative are not drawn.
            if (!IsFinitePositive(value))
            {
                return;
            }

            // Clips the requested bar span to the visible window, whose last bar is _visibleStart
            // + _visibleCount - 1.
            int start = Math.Max(_visibleStart, startBar);
            int end = Math.Min(_visibleStart + _visibleCount - 1, endBar);
            // The span lies wholly outside the window, so there is nothing to draw.
            if (end < _visibleStart || start > end)
            {
                return;
            }

            float y = MapPriceToY(value, rect, minPrice, maxPrice - minPrice);
            // Ratios 0, 1 and 1.618 (within 0.0001) get a 2 px line and every other ratio gets 1
            // px, so those three levels stand out.
            float width = ratio == 0f || Math.Abs(ratio - 1f) < 0.0001f || Math.Abs(ratio - 1.618f) < 0.0001f
                ? 2f
                : 1f;

            using (var pen = new Pen(color, width))
            using (var font = new Font("Segoe UI", 7.5f, FontStyle.Regular))
            using (var textBrush = new SolidBrush(color))
            {
                pen.DashStyle = DashStyle.Dot;
                g.DrawLine(pen, GetXForBar(rect, start), y, GetXForBar(rect, end), y);
                int decimals = ResolveAdaptivePriceDecimals(minPrice, maxPrice, end);
                // The label sits 4 px right of the clipped end bar and about 8 px above the line.
                // For example, ratio 0.618 prints "61.8% : " followed by the price, and ratio 0.5
                // prints "50% : ".
                g.DrawString(string.Format("{0:0.#}% : {1}", ratio * 100f, FormatAdaptivePrice(value, decimals)), font, textBrush, GetXForBar(rect, end) + 4f, y - 8f);
            }
        }

        /// <summary>
        /// Picks one peak bar and price and one trough bar and price for the given pivot mode by
        /// handing the three newest peaks and troughs to FormasyonVeTrendler.WaveSec. Returns true
        /// only when both picked bars are non-negative and both prices are finite and positive.
        /// </summary>
        private bool TryGetWaveSelection(
            string selection,
            out int tepeBar,
            out float tepeFiyat,
            out int dipBar,
            out float dipFiyat)
        {
            tepeBar = -1;
            tepeFiyat = 0f;
            dipBar = -1;
            dipFiyat = 0f;

            // Needs at least one peak and one trough. Otherwise the outputs keep -1 bars and 0
            // prices.
            if (_formasyon.TepeBarlar.Count < 1 || _formasyon.DipBarlar.Count < 1)
            {
                return false;
            }

            // Suffix 0 is the newest entry, 1 the one before it, and 2 the third newest. An entry
            // that is not there is passed as bar -1 with price 0, so WaveSec always receives all
            // twelve values.
            int i0b = _formasyon.TepeBarlar.Count >= 1 ? _formasyon.TepeBarlar[_formasyon.TepeBarlar.Count - 1] : -1;
            float i0 = _formasyon.TepeDegerler.Count >= 1 ? _formasyon.TepeDegerler[_formasyon.TepeDegerler.Count - 1] : 0f;
            int i1b = _formasyon.TepeBarlar.Count >= 2 ? _formasyon.TepeBarlar[_formasyon.TepeBarlar.Count - 2] : -1;
            float i1 = _formasyon.TepeDegerler.Count >= 2 ? _formasyon.TepeDegerler[_formasyon.TepeDegerler.Count - 2] : 0f;
            int i2b = _formasyon.TepeBarlar.Count >= 3 ? _formasyon.TepeBarlar[_formasyon.TepeBarlar.Count - 3] : -1;
            float i2 = _formasyon.TepeDegerler.Count >= 3 ? _formasyon.TepeDegerler[_formasyon.TepeDegerler.Count - 3] : 0f;
            int d0b = _formasyon.DipBarlar.Count >= 1 ? _formasyon.DipBarlar[_formasyon.DipBarlar.Count - 1] : -1;
            float d0 = _formasyon.DipDegerler.Count >= 1 ? _formasyon.DipDegerler[_formasyon.DipDegerler.Count - 1] : 0f;
            int d1b = _formasyon.DipBarlar.Count >= 2 ? _formasyon.DipBarlar[_formasyon.DipBarlar.Count - 2] : -1;
            float d1 = _formasyon.DipDegerler.Count >= 2 ? _formasyon.DipDegerler[_formasyon.DipDegerler.Count - 2] : 0f;
            int d2b = _formasyon.DipBarlar.Count >= 3 ? _formasyon.DipBarlar[_formasyon.DipBarlar.Count - 3] : -1;
            float d2 = _formasyon.DipDegerler.Count >= 3 ? _formasyon.DipDegerler[_formasyon.DipDegerler.Count - 3] : 0f;
            // A blank selection falls back to "2ZigZag".
            string pivotMode = string.IsNullOrWhiteSpace(selection) ? "2ZigZag" : selection;
            // GetPivotBias returns "BOĞA", "AYI" or empty. Anything other than "BOĞA", including
            // empty, is passed as "AYI".
            string bias = GetPivotBias() == "BOĞA" ? "BOĞA" : "AYI";

            var selected = FormasyonVeTrendler.WaveSec(
                pivotMode,
                bias,
                i0b, i0, i1b, i1, i2b, i2,
                d0b, d0, d1b, d1, d2b, d2);

            tepeBar = selected.Item1;
            tepeFiyat = selected.Item2;
            dipBar = selected.Item3;
            dipFiyat = selected.Item4;
            // The outputs are filled from WaveSec even when this returns false, so callers must
            // check the return value before using them.
            return tepeBar >= 0 && dipBar >= 0 && IsFinitePositive(tepeFiyat) && IsFinitePositive(dipFiyat);
        }

        /// <summary>
        /// Builds one PatternSet per sliding window of three peaks and three troughs, from the
        /// oldest full window to the newest. Each set carries a pattern code from
        /// FormasyonVeTrendler and the window's pivot points in chart order. Returns an empty list
        /// when either side has fewer than three entries.
        /// </summary>
        private List<PatternSet> BuildHistoricalPatternSets(string wave)
        {
            var list = new List<PatternSet>();
            if (_formasyon.TepeBarlar.Count < 3 || _formasyon.DipBarlar.Count < 3)
            {
                return list;
            }

            // Walks up to the longer list's length so the newest pivots are included even when the
            // peak and trough counts differ.
            int count = Math.Max(_formasyon.TepeBarlar.Count, _formasyon.DipBarlar.Count);
            for (int end = 2; end < count; end++)
            {
                int tepeEnd = end;
                int dipEnd = end;
                // When one list is longer, the shorter one is read one slot back once end passes
                // its length. For example, with 5 peaks and 4 troughs, end = 4 uses tepeEnd 4 and
                // dipEnd 3. A gap of two or more makes the shifted index still too large, and the
                // guard below skips that window.
                if (_formasyon.TepeBarlar.Count > _formasyon.DipBarlar.Count && end >= _formasyon.DipBarlar.Count)
                {
                    dipEnd = end - 1;
                }
                else if (_formasyon.DipBarlar.Count > _formasyon.TepeBarlar.Count && end >= _formasyon.TepeBarlar.Count)
                {
                    tepeEnd = end - 1;
                }

                // Guards against any index below 2 or past either list, because the window reads
                // positions end, end - 1 and end - 2.
                if (tepeEnd < 2 || dipEnd < 2 || tepeEnd >= _formasyon.TepeBarlar.Count || dipEnd >= _formasyon.DipBarlar.Count)
                {
                    continue;
                }

                int t0b = _formasyon.TepeBarlar[tepeEnd];
                int d0b = _formasyon.DipBarlar[dipEnd];
                // If the window's newest peak bar comes after its newest trough bar, the bias is
                // "AYI". Otherwise, including equal bars, it is "BOĞA".
                string bias = t0b > d0b ? "AYI" : "BOĞA";

                float t0 = _formasyon.TepeDegerler[tepeEnd];
                float t1 = _formasyon.TepeDegerler[tepeEnd - 1];
                float t2 = _formasyon.TepeDegerler[tepeEnd - 2];
                float d0 = _formasyon.DipDegerler[dipEnd];
                float d1 = _formasyon.DipDegerler[dipEnd - 1];
                float d2 = _formasyon.DipDegerler[dipEnd - 2];

                string patternCode;
                // "5ZigZag" and "4ZigZag" use their own classifiers. Any other wave string,
                // including "3ZigZag", uses GetPatternw3.
                if (wave == "5ZigZag")
                {
                    patternCode = FormasyonVeTrendler.GetPatternw5No(t0, t1, t2, d0, d1, d2, bias, _formasyon);
                }
                else if (wave == "4ZigZag")
                {
                    patternCode = FormasyonVeTrendler.GetPatternw4(t0, t1, t2, d0, d1, d2, bias, _formasyon);
                }
                else
                {
                    patternCode = FormasyonVeTrendler.GetPatternw3(t0, t1, t2, d0, d1, d2, bias, _formasyon);
                }

                var set = new PatternSet
                {
                    PatternCode = patternCode,
                    TrendYonu = bias
                };

                // "3ZigZag" adds four points, oldest first, alternating peak and trough. With bias
                // "AYI" the sequence starts at trough d1 and ends at peak t0. With "BOĞA" it
                // starts at peak t1 and ends at trough d0.
                if (wave == "3ZigZag")
                {
                    if (bias == "AYI")
                    {
                        set.Bars.Add(_formasyon.DipBarlar[dipEnd - 1]);
                        set.Prices.Add(d1);
                        set.Bars.Add(_formasyon.TepeBarlar[tepeEnd - 1]);
                        set.Prices.Add(t1);
                        set.Bars.Add(_formasyon.DipBarlar[dipEnd]);
                        set.Prices.Add(d0);
                        set.Bars.Add(_formasyon.TepeBarlar[tepeEnd]);
                        set.Prices.Add(t0);
                    }
                    else
                    {
                        set.Bars.Add(_formasyon.TepeBarlar[tepeEnd - 1]);
                        set.Prices.Add(t1);
                        set.Bars.Add(_formasyon.DipBarlar[dipEnd - 1]);
                        set.Prices.Add(d1);
                        set.Bars.Add(_formasyon.TepeBarlar[tepeEnd]);
                        set.Prices.Add(t0);
                        set.Bars.Add(_formasyon.DipBarlar[dipEnd]);
                        set.Prices.Add(d0);
                    }
                }
                else if (wave == "4ZigZag")
                {
                    // "4ZigZag" adds five points only when the code is not "99". A "99" set is
                    // still added to the list, but with empty Bars and Prices.
                    if (bias == "AYI" && patternCode != "99")
                    {
                        set.Bars.Add(_formasyon.TepeBarlar[tepeEnd - 2]);
                        set.Prices.Add(t2);
                        set.Bars.Add(_formasyon.DipBarlar[dipEnd - 1]);
                        set.Prices.Add(d1);
                        set.Bars.Add(_formasyon.TepeBarlar[tepeEnd - 1]);
                        set.Prices.Add(t1);
                        set.Bars.Add(_formasyon.DipBarlar[dipEnd]);
                        set.Prices.Add(d0);
                        set.Bars.Add(_formasyon.TepeBarlar[tepeEnd]);
                        set.Prices.Add(t0);
                    }
                    else if (bias == "BOĞA" && patternCode != "99")
                    {
                        set.Bars.Add(_formasyon.DipBarlar[dipEnd - 2]);
                        set.Prices.Add(d2);
                        set.Bars.Add(_formasyon.TepeBarlar[tepeEnd - 1]);
                        set.Prices.Add(t1);
                        set.Bars.Add(_formasyon.DipBarlar[dipEnd - 1]);
                        set.Prices.Add(d1);
                        set.Bars.Add(_formasyon.TepeBarlar[tepeEnd]);
                        set.Prices.Add(t0);
                        set.Bars.Add(_formasyon.DipBarlar[dipEnd]);
                        set.Prices.Add(d0);
                    }
                }
                else
                {
                    // Every other wave value, including "5ZigZag", adds all six points, oldest
                    // first, starting from the trough for "AYI" and from the peak for "BOĞA".
                    if (bias == "AYI")
                    {
                        set.Bars.Add(_formasyon.DipBarlar[dipEnd - 2]);
                        set.Prices.Add(d2);
                        set.Bars.Add(_formasyon.TepeBarlar[tepeEnd - 2]);
                        set.Prices.Add(t2);
                        set.Bars.Add(_formasyon.DipBarlar[dipEnd - 1]);
                        set.Prices.Add(d1);
                        set.Bars.Add(_formasyon.TepeBarlar[tepeEnd - 1]);
                        set.Prices.Add(t1);
                        set.Bars.Add(_formasyon.DipBarlar[dipEnd]);
                        set.Prices.Add(d0);
                        set.Bars.Add(_formasyon.TepeBarlar[tepeEnd]);
                        set.Prices.Add(t0);
                    }
                    else
                    {
                        set.Bars.Add(_formasyon.TepeBarlar[tepeEnd - 2]);
                        set.Prices.Add(t2);
                        set.Bars.Add(_formasyon.DipBarlar[dipEnd - 2]);
                        set.Prices.Add(d2);
                        set.Bars.Add(_formasyon.TepeBarlar[tepeEnd - 1]);
                        set.Prices.Add(t1);
                        set.Bars.Add(_formasyon.DipBarlar[dipEnd - 1]);
                        set.Prices.Add(d1);
                        set.Bars.Add(_formasyon.TepeBarlar[tepeEnd]);
                        set.Prices.Add(t0);
                        set.Bars.Add(_formasyon.DipBarlar[dipEnd]);
                        set.Prices.Add(d0);
                    }
                }

                list.Add(set);
            }

            return list;
        }

        /// <summary>
        /// Returns the pattern code stored on the newest FormasyonBilgileri entry for the given
        /// wave. Returns an empty string when the list is null or empty, or when the newest entry
        /// is null.
        /// </summary>
        private string GetCurrentPatternCode(string wave)
        {
            if (_formasyon.FormasyonBilgileri == null || _formasyon.FormasyonBilgileri.Count == 0)
            {
                return string.Empty;
            }

            var last = _formasyon.FormasyonBilgileri.Last();
            if (last == null)
            {
                return string.Empty;
            }

            if (wave == "5ZigZag")
            {
                // "5ZigZag" prefers Zigzag5No and falls back to Zigzag5. Any wave other than
                // "5ZigZag" or "4ZigZag" reads Zigzag3.
                return last.Zigzag5No ?? last.Zigzag5 ?? string.Empty;
            }
            if (wave == "4ZigZag")
            {
                return last.Zigzag4 ?? string.Empty;
            }
            return last.Zigzag3 ?? string.Empty;
        }

        /// <summary>
        /// Derives the current direction from which pivot came last: "BOĞA" when the last trough
        /// bar is later than the last peak bar, otherwise "AYI". Returns an empty string when there
        /// is no formation data or either list is empty.
        /// </summary>
        private string GetPivotBias()
        {
            if (_formasyon == null || _formasyon.TepeBarlar.Count == 0 || _formasyon.DipBarlar.Count == 0)
            {
                return string.Empty;
            }

            int tepeBar = _formasyon.TepeBarlar.Last();
            int dipBar = _formasyon.DipBarlar.Last();
            return dipBar > tepeBar ? "BOĞA" : "AYI";
        }

        /// <summary>
        /// Maps free-form bias text onto the two labels used above. Input is upper-cased
        /// invariantly, so "boğa" becomes "BOĞA" and "ayi" becomes "AYI". Text matching neither is
        /// returned upper-cased, and blank input gives an empty string.
        /// </summary>
        private static string NormalizePatternBias(string bias)
        {
            if (string.IsNullOrWhiteSpace(bias))
            {
                return string.Empty;
            }

            var normalized = bias.ToUpperInvariant();
            // "BO" is tested first, so text that contains both markers resolves to "BOĞA".
            if (normalized.Contains("BO"))
            {
                return "BOĞA";
            }
            if (normalized.Contains("AYI"))
            {
                return "AYI";
            }
            return normalized;
        }

        /// <summary>
        /// Returns the horizontal centre of a bar's slot. For example, with rect.Width 800 and
        /// _visibleCount 100, each slot is 8 px wide, so bar _visibleStart + 3 maps to rect.Left +
        /// 3.5 * 8 = rect.Left + 28.
        /// </summary>
        private float GetXForBar(Rectangle rect, int barIndex)
        {
            float candleWidth = (float)rect.Width / _visibleCount;
            return rect.Left + ((barIndex - _visibleStart) + 0.5f) * candleWidth;
        }

        /// <summary>
        /// Draws the Ftrend layer. Each of the three lines and three dot series has its own on/off
        /// switch in the current Ftrend settings.
        /// </summary>
        private void DrawFtrend(Graphics g, Rectangle rect, float minPrice, float maxPrice, int visibleEnd)
        {
            if ((_layers & WorkspaceIndicatorLayer.Ftrend) != WorkspaceIndicatorLayer.Ftrend || _ftrend == null)
            {
                return;
            }

            TradeWorkspaceFtrendSettings settings = TradeWorkspaceFtrendSettingsStore.Current;
            // Only the grey line uses this fixed grey. The magenta and turquoise series use named
            // colors.
            Color lineColor = Color.FromArgb(135, 135, 135);

            if (settings.GriCizgiAcik)
            {
                DrawSeries(g, rect, _ftrend.GriCizgi, lineColor, minPrice, maxPrice, visibleEnd, 1.7f);
            }

            if (settings.FusyaCizgiAcik)
            {
                DrawSeries(g, rect, _ftrend.FusyaCizgi, Color.Magenta, minPrice, maxPrice, visibleEnd, 1.7f);
            }

            if (settings.TurkuazCizgiAcik)
            {
                DrawSeries(g, rect, _ftrend.TurkuazCizgi, Color.Turquoise, minPrice, maxPrice, visibleEnd, 1.7f);
            }

            if (settings.GriNoktaAcik)
            {
                // Dot series are drawn after all lines so the dots sit on top. The grey dots are
                // colored bar by bar through ResolveGriNoktaColor, while the other two use one
                // fixed color.
                DrawDots(g, rect, _ftrend.GriNokta, minPrice, maxPrice, visibleEnd, i => ResolveGriNoktaColor(settings, i), 3.6f);
            }

            if (settings.FusyaNoktaAcik)
            {
                DrawDots(g, rect, _ftrend.FusyaNokta, minPrice, maxPrice, visibleEnd, i => Color.Magenta, 3.6f);
            }

            if (settings.TurkuazNoktaAcik)
            {
                DrawDots(g, rect, _ftrend.TurkuazNokta, minPrice, maxPrice, visibleEnd, i => Color.Turquoise, 3.6f);
            }
        }

        /// <summary>
        /// Colors a grey Ftrend dot by comparing that bar's close with the dot's value. This
        /// happens only when GriNoktaKapanisaGoreRenklendir is on. If the option is off, if either
        /// series is null or too short for the index, or if either value is not finite and
        /// positive, it returns neutral grey (140, 140, 140).
        /// </summary>
        private Color ResolveGriNoktaColor(TradeWorkspaceFtrendSettings settings, int index)
        {
            if (!settings.GriNoktaKapanisaGoreRenklendir ||
                _grafik == null ||
                _grafik.C == null ||
                index < 0 ||
                index >= _grafik.C.Count ||
                _ftrend == null ||
                _ftrend.GriNokta == null ||
                index >= _ftrend.GriNokta.Count)
            {
                return Color.FromArgb(140, 140, 140);
            }

            float close = _grafik.C[index];
            float grey = _ftrend.GriNokta[index];

            if (!IsFinitePositive(close) || !IsFinitePositive(grey))
            {
                return Color.FromArgb(140, 140, 140);
            }

            // A close above the dot gives LimeGreen, a close below gives Red, and an exact tie
            // stays neutral grey.
            if (close > grey)
            {
                return Color.LimeGreen;
            }

            if (close < grey)
            {
                return Color.Red;
            }

            return Color.FromArgb(140, 140, 140);
        }

        /// <summary>
        /// Draws the Pivot1453 layer: optional EMA lines with last-value labels, the level overlay,
        /// optional cross history and short levels, and finally a dashed full-width line and label
        /// at the newest pivot price.
        /// </summary>
        private void DrawPivot(Graphics g, Rectangle rect, float minPrice, float maxPrice)
        {
            if ((_layers & WorkspaceIndicatorLayer.Pivot1453) != WorkspaceIndicatorLayer.Pivot1453 || _pivot == null)
            {
                return;
            }

            // Falls back to default settings when the store has none, so the switches below are
            // never read from null.
            ideal.GrafikAyarlar.TradeWorkspacePivot1453Settings settings = ideal.GrafikAyarlar.TradeWorkspacePivot1453SettingsStore.Current
                ?? ideal.GrafikAyarlar.TradeWorkspacePivot1453Settings.CreateDefault();

            // The visible end is clipped to the pivot's own bar count, so pivot drawing never
            // reads past its series even if the chart shows more bars.
            int visibleEnd = Math.Min(_pivot.BarSayisi - 1, _visibleStart + _visibleCount - 1);
            if (visibleEnd < _visibleStart)
            {
                return;
            }

            // A zero, negative or non-finite price range would make the price-to-Y mapping
            // meaningless, so nothing is drawn.
            float range = maxPrice - minPrice;
            if (!IsFinite(range) || range <= 0f)
            {
                return;
            }

            // The newest entry in SonBarBilgileri supplies the pivot price, its level name and the
            // status used for the overlay labels.
            PivotSonBarBilgi lastInfo = _pivot.SonBarBilgileri != null && _pivot.SonBarBilgileri.Count > 0
                ? _pivot.SonBarBilgileri.Last()
                : null;

            if (settings.EmaAcik)
            {
                DrawSeries(g, rect, _pivot.Mov60, Color.OrangeRed, minPrice, maxPrice, visibleEnd, 1.4f);
                DrawSeriesLastValueLabel(g, rect, _pivot.Mov60, visibleEnd, minPrice, maxPrice, "EMA60", Color.OrangeRed);
                DrawSeries(g, rect, _pivot.Mov270, Color.LimeGreen, minPrice, maxPrice, visibleEnd, 1.4f);
                DrawSeriesLastValueLabel(g, rect, _pivot.Mov270, visibleEnd, minPrice, maxPrice, "EMA270", Color.LimeGreen);
                DrawSeries(g, rect, _pivot.Mov360, Color.DodgerBlue, minPrice, maxPrice, visibleEnd, 1.4f);
                DrawSeriesLastValueLabel(g, rect, _pivot.Mov360, visibleEnd, minPrice, maxPrice, "EMA360", Color.DodgerBlue);
            }

            // The suffix is non-empty only when the newest status text marks the pivot as
            // temporary (see BuildPivotStatusSuffix).
            string statusSuffix = BuildPivotStatusSuffix(lastInfo != null ? lastInfo.Durum : null);
            DrawPivotAreaOverlay(g, rect, minPrice, range, visibleEnd, settings.DolguGoster, statusSuffix);

            if (settings.GecmisPivotlarGoster)
            {
                DrawPivotCrossHistory(g, rect, minPrice, range, visibleEnd);
            }

            if (settings.KisaPivotlarGoster)
            {
                DrawPivotShortLevels(g, rect, minPrice, range, visibleEnd);
            }

            // Without a newest pivot entry, the overlays above are still drawn, but the pivot line
            // and its label are skipped.
            if (lastInfo == null)
            {
                return;
            }

            float pivotY = MapPriceToY(lastInfo.Fiyat, rect, minPrice, range);
            using (Pen pivotPen = new Pen(Color.FromArgb(99, 102, 241), 1f))
            {
                pivotPen.DashStyle = DashStyle.Dash;
                g.DrawLine(pivotPen, rect.Left, pivotY, rect.Right, pivotY);
            }

            using (Font pivotFont = new Font("Segoe UI", 8f, FontStyle.Bold))
            using (SolidBrush pivotBrush = new SolidBrush(Color.FromArgb(165, 180, 252)))
            {
                // The label is drawn 18 px above the line at the left edge and names the level
                // from HangiSeviye.
                g.DrawString("Pivot " + lastInfo.HangiSeviye, pivotFont, pivotBrush, rect.Left + 6, pivotY - 18f);
            }
        }

        /// <summary>
        /// For each recorded positive and negative cross, draws a band from the cross bar until the
        /// next opposite cross or the visible end. Each band has a solid reference line, a short
        /// vertical tick and 17 faint multiple levels.
        /// </summary>
        private void DrawPivotCrossHistory(Graphics g, Rectangle rect, float minPrice, float range, int visibleEnd)
        {
            if (_pivot == null || _pivot.BarSayisi <= 0)
            {
                return;
            }

            // Returns the first entry, in list order, that is greater than x, or -1 when the list
            // is null or has no such entry.
            int FindNextGreater(List<int> arr, int x)
            {
                if (arr == null)
                {
                    return -1;
                }

                for (int i = 0; i < arr.Count; i++)
                {
                    if (arr[i] > x)
                    {
                        return arr[i];
                    }
                }

                return -1;
            }

            // The multipliers match the ones in DrawPivotAreaOverlay, so history bands and the
            // live overlay share the same level ladder.
            float[] katsayi = new float[]
            {
                1f, 1.5f, 2f, 3f, 4.5f, 10f, 20f, 30f, 45f, 100f,
                200f, 300f, 450f, 1000f, 2000f, 3000f, 4500f, 10000f
            };

            // Each color array has 17 entries against 18 multipliers, so an index of 17 wraps to
            // entry 0 through the modulo used below.
            Color[] bogaRenk = new Color[]
            {
                Color.Blue, Color.Lime, Color.Gray, Color.Fuchsia, Color.Turquoise, Color.Lime, Color.Gray, Color.Fuchsia, Color.Turquoise,
                Color.Lime, Color.Gray, Color.Fuchsia, Color.Turquoise, Color.Lime, Color.Gray, Color.Fuchsia, Color.Turquoise
            };

            Color[] ayiRenk = new Color[]
            {
                Color.Red, Color.Lime, Color.Gray, Color.Fuchsia, Color.Turquoise, Color.Lime, Color.Gray, Color.Fuchsia, Color.Turquoise,
                Color.Lime, Color.Gray, Color.Fuchsia, Color.Turquoise, Color.Lime, Color.Gray, Color.Fuchsia, Color.Turquoise
            };

            // Draws one band. basBar is the cross bar, refFiyat the cross price, and pozitif picks
            // multiplying (true) or dividing (false) for the levels and blue or red for the base
            // line.
            void DrawBand(int basBar, float refFiyat, bool pozitif)
            {
                if (basBar < 0 || !IsFinitePositive(refFiyat))
                {
                    return;
                }

                // A positive band ends at the first negative cross after it, and a negative band
                // ends at the first positive cross after it.
                int sonrakiKrosBar = pozitif
                    ? FindNextGreater(_pivot.NegatifKrosBar, basBar)
                    : FindNextGreater(_pivot.PozitifKrosBar, basBar);

                // With no later opposite cross, the band runs to the visible end. A band that ends
                // before the window or starts after it gives yeniSon < bandStartVisible and is
                // skipped.
                int yeniSon = sonrakiKrosBar == -1 ? visibleEnd : Math.Min(sonrakiKrosBar, visibleEnd);
                int bandStartVisible = Math.Max(_visibleStart, basBar);
                if (yeniSon < bandStartVisible)
                {
                    return;
                }

                Color ana = pozitif ? Color.Blue : Color.Red;

                using (Pen pen = new Pen(ana, 1.5f))
                {
                    pen.DashStyle = DashStyle.Solid;
                    float y = MapPriceToY(refFiyat, rect, minPrice, range);
                    g.DrawLine(pen, GetXForBar(rect, bandStartVisible), y, GetXForBar(rect, yeniSon), y);
                }

                using (Pen capPen = new Pen(ana, 1.3f))
                {
                    capPen.DashStyle = DashStyle.Solid;
                    // The tick spans 0.6% below to 0.6% above the reference price at the band's
                    // first visible bar. At 100 it runs from 99.4 to 100.6.
                    float y1 = MapPriceToY(refFiyat * 0.994f, rect, minPrice, range);
                    float y2 = MapPriceToY(refFiyat * 1.006f, rect, minPrice, range);
                    g.DrawLine(capPen, GetXForBar(rect, bandStartVisible), y1, GetXForBar(rect, bandStartVisible), y2);
                }

                // Skips multiplier 1, which equals the base line, and draws levels 1.5x through
                // 10000x. For example, refFiyat 50 with k = 2 gives 100 on a positive band and 25
                // on a negative one. At k = 17 the color wraps to entry 0, so that level is blue
                // or red.
                for (int k = 1; k <= 17; k++)
                {
                    float hedef = pozitif ? refFiyat * katsayi[k] : refFiyat / katsayi[k];
                    if (!IsFinitePositive(hedef))
                    {
                        continue;
                    }

                    Color seviyeRenk = pozitif ? bogaRenk[k % bogaRenk.Length] : ayiRenk[k % ayiRenk.Length];

                    using (Pen pen = new Pen(Color.FromArgb(130, seviyeRenk), 1f))
                    {
                        float y = MapPriceToY(hedef, rect, minPrice, range);
                        g.DrawLine(pen, GetXForBar(rect, bandStartVisible), y, GetXForBar(rect, yeniSon), y);
                    }
                }
            }

            // Bars and prices are paired by index, and the loop stops at the shorter of the two
            // lists.
            for (int i = 0; i < _pivot.PozitifKrosBar.Count && i < _pivot.PozitifKrosFiyat.Count; i++)
            {
                DrawBand(_pivot.PozitifKrosBar[i], _pivot.PozitifKrosFiyat[i], true);
            }

            for (int i = 0; i < _pivot.NegatifKrosBar.Count && i < _pivot.NegatifKrosFiyat.Count; i++)
            {
                DrawBand(_pivot.NegatifKrosBar[i], _pivot.NegatifKrosFiyat[i], false);
            }
        }

        /// <summary>
        /// Shades the pivot level ladder from an anchor price across the visible bars. Each zone
        /// between consecutive multipliers gets an optional fill, a dashed main line with a label,
        /// and three dotted sub-levels at quarters of the zone. The zone at activeLevelIndex is
        /// drawn stronger.
        /// </summary>
        private void DrawPivotAreaOverlay(
            Graphics g,
            Rectangle rect,
            float minPrice,
            float range,
            int visibleEnd,
            bool showFill,
            string statusSuffix)
        {
            if (_pivot == null || _grafik == null || _pivot.BarSayisi <= 0)
            {
                return;
            }

            bool bullish;
            float anchorLevel;
            int anchorBar;
            int activeLevelIndex;
            bool isTemporaryOverlay;
            // The context supplies direction, anchor price and bar, the active zone, and whether
            // the overlay is temporary. If it cannot be resolved, nothing is drawn.
            if (!TryResolvePivotOverlayContext(
                    visibleEnd,
                    out bullish,
                    out anchorLevel,
                    out anchorBar,
                    out activeLevelIndex,
                    out isTemporaryOverlay))
            {
                return;
            }

            if (anchorBar < 0)
            {
                return;
            }

            // A temporary overlay starts at ResolvePivotTemporaryStartBar, otherwise at the anchor
            // bar. Both are clamped to the first visible bar.
            int startBar = isTemporaryOverlay
                ? Math.Max(_visibleStart, ResolvePivotTemporaryStartBar(visibleEnd, bullish, anchorBar))
                : Math.Max(_visibleStart, anchorBar);
            int endBar = visibleEnd;
            // At least two bars of width are needed for the zones.
            if (endBar <= startBar)
            {
                return;
            }

            float x1 = GetXForBar(rect, startBar);
            float x2 = GetXForBar(rect, endBar);
            float[] katsayi = new float[]
            {
                1f, 1.5f, 2f, 3f, 4.5f, 10f, 20f, 30f, 45f, 100f,
                200f, 300f, 450f, 1000f, 2000f, 3000f, 4500f, 10000f
            };

            Color[] bogaRenk = new Color[]
            {
                Color.Blue, Color.Lime, Color.Gray, Color.Fuchsia, Color.Turquoise, Color.Lime, Color.Gray, Color.Fuchsia, Color.Turquoise,
                Color.Lime, Color.Gray, Color.Fuchsia, Color.Turquoise, Color.Lime, Color.Gray, Color.Fuchsia, Color.Turquoise
            };

            Color[] ayiRenk = new Color[]
            {
                Color.Red, Color.Lime, Color.Gray, Color.Fuchsia, Color.Turquoise, Color.Lime, Color.Gray, Color.Fuchsia, Color.Turquoise,
                Color.Lime, Color.Gray, Color.Fuchsia, Color.Turquoise, Color.Lime, Color.Gray, Color.Fuchsia, Color.Turquoise
            };

            using (Font labelFont = new Font("Segoe UI", 7.5f, FontStyle.Bold))
            {
                int startIndex = 0;
                // The loop stops one short of the last multiplier because each zone reads
                // katsayi[i] and katsayi[i + 1]. The top line of the last zone is drawn separately
                // after the loop.
                int endIndex = katsayi.Length - 2;
                // Decimals are resolved once for the whole visible range, so every label in the
                // ladder uses the same precision.
                int decimals = ResolveAdaptivePriceDecimals(minPrice, minPrice + range, visibleEnd);

                for (int i = startIndex; i <= endIndex; i++)
                {
                    // Bullish zones grow upward by multiplying the anchor, other zones shrink by
                    // dividing it. With anchor 10 and i = 0, bullish gives 10 and 15, and bearish
                    // gives 10 and about 6.67.
                    float level1 = bullish ? anchorLevel * katsayi[i] : anchorLevel / katsayi[i];
                    float level2 = bullish ? anchorLevel * katsayi[i + 1] : anchorLevel / katsayi[i + 1];
                    if (!IsFinitePositive(level1) || !IsFinitePositive(level2))
                    {
                        continue;
                    }

                    float y1 = MapPriceToY(level1, rect, minPrice, range);
                    float y2 = MapPriceToY(level2, rect, minPrice, range);
                    float top = Math.Min(y1, y2);
                    float bottom = Math.Max(y1, y2);

                    Color regionColor = bullish ? bogaRenk[i % bogaRenk.Length] : ayiRenk[i % ayiRenk.Length];
                    if (showFill)
                    {
                        // Fill alpha is 34 on the dark theme and 52 on the light theme for the
                        // active zone, and 16 or 24 for every other zone.
                        using (SolidBrush brush = new SolidBrush(Color.FromArgb(i == activeLevelIndex ? (_theme == WorkspaceTheme.Dark ? 34 : 52) : (_theme == WorkspaceTheme.Dark ? 16 : 24), regionColor)))
                        {
                            g.FillRectangle(brush, x1, top, Math.Max(1f, x2 - x1), Math.Max(1f, bottom - top));
                        }
                    }

                    using (Pen linePen = new Pen(Color.FromArgb(i == activeLevelIndex ? 180 : 110, regionColor), 1f))
                    {
                        linePen.DashStyle = DashStyle.Dash;
                        g.DrawLine(linePen, x1, y1, x2, y1);
                    }

                    // A temporary overlay always carries the "(geçiçi)" tag. Otherwise the tag
                    // from the newest pivot status is appended, which may be empty.
                    string mainLevelText = FormatAdaptivePrice(level1, decimals) + " :" + GetPivotMainLevelName(bullish, i) + (isTemporaryOverlay ? "(geçiçi)" : statusSuffix);
                    DrawPivotOverlayLabel(g, rect, y1, mainLevelText, regionColor, labelFont, bullish);

                    // The sub-levels split the zone at 25%, 50% and 75% counted from level2 toward
                    // level1. With level1 10 and level2 15 they are 13.75, 12.5 and 11.25, so
                    // "1.AraSeviye" is the one nearest level1.
                    float sub1 = level2 + ((level1 - level2) * 0.25f);
                    float sub2 = level2 + ((level1 - level2) * 0.50f);
                    float sub3 = level2 + ((level1 - level2) * 0.75f);
                    DrawPivotOverlayLevel(g, rect, minPrice, range, x1, x2, sub1, FormatAdaptivePrice(sub1, decimals) + " :3.AraSeviye", regionColor, labelFont, bullish);
                    DrawPivotOverlayLevel(g, rect, minPrice, range, x1, x2, sub2, FormatAdaptivePrice(sub2, decimals) + " :2.AraSeviye", regionColor, labelFont, bullish);
                    DrawPivotOverlayLevel(g, rect, minPrice, range, x1, x2, sub3, FormatAdaptivePrice(sub3, decimals) + " :1.AraSeviye", regionColor, labelFont, bullish);
                }

                // Closes the ladder with the line at the last multiplier. With anchor 10 this is
                // 100000 for bullish and 0.001 otherwise. It uses the wrapped color at index 17.
                float finalLevel = bullish ? anchorLevel * katsayi[katsayi.Length - 1] : anchorLevel / katsayi[katsayi.Length - 1];
                float finalY = MapPriceToY(finalLevel, rect, minPrice, range);
                using (Pen finalPen = new Pen(Color.FromArgb(110, bullish ? bogaRenk[(katsayi.Length - 1) % bogaRenk.Length] : ayiRenk[(katsayi.Length - 1) % ayiRenk.Length]), 1f))
                {
                    finalPen.DashStyle = DashStyle.Dash;
                    g.DrawLine(finalPen, x1, finalY, x2, finalY);
                }

                DrawPivotOverlayLabel(g, rect, finalY, FormatAdaptivePrice(finalLevel, decimals) + " :" + GetPivotMainLevelName(bullish, katsayi.Length - 1) + (isTemporaryOverlay ? "(geçiçi)" : statusSuffix), bullish ? bogaRenk[(katsayi.Length - 1) % bogaRenk.Length] : ayiRenk[(katsayi.Length - 1) % ayiRenk.Length], labelFont, bullish);
            }

        }

        /// <summary>
        /// Draws one dotted sub-level line at alpha 120 between two x positions, then its label.
        /// Values that are not finite and positive are skipped.
        /// </summary>
        private void DrawPivotOverlayLevel(
            Graphics g,
            Rectangle rect,
            float minPrice,
            float range,
            float leftX,
            float rightX,
            float value,
            string text,
            Color color,
            Font font,
            bool bullish)
        {
            if (!IsFinitePositive(value))
            {
                return;
            }

            float y = MapPriceToY(value, rect, minPrice, range);
            using (Pen pen = new Pen(Color.FromArgb(120, color), 1f))
            {
                pen.DashStyle = DashStyle.Dot;
                g.DrawLine(pen, leftX, y, rightX, y);
            }

            DrawPivotOverlayLabel(g, rect, y, text, color, font, bullish);
        }

        /// <summary>
        /// Draws a text chip at the left edge of the chart, centred vertically on y, with a
        /// theme-dependent translucent background behind the text.
        /// </summary>
        private void DrawPivotOverlayLabel(Graphics g, Rectangle rect, float y, string text, Color color, Font font, bool bullish)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            SizeF size = g.MeasureString(text, font);
            float top = y - (size.Height * 0.5f) - 1f;
            // Labels whose chip would come within 2 px of the chart's top or bottom edge are
            // dropped, not clipped, so levels far off-screen leave no stray text.
            if (top < rect.Top + 2f || (top + size.Height + 3f) > rect.Bottom - 2f)
            {
                return;
            }

            // The chip starts 4 px left of the text and is 8 px wider and 3 px taller than the
            // measured text.
            float x = rect.Left + 8f;
            float boxY = top;
            Color chipFill = _theme == WorkspaceTheme.Dark
                ? Color.FromArgb(140, 10, 12, 18)
                : Color.FromArgb(225, 245, 247, 249);
            Color textColor = bullish ? color : color;

            using (SolidBrush chipBrush = new SolidBrush(chipFill))
            using (SolidBrush textBrush = new SolidBrush(textColor))
            {
                g.FillRectangle(chipBrush, x - 4f, boxY, size.Width + 8f, size.Height + 3f);
                g.DrawString(text, font, textBrush, x, boxY + 1f);
            }
        }

        /// <summary>
        /// Turns a pivot status into the label tag. The tag is "(geçiçi)" when the status contains
        /// "geçici" or "gecici", compared ordinally and ignoring case. Any other or blank status
        /// gives an empty string.
        /// </summary>
        private static string BuildPivotStatusSuffix(string durum)
        {
            if (string.IsNullOrWhiteSpace(durum))
            {
                return string.Empty;
            }

            if (durum.IndexOf("geçici", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "(geçiçi)";
            }

            if (durum.IndexOf("gecici", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "(geçiçi)";
            }

            return string.Empty;
        }
    }
}
