/*
 * Simulates a single-position trading ledger over a sequence of bar signals and records every
 * entry and exit as a Mode2PerformanceRow. ApplyMode2PerformanceSignal takes a signal already
 * reduced by NormalizeMode2LedgerSignal to "AL", "SAT" or "FLAT" and routes it through OpenLong,
 * CloseLong, OpenShort and CloseShort. The caller owns the running balance, position and entry
 * state and passes them in by ref, so each call continues from where the previous one stopped.
 * ResetMode2PerformanceLedger returns the form's ledger fields to their starting values. The
 * remaining helpers build a last-bar timestamp signature, convert and format numbers, clear the
 * grids and compose a diagnostic text for one bar.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using ideal.Models;

namespace ideal.TradeWorkspace
{
    public sealed partial class TradeWorkspaceForm : Form
    {
        #region Mode 2 Performance Ledger

        /// <summary>
        /// Applies one signal at the bar's openPrice. Comparisons are exact and case-sensitive, so
        /// a signal should pass through NormalizeMode2LedgerSignal first. LongFlat only ever opens
        /// longs and ShortFlat only opens shorts. Any other trade model reverses the position,
        /// closing the open side and then opening the opposite side on the same bar and price.
        /// Signals that match no branch leave all state unchanged.
        /// </summary>
        internal void ApplyMode2PerformanceSignal(
            List<Mode2PerformanceRow> rows,
            ref decimal balance,
            ref string position,
            ref decimal entryPrice,
            ref decimal entryUnits,
            ref int entryBarNo,
            decimal openPrice,
            int barNo,
            decimal commissionRate,
            Mode2PerformanceTradeModel tradeModel,
            string signal)
        {
            // Empty or whitespace signals mean there is nothing to act on for this bar.
            if (string.IsNullOrWhiteSpace(signal))
            {
                return;
            }

            if (signal == "FLAT")
            {
                if (position == "LONG")
                {
                    // entryPrice and entryUnits are passed twice: once by value and once by ref.
                    // The by-value copies are taken at call time, so the P&L uses the original
                    // entry even though the by-ref copies are zeroed inside the close.
                    CloseLong(rows, ref balance, entryPrice, entryUnits, openPrice, barNo, commissionRate, ref position, ref entryPrice, ref entryUnits, ref entryBarNo);
                }
                else if (position == "SHORT")
                {
                    CloseShort(rows, ref balance, entryPrice, entryUnits, openPrice, barNo, commissionRate, ref position, ref entryPrice, ref entryUnits, ref entryBarNo);
                }

                // FLAT only closes a position and never opens one, whatever the trade model.
                return;
            }

            if (tradeModel == Mode2PerformanceTradeModel.LongFlat)
            {
                if (signal == "AL")
                {
                    if (position == "SHORT")
                    {
                        // Under LongFlat, a SHORT can only be present if the caller supplied it.
                        // An "AL" still closes it before going long.
                        CloseShort(rows, ref balance, entryPrice, entryUnits, openPrice, barNo, commissionRate, ref position, ref entryPrice, ref entryUnits, ref entryBarNo);
                    }

                    if (position != "LONG")
                    {
                        // This check runs after any close, so position now reads FLAT. The long is
                        // therefore sized from the balance that already includes the closed
                        // trade's P&L.
                        OpenLong(rows, ref balance, openPrice, barNo, commissionRate, ref position, ref entryPrice, ref entryUnits, ref entryBarNo);
                    }
                }
                else if (signal == "SAT" && position == "LONG")
                {
                    CloseLong(rows, ref balance, entryPrice, entryUnits, openPrice, barNo, commissionRate, ref position, ref entryPrice, ref entryUnits, ref entryBarNo);
                }

                return;
            }

            if (tradeModel == Mode2PerformanceTradeModel.ShortFlat)
            {
                if (signal == "SAT")
                {
                    if (position == "LONG")
                    {
                        CloseLong(rows, ref balance, entryPrice, entryUnits, openPrice, barNo, commissionRate, ref position, ref entryPrice, ref entryUnits, ref entryBarNo);
                    }

                    if (position != "SHORT")
                    {
                        OpenShort(rows, ref balance, openPrice, barNo, commissionRate, ref position, ref entryPrice, ref entryUnits, ref entryBarNo);
                    }
                }
                else if (signal == "AL" && position == "SHORT")
                {
                    CloseShort(rows, ref balance, entryPrice, entryUnits, openPrice, barNo, commissionRate, ref position, ref entryPrice, ref entryUnits, ref entryBarNo);
                }

                return;
            }

            // Any other trade model treats AL and SAT as always-in-market reversals. An AL while
            // SHORT produces two rows on this bar: "Short Kapat" followed by "Long Aç".
            if (signal == "AL")
            {
                if (position == "SHORT")
                {
                    CloseShort(rows, ref balance, entryPrice, entryUnits, openPrice, barNo, commissionRate, ref position, ref entryPrice, ref entryUnits, ref entryBarNo);
                }

                if (position != "LONG")
                {
                    OpenLong(rows, ref balance, openPrice, barNo, commissionRate, ref position, ref entryPrice, ref entryUnits, ref entryBarNo);
                }
            }
            else if (signal == "SAT")
            {
                if (position == "LONG")
                {
                    CloseLong(rows, ref balance, entryPrice, entryUnits, openPrice, barNo, commissionRate, ref position, ref entryPrice, ref entryUnits, ref entryBarNo);
                }

                if (position != "SHORT")
                {
                    OpenShort(rows, ref balance, openPrice, barNo, commissionRate, ref position, ref entryPrice, ref entryUnits, ref entryBarNo);
                }
            }
        }

        /// <summary>
        /// Returns the timestamp ticks of the last bar usable in both BarSayisi and T, as an
        /// invariant-culture string. For example, BarSayisi 500 with T.Count 498 gives index 497.
        /// Null or empty data yields an empty string.
        /// </summary>
        private static string BuildMode2GraphTailSignature(GrafikVerileri grafik)
        {
            if (grafik == null || grafik.BarSayisi <= 0 || grafik.T == null || grafik.T.Count == 0)
            {
                return string.Empty;
            }

            int lastIndex = Math.Min(grafik.BarSayisi, grafik.T.Count) - 1;
            if (lastIndex < 0)
            {
                return string.Empty;
            }

            return grafik.T[lastIndex].Ticks.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Restores every ledger field to its starting state: a 100000 balance, a 0.0004 commission
        /// rate (0.04%), FLAT with no entry, and a last processed index of -1. The cached
        /// signatures, display index and commission rate are cleared in the same pass, so they
        /// cannot refer to rows that no longer exist.
        /// </summary>
        private void ResetMode2PerformanceLedger(bool clearGrid)
        {
            _symbolPanelCommentaryPerformanceLedgerRows.Clear();
            _symbolPanelCommentaryPerformanceLedgerSignature = null;
            _symbolPanelCommentaryPerformanceLedgerRequestedSignature = null;
            _symbolPanelCommentaryPerformanceLedgerLastProcessedIndex = -1;
            _symbolPanelCommentaryPerformanceLedgerLastBarCount = 0;
            _symbolPanelCommentaryPerformanceLedgerCommissionRate = 0.0004m;
            _symbolPanelCommentaryPerformanceLedgerBalance = 100000m;
            _symbolPanelCommentaryPerformanceLedgerEntryPrice = 0m;
            _symbolPanelCommentaryPerformanceLedgerEntryUnits = 0m;
            _symbolPanelCommentaryPerformanceLedgerEntryBarNo = -1;
            _symbolPanelCommentaryPerformanceLedgerPosition = "FLAT";
            _symbolPanelCommentaryLastSignature = null;
            _symbolPanelCommentaryLastDisplayIndex = null;
            _symbolPanelCommentaryLastCommissionRate = null;

            try
            {
                // Any exception thrown by Cancel is ignored, so the reset always runs to the end
                // and the token source reference is always dropped.
                _mode2PerformanceRefreshCts?.Cancel();
            }
            catch
            {
            }

            _mode2PerformanceRefreshCts = null;

            // With clearGrid false, only the in-memory ledger is reset and the grids keep their
            // current rows.
            if (clearGrid)
            {
                ClearMode2PerformanceGridRowsOnly();
            }
        }

        /// <summary>
        /// Maps display signal variants to the three values ApplyMode2PerformanceSignal
        /// understands, ignoring case: "AL"/"AL-TUT" become "AL", "SAT"/"SAT-TUT" become "SAT", and
        /// "FLAT"/"Pozisyon KAPALI" become "FLAT". Anything else becomes an empty string, which the
        /// ledger ignores.
        /// </summary>
        private static string NormalizeMode2LedgerSignal(string signal)
        {
            if (string.IsNullOrWhiteSpace(signal))
            {
                return string.Empty;
            }

            if (signal.Equals("AL", StringComparison.OrdinalIgnoreCase) ||
                signal.Equals("AL-TUT", StringComparison.OrdinalIgnoreCase))
            {
                return "AL";
            }

            if (signal.Equals("SAT", StringComparison.OrdinalIgnoreCase) ||
                signal.Equals("SAT-TUT", StringComparison.OrdinalIgnoreCase))
            {
                return "SAT";
            }

            if (signal.Equals("FLAT", StringComparison.OrdinalIgnoreCase) ||
                signal.Equals("Pozisyon KAPALI", StringComparison.OrdinalIgnoreCase))
            {
                return "FLAT";
            }

            return string.Empty;
        }

        /// <summary>
        /// Commission on entry is charged on the whole balance, and units are sized from the
        /// balance before that commission is taken. Example: balance 100000, rate 0.0004, price 50
        /// gives units 2000, commission 40, new balance 99960 and a row percentage of -0.04.
        /// </summary>
        private void OpenLong(
            List<Mode2PerformanceRow> rows,
            ref decimal balance,
            decimal price,
            int barNo,
            decimal commissionRate,
            ref string position,
            ref decimal entryPrice,
            ref decimal entryUnits,
            ref int entryBarNo)
        {
            decimal entryUnits2 = ComputeMode2Units(balance, price);
            decimal commission = balance * commissionRate;
            decimal balanceChange = -commission;
            decimal pctOfBalance = balance > 0m ? (balanceChange / balance) * 100m : 0m;
            balance += balanceChange;

            entryPrice = price;
            entryUnits = entryUnits2;
            entryBarNo = barNo;
            position = "LONG";

            rows.Add(new Mode2PerformanceRow
            {
                BarNo = barNo,
                Islem = "Long Aç",
                IslemFiyati = price,
                Komisyon = commission,
                NetKarZarar = balanceChange,
                NetKarZararPct = pctOfBalance,
                Bakiye = balance
            });
        }

        /// <summary>
        /// P&amp;L is units times the price move, minus commission on the exit notional. Continuing
        /// the OpenLong example: 2000 units closed at 55 gives commission 2000*55*0.0004 = 44, net
        /// 10000 - 44 = 9956, balance 99960 + 9956 = 109916, and a percentage of 9956/99960*100,
        /// about 9.96.
        /// </summary>
        private void CloseLong(
            List<Mode2PerformanceRow> rows,
            ref decimal balance,
            decimal entryPrice,
            decimal entryUnits,
            decimal closePrice,
            int barNo,
            decimal commissionRate,
            ref string position,
            ref decimal currentEntryPrice,
            ref decimal currentEntryUnits,
            ref int currentEntryBarNo)
        {
            decimal commission = entryUnits * closePrice * commissionRate;
            decimal netPnL = entryUnits * (closePrice - entryPrice) - commission;
            decimal previousBalance = balance;
            balance += netPnL;
            // Resets the caller's entry state to the FLAT sentinel values (0, 0, -1), which match
            // what ResetMode2PerformanceLedger uses.
            position = "FLAT";
            currentEntryPrice = 0m;
            currentEntryUnits = 0m;
            currentEntryBarNo = -1;

            rows.Add(new Mode2PerformanceRow
            {
                BarNo = barNo,
                Islem = "Long Kapat",
                IslemFiyati = closePrice,
                Komisyon = commission,
                NetKarZarar = netPnL,
                NetKarZararPct = previousBalance > 0m ? (netPnL / previousBalance) * 100m : 0m,
                Bakiye = balance
            });
        }

        /// <summary>
        /// Mirrors OpenLong, including sizing from the pre-commission balance. Only the stored
        /// position and the row label differ.
        /// </summary>
        private void OpenShort(
            List<Mode2PerformanceRow> rows,
            ref decimal balance,
            decimal price,
            int barNo,
            decimal commissionRate,
            ref string position,
            ref decimal entryPrice,
            ref decimal entryUnits,
            ref int entryBarNo)
        {
            decimal entryUnits2 = ComputeMode2Units(balance, price);
            decimal commission = balance * commissionRate;
            decimal balanceChange = -commission;
            decimal pctOfBalance = balance > 0m ? (balanceChange / balance) * 100m : 0m;
            balance += balanceChange;

            entryPrice = price;
            entryUnits = entryUnits2;
            entryBarNo = barNo;
            position = "SHORT";

            rows.Add(new Mode2PerformanceRow
            {
                BarNo = barNo,
                Islem = "Short Aç",
                IslemFiyati = price,
                Komisyon = commission,
                NetKarZarar = balanceChange,
                NetKarZararPct = pctOfBalance,
                Bakiye = balance
            });
        }

        /// <summary>
        /// The price difference is reversed relative to CloseLong, so a falling price is
        /// profitable. Example: 2000 units entered at 50 and closed at 45 gives commission 36 and
        /// net 10000 - 36 = 9964.
        /// </summary>
        private void CloseShort(
            List<Mode2PerformanceRow> rows,
            ref decimal balance,
            decimal entryPrice,
            decimal entryUnits,
            decimal closePrice,
            int barNo,
            decimal commissionRate,
            ref string position,
            ref decimal currentEntryPrice,
            ref decimal currentEntryUnits,
            ref int currentEntryBarNo)
        {
            decimal commission = entryUnits * closePrice * commissionRate;
            decimal netPnL = entryUnits * (entryPrice - closePrice) - commission;
            decimal previousBalance = balance;
            balance += netPnL;
            position = "FLAT";
            currentEntryPrice = 0m;
            currentEntryUnits = 0m;
            currentEntryBarNo = -1;

            rows.Add(new Mode2PerformanceRow
            {
                BarNo = barNo,
                Islem = "Short Kapat",
                IslemFiyati = closePrice,
                Komisyon = commission,
                NetKarZarar = netPnL,
                NetKarZararPct = previousBalance > 0m ? (netPnL / previousBalance) * 100m : 0m,
                Bakiye = balance
            });
        }

        /// <summary>
        /// A non-positive price yields zero units, so a later close on that position produces zero
        /// P&amp;L and zero commission instead of failing on division.
        /// </summary>
        private static decimal ComputeMode2Units(decimal balance, decimal price)
        {
            if (price <= 0m)
            {
                return 0m;
            }

            return balance / price;
        }

        /// <summary>
        /// Conversion uses the current culture, so a string such as "1,5" can parse differently
        /// from one locale to another. A null input or any exception from Convert.ToDecimal returns
        /// false with result set to 0.
        /// </summary>
        private static bool TryGetSeriesDecimalValue(object value, out decimal result)
        {
            result = 0m;
            if (value == null)
            {
                return false;
            }

            try
            {
                result = Convert.ToDecimal(value, CultureInfo.CurrentCulture);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Always shows two decimals using the current culture's separator, for example 1234.567
        /// becomes "1234.57".
        /// </summary>
        private static string FormatMode2Decimal(decimal value)
        {
            return value.ToString("0.00", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// The full table grid is cleared only when the performance grid exists. If the performance
        /// grid is null, neither grid is touched.
        /// </summary>
        private void ClearMode2PerformanceGridRowsOnly()
        {
            if (_symbolPanelCommentaryPerformanceGrid == null)
            {
                return;
            }

            _symbolPanelCommentaryPerformanceGrid.Rows.Clear();
            if (_symbolPanelCommentaryFullTableGrid != null)
            {
                _symbolPanelCommentaryFullTableGrid.Rows.Clear();
            }
        }

        /// <summary>
        /// Builds a single-line diagnostic of the condition values for the bar at index. Each value
        /// is paired with its classification, and the final Sonuc field holds
        /// BuildMode2BogaAyiSummary's result. The result is "sample=null" when the sample or its
        /// Formasyon or GriNokta part is missing.
        /// </summary>
        private string BuildMode2ConditionDebugText(TradeWorkspaceSnapshot preview, int index)
        {
            Mode3TrendYonSample sample = BuildMode3TrendYonSample(preview, index, null);
            if (sample?.Formasyon == null || sample.GriNokta == null)
            {
                return "sample=null";
            }

            // The confirmation value comes from ResolveMode2FormasyonOnayValue, with the sample's
            // FormasyonOnayaUzaklik text used only as a display fallback.
            double? onayDegeri = ResolveMode2FormasyonOnayValue(preview, index);
            string onayDegeriText = FormatDebugValue(onayDegeri, sample.Formasyon.FormasyonOnayaUzaklik);
            string onayDurumu = ClassifyMode2Signed(onayDegeri, onayDegeriText);
            string griDurumu = ClassifyMode2Signed(sample.GriNokta.DegereUzaklikValue, sample.GriNokta.DegereUzaklik);
            string fiyatDurumu = ClassifyMode2FiyatDurum(sample.GriNokta.FiyatDurum);
            string egimDurumu = ClassifyMode2GriEgim(sample.GriNokta.Egim);
            int egimSayisi = ResolveMode2GriEgimSayisi(sample.GriNokta.EgimSayisi);
            string cizgiDurumu = ClassifyMode2TrendCizgi(sample.CizgiValue, sample.Cizgi);
            string histogramDurumu = ClassifyMode2TrendHistogram(sample.HistogramValue, sample.Histogram);
            string boga = BuildMode2BogaAyiSummary(
                onayDurumu,
                fiyatDurumu,
                griDurumu,
                egimDurumu,
                egimSayisi,
                cizgiDurumu,
                histogramDurumu);

            // The layout uses the invariant culture, but the numbers inside it are pre-formatted
            // with the current culture, so decimal separators follow the user's locale.
            return string.Format(
                CultureInfo.InvariantCulture,
                "Onay={0}({1}) | GriDurum={2}({3}) | GriUzak={4}({5}) | GriEgim={6}({7}) | GriEgimSayisi={8} | Cizgi={9}({10}) | Histogram={11}({12}) | Sonuc={13}",
                onayDurumu,
                onayDegeriText,
                fiyatDurumu,
                sample.GriNokta.FiyatDurum ?? "-",
                griDurumu,
                FormatDebugValue(sample.GriNokta.DegereUzaklikValue, sample.GriNokta.DegereUzaklik),
                egimDurumu,
                sample.GriNokta.Egim ?? "-",
                egimSayisi.ToString(CultureInfo.CurrentCulture),
                cizgiDurumu,
                FormatDebugValue(sample.CizgiValue, sample.Cizgi),
                histogramDurumu,
                FormatDebugValue(sample.HistogramValue, sample.Histogram),
                boga);
        }

        /// <summary>
        /// A numeric value takes precedence over its text form. It is printed with up to 31
        /// decimals and no trailing zeros, so 0.25 gives "0.25" and 3.0 gives "3". A missing value
        /// with blank text gives "-".
        /// </summary>
        private static string FormatDebugValue(double? value, string text)
        {
            if (value.HasValue)
            {
                return value.Value.ToString("0.###############################", CultureInfo.CurrentCulture);
            }

            return !string.IsNullOrWhiteSpace(text) ? text : "-";
        }

        #endregion
    }
}
