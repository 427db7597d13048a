/*
 * Builds multi-line debug text that lists the values behind the Mode3 criteria a user has ticked,
 * covering pivot, formation trend-block, Fibonacci-ratio and Ftrend samples. Each builder asks the
 * matching IsMode3…CriterionChecked helper about each criterion key and adds one indented line per
 * ticked criterion, in a fixed order. When nothing is selected or the sample lacks data, a builder
 * returns an empty string rather than a bare header. Numeric distances are shown with a min–max
 * range of value ± the distance tolerance control's value, and Fibonacci ratios are read from
 * per-bar lists at the sample's Index.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ideal.TradeWorkspace
{
    public sealed partial class TradeWorkspaceForm
    {
        /// <summary>
        /// Returns empty when the sample is null or no pivot criterion checkboxes exist, so the
        /// caller gets nothing rather than a header with no lines.
        /// </summary>
        private string BuildMode3Pivot1453DebugText(Mode3Pivot1453Sample sample)
        {
            if (sample == null || _mode3PivotCriterionCheckBoxes == null || _mode3PivotCriterionCheckBoxes.Count == 0) return string.Empty;

            var lines = new List<string>();
            var anySelected = false;
            // Read once for all numeric lines; with no tolerance control it is 0, so min and max
            // both equal the parsed value.
            var tolerance = _mode3DistanceToleranceUpDown != null ? _mode3DistanceToleranceUpDown.Value : 0m;

            // Both local functions capture lines and anySelected, and each sets anySelected even
            // when the value is blank, so a ticked criterion always yields a line, "-" if it has
            // no value.
            void AddTextLine(string label, string value)
            {
                anySelected = true;
                lines.Add("  " + label + ": " + (string.IsNullOrWhiteSpace(value) ? "-" : value));
            }

            void AddNumericLine(string label, string value)
            {
                anySelected = true;
                // Example: value "2.5" with tolerance 0.5 gives min 2.0 and max 3.0, each cast to
                // float and passed to FormatTwoDecimals, producing "  label: 2.5 (min , max)".
                if (TryParseIndicatorDecimal(value, out var numeric))
                {
                    var min = numeric - tolerance;
                    var max = numeric + tolerance;
                    lines.Add(string.Format(System.Globalization.CultureInfo.CurrentCulture, "  {0}: {1} ({2} , {3})", label, value, FormatTwoDecimals((float)min), FormatTwoDecimals((float)max)));
                }
                else
                {
                    // A value that does not parse falls back to the same text form as AddTextLine,
                    // without a range.
                    lines.Add("  " + label + ": " + (string.IsNullOrWhiteSpace(value) ? "-" : value));
                }
            }

            // The order of these checks fixes the order of lines in the output.
            if (IsMode3PivotCriterionChecked("Pivot_Durum")) AddTextLine("Durum", sample.Durum);
            // Null-conditional call: a missing bar count becomes null, which AddTextLine shows as
            // "-".
            if (IsMode3PivotCriterionChecked("Pivot_KacBarOldu")) AddTextLine("Kaç Bar Oldu", sample.KacBarOldu?.ToString(System.Globalization.CultureInfo.CurrentCulture));
            if (IsMode3PivotCriterionChecked("Pivot_Seviye1Uzaklik")) AddNumericLine("Seviye1 Uzaklık %", sample.Seviye1Uzaklik);
            if (IsMode3PivotCriterionChecked("Pivot_HangiSeviye")) AddTextLine("Hangi Seviye", sample.HangiSeviye);
            if (IsMode3PivotCriterionChecked("Pivot_AnaSeviyeAltUzaklik")) AddNumericLine("Ana Seviye Alt Uzaklık %", sample.AnaSeviyeAltUzaklik);
            if (IsMode3PivotCriterionChecked("Pivot_AnaSeviyeUstUzaklik")) AddNumericLine("Ana Seviye Üst Uzaklık %", sample.AnaSeviyeUstUzaklik);
            if (IsMode3PivotCriterionChecked("Pivot_Break")) AddTextLine("Pivot Kırılım", sample.PivotBreak);
            if (IsMode3PivotCriterionChecked("Pivot_EMA60")) AddNumericLine("EMA60 %", sample.EMA60);
            if (IsMode3PivotCriterionChecked("Pivot_EMA360")) AddNumericLine("EMA360 %", sample.EMA360);
            if (IsMode3PivotCriterionChecked("Pivot_AraSeviye")) AddTextLine("Ara Seviye", sample.AraSeviyeler);
            if (IsMode3PivotCriterionChecked("Pivot_AraSeviyeAltUzaklik")) AddNumericLine("Ara Seviye Alt Uzaklık %", sample.AraSeviyeAltUzaklik);
            if (IsMode3PivotCriterionChecked("Pivot_AraSeviyeUstUzaklik")) AddNumericLine("Ara Seviye Üst Uzaklık %", sample.AraSeviyeUstUzaklik);
            if (IsMode3PivotCriterionChecked("Pivot_Prim")) AddNumericLine("Pivot Prim %", sample.PivotPrim);

            if (!anySelected) return string.Empty;

            // The header is inserted only after at least one line exists, at index 0 so it
            // precedes every criterion line.
            lines.Insert(0, "Pivot1453 seçili kriterleri:");
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// When useValueTolerance is true, the tolerance argument is ignored and the value
        /// tolerance control is used instead (0 if that control is null); either way the
        /// two-argument overload does the formatting.
        /// </summary>
        private string FormatMode3DebugNumericWithTolerance(string value, decimal tolerance, bool useValueTolerance)
        {
            return FormatMode3DebugNumericWithTolerance(value, useValueTolerance ? (_mode3ValueToleranceUpDown != null ? _mode3ValueToleranceUpDown.Value : 0m) : tolerance);
        }

        /// <summary>
        /// Checks the four trend codes in a fixed order; each append adds lines only if its block
        /// exists and one of its sub-criteria is ticked.
        /// </summary>
        private string BuildMode3FormasyonTrendDebugText(Mode3FormasyonSample sample)
        {
            if (sample == null || sample.TrendBlocksByCode == null || sample.TrendBlocksByCode.Count == 0) return string.Empty;
            var lines = new List<string>();
            AppendMode3FormasyonTrendDebug(lines, sample, "T2T1", "Tepe Trend T2T1");
            AppendMode3FormasyonTrendDebug(lines, sample, "T3T1", "Tepe Trend T3T1");
            AppendMode3FormasyonTrendDebug(lines, sample, "D2D1", "Dip Trend D2D1");
            AppendMode3FormasyonTrendDebug(lines, sample, "D3D1", "Dip Trend D3D1");
            return lines.Count > 0 ? "Trend blokları:" + Environment.NewLine + string.Join(Environment.NewLine, lines) : string.Empty;
        }

        /// <summary>
        /// Returns "-" for a blank value and the raw text when it does not parse. Example: "10"
        /// with tolerance 1 gives "10 (" + FormatTwoDecimals(9) + " , " + FormatTwoDecimals(11) +
        /// ")".
        /// </summary>
        private string FormatMode3DebugNumericWithTolerance(string value, decimal tolerance)
        {
            if (string.IsNullOrWhiteSpace(value)) return "-";
            if (!TryParseIndicatorDecimal(value, out var numeric)) return value;
            var min = numeric - tolerance;
            var max = numeric + tolerance;
            return string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0} ({1} , {2})", value, FormatTwoDecimals((float)min), FormatTwoDecimals((float)max));
        }

        private void AppendMode3FormasyonTrendDebug(List<string> lines, Mode3FormasyonSample sample, string code, string title)
        {
            // A code missing from the dictionary, or mapped to null, is skipped without adding any
            // line.
            if (sample == null || sample.TrendBlocksByCode == null || !sample.TrendBlocksByCode.TryGetValue(code, out var block) || block == null) return;
            // Criterion keys are composed from the code, e.g. code "T2T1" gives
            // "Formasyon_Trend_T2T1_Egim".
            var wantsEgim = IsMode3FormasyonTrendCriterionChecked("Formasyon_Trend_" + code + "_Egim");
            var wantsEgimAci = IsMode3FormasyonTrendCriterionChecked("Formasyon_Trend_" + code + "_EgimAci");
            var wantsKonum = IsMode3FormasyonTrendCriterionChecked("Formasyon_Trend_" + code + "_Konum");
            var wantsUzaklik = IsMode3FormasyonTrendCriterionChecked("Formasyon_Trend_" + code + "_Uzaklik");
            // The title line is added only when at least one sub-criterion is ticked, so no title
            // appears without detail lines under it.
            if (!wantsEgim && !wantsEgimAci && !wantsKonum && !wantsUzaklik) return;
            lines.Add("  " + title + " →");
            // Only null becomes "-" here; an empty Egim or Konum string is printed as empty,
            // unlike the numeric lines, which show "-" for whitespace.
            if (wantsEgim) lines.Add("    Eğimi: " + (block.Egim ?? "-"));
            if (wantsEgimAci) lines.Add("    Eğim Açısı %: " + FormatMode3DebugNumericWithTolerance(block.EgimAci, _mode3DistanceToleranceUpDown != null ? _mode3DistanceToleranceUpDown.Value : 0m));
            if (wantsKonum) lines.Add("    Fiyat Nerde: " + (block.Konum ?? "-"));
            if (wantsUzaklik) lines.Add("    Fiyatın Uzaklığı %: " + FormatMode3DebugNumericWithTolerance(block.Uzaklik, _mode3DistanceToleranceUpDown != null ? _mode3DistanceToleranceUpDown.Value : 0m));
        }

        /// <summary>
        /// Each call pairs a criterion key, a display label and a selector for one ratio list; only
        /// the two SonFiyat entries pass allowNegative as true.
        /// </summary>
        private string BuildMode3FormasyonFiboDebugText(Mode3FormasyonSample sample)
        {
            if (sample == null || sample.Fibonacci == null) return string.Empty;
            var lines = new List<string>();
            AppendMode3FiboDebug(lines, sample, "Formasyon_Fibo_D3T3D2X", "D3-T3-D2-X", fib => fib.D3T3D2Fibo);
            AppendMode3FiboDebug(lines, sample, "Formasyon_Fibo_T3D2T2A", "T3-D2-T2-A", fib => fib.T3D2T2Fibo);
            AppendMode3FiboDebug(lines, sample, "Formasyon_Fibo_D2T2D1B", "D2-T2-D1-B", fib => fib.D2T2D1Fibo);
            AppendMode3FiboDebug(lines, sample, "Formasyon_Fibo_T2D1T1C", "T2-D1-T1-C", fib => fib.T2D1T1Fibo);
            AppendMode3FiboDebug(lines, sample, "Formasyon_Fibo_D1T1ENDipD", "D1-T1-ENDip-D", fib => fib.D1T1EndipFibo);
            AppendMode3FiboDebug(lines, sample, "Formasyon_Fibo_T3D2T10XC", "T3-D2-T1-0XC", fib => fib.T3D2T1Fibo);
            AppendMode3FiboDebug(lines, sample, "Formasyon_Fibo_T3D1T10BC", "T3-D1-T1-0BC", fib => fib.T3D1T1Fibo);
            AppendMode3FiboDebug(lines, sample, "Formasyon_Fibo_D2T2ENDipXAD", "D2-T2-ENDip-XAD", fib => fib.D2T2EndipFibo);
            AppendMode3FiboDebug(lines, sample, "Formasyon_Fibo_D2T1ENDipXCD", "D2-T1-ENDip-XCD", fib => fib.D2T1EndipFibo);
            AppendMode3FiboDebug(lines, sample, "Formasyon_Fibo_T3D3T2X", "T3-D3-T2-X", fib => fib.T3D3T2Fibo);
            AppendMode3FiboDebug(lines, sample, "Formasyon_Fibo_D3T2D2A", "D3-T2-D2-A", fib => fib.D3T2D2Fibo);
            AppendMode3FiboDebug(lines, sample, "Formasyon_Fibo_D3T2D1B", "D3-T2-D1-B", fib => fib.D3T2D1Fibo);
            AppendMode3FiboDebug(lines, sample, "Formasyon_Fibo_D3T1D1C", "D3-T1-D1-C", fib => fib.D3T1D1Fibo);
            AppendMode3FiboDebug(lines, sample, "Formasyon_Fibo_T2D2T1B", "T2-D2-T1-B", fib => fib.T2D2T1Fibo);
            AppendMode3FiboDebug(lines, sample, "Formasyon_Fibo_D2T1D1C", "D2-T1-D1-C", fib => fib.D2T1D1Fibo);
            AppendMode3FiboDebug(lines, sample, "Formasyon_Fibo_T1D1EnTepeD", "T1-D1-EnTepe-D", fib => fib.T1D1EnTepeFibo);
            AppendMode3FiboDebug(lines, sample, "Formasyon_Fibo_T2D2EnTepeXAD", "T2-D2-EnTepe-XAD", fib => fib.T2D2EnTepeFibo);
            AppendMode3FiboDebug(lines, sample, "Formasyon_Fibo_T2D1EnTepeXCD", "T2-D1-EnTepe-XCD", fib => fib.T2D1EnTepeFibo);
            // allowNegative is true here, so negative ratios are shown instead of being treated as
            // missing.
            AppendMode3FiboDebug(lines, sample, "Formasyon_Fibo_T1EnDipSonFiyatFibo", "T1EnDipSonFiyatFibo", fib => fib.T1EndipSonFiyatFibo, true);
            AppendMode3FiboDebug(lines, sample, "Formasyon_Fibo_D1EnTepeSonFiyatFibo", "D1EnTepeSonFiyatFibo", fib => fib.D1EnTepeSonFiyatFibo, true);
            AppendMode3FiboDebug(lines, sample, "Formasyon_Fibo_ImpulseABCD", "impulseABCD", fib => fib.impulseABCDFibo);
            return lines.Count > 0 ? "Fibonacci oranları:" + Environment.NewLine + string.Join(Environment.NewLine, lines) : string.Empty;
        }

        private void AppendMode3FiboDebug(List<string> lines, Mode3FormasyonSample sample, string criterionKey, string label, Func<ideal.Indikatorler.FibonacciBilgi, System.Collections.Generic.List<float>> selector, bool allowNegative = false)
        {
            // Checked first so unticked criteria add no line and never read the ratio list.
            if (!IsMode3FormasyonFiboCriterionChecked(criterionKey)) return;
            var fib = sample?.Fibonacci;
            // sample.Index selects the bar position within the chosen ratio list.
            var value = GetMode3FiboSeriesValue(fib, selector, sample.Index, allowNegative);
            lines.Add("  " + label + ": " + value);
        }

        private string GetMode3FiboSeriesValue(ideal.Indikatorler.FibonacciBilgi fib, Func<ideal.Indikatorler.FibonacciBilgi, System.Collections.Generic.List<float>> selector, int index, bool allowNegative = false)
        {
            // Missing Fibonacci data or selector yields "-".
            if (fib == null || selector == null) return "-";
            var list = selector(fib);
            // An index outside the list, including any index into an empty list, yields "-".
            if (list == null || index < 0 || index >= list.Count) return "-";
            var value = list[index];
            // By default zero and negative values count as missing; with allowNegative only
            // exactly 0 does. Example: -0.3 gives "-" by default but is formatted when
            // allowNegative is true.
            if ((!allowNegative && value <= 0f) || (allowNegative && value == 0f)) return "-";
            // Uses FormatRawNumber with no tolerance range, unlike the distance lines.
            return FormatRawNumber(value);
        }

        /// <summary>
        /// Returns empty for a null sample; otherwise each of six series contributes a block only
        /// when one of its four criteria is ticked.
        /// </summary>
        private string BuildMode3FtrendDebugText(Mode3TrendYonSample sample)
        {
            if (sample == null) return string.Empty;
            var lines = new List<string>();

            // The prefix builds the four keys for one series; when series is null, each ticked
            // field shows "-".
            void AddSeries(string title, Mode3FtrendSeriesSample series, string prefix)
            {
                // Evaluated before the title is added so series with no ticked criteria add no
                // lines at all.
                var wantsAny = IsMode3FtrendCriterionChecked(prefix + "_FiyatDurumu") || IsMode3FtrendCriterionChecked(prefix + "_DegereUzaklik") || IsMode3FtrendCriterionChecked(prefix + "_Egim") || IsMode3FtrendCriterionChecked(prefix + "_EgimSayisi");
                if (!wantsAny) return;
                lines.Add(title + " =>");
                if (IsMode3FtrendCriterionChecked(prefix + "_FiyatDurumu")) lines.Add("  FiyatDurumu: " + (series != null ? series.FiyatDurum : "-"));
                // For a null series the string "-" is passed to the formatter; it returns "-"
                // unchanged unless that text parses as a number.
                if (IsMode3FtrendCriterionChecked(prefix + "_DegereUzaklik")) lines.Add("  DeğereUzaklık%: " + FormatMode3DebugNumericWithTolerance(series != null ? series.DegereUzaklik : "-", _mode3DistanceToleranceUpDown != null ? _mode3DistanceToleranceUpDown.Value : 0m));
                if (IsMode3FtrendCriterionChecked(prefix + "_Egim")) lines.Add("  Eğimi: " + (series != null ? series.Egim : "-"));
                if (IsMode3FtrendCriterionChecked(prefix + "_EgimSayisi")) lines.Add("  EğimSayısı: " + (series != null ? series.EgimSayisi : "-"));
            }

            // The key prefix is spelled without accented letters, while the title keeps them, so
            // titles can change without changing criterion keys.
            AddSeries("Ftrend_GriÇizgi", sample.GriCizgi, "Ftrend_GriCizgi");
            AddSeries("Ftrend_GriNokta", sample.GriNokta, "Ftrend_GriNokta");
            AddSeries("Ftrend_FuşyaÇizgi", sample.FusyaCizgi, "Ftrend_FusyaCizgi");
            AddSeries("Ftrend_FuşyaNokta", sample.FusyaNokta, "Ftrend_FusyaNokta");
            AddSeries("Ftrend_TurkuazÇizgi", sample.TurkuazCizgi, "Ftrend_TurkuazCizgi");
            AddSeries("Ftrend_TurkuazNokta", sample.TurkuazNokta, "Ftrend_TurkuazNokta");
            // The header is prefixed only when some series added lines; otherwise the result is
            // empty.
            return lines.Count > 0 ? "Ftrend seçili kriterleri:" + Environment.NewLine + string.Join(Environment.NewLine, lines) : string.Empty;
        }
    }
}
