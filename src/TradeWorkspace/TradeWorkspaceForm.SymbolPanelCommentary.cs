/*
 * Refreshes the symbol panel's trend commentary and its mode-2 performance context for one chart
 * bar. That bar is the hovered bar, else the replay cutoff, else the last bar. It runs only when
 * panel mode is 2 and the panel is expanded. It needs the commentary controls and a last snapshot
 * with chart data. It builds a preview snapshot through the chart host, then derives a signature
 * from symbol, period, currency, chart tail, bar index and commission. It rewrites the labels and
 * cached fields only when that signature changes, and any exception clears the performance grid.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ideal.Services;
using Newtonsoft.Json.Linq;

namespace ideal.TradeWorkspace
{
    public sealed partial class TradeWorkspaceForm : Form
    {
        private void UpdateSymbolPanelCommentary()
        {
            if (_symbolPanelMode != 2
                || _symbolPanelCollapsed)
            {
                return;
            }

            if (_symbolPanelCommentaryHost == null
                || _symbolPanelCommentaryTitleLabel == null
                || _symbolPanelCommentaryResultLabel == null)
            {
                return;
            }

            if (_lastSnapshot == null
                || _lastSnapshot.Grafik == null
                || _chartHost == null)
            {
                return;
            }

            var barCount = Math.Max(0, _lastSnapshot.Grafik.BarSayisi);
            if (barCount == 0)
            {
                ClearMode2PerformanceGrid();
                return;
            }

            // Clamps to the range 0 to barCount-1. For example, with 100 bars and hover at 150
            // this gives 99, and with no hover and no cutoff it also gives 99.
            var indexoLast = _chartHost.HoverIndex.HasValue
                ? Math.Max(0, Math.Min(_chartHost.HoverIndex.Value, barCount - 1))
                : _replayCutoffIndex.HasValue
                    ? Math.Max(0, Math.Min(_replayCutoffIndex.Value, barCount - 1))
                    : barCount - 1;

            // The commentary is evaluated on the bar before the displayed one, while the title
            // shows indexoLast. For example, 5 gives 4, and 0 stays 0.
            var indexo = indexoLast > 0 ? indexoLast - 1 : 0;
            // Falls back to a rate of 0.0004 when the commission control does not exist.
            var komisyonOrani = _symbolPanelCommentaryCommissionUpDown != null
                ? _symbolPanelCommentaryCommissionUpDown.Value
                : 0.0004M;

            var sembol = _txtSymbol != null
                ? (_txtSymbol.Text ?? string.Empty).Trim()
                : string.Empty;

            // Uses period "G" when no period is selected.
            var periyot = _cmbPeriyot != null && _cmbPeriyot.SelectedItem != null
                ? _cmbPeriyot.SelectedItem.ToString()
                : "G";

            // Without a symbol, the labels are reset to a placeholder and muted color, and the
            // grid is cleared.
            if (string.IsNullOrWhiteSpace(sembol)
                || _chartHost == null
                || _grafikServisi == null)
            {
                _symbolPanelCommentaryTitleLabel.Text = "Trend: -";
                _symbolPanelCommentaryResultLabel.Text = string.Empty;
                _symbolPanelCommentaryResultLabel.ForeColor = GetMutedTextColor();
                ClearMode2PerformanceGrid();
                return;
            }

            string snapshotSignature = null;

            var yorumBolgeBarSayisi = GetRequestedBarCount(periyot, _baseBarCount);
            var layerMask = WorkspaceIndicatorLayer.Formasyon
                | WorkspaceIndicatorLayer.TrendYon
                | WorkspaceIndicatorLayer.Ftrend;

            // The cutoff is passed to the preview only in replay mode. The display index above
            // still uses any stored cutoff.
            var aktifReplayCutoffIndex = _chartPlaybackMode == ChartPlaybackMode.Replay
                ? _replayCutoffIndex
                : null;

            try
            {
                dynamic yorumSnapshotCanli = _chartHost.BuildSnapshotPreview(
                    _sistem,
                    _grafikServisi,
                    sembol,
                    periyot,
                    _chartParaBirimi,
                    layerMask,
                    yorumBolgeBarSayisi,
                    aktifReplayCutoffIndex,
                    _lastSnapshot);

                if (yorumSnapshotCanli == null)
                {
                    ClearMode2PerformanceGrid();
                    return;
                }

                string grafikImzasi = BuildMode2GraphTailSignature(yorumSnapshotCanli.Grafik);
                // The parts are upper-cased and formatted with the invariant culture, so equal
                // inputs always give the same string whatever the UI culture.
                snapshotSignature = string.Join("|",
                    sembol.ToUpperInvariant(),
                    periyot.ToUpperInvariant(),
                    (_chartParaBirimi ?? string.Empty).ToUpperInvariant(),
                    grafikImzasi,
                    indexoLast.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    komisyonOrani.ToString(System.Globalization.CultureInfo.InvariantCulture));

                // The preview may hold fewer bars than the last snapshot, so the index is clamped
                // to it. For example, indexo 98 with a 50-bar preview gives 49. If the preview has
                // no chart, indexo is kept.
                var sonIndexo = (int)Math.Min(
                    indexo,
                    yorumSnapshotCanli.Grafik != null
                        ? Math.Max(0, yorumSnapshotCanli.Grafik.BarSayisi - 1)
                        : indexo);

                var trendKaynakSample = BuildMode3TrendYonSample(
                    yorumSnapshotCanli,
                    sonIndexo);

                // Returning here clears only the grid and leaves the previous label text in place.
                if (trendKaynakSample == null
                    || trendKaynakSample.Formasyon == null
                    || trendKaynakSample.GriNokta == null)
                {
                    ClearMode2PerformanceGrid();
                    return;
                }

                var durumText = (string)EvaluateMode2Commentary(
                    yorumSnapshotCanli,
                    sonIndexo,
                    out Color durumRenk);

                var trendText = string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    "Trend Pozisyonu: #{0}",
                    indexoLast);

                var performansTradeModeli = GetSelectedMode2PerformanceTradeModel();

                var performansSignature = (string)BuildMode2PerformanceContextSignature(
                    yorumSnapshotCanli,
                    komisyonOrani,
                    performansTradeModeli);

                // The case-insensitive comparison skips label and cache updates when nothing that
                // feeds the signature has changed.
                if (!string.Equals(
                        _symbolPanelCommentaryLastSignature,
                        snapshotSignature,
                        StringComparison.OrdinalIgnoreCase))
                {
                    // The snapshot, display index, commission rate and signature are cached
                    // together, so they always describe the same state.
                    _symbolPanelCommentaryLastSnapshot = (TradeWorkspaceSnapshot)yorumSnapshotCanli;
                    _symbolPanelCommentaryLastDisplayIndex = indexoLast;
                    _symbolPanelCommentaryLastCommissionRate = komisyonOrani;
                    _symbolPanelCommentaryLastSignature = snapshotSignature;
                    _symbolPanelCommentaryTitleLabel.Text = trendText;
                    _symbolPanelCommentaryResultLabel.Text = ResolveMode2PositionText(durumText);
                    _symbolPanelCommentaryResultLabel.ForeColor = durumRenk;
                }

                // Runs on every successful pass, independent of the label check above. It uses its
                // own signature built from the preview, commission and selected trade model.
                EnsureMode2PerformanceContext(performansSignature);
            }
            catch
            {
                // Every exception is swallowed. Only the grid is cleared, and the labels keep
                // their last values.
                ClearMode2PerformanceGrid();
            }
        }
    }
}
