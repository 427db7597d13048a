/*
 * Builds a multi-line debug text for one selected bar, combining a header, optional trend-sample
 * values chosen by checkboxes, and formasyon, ftrend and pivot sections from helper builders. The
 * result is a single string joined with the platform newline.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace ideal.TradeWorkspace
{
    public sealed partial class TradeWorkspaceForm : Form
    {
        /// <summary>
        /// The header prints both selectedBarIndex and safeIndex, so any clamping done by the
        /// caller shows up as two different numbers.
        /// </summary>
        private string BuildMode3SelectionDebugText(
            string sourceSymbol,
            string sourcePeriod,
            int selectedBarIndex,
            int safeIndex,
            Mode3TrendYonSample sample,
            Mode3FormasyonSample formasyonSample)
        {
            var lines = new List<string>();
            // A missing control gives a tolerance of 0 rather than failing.
            var valueTolerance = _mode3ValueToleranceUpDown != null ? _mode3ValueToleranceUpDown.Value : 0m;
            var distanceTolerance = _mode3DistanceToleranceUpDown != null ? _mode3DistanceToleranceUpDown.Value : 0m;

            lines.Add("Seçilen bar bilgileri:");
            lines.Add(string.Format(
                CultureInfo.CurrentCulture,
                "  {0} {1} | seçilen bar: {2} | örnek index: {3}",
                sourceSymbol,
                sourcePeriod,
                selectedBarIndex,
                safeIndex));

            // With a null sample, every checkbox-driven value line and the pivot section are
            // skipped, but the formasyon and ftrend builders still run.
            if (sample != null)
            {
                // Each value line needs its checkbox to exist and be checked. Unchecked boxes
                // leave no placeholder line.
                if (_mode3TrendYonCizgiCheckBox != null && _mode3TrendYonCizgiCheckBox.Checked)
                    lines.Add("  TrendYön_Çizgi Değeri: " + FormatMode3DebugNumericWithTolerance(sample.Cizgi, valueTolerance));

                if (_mode3TrendYonHistogramCheckBox != null && _mode3TrendYonHistogramCheckBox.Checked)
                    lines.Add("  TrendYön_Histogram Değeri: " + FormatMode3DebugNumericWithTolerance(sample.Histogram, valueTolerance));

                if (_mode3TrendYonYonuCheckBox != null && _mode3TrendYonYonuCheckBox.Checked)
                    lines.Add("  TrendYön_Yönü: " + sample.Yonu);

                if (_mode3TrendYonSayacCheckBox != null && _mode3TrendYonSayacCheckBox.Checked)
                    lines.Add("  TrendYön_Yön BarSayisi: " + sample.Sayac);

                if (_mode3TrendYonModelCheckBox != null && _mode3TrendYonModelCheckBox.Checked)
                    lines.Add("  TrendYön_Model: " + sample.Model);
            }

            // Each section is preceded by an empty entry, which becomes a blank separator line. A
            // section that is null or only whitespace is dropped along with its separator.
            string formasyonDebug = BuildMode3FormasyonDebugText(formasyonSample);
            if (!string.IsNullOrWhiteSpace(formasyonDebug))
            {
                lines.Add(string.Empty);
                lines.Add(formasyonDebug);
            }

            string ftrendDebug = BuildMode3FtrendDebugText(sample);
            if (!string.IsNullOrWhiteSpace(ftrendDebug))
            {
                lines.Add(string.Empty);
                lines.Add(ftrendDebug);
            }

            // The sample null check must come before reading Pivot1453. Short-circuit evaluation
            // is what keeps the member access from throwing.
            if (HasAnyMode3PivotCriteriaSelected() && sample != null && sample.Pivot1453 != null)
            {
                string pivotDebug = BuildMode3Pivot1453DebugText(sample.Pivot1453);
                if (!string.IsNullOrWhiteSpace(pivotDebug))
                {
                    lines.Add(string.Empty);
                    lines.Add(pivotDebug);
                }
            }

            // For example, a header with one checked value plus a formasyon section gives four
            // entries: header, bar line, value line, empty entry. The formasyon text follows as a
            // fifth entry.
            return string.Join(Environment.NewLine, lines);
        }
    }
}
