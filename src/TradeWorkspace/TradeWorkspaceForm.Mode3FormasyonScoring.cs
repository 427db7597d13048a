/*
 * Scores how closely a candidate sample's formation data matches a target sample's, over whichever
 * criteria are currently checked. TryScoreMode3Formasyon walks a fixed sequence: plain text
 * fields, numeric fields compared with the distance tolerance, and the RSI bar number. It then
 * scores four trend blocks through TryScoreMode3FormasyonTrendBlock and twenty-one Fibonacci
 * ratios through TryScoreMode3FormasyonFibonacci, which reads per-bar ratios via
 * TryGetMode3FiboValue. Every helper returns its own selected count, score and match labels, and
 * the caller adds them to running totals. With requireAllCriteria set, the first missed criterion
 * ends the whole chain with false; otherwise a miss only withholds a point.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using ideal.Indikatorler;

namespace ideal.TradeWorkspace
{
    public sealed partial class TradeWorkspaceForm : Form
    {
        /// <summary>
        /// Returns false only when requireAllCriteria is set and a checked criterion misses; in
        /// that case the out values hold whatever had been counted up to that point. selectedCount
        /// is the number of checked criteria evaluated and score is how many of them matched, so
        /// score never exceeds selectedCount. valueTolerancePercent is only forwarded to the
        /// helpers, while distanceTolerancePercent is used here and in the trend blocks.
        /// </summary>
        private bool TryScoreMode3Formasyon(
            Mode3TrendYonSample target,
            Mode3TrendYonSample candidate,
            decimal valueTolerancePercent,
            decimal distanceTolerancePercent,
            bool requireAllCriteria,
            out int selectedCount,
            out int score,
            out List<string> matches)
        {
            // All out values are set before the first return, so a caller that exits early still
            // sees zero counts and an empty list rather than stale data.
            selectedCount = 0;
            score = 0;
            matches = new List<string>();

            // A missing sample or a missing Formasyon on either side is treated as neutral: the
            // method returns true with zero selected and zero score, even when requireAllCriteria
            // is set. Such a candidate is never rejected by this part.
            Mode3FormasyonSample targetFormasyon = target == null ? null : target.Formasyon;
            Mode3FormasyonSample candidateFormasyon = candidate == null ? null : candidate.Formasyon;
            if (targetFormasyon == null || candidateFormasyon == null)
            {
                return true;
            }

            // Text criteria are normalized on both sides and compared with OrdinalIgnoreCase.
            // string.Equals treats two null results as equal, so when both normalized values come
            // back null the criterion counts as a match.
            if (IsMode3FormasyonCriterionChecked("Formasyon_FormasyonTrendi"))
            {
                // The count goes up before the comparison. A checked criterion is counted whether
                // or not it matches, which makes score / selectedCount a match ratio over the
                // checked criteria only.
                selectedCount++;
                if (string.Equals(
                    NormalizeTurkishText(targetFormasyon.FormasyonTrendi),
                    NormalizeTurkishText(candidateFormasyon.FormasyonTrendi),
                    StringComparison.OrdinalIgnoreCase))
                {
                    score++;
                    // Each match label shows the candidate's value, not the target's, formatted
                    // through FormatMode3MatchValue.
                    matches.Add("FormasyonTrendi: " + FormatMode3MatchValue(candidateFormasyon.FormasyonTrendi));
                }
                else if (requireAllCriteria)
                {
                    // In strict mode a single mismatch rejects the candidate at once, and none of
                    // the later criteria or helpers are evaluated.
                    return false;
                }
            }

            // The confirmation bar count is compared as normalized text, not as a number. Values
            // that differ only in formatting therefore count as different unless
            // NormalizeTurkishText makes them equal.
            if (IsMode3FormasyonCriterionChecked("Formasyon_FormasyonOnayBarSayisi"))
            {
                selectedCount++;
                if (string.Equals(
                    NormalizeTurkishText(targetFormasyon.FormasyonOnayBarSayisi),
                    NormalizeTurkishText(candidateFormasyon.FormasyonOnayBarSayisi),
                    StringComparison.OrdinalIgnoreCase))
                {
                    score++;
                    matches.Add("Formasyon Onay Bar Sayısı: " + FormatMode3MatchValue(candidateFormasyon.FormasyonOnayBarSayisi));
                }
                else if (requireAllCriteria)
                {
                    return false;
                }
            }

            // Numeric fields use the parsed Value properties and IsWithinAbsoluteTolerance with
            // distanceTolerancePercent. This differs from the Fibonacci ratios, which use
            // IsWithinTolerance with valueTolerancePercent.
            if (IsMode3FormasyonCriterionChecked("Formasyon_FormasyonOnayaUzaklik"))
            {
                selectedCount++;
                if (IsWithinAbsoluteTolerance(
                    targetFormasyon.FormasyonOnayaUzaklikValue,
                    candidateFormasyon.FormasyonOnayaUzaklikValue,
                    distanceTolerancePercent))
                {
                    score++;
                    matches.Add("Formasyon Onaya Uzaklık: " + FormatMode3MatchValue(candidateFormasyon.FormasyonOnayaUzaklikValue));
                }
                else if (requireAllCriteria)
                {
                    return false;
                }
            }

            // The first mobility average uses the same distance tolerance as the other numeric
            // distance fields.
            if (IsMode3FormasyonCriterionChecked("Formasyon_HareketlilikOrtalamasi1"))
            {
                selectedCount++;
                if (IsWithinAbsoluteTolerance(
                    targetFormasyon.HareketlilikOrtalamasi1Value,
                    candidateFormasyon.HareketlilikOrtalamasi1Value,
                    distanceTolerancePercent))
                {
                    score++;
                    matches.Add("Hareketlilik Ortalaması_1: " + FormatMode3MatchValue(candidateFormasyon.HareketlilikOrtalamasi1Value));
                }
                else if (requireAllCriteria)
                {
                    return false;
                }
            }

            // The second mobility average is compared the same way, independently of the first.
            // Checking both criteria can add up to two points.
            if (IsMode3FormasyonCriterionChecked("Formasyon_HareketlilikOrtalamasi2"))
            {
                selectedCount++;
                if (IsWithinAbsoluteTolerance(
                    targetFormasyon.HareketlilikOrtalamasi2Value,
                    candidateFormasyon.HareketlilikOrtalamasi2Value,
                    distanceTolerancePercent))
                {
                    score++;
                    matches.Add("Hareketlilik Ortalaması_2: " + FormatMode3MatchValue(candidateFormasyon.HareketlilikOrtalamasi2Value));
                }
                else if (requireAllCriteria)
                {
                    return false;
                }
            }

            // The remaining-to-target-1 value is matched within the distance tolerance against the
            // target sample's value.
            if (IsMode3FormasyonCriterionChecked("Formasyon_Hedef1Kalan"))
            {
                selectedCount++;
                if (IsWithinAbsoluteTolerance(
                    targetFormasyon.Hedef1KalanValue,
                    candidateFormasyon.Hedef1KalanValue,
                    distanceTolerancePercent))
                {
                    score++;
                    matches.Add("Hedef_1 Kalan: " + FormatMode3MatchValue(candidateFormasyon.Hedef1KalanValue));
                }
                else if (requireAllCriteria)
                {
                    return false;
                }
            }

            // The remaining-to-target-2 value follows the same tolerance rule as target 1.
            if (IsMode3FormasyonCriterionChecked("Formasyon_Hedef2Kalan"))
            {
                selectedCount++;
                if (IsWithinAbsoluteTolerance(
                    targetFormasyon.Hedef2KalanValue,
                    candidateFormasyon.Hedef2KalanValue,
                    distanceTolerancePercent))
                {
                    score++;
                    matches.Add("Hedef_2 Kalan: " + FormatMode3MatchValue(candidateFormasyon.Hedef2KalanValue));
                }
                else if (requireAllCriteria)
                {
                    return false;
                }
            }

            // The distance-to-target-1 value is checked under its own key, separately from the
            // remaining-to-target-1 criterion.
            if (IsMode3FormasyonCriterionChecked("Formasyon_Hedef1Uzaklik"))
            {
                selectedCount++;
                if (IsWithinAbsoluteTolerance(
                    targetFormasyon.Hedef1UzaklikValue,
                    candidateFormasyon.Hedef1UzaklikValue,
                    distanceTolerancePercent))
                {
                    score++;
                    matches.Add("Hedef_1 Uzaklık: " + FormatMode3MatchValue(candidateFormasyon.Hedef1UzaklikValue));
                }
                else if (requireAllCriteria)
                {
                    return false;
                }
            }

            // The distance-to-target-2 value is the last criterion that uses
            // IsWithinAbsoluteTolerance in this method.
            if (IsMode3FormasyonCriterionChecked("Formasyon_Hedef2Uzaklik"))
            {
                selectedCount++;
                if (IsWithinAbsoluteTolerance(
                    targetFormasyon.Hedef2UzaklikValue,
                    candidateFormasyon.Hedef2UzaklikValue,
                    distanceTolerancePercent))
                {
                    score++;
                    matches.Add("Hedef_2 Uzaklık: " + FormatMode3MatchValue(candidateFormasyon.Hedef2UzaklikValue));
                }
                else if (requireAllCriteria)
                {
                    return false;
                }
            }

            // The three zigzag fields (3, 4 and 5) are each compared as normalized,
            // case-insensitive text.
            if (IsMode3FormasyonCriterionChecked("Formasyon_Zigzag3"))
            {
                selectedCount++;
                if (string.Equals(
                    NormalizeTurkishText(targetFormasyon.Zigzag3),
                    NormalizeTurkishText(candidateFormasyon.Zigzag3),
                    StringComparison.OrdinalIgnoreCase))
                {
                    score++;
                    matches.Add("3 ZigZag: " + FormatMode3MatchValue(candidateFormasyon.Zigzag3));
                }
                else if (requireAllCriteria)
                {
                    return false;
                }
            }

            if (IsMode3FormasyonCriterionChecked("Formasyon_Zigzag4"))
            {
                selectedCount++;
                if (string.Equals(
                    NormalizeTurkishText(targetFormasyon.Zigzag4),
                    NormalizeTurkishText(candidateFormasyon.Zigzag4),
                    StringComparison.OrdinalIgnoreCase))
                {
                    score++;
                    matches.Add("4 ZigZag: " + FormatMode3MatchValue(candidateFormasyon.Zigzag4));
                }
                else if (requireAllCriteria)
                {
                    return false;
                }
            }

            if (IsMode3FormasyonCriterionChecked("Formasyon_Zigzag5"))
            {
                selectedCount++;
                if (string.Equals(
                    NormalizeTurkishText(targetFormasyon.Zigzag5),
                    NormalizeTurkishText(candidateFormasyon.Zigzag5),
                    StringComparison.OrdinalIgnoreCase))
                {
                    score++;
                    matches.Add("5 ZigZag: " + FormatMode3MatchValue(candidateFormasyon.Zigzag5));
                }
                else if (requireAllCriteria)
                {
                    return false;
                }
            }

            // Zigzag5No is compared as text even though it carries a number, so "5" and "05" match
            // only if normalization makes them equal.
            if (IsMode3FormasyonCriterionChecked("Formasyon_Zigzag5No"))
            {
                selectedCount++;
                if (string.Equals(
                    NormalizeTurkishText(targetFormasyon.Zigzag5No),
                    NormalizeTurkishText(candidateFormasyon.Zigzag5No),
                    StringComparison.OrdinalIgnoreCase))
                {
                    score++;
                    matches.Add("5 ZigZagNo: " + FormatMode3MatchValue(candidateFormasyon.Zigzag5No));
                }
                else if (requireAllCriteria)
                {
                    return false;
                }
            }

            if (IsMode3FormasyonCriterionChecked("Formasyon_RsiUyumsuzluk"))
            {
                selectedCount++;
                if (string.Equals(
                    NormalizeTurkishText(targetFormasyon.RsiUyumsuzluk),
                    NormalizeTurkishText(candidateFormasyon.RsiUyumsuzluk),
                    StringComparison.OrdinalIgnoreCase))
                {
                    score++;
                    matches.Add("RSI Uyumsuzluk: " + FormatMode3MatchValue(candidateFormasyon.RsiUyumsuzluk));
                }
                else if (requireAllCriteria)
                {
                    return false;
                }
            }

            // The RSI bar number must be present and positive on both sides and exactly equal; no
            // tolerance is applied. For example, 3 and 3 match, while 0 and 0, null and 5, or 3
            // and 4 all miss. Unlike the text criteria, two missing values never count as a match
            // here.
            if (IsMode3FormasyonCriterionChecked("Formasyon_RsiUyumsuzlukBarNo"))
            {
                selectedCount++;
                if (targetFormasyon.RsiUyumsuzlukBarNoValue.HasValue &&
                    candidateFormasyon.RsiUyumsuzlukBarNoValue.HasValue &&
                    targetFormasyon.RsiUyumsuzlukBarNoValue.Value > 0 &&
                    candidateFormasyon.RsiUyumsuzlukBarNoValue.Value > 0 &&
                    targetFormasyon.RsiUyumsuzlukBarNoValue.Value == candidateFormasyon.RsiUyumsuzlukBarNoValue.Value)
                {
                    score++;
                    matches.Add("RSI Sayaç: " + FormatMode3MatchValue(candidateFormasyon.RsiUyumsuzlukBarNoValue));
                }
                else if (requireAllCriteria)
                {
                    return false;
                }
            }

            // These three locals are reused for all four trend-block calls. Each call reassigns
            // them through its out parameters before they are added to the totals.
            int trendSelectedCount;
            int trendScore;
            List<string> trendMatches;
            // Scores the T2T1 top-trend block. The helper returns false only in strict mode, and
            // that rejection is passed straight on to the caller.
            if (!TryScoreMode3FormasyonTrendBlock(
                targetFormasyon,
                candidateFormasyon,
                "T2T1",
                "Tepe Trend T2T1",
                valueTolerancePercent,
                distanceTolerancePercent,
                requireAllCriteria,
                out trendSelectedCount,
                out trendScore,
                out trendMatches))
            {
                return false;
            }
            // The block's figures are added only after it has passed, so a rejected block
            // contributes nothing to the returned totals.
            selectedCount += trendSelectedCount;
            score += trendScore;
            matches.AddRange(trendMatches);

            // Scores the T3T1 top-trend block. The code string selects the block by key and also
            // builds its four criterion keys.
            if (!TryScoreMode3FormasyonTrendBlock(
                targetFormasyon,
                candidateFormasyon,
                "T3T1",
                "Tepe Trend T3T1",
                valueTolerancePercent,
                distanceTolerancePercent,
                requireAllCriteria,
                out trendSelectedCount,
                out trendScore,
                out trendMatches))
            {
                return false;
            }
            selectedCount += trendSelectedCount;
            score += trendScore;
            matches.AddRange(trendMatches);

            // Scores the D2D1 bottom-trend block with the same rules as the top-trend blocks.
            if (!TryScoreMode3FormasyonTrendBlock(
                targetFormasyon,
                candidateFormasyon,
                "D2D1",
                "Dip Trend D2D1",
                valueTolerancePercent,
                distanceTolerancePercent,
                requireAllCriteria,
                out trendSelectedCount,
                out trendScore,
                out trendMatches))
            {
                return false;
            }
            selectedCount += trendSelectedCount;
            score += trendScore;
            matches.AddRange(trendMatches);

            // Scores the D3D1 bottom-trend block, the last of the four trend blocks.
            if (!TryScoreMode3FormasyonTrendBlock(
                targetFormasyon,
                candidateFormasyon,
                "D3D1",
                "Dip Trend D3D1",
                valueTolerancePercent,
                distanceTolerancePercent,
                requireAllCriteria,
                out trendSelectedCount,
                out trendScore,
                out trendMatches))
            {
                return false;
            }
            selectedCount += trendSelectedCount;
            score += trendScore;
            matches.AddRange(trendMatches);

            // Each of the twenty-one calls below passes a criterion key, a display label and a
            // selector that picks one List<float> series out of FibonacciBilgi. Each call adds at
            // most one selected criterion and one point.
            int fiboSelectedCount;
            int fiboScore;
            List<string> fiboMatches;

            // Scores the D3-T3-D2-X ratio. The selector lambda decides which series is read, so
            // the key, the label and the selector must be kept consistent when a call is copied.
            if (!TryScoreMode3FormasyonFibonacci(
                targetFormasyon,
                candidateFormasyon,
                "Formasyon_Fibo_D3T3D2X",
                "D3-T3-D2-X",
                fib => fib.D3T3D2Fibo,
                valueTolerancePercent,
                requireAllCriteria,
                out fiboSelectedCount,
                out fiboScore,
                out fiboMatches))
            {
                return false;
            }
            selectedCount += fiboSelectedCount;
            score += fiboScore;
            matches.AddRange(fiboMatches);

            // Scores the T3-D2-T2-A ratio series.
            if (!TryScoreMode3FormasyonFibonacci(
                targetFormasyon,
                candidateFormasyon,
                "Formasyon_Fibo_T3D2T2A",
                "T3-D2-T2-A",
                fib => fib.T3D2T2Fibo,
                valueTolerancePercent,
                requireAllCriteria,
                out fiboSelectedCount,
                out fiboScore,
                out fiboMatches))
            {
                return false;
            }
            selectedCount += fiboSelectedCount;
            score += fiboScore;
            matches.AddRange(fiboMatches);

            // Scores the D2-T2-D1-B ratio series.
            if (!TryScoreMode3FormasyonFibonacci(
                targetFormasyon,
                candidateFormasyon,
                "Formasyon_Fibo_D2T2D1B",
                "D2-T2-D1-B",
                fib => fib.D2T2D1Fibo,
                valueTolerancePercent,
                requireAllCriteria,
                out fiboSelectedCount,
                out fiboScore,
                out fiboMatches))
            {
                return false;
            }
            selectedCount += fiboSelectedCount;
            score += fiboScore;
            matches.AddRange(fiboMatches);

            // Scores the T2-D1-T1-C ratio series.
            if (!TryScoreMode3FormasyonFibonacci(
                targetFormasyon,
                candidateFormasyon,
                "Formasyon_Fibo_T2D1T1C",
                "T2-D1-T1-C",
                fib => fib.T2D1T1Fibo,
                valueTolerancePercent,
                requireAllCriteria,
                out fiboSelectedCount,
                out fiboScore,
                out fiboMatches))
            {
                return false;
            }
            selectedCount += fiboSelectedCount;
            score += fiboScore;
            matches.AddRange(fiboMatches);

            // Scores the D1-T1-ENDip-D ratio series.
            if (!TryScoreMode3FormasyonFibonacci(
                targetFormasyon,
                candidateFormasyon,
                "Formasyon_Fibo_D1T1ENDipD",
                "D1-T1-ENDip-D",
                fib => fib.D1T1EndipFibo,
                valueTolerancePercent,
                requireAllCriteria,
                out fiboSelectedCount,
                out fiboScore,
                out fiboMatches))
            {
                return false;
            }
            selectedCount += fiboSelectedCount;
            score += fiboScore;
            matches.AddRange(fiboMatches);

            // The criterion key here reads T10XC while the label reads T1-0XC. The key must match
            // the one IsMode3FormasyonFiboCriterionChecked is asked about, not the label.
            if (!TryScoreMode3FormasyonFibonacci(
                targetFormasyon,
                candidateFormasyon,
                "Formasyon_Fibo_T3D2T10XC",
                "T3-D2-T1-0XC",
                fib => fib.T3D2T1Fibo,
                valueTolerancePercent,
                requireAllCriteria,
                out fiboSelectedCount,
                out fiboScore,
                out fiboMatches))
            {
                return false;
            }
            selectedCount += fiboSelectedCount;
            score += fiboScore;
            matches.AddRange(fiboMatches);

            // Scores the T3-D1-T1-0BC ratio series, with the same key and label pattern as the
            // previous call.
            if (!TryScoreMode3FormasyonFibonacci(
                targetFormasyon,
                candidateFormasyon,
                "Formasyon_Fibo_T3D1T10BC",
                "T3-D1-T1-0BC",
                fib => fib.T3D1T1Fibo,
                valueTolerancePercent,
                requireAllCriteria,
                out fiboSelectedCount,
                out fiboScore,
                out fiboMatches))
            {
                return false;
            }
            selectedCount += fiboSelectedCount;
            score += fiboScore;
            matches.AddRange(fiboMatches);

            // Scores the D2-T2-ENDip-XAD ratio series.
            if (!TryScoreMode3FormasyonFibonacci(
                targetFormasyon,
                candidateFormasyon,
                "Formasyon_Fibo_D2T2ENDipXAD",
                "D2-T2-ENDip-XAD",
                fib => fib.D2T2EndipFibo,
                valueTolerancePercent,
                requireAllCriteria,
                out fiboSelectedCount,
                out fiboScore,
                out fiboMatches))
            {
                return false;
            }
            selectedCount += fiboSelectedCount;
            score += fiboScore;
            matches.AddRange(fiboMatches);

            // Scores the D2-T1-ENDip-XCD ratio series.
            if (!TryScoreMode3FormasyonFibonacci(
                targetFormasyon,
                candidateFormasyon,
                "Formasyon_Fibo_D2T1ENDipXCD",
                "D2-T1-ENDip-XCD",
                fib => fib.D2T1EndipFibo,
                valueTolerancePercent,
                requireAllCriteria,
                out fiboSelectedCount,
                out fiboScore,
                out fiboMatches))
            {
                return false;
            }
            selectedCount += fiboSelectedCount;
            score += fiboScore;
            matches.AddRange(fiboMatches);

            // Scores the T3-D3-T2-X ratio series.
            if (!TryScoreMode3FormasyonFibonacci(
                targetFormasyon,
                candidateFormasyon,
                "Formasyon_Fibo_T3D3T2X",
                "T3-D3-T2-X",
                fib => fib.T3D3T2Fibo,
                valueTolerancePercent,
                requireAllCriteria,
                out fiboSelectedCount,
                out fiboScore,
                out fiboMatches))
            {
                return false;
            }
            selectedCount += fiboSelectedCount;
            score += fiboScore;
            matches.AddRange(fiboMatches);

            // Scores the D3-T2-D2-A ratio series.
            if (!TryScoreMode3FormasyonFibonacci(
                targetFormasyon,
                candidateFormasyon,
                "Formasyon_Fibo_D3T2D2A",
                "D3-T2-D2-A",
                fib => fib.D3T2D2Fibo,
                valueTolerancePercent,
                requireAllCriteria,
                out fiboSelectedCount,
                out fiboScore,
                out fiboMatches))
            {
                return false;
            }
            selectedCount += fiboSelectedCount;
            score += fiboScore;
            matches.AddRange(fiboMatches);

            // Scores the D3-T2-D1-B ratio series.
            if (!TryScoreMode3FormasyonFibonacci(
                targetFormasyon,
                candidateFormasyon,
                "Formasyon_Fibo_D3T2D1B",
                "D3-T2-D1-B",
                fib => fib.D3T2D1Fibo,
                valueTolerancePercent,
                requireAllCriteria,
                out fiboSelectedCount,
                out fiboScore,
                out fiboMatches))
            {
                return false;
            }
            selectedCount += fiboSelectedCount;
            score += fiboScore;
            matches.AddRange(fiboMatches);

            // Scores the D3-T1-D1-C ratio series.
            if (!TryScoreMode3FormasyonFibonacci(
                targetFormasyon,
                candidateFormasyon,
                "Formasyon_Fibo_D3T1D1C",
                "D3-T1-D1-C",
                fib => fib.D3T1D1Fibo,
                valueTolerancePercent,
                requireAllCriteria,
                out fiboSelectedCount,
                out fiboScore,
                out fiboMatches))
            {
                return false;
            }
            selectedCount += fiboSelectedCount;
            score += fiboScore;
            matches.AddRange(fiboMatches);

            // Scores the T2-D2-T1-B ratio series.
            if (!TryScoreMode3FormasyonFibonacci(
                targetFormasyon,
                candidateFormasyon,
                "Formasyon_Fibo_T2D2T1B",
                "T2-D2-T1-B",
                fib => fib.T2D2T1Fibo,
                valueTolerancePercent,
                requireAllCriteria,
                out fiboSelectedCount,
                out fiboScore,
                out fiboMatches))
            {
                return false;
            }
            selectedCount += fiboSelectedCount;
            score += fiboScore;
            matches.AddRange(fiboMatches);

            // Scores the D2-T1-D1-C ratio series.
            if (!TryScoreMode3FormasyonFibonacci(
                targetFormasyon,
                candidateFormasyon,
                "Formasyon_Fibo_D2T1D1C",
                "D2-T1-D1-C",
                fib => fib.D2T1D1Fibo,
                valueTolerancePercent,
                requireAllCriteria,
                out fiboSelectedCount,
                out fiboScore,
                out fiboMatches))
            {
                return false;
            }
            selectedCount += fiboSelectedCount;
            score += fiboScore;
            matches.AddRange(fiboMatches);

            // Scores the T1-D1-EnTepe-D ratio series.
            if (!TryScoreMode3FormasyonFibonacci(
                targetFormasyon,
                candidateFormasyon,
                "Formasyon_Fibo_T1D1EnTepeD",
                "T1-D1-EnTepe-D",
                fib => fib.T1D1EnTepeFibo,
                valueTolerancePercent,
                requireAllCriteria,
                out fiboSelectedCount,
                out fiboScore,
                out fiboMatches))
            {
                return false;
            }
            selectedCount += fiboSelectedCount;
            score += fiboScore;
            matches.AddRange(fiboMatches);

            // Scores the T2-D2-EnTepe-XAD ratio series.
            if (!TryScoreMode3FormasyonFibonacci(
                targetFormasyon,
                candidateFormasyon,
                "Formasyon_Fibo_T2D2EnTepeXAD",
                "T2-D2-EnTepe-XAD",
                fib => fib.T2D2EnTepeFibo,
                valueTolerancePercent,
                requireAllCriteria,
                out fiboSelectedCount,
                out fiboScore,
                out fiboMatches))
            {
                return false;
            }
            selectedCount += fiboSelectedCount;
            score += fiboScore;
            matches.AddRange(fiboMatches);

            // Scores the T2-D1-EnTepe-XCD ratio series.
            if (!TryScoreMode3FormasyonFibonacci(
                targetFormasyon,
                candidateFormasyon,
                "Formasyon_Fibo_T2D1EnTepeXCD",
                "T2-D1-EnTepe-XCD",
                fib => fib.T2D1EnTepeFibo,
                valueTolerancePercent,
                requireAllCriteria,
                out fiboSelectedCount,
                out fiboScore,
                out fiboMatches))
            {
                return false;
            }
            selectedCount += fiboSelectedCount;
            score += fiboScore;
            matches.AddRange(fiboMatches);

            // allowNegative is true for this series and the next, so negative ratios are accepted
            // and only an exact zero counts as missing.
            if (!TryScoreMode3FormasyonFibonacci(
                targetFormasyon,
                candidateFormasyon,
                "Formasyon_Fibo_T1EnDipSonFiyatFibo",
                "T1EnDipSonFiyatFibo",
                fib => fib.T1EndipSonFiyatFibo,
                valueTolerancePercent,
                requireAllCriteria,
                out fiboSelectedCount,
                out fiboScore,
                out fiboMatches,
                allowNegative: true))
            {
                return false;
            }
            selectedCount += fiboSelectedCount;
            score += fiboScore;
            matches.AddRange(fiboMatches);

            // Also allows negative values, with the same rule as the preceding T1 series.
            if (!TryScoreMode3FormasyonFibonacci(
                targetFormasyon,
                candidateFormasyon,
                "Formasyon_Fibo_D1EnTepeSonFiyatFibo",
                "D1EnTepeSonFiyatFibo",
                fib => fib.D1EnTepeSonFiyatFibo,
                valueTolerancePercent,
                requireAllCriteria,
                out fiboSelectedCount,
                out fiboScore,
                out fiboMatches,
                allowNegative: true))
            {
                return false;
            }
            selectedCount += fiboSelectedCount;
            score += fiboScore;
            matches.AddRange(fiboMatches);

            // Scores the impulse ABCD ratio, the last criterion. It uses the default allowNegative
            // false, so values at or below zero count as missing.
            if (!TryScoreMode3FormasyonFibonacci(
                targetFormasyon,
                candidateFormasyon,
                "Formasyon_Fibo_ImpulseABCD",
                "impulseABCD",
                fib => fib.impulseABCDFibo,
                valueTolerancePercent,
                requireAllCriteria,
                out fiboSelectedCount,
                out fiboScore,
                out fiboMatches))
            {
                return false;
            }
            selectedCount += fiboSelectedCount;
            score += fiboScore;
            matches.AddRange(fiboMatches);

            // Reached only when no strict-mode rejection happened. In lenient mode the score may
            // still be anywhere from 0 up to selectedCount.
            return true;
        }

        /// <summary>
        /// Scores up to four criteria for one trend block identified by code. The keys are built as
        /// "Formasyon_Trend_" + code + suffix, and the block is looked up by code in each sample's
        /// TrendBlocksByCode. It follows the same pass, count and reject rules as the main method,
        /// so its totals can be added to the caller's directly.
        /// </summary>
        private bool TryScoreMode3FormasyonTrendBlock(
            Mode3FormasyonSample targetFormasyon,
            Mode3FormasyonSample candidateFormasyon,
            string code,
            string displayName,
            decimal valueTolerancePercent,
            decimal distanceTolerancePercent,
            bool requireAllCriteria,
            out int selectedCount,
            out int score,
            out List<string> matches)
        {
            selectedCount = 0;
            score = 0;
            matches = new List<string>();

            // A missing formation on either side returns a neutral pass with zero counts. This
            // mirrors the main method's guard, because the helper can be called on its own.
            if (targetFormasyon == null || candidateFormasyon == null)
            {
                return true;
            }

            // The four checks short-circuit at the first checked suffix. When none are checked,
            // the method returns before looking at any block data, so missing dictionaries cost
            // nothing.
            bool anyTrendCriterionChecked =
                IsMode3FormasyonTrendCriterionChecked("Formasyon_Trend_" + code + "_Egim") ||
                IsMode3FormasyonTrendCriterionChecked("Formasyon_Trend_" + code + "_EgimAci") ||
                IsMode3FormasyonTrendCriterionChecked("Formasyon_Trend_" + code + "_Konum") ||
                IsMode3FormasyonTrendCriterionChecked("Formasyon_Trend_" + code + "_Uzaklik");

            if (!anyTrendCriterionChecked)
            {
                return true;
            }

            // A missing block dictionary on either side fails the candidate in strict mode. In
            // lenient mode it passes with selectedCount still 0, so the checked trend criteria are
            // not counted at all. This differs from the Fibonacci helper, which counts the
            // criterion first.
            if (targetFormasyon.TrendBlocksByCode == null ||
                candidateFormasyon.TrendBlocksByCode == null)
            {
                return !requireAllCriteria;
            }

            // TryGetValue leaves a block null when its code is absent. Each criterion below then
            // substitutes null for that side's value instead of failing outright.
            Mode3TrendBlockSample targetBlock;
            Mode3TrendBlockSample candidateBlock;
            targetFormasyon.TrendBlocksByCode.TryGetValue(code, out targetBlock);
            candidateFormasyon.TrendBlocksByCode.TryGetValue(code, out candidateBlock);

            // When both blocks are missing, both slopes become null. The comparison then runs on
            // NormalizeTurkishText's results for null, and if both are null, string.Equals counts
            // it as a match.
            if (IsMode3FormasyonTrendCriterionChecked("Formasyon_Trend_" + code + "_Egim"))
            {
                selectedCount++;
                if (string.Equals(
                    NormalizeTurkishText(targetBlock == null ? null : targetBlock.Egim),
                    NormalizeTurkishText(candidateBlock == null ? null : candidateBlock.Egim),
                    StringComparison.OrdinalIgnoreCase))
                {
                    score++;
                    matches.Add(displayName + "_Eğimi: " + FormatMode3MatchValue(candidateBlock == null ? null : candidateBlock.Egim));
                }
                else if (requireAllCriteria)
                {
                    return false;
                }
            }

            // The parsed EgimAciValue is used for the comparison, but the label shows the raw
            // EgimAci text. The (double?)null cast lets the conditional expression produce a
            // nullable double.
            if (IsMode3FormasyonTrendCriterionChecked("Formasyon_Trend_" + code + "_EgimAci"))
            {
                selectedCount++;
                if (IsWithinAbsoluteTolerance(
                    targetBlock == null ? (double?)null : targetBlock.EgimAciValue,
                    candidateBlock == null ? (double?)null : candidateBlock.EgimAciValue,
                    distanceTolerancePercent))
                {
                    score++;
                    matches.Add(displayName + "_Eğim Açısı %: " + FormatMode3MatchValue(candidateBlock == null ? null : candidateBlock.EgimAci));
                }
                else if (requireAllCriteria)
                {
                    return false;
                }
            }

            // The price position (Konum) is compared as normalized text, with the same null
            // handling as the slope.
            if (IsMode3FormasyonTrendCriterionChecked("Formasyon_Trend_" + code + "_Konum"))
            {
                selectedCount++;
                if (string.Equals(
                    NormalizeTurkishText(targetBlock == null ? null : targetBlock.Konum),
                    NormalizeTurkishText(candidateBlock == null ? null : candidateBlock.Konum),
                    StringComparison.OrdinalIgnoreCase))
                {
                    score++;
                    matches.Add(displayName + "_Fiyat Nerde: " + FormatMode3MatchValue(candidateBlock == null ? null : candidateBlock.Konum));
                }
                else if (requireAllCriteria)
                {
                    return false;
                }
            }

            // The price distance compares the parsed UzaklikValue within distanceTolerancePercent
            // and labels the match with the raw Uzaklik text.
            if (IsMode3FormasyonTrendCriterionChecked("Formasyon_Trend_" + code + "_Uzaklik"))
            {
                selectedCount++;
                if (IsWithinAbsoluteTolerance(
                    targetBlock == null ? (double?)null : targetBlock.UzaklikValue,
                    candidateBlock == null ? (double?)null : candidateBlock.UzaklikValue,
                    distanceTolerancePercent))
                {
                    score++;
                    matches.Add(displayName + "_Fiyatın Uzaklığı %: " + FormatMode3MatchValue(candidateBlock == null ? null : candidateBlock.Uzaklik));
                }
                else if (requireAllCriteria)
                {
                    return false;
                }
            }

            // All checked criteria either matched or were allowed to miss in lenient mode.
            return true;
        }

        /// <summary>
        /// Scores one Fibonacci ratio. selectedCount becomes 1 as soon as criterionKey is checked,
        /// and score becomes 1 when both samples yield a usable value at their own Index and the
        /// two values fall within valueTolerancePercent of each other. allowNegative is passed on
        /// to TryGetMode3FiboValue, which decides which raw values count as present.
        /// </summary>
        private bool TryScoreMode3FormasyonFibonacci(
            Mode3FormasyonSample targetFormasyon,
            Mode3FormasyonSample candidateFormasyon,
            string criterionKey,
            string displayName,
            Func<FibonacciBilgi, List<float>> selector,
            decimal valueTolerancePercent,
            bool requireAllCriteria,
            out int selectedCount,
            out int score,
            out List<string> matches,
            bool allowNegative = false)
        {
            selectedCount = 0;
            score = 0;
            matches = new List<string>();

            // An unchecked criterion leaves all three out values at zero or empty and passes.
            if (!IsMode3FormasyonFiboCriterionChecked(criterionKey))
            {
                return true;
            }

            // Counted before any data check. Missing Fibonacci data in lenient mode therefore
            // yields one selected criterion and zero score, which lowers the match ratio. For
            // example, 4 checked ratios with one side missing data give selectedCount 4 and at
            // most score 3.
            selectedCount++;

            if (targetFormasyon == null || candidateFormasyon == null ||
                targetFormasyon.Fibonacci == null || candidateFormasyon.Fibonacci == null)
            {
                // Missing formation or Fibonacci data fails only in strict mode; otherwise the
                // criterion simply goes unscored.
                return !requireAllCriteria;
            }

            double? targetValue;
            double? candidateValue;
            // Each sample is read at its own Index, so the target and candidate bars can differ.
            // The && chain stops at the first unusable value, and IsWithinTolerance is reached
            // only when both values were found.
            if (TryGetMode3FiboValue(targetFormasyon.Fibonacci, selector, targetFormasyon.Index, allowNegative, out targetValue) &&
                TryGetMode3FiboValue(candidateFormasyon.Fibonacci, selector, candidateFormasyon.Index, allowNegative, out candidateValue) &&
                IsWithinTolerance(targetValue, candidateValue, valueTolerancePercent))
            {
                score++;
                // The label shows the candidate's ratio after its conversion to double.
                matches.Add(displayName + ": " + FormatMode3MatchValue(candidateValue));
            }
            else if (requireAllCriteria)
            {
                // An unusable value on either side is treated the same as an out-of-tolerance
                // value: it rejects the candidate only in strict mode.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the ratio at one bar index from the series chosen by selector. It returns false
        /// and a null value when anything is missing, out of range or zero-like, so callers can
        /// treat every such case as "no value" with a single check.
        /// </summary>
        private bool TryGetMode3FiboValue(
            FibonacciBilgi fibo,
            Func<FibonacciBilgi, List<float>> selector,
            int index,
            bool allowNegative,
            out double? value)
        {
            value = null;

            // A null FibonacciBilgi or selector yields no value instead of throwing.
            if (fibo == null || selector == null)
            {
                return false;
            }

            List<float> values = selector(fibo);
            // The index must fall within 0 to Count - 1 of the selected series. For example, index
            // 10 on a list of 10 entries is rejected.
            if (values == null || index < 0 || index >= values.Count)
            {
                return false;
            }

            float raw = values[index];
            // Without allowNegative, any value at or below zero is rejected: 0.618 passes, while 0
            // and -0.5 fail. With allowNegative, only an exact 0 fails, so -0.5 is accepted. In
            // both modes zero is read as "not computed".
            if ((!allowNegative && raw <= 0.0f) || (allowNegative && raw == 0.0f))
            {
                return false;
            }

            // The float is widened to double, and float rounding carries over, so 0.618f becomes
            // roughly 0.61799997. Tolerance checks downstream work on that widened value.
            value = Convert.ToDouble(raw, CultureInfo.InvariantCulture);
            return true;
        }
    }
}
