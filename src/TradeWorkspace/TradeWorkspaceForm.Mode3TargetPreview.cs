/*
 * Builds a chart snapshot preview up to a selected bar and, when the preview holds TrendYon hh
 * data, samples that bar to build debug text. Symbol and period come from the chart host first,
 * then from the last snapshot or the period combo box.
 */
using System;
using System.Windows.Forms;
using ideal.Services;

namespace ideal.TradeWorkspace
{
    public sealed partial class TradeWorkspaceForm : Form
    {
        private TradeWorkspaceSnapshot BuildMode3TrendYonTargetPreview(int selectedBarIndex, WorkspaceIndicatorLayer requiredLayers, out string debugText)
        {
            debugText = string.Empty;

            // Without the chart host or grafik service no preview can be built, so null is
            // returned and debugText stays empty.
            if (_chartHost == null || _grafikServisi == null)
            {
                return null;
            }

            string symbol = !string.IsNullOrWhiteSpace(_chartHost.CurrentSymbol)
                ? _chartHost.CurrentSymbol
                : _lastSnapshot != null ? _lastSnapshot.Symbol : string.Empty;
            // Period falls back to "G" when neither the host nor the combo box supplies one.
            string period = !string.IsNullOrWhiteSpace(_chartHost.CurrentPeriod)
                ? _chartHost.CurrentPeriod
                : _cmbPeriyot != null && _cmbPeriyot.SelectedItem != null
                    ? _cmbPeriyot.SelectedItem.ToString()
                    : "G";

            if (string.IsNullOrWhiteSpace(symbol) || string.IsNullOrWhiteSpace(period))
            {
                return null;
            }

            int requestedBars = GetRequestedBarCount(period, _baseBarCount);
            // Requests enough bars to reach the selected index; for example, index 499 needs at
            // least 500.
            requestedBars = Math.Max(requestedBars, selectedBarIndex + 1);

            dynamic preview = _chartHost.BuildSnapshotPreview(
                _sistem,
                _grafikServisi,
                symbol,
                period,
                _chartParaBirimi,
                requiredLayers,
                requestedBars,
                selectedBarIndex,
                null);

            // The preview is still returned without TrendYon data, but debugText stays empty.
            if (preview == null || preview.TrendYon == null || preview.TrendYon.hh == null)
            {
                return preview;
            }

            // Clamps into the hh range; for example, selected 600 with 500 entries samples 499.
            int sampleIndex = Math.Max(0, Math.Min(selectedBarIndex, preview.TrendYon.hh.Count - 1));
            var trendYonSample = BuildMode3TrendYonSample(preview, sampleIndex);
            var formasyonSample = BuildMode3FormasyonSample(preview, sampleIndex);
            debugText = BuildMode3SelectionDebugText(
                symbol,
                period,
                selectedBarIndex,
                sampleIndex,
                trendYonSample,
                formasyonSample);
            return preview;
        }
    }
}
