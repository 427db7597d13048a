/*
 * Hosts a chart control that fills this control and a small drop-down overlay in its top-right
 * corner for picking a ParaBirimi option, and forwards the chart's events with this host as the
 * sender. The selected option lives in _selectedParaBirimi and reaches the combo through
 * SyncParaBirimiComboSelection. A guard flag stops the combo's own change event from feeding back
 * into SetSelectedParaBirimi. LoadSnapshot fetches bars through GrafikServisi, using a second
 * symbol when the option maps to one, and may cut them at a replay index. It then computes the
 * requested indicator layers, pushes everything into the chart and returns a snapshot, or returns
 * the cached snapshot when nothing relevant changed. BuildSnapshotPreview does the same fetch and
 * computation without touching the chart.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using ideal.Indikatorler;
using ideal.Models;
using ideal.Services;

namespace ideal.TradeWorkspace
{
    public sealed class TradeWorkspaceChartHost : UserControl
    {
        /// <summary>
        /// Docked to fill; created in the constructor before the overlay, so the overlay has to be
        /// brought to the front to stay visible above it.
        /// </summary>
        private readonly AdvancedChartControl _chart;
        private readonly Panel _paraBirimiOverlay;
        private readonly ComboBox _paraBirimiCombo;
        /// <summary>
        /// Starts as "Orjinal", the value NormalizeParaBirimi returns for blank or "TL" input, and
        /// the first item in the combo.
        /// </summary>
        private string _selectedParaBirimi = "Orjinal";
        private bool _showParaBirimiCombo;
        /// <summary>
        /// True only while SyncParaBirimiComboSelection sets SelectedIndex, so the combo's
        /// SelectedIndexChanged handler ignores changes it did not get from the user.
        /// </summary>
        private bool _isUpdatingParaBirimiSelection;

        /// <summary>
        /// Each event is re-raised from the matching chart event with this host as the sender and
        /// the chart's own EventArgs.
        /// </summary>
        public event EventHandler VisibleCountChanged;
        public event EventHandler FutureBarsChanged;
        public event EventHandler ReplayCutoffChanged;
        public event EventHandler HoverIndexChanged;
        public event EventHandler ParaBirimiChanged;
        public event EventHandler SimilaritySelectionChanged;

        public int VisibleCount => _chart.VisibleCount;
        public int FutureBars => _chart.FutureBars;

        public int LowerPanelHeight
        {
            get { return _chart.LowerPanelHeight; }
            set { _chart.LowerPanelHeight = value; }
        }

        public bool ShowParaBirimiCombo
        {
            get { return _showParaBirimiCombo; }
            set
            {
                // The overlay is shown or hidden, and repositioned when shown, on every
                // assignment, even when the value does not change.
                _showParaBirimiCombo = value;
                UpdateParaBirimiOverlay();
            }
        }

        public string SelectedParaBirimi
        {
            get { return _selectedParaBirimi; }
            // Assigning here never raises ParaBirimiChanged; only the combo handler passes true
            // for raiseChanged.
            set { SetSelectedParaBirimi(value, false); }
        }

        public string CurrentSymbol => _chart.CurrentSymbol;
        public string CurrentPeriod => _chart.CurrentPeriod;

        public int? ReplayCutoffIndex
        {
            get { return _chart.ReplayCutoffIndex; }
            set { _chart.ReplayCutoffIndex = value; }
        }

        public int? HoverIndex => _chart.HoverIndex;

        public bool ReplaySelectionArmed
        {
            get { return _chart.ReplaySelectionArmed; }
            set { _chart.ReplaySelectionArmed = value; }
        }

        public bool SimilaritySelectionArmed
        {
            get { return _chart.SimilaritySelectionArmed; }
            set { _chart.SimilaritySelectionArmed = value; }
        }

        public int? SimilaritySelectionIndex => _chart.SimilaritySelectionIndex;

        public void ResetSimilaritySelection()
        {
            _chart.ResetSimilaritySelection();
        }

        public TradeWorkspaceChartHost()
        {
            BackColor = Color.FromArgb(17, 22, 29);
            Padding = new Padding(8);

            _chart = new AdvancedChartControl
            {
                Dock = DockStyle.Fill
            };
            // Each forwarder checks for subscribers before invoking, so an event nobody listens to
            // costs nothing.
            _chart.VisibleCountChanged += (s, e) =>
            {
                if (VisibleCountChanged != null)
                {
                    VisibleCountChanged(this, e);
                }
            };
            _chart.FutureBarsChanged += (s, e) =>
            {
                if (FutureBarsChanged != null)
                {
                    FutureBarsChanged(this, e);
                }
            };
            _chart.ReplayCutoffChanged += (s, e) =>
            {
                if (ReplayCutoffChanged != null)
                {
                    ReplayCutoffChanged(this, e);
                }
            };
            _chart.HoverIndexChanged += (s, e) =>
            {
                if (HoverIndexChanged != null)
                {
                    HoverIndexChanged(this, e);
                }
            };
            _chart.SimilaritySelectionChanged += (s, e) =>
            {
                if (SimilaritySelectionChanged != null)
                {
                    SimilaritySelectionChanged(this, e);
                }
            };
            Controls.Add(_chart);

            // Fixed 108×24 panel that stays hidden until ShowParaBirimiCombo is set; its
            // background copies the host's so it blends in.
            _paraBirimiOverlay = new Panel
            {
                Name = "ParaBirimiOverlay",
                Size = new Size(108, 24),
                BackColor = BackColor,
                Visible = false
            };

            _paraBirimiCombo = new ComboBox
            {
                Name = "ParaBirimiCombo",
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(20, 27, 36),
                ForeColor = Color.FromArgb(228, 232, 236),
                Margin = new Padding(0),
                Font = new Font("Segoe UI", 8.2f, FontStyle.Regular)
            };
            // These item texts must match what NormalizeParaBirimi returns and the keys
            // ResolveOranSembol switches on, or SyncParaBirimiComboSelection falls back to index
            // 0.
            _paraBirimiCombo.Items.Clear();
            _paraBirimiCombo.Items.AddRange(new object[] { "Orjinal", "USD", "EUR", "ALTIN", "GÜMÜŞ", "ENDEKS" });
            _paraBirimiCombo.SelectedIndexChanged += (s, e) =>
            {
                // Set while the selection is being applied in code, so raising ParaBirimiChanged
                // here would report a change nobody made.
                if (_isUpdatingParaBirimiSelection)
                {
                    return;
                }
                // A null selection is treated as "Orjinal"; passing true makes a user pick raise
                // ParaBirimiChanged when the value actually differs.
                SetSelectedParaBirimi(_paraBirimiCombo.SelectedItem != null ? _paraBirimiCombo.SelectedItem.ToString() : "Orjinal", true);
            };
            _paraBirimiOverlay.Controls.Add(_paraBirimiCombo);
            Controls.Add(_paraBirimiOverlay);

            // Keeps the overlay pinned to the right edge as the host's width changes.
            Resize += (s, e) => UpdateParaBirimiOverlay();
            UpdateParaBirimiOverlay();
            // The default already equals _selectedParaBirimi, so this call only syncs the combo to
            // "Orjinal" and raises nothing.
            SetSelectedParaBirimi(_selectedParaBirimi, false);
        }

        public void ApplyTheme(WorkspaceTheme theme)
        {
            // Any theme other than Dark gets the light colours, here and for the combo below.
            BackColor = theme == WorkspaceTheme.Dark
                ? Color.FromArgb(17, 22, 29)
                : Color.White;
            _chart.ThemeMode = theme;

            if (_paraBirimiOverlay != null)
            {
                _paraBirimiOverlay.BackColor = BackColor;
            }

            if (_paraBirimiCombo != null)
            {
                _paraBirimiCombo.BackColor = theme == WorkspaceTheme.Dark
                    ? Color.FromArgb(20, 27, 36)
                    : Color.White;
                _paraBirimiCombo.ForeColor = theme == WorkspaceTheme.Dark
                    ? Color.FromArgb(228, 232, 236)
                    : Color.FromArgb(28, 41, 61);
            }
        }

        public void SetCurrentSymbol(string symbol)
        {
            _chart.CurrentSymbol = symbol;
        }

        public void SetCurrentPeriod(string periyot)
        {
            _chart.CurrentPeriod = periyot;
        }

        /// <summary>
        /// Normalizes the input and compares it without regard to case. For example, with "USD"
        /// selected, "ParaBirimi: usd" becomes "usd" and matches, so the method only resyncs the
        /// combo and returns. A different value is stored as normalized, keeping its case, and
        /// ParaBirimiChanged fires only when raiseChanged is true.
        /// </summary>
        public void SetSelectedParaBirimi(string paraBirimi, bool raiseChanged)
        {
            string normalized = NormalizeParaBirimi(paraBirimi);
            if (string.Equals(_selectedParaBirimi, normalized, StringComparison.OrdinalIgnoreCase))
            {
                SyncParaBirimiComboSelection();
                return;
            }

            _selectedParaBirimi = normalized;
            SyncParaBirimiComboSelection();

            if (raiseChanged && ParaBirimiChanged != null)
            {
                ParaBirimiChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Loads bars for symbol and periyot, applies the replay cutoff, computes the layers
        /// selected in the flags and hands the result to the chart, returning what it built. When
        /// the cache matches, the cached snapshot is returned without calling SetData.
        /// </summary>
        public TradeWorkspaceSnapshot LoadSnapshot(
            dynamic sistem,
            GrafikServisi grafikServisi,
            string symbol,
            string periyot,
            string paraBirimi,
            WorkspaceIndicatorLayer layers,
            int barCount,
            int initialVisibleCount,
            int initialFutureBars,
            bool preserveViewport,
            bool refreshIndicators,
            int? replayCutoffIndex,
            TradeWorkspaceSnapshot cachedSnapshot)
        {
            string normalizedParaBirimi = NormalizeParaBirimi(paraBirimi);
            // Null for "Orjinal" or any unrecognised option, which selects the single-symbol
            // overload of GrafikVerileriniAl.
            string oranSymbol = ResolveOranSembol(normalizedParaBirimi);
            // Captured before the chart's symbol and period are overwritten below, so the change
            // check can compare old against new.
            var previousSymbol = _chart.CurrentSymbol;
            var previousPeriyot = _chart.CurrentPeriod;
            var previousParaBirimi = _selectedParaBirimi;
            dynamic hamGrafik = string.IsNullOrWhiteSpace(oranSymbol)
                ? grafikServisi.GrafikVerileriniAl(sistem, symbol, periyot, barCount, tarama: true)
                : grafikServisi.GrafikVerileriniAl(sistem, symbol, oranSymbol, periyot, barCount, tarama: true);

            // A similarity selection is dropped when the symbol, the period or the normalized
            // option differs from what the host currently holds; matching ignores case.
            if (!string.Equals(previousSymbol, symbol, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(previousPeriyot, periyot, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(NormalizeParaBirimi(previousParaBirimi), normalizedParaBirimi, StringComparison.OrdinalIgnoreCase))
            {
                _chart.ResetSimilaritySelection();
            }

            _chart.CurrentSymbol = symbol;
            _chart.CurrentPeriod = periyot;

            // With no data, the chart gets an empty series and null layers, and the returned
            // snapshot carries a zero source bar count.
            if (hamGrafik == null || hamGrafik.BarSayisi == 0)
            {
                GrafikVerileri emptyGrafik = new GrafikVerileri();
                _chart.ReplaySourceBarCount = 0;
                _chart.SetData(
                    emptyGrafik,
                    null,
                    null,
                    null,
                    null,
                    layers,
                    initialVisibleCount,
                    initialFutureBars,
                    preserveViewport);

                return new TradeWorkspaceSnapshot
                {
                    Grafik = emptyGrafik,
                    Symbol = symbol,
                    Periyot = periyot,
                    ParaBirimi = normalizedParaBirimi,
                    ReplayCutoffIndex = replayCutoffIndex,
                    ReplaySourceBarCount = 0
                };
            }

            dynamic graph = hamGrafik;
            // Taken from the full series before any replay cut, so the chart knows how many bars
            // replay can step through.
            _chart.ReplaySourceBarCount = (int)hamGrafik.BarSayisi;

            // The cutoff is clamped into the series range. For example, with 500 bars a cutoff of
            // 800 becomes 499, and -3 becomes 0; no cutoff gives -1.
            int replayIndex = replayCutoffIndex.HasValue
                ? Math.Max(0, Math.Min(replayCutoffIndex.Value, hamGrafik.BarSayisi - 1))
                : -1;
            // A view is built only for an index before the last bar. For 500 bars, index 499 keeps
            // the full series, 0 keeps one bar and 120 keeps 121 bars.
            if (replayIndex >= 0 && replayIndex < hamGrafik.BarSayisi - 1)
            {
                graph = CreateReplayView(hamGrafik, replayIndex);
            }

            TradeWorkspaceSnapshot snapshot = new TradeWorkspaceSnapshot
            {
                Grafik = graph
            };
            snapshot.Symbol = symbol;
            snapshot.Periyot = periyot;
            snapshot.ParaBirimi = normalizedParaBirimi;
            snapshot.Layers = layers;
            snapshot.ReplayCutoffIndex = replayCutoffIndex;
            snapshot.ReplaySourceBarCount = (int)hamGrafik.BarSayisi;

            // The cache applies only if no refresh was asked for and the symbol, period, option,
            // layer flags and raw replay cutoff all match. The cutoff is compared as passed, not
            // as clamped.
            bool canUseCachedIndicators =
                !refreshIndicators &&
                cachedSnapshot != null &&
                string.Equals(cachedSnapshot.Symbol, symbol, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(cachedSnapshot.Periyot, periyot, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(NormalizeParaBirimi(cachedSnapshot.ParaBirimi), normalizedParaBirimi, StringComparison.OrdinalIgnoreCase) &&
                cachedSnapshot.Layers == layers &&
                cachedSnapshot.ReplayCutoffIndex == replayCutoffIndex;
            // Beyond matching inputs, the cached bars must have the same count and identical
            // last-bar values, so a new or updated last bar forces recomputation.
            bool canReuseCachedIndicators = canUseCachedIndicators &&
                cachedSnapshot.Grafik != null &&
                HasSameGraphTail(cachedSnapshot.Grafik, graph);

            if (canReuseCachedIndicators)
            {
                return cachedSnapshot;
            }

            // Formasyon is computed whenever TrendYon is requested as well, even if the Formasyon
            // flag itself is off.
            if ((layers & WorkspaceIndicatorLayer.Formasyon) == WorkspaceIndicatorLayer.Formasyon ||
                (layers & WorkspaceIndicatorLayer.TrendYon) == WorkspaceIndicatorLayer.TrendYon)
            {
                FpivotVerileri formasyon = graph.GetFormasyon(sistem);
                snapshot.Formasyon = formasyon;
            }

            if ((layers & WorkspaceIndicatorLayer.TrendYon) == WorkspaceIndicatorLayer.TrendYon)
            {
                TrendYonVerileriDetay trendYon = graph.GetTrendYon(sistem);
                snapshot.TrendYon = trendYon;
            }

            if ((layers & WorkspaceIndicatorLayer.Ftrend) == WorkspaceIndicatorLayer.Ftrend)
            {
                FtrendVerileri ftrend = graph.GetFtrend(sistem);
                snapshot.Ftrend = ftrend;
            }

            if ((layers & WorkspaceIndicatorLayer.Pivot1453) == WorkspaceIndicatorLayer.Pivot1453)
            {
                Pivot1453Verileri pivot1453 = graph.GetPivot1453(sistem);
                snapshot.Pivot1453 = pivot1453;
            }

            // Layers not computed above stay null in the snapshot and are passed to the chart that
            // way.
            _chart.SetData(
                graph,
                snapshot.Formasyon,
                snapshot.TrendYon,
                snapshot.Ftrend,
                snapshot.Pivot1453,
                layers,
                initialVisibleCount,
                initialFutureBars,
                preserveViewport);

            // The returned snapshot is what later calls should pass back as cachedSnapshot.
            return snapshot;
        }

        /// <summary>
        /// Uses the same fetch, replay cut and layer rules as LoadSnapshot. It leaves the chart,
        /// its similarity selection and its replay bar count untouched, and it always computes the
        /// layers.
        /// </summary>
        public TradeWorkspaceSnapshot BuildSnapshotPreview(
            dynamic sistem,
            GrafikServisi grafikServisi,
            string symbol,
            string periyot,
            string paraBirimi,
            WorkspaceIndicatorLayer layers,
            int barCount,
            int? replayCutoffIndex,
            TradeWorkspaceSnapshot cachedSnapshot)
        {
            string normalizedParaBirimi = NormalizeParaBirimi(paraBirimi);
            string oranSymbol = ResolveOranSembol(normalizedParaBirimi);
            dynamic hamGrafik = string.IsNullOrWhiteSpace(oranSymbol)
                ? grafikServisi.GrafikVerileriniAl(sistem, symbol, periyot, barCount, tarama: true)
                : grafikServisi.GrafikVerileriniAl(sistem, symbol, oranSymbol, periyot, barCount, tarama: true);

            // Unlike the empty path in LoadSnapshot, this snapshot also records the layer flags.
            if (hamGrafik == null || hamGrafik.BarSayisi == 0)
            {
                return new TradeWorkspaceSnapshot
                {
                    Grafik = new GrafikVerileri(),
                    Symbol = symbol,
                    Periyot = periyot,
                    ParaBirimi = normalizedParaBirimi,
                    Layers = layers,
                    ReplayCutoffIndex = replayCutoffIndex,
                    ReplaySourceBarCount = 0
                };
            }

            dynamic graph = hamGrafik;
            // Same clamp as LoadSnapshot: with 500 bars, a cutoff of 120 yields a 121-bar view and
            // a cutoff of 499 or more keeps the full series.
            int replayIndex = replayCutoffIndex.HasValue
                ? Math.Max(0, Math.Min(replayCutoffIndex.Value, hamGrafik.BarSayisi - 1))
                : -1;
            if (replayIndex >= 0 && replayIndex < hamGrafik.BarSayisi - 1)
            {
                graph = CreateReplayView(hamGrafik, replayIndex);
            }

            TradeWorkspaceSnapshot snapshot = new TradeWorkspaceSnapshot
            {
                Grafik = graph,
                Symbol = symbol,
                Periyot = periyot,
                ParaBirimi = normalizedParaBirimi,
                Layers = layers,
                ReplayCutoffIndex = replayCutoffIndex,
                ReplaySourceBarCount = (int)hamGrafik.BarSayisi
            };

            // As in LoadSnapshot, TrendYon also pulls in Formasyon.
            if ((layers & WorkspaceIndicatorLayer.Formasyon) == WorkspaceIndicatorLayer.Formasyon ||
                (layers & WorkspaceIndicatorLayer.TrendYon) == WorkspaceIndicatorLayer.TrendYon)
            {
                FpivotVerileri formasyon = graph.GetFormasyon(sistem);
                snapshot.Formasyon = formasyon;
            }

            if ((layers & WorkspaceIndicatorLayer.TrendYon) == WorkspaceIndicatorLayer.TrendYon)
            {
                TrendYonVerileriDetay trendYon = graph.GetTrendYon(sistem);
                snapshot.TrendYon = trendYon;
            }

            if ((layers & WorkspaceIndicatorLayer.Ftrend) == WorkspaceIndicatorLayer.Ftrend)
            {
                FtrendVerileri ftrend = graph.GetFtrend(sistem);
                snapshot.Ftrend = ftrend;
            }

            if ((layers & WorkspaceIndicatorLayer.Pivot1453) == WorkspaceIndicatorLayer.Pivot1453)
            {
                Pivot1453Verileri pivot1453 = graph.GetPivot1453(sistem);
                snapshot.Pivot1453 = pivot1453;
            }

            return snapshot;
        }

        private void UpdateParaBirimiOverlay()
        {
            // Returns early when the overlay or the combo has not been created yet.
            if (_paraBirimiOverlay == null || _paraBirimiCombo == null)
            {
                return;
            }

            _paraBirimiOverlay.Visible = _showParaBirimiCombo;
            if (!_showParaBirimiCombo)
            {
                return;
            }

            // Right-aligned with a 6-pixel gap. For example, a width of 600 gives x = 600 - 108 -
            // 6 = 486, and a width under 114 clamps x to 0.
            int x = Math.Max(0, ClientSize.Width - _paraBirimiOverlay.Width - 6);
            int y = 2;
            _paraBirimiOverlay.Location = new Point(x, y);
            // Needed because the chart was added first and fills the client area, which would
            // otherwise cover the overlay.
            _paraBirimiOverlay.BringToFront();
        }

        private void SyncParaBirimiComboSelection()
        {
            if (_paraBirimiCombo == null)
            {
                return;
            }

            // The flag is cleared in finally so an exception while selecting cannot leave the
            // combo handler muted.
            _isUpdatingParaBirimiSelection = true;
            try
            {
                int selectedIndex = -1;
                for (int i = 0; i < _paraBirimiCombo.Items.Count; i++)
                {
                    // Matching ignores case, so a stored "usd" selects the "USD" item.
                    string itemText = Convert.ToString(_paraBirimiCombo.Items[i]) ?? string.Empty;
                    if (string.Equals(itemText, _selectedParaBirimi, StringComparison.OrdinalIgnoreCase))
                    {
                        selectedIndex = i;
                        break;
                    }
                }

                if (selectedIndex >= 0)
                {
                    _paraBirimiCombo.SelectedIndex = selectedIndex;
                }
                else if (_paraBirimiCombo.Items.Count > 0)
                {
                    _paraBirimiCombo.SelectedIndex = 0;
                }
            }
            finally
            {
                _isUpdatingParaBirimiSelection = false;
            }
        }

        /// <summary>
        /// Trims the input, strips an optional "ParaBirimi:" prefix and maps blank or "TL" to
        /// "Orjinal"; anything else comes back unchanged in case. For example, " ParaBirimi: TL "
        /// yields "Orjinal", null yields "Orjinal" and "ParaBirimi:EUR" yields "EUR".
        /// </summary>
        private static string NormalizeParaBirimi(string paraBirimi)
        {
            string normalized = (paraBirimi ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return "Orjinal";
            }

            if (normalized.StartsWith("ParaBirimi:", StringComparison.OrdinalIgnoreCase))
            {
                normalized = normalized.Substring("ParaBirimi:".Length).Trim();
            }

            if (string.Equals(normalized, "TL", StringComparison.OrdinalIgnoreCase))
            {
                return "Orjinal";
            }

            return normalized;
        }

        /// <summary>
        /// Upper-cases the option with invariant rules so matching ignores case, then maps each
        /// listed option to the second symbol given to GrafikVerileriniAl. "Orjinal" and unknown
        /// values yield null.
        /// </summary>
        private static string ResolveOranSembol(string paraBirimi)
        {
            switch ((paraBirimi ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "USD":
                    return "FX'USDTRY";
                case "EUR":
                    return "FX'EURTRY";
                case "ALTIN":
                    return "KIYM'GLD";
                case "GÜMÜŞ":
                    return "KIYM'SLV";
                case "ENDEKS":
                    return "IMKBX'XU100";
                case "ORJINAL":
                default:
                    return null;
            }
        }

        /// <summary>
        /// Builds a new series holding the first cutoffIndex + 1 bars, capped at the source count,
        /// so cutoff 120 on 500 bars gives 121. Only Sembol, BarSayisi and the T, H, O, L, C and V
        /// lists are carried over.
        /// </summary>
        private static GrafikVerileri CreateReplayView(GrafikVerileri source, int cutoffIndex)
        {
            int count = Math.Max(0, Math.Min(source.BarSayisi, cutoffIndex + 1));
            return new GrafikVerileri
            {
                Sembol = source.Sembol,
                BarSayisi = count,
                T = TrimList(source.T, count),
                H = TrimList(source.H, count),
                O = TrimList(source.O, count),
                L = TrimList(source.L, count),
                C = TrimList(source.C, count),
                V = TrimList(source.V, count)
            };
        }

        /// <summary>
        /// Returns true for two empty series. Otherwise it needs equal bar counts and equal last
        /// entries in all six lists.
        /// </summary>
        private static bool HasSameGraphTail(GrafikVerileri cached, GrafikVerileri current)
        {
            if (cached == null || current == null)
            {
                return false;
            }

            if (cached.BarSayisi != current.BarSayisi)
            {
                return false;
            }

            int lastIndex = current.BarSayisi - 1;
            if (lastIndex < 0)
            {
                return true;
            }

            return HasSameTailValue(cached.T, current.T, lastIndex)
                && HasSameTailValue(cached.O, current.O, lastIndex)
                && HasSameTailValue(cached.H, current.H, lastIndex)
                && HasSameTailValue(cached.L, current.L, lastIndex)
                && HasSameTailValue(cached.C, current.C, lastIndex)
                && HasSameTailValue(cached.V, current.V, lastIndex);
        }

        /// <summary>
        /// A null list, or one too short to hold lastIndex, counts as a mismatch; values are
        /// compared with the type's default equality.
        /// </summary>
        private static bool HasSameTailValue<T>(IList<T> cached, IList<T> current, int lastIndex)
        {
            if (cached == null || current == null)
            {
                return false;
            }

            if (cached.Count <= lastIndex || current.Count <= lastIndex)
            {
                return false;
            }

            return EqualityComparer<T>.Default.Equals(cached[lastIndex], current[lastIndex]);
        }

        /// <summary>
        /// Copies the first count items into a new list, or all items when the source is shorter. A
        /// null source or a count of zero or less gives an empty list rather than null.
        /// </summary>
        private static List<T> TrimList<T>(List<T> source, int count)
        {
            if (source == null || count <= 0)
            {
                return new List<T>();
            }

            int copyCount = Math.Min(source.Count, count);
            List<T> result = new List<T>(copyCount);
            for (int i = 0; i < copyCount; i++)
            {
                result.Add(source[i]);
            }

            return result;
        }
    }
}
