/*
 * Draws a candlestick chart on a WinForms panel and layers indicator overlays on top, picked by
 * ActiveMode. The Load methods store the caller's lists as references, set the matching overlay
 * state and call Invalidate. OnPaint then builds one shared price scale from the candles, the
 * Dip/Tepe series and the trend line prices, widened by a 3% margin, and passes it to DrawCandles
 * and to each overlay method. That way every layer maps a price to the same pixel row. In TrendYon
 * and Formasyon modes the height is split 80/20, and the lower strip is a 0–100 panel. A mouse
 * click selects the bar under the cursor using the same width formula as painting, and DrawCandles
 * shows that bar's OHLC values in a box with a close button that the next click can hit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ideal.Indikatorler;
using ideal.Forms;
using ideal;

namespace ideal.Helpers
{
    public class CandleChartControl : Panel
    {
        /// <summary>
        /// Selects which overlays OnPaint draws. TrendYon and Formasyon use the split layout and
        /// both draw the formation overlay and the lower panel. FTrend and Pivot1453 use the full
        /// height with their own overlay. None also takes the full-height path but adds nothing
        /// after the candles, because the switch has no case for it.
        /// </summary>
        public enum ChartViewMode
        {
            None,
            Formasyon,
            FTrend,
            Pivot1453,
            TrendYon
        }

        /// <summary>
        /// A plain auto-property: changing it does not repaint, so callers must Invalidate or call
        /// a Load method afterwards for the new mode to show.
        /// </summary>
        public ChartViewMode ActiveMode { get; set; } = ChartViewMode.None;
        // ============================================================
        // ANALİZ GÖRÜNÜM UI: TEMA VE YATAY ÇİZGİLER
        // ============================================================
        public enum ChartTheme
        {
            Light,
            Dark
        }

        /// <summary>
        /// Read by every Get*Color helper and by the inline theme checks in the draw methods. Only
        /// the ActiveTheme setter changes it, which also resets BackColor.
        /// </summary>
        private ChartTheme _activeTheme = ChartTheme.Light;

        /// <summary>
        /// The setter also updates BackColor. This matters for more than the background:
        /// DrawCandles fills bullish bodies with BackColor, so hollow candles follow the theme.
        /// </summary>
        public ChartTheme ActiveTheme
        {
            get => _activeTheme;
            set
            {
                _activeTheme = value;
                this.BackColor = GetChartBackColor();
                this.Invalidate();
            }
        }

        /// <summary>
        /// Formasyon çizgilerine ek olarak çizilecek yatay seviye çizgileri.
        /// Belirtilen bardan başlayıp grafiğin sonuna kadar çizilir.
        /// </summary>
        public List<(int FromBar, float Price, Color Color, float Width, bool Dashed)> YatayCizgiler { get; set; } = new();

        /// <summary>Formasyonlara ek olarak çizilecek genel trend çizgisi</summary>
        public class TrendLineItem
        {
            /// <summary>
            /// StartBar and EndBar must be valid indexes into the loaded bars, and both prices must
            /// be above zero. Otherwise DrawFormasyon skips the line, and OnPaint leaves a
            /// non-positive price out of the scale.
            /// </summary>
            public int StartBar { get; set; }
            public float StartPrice { get; set; }
            public int EndBar { get; set; }
            public float EndPrice { get; set; }
            public bool Dashed { get; set; }
            public Color Color { get; set; } = Color.DodgerBlue;
            public float Width { get; set; } = 1.0f;
            /// <summary>
            /// When true, DrawFormasyon draws a horizontal piece at EndPrice from EndBar to one bar
            /// past the last candle, and writes EndPrice in the right-hand scale strip.
            /// </summary>
            public bool ExtendToEnd { get; set; } = true; // Son bara kadar uzat
        }

        /// <summary>Analiz modunda çizilen genel çizgiler (trendlines buradan gelir)</summary>
        public List<TrendLineItem> TrendCizgiler { get; set; } = new();

        public Indikatorler.TrendSegment DipTrend { get; set; }
        public Indikatorler.TrendSegment TepeTrend { get; set; }

        /// <summary>
        /// Per-bar price series aligned with the candle indexes. A value of exactly zero means "no
        /// value" and is skipped both when widening the scale and when drawing. Dip21/Tepe21 and
        /// Dip31/Tepe31 are also used as pairs for the filled bands, which need equal counts.
        /// </summary>
        public List<float> Dip31 { get; set; }
        public List<float> Dip21 { get; set; }
        public List<float> Tepe31 { get; set; }
        public List<float> Tepe21 { get; set; }
        /// <summary>
        /// Bar indexes of swing points, in list order. GetTepeSon and GetDipSon read them from the
        /// end. The break lines in DrawFormasyon need at least three entries in each list.
        /// </summary>
        public List<int> DipBarlar { get; set; }
        public List<int> TepeBarlar { get; set; }

        /// <summary>
        /// Null means no info box. A click on a bar sets it, and the close button or a click
        /// outside the bars clears it. DrawCandles also clears it when the index no longer fits the
        /// loaded data.
        /// </summary>
        private int? _selectedBarIndex;

        /// <summary>
        /// Theme color helpers for the background, grid, scale text, divider and wicks. Each picks
        /// a fixed dark-theme ARGB value or a light-theme system/named color.
        /// </summary>
        private Color GetChartBackColor() => _activeTheme == ChartTheme.Dark ? Color.FromArgb(32, 35, 41) : SystemColors.Control;
        private Color GetGridColor() => _activeTheme == ChartTheme.Dark ? Color.FromArgb(62, 67, 76) : Color.Silver;
        private Color GetScaleTextColor() => _activeTheme == ChartTheme.Dark ? Color.FromArgb(195, 199, 209) : Color.Silver;
        private Color GetDividerColor() => _activeTheme == ChartTheme.Dark ? Color.FromArgb(78, 84, 96) : Color.DarkGray;
        private Color GetWickColor() => _activeTheme == ChartTheme.Dark ? Color.FromArgb(160, 166, 178) : Color.Gray;

        /// <summary>
        /// Set by DrawCandles during each paint that shows the info box, and reset to Empty when no
        /// bar is selected. So it always reflects the last painted frame, and the click handler
        /// checks it before any bar hit-test.
        /// </summary>
        Rectangle _closeButtonRect = Rectangle.Empty;

        /// <summary>
        /// The close-button check comes first, so a click on the X only dismisses the box and never
        /// also selects the bar underneath it.
        /// </summary>
        private void CandleChartControl_MouseClick(object sender, MouseEventArgs e)
        {
            // Önce kapat butonunu kontrol et
            if (_closeButtonRect != Rectangle.Empty && _closeButtonRect.Contains(e.Location))
            {
                _selectedBarIndex = null;
                _closeButtonRect = Rectangle.Empty;
                Invalidate();
                return;
            }

            // With no bars there is nothing to select, and the width formula below would divide by
            // zero.
            if (_ohlcData == null || _ohlcData.Count == 0)
                return;

            int chartWidth = ClientSize.Width - _scaleWidth;
            // Same width formula as OnPaint. For example, a 650 px client with a 50 px scale and
            // 100 bars gives 600 / 100 = 6 px per bar. With 300 bars, 600 / 300 gives 2 px per
            // bar, so the candles still fit the chart area. The width never drops below 1 px.
            int candleWidth = Math.Max(1, chartWidth / _ohlcData.Count);

            // Columns start at x = 0 with one candleWidth each, the same as in drawing. Leftover
            // pixels from the integer division land past the last bar: with 600 px of chart and 70
            // bars, candleWidth is 8, bars cover 0–559, and a click at x = 580 gives index 72.
            // That is out of range, so the selection is cleared.
            int barIndex = e.X / candleWidth;

            if (barIndex >= 0 && barIndex < _ohlcData.Count)
            {
                _selectedBarIndex = barIndex;
                Invalidate();
            }
            else
            {
                _selectedBarIndex = null;
                Invalidate();
            }
        }



        /// <summary>
        /// Pen color for the Dip21 and Tepe21 lines in DrawFormasyon. LoadData replaces it only
        /// when a color is passed, so a later load without one keeps the previous color.
        /// </summary>
        public Color FormasyonColor { get; set; } = Color.Gray;

        /// <summary>RSI +50/-50 seviye kesim etiketleri formasyon barının altına çizilir.</summary>
        public List<(int Idx, string Label)> RsiEtiketler { get; set; } = new();

        /// <summary>Zigzag (MinMax) geçiş etiketleri formasyon barının üstünde/altında çizilir.</summary>
        public List<(int Idx, string Label, bool IsLow)> ZigzagEtiketler { get; set; } = new();

        // ── FTREND MODU PROPERTYLERİ ─────────────────────────────
        public List<float> FtrendGriCizgi { get; set; } = new();
        /// <summary>
        /// The Ftrend lists are per-bar prices where zero or negatives mean "no value". The Cizgi
        /// lists are joined into line segments and the Nokta lists are drawn as dots by DrawFtrend.
        /// FtrendGriNokta is also drawn, with a last-value label, in the split-layout branch of
        /// OnPaint.
        /// </summary>
        public List<float> FtrendFusyaCizgi { get; set; } = new();
        public List<float> FtrendTurkuazCizgi { get; set; } = new();
        public List<float> FtrendGriNokta { get; set; } = new();
        public List<float> FtrendFusyaNokta { get; set; } = new();
        public List<float> FtrendTurkuazNokta { get; set; } = new();

        /// <summary>Formasyon barlarına eklenecek BOĞA/AYI onay markerlerı
        /// (Idx, YukariMi, AlarmTetiketMi, Metin, Renk)</summary>
        public List<(int Idx, bool YukariMi, bool AlarmTetiketMi, string Metin, Color Renk)> OnayMarkerlar { get; set; } = new();

        // ── TREND YÖN PROPERTYLERİ ───────────────────────────────
        private List<Color> _trendYonBarRenkleri = new();
        /// <summary>
        /// TrendYon state. CC and HH are values on a 0–100 scale per bar, with optional per-bar
        /// colors, and the bar color list can recolor the candles themselves. Only LoadTrendYonData
        /// replaces these lists, so they stay in place through later LoadData or LoadFtrendData
        /// calls.
        /// </summary>
        private List<float> _trendYonCC = new();
        private List<float> _trendYonHH = new();
        private List<Color> _trendYonCCRenk = new();
        private List<Color> _trendYonHHRenk = new();



    // ── DATA VE CHART AYARLARI ───────────────────────────────
    private List<(float Open, float High, float Low, float Close)> _ohlcData = new();
        /// <summary>
        /// Width in pixels of the right-hand strip that holds price labels. Every chartWidth is
        /// ClientSize.Width minus this value, and the click handler uses the same subtraction.
        /// </summary>
        private int _scaleWidth = 50;

        /// <summary>
        /// Double buffering draws each frame off-screen first, so the many overlay passes in
        /// OnPaint do not flicker. The click handler is attached here once, for the life of the
        /// control.
        /// </summary>
        public CandleChartControl()
        {
            this.DoubleBuffered = true;
            this.BackColor = GetChartBackColor();
            this.MouseClick += CandleChartControl_MouseClick;
        }

        /// <summary>
        /// Replaces only the bars and the pivot info; formation, Ftrend and TrendYon state stay as
        /// they were. The pivot overlay is drawn only while ActiveMode is Pivot1453. A null
        /// sonBarBilgi makes DrawPivot1453 draw nothing.
        /// </summary>
        public void LoadPivot1453Data(List<(float Open, float High, float Low, float Close)> ohlc,
                              PivotSonBarBilgi sonBarBilgi)
        {
            _ohlcData = ohlc;
            _pivotBilgi = sonBarBilgi;
            Invalidate();
        }

        /// <summary>
        /// Any null or empty bar, CC or HH list makes the call return without changing anything or
        /// repainting, so the previous data stays on screen.
        /// </summary>
        public void LoadTrendYonData(
         List<(float Open, float High, float Low, float Close)> ohlcData,
         List<float> cc,
         List<float> hh,
         List<Color> ccRenk,
         List<Color> hhRenk,
         List<Color> barRenkleri = null)
        {
            if (ohlcData == null || cc == null || hh == null)
                return;

            if (ohlcData.Count == 0 || cc.Count == 0 || hh.Count == 0)
                return;

            _ohlcData = ohlcData;
            _trendYonCC = cc;
            _trendYonHH = hh;
            // Null color lists become empty lists, so the draw code falls back to its defaults:
            // gray for HH bars, blue for CC, and green/red candles, because an empty bar color
            // list never matches the bar count.
            _trendYonCCRenk = ccRenk ?? new List<Color>();
            _trendYonHHRenk = hhRenk ?? new List<Color>();
            _trendYonBarRenkleri = barRenkleri ?? new List<Color>();



            Invalidate();
        }

        /// <summary>
        /// Each series and swing list is stored exactly as passed, including null, which the draw
        /// methods treat as "nothing to draw". The optional overlay lists follow two different
        /// rules, noted below.
        /// </summary>
        public void LoadData(
          List<(float Open, float High, float Low, float Close)> ohlcData,
          List<float> dip31 = null,
          List<float> dip21 = null,
          List<float> tepe31 = null,
          List<float> tepe21 = null,
          Color? formasyonColor = null,
          TrendSegment dipTrend = null,
          TrendSegment tepeTrend = null,
          List<int> dipBarlar = null,
          List<int> tepeBarlar = null,
          List<(int Idx, string Label)> rsiEtiketler = null,
          List<(int Idx, string Label, bool IsLow)> zigzagEtiketler = null,
          List<(int Idx, bool YukariMi, bool AlarmTetiketMi, string Metin, Color Renk)> onayMarkerlar = null,
          List<(int FromBar, float Price, Color Color, float Width, bool Dashed)> yatayCizgiler = null,
          List<TrendLineItem> trendCizgiler = null)
        {
            _ohlcData = ohlcData;
            Dip31 = dip31;
            Dip21 = dip21;
            Tepe31 = tepe31;
            Tepe21 = tepe21;
            DipTrend = dipTrend;
            TepeTrend = tepeTrend;
            DipBarlar = dipBarlar;
            TepeBarlar = tepeBarlar;

            // The color is only replaced when a value is given.
            if (formasyonColor.HasValue)
                FormasyonColor = formasyonColor.Value;

            // RSI and zigzag labels keep their previous lists when null is passed. Clearing them
            // needs an explicit empty list.
            if (rsiEtiketler != null)
                RsiEtiketler = rsiEtiketler;

            if (zigzagEtiketler != null)
                ZigzagEtiketler = zigzagEtiketler;

            // Markers, horizontal lines and trend lines are reset to empty when null is passed,
            // unlike the RSI and zigzag labels above.
            OnayMarkerlar = onayMarkerlar ?? new List<(int, bool, bool, string, Color)>();
            YatayCizgiler = yatayCizgiler ?? new List<(int, float, Color, float, bool)>();
            TrendCizgiler = trendCizgiler ?? new List<TrendLineItem>();

            Invalidate();
        }

        /// <summary>
        /// Null series are turned into empty lists because DrawFtrend reads their Count directly
        /// without null checks. The bar list is stored without checks; OnPaint returns early on a
        /// null or empty bar list.
        /// </summary>
        public void LoadFtrendData(
            List<(float Open, float High, float Low, float Close)> ohlc,
            List<float> griCizgi,
            List<float> fusyaCizgi,
            List<float> turkuazCizgi,
            List<float> griNokta,
            List<float> fusyaNokta,
            List<float> turkuazNokta)
        {
            _ohlcData = ohlc;
            FtrendGriCizgi = griCizgi ?? new List<float>();
            FtrendFusyaCizgi = fusyaCizgi ?? new List<float>();
            FtrendTurkuazCizgi = turkuazCizgi ?? new List<float>();
            FtrendGriNokta = griNokta ?? new List<float>();
            FtrendFusyaNokta = fusyaNokta ?? new List<float>();
            FtrendTurkuazNokta = turkuazNokta ?? new List<float>();

            Invalidate();
        }

        // ============================================================
        // PIVOT_1453_PLUS SEVİYE ETİKET VE RENK YARDIMCILARI
        // ============================================================
        public static (string label, Color color) GetSeviyeEtiketVeRenk(string durum, int seviyeNo)
        {
            // Both maps are built on every call. The boğa map has keys 1 to 17 and the ayı map
            // keys 1 to 13, and both repeat a four-name cycle after key 1.
            var bogaMap = new Dictionary<int, string> {
                { 1, "Mavi" }, { 2, "Yeşil" }, { 3, "Gri" }, { 4, "Fuşya" }, { 5, "Turkuaz" },
                { 6, "Yeşil" }, { 7, "Gri" }, { 8, "Fuşya" }, { 9, "Turkuaz" },
                { 10, "Yeşil" }, { 11, "Gri" }, { 12, "Fuşya" }, { 13, "Turkuaz" },
                { 14, "Yeşil" }, { 15, "Gri" }, { 16, "Fuşya" }, { 17, "Turkuaz" }
            };
            var ayiMap = new Dictionary<int, string> {
                { 1, "Kırmızı" }, { 2, "Yeşil" }, { 3, "Gri" }, { 4, "Fuşya" }, { 5, "Turkuaz" },
                { 6, "Yeşil" }, { 7, "Gri" }, { 8, "Fuşya" }, { 9, "Turkuaz" },
                { 10, "Yeşil" }, { 11, "Gri" }, { 12, "Fuşya" }, { 13, "Turkuaz" }
            };

            // Fallback name when durum matches none of the four states or the level number is not
            // a key of the chosen map. For example ("AYI", 14) or ("BOĞA", 0) both give the name
            // "Gri".
            string renkAdi = "Gri";

            // The temporary and confirmed states use the same maps, so "Geçici BOĞA" and "BOĞA"
            // label a level the same way. For example ("BOĞA", 4) returns "4. Fuşya".
            if (durum == "Geçici BOĞA" && bogaMap.ContainsKey(seviyeNo))
                renkAdi = bogaMap[seviyeNo];
            else if (durum == "Geçici AYI" && ayiMap.ContainsKey(seviyeNo))
                renkAdi = ayiMap[seviyeNo];
            else if (durum == "AYI" && ayiMap.ContainsKey(seviyeNo))
                renkAdi = ayiMap[seviyeNo];
            else if (durum == "BOĞA" && bogaMap.ContainsKey(seviyeNo))
                renkAdi = bogaMap[seviyeNo];

            // The Color comes from DetayForm.GetSeviyeRenk by name. The label text always starts
            // with the level number, even when the name fell back to the default.
            var color = DetayForm.GetSeviyeRenk(renkAdi);
            return ($"{seviyeNo}. {renkAdi}", color);
        }

        /// <summary>
        /// Set only by LoadPivot1453Data and read only by DrawPivot1453.
        /// </summary>
        private PivotSonBarBilgi _pivotBilgi;

        /// <summary>
        /// Level lines use ClientSize.Width, so they run across the price scale strip as well. All
        /// levels are derived from the last bar's close, not from any bar the levels were found on.
        /// </summary>
        private void DrawPivot1453(Graphics g, int height, int candleWidth, float minPrice, float priceRange)
        {
            // Without pivot info loaded there is nothing to draw.
            if (_pivotBilgi == null) return;

            // Son barın kapanışını referans al
            float sonClose = _ohlcData.Last().Close;

            // Hangi seviyedeyiz ve bir üst seviye
            string seviyeBilgi = _pivotBilgi.HangiSeviye;
            // Stays 0 when HangiSeviye has no digits or they do not parse. Level 0 is not a map
            // key, so the label becomes "0. Gri" and the next level "1." takes its real color.
            int seviyeNo = 0;

            // Regex ile seviye numarasını çıkar
            var match = System.Text.RegularExpressions.Regex.Match(seviyeBilgi, @"(\d+)");
            // Takes the first digit run only. For example "Seviye 12" yields 12, and the next
            // level below is then 13.
            if (match.Success)
                int.TryParse(match.Groups[1].Value, out seviyeNo);

            // Label and color for the current level and for the next one up. Which of the two
            // lines gets which depends on Durum below.
            var (etiket, renk) = GetSeviyeEtiketVeRenk(_pivotBilgi.Durum, seviyeNo);
            var (etiket2, renk2) = GetSeviyeEtiketVeRenk(_pivotBilgi.Durum, seviyeNo + 1);

            // Ana seviye pozisyonları
            float altAnaSeviye = sonClose + (sonClose * _pivotBilgi.AnaSeviyeAltUzaklik / 100);
            // Each distance is a percentage of the last close. With a close of 200, a lower
            // distance of -2.5 gives 195, and an upper distance of 3 gives 206.
            float ustAnaSeviye = sonClose + (sonClose * _pivotBilgi.AnaSeviyeUstUzaklik / 100);

            // Price-to-pixel mapping used throughout this control, with higher prices nearer the
            // top. For example height 400, minPrice 90 and priceRange 20 put price 95 at 400 -
            // 0.25 * 400 = 300.
            float altAnaY = height - ((altAnaSeviye - minPrice) / priceRange * height);
            float ustAnaY = height - ((ustAnaSeviye - minPrice) / priceRange * height);

            // ANA SEVİYELERİ ÇİZ
            using (Font font = new Font("Segoe UI", 8, FontStyle.Bold))
            {
                // In the BOĞA states the lower main line carries the current level and the upper
                // line the next one. The AYI branch swaps them. Any other Durum value draws no
                // main lines, but the intermediate lines below are still drawn.
                if (_pivotBilgi.Durum == "BOĞA" || _pivotBilgi.Durum == "Geçici BOĞA")
                {
                    // Alt seviye (Mevcut seviye - kalınca)
                    using (Pen penAlt = new Pen(renk, 2))
                    {
                        g.DrawLine(penAlt, 0, altAnaY, ClientSize.Width, altAnaY);
                        // The label box sits at x = 5, 12 px above its line, so the text reads on
                        // top of the line rather than across it.
                        DrawLabelBox(g, etiket, font, renk, 5, altAnaY - 12);
                    }

                    // Üst seviye (Bir üst seviye - kalınca)
                    using (Pen penUst = new Pen(renk2, 2))
                    {
                        g.DrawLine(penUst, 0, ustAnaY, ClientSize.Width, ustAnaY);
                        DrawLabelBox(g, etiket2, font, renk2, 5, ustAnaY - 12);
                    }
                }
                else if (_pivotBilgi.Durum == "AYI" || _pivotBilgi.Durum == "Geçici AYI")
                {
                    // Üst seviye (Mevcut seviye - kalınca)
                    using (Pen penUst = new Pen(renk, 2))
                    {
                        g.DrawLine(penUst, 0, ustAnaY, ClientSize.Width, ustAnaY);
                        DrawLabelBox(g, etiket, font, renk, 5, ustAnaY - 12);
                    }

                    // Alt seviye (Bir üst seviye - kalınca)
                    using (Pen penAlt = new Pen(renk2, 2))
                    {
                        g.DrawLine(penAlt, 0, altAnaY, ClientSize.Width, altAnaY);
                        DrawLabelBox(g, etiket2, font, renk2, 5, altAnaY - 12);
                    }
                }
            }

            // ARA SEVİYELERİ ÇİZ (İnce, kesik)
            using (Pen pen = new Pen(renk, 1))
            using (Font font = new Font("Segoe UI", 8, FontStyle.Bold))
            {
                // Dotted and 1 px, in the current level's color, which sets the intermediate lines
                // apart from the 2 px main lines.
                pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;

                float araAltSeviye = sonClose + (sonClose * _pivotBilgi.AraSeviyeAltUzaklik / 100);
                float araUstSeviye = sonClose + (sonClose * _pivotBilgi.AraSeviyeUstUzaklik / 100);

                float araAltY = height - ((araAltSeviye - minPrice) / priceRange * height);
                float araUstY = height - ((araUstSeviye - minPrice) / priceRange * height);

                // Both intermediate lines are drawn unless the checks below turn one off.
                bool cizAltAraSeviye = true;
                bool cizUstAraSeviye = true;

                // When AraSeviyeler contains "0" or "3", one intermediate line is hidden because
                // it coincides with a main level. Which line is hidden is mirrored between the
                // BOĞA and AYI states.
                if (_pivotBilgi.Durum == "BOĞA" || _pivotBilgi.Durum == "Geçici BOĞA")
                {
                    // Ana seviyelerle çakışan ara seviyeler çizilmez
                    if (_pivotBilgi.AraSeviyeler.Contains("0")) cizAltAraSeviye = false;
                    if (_pivotBilgi.AraSeviyeler.Contains("3")) cizUstAraSeviye = false;
                }
                else if (_pivotBilgi.Durum == "AYI" || _pivotBilgi.Durum == "Geçici AYI")
                {
                    // AYI modunda üst ve alt tersinden değerlendirilir
                    if (_pivotBilgi.AraSeviyeler.Contains("0")) cizUstAraSeviye = false;
                    if (_pivotBilgi.AraSeviyeler.Contains("3")) cizAltAraSeviye = false;
                }

                // Alt ara seviye çiz
                if (cizAltAraSeviye)
                {
                    g.DrawLine(pen, 0, araAltY, ClientSize.Width, araAltY);
                    // Intermediate labels start at x = 150, to the right of the main level labels
                    // at x = 5. They show the level price to two decimals.
                    DrawLabelBox(g, $"{_pivotBilgi.AraSeviyeler} Alt {araAltSeviye:F2}", font, renk, 150, araAltY - 12);
                }

                // Üst ara seviye çiz
                if (cizUstAraSeviye)
                {
                    g.DrawLine(pen, 0, araUstY, ClientSize.Width, araUstY);
                    DrawLabelBox(g, $"{_pivotBilgi.AraSeviyeler} Üst {araUstSeviye:F2}", font, renk, 150, araUstY - 12);
                }
            }
        }

        /// <summary>
        /// y is the top of the text. The background box starts 3 px higher and is 4 px wider than
        /// the measured text. The text is white on backColor, so light level colors give low
        /// contrast.
        /// </summary>
        private void DrawLabelBox(Graphics g, string text, Font font, Color backColor, int x, float y)
        {
            using (SolidBrush brushText = new SolidBrush(Color.White))
            using (SolidBrush brushBack = new SolidBrush(backColor))
            {
                SizeF size = g.MeasureString(text, font);
                RectangleF rect = new RectangleF(x, y - 3, size.Width + 4, size.Height);

                // Arka plan
                g.FillRectangle(brushBack, rect);

                // Metin
                g.DrawString(text, font, brushText, x, y);
            }
        }

        /// <summary>
        /// Draws the lower panel, whose top is offsetY and whose height is panelHeight. Values map
        /// linearly with 0 at the bottom and 100 at the top. For example with offsetY 400 and
        /// panelHeight 100, a value of 60 lands at y = 500 - 60 = 440.
        /// </summary>
        private void DrawTrendYon(Graphics g, int offsetY, int panelHeight, int candleWidth)
        {
            if (_trendYonCC == null || _trendYonHH == null) return;

            // Draws only as many bars as all three lists cover. The color lists are checked per
            // index separately, and a shorter color list falls back to the default colors.
            int barCount = Math.Min(_ohlcData.Count, Math.Min(_trendYonCC.Count, _trendYonHH.Count));

            // 0-100 ölçeği için panel yüksekliğini kullanarak çiz
            // offsetY en tepeyi, panelHeight panel yüksekliği
            // 0 değeri en altta, 100 değeri en üstte

            float bottomY = offsetY + panelHeight;

            // Y1) Background grid (0-20-40-60-80)
            using (Font font = new Font("Segoe UI", 7))
            using (SolidBrush brush = new SolidBrush(Color.Silver))
            {
                // Grid lines at 0, 20, 40, 60 and 80 (the loop stops before 100). They are drawn
                // before the bar-count check, so the empty panel still shows its scale. Values are
                // labelled 30 px from the right edge.
                using (Pen penGrid = new Pen(_activeTheme == ChartTheme.Dark ? Color.FromArgb(70, 120, 124, 132) : Color.FromArgb(120, Color.LightGray), 1))
                {
                    for (int val = 0; val <= 80; val += 20)
                    {
                        float y = bottomY - ((float)val / 100) * panelHeight;
                        g.DrawString(val.ToString("F0"), font, brush, ClientSize.Width - 30, y - 6);
                        g.DrawLine(penGrid, 0, y, ClientSize.Width - _scaleWidth, y);
                    }
                }
            }

            // With no bars to draw, only the grid remains.
            if (barCount <= 0) return;

            // Y2) Canlı etiketler: son değerler daima panel içinde ve okunabilir konumlandırılır.
            int lastIndex = barCount - 1;
            // The live labels show the last drawn bar's values, which can be earlier than the last
            // candle if CC or HH are shorter.
            float ccVal = _trendYonCC[lastIndex];
            float hhVal = _trendYonHH[lastIndex];

            // Raw label positions before clamping to the panel edges.
            float ccY = bottomY - (ccVal / 100f * panelHeight);
            float hhY = bottomY - (hhVal / 100f * panelHeight);

            // Alt sınır koruması: Etiket asla en alttan taşmasın (Offset 12)
            if (ccY > bottomY - 12) ccY = bottomY - 12;
            if (hhY > bottomY - 12) hhY = bottomY - 24;

            // Üst sınır koruması: Etiket asla en üstten taşmasın (Offset 5)
            if (ccY < offsetY + 5) ccY = offsetY + 5;
            if (hhY < offsetY + 5) hhY = offsetY + 17;

            // The overlap check runs after the edge clamps and is not clamped again.
            using (Font fontLabel = new Font("Segoe UI", 8, FontStyle.Bold))
            {
                // Çakışmayı önlemek için : CC etiketi HH etiketiyle çakışıyorsa ayır
                if (Math.Abs(ccY - hhY) < 12f)
                {
                    // For example hhY 450 and ccY 455 are less than 12 px apart, so ccY becomes
                    // 438.
                    ccY = hhY - 12f; // CC etiketini HH'nin 12px yukarısına at
                }



                string labelHH = $"HH:{hhVal:F1}";
                // Uses the last bar's HH color when the color list covers it, otherwise gray.
                Brush brushHH = (_trendYonHHRenk != null && lastIndex < _trendYonHHRenk.Count)
                       ? new SolidBrush(_trendYonHHRenk[lastIndex])
                       : Brushes.Gray;
                // The label starts 45 px from the right edge, so it overlaps the price scale strip
                // rather than the bars.
                g.DrawString(labelHH, fontLabel, brushHH, ClientSize.Width - 45, hhY - 6);



                string labelCC = $"CC:{ccVal:F1}";
                Brush brushCC = (_trendYonCCRenk != null && lastIndex < _trendYonCCRenk.Count)
                       ? new SolidBrush(_trendYonCCRenk[lastIndex])
                       : Brushes.Blue;
                g.DrawString(labelCC, fontLabel, brushCC, ClientSize.Width - 45, ccY - 6);
            }

            // Y3) HH Çubukları (renkleri HH renk listesinden)
            for (int i = 0; i < barCount; i++)
            {
                // A bar where both CC and HH are exactly 0 is drawn at full height (value 100)
                // instead of as an empty bar.
                float barHHValue = _trendYonHH[i];
                if (_trendYonCC[i] == 0 && _trendYonHH[i] == 0) barHHValue = 100;

                // Top of the HH bar in pixels; the bar is filled from here down to the panel
                // bottom.
                float barY = bottomY - (barHHValue / 100) * panelHeight;

                // The bar is a quarter of the candle width, at least 1 px, and centered in the
                // candle's column. With candleWidth 8 it is 2 px wide and starts at i * 8 + 3.
                int hhBarWidth = Math.Max(1, candleWidth / 4);
                int barX = (i * candleWidth) + (candleWidth - hhBarWidth) / 2;

                Brush barBrush = (_trendYonHHRenk != null && i < _trendYonHHRenk.Count)
                    ? new SolidBrush(_trendYonHHRenk[i])
                    : Brushes.Gray;

                // The height is bottomY - barY, so a value of 0 gives a zero-height rectangle.
                g.FillRectangle(barBrush,
                    barX, barY, hhBarWidth, bottomY - barY);
            }

            // Y3) CC Çizgisi (kesiksiz, normal stilde)
            for (int i = 1; i < barCount; i++)
            {
                // Each segment joins the centers of bars i-1 and i and takes bar i's CC color, so
                // the first bar's color is never used for the line.
                float yPrev = bottomY - (_trendYonCC[i - 1] / 100) * panelHeight;
                float yCurr = bottomY - (_trendYonCC[i] / 100) * panelHeight;

                using (Pen pen = new Pen(
                    (_trendYonCCRenk != null && i < _trendYonCCRenk.Count)
                        ? _trendYonCCRenk[i]
                        : Color.Blue, 2))
                {
                    g.DrawLine(pen,
                        (i - 1) * candleWidth + candleWidth / 2, yPrev,
                        i * candleWidth + candleWidth / 2, yCurr);
                }
            }
        }

        /// <summary>
        /// The order matters: the price range is computed first and passed to every draw call, so
        /// candles and overlays share one price-to-pixel mapping.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // An empty bar list would make the candle-width division below fail, so nothing is
            // drawn.
            if (_ohlcData == null || _ohlcData.Count == 0) return;

            var g = e.Graphics;

            int width = ClientSize.Width;
            int height = ClientSize.Height;

            int chartWidth = width - _scaleWidth;
            // Must stay identical to the formula in the click handler, or clicks would select a
            // different bar than the one drawn under the cursor.
            int candleWidth = Math.Max(1, chartWidth / _ohlcData.Count);

            // Both split-layout modes draw the candles, the formation overlay and the TrendYon
            // panel together. The candle area alone sets the price scale.
            if (ActiveMode == ChartViewMode.TrendYon || ActiveMode == ChartViewMode.Formasyon)
            {
                // For example a 500 px control gives 400 px of candles and a 100 px lower panel.
                int candlePanelHeight = (int)(height * 0.80f);
                int trendPanelHeight = height - candlePanelHeight;

                // Normal grafik aralığını hesapla
                float maxPrice = float.MinValue;
                // Starts from the extreme float values so that the first bar's High and Low
                // replace them.
                float minPrice = float.MaxValue;

                // Candle highs and lows form the base of the range; the series below can only
                // widen it.
                foreach (var d in _ohlcData)
                {
                    maxPrice = Math.Max(maxPrice, d.High);
                    minPrice = Math.Min(minPrice, d.Low);
                }

                // Zero is skipped because the series use it as "no value". Negative values still
                // count, so they widen the range downward.
                void AdjustMinMax(List<float> serie)
                {
                    if (serie == null || serie.Count == 0) return;
                    foreach (float val in serie)
                    {
                        if (val != 0)
                        {
                            if (val > maxPrice) maxPrice = val;
                            if (val < minPrice) minPrice = val;
                        }
                    }
                }

                // Only the four formation series widen the scale. Ftrend and TrendYon values are
                // not included here.
                AdjustMinMax(Dip31);
                AdjustMinMax(Dip21);
                AdjustMinMax(Tepe31);
                AdjustMinMax(Tepe21);

                // 🆕 TREND ÇİZGİLERİNİ DE GRAFIK ÖLÇEĞİNE DAHIL ET
                if (TrendCizgiler != null && TrendCizgiler.Count > 0)
                {
                    // Only positive prices widen the scale, matching the check that skips trend
                    // lines with a non-positive price when drawing.
                    foreach (var t in TrendCizgiler)
                    {
                        if (t.StartPrice > 0)
                        {
                            maxPrice = Math.Max(maxPrice, t.StartPrice);
                            minPrice = Math.Min(minPrice, t.StartPrice);
                        }
                        if (t.EndPrice > 0)
                        {
                            maxPrice = Math.Max(maxPrice, t.EndPrice);
                            minPrice = Math.Min(minPrice, t.EndPrice);
                        }
                    }
                }

                // Flat data, such as one bar with High equal to Low, gives a range of 0. Replacing
                // it with 1 avoids a division by zero in every price-to-pixel mapping.
                float priceRange = maxPrice - minPrice;
                if (priceRange <= 0) priceRange = 1;

                // Pads 3% of the range above and below so extreme wicks do not touch the edges.
                // For example a range of 100 to 110 becomes 99.7 to 110.3, and priceRange becomes
                // 10.6.
                float margin = priceRange * 0.03f;
                // Tüm grafik aynı ölçek aralığı
                minPrice -= margin;
                maxPrice += margin;
                priceRange = maxPrice - minPrice;

                // Mumları çiz
                DrawCandles(g, width, chartWidth, candlePanelHeight, candleWidth, minPrice, priceRange);

                // Formasyonları çiz (normal mum alanında)
                DrawFormasyon(g, candlePanelHeight, candleWidth, minPrice, priceRange);
                // Trend Yon Paneli
                DrawTrendYon(g, candlePanelHeight, trendPanelHeight, candleWidth);



                // Ayıraç çizgisi
                using (Pen penDivider = new Pen(GetDividerColor(), 1))
                {
                    // Separates the candle area from the lower panel at the 80% line, stopping at
                    // the scale strip.
                    g.DrawLine(penDivider, 0, candlePanelHeight, width - _scaleWidth, candlePanelHeight);
                }



                // ── Gri noktalar ve son gri noktanın değer etiketi ──
                if (FtrendGriNokta != null && FtrendGriNokta.Count > 0)
                {
                    // The dots are drawn against the candle scale, which does not include their
                    // values, so dots outside the candle range land outside the candle area.
                    int maxNokta = Math.Min(_ohlcData.Count, FtrendGriNokta.Count);

                    using (var sb = new SolidBrush(_activeTheme == ChartTheme.Dark ? Color.Silver : Color.Gray))
                    {
                        for (int i = 0; i < maxNokta; i++)
                        {
                            float val = FtrendGriNokta[i];
                            // Values of zero or below mean "no dot" for that bar.
                            if (val <= 0) continue;
                            int x = i * candleWidth + candleWidth / 2;
                            float y = candlePanelHeight - ((val - minPrice) / priceRange * candlePanelHeight);
                            g.FillEllipse(sb, x - 3, y - 3, 5, 5);
                        }
                    }

                    // Labels the last bar covered by both lists, only when that bar has a positive
                    // value.
                    int lastIdx = maxNokta - 1;
                    if (lastIdx >= 0)
                    {
                        float val = FtrendGriNokta[lastIdx];
                        if (val > 0)
                        {
                            using (SolidBrush brushTekst = new SolidBrush(_activeTheme == ChartTheme.Dark ? Color.Silver : Color.DimGray))
                            using (Font font = new Font("Segoe UI", 8, FontStyle.Bold))
                            {
                                int x = lastIdx * candleWidth + candleWidth / 2;
                                float y = candlePanelHeight - ((val - minPrice) / priceRange * candlePanelHeight);
                                // Written 6 px right of the dot with at most two decimals, for
                                // example 101.5 or 101.25.
                                g.DrawString(val.ToString("0.##"), font, brushTekst, x + 6, y - 8);
                            }
                            return;
                        }
                    }
                }
            }
            else
            {
                // ADIM 1: FORMASYON + MUM FİYATLARINI BİRLEŞTİR → Formasyon ile hizalama

                float maxPrice = float.MinValue;
                // The full-height path for FTrend, Pivot1453 and None. The scale logic repeats the
                // split branch so both layouts place prices the same way. Ftrend values and pivot
                // levels are not part of the range, so they can fall outside the visible height.
                float minPrice = float.MaxValue;

                // MUM min/max
                foreach (var d in _ohlcData)
                {
                    maxPrice = Math.Max(maxPrice, d.High);
                    minPrice = Math.Min(minPrice, d.Low);
                }

                // DİP/TEPE min/max (Formasyon ile aynı mantık)
                void AdjustMinMax(List<float> serie)
                {
                    if (serie == null || serie.Count == 0) return;
                    foreach (float val in serie)
                    {
                        if (val != 0)
                        {
                            if (val > maxPrice) maxPrice = val;
                            if (val < minPrice) minPrice = val;
                        }
                    }
                }

                AdjustMinMax(Dip31);
                AdjustMinMax(Dip21);
                AdjustMinMax(Tepe31);
                AdjustMinMax(Tepe21);

                // Trend çizgilerini de ölçeğe dahil et
                if (TrendCizgiler != null && TrendCizgiler.Count > 0)
                {
                    foreach (var t in TrendCizgiler)
                    {
                        if (t.StartPrice > 0)
                        {
                            if (t.StartPrice > maxPrice) maxPrice = t.StartPrice;
                            if (t.StartPrice < minPrice) minPrice = t.StartPrice;
                        }
                        if (t.EndPrice > 0)
                        {
                            if (t.EndPrice > maxPrice) maxPrice = t.EndPrice;
                            if (t.EndPrice < minPrice) minPrice = t.EndPrice;
                        }
                    }
                }

                // STANDART FİLTRELEME (Formasyon ile AYNI!)
                float priceRange = maxPrice - minPrice;
                // Same guard as the split branch: a zero range would divide by zero later.
                if (priceRange <= 0) priceRange = 1;

                // %3 margin - FORMASYON İLE AYNI
                float mgn = priceRange * 0.03f;
                // The same 3% padding as the split branch.
                minPrice -= mgn;
                maxPrice += mgn;
                priceRange = maxPrice - minPrice;

                // ADIM 2: MUMLARI ÇİZ (AYNI minPrice/priceRange kullan)
                DrawCandles(g, width, chartWidth, height, candleWidth, minPrice, priceRange);

                // ADIM 3: Hangi formasyon modunda olduğumuzu belirle
                switch (ActiveMode)
                {
                    // Ftrend lines and dots use the full height and the same scale as the candles.
                    case ChartViewMode.FTrend:
                        DrawFtrend(g, chartWidth, height, candleWidth, minPrice, priceRange);
                        break;
                    // Pivot levels use the full height. With ActiveMode None neither case runs,
                    // and only the candles appear.
                    case ChartViewMode.Pivot1453:
                        DrawPivot1453(g, height, candleWidth, minPrice, priceRange);
                        break;
                }
            }


        }

        /// <summary>
        /// height is the candle area height passed in by OnPaint (80% of the control or all of it),
        /// so every y below is relative to that area.
        /// </summary>
        private void DrawCandles(Graphics g, int width, int chartWidth, int height, int candleWidth, float minPrice, float priceRange)
        {
            // Fiyat çizgileri ve etiketler
            using (Font fontLabel = new Font("Segoe UI", 7))
            using (SolidBrush brushLabel = new SolidBrush(GetScaleTextColor()))
            using (Pen penGrid = new Pen(GetGridColor()))
            {
                // The grid is dotted so it stays behind the candles visually.
                penGrid.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;

                // Eight intervals give nine labelled lines, from minPrice to the padded maximum.
                // With minPrice 99.7 and priceRange 10.6 the step is 1.325.
                int priceLines = 8;
                for (int i = 0; i <= priceLines; i++)
                {
                    float price = minPrice + ((priceRange / priceLines) * i);
                    float y = height - ((price - minPrice) / priceRange * height);
                    // The default ToString prints as many digits as the float needs, so labels can
                    // be long when the step is not round.
                    string label = price.ToString();
                    SizeF textSize = g.MeasureString(label, fontLabel);
                    // Labels are centered on their grid line and start 2 px inside the right scale
                    // strip.
                    g.DrawString(label, fontLabel, brushLabel, chartWidth + 2, y - textSize.Height / 2);
                    g.DrawLine(penGrid, 0, y, chartWidth, y);
                }
            }

            // Mumları çiz
            int candleGap = 2;
            // The 2 px gap separates neighbouring bodies. For example candleWidth 6 gives 4 px
            // bodies, and candleWidth 3 or less gives 1 px bodies.
            int actualCandleWidth = Math.Max(1, candleWidth - candleGap);

            for (int i = 0; i < _ohlcData.Count; i++)
            {
                var d = _ohlcData[i];
                // x is the center of the bar's column. The click handler and every overlay use
                // this same center.
                int x = i * candleWidth + candleWidth / 2;

                // All four prices go through the same mapping as the overlays, so the wick and
                // body line up with them.
                float highY = height - ((d.High - minPrice) / priceRange * height);
                float lowY = height - ((d.Low - minPrice) / priceRange * height);
                float openY = height - ((d.Open - minPrice) / priceRange * height);
                float closeY = height - ((d.Close - minPrice) / priceRange * height);

                // Fitil / iğne
                using (Pen penWick = new Pen(GetWickColor(), 1))
                {
                    // The wick spans High to Low through the center.
                    g.DrawLine(penWick, x, highY, x, lowY);
                }

                // Close equal to Open counts as bullish, so a doji is drawn hollow.
                bool isBullish = d.Close >= d.Open;

                // The top edge is whichever of open and close is higher on screen. The height is
                // truncated to whole pixels.
                Rectangle bodyRect = new Rectangle(
                    x - actualCandleWidth / 2,
                    (int)Math.Min(openY, closeY),
                    actualCandleWidth,
                    (int)Math.Abs(closeY - openY));

                // Keeps a flat body visible as at least a 1 px line.
                if (bodyRect.Height < 1) bodyRect.Height = 1;

                // Per-bar colors are used only when the list has exactly one color per bar. A
                // count mismatch, or the empty list set by default, falls back to green for
                // bullish and red for bearish.
                var arkaRenk = (_trendYonBarRenkleri != null && _trendYonBarRenkleri.Count == _ohlcData.Count) 
                    ? _trendYonBarRenkleri[i] 
                    : (isBullish ? Color.LimeGreen : Color.Red);

                // Mumun kendi orijinal kapanış fitili rengi (Beyazlığı önler)
                using (Pen penBody = new Pen(Color.DarkGray, 1))
                {
                    g.DrawLine(penBody, x, highY, x, lowY);
                }

                using (Pen penCustom = new Pen(arkaRenk, 1))
                {
                    // A bullish body is filled with BackColor and outlined in the bar color. A
                    // bearish body is filled and outlined in the bar color.
                    if (isBullish)
                    {
                        // BOĞA: İçi arka plan renginde, sadece kenar çizili
                        using (SolidBrush brushWhite = new SolidBrush(this.BackColor))
                        {
                            g.FillRectangle(brushWhite, bodyRect);
                        }
                        g.DrawRectangle(penCustom, bodyRect);
                    }
                    else
                    {
                        // AYI
                        using (SolidBrush brushCustom = new SolidBrush(arkaRenk))
                        {
                            g.FillRectangle(brushCustom, bodyRect);
                        }
                        g.DrawRectangle(penCustom, bodyRect);
                    }
                }
            }

            // Son fiyat gösterimi - KAPANIŞ FİYAT (MUM KAPANIŞ FİYITI - Close)
            float lastClose = _ohlcData[_ohlcData.Count - 1].Close;
            // The last close gets a highlighted value in the scale strip and a short tick at the
            // chart edge.
            float lastY = height - ((lastClose - minPrice) / priceRange * height);

            using (Font fontBig = new Font("Segoe UI", 9, FontStyle.Bold))
            {
                // Uses the float's default ToString, like the scale labels.
                string valueText = $"{lastClose}";
                SizeF textSize = g.MeasureString(valueText, fontBig);


                // The value is placed in the scale strip and vertically centered on the last
                // close.
                int boxX = chartWidth + 2;
                int boxY = (int)(lastY - textSize.Height / 2);

                var rect = new Rectangle(boxX - 1, boxY - 1, (int)textSize.Width + 4, (int)textSize.Height + 4);

                using (SolidBrush brushBg = new SolidBrush(Color.Transparent))
                {
                    g.FillRectangle(brushBg, rect);
                }

                // Yellow on the dark theme and blue on the light one; the tick below uses the same
                // choice.
                using (SolidBrush brushText = new SolidBrush(_activeTheme == ChartTheme.Dark ? Color.Yellow : Color.Blue))
                {
                    g.DrawString(valueText, fontBig, brushText, boxX, boxY);
                }

                // Son fiyat çizgisi (tam fiyat satırının mum-koordinatı)
                using (Pen penLast = new Pen(_activeTheme == ChartTheme.Dark ? Color.Yellow : Color.Blue, 2))
                {
                    // A 10 px tick ending at the chart's right edge marks where the last close
                    // sits on the scale.
                    g.DrawLine(penLast, chartWidth - 10, lastY, chartWidth, lastY);
                }
            }
            
            // ============================================================
            // SEÇİLEN BARIN AÇILIŞ/YÜKSEK/DÜŞÜK/KAPANIŞ BİLGİLERİNİ GÖSTER
            // ============================================================
            if (_selectedBarIndex.HasValue)
            {
                // The index was set by an earlier click and can be stale if fewer bars were loaded
                // since.
                int idx = _selectedBarIndex.Value;

                // Güvenlik
                if (idx < 0 || idx >= _ohlcData.Count)
                {
                    // The stale selection is dropped and the method returns, so no info box is
                    // drawn this frame.
                    _selectedBarIndex = null;
                    return;
                }

                // The box shows the raw float values of the selected bar, one per line.
                var d = _ohlcData[idx];

                // İıyı stabil formatta stringleri hazırla
                string info =
                    $"Açılış:{d.Open}\nYüksek:{d.High}\nDüşük:{d.Low}\nKapanış:{d.Close}";

                // The box is sized from the measured text, with 30 px extra width so the close
                // button does not cover the text.
                using (Font infoFont = new Font("Segoe UI", 8))
                {
                    // Metin boyutunu ölç
                    SizeF layout = g.MeasureString(info, infoFont);

                    // Kutu boyutları (biraz pad ekleyerek)
                    int boxWidth = (int)layout.Width + 30;
                    // 10 px extra height leaves 5 px padding above and below the text.
                    int boxHeight = (int)layout.Height + 10;

                    // Kutu sol üst köşe
                    int boxX = 5;
                    // Fixed in the top-left corner, whichever bar was selected.
                    int boxY = 5;

                    // Kutu dikdortgeni
                    Rectangle rect = new Rectangle(boxX, boxY, boxWidth, boxHeight);

                    // Arka plan + kenar
                    using (SolidBrush back = new SolidBrush(Color.FromArgb(230, Color.LightYellow)))
                    using (Pen border = new Pen(Color.DarkGray))
                    {
                        // Semi-transparent light yellow fill with a gray border.
                        g.FillRectangle(back, rect);
                        g.DrawRectangle(border, rect);
                    }

                    // Metni çiz
                    g.DrawString(info, infoFont, Brushes.Black, boxX + 5, boxY + 5);

                    // Kapat butonu rect'ini kaydet (right - 15, top + 2)
                    _closeButtonRect = new Rectangle(rect.Right - 15, rect.Top + 2, 12, 12);
                    // Çiz
                    g.DrawRectangle(Pens.Gray, _closeButtonRect);
                    // The X is drawn inside the 12 px square saved in _closeButtonRect, which is
                    // exactly the area the click handler tests.
                    g.DrawString("X", infoFont, Brushes.Gray, _closeButtonRect.X, _closeButtonRect.Y);
                }
            }
            else
            {
                // Clearing the rectangle when nothing is selected stops a later click in the old
                // box area from being taken as a close.
                _closeButtonRect = Rectangle.Empty;
            }
        }

        /// <summary>
        /// height is the candle area height. The fills come first and the lines after them, so the
        /// lines sit on top of the bands.
        /// </summary>
        private void DrawFormasyon(Graphics g, int height, int candleWidth, float minPrice, float priceRange)
        {
            // DOLGU ALANLARI (Yeşil/Gri) -----------------------------------------------
            using (var brushYesil = new SolidBrush(_activeTheme == ChartTheme.Dark ? Color.FromArgb(20, 210, 200, 70) : Color.FromArgb(60, Color.Yellow)))
            using (var brushGri = new SolidBrush(_activeTheme == ChartTheme.Dark ? Color.FromArgb(5, 192, 192, 192) : Color.FromArgb(10, Color.Silver)))
            {
                // Each band fills the area between a Dip and a Tepe series of the same kind. A
                // pair with different counts is skipped by DrawFillPolygon.
                DrawFillPolygon(Dip21, Tepe21, brushYesil, height, candleWidth, minPrice, priceRange, g);
                DrawFillPolygon(Dip31, Tepe31, brushGri, height, candleWidth, minPrice, priceRange, g);
            }

            // DÜZ ÇİZGİLER (Grimsi) -----------------------------------------------
            using (var penGri = new Pen(Color.Gray, 1) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot })
            using (var penFusya = new Pen(Color.Gray, 1) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot })
            using (var penYesilDip = new Pen(FormasyonColor, 1))
            using (var penYesilTepe = new Pen(FormasyonColor, 1))
            {
                // All four series are drawn with DrawLineSeries, which skips zero values and joins
                // across the gaps.
                DrawLineSeries(Dip31, penGri, height, candleWidth, minPrice, priceRange, g);
                DrawLineSeries(Tepe31, penFusya, height, candleWidth, minPrice, priceRange, g);
                DrawLineSeries(Dip21, penYesilDip, height, candleWidth, minPrice, priceRange, g);
                DrawLineSeries(Tepe21, penYesilTepe, height, candleWidth, minPrice, priceRange, g);
            }

            // ─────────────────────────────────────────────────────────
            //  AYI/BOĞA KIRILIM ÇİZGİLERİ (Son 3 tepe ve son 3 dip)
            //  BOĞA: Tepe → Dip sırasıyla, AYI: Dip → Tepe sırasıyla
            // ─────────────────────────────────────────────────────────
            if (DipBarlar != null && TepeBarlar != null && _ohlcData != null && _ohlcData.Count > 0 &&
                DipBarlar.Count >= 3 && TepeBarlar.Count >= 3)
            {
                // GetAyiBoga decides from the swing lists. An empty or null result skips the break
                // lines. "BOĞA" picks one point order, and any other non-empty value picks the
                // other.
                string sinyal = FormasyonVeTrendler.GetAyiBoga(TepeBarlar, DipBarlar);
                if (!string.IsNullOrEmpty(sinyal))
                {
                    // Son 3 tepe ve son 3 dip noktasını al
                    var (h1F, p1F) = GetTepeSon(3);
                    // h1/d1 are the third-to-last swings and h3/d3 the last ones, so the points
                    // run from older to newer. Prices are the High of a tepe bar and the Low of a
                    // dip bar.
                    var (h2F, p2F) = GetTepeSon(2);
                    var (h3F, p3F) = GetTepeSon(1);
                    var (d1F, p4F) = GetDipSon(3);
                    var (d2F, p5F) = GetDipSon(2);
                    var (d3F, p6F) = GetDipSon(1);

                    // A swing index outside the loaded bars comes back as -1, and then no break
                    // lines are drawn.
                    if (h1F >= 0 && h2F >= 0 && h3F >= 0 &&
                        d3F >= 0 && d2F >= 0 && d1F >= 0)
                    {
                        List<(int X, float P)> kirilimlar;
                        // Both orders alternate tepe and dip points. BOĞA starts from the oldest
                        // tepe, and the other order starts from the oldest dip.
                        if (sinyal == "BOĞA")
                            kirilimlar = new() { (h1F, p1F), (d1F, p4F), (h2F, p2F), (d2F, p5F), (h3F, p3F), (d3F, p6F) };
                        else
                            kirilimlar = new() { (d1F, p4F), (h1F, p1F), (d2F, p5F), (h2F, p2F), (d3F, p6F), (h3F, p3F) };

                        using (var penMavi = new Pen(Color.DodgerBlue, 2))
                        {
                            // Tracks segments already drawn, so the same segment reached twice in
                            // the sequence is drawn once.
                            var cizilenCizgiler = new HashSet<string>();
                            for (int i = 1; i < kirilimlar.Count; i++)
                            {
                                var a = kirilimlar[i - 1];
                                var b = kirilimlar[i];
                                // A segment from a point to itself would have zero length, so it
                                // is skipped.
                                if (a.X == b.X && Math.Abs(a.P - b.P) < 0.000001f) continue;

                                var anahtar = GetCizgiAnahtari(a, b);
                                if (!cizilenCizgiler.Add(anahtar)) continue;

                                // Uses the float center (candleWidth / 2f), which can differ by
                                // half a pixel from the integer centers used for candles when
                                // candleWidth is odd.
                                float ax = a.X * candleWidth + candleWidth / 2f;
                                float ay = height - ((a.P - minPrice) / priceRange * height);
                                float bx = b.X * candleWidth + candleWidth / 2f;
                                float by = height - ((b.P - minPrice) / priceRange * height);
                                g.DrawLine(penMavi, ax, ay, bx, by);
                            }
                        }
                    }
                }
            }

            // ─────────────────────────────────────────────────────────
            //  RSI ±50 ETİKETLERİ
            // ─────────────────────────────────────────────────────────
            if (RsiEtiketler != null && RsiEtiketler.Count > 0)
            {
                // Each RSI label goes under or over its bar, depending on whether its text
                // contains "PU" or "NU".
                using (Font rsiFont = new Font("Segoe UI", 7, FontStyle.Bold))
                {
                    foreach (var (idx, label) in RsiEtiketler)
                    {
                        // Labels pointing outside the loaded bars are ignored.
                        if (idx < 0 || idx >= _ohlcData.Count) continue;
                        var d = _ohlcData[idx];
                        int px = idx * candleWidth + candleWidth / 2;
                        float py;
                        string sym;
                        Brush brush;

                        // A "PU" label sits 22 px below the bar's Low. A label containing both
                        // texts takes this branch; one containing neither is skipped.
                        if (label.Contains("PU"))   // +50 → PU, mum low'unun altında
                        {
                            py = height - ((d.Low - minPrice) / priceRange * height) + 22;
                            sym = "▲"; brush = Brushes.Green;
                        }
                        else if (label.Contains("NU"))   // -50 → NU, mum high'ının üstünde
                        {
                            py = height - ((d.High - minPrice) / priceRange * height) - 18;
                            sym = "▼"; brush = Brushes.Red;
                        }
                        else continue;

                        SizeF tSize = g.MeasureString(label, rsiFont);
                        g.DrawString(label, rsiFont, brush, px - tSize.Width / 2, py);
                        SizeF sSize = g.MeasureString(sym, rsiFont);
                        // For PU the arrow goes above the text, toward the candle. For NU it goes
                        // below the text, again toward the candle.
                        g.DrawString(sym, rsiFont, brush, px - sSize.Width / 2, py + (label.Contains("PU") ? -sSize.Height : tSize.Height));
                    }
                }
            }

            // ─────────────────────────────────────────────────────────
            //  ZİGZAG GEÇİŞ ETİKETLERİ
            // ─────────────────────────────────────────────────────────
            if (ZigzagEtiketler != null && ZigzagEtiketler.Count > 0)
            {
                // Zigzag labels use the same placement scheme as the RSI labels, with different
                // offsets and a dot symbol.
                using (Font zzFont = new Font("Segoe UI", 7, FontStyle.Bold))
                {
                    foreach (var (idx, label, isLow) in ZigzagEtiketler)
                    {
                        if (idx < 0 || idx >= _ohlcData.Count) continue;
                        var d = _ohlcData[idx];
                        int px = idx * candleWidth + candleWidth / 2;
                        float py;
                        string sym;
                        Brush brush;

                        // Lows go 14 px below the bar's Low with the dot above the text. Highs go
                        // 27 px above the High with the dot below the text.
                        if (isLow)    // Düşük → Yeşil, low'un altında
                        {
                            py = height - ((d.Low - minPrice) / priceRange * height) + 14;
                            sym = "●"; brush = Brushes.Green;
                        }
                        else          // Yüksek → Kırmızı, high'ın üstünde
                        {
                            py = height - ((d.High - minPrice) / priceRange * height) - 27;
                            sym = "●"; brush = Brushes.Red;
                        }

                        SizeF tSize = g.MeasureString(label, zzFont);
                        g.DrawString(label, zzFont, brush, px - tSize.Width / 2, py);
                        SizeF sSize = g.MeasureString(sym, zzFont);
                        g.DrawString(sym, zzFont, brush, px - sSize.Width / 2, py + (isLow ? -sSize.Height : tSize.Height));
                    }
                }
            }

            // ─────────────────────────────────────────────────────────
            //  BOĞA/AYI ONAY MARKERLERY
            //  AlarmTetiketMi=true → mum High üstünde, false → mum Low altında
            //  YukariMi → üçgenin yönü
            // ─────────────────────────────────────────────────────────
            if (OnayMarkerlar != null && OnayMarkerlar.Count > 0)
            {
                // Each marker is a filled triangle plus a text line, in the marker's color.
                using (Font markFont = new Font("Segoe UI", 7, FontStyle.Bold))
                {
                    foreach (var (idx, yukariMi, tetikMi, metin, col) in OnayMarkerlar)
                    {
                        if (idx < 0 || idx >= _ohlcData.Count) continue;
                        int px = idx * candleWidth + candleWidth / 2;
                        var d = _ohlcData[idx];

                        // tetikMi=true: mum High üstüne yaz
                        // tetikMi=false: mum Low altına yaz

                        float py;

                        // Triggered markers sit 18 px above the High; the others sit 18 px below
                        // the Low.
                        if (tetikMi)
                        {
                            py = height - ((d.High - minPrice) / priceRange * height) - 18;
                        }
                        else
                        {
                            py = height - ((d.Low - minPrice) / priceRange * height) + 18;
                        }

                        // Dolu renkli, siyah çerçeveli üçgen

                        int w = 10, h = 8;
                        // The triangle is 10 px wide and 8 px tall, starting at py. For an up
                        // triangle the apex is at py; for a down triangle it is at py + h.
                        PointF[] triangle;

                        // The direction of the triangle depends only on yukariMi, independent of
                        // whether it sits above or below the candle.
                        if (yukariMi)
                        {
                            // Yukarı bakan üçgen
                            triangle = new PointF[]
                            {
                                new PointF(px, py),
                                new PointF(px - w / 2, py + h),
                                new PointF(px + w / 2, py + h)
                            };
                        }
                        else
                        {
                            // Aşağı bakan üçgen
                            triangle = new PointF[]
                            {
                                new PointF(px, py + h),
                                new PointF(px - w / 2, py),
                                new PointF(px + w / 2, py)
                            };
                        }

                        // The dark outline keeps a light-colored triangle visible against the
                        // background.
                        using (SolidBrush fillBrush = new SolidBrush(col))
                        {
                            // Üçgeni daha net ayırmak için ince siyah kenarlık
                            using (Pen outline = new Pen(Color.FromArgb(180, Color.Black), 1))
                            {
                                g.FillPolygon(fillBrush, triangle);
                                g.DrawPolygon(outline, triangle);
                            }
                        }

                        // Etiket metni (BOĞA / AYI yazıları)

                        SizeF lSize = g.MeasureString(metin, markFont);

                        float textY;
                        // Text goes above the triangle for triggered markers and below it
                        // otherwise, so it stays on the side away from the candle.
                        if (tetikMi)
                        {
                            textY = py - lSize.Height - 2;
                        }
                        else
                        {
                            textY = py + h + 2;
                        }

                        using (SolidBrush textBrush = new SolidBrush(col))
                        {
                            g.DrawString(metin, markFont, textBrush,
                                        px - lSize.Width / 2,
                                        textY);
                        }
                    }
                }
            }

            // ─────────────────────────────────────────────────────────
            //  YATAY SEVİYE ÇİZGİLERİ
            // ─────────────────────────────────────────────────────────
            if (YatayCizgiler != null && YatayCizgiler.Count > 0)
            {
                // Each horizontal line runs from its starting bar to past the last bar, followed
                // by its price label.
                using (Font yatayFont = new Font("Segoe UI", 8, FontStyle.Bold))
                {
                    foreach (var (fromBar, price, color, width, dashed) in YatayCizgiler)
                    {
                        // Lines with an invalid start bar or a non-positive price are skipped.
                        if (fromBar < 0 || fromBar >= _ohlcData.Count || price <= 0)
                            continue;

                        float y = height - ((price - minPrice) / priceRange * height);
                        float x1 = fromBar * candleWidth + candleWidth / 2f;
                        // Ends at the center of one bar past the last. For example 100 bars at 6
                        // px end at x = 603, already in the scale strip, and the label starts at
                        // 607.
                        float x2 = _ohlcData.Count * candleWidth + candleWidth / 2f;

                        using (Pen penCizgi = new Pen(color, width))
                        {
                            penCizgi.DashStyle = dashed ? System.Drawing.Drawing2D.DashStyle.Dot
                                                        : System.Drawing.Drawing2D.DashStyle.Solid;
                            g.DrawLine(penCizgi, x1, y, x2, y);
                        }

                        // ── Önünde fiyat etiketi ──────────────────────────────────────
                        string label = price.ToString();
                        // The price label is vertically centered on the line.
                        SizeF tSize = g.MeasureString(label, yatayFont);
                        float labelX = x2 + 4;
                        float labelY = y - tSize.Height / 2;

                        using (SolidBrush textBrush = new SolidBrush(color))
                        {
                            g.DrawString(label, yatayFont, textBrush, labelX, labelY);
                        }
                    }
                }
            }

            // ─────────────────────────────────────────────────────────
            //  GENEL TREND ÇİZGİLERİ (Analiz ekranı)
            // ─────────────────────────────────────────────────────────
            if (TrendCizgiler != null && TrendCizgiler.Count > 0)
            {
                // Trend lines are drawn after everything else in this method, so they lie on top
                // of the other formation overlays.
                using (Font trendFont = new Font("Segoe UI", 8, FontStyle.Bold))
                {
                    foreach (var t in TrendCizgiler)
                    {
                        // Both endpoints must be valid bar indexes with positive prices, or the
                        // line is skipped.
                        if (t.StartBar < 0 || t.StartBar >= _ohlcData.Count ||
                            t.EndBar   < 0 || t.EndBar   >= _ohlcData.Count ||
                            t.StartPrice <= 0 || t.EndPrice <= 0)
                            continue;

                        // Endpoints are bar centers at their prices, on the same mapping as the
                        // candles.
                        float x1 = t.StartBar * candleWidth + candleWidth / 2f;
                        float y1 = height - ((t.StartPrice - minPrice) / priceRange * height);
                        float x2 = t.EndBar   * candleWidth + candleWidth / 2f;
                        float y2 = height - ((t.EndPrice   - minPrice) / priceRange * height);

                        using (Pen pen = new Pen(t.Color, t.Width))
                        {
                            if (t.Dashed)
                                pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
                            g.DrawLine(pen, x1, y1, x2, y2);

                            // Son bara kadar uzat (extendToEnd=true → sağa kadar çiz + fiyat etiketi)
                            if (t.ExtendToEnd)
                            {
                                // The extension is flat at EndPrice, not a continuation of the
                                // line's slope, and ends one bar past the last candle.
                                float xEnd = _ohlcData.Count * candleWidth + candleWidth / 2f;
                                g.DrawLine(pen, x2, y2, xEnd, y2);

                                // Etiket: Sağa dikey fiyat ölçeğinde yazar
                                string label = t.EndPrice.ToString();
                                SizeF tSize = g.MeasureString(label, trendFont);
                                // The label starts 2 px into the scale strip, like the grid
                                // labels.
                                float labelX = this.ClientSize.Width - _scaleWidth + 2;
                                float labelY = y2 - tSize.Height / 2;
                                // Clamps the label inside the candle area, so a price near either
                                // edge stays readable.
                                if (labelY < 0) labelY = 0;
                                if (labelY > height - tSize.Height) labelY = height - tSize.Height;

                                using (SolidBrush textBrush = new SolidBrush(t.Color))
                                    g.DrawString(label, trendFont, textBrush, labelX, labelY);
                            }
                        }
                    }
                }
            }

        }

        // ============================================================
        // FTREND MODU — Eğim Trend Sinyalleri
        // Çizgiler + Noktalar + Son değer etiketleri
        // ============================================================
        private void DrawFtrend(
            Graphics g,
            int chartWidth,
            int height,
            int candleWidth,
            float minPrice,
            float priceRange)
        {
            // ── ADIM 1: Çizgileri çiz ─────────────────────────
            using (Pen pGri = new Pen(Color.Gray, 2))
            using (Pen pFusya = new Pen(Color.Fuchsia, 2))
            using (Pen pTurkuaz = new Pen(Color.FromArgb(0, 225, 225), 2))
            {
                // Each segment joins bars i-1 and i, only when both values are above zero and the
                // list covers index i. A zero value breaks the line instead of being bridged.
                for (int i = 1; i < _ohlcData.Count; i++)
                {
                    // X koordinatları
                    int xPrev = (i - 1) * candleWidth + candleWidth / 2;
                    int xCurr = i * candleWidth + candleWidth / 2;

                    // Gri Çizgi
                    if (i < FtrendGriCizgi.Count && FtrendGriCizgi[i - 1] > 0 && FtrendGriCizgi[i] > 0)
                    {
                        float yPrev = height - ((FtrendGriCizgi[i - 1] - minPrice) / priceRange * height);
                        float yCurr = height - ((FtrendGriCizgi[i] - minPrice) / priceRange * height);
                        g.DrawLine(pGri, xPrev, yPrev, xCurr, yCurr);
                    }

                    // Fuşya Çizgi
                    if (i < FtrendFusyaCizgi.Count && FtrendFusyaCizgi[i - 1] > 0 && FtrendFusyaCizgi[i] > 0)
                    {
                        float yPrev = height - ((FtrendFusyaCizgi[i - 1] - minPrice) / priceRange * height);
                        float yCurr = height - ((FtrendFusyaCizgi[i] - minPrice) / priceRange * height);
                        g.DrawLine(pFusya, xPrev, yPrev, xCurr, yCurr);
                    }

                    // Turkuaz Çizgi
                    if (i < FtrendTurkuazCizgi.Count && FtrendTurkuazCizgi[i - 1] > 0 && FtrendTurkuazCizgi[i] > 0)
                    {
                        float yPrev = height - ((FtrendTurkuazCizgi[i - 1] - minPrice) / priceRange * height);
                        float yCurr = height - ((FtrendTurkuazCizgi[i] - minPrice) / priceRange * height);
                        g.DrawLine(pTurkuaz, xPrev, yPrev, xCurr, yCurr);
                    }
                }
            }

            // ── ADIM 2: Noktaları çiz (daire sinyaller) ─────────────────────
            using (SolidBrush brushGri = new SolidBrush(_activeTheme == ChartTheme.Dark ? Color.Silver : Color.Gray))
            using (SolidBrush brushFusya = new SolidBrush(Color.Fuchsia))
            using (SolidBrush brushTurkuaz = new SolidBrush(Color.FromArgb(0, 225, 225)))
            {
                // Dots are 5 px circles centered near the bar's center, drawn only for positive
                // values.
                for (int i = 0; i < _ohlcData.Count; i++)
                {
                    int x = i * candleWidth + candleWidth / 2;

                    // Gri nokta
                    if (i < FtrendGriNokta.Count && FtrendGriNokta[i] > 0)
                    {
                        float y = height - ((FtrendGriNokta[i] - minPrice) / priceRange * height);
                        g.FillEllipse(brushGri, x - 3, y - 3, 5, 5);
                    }

                    // Fuşya nokta
                    if (i < FtrendFusyaNokta.Count && FtrendFusyaNokta[i] > 0)
                    {
                        float y = height - ((FtrendFusyaNokta[i] - minPrice) / priceRange * height);
                        g.FillEllipse(brushFusya, x - 3, y - 3, 5, 5);
                    }

                    // Turkuaz nokta
                    if (i < FtrendTurkuazNokta.Count && FtrendTurkuazNokta[i] > 0)
                    {
                        float y = height - ((FtrendTurkuazNokta[i] - minPrice) / priceRange * height);
                        g.FillEllipse(brushTurkuaz, x - 3, y - 3, 5, 5);
                    }
                }
            }

            // ── ADIM 3: Serilerin son değerlerini sağ ölçekte göster ─────
            using (Font fontLabel = new Font("Segoe UI", 8, FontStyle.Bold))
            {
                // Her serinin son değerini bul
                List<(float y, string val, Brush b)> labels = new List<(float y, string val, Brush b)>();

                // Takes the last element of the list rather than the value at the last candle, so
                // a shorter list labels its own final value. A non-positive value adds no label.
                void AddLabel(List<float> series, Brush brush)
                {
                    if (series == null || series.Count == 0) return;
                    float val = series.Last();
                    if (val <= 0) return;

                    float y = height - ((val - minPrice) / priceRange * height);
                    string valStr = val.ToString();
                    labels.Add((y, valStr, brush));
                }

                AddLabel(FtrendGriCizgi, Brushes.Gray);
                AddLabel(FtrendFusyaCizgi, Brushes.Fuchsia);
                // Turquoise has no stock brush, so a new brush is made for it.
                AddLabel(FtrendTurkuazCizgi, new SolidBrush(Color.FromArgb(0, 225, 225)));
                AddLabel(FtrendGriNokta, Brushes.Gray);
                AddLabel(FtrendFusyaNokta, Brushes.Fuchsia);
                AddLabel(FtrendTurkuazNokta, new SolidBrush(Color.FromArgb(0, 225, 225)));

                // Etiketler arası çakışmayı önlemek için y değerine göre sırala ve min mesafe bırak
                labels = labels.OrderBy(l => l.y).ToList();
                // Labels are sorted top to bottom, and each one is then pushed down until it is at
                // least 12 px below the one before.
                float minDist = 12f;
                // For example raw positions 100, 105 and 108 become 100, 112 and 124, because each
                // adjustment uses the already moved previous label.
                for (int i = 1; i < labels.Count; i++)
                {
                    if (labels[i].y - labels[i - 1].y < minDist)
                    {
                        labels[i] = (labels[i - 1].y + minDist, labels[i].val, labels[i].b);
                    }
                }

                // Grafiğin en sonuna (chartWidth) yaz
                foreach (var (y, val, brush) in labels)
                {
                    // Labels go into the scale strip, 6 px above their y so the text is roughly
                    // centered on the value.
                    g.DrawString(val, fontLabel, brush, chartWidth + 2, y - 6);
                }
            }
            return;
        }

        // ============================================================
        // RESIZE
        // ============================================================
        protected override void OnResize(EventArgs e)
        {
            // Candle width and panel heights come from ClientSize, so any resize needs a full
            // repaint.
            base.OnResize(e);

            
            this.Invalidate();
        }

        /// <summary>
        /// Builds a key that does not depend on point order, so A→B and B→A map to the same entry
        /// in the drawn-segment set. For example (10, 101.23456) and (5, 99.5) give
        /// "5|99.5-10|101.2346".
        /// </summary>
        private static string GetCizgiAnahtari((int X, float P) a, (int X, float P) b)
        {
            int xMin = a.X;
            int xMax = b.X;
            // Rounding to four decimals makes float noise below that precision produce the same
            // key.
            double pMin = Math.Round(a.P, 4);
            double pMax = Math.Round(b.P, 4);

            // Orders the points by bar index, then by price when the indexes are equal.
            if (xMin > xMax || (xMin == xMax && pMin > pMax))
            {
                int tx = xMax;
                xMax = xMin;
                xMin = tx;

                double tp = pMax;
                pMax = pMin;
                pMin = tp;
            }

            return $"{xMin}|{pMin}-{xMax}|{pMax}";
        }

        /// <summary>İki seri arasındaki alanı doldurur</summary>
        private void DrawFillPolygon(
            List<float> serie1, List<float> serie2, Brush brush,
            int height, int candleWidth, float minPrice, float priceRange, Graphics g)
        {
            // A null, empty or length-mismatched pair draws no band.
            if (serie1 == null || serie2 == null) return;
            if (serie1.Count == 0 || serie2.Count == 0) return;
            if (serie1.Count != serie2.Count) return;

            // The outline runs left to right along serie1 and back right to left along serie2,
            // which closes the shape without crossing itself.
            List<PointF> pts = new List<PointF>();

            // serie1: soldan sağa
            for (int i = 0; i < serie1.Count; i++)
            {
                // Zero points are left out, so the outline jumps straight between the nearest
                // non-zero bars.
                if (serie1[i] == 0) continue;
                float y = height - ((serie1[i] - minPrice) / priceRange * height);
                int x = i * candleWidth + candleWidth / 2;
                pts.Add(new PointF(x, y));
            }
            // serie2: sağdan sola (kapatma)
            for (int i = serie2.Count - 1; i >= 0; i--)
            {
                if (serie2[i] == 0) continue;
                float y = height - ((serie2[i] - minPrice) / priceRange * height);
                int x = i * candleWidth + candleWidth / 2;
                pts.Add(new PointF(x, y));
            }

            // A polygon needs at least three points to have any area.
            if (pts.Count > 2) g.FillPolygon(brush, pts.ToArray());
        }

        /// <summary>Ortak çizgi (line) serikleri</summary>
        private void DrawLineSeries(List<float> serie, Pen pen,
            int height, int candleWidth, float minPrice, float priceRange, Graphics g)
        {
            // Draws at most one point per loaded bar, even if the series is longer.
            if (serie == null || serie.Count == 0) return;
            int min = Math.Min(serie.Count, _ohlcData.Count);

            PointF? prev = null;

            for (int i = 0; i < min; i++)
            {
                // Zeros are skipped without resetting prev, so the line bridges gaps. For example
                // values at bars 2 and 5 with zeros between are joined by one segment from bar 2
                // to bar 5.
                if (serie[i] == 0) continue;
                float y = height - ((serie[i] - minPrice) / priceRange * height);
                int x = i * candleWidth + candleWidth / 2;

                if (prev.HasValue)
                    g.DrawLine(pen, prev.Value, new PointF(x, y));

                prev = new PointF(x, y);
            }
        }

        // ── SWING-BAZLI AYI/BOĞA FONKSİYONLARI ─────────────────────

        /// <summary>
        /// Sondan N'inci swing noktasının (barIndex, fiyat) çiftini döndür.
        /// kFromLast=1 → en son tepe, 2 → bir önceki tepe, vb.
        /// Bar indeksi geçersizse (-1, 0f) döner.
        /// </summary>
        private (int BarIdx, float Price) GetTepeSon(int kFromLast)
        {
            // Counts from the end of TepeBarlar: kFromLast 1 is the last entry. With TepeBarlar
            // [4, 12, 20, 31] and kFromLast 3, the index is 1, giving bar 12 and its High. The
            // caller checks Count ≥ 3 before asking for kFromLast 3.
            int kIdx = TepeBarlar.Count - kFromLast;
            int barIdx = TepeBarlar[kIdx];
            if (barIdx < 0 || barIdx >= _ohlcData.Count) return (-1, 0f);
            return (barIdx, _ohlcData[barIdx].High);
        }

        private (int BarIdx, float Price) GetDipSon(int kFromLast)
        {
            // The dip counterpart, reading DipBarlar from the end and returning the bar's Low. A
            // bar index outside the loaded bars gives (-1, 0).
            int kIdx = DipBarlar.Count - kFromLast;
            int barIdx = DipBarlar[kIdx];
            if (barIdx < 0 || barIdx >= _ohlcData.Count) return (-1, 0f);
            return (barIdx, _ohlcData[barIdx].Low);
        }
    }
}
