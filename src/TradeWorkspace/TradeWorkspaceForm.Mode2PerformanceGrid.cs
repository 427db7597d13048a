/*
 * Turns a chart snapshot into per-bar signal labels and a simulated trade ledger, and shows that
 * ledger in a side-panel grid and an optional full-table window. Each bar's label comes from
 * comparing the base signal at that bar with the one at the previous bar. The ledger replays those
 * labels bar by bar on a background task, keyed by a request signature. A refresh version counter
 * and a shared cancellation source make sure only the newest run writes its rows back on the UI
 * thread. Status text and the calculate button can be updated from any thread and are marshalled
 * onto their controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ideal.TradeWorkspace
{
    public sealed partial class TradeWorkspaceForm : Form
    {
        /// <summary>
        /// Entry point for a single hover position. A negative hover index is treated as bar 0, and
        /// a fresh cache is made for each call, so nothing is reused between hovers.
        /// </summary>
        private string EvaluateMode2Commentary(TradeWorkspaceSnapshot preview, int hoverIndex, out Color color)
        {
            color = GetMutedTextColor();
            if (preview == null)
            {
                return "FLAT";
            }

            var cache = new Dictionary<int, string>();
            return EvaluateMode2CommentaryAtIndex(preview, Math.Max(0, hoverIndex), cache, out color);
        }

        /// <summary>
        /// Computes the base signal at index and at index - 1, then merges them into a display
        /// label. Results are memoised per index in the caller's cache, which lets the ledger loop
        /// reuse labels it has already computed. On a cache hit only the label comes back and color
        /// keeps the muted default, because the color is not stored.
        /// </summary>
        private string EvaluateMode2CommentaryAtIndex(
            TradeWorkspaceSnapshot preview,
            int index,
            Dictionary<int, string> cache,
            out Color color)
        {
            color = GetMutedTextColor();
            if (preview == null)
            {
                return "FLAT";
            }

            var safeHoverIndex = Math.Max(0, index);
            string cached;
            if (cache != null && cache.TryGetValue(safeHoverIndex, out cached))
            {
                return cached;
            }

            // A sample without Formasyon or GriNokta cannot produce a signal, so the bar reads as
            // FLAT.
            var currentSample = BuildMode3TrendYonSample(preview, safeHoverIndex, null);
            if (currentSample == null || currentSample.Formasyon == null || currentSample.GriNokta == null)
            {
                return "FLAT";
            }

            Color currentColor;
            var currentResult = GetMode2BaseSignal(currentSample, safeHoverIndex, out currentColor);

            // At index 0, or when the previous sample is incomplete, the previous signal stays
            // FLAT. The first AL or SAT in a run is therefore never shown as the TUT variant.
            string previousResult = "FLAT";
            if (safeHoverIndex > 0)
            {
                var previousSample = BuildMode3TrendYonSample(preview, safeHoverIndex - 1, null);
                if (previousSample != null && previousSample.Formasyon != null && previousSample.GriNokta != null)
                {
                    Color previousColor;
                    previousResult = GetMode2BaseSignal(previousSample, safeHoverIndex - 1, out previousColor);
                }
            }

            var result = ResolveMode2DisplayLabel(previousResult, currentResult);
            // FLAT always uses the muted color; any other label takes the color returned by the
            // base signal at the current bar.
            color = string.Equals(result, "FLAT", StringComparison.OrdinalIgnoreCase) ? GetMutedTextColor() : currentColor;
            cache[safeHoverIndex] = result;
            return result;
        }

        /// <summary>
        /// A repeated signal becomes its TUT variant: previous AL and current AL gives "AL-TUT",
        /// while previous SAT and current AL gives plain "AL". Any current value other than AL or
        /// SAT, including null, gives FLAT.
        /// </summary>
        private string ResolveMode2DisplayLabel(string previousResult, string currentResult)
        {
            if (string.Equals(currentResult, "AL", StringComparison.OrdinalIgnoreCase))
                return string.Equals(previousResult, "AL", StringComparison.OrdinalIgnoreCase) ? "AL-TUT" : "AL";

            if (string.Equals(currentResult, "SAT", StringComparison.OrdinalIgnoreCase))
                return string.Equals(previousResult, "SAT", StringComparison.OrdinalIgnoreCase) ? "SAT-TUT" : "SAT";

            return "FLAT";
        }

        /// <summary>
        /// Maps a display label to the position sentence shown to the user. Labels it does not
        /// know, such as plain "AL", pass through unchanged, and null becomes an empty string.
        /// </summary>
        private string ResolveMode2PositionText(string result)
        {
            if (string.Equals(result, "AL-TUT", StringComparison.OrdinalIgnoreCase))
                return "AL'ı TUT";

            if (string.Equals(result, "SAT-TUT", StringComparison.OrdinalIgnoreCase))
                return "SAT'ı TUT";

            if (string.Equals(result, "FLAT", StringComparison.OrdinalIgnoreCase))
                return "Pozisyon KAPALI";

            return result ?? string.Empty;
        }

        /// <summary>
        /// Validates the snapshot, clamps the last bar and builds a request signature, then either
        /// skips the work or schedules a background rebuild. With forceRefresh false, nothing runs
        /// if the same signature is already applied with rows, or is already in flight.
        /// forceRefresh first cancels any running job so the new one starts clean.
        /// </summary>
        private void UpdateMode2PerformanceGrid(TradeWorkspaceSnapshot preview, int maxIndex, bool forceRefresh = false)
        {
            if (_symbolPanelCommentaryPerformanceGrid == null)
            {
                return;
            }

            if (preview == null || preview.Grafik == null || preview.Grafik.O == null || preview.Grafik.O.Count == 0)
            {
                ClearMode2PerformanceGrid();
                // Each early exit re-enables the button only on a forced refresh, because
                // StartMode2PerformanceCalculation has already disabled it by then.
                if (forceRefresh)
                {
                    SetMode2PerformanceCalculateButtonEnabled(true);
                }
                return;
            }

            var safeBarCount = Math.Max(0, preview.Grafik.BarSayisi);
            if (safeBarCount == 0)
            {
                ClearMode2PerformanceGrid();
                if (forceRefresh)
                {
                    SetMode2PerformanceCalculateButtonEnabled(true);
                }
                return;
            }

            // The last index is clamped into the chart: maxIndex 500 with BarSayisi 300 gives 299,
            // and -5 gives 0.
            var lastIndex = Math.Min(Math.Max(0, maxIndex), safeBarCount - 1);
            if (lastIndex < 0)
            {
                ClearMode2PerformanceGrid();
                if (forceRefresh)
                {
                    SetMode2PerformanceCalculateButtonEnabled(true);
                }
                return;
            }

            // 0.0004m is the fallback commission rate, used when the commission control is absent.
            var commissionRate = _symbolPanelCommentaryCommissionUpDown != null
                ? _symbolPanelCommentaryCommissionUpDown.Value
                : 0.0004m;
            var tradeModel = GetSelectedMode2PerformanceTradeModel();
            var requestSignature = BuildMode2PerformanceRequestSignature(preview, lastIndex, commissionRate, tradeModel);

            if (forceRefresh)
            {
                CancelMode2PerformanceRefresh();
            }

            if (!forceRefresh &&
                string.Equals(_symbolPanelCommentaryPerformanceLedgerSignature, requestSignature, StringComparison.OrdinalIgnoreCase) &&
                _symbolPanelCommentaryPerformanceLedgerRows.Count > 0)
            {
                return;
            }

            // Recording the requested signature before scheduling is what makes this check catch
            // repeat calls while a run is still computing.
            if (!forceRefresh &&
                string.Equals(_symbolPanelCommentaryPerformanceLedgerRequestedSignature, requestSignature, StringComparison.OrdinalIgnoreCase))
            {
                // Already computing this exact request; wait for callback.
                return;
            }

            _symbolPanelCommentaryPerformanceLedgerRequestedSignature = requestSignature;
            ScheduleMode2PerformanceGridRefresh(preview, lastIndex, commissionRate, tradeModel, requestSignature);
        }

        /// <summary>
        /// Handler for an explicit calculate request. It acts only in mode 2 with the panel
        /// expanded. The button is disabled at once so repeated clicks cannot queue extra runs.
        /// Every bar is requested: BarSayisi 300 gives maxIndex 299, and BarSayisi 0 gives 0, which
        /// UpdateMode2PerformanceGrid then rejects and re-enables the button.
        /// </summary>
        private void StartMode2PerformanceCalculation()
        {
            if (_symbolPanelMode != 2 || _symbolPanelCollapsed)
            {
                return;
            }

            if (_symbolPanelCommentaryCalculateButton != null)
            {
                _symbolPanelCommentaryCalculateButton.Enabled = false;
            }

            if (_symbolPanelCommentaryLastSnapshot == null || _symbolPanelCommentaryLastSnapshot.Grafik == null)
            {
                UpdateMode2PerformanceStatus("Durum: Veri yok");
                SetMode2PerformanceCalculateButtonEnabled(true);
                return;
            }

            var preview = _symbolPanelCommentaryLastSnapshot;
            var maxIndex = Math.Max(0, preview.Grafik.BarSayisi - 1);
            UpdateMode2PerformanceGrid(preview, maxIndex, forceRefresh: true);
            return;
        }

        /// <summary>
        /// Runs BuildMode2PerformanceRows on the thread pool and applies the result on the UI
        /// thread. Two continuations follow the work: the first filters out cancelled, stale,
        /// faulted or empty results and posts the grid update, and the second always cleans up the
        /// token source.
        /// </summary>
        private void ScheduleMode2PerformanceGridRefresh(
            TradeWorkspaceSnapshot preview,
            int lastIndex,
            decimal commissionRate,
            Mode2PerformanceTradeModel tradeModel,
            string requestSignature)
        {
            if (preview == null || preview.Grafik == null)
            {
                return;
            }

            UpdateMode2PerformanceStatus("Durum: Hesaplanıyor...");
            SetMode2PerformanceCalculateButtonEnabled(false);

            // The captured version identifies this run; any later schedule increments the field
            // and turns this run's completion into a no-op.
            var version = Interlocked.Increment(ref _mode2PerformanceRefreshVersion);

            // The previous source is swapped out atomically and cancelled, so its worker loop
            // stops at the next cancellation check.
            var oldCts = Interlocked.Exchange(ref _mode2PerformanceRefreshCts, null);
            if (oldCts != null)
            {
                try { oldCts.Cancel(); } catch { }
            }

            var cts = new CancellationTokenSource();
            _mode2PerformanceRefreshCts = cts;

            // Passing the token to Task.Run means a cancel that arrives before the work starts
            // leaves the task Canceled, which the first continuation checks.
            Task.Run(() =>
            {
                if (cts.Token.IsCancellationRequested)
                {
                    return (List<Mode2PerformanceRow>)null;
                }

                var rows = BuildMode2PerformanceRows(preview, lastIndex, commissionRate, tradeModel, cts.Token);
                if (cts.Token.IsCancellationRequested)
                {
                    return (List<Mode2PerformanceRow>)null;
                }
                return rows;
            }, cts.Token)
            .ContinueWith(t =>
            {
                if (t.IsCanceled || cts.IsCancellationRequested)
                {
                    return;
                }

                // Ignore stale completions (newer request started while this task was running).
                if (version != _mode2PerformanceRefreshVersion)
                {
                    return;
                }

                // IsFaulted is checked before Result is read, because reading Result on a faulted
                // task throws an AggregateException.
                if (t.IsFaulted)
                {
                    // Silently ignore; UI will keep last state until next refresh.
                    return;
                }

                if (t.Result == null)
                {
                    return;
                }

                // BeginInvoke needs a live window handle, so a closed or not-yet-shown form drops
                // the result.
                if (IsDisposed || !IsHandleCreated)
                {
                    return;
                }

                BeginInvoke(new Action(() =>
                {
                    if (IsDisposed || _symbolPanelCommentaryPerformanceGrid == null)
                    {
                        return;
                    }

                    ApplyMode2PerformanceRowsToGrid(
                        t.Result,
                        requestSignature,
                        preview,
                        lastIndex,
                        commissionRate,
                        tradeModel);
                }));
            }, TaskScheduler.Default)
            .ContinueWith(_ =>
            {
                // This continuation runs whatever the first one did. It re-enables the button only
                // when this run is still the current operation; if a newer run replaced the
                // source, that run still owns the button.
                var wasCurrentOperation = ReferenceEquals(_mode2PerformanceRefreshCts, cts);
                if (wasCurrentOperation)
                {
                    Interlocked.CompareExchange(ref _mode2PerformanceRefreshCts, null, cts);
                }

                try { cts.Dispose(); } catch { }

                if (wasCurrentOperation)
                {
                    SetMode2PerformanceCalculateButtonEnabled(true);
                }
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// Commits a finished run as the current ledger. It stores the rows, the signatures and the
        /// parameters, refreshes the status line and the tail grid, and repopulates the full-table
        /// window if one is open.
        /// </summary>
        private void ApplyMode2PerformanceRowsToGrid(
            List<Mode2PerformanceRow> rows,
            string requestSignature,
            TradeWorkspaceSnapshot preview,
            int lastIndex,
            decimal commissionRate,
            Mode2PerformanceTradeModel tradeModel)
        {
            if (_symbolPanelCommentaryPerformanceGrid == null)
            {
                return;
            }

            var computedRows = rows ?? new List<Mode2PerformanceRow>();

            _symbolPanelCommentaryPerformanceLedgerRows.Clear();
            _symbolPanelCommentaryPerformanceLedgerRows.AddRange(computedRows);
            _symbolPanelCommentaryPerformanceLedgerSignature = requestSignature;
            // Setting the requested signature here as well means a run that produced no rows still
            // blocks an identical non-forced request, since the ledger-signature check needs Count
            // > 0.
            _symbolPanelCommentaryPerformanceLedgerRequestedSignature = requestSignature;
            _symbolPanelCommentaryPerformanceLedgerCommissionRate = commissionRate;
            _symbolPanelCommentaryPerformanceModel = tradeModel;
            _symbolPanelCommentaryPerformanceLedgerLastProcessedIndex = lastIndex;
            _symbolPanelCommentaryPerformanceLedgerLastBarCount = preview != null && preview.Grafik != null ? preview.Grafik.BarSayisi : 0;
            // With no rows, the balance falls back to 100000m, the same starting capital
            // BuildMode2PerformanceRows uses.
            _symbolPanelCommentaryPerformanceLedgerBalance = computedRows.Count > 0 ? computedRows[computedRows.Count - 1].Bakiye : 100000m;

            UpdateMode2PerformanceStatus(computedRows.Count > 0
                ? string.Format(
                    CultureInfo.CurrentCulture,
                    "Durum: Hazır | Model: {0} | Son işlem: {1} | Bakiye: {2}",
                    GetMode2PerformanceTradeModelText(tradeModel),
                    computedRows[computedRows.Count - 1].Islem,
                    FormatMode2Decimal(computedRows[computedRows.Count - 1].Bakiye))
                : string.Format(CultureInfo.CurrentCulture, "Durum: Kayıt yok | Model: {0}", GetMode2PerformanceTradeModelText(tradeModel)));

            RenderMode2PerformanceGridTail(computedRows, Mode2PerformanceVisibleRowCount);

            if (_symbolPanelCommentaryFullTableForm != null &&
                !_symbolPanelCommentaryFullTableForm.IsDisposed &&
                _symbolPanelCommentaryFullTableGrid != null)
            {
                PopulateMode2PerformanceGrid(_symbolPanelCommentaryFullTableGrid, computedRows);
            }
        }

        /// <summary>
        /// Shows only the newest visibleCount rows: with 250 rows and visibleCount 20, rows 230 to
        /// 249 appear. A visibleCount of 0 or less still shows the last row, because of Math.Max(1,
        /// ...).
        /// </summary>
        private void RenderMode2PerformanceGridTail(IReadOnlyList<Mode2PerformanceRow> rows, int visibleCount)
        {
            if (_symbolPanelCommentaryPerformanceGrid == null)
            {
                return;
            }

            // Layout is suspended around the clear-and-fill, and the finally block resumes it even
            // when the empty-rows return is taken.
            _symbolPanelCommentaryPerformanceGrid.SuspendLayout();
            try
            {
                _symbolPanelCommentaryPerformanceGrid.Rows.Clear();

                if (rows == null || rows.Count == 0)
                {
                    return;
                }

                var startIndex = Math.Max(0, rows.Count - Math.Max(1, visibleCount));
                for (var i = startIndex; i < rows.Count; i++)
                {
                    var row = rows[i];
                    // The cell order must match the seven columns created by
                    // BuildMode2PerformanceGridControl.
                    var index = _symbolPanelCommentaryPerformanceGrid.Rows.Add(new object[]
                    {
                        row.BarNo.ToString(CultureInfo.CurrentCulture),
                        row.Islem,
                        FormatMode2Decimal(row.IslemFiyati),
                        FormatMode2Decimal(row.Komisyon),
                        FormatMode2Decimal(row.NetKarZarar),
                        row.NetKarZararPct.ToString("0.00", CultureInfo.CurrentCulture) + "%",
                        FormatMode2Decimal(row.Bakiye)
                    });

                    if (index >= 0 && index < _symbolPanelCommentaryPerformanceGrid.Rows.Count)
                    {
                        var gridRow = _symbolPanelCommentaryPerformanceGrid.Rows[index];
                        // Row text color follows the sign of net profit: red when negative, green
                        // when positive, muted when zero.
                        if (row.NetKarZarar < 0m)
                        {
                            gridRow.DefaultCellStyle.ForeColor = Color.FromArgb(220, 70, 70);
                        }
                        else if (row.NetKarZarar > 0m)
                        {
                            gridRow.DefaultCellStyle.ForeColor = Color.FromArgb(0, 180, 90);
                        }
                        else
                        {
                            gridRow.DefaultCellStyle.ForeColor = GetMutedTextColor();
                        }
                    }
                }
            }
            finally
            {
                _symbolPanelCommentaryPerformanceGrid.ResumeLayout();
            }
        }

        /// <summary>
        /// Opens, or brings forward, a window listing every ledger row. It does nothing while the
        /// ledger is empty.
        /// </summary>
        private void ShowMode2PerformanceFullTable()
        {
            // ToList takes a copy, so a ledger replaced later by ApplyMode2PerformanceRowsToGrid
            // does not change the rows this window loads.
            var rows = _symbolPanelCommentaryPerformanceLedgerRows != null
                ? _symbolPanelCommentaryPerformanceLedgerRows.ToList()
                : new List<Mode2PerformanceRow>();

            if (rows.Count == 0)
            {
                return;
            }

            if (_symbolPanelCommentaryFullTableForm != null && !_symbolPanelCommentaryFullTableForm.IsDisposed)
            {
                _symbolPanelCommentaryFullTableForm.BringToFront();
                _symbolPanelCommentaryFullTableForm.Focus();
                return;
            }

            var form = new Form
            {
                Text = "Mode 2 Tüm İşlemler",
                StartPosition = FormStartPosition.CenterParent,
                Width = 1100,
                Height = 700,
                BackColor = GetPanelColor(),
                ForeColor = GetForeColorForTheme(),
                FormBorderStyle = FormBorderStyle.Sizable,
                MinimizeBox = true,
                MaximizeBox = true
            };

            // The grid reference is cleared on every close. The form reference is cleared only if
            // it still points to this window, so closing a stale window leaves a newer one
            // registered.
            form.FormClosed += (s, e) =>
            {
                if (ReferenceEquals(_symbolPanelCommentaryFullTableForm, form))
                    _symbolPanelCommentaryFullTableForm = null;
                _symbolPanelCommentaryFullTableGrid = null;
            };

            var grid = BuildMode2PerformanceGridControl();
            grid.Dock = DockStyle.Fill;
            form.Controls.Add(grid);
            _symbolPanelCommentaryFullTableGrid = grid;
            _symbolPanelCommentaryFullTableForm = form;

            // Show immediately; populate rows after the window is visible/created.
            // Large row counts can freeze the UI when added synchronously.
            form.Show(this);

            // The populate step is posted back through form.BeginInvoke, so it runs on the UI
            // thread after Show has returned and the window is already visible.
            Task.Run(() =>
            {
                if (form.IsDisposed || !form.IsHandleCreated)
                {
                    return;
                }

                form.BeginInvoke(new Action(() =>
                {
                    if (form.IsDisposed)
                    {
                        return;
                    }
                    PopulateMode2PerformanceGrid(grid, rows);
                }));
            });
        }

        /// <summary>
        /// Builds a read-only, full-row-select grid with seven fixed columns that follows the
        /// current theme colors. The column order is what the row arrays in
        /// RenderMode2PerformanceGridTail and PopulateMode2PerformanceGrid rely on.
        /// </summary>
        private DataGridView BuildMode2PerformanceGridControl()
        {
            var grid = new DataGridView();
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.RowHeadersVisible = false;
            grid.MultiSelect = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.BorderStyle = BorderStyle.None;
            grid.BackgroundColor = GetPanelColor();
            grid.GridColor = GetBorderColor();
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;

            grid.Columns.Add("BarNo", "Bar No");
            grid.Columns.Add("Islem", "İşlem");
            grid.Columns.Add("Fiyat", "İşlem Fiyatı");
            grid.Columns.Add("Komisyon", "Komisyon");
            grid.Columns.Add("Net", "Net Kar/Zarar");
            grid.Columns.Add("NetPct", "Net Kar/Zarar %");
            grid.Columns.Add("Bakiye", "Bakiye");

            grid.ColumnHeadersDefaultCellStyle.BackColor = GetPanelColor();
            grid.ColumnHeadersDefaultCellStyle.ForeColor = GetForeColorForTheme();
            grid.DefaultCellStyle.BackColor = GetPanelColor();
            grid.DefaultCellStyle.ForeColor = GetForeColorForTheme();
            // Selection colors are set equal to the normal cell colors, so a selected row looks
            // the same as any other.
            grid.DefaultCellStyle.SelectionBackColor = GetPanelColor();
            grid.DefaultCellStyle.SelectionForeColor = GetForeColorForTheme();
            grid.EnableHeadersVisualStyles = false;

            return grid;
        }

        /// <summary>
        /// Fills a grid with every row using the same formatting and sign-based coloring as the
        /// tail view. Existing rows are cleared first, so calling it again replaces the content
        /// rather than adding to it.
        /// </summary>
        private void PopulateMode2PerformanceGrid(DataGridView grid, IReadOnlyList<Mode2PerformanceRow> rows)
        {
            if (grid == null)
            {
                return;
            }

            grid.SuspendLayout();
            try
            {
                grid.Rows.Clear();

                if (rows == null || rows.Count == 0)
                {
                    return;
                }

                foreach (var row in rows)
                {
                    var index = grid.Rows.Add(new object[]
                    {
                        row.BarNo.ToString(CultureInfo.CurrentCulture),
                        row.Islem,
                        FormatMode2Decimal(row.IslemFiyati),
                        FormatMode2Decimal(row.Komisyon),
                        FormatMode2Decimal(row.NetKarZarar),
                        row.NetKarZararPct.ToString("0.00", CultureInfo.CurrentCulture) + "%",
                        FormatMode2Decimal(row.Bakiye)
                    });

                    if (index >= 0 && index < grid.Rows.Count)
                    {
                        var gridRow = grid.Rows[index];
                        if (row.NetKarZarar < 0m)
                        {
                            gridRow.DefaultCellStyle.ForeColor = Color.FromArgb(220, 70, 70);
                        }
                        else if (row.NetKarZarar > 0m)
                        {
                            gridRow.DefaultCellStyle.ForeColor = Color.FromArgb(0, 180, 90);
                        }
                        else
                        {
                            gridRow.DefaultCellStyle.ForeColor = GetMutedTextColor();
                        }
                    }
                }
            }
            finally
            {
                grid.ResumeLayout();
            }
        }

        private void ClearMode2PerformanceGrid()
        {
            ResetMode2PerformanceLedger(true);
        }

        /// <summary>
        /// Safe to call from the background continuations. Off the UI thread the update is posted
        /// with BeginInvoke, and the label is checked again inside because it may be disposed by
        /// the time the post runs.
        /// </summary>
        private void UpdateMode2PerformanceStatus(string text)
        {
            if (_symbolPanelCommentaryStatusLabel == null)
            {
                return;
            }

            if (IsDisposed || Disposing)
            {
                return;
            }

            if (_symbolPanelCommentaryStatusLabel.InvokeRequired)
            {
                _symbolPanelCommentaryStatusLabel.BeginInvoke(new Action(() =>
                {
                    if (_symbolPanelCommentaryStatusLabel != null && !_symbolPanelCommentaryStatusLabel.IsDisposed)
                    {
                        _symbolPanelCommentaryStatusLabel.Text = text ?? string.Empty;
                    }
                }));
                return;
            }

            _symbolPanelCommentaryStatusLabel.Text = text ?? string.Empty;
        }

        /// <summary>
        /// Uses the same thread marshalling as UpdateMode2PerformanceStatus and re-checks the
        /// button for disposal inside the posted action.
        /// </summary>
        private void SetMode2PerformanceCalculateButtonEnabled(bool enabled)
        {
            if (_symbolPanelCommentaryCalculateButton == null)
            {
                return;
            }

            if (IsDisposed || Disposing)
            {
                return;
            }

            if (_symbolPanelCommentaryCalculateButton.InvokeRequired)
            {
                _symbolPanelCommentaryCalculateButton.BeginInvoke(new Action(() =>
                {
                    if (_symbolPanelCommentaryCalculateButton != null && !_symbolPanelCommentaryCalculateButton.IsDisposed)
                    {
                        _symbolPanelCommentaryCalculateButton.Enabled = enabled;
                    }
                }));
                return;
            }

            _symbolPanelCommentaryCalculateButton.Enabled = enabled;
        }

        /// <summary>
        /// Starts a simulated account at 100000 with no position and replays signals up to
        /// maxIndex, clamped to the last open value. Replay starts at bar 1 because each bar trades
        /// on the signal of the bar before it, and bar 0 has none. One signal cache is shared
        /// across the whole replay.
        /// </summary>
        private List<Mode2PerformanceRow> BuildMode2PerformanceRows(
            TradeWorkspaceSnapshot preview,
            int maxIndex,
            decimal commissionRate,
            Mode2PerformanceTradeModel tradeModel,
            CancellationToken cancellationToken)
        {
            var rows = new List<Mode2PerformanceRow>();
            if (preview == null || preview.Grafik == null || preview.Grafik.O == null || preview.Grafik.O.Count == 0)
            {
                return rows;
            }

            var safeMaxIndex = Math.Min(Math.Max(0, maxIndex), preview.Grafik.O.Count - 1);
            if (safeMaxIndex < 0)
            {
                return rows;
            }

            const decimal initialCapital = 100000m;
            var balance = initialCapital;
            var position = "FLAT";
            decimal entryPrice = 0m;
            decimal entryUnits = 0m;
            int entryBarNo = -1;

            var cache = new Dictionary<int, string>();
            // Position state is passed by ref, so AppendMode2PerformanceRows carries balance,
            // position and entry details from one bar to the next through
            // ApplyMode2PerformanceSignal.
            AppendMode2PerformanceRows(
                preview,
                1,
                safeMaxIndex,
                commissionRate,
                tradeModel,
                rows,
                cache,
                ref balance,
                ref position,
                ref entryPrice,
                ref entryUnits,
                ref entryBarNo,
                cancellationToken);

            return rows;
        }

        /// <summary>
        /// The range is clamped to the chart: start 1, end 299 and 300 open values gives bars 1 to
        /// 299, and an end below the start gives the single bar at from. On cancellation it returns
        /// early and leaves the rows built so far, which the scheduling task then discards.
        /// </summary>
        private void AppendMode2PerformanceRows(
            TradeWorkspaceSnapshot preview,
            int startIndex,
            int endIndex,
            decimal commissionRate,
            Mode2PerformanceTradeModel tradeModel,
            List<Mode2PerformanceRow> rows,
            Dictionary<int, string> signalCache,
            ref decimal balance,
            ref string position,
            ref decimal entryPrice,
            ref decimal entryUnits,
            ref int entryBarNo,
            CancellationToken cancellationToken)
        {
            if (preview == null || preview.Grafik == null || preview.Grafik.O == null || preview.Grafik.O.Count == 0)
            {
                return;
            }

            var from = Math.Max(0, startIndex);
            var to = Math.Min(Math.Max(from, endIndex), preview.Grafik.O.Count - 1);
            if (from > to)
            {
                return;
            }

            for (var barIndex = from; barIndex <= to; barIndex++)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                decimal barPrice;
                // Bars whose open value cannot be read as a decimal are skipped with no trade.
                if (!TryGetSeriesDecimalValue(preview.Grafik.O[barIndex], out barPrice))
                {
                    continue;
                }

                // The trade at barIndex uses the signal from barIndex - 1 and the price
                // O[barIndex]. For example, bar 5 acts on the label computed for bar 4 at bar 5's
                // open value.
                var evaluatedIndex = barIndex - 1;
                if (evaluatedIndex < 0)
                {
                    continue;
                }

                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                Color signalColor;
                var signalResult = EvaluateMode2CommentaryAtIndex(preview, evaluatedIndex, signalCache, out signalColor);
                // Signals that normalise to blank are skipped and never reach
                // ApplyMode2PerformanceSignal.
                signalResult = NormalizeMode2LedgerSignal(signalResult);
                if (string.IsNullOrWhiteSpace(signalResult))
                {
                    continue;
                }

                ApplyMode2PerformanceSignal(rows, ref balance, ref position, ref entryPrice, ref entryUnits, ref entryBarNo, barPrice, barIndex, commissionRate, tradeModel, signalResult);
            }
        }

        /// <summary>
        /// Builds an upper-cased key from symbol, period, currency, layer count and the stored
        /// trade model, joined with "|". The model comes from the field last committed by
        /// ApplyMode2PerformanceRowsToGrid, not from the combo box.
        /// </summary>
        private string BuildMode2PerformanceLedgerSignature(TradeWorkspaceSnapshot preview)
        {
            if (preview == null)
            {
                return string.Empty;
            }

            var symbol = preview.Symbol ?? string.Empty;
            var period = preview.Periyot ?? string.Empty;
            var currency = preview.ParaBirimi ?? string.Empty;
            var layers = ((int)preview.Layers).ToString(CultureInfo.InvariantCulture);
            var tradeModel = GetMode2PerformanceTradeModelText(_symbolPanelCommentaryPerformanceModel);

            return string.Join(
                "|",
                symbol.ToUpperInvariant(),
                period.ToUpperInvariant(),
                currency.ToUpperInvariant(),
                layers,
                tradeModel.ToUpperInvariant());
        }

        /// <summary>
        /// Extends the ledger key with the invariant-culture commission rate and the requested
        /// model. A change to either one therefore counts as a new context in
        /// EnsureMode2PerformanceContext.
        /// </summary>
        private string BuildMode2PerformanceContextSignature(TradeWorkspaceSnapshot preview, decimal commissionRate, Mode2PerformanceTradeModel tradeModel)
        {
            if (preview == null)
            {
                return string.Empty;
            }

            var basic = BuildMode2PerformanceLedgerSignature(preview);
            return string.Join(
                "|",
                basic,
                commissionRate.ToString(CultureInfo.InvariantCulture),
                GetMode2PerformanceTradeModelText(tradeModel).ToUpperInvariant());
        }

        /// <summary>
        /// Reacts to context changes by cancelling any run and resetting the ledger. It does not
        /// start a new calculation. An unchanged signature leaves everything as it is, and an empty
        /// one means there is no chart to work with.
        /// </summary>
        private void EnsureMode2PerformanceContext(string contextSignature)
        {
            if (string.IsNullOrWhiteSpace(contextSignature))
            {
                // No chart/data context -> nothing to calculate.
                CancelMode2PerformanceRefresh();
                ResetMode2PerformanceLedger(true);
                UpdateMode2PerformanceStatus("Durum: Hesap için Hesapla");
                return;
            }

            if (string.Equals(_symbolPanelCommentaryPerformanceContextSignature, contextSignature, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The new signature is stored before the reset, so a repeat call with the same context
            // returns early.
            _symbolPanelCommentaryPerformanceContextSignature = contextSignature;

            // Context changed: rebuild ledger from scratch.
            CancelMode2PerformanceRefresh();
            // Do not auto-start calculation on context changes; wait for explicit Hesapla click.
            ResetMode2PerformanceLedger(true);
            // CancelMode2PerformanceRefresh has just set the status to cancelled; this line
            // replaces it with the prompt to calculate.
            UpdateMode2PerformanceStatus("Durum: Hesap için Hesapla");
        }

        /// <summary>
        /// Cancels the current run, if any, and clears both the source and the requested signature.
        /// The requested-signature check in UpdateMode2PerformanceGrid then no longer blocks a new
        /// request. The button is re-enabled here, because the cancelled run's cleanup continuation
        /// will see that it is no longer current and will skip that step.
        /// </summary>
        private void CancelMode2PerformanceRefresh()
        {
            try
            {
                _mode2PerformanceRefreshCts?.Cancel();
            }
            catch
            {
                // ignore
            }

            _mode2PerformanceRefreshCts = null;
            _symbolPanelCommentaryPerformanceLedgerRequestedSignature = null;

            UpdateMode2PerformanceStatus("Durum: İptal edildi.");
            SetMode2PerformanceCalculateButtonEnabled(true);
        }

        /// <summary>
        /// Identifies one exact computation: ledger key, graph tail signature, last index,
        /// commission and model. For example, a 300-bar chart with default settings ends in
        /// "|299|0.0004|LONG/FLAT". Any difference in these parts forces a rebuild.
        /// </summary>
        private string BuildMode2PerformanceRequestSignature(
            TradeWorkspaceSnapshot preview,
            int lastIndex,
            decimal commissionRate,
            Mode2PerformanceTradeModel tradeModel)
        {
            var basic = BuildMode2PerformanceLedgerSignature(preview);
            var barSignature = BuildMode2GraphTailSignature(preview != null ? preview.Grafik : null);
            return string.Join(
                "|",
                basic,
                barSignature,
                lastIndex.ToString(CultureInfo.InvariantCulture),
                commissionRate.ToString(CultureInfo.InvariantCulture),
                GetMode2PerformanceTradeModelText(tradeModel).ToUpperInvariant());
        }

        /// <summary>
        /// Reads the model from the combo box text, ignoring case. No selection or an unknown text
        /// falls back to LongFlat.
        /// </summary>
        private Mode2PerformanceTradeModel GetSelectedMode2PerformanceTradeModel()
        {
            var text = _symbolPanelCommentaryModelComboBox != null && _symbolPanelCommentaryModelComboBox.SelectedItem != null
                ? _symbolPanelCommentaryModelComboBox.SelectedItem.ToString()
                : string.Empty;

            if (string.Equals(text, "Long/Short/Flat", StringComparison.OrdinalIgnoreCase))
            {
                return Mode2PerformanceTradeModel.LongShortFlat;
            }

            if (string.Equals(text, "Short/Flat", StringComparison.OrdinalIgnoreCase))
            {
                return Mode2PerformanceTradeModel.ShortFlat;
            }

            return Mode2PerformanceTradeModel.LongFlat;
        }

        /// <summary>
        /// Gives the text for each model. These strings match the ones
        /// GetSelectedMode2PerformanceTradeModel compares against, so a model survives a round trip
        /// through its text.
        /// </summary>
        private static string GetMode2PerformanceTradeModelText(Mode2PerformanceTradeModel model)
        {
            switch (model)
            {
                case Mode2PerformanceTradeModel.LongShortFlat:
                    return "Long/Short/Flat";
                case Mode2PerformanceTradeModel.ShortFlat:
                    return "Short/Flat";
                default:
                    return "Long/Flat";
            }
        }
    }
}
