/*
 * Draws a candlestick chart with formation, trend and pivot overlays, lower indicator panels, a
 * price scale and a time axis, all from data passed to SetData. The viewport is held in
 * _visibleStart, _visibleCount and _futureBars, plus a vertical pan offset and zoom factor.
 * SetData either resets these or keeps them, and OnPaint clamps them again on every paint. OnPaint
 * finds the last drawable bar, capped by any replay cutoff, and computes price bounds over the
 * visible bars. It then draws the header, the clipped candle and overlay area, the clipped lower
 * panels, and finally the axes and crosshair on top. Changes to state and settings-store events
 * end in Invalidate, so all drawing happens in the next paint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Windows.Forms;
using ideal.GrafikAyarlar;
using ideal.Indikatorler;
using ideal.Models;
using Newtonsoft.Json;

namespace ideal.TradeWorkspace
{
    public sealed partial class AdvancedChartControl : Control
    {
        /// <summary>
        /// Horizontal space reserved for the price scale; the chart rectangle's width is the
        /// control width minus this and DefaultFutureBars.
        /// </summary>
        private const int PriceScaleWidth = 88;
        /// <summary>
        /// Height of the top strip that holds the symbol and OHLC readout; the chart and the scale
        /// both start at this y.
        /// </summary>
        private const int HeaderHeight = 34;
        private const int BottomTimeHeight = 26;
 
        /// <summary>
        /// Fallback future-bar count used when SetData receives a non-positive value; the layout
        /// also subtracts it from the chart width.
        /// </summary>
        private const int DefaultFutureBars = 20;

        private GrafikVerileri _grafik;
        private FpivotVerileri _formasyon;
        private TrendYonVerileriDetay _trendYon;
        private FtrendVerileri _ftrend;
        private Pivot1453Verileri _pivot;
        private WorkspaceIndicatorLayer _layers;
        /// <summary>
        /// Requested height of the lower indicator area; the setter clamps it to 60..220, and
        /// GetLayoutRects caps it further by the control height.
        /// </summary>
        private int _lowerPanelHeight = 138;
        /// <summary>
        /// Index of the data bar at the chart's left edge; each paint clamps it to
        /// 0..GetMaxVisibleStart(effective total).
        /// </summary>
        private int _visibleStart;
        private string _symbol = string.Empty;
        private string _period = "G";
        /// <summary>
        /// Becomes true after the first SetData stores the initial viewport values, so later calls
        /// with preserveViewport true keep those values.
        /// </summary>
        private bool _initialViewportCaptured;
        private int _visibleCount = 180;
        private int _futureBars = DefaultFutureBars;
        /// <summary>
        /// Viewport values restored when the bar count changes or when SetData is called without
        /// preserving the viewport.
        /// </summary>
        private int _initialVisibleCount = 180;
        private int _initialFutureBars = DefaultFutureBars;
        /// <summary>
        /// -1 means SetData has not run yet; after that, a different bar count on the next call
        /// counts as a period change and resets the viewport.
        /// </summary>
        private int _lastDataBarCount = -1;
        private bool _dragging;
        private int _dragStartX;
        private int _dragVisibleStart;
        private Point _dragStartPoint = Point.Empty;
        private PanMode _dragMode;
        /// <summary>
        /// Pan offset captured when a drag starts, so the new offset can be computed from the
        /// distance the mouse has moved.
        /// </summary>
        private float _dragStartPriceOffset;
        /// <summary>
        /// Added to both price bounds after padding and zoom, which shifts the whole visible price
        /// window up or down.
        /// </summary>
        private float _pricePanOffset;
 
        /// <summary>
        /// Scales the padded price half-range around its center; 1 means no zoom, and values are
        /// floored at 0.1 when applied.
        /// </summary>
        private float _priceScaleZoom = 1f;
        private float _dragStartPriceRange = 1f;
        private Rectangle _scrollToTailButtonRect = Rectangle.Empty;
        /// <summary>
        /// Bar index recorded on mouse down while replay selection is armed; it is cleared when the
        /// mouse leaves or the selection is disarmed.
        /// </summary>
        private int? _replaySelectionPendingIndex;
        private int? _similaritySelectionPendingIndex;
        private Point _replaySelectionDownPoint = Point.Empty;

        private Point _mousePoint = Point.Empty;
        private int? _hoverIndex;
        /// <summary>
        /// Last bar index allowed to be drawn; later bars are hidden from candles, bounds and the
        /// header.
        /// </summary>
        private int? _replayCutoffIndex;
        private int _replaySourceBarCount;
        private bool _replaySelectionArmed;
        private bool _similaritySelectionArmed;
        private int? _similaritySelectionIndex;
        private WorkspaceTheme _theme = WorkspaceTheme.Dark;

        public event EventHandler VisibleCountChanged;
        public event EventHandler FutureBarsChanged;
        public event EventHandler ReplayCutoffChanged;
        public event EventHandler HoverIndexChanged;
        public event EventHandler SimilaritySelectionChanged;

        public int VisibleCount => _visibleCount;
        public int FutureBars => _futureBars;
        public int? ReplayCutoffIndex
        {
            get => _replayCutoffIndex;
            set
            {
                // Negative cutoffs become 0, so setting -5 stores 0; null clears the cutoff.
                var normalized = value.HasValue
                    ? new int?(Math.Max(0, value.Value))
                    : null;
                // Setting the same value again returns early, so no viewport clamp, event or
                // repaint happens.
                if (_replayCutoffIndex == normalized)
                    return;

                _replayCutoffIndex = normalized;
                // The viewport is adjusted before listeners are notified, so handlers see the
                // final view.
                ClampViewportToReplayCutoff(true);
                ReplayCutoffChanged?.Invoke(this, EventArgs.Empty);
                Invalidate();
            }
        }
        public int ReplaySourceBarCount
        {
            get => _replaySourceBarCount;
            set
            {
                // Negative counts are stored as 0.
                _replaySourceBarCount = Math.Max(0, value);
                Invalidate();
            }
        }
        public bool ReplaySelectionArmed
        {
            get => _replaySelectionArmed;
            set
            {
                _replaySelectionArmed = value;
                // Disarming also drops any half-finished pick, so a later mouse up cannot complete
                // a stale selection.
                if (!value)
                    _replaySelectionPendingIndex = null;
                Invalidate();
            }
        }

        public bool SimilaritySelectionArmed
        {
            get => _similaritySelectionArmed;
            set
            {
                _similaritySelectionArmed = value;
                if (!value)
                    _similaritySelectionPendingIndex = null;
                Invalidate();
            }
        }

        public int? SimilaritySelectionIndex
        {
            get => _similaritySelectionIndex;
            private set
            {
                _similaritySelectionIndex = value;
            }
        }

        /// <summary>
        /// Clears the armed state, any pending pick, the chosen index and the hover state, then
        /// repaints; no change event is raised here.
        /// </summary>
        public void ResetSimilaritySelection()
        {
            _similaritySelectionArmed = false;
            _similaritySelectionPendingIndex = null;
            _similaritySelectionIndex = null;
            _hoverIndex = null;
            _mousePoint = Point.Empty;
            Invalidate();
        }
        public int LowerPanelHeight
        {
            get => _lowerPanelHeight;
            set
            {
                // Clamped to 60..220, so 300 becomes 220 and 10 becomes 60.
                _lowerPanelHeight = Math.Max(60, Math.Min(220, value));
                Invalidate();
            }
        }

        public WorkspaceTheme ThemeMode
        {
            get => _theme;
            set
            {
                _theme = value;
                // Sets the control's own back and fore colors; the painting code picks its other
                // colors from _theme.
                BackColor = _theme == WorkspaceTheme.Dark
                    ? Color.FromArgb(24, 28, 34)
                    : Color.White;
                ForeColor = _theme == WorkspaceTheme.Dark
                    ? Color.FromArgb(226, 232, 240)
                    : Color.FromArgb(28, 41, 61);
                Invalidate();
            }
        }
        public string CurrentSymbol
        {
            get => _symbol;
            set
            {
                // Null is stored as an empty string, so GetDisplaySymbol and the header can rely
                // on a non-null value.
                _symbol = value ?? string.Empty;
                Invalidate();
            }
        }

        public string CurrentPeriod
        {
            get => _period;
            set
            {
                // Blank input falls back to "G", and other input is trimmed, so " 60 " is stored
                // as "60".
                _period = string.IsNullOrWhiteSpace(value) ? "G" : value.Trim();
                Invalidate();
            }
        }

        public int? HoverIndex => _hoverIndex;

        public AdvancedChartControl()
        {
            // User painting with double buffering and repaint on resize; OnPaint redraws the whole
            // surface each time.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Set through the property so the back and fore colors are applied at construction.
            ThemeMode = WorkspaceTheme.Dark;
            MouseMove += AdvancedChartControl_MouseMove;
            // Leaving the control clears the hover, ends any drag and drops pending replay and
            // similarity picks, so nothing stays half-selected when the mouse comes back.
            MouseLeave += (s, e) =>
            {
                _mousePoint = Point.Empty;
                _hoverIndex = null;
                if (_dragging)
                {
                    _dragging = false;
                }
                _replaySelectionPendingIndex = null;
                _similaritySelectionPendingIndex = null;
                _replaySelectionDownPoint = Point.Empty;
                HoverIndexChanged?.Invoke(this, EventArgs.Empty);
                Invalidate();
            };
            MouseDown += AdvancedChartControl_MouseDown;
            MouseUp += AdvancedChartControl_MouseUp;
            MouseDoubleClick += AdvancedChartControl_MouseDoubleClick;
            MouseWheel += AdvancedChartControl_MouseWheel;
            // The settings stores expose static events; each subscription is removed in Disposed,
            // so a static event does not keep a disposed control alive.
            TradeWorkspaceFormasyonSettingsStore.SettingsChanged += HandleFormasyonSettingsChanged;
            TradeWorkspaceFtrendSettingsStore.SettingsChanged += HandleFtrendSettingsChanged;
            TradeWorkspacePivot1453SettingsStore.SettingsChanged += HandlePivot1453SettingsChanged;
            Disposed += (s, e) => TradeWorkspaceFormasyonSettingsStore.SettingsChanged -= HandleFormasyonSettingsChanged;
            Disposed += (s, e) => TradeWorkspaceFtrendSettingsStore.SettingsChanged -= HandleFtrendSettingsChanged;
            Disposed += (s, e) => TradeWorkspacePivot1453SettingsStore.SettingsChanged -= HandlePivot1453SettingsChanged;
        }

        /// <summary>
        /// Repaints after formation settings change; a disposed control is skipped, and calls from
        /// another thread are posted to the UI thread with BeginInvoke.
        /// </summary>
        private void HandleFormasyonSettingsChanged(object sender, EventArgs e)
        {
            if (IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => Invalidate()));
                return;
            }

            Invalidate();
        }

        /// <summary>
        /// Same flow as the formation handler, for trend-line settings.
        /// </summary>
        private void HandleFtrendSettingsChanged(object sender, EventArgs e)
        {
            if (IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => Invalidate()));
                return;
            }

            Invalidate();
        }
        /// <summary>
        /// Same flow as the formation handler, for pivot settings.
        /// </summary>
        private void HandlePivot1453SettingsChanged(object sender, EventArgs e)
        {
            if (IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => Invalidate()));
                return;
            }

            Invalidate();
        }
        /// <summary>
        /// Stores the data sets and layer flags, then decides whether to reset the viewport to its
        /// initial values, reset it because the bar count changed, or keep the current zoom and
        /// scroll clamped to the new data.
        /// </summary>
        public void SetData(GrafikVerileri grafik, FpivotVerileri formasyon, TrendYonVerileriDetay trendYon, FtrendVerileri ftrend, Pivot1453Verileri pivot, WorkspaceIndicatorLayer layers, int initialVisibleCount, int initialFutureBars, bool preserveViewport = false)
        {
            _grafik      = grafik;
            _formasyon   = formasyon;
            _trendYon    = trendYon;
            _ftrend      = ftrend;
            _pivot       = pivot;
            _layers      = layers;

            // Initial values are captured on the first call, or on any call that does not preserve
            // the viewport; non-positive inputs fall back to 180 bars and DefaultFutureBars.
            if (!preserveViewport || !_initialViewportCaptured)
            {
                _initialVisibleCount = initialVisibleCount > 0 ? initialVisibleCount : 180;
                _initialFutureBars   = initialFutureBars   > 0 ? initialFutureBars   : DefaultFutureBars;
                _initialViewportCaptured = true;
            }

            int sourceBarCount  = _grafik != null ? _grafik.BarSayisi : 0;
            int effectiveTotal  = GetEffectiveTotalCount(sourceBarCount);
            // A bar-count change between calls, such as switching period, forces a full reset even
            // when the caller asked to preserve the view.
            bool periodChanged  = _lastDataBarCount >= 0 && sourceBarCount != _lastDataBarCount;

            if (periodChanged)
                preserveViewport = false;

            if (periodChanged)
            {
                int requested = _initialVisibleCount;
                // The requested count is capped at the data size but never drops below 40: 180
                // requested with 100 bars gives 100, and with 25 bars gives 40. With no data, the
                // requested value is used.
                _visibleCount  = Math.Max(40, Math.Min(requested, effectiveTotal > 0 ? effectiveTotal : requested));
                _visibleStart  = GetTailVisibleStart(effectiveTotal);
                // The future-bar count is kept within 0..1000.
                _futureBars    = Math.Max(0, Math.Min(1000, _initialFutureBars));
                _pricePanOffset = 0f;
                _priceScaleZoom = 1f;
            }
            else if (!preserveViewport || sourceBarCount == 0 || _visibleCount <= 0)
            {
                int requested  = _initialVisibleCount;
                _visibleCount  = Math.Max(40, Math.Min(requested, effectiveTotal > 0 ? effectiveTotal : requested));
                _visibleStart  = Math.Max(0, effectiveTotal - _visibleCount);
                _futureBars    = Math.Max(0, Math.Min(1000, _initialFutureBars));
                _pricePanOffset = 0f;
                _priceScaleZoom = 1f;
            }
            else
            {
                // Preserved zoom is kept between 30 and the effective total, and 30 still wins
                // when there are fewer bars.
                _visibleCount = Math.Max(30, Math.Min(_visibleCount, Math.Max(30, effectiveTotal)));
                _futureBars   = Math.Max(0, Math.Min(1000, _futureBars));
            }

            // Hover is cleared because the old index may not point to the same bar in the new
            // data.
            _hoverIndex = null;
            _mousePoint  = Point.Empty;
            // Without preservation the view moves to the right-most allowed start; with
            // preservation the kept start is clamped into 0..that maximum.
            _visibleStart = preserveViewport
                ? Math.Max(0, Math.Min(_visibleStart, GetMaxVisibleStart(effectiveTotal)))
                : GetMaxVisibleStart(effectiveTotal);
            // Stored for the bar-count comparison on the next call.
            _lastDataBarCount = sourceBarCount;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(GetAppBackColor());

            // With no data, only the placeholder text is drawn; every later step indexes the bar
            // series.
            if (_grafik == null || _grafik.BarSayisi == 0)
            {
                DrawEmpty(g);
                return;
            }

            var lowerHeight = MeasureLowerPanels();
            var chartRect = new Rectangle(10, HeaderHeight,
                Width - PriceScaleWidth - DefaultFutureBars,
                Height - HeaderHeight - BottomTimeHeight - lowerHeight - 14);
            BuildLowerPanels(chartRect, out var lowerPanels, out _);

           var lowerRect  = new Rectangle(chartRect.Left, chartRect.Bottom + 1, chartRect.Width, lowerHeight);
            var scaleRect  = new Rectangle(chartRect.Right + 8, HeaderHeight, 72, chartRect.Height + lowerRect.Height + 1);
            var timeRect   = new Rectangle(chartRect.Left, lowerRect.Bottom + 2, chartRect.Width, BottomTimeHeight);
            var trendYonRect = GetLowerPanelRect(lowerPanels, WorkspaceIndicatorLayer.TrendYon);

            int totalCount = _grafik.BarSayisi;
            var effectiveTotalCount = GetEffectiveTotalCount(totalCount);
            // The visible count is clamped again on each paint, with a floor of 30 even when the
            // data holds fewer bars.
            _visibleCount = Math.Max(30, Math.Min(_visibleCount, effectiveTotalCount));
          
            _visibleStart = Math.Max(0, Math.Min(_visibleStart, GetMaxVisibleStart(effectiveTotalCount)));
            // The virtual end can extend past the data into the empty future slots; visibleEnd is
            // the last real bar that is drawn.
            int visibleEndVirtual = _visibleStart + _visibleCount - 1;
            int visibleEnd = Math.Min(effectiveTotalCount - 1, visibleEndVirtual);
            if (_replayCutoffIndex.HasValue)
                visibleEnd = Math.Min(visibleEnd, _replayCutoffIndex.Value);
            // These bounds drive every price-to-y mapping below, so overlays and the scale line up
            // with the candles.
            GetVisiblePriceBounds(visibleEnd, out float minPrice, out float maxPrice);
            var headerBarIndex = GetHeaderBarIndex(visibleEndVirtual, visibleEnd);

          

            DrawHeader(g, chartRect, headerBarIndex);
            DrawChartDivider(g, chartRect, lowerRect);

            /////////////////////////////çizimler
            var chartState = g.BeginContainer();
            try
            {
                g.SetClip(chartRect, CombineMode.Replace);
                // Candles are drawn first, so formation, trend and pivot lines appear on top of
                // them.
                DrawCandles(g, chartRect, minPrice, maxPrice, visibleEnd);
                DrawFormasyon(g, chartRect, minPrice, maxPrice, visibleEnd);
                DrawFtrend(g, chartRect, minPrice, maxPrice, visibleEnd);
                DrawPivot(g, chartRect, minPrice, maxPrice);
            }
            finally
            {
                g.EndContainer(chartState);
            }

            // The lower panels get their own container and clip, so indicator drawing cannot spill
            // into the chart or onto the axis.
            var lowerState = g.BeginContainer();
            try
            {
                g.SetClip(lowerRect, CombineMode.Replace);
                DrawLowerPanels(g, lowerPanels, visibleEnd);
            }
            finally
            {
                g.EndContainer(lowerState);
            }

            // Axes, the last-price tag and the crosshair are drawn last and unclipped, so they sit
            // above both areas.
            DrawPriceScale(g, scaleRect, minPrice, maxPrice, chartRect, lowerRect, visibleEnd, trendYonRect, Rectangle.Empty);
            DrawTimeAxis(g, timeRect, visibleEnd);
            DrawLastPriceTag(g, chartRect, minPrice, maxPrice);
            DrawCrosshair(g, chartRect, lowerRect, minPrice, maxPrice, visibleEnd, visibleEndVirtual);
            DrawSelectionHint(g, chartRect, visibleEnd);
        }

        private void DrawEmpty(Graphics g)
        {
            using (var muted = new SolidBrush(GetMutedTextColor()))
            using (var font = new Font("Segoe UI", 10f, FontStyle.Regular))
                g.DrawString("Veri yok.", font, muted, 20, 20);
        }

        /// <summary>
        /// Builds the same rectangles as OnPaint, but takes the lower height from _lowerPanelHeight
        /// capped by the control height. A height of 300 gives min(138, 300-34-26-80=160) = 138. As
        /// a side effect it clamps _visibleCount and _visibleStart the same way a paint does.
        /// </summary>
        private void GetLayoutRects(out Rectangle chartRect, out Rectangle lowerRect, out Rectangle scaleRect, out Rectangle timeRect,
            out int effectiveTotalCount, out int visibleEnd)
        {
            int lowerHeight = Math.Max(60, Math.Min(_lowerPanelHeight, Height - HeaderHeight - BottomTimeHeight - 80));
            chartRect = new Rectangle(10, HeaderHeight, Width - PriceScaleWidth - DefaultFutureBars, Height - HeaderHeight - BottomTimeHeight - lowerHeight - 14);
            lowerRect = new Rectangle(chartRect.Left, chartRect.Bottom + 1, chartRect.Width, lowerHeight);
            scaleRect = new Rectangle(chartRect.Right + 8, HeaderHeight, 72, chartRect.Height + lowerRect.Height + 1);
            timeRect = new Rectangle(chartRect.Left, lowerRect.Bottom + 2, chartRect.Width, BottomTimeHeight);

            int barCount = _grafik != null ? _grafik.BarSayisi : 0;
            effectiveTotalCount = GetEffectiveTotalCount(barCount);
            _visibleCount = Math.Max(30, Math.Min(_visibleCount, effectiveTotalCount));
            _visibleStart = Math.Max(0, Math.Min(_visibleStart, GetMaxVisibleStart(effectiveTotalCount)));
            int visibleEndVirtual = _visibleStart + _visibleCount - 1;
            visibleEnd = Math.Min(effectiveTotalCount - 1, visibleEndVirtual);
            if (_replayCutoffIndex.HasValue)
                visibleEnd = Math.Min(visibleEnd, _replayCutoffIndex.Value);
        }

        /// <summary>
        /// Scans lows, highs and each overlay series over the drawn bars, then adds 8% padding,
        /// applies zoom around the center and adds the pan offset. Lows of 100 and highs of 110 pad
        /// to 99.2..110.8; zoom 0.5 gives center 105, half 2.9, so 102.1..107.9; pan +1 gives
        /// 103.1..108.9.
        /// </summary>
        private void GetVisiblePriceBounds(int visibleEnd, out float minPrice, out float maxPrice)
        {
            minPrice = float.MaxValue;
            maxPrice = float.MinValue;
            for (int i = _visibleStart; i <= visibleEnd; i++)
            {
                minPrice = Math.Min(minPrice, _grafik.L[i]);
                maxPrice = Math.Max(maxPrice, _grafik.H[i]);
                IncludeSeriesValue(_formasyon?.Dip21, i, ref minPrice, ref maxPrice);
                IncludeSeriesValue(_formasyon?.Dip31, i, ref minPrice, ref maxPrice);
                IncludeSeriesValue(_formasyon?.Tepe21, i, ref minPrice, ref maxPrice);
                IncludeSeriesValue(_formasyon?.Tepe31, i, ref minPrice, ref maxPrice);
                IncludeSeriesValue(_ftrend?.GriCizgi, i, ref minPrice, ref maxPrice);
                IncludeSeriesValue(_ftrend?.FusyaCizgi, i, ref minPrice, ref maxPrice);
                IncludeSeriesValue(_ftrend?.TurkuazCizgi, i, ref minPrice, ref maxPrice);
            }

            // A flat range, such as every value at 50, is widened to 49..51 so the later division
            // by range is never zero.
            if (maxPrice <= minPrice)
            {
                maxPrice += 1;
                minPrice -= 1;
            }

            float padding = (maxPrice - minPrice) * 0.08f;
            maxPrice += padding;
            minPrice -= padding;
            if (_priceScaleZoom != 1f)
            {
                float center = (minPrice + maxPrice) * 0.5f;
                float half = (maxPrice - minPrice) * 0.5f * Math.Max(0.1f, _priceScaleZoom);
                minPrice = center - half;
                maxPrice = center + half;
            }
            minPrice += _pricePanOffset;
            maxPrice += _pricePanOffset;
        }

        /// <summary>
        /// Returns the padded price span of the drawn bars without zoom or pan, using the same scan
        /// as GetVisiblePriceBounds; data 100..110 gives 11.6. It returns 1 when there is no data
        /// or the range is flat.
        /// </summary>
        private float GetCurrentVisiblePriceRange()
        {
            if (_grafik == null || _grafik.BarSayisi == 0)
                return 1f;

            int totalCount = _grafik.BarSayisi;
            int effectiveTotalCount = GetEffectiveTotalCount(totalCount);
            int visibleEndVirtual = _visibleStart + _visibleCount - 1;
            int visibleEnd = Math.Min(effectiveTotalCount - 1, visibleEndVirtual);
            if (_replayCutoffIndex.HasValue)
                visibleEnd = Math.Min(visibleEnd, _replayCutoffIndex.Value);
            float minPrice = float.MaxValue;
            float maxPrice = float.MinValue;
            for (int i = _visibleStart; i <= visibleEnd; i++)
            {
                minPrice = Math.Min(minPrice, _grafik.L[i]);
                maxPrice = Math.Max(maxPrice, _grafik.H[i]);
                IncludeSeriesValue(_formasyon?.Dip21, i, ref minPrice, ref maxPrice);
                IncludeSeriesValue(_formasyon?.Dip31, i, ref minPrice, ref maxPrice);
                IncludeSeriesValue(_formasyon?.Tepe21, i, ref minPrice, ref maxPrice);
                IncludeSeriesValue(_formasyon?.Tepe31, i, ref minPrice, ref maxPrice);
                IncludeSeriesValue(_ftrend?.GriCizgi, i, ref minPrice, ref maxPrice);
                IncludeSeriesValue(_ftrend?.FusyaCizgi, i, ref minPrice, ref maxPrice);
                IncludeSeriesValue(_ftrend?.TurkuazCizgi, i, ref minPrice, ref maxPrice);
            }

            if (maxPrice <= minPrice)
                return 1f;

            float padding = (maxPrice - minPrice) * 0.08f;
            return (maxPrice + padding) - (minPrice - padding);
        }

        private void DrawHeader(Graphics g, Rectangle chartRect, int barIndex)
        {
            using (var headerFont = new Font("Segoe UI", 9f, FontStyle.Bold))
            using (var mutedBrush = new SolidBrush(GetMutedTextColor()))
            {
                // The bar index is clamped into the close series, so an index past the end shows
                // the last close; with no closes, nothing is drawn.
                int idx = _grafik == null || _grafik.C == null || _grafik.C.Count == 0
                    ? -1
                    : Math.Max(0, Math.Min(barIndex, _grafik.C.Count - 1));
                if (idx < 0)
                    return;
                // Open, high and low fall back to the close when their series is missing or
                // shorter than the index.
                float open = _grafik.O != null && _grafik.O.Count > idx ? _grafik.O[idx] : _grafik.C[idx];
                float high = _grafik.H != null && _grafik.H.Count > idx ? _grafik.H[idx] : _grafik.C[idx];
                float low = _grafik.L != null && _grafik.L.Count > idx ? _grafik.L[idx] : _grafik.C[idx];
                float close = _grafik.C[idx];
                string displaySymbol = GetDisplaySymbol();

                // The first bar has no earlier close, so it uses its own close and shows 0%.
                float previousClose = idx > 0 && _grafik.C.Count > idx - 1 ? _grafik.C[idx - 1] : close;
                // Percent change against the previous close, guarded for zero: 100 to 105 gives
                // +5, and a previous close of 0 gives 0.
                float change = previousClose != 0f ? ((close - previousClose) / Math.Abs(previousClose)) * 100f : 0f;
                using (var changeBrush = new SolidBrush(GetPercentageChangeColor(change)))
                using (var primaryBrush = new SolidBrush(GetPrimaryTextColor()))
                {
                    float x = 12;
                    float y = 8;
                    if (!string.IsNullOrWhiteSpace(displaySymbol))
                    {
                        g.DrawString(displaySymbol, headerFont, primaryBrush, x, y);
                        x += g.MeasureString(displaySymbol, headerFont).Width + 16;
                    }

                    string openText = $"A: {FormatRawNumber(open)}";
                    string highText = $"Y: {FormatRawNumber(high)}";
                    string lowText = $"D: {FormatRawNumber(low)}";
                    // The format sections print positive values with a plus sign, negative values
                    // with a minus sign and zero as plain 0, with up to two decimals.
                    string closeText = $"Son: {FormatRawNumber(close)}  ({change:+0.##;-0.##;0}%)";

                    DrawHeaderMetric(g, headerFont, mutedBrush, changeBrush, ref x, y, openText);
                    DrawHeaderMetric(g, headerFont, mutedBrush, changeBrush, ref x, y, highText);
                    DrawHeaderMetric(g, headerFont, mutedBrush, changeBrush, ref x, y, lowText);
                    DrawHeaderMetric(g, headerFont, mutedBrush, changeBrush, ref x, y, closeText);
                    var metaText = $"Bar: {_grafik.BarSayisi}";
                    var zoomText = $"Zoom: {_visibleCount} bar";
                    var zoomSize = g.MeasureString(zoomText, headerFont);
                    var metaSize = g.MeasureString(metaText, headerFont);
                    // The bar-count and zoom labels are right-aligned to the chart, but never
                    // start left of chart.Left + 8 on narrow controls.
                    float metaX = Math.Max(chartRect.Left + 8, chartRect.Right - zoomSize.Width - metaSize.Width - 28);
                    g.DrawString(metaText, headerFont, primaryBrush, metaX, y);
                    metaX += metaSize.Width + 14;
                    g.DrawString(zoomText, headerFont, mutedBrush, metaX, y);
                }
            }
        }

        /// <summary>
        /// Splits the text at its first colon, draws the label in the label brush and the rest in
        /// the value brush, and advances x past both. Text with no colon, or a colon first, draws
        /// nothing. Every header metric passes the change brush, so open, high and low also take
        /// the change color.
        /// </summary>
        private static void DrawHeaderMetric(Graphics g, Font font, Brush labelBrush, Brush valueBrush, ref float x, float y, string text)
        {
            int idx = text.IndexOf(':');
            if (idx <= 0)
                return;

            string label = text.Substring(0, idx + 1);
            string value = text.Substring(idx + 1).TrimStart();
            g.DrawString(label, font, labelBrush, x, y);
            x += g.MeasureString(label, font).Width + 4;
            g.DrawString(value, font, valueBrush, x, y);
            x += g.MeasureString(value, font).Width + 14;
        }

        /// <summary>
        /// Shows the hovered bar when it lies within the drawn range; otherwise shows the last
        /// drawn bar, never below 0.
        /// </summary>
        private int GetHeaderBarIndex(int visibleEndVirtual, int visibleEnd)
        {
            if (_hoverIndex.HasValue)
            {
                int hovered = _hoverIndex.Value;
                if (hovered >= _visibleStart && hovered <= visibleEnd)
                    return hovered;
            }

            return Math.Max(0, Math.Min(visibleEnd, visibleEndVirtual));
        }

        private string GetDisplaySymbol()
        {
            if (string.IsNullOrWhiteSpace(_symbol))
                return string.Empty;

            // Shows only the part after the first apostrophe, so "A'XYZ" shows "XYZ"; with no
            // apostrophe, or one at the end, the whole symbol is shown.
            int quoteIndex = _symbol.IndexOf('\'');
            if (quoteIndex < 0 || quoteIndex >= _symbol.Length - 1)
                return _symbol;
            return _symbol.Substring(quoteIndex + 1);
        }

        private void DrawChartDivider(Graphics g, Rectangle chartRect, Rectangle lowerRect)
        {
            // One-pixel line just above the lower panels, colored by theme.
            using (var pen = new Pen(_theme == WorkspaceTheme.Dark ? Color.FromArgb(58, 66, 77) : Color.FromArgb(210, 214, 220), 1f))
                g.DrawLine(pen, chartRect.Left, lowerRect.Top - 1, chartRect.Right, lowerRect.Top - 1);
        }

        private void DrawGrid(Graphics g, Rectangle rect, float minPrice, float maxPrice)
        {
        }

        /// <summary>
        /// Places each bar in a slot of width chart width / visible count, so empty future slots
        /// leave room on the right. A width of 900 and 180 bars give a step of 5: bar i is centered
        /// at left + (i-start)*5 + 2.5, with a body width of max(1, 5-2) = 3.
        /// </summary>
        private void DrawCandles(Graphics g, Rectangle rect, float minPrice, float maxPrice, int visibleEnd)
        {
            float step = (float)rect.Width / _visibleCount;
            float range = maxPrice - minPrice;

            for (int i = _visibleStart; i <= visibleEnd; i++)
            {
                float x = rect.Left + ((i - _visibleStart) * step) + step * 0.5f;
                float yOpen = MapPriceToY(_grafik.O[i], rect, minPrice, range);
                float yClose = MapPriceToY(_grafik.C[i], rect, minPrice, range);
                float yHigh = MapPriceToY(_grafik.H[i], rect, minPrice, range);
                float yLow = MapPriceToY(_grafik.L[i], rect, minPrice, range);

                // An equal open and close counts as bullish.
                bool bullish = _grafik.C[i] >= _grafik.O[i];
                Color barColor = ResolveBarColor(i, bullish);

                float bodyTop = Math.Min(yOpen, yClose);
                // Bodies are at least one pixel tall, so a bar whose open equals its close still
                // shows a line.
                float bodyHeight = Math.Max(1f, Math.Abs(yClose - yOpen));
                float bodyWidth = Math.Max(1f, step - 2f);

                // The wick spans from high to low and is drawn before the body, so the body covers
                // its middle.
                using (var wickPen = new Pen(GetWickColor(), 1f))
                    g.DrawLine(wickPen, x, yHigh, x, yLow);

                var rectBody = new RectangleF(x - bodyWidth * 0.5f, bodyTop, bodyWidth, bodyHeight);
                using (var pen = new Pen(barColor, 1f))
                {
                    // Bullish bodies are filled with the panel color and outlined in the bar
                    // color, which makes them look hollow; bearish bodies are filled solid with
                    // the bar color.
                    if (bullish)
                    {
                        using (var fillBrush = new SolidBrush(GetChartPanelColor()))
                            g.FillRectangle(fillBrush, rectBody);
                        g.DrawRectangle(pen, rectBody.X, rectBody.Y, rectBody.Width, rectBody.Height);
                    }
                    else
                    {
                        using (var bearBrush = new SolidBrush(barColor))
                            g.FillRectangle(bearBrush, rectBody);
                        g.DrawRectangle(pen, rectBody.X, rectBody.Y, rectBody.Width, rectBody.Height);
                    }
                }
            }
        }
    }
}
