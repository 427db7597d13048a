/*
 * Turns the text and number fields of a Mode3TrendYonSample into short commentary with a red or
 * green color, and renders lists of analysis lines into a label panel or a RichTextBox. Each of
 * the three TryResolve methods first sets empty strings and the theme's fore color, and fills a
 * data line, a multi-line comment and a color only when one of its ordered rules matches. Shared
 * helpers turn free text into comparison keys and parse numbers under several cultures in turn.
 * RenderMode3AnalysisLines keeps the last rendered list in _symbolPanelAnalysisLastLines so it can
 * skip unchanged lines. ClearMode3AnalysisLines empties the panel and that cache together, which
 * keeps them aligned by index.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace ideal.TradeWorkspace
{
    public sealed partial class TradeWorkspaceForm
    {
        /// <summary>
        /// Commentary comes only from a GriNokta whose EgimSayisi parses to 2, and the normalized
        /// Egim text then picks the branch. For example, EgimSayisi "2,0" and an Egim whose
        /// normalized text contains YUKSELEN give the red comment, while one containing only DUSEN
        /// gives the green comment.
        /// </summary>
        private bool TryResolveMode3GriNoktaEgimCommentary(Mode3TrendYonSample sample, out string dataLine, out string comment, out Color color)
        {
            dataLine = string.Empty;
            comment = string.Empty;
            // The out values are set before any early return, so a caller that gets false still
            // reads empty strings and the theme color.
            color = GetForeColorForTheme();

            if (sample == null || sample.GriNokta == null)
            {
                return false;
            }

            string egimText = NormalizeMode3ComparisonText(sample.GriNokta.Egim);
            if (!TryParseDoubleFlexible(sample.GriNokta.EgimSayisi, out double egimSayisi)) return false;
            // The parsed value is compared with a tolerance rather than for equality. "2.00005"
            // passes, but "2.01" or "3" returns false.
            if (Math.Abs(egimSayisi - 2.0d) > 0.0001d) return false;

            // Both substrings are tested. If the text holds both, YUKSELEN wins because it is
            // checked first below.
            bool isYukselen = egimText.IndexOf("YUKSELEN", StringComparison.OrdinalIgnoreCase) >= 0;
            bool isDusen = egimText.IndexOf("DUSEN", StringComparison.OrdinalIgnoreCase) >= 0;
            if (!isYukselen && !isDusen) return false;

            // The data line shows the raw Egim and EgimSayisi text, not the normalized form, and
            // shows "-" for a null field.
            dataLine = string.Format(CultureInfo.CurrentCulture, "Gri Nokta Eğim: {0} | Gri Nokta Eğim Sayısı: {1}", sample.GriNokta.Egim ?? "-", sample.GriNokta.EgimSayisi ?? "-");
            if (isYukselen)
            {
                color = Color.FromArgb(220, 70, 70);
                comment = "Bu bar veya sonrası  düşüş eğilimi yaşanabilir." + Environment.NewLine + "Gri Nokta takip edilmelidir.";
                return true;
            }
            color = Color.FromArgb(0, 180, 90);
            comment = "Bu bar veya sonrası  yükseliş eğilimi yaşanabilir." + Environment.NewLine + "Gri Nokta takip edilmelidir.";
            return true;
        }

        /// <summary>
        /// The trend classification and the signs of two distances choose the result, and the first
        /// matching rule wins. The flags overlap: a trend key equal to "AYI" sets both isAyiData
        /// and isAyiDataOrstop, so rule order decides the outcome. A distance of exactly zero
        /// matches no rule and returns false. If no rule matches, the method still returns false,
        /// but dataLine keeps the text set below.
        /// </summary>
        private bool TryResolveMode3GriNoktaFormasyonCommentary(Mode3TrendYonSample sample, out string dataLine, out string comment, out Color color)
        {
            dataLine = string.Empty;
            comment = string.Empty;
            color = GetForeColorForTheme();

            if (sample == null || sample.Formasyon == null || sample.GriNokta == null) return false;
            // The trend key has no spaces or punctuation, so a trend written as "AYI - STOP"
            // becomes "AYISTOP" before it is classified.
            string trend = NormalizeMode3TrendKey(sample.Formasyon.FormasyonTrendi);
            bool isAyiData = IsMode3AyiFormasyonTrend(trend);
            bool isAyiDataOrstop = IsMode3AyiOrStopFormasyonTrend(trend);
            bool isBogaOnay = IsMode3BogaFormasyonTrend(trend);
            bool isBogaDataOrstop = IsMode3BogaOrStopFormasyonTrend(trend);
            // Both distances must be available, either from the nullable value or from parseable
            // text. Otherwise the method returns false before dataLine is built.
            if (!TryGetMode3NumericValue(sample.Formasyon.FormasyonOnayaUzaklikValue, sample.Formasyon.FormasyonOnayaUzaklik, out double onayUzaklik)) return false;
            if (!TryGetMode3NumericValue(sample.GriNokta.DegereUzaklikValue, sample.GriNokta.DegereUzaklik, out double degereUzaklik)) return false;

            dataLine = string.Format(CultureInfo.CurrentCulture, "Gri Nokta Uzaklık: {0} | Formasyon Onaya Uzaklık: {1} | Formasyon Trendi: {2}", FormatTwoDecimals(degereUzaklik), FormatTwoDecimals(onayUzaklik), sample.Formasyon.FormasyonTrendi ?? "-");

            // Here the trend is "AYI" or an AYI…BOZULMUSFORMASYON key, and both distances are
            // positive, which gives red.
            if (isAyiData && onayUzaklik > 0.0d && degereUzaklik > 0.0d)
            {
                color = Color.FromArgb(220, 70, 70);
                comment = "Düşüş Trendinde ...";
                return true;
            }

            if (isAyiData && onayUzaklik > 0.0d && degereUzaklik < 0.0d)
            {
                color = Color.FromArgb(0, 180, 90);
                comment = "Fiyat Gri Nokta üstünde ,"
                    + Environment.NewLine + "Düşüş Trendi Zayıf,fiyatlar Gri Nokta / Sell Stop çizgisi "
                    + Environment.NewLine + "aralığında hareket edebilir ...";
                return true;
            }

            // A key such as "AYISTOP" reaches this rule only through isAyiDataOrstop. With onay -1
            // and deger -2 it gives green.
            if ((isAyiData || isAyiDataOrstop) && onayUzaklik < 0.0d && degereUzaklik < 0.0d)
            {
                color = Color.FromArgb(0, 180, 90);
                comment = "Yükseliş Trendinde ...";
                return true;
            }

            // This rule needs a positive degereUzaklik with a negative onayUzaklik. The mirrored
            // BOGA rule at the end handles the opposite signs.
            if (isAyiDataOrstop && onayUzaklik < 0.0d && degereUzaklik > 0.0d)
            {
                color = Color.FromArgb(0, 180, 90);
                comment = "Düşüş Trendi Yükseliş Trendine Dönebilir ,"
                    + Environment.NewLine + "Gri Nokta direnç olacaktır Şuan Yükseliş Eğiliminde .";
                return true;
            }

            // The BOGA rules mirror the AYI rules above, with the signs and colors swapped.
            if (isBogaOnay && onayUzaklik < 0.0d && degereUzaklik < 0.0d)
            {
                color = Color.FromArgb(0, 180, 90);
                comment = "Yükseliş Trendinde ...";
                return true;
            }

            if (isBogaOnay && onayUzaklik < 0.0d && degereUzaklik > 0.0d)
            {
                color = Color.FromArgb(220, 70, 70);
                comment = "Fiyat Gri Nokta altında ,"
                    + Environment.NewLine + "Yükseliş Trendi Zayıf,fiyatlar Gri Nokta / Buy Stop çizgisi "
                    + Environment.NewLine + "aralığında hareket edebilir ...";
                return true;
            }

            // A key such as "BOGASTOP" qualifies only through isBogaDataOrstop. With both
            // distances positive it gives red.
            if ((isBogaOnay || isBogaDataOrstop) && onayUzaklik > 0.0d && degereUzaklik > 0.0d)
            {
                color = Color.FromArgb(220, 70, 70);
                comment = "Düşüş Trendinde ...";
                return true;
            }

            if (isBogaDataOrstop && onayUzaklik > 0.0d && degereUzaklik < 0.0d)
            {
                color = Color.FromArgb(220, 70, 70);
                comment = "Yükseliş Trendi ,Düşüş Trendine dönebilir ,"
                    + Environment.NewLine + "Gri Nokta destek olacaktır Şuan Düşüş Eğiliminde .";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Four rules need the model to be exactly MODELYOK and test Cizgi against bands that
        /// exclude their limits. The last two rules ignore the model and need a Sayac below 3
        /// together with an overbought or oversold direction. For example, an AYI direction at
        /// Cizgi 30 misses both the (5,30) band and the &gt;80 band, so it returns false. A BOGA
        /// direction at 85 falls in the (70,95) band and gives red.
        /// </summary>
        private bool TryResolveMode3TrendYonDirectionCommentary(Mode3TrendYonSample sample, out string dataLine, out string comment, out Color color)
        {
            dataLine = string.Empty;
            comment = string.Empty;
            color = GetForeColorForTheme();

            if (sample == null)
            {
                return false;
            }

            // This is an exact match on the whole normalized model. HasMode3ModelCommentary
            // instead treats any model that contains MODELYOK as having no commentary.
            bool hasNoModel = string.Equals(NormalizeTurkishText(sample.Model), "MODELYOK", StringComparison.OrdinalIgnoreCase);
            string yonText = NormalizeMode3ComparisonText(sample.Yonu);
            double cizgi;
            // A numeric CizgiValue takes precedence. Cizgi text is parsed only when CizgiValue has
            // no value, and text that cannot be parsed ends the method with false.
            if (sample.CizgiValue.HasValue) cizgi = sample.CizgiValue.Value;
            else if (!TryParseDoubleFlexible(sample.Cizgi, out cizgi)) return false;

            bool isAyi = IsMode3AyiYon(yonText);
            bool isBoga = IsMode3BogaYon(yonText);
            // A missing or unparseable Sayac leaves isLowSayac false, so the two last rules cannot
            // match. A negative count still counts as below 3.
            bool hasSayac = TryParseFlexibleInt(sample.Sayac, out int sayac);
            bool isLowSayac = hasSayac && sayac < 3;

            if (hasNoModel && isAyi && cizgi < 30.0d && cizgi > 5.0d)
            {
                color = Color.FromArgb(0, 180, 90);
                dataLine = string.Format(CultureInfo.CurrentCulture, "Çizgi ve Yönü Değeri: {0} | {1}", FormatTwoDecimals(cizgi), sample.Yonu ?? "-");
                comment = "Fiyatlar düşüş trendinde ,düşüşler zayıflayabilir " + Environment.NewLine +
                          "ilk yükseliş tepkileri başlayabilir.Yükseliş tepkileri" + Environment.NewLine +
                          "zayıf  kalabilir ve sert düşüş trendinde ise zayıf yükselişten " + Environment.NewLine +
                          "sonra düşüş trendi devam edebilir. ";
                return true;
            }

            if (hasNoModel && isBoga && cizgi > 70.0d && cizgi < 95.0d)
            {
                color = Color.FromArgb(220, 70, 70);
                dataLine = string.Format(CultureInfo.CurrentCulture, "Çizgi ve Yönü Değeri: {0} | {1}", FormatTwoDecimals(cizgi), sample.Yonu ?? "-");
                comment = "Fiyatlar yükseliş trendinde ,yükseliş zayıflayabilir " + Environment.NewLine +
                          "ilk düşüş tepkileri başlayabilir.Düşüş tepkileri" + Environment.NewLine +
                          "zayıf  kalabilir ve sert yükseliş trendinde ise zayıf düşüşten " + Environment.NewLine +
                          "sonra yükseliş trendi devam edebilir. ";
                return true;
            }

            if (hasNoModel && isAyi && cizgi > 80.0d)
            {
                color = Color.FromArgb(220, 70, 70);
                dataLine = string.Format(CultureInfo.CurrentCulture, "Çizgi ve Yönü Değeri: {0} | {1}", FormatTwoDecimals(cizgi), sample.Yonu ?? "-");
                comment = "Yükseliş trendi bitmiş ,Düşüş trendi başlamış olabilir." + Environment.NewLine +
                          "düşüş trend başlangıcı oldugu için düşüşler sert olabilir" + Environment.NewLine +
                          "*fiyat yükseliyor ,trendyön düşüyor ise uyumsuzluk oluşur . " + Environment.NewLine +
                          "son yakın tepe fiyat geçilebilir böyle durumda.";
                return true;
            }

            if (hasNoModel && isBoga && cizgi < 20.0d)
            {
                color = Color.FromArgb(0, 180, 90);
                dataLine = string.Format(CultureInfo.CurrentCulture, "Çizgi ve Yönü Değeri: {0} | {1}", FormatTwoDecimals(cizgi), sample.Yonu ?? "-");
                comment = "Düşüş trendi bitmiş ,Yükseliş trendi başlamış olabilir." + Environment.NewLine +
                          "Yükseliş trend başlangıcı oldugu için Yükselişler sert olabilir" + Environment.NewLine +
                          "*fiyat düşüyor ,trendyön yükseliyor ise uyumsuzluk oluşur . " + Environment.NewLine +
                          "son yakın dip fiyatı altını görebilir böyle durumda.";
                return true;
            }

            // "BOGA ASIRI ALIS" and "AYI ASIRI SATIS" are not in the direction sets used above, so
            // these rules never compete with the MODELYOK rules.
            if (isLowSayac && IsMode3BogaAsiriAlis(yonText))
            {
                color = Color.FromArgb(220, 70, 70);
                dataLine = string.Format(CultureInfo.CurrentCulture, "Çizgi ve Yönü Değeri: {0} | {1}", FormatTwoDecimals(cizgi), sample.Yonu ?? "-");
                comment = "Fiyatlar aşırı alış bölgesinde, genel olarak fiyatların " + Environment.NewLine +
                          "tepe olduğunu  ifade eder  ve düşüşün başlangıcıdır. " + Environment.NewLine +
                          "Ama yükseliş trendi kuvvetli ise yükselişi sürdürürür." + Environment.NewLine +
                          "Fiyatlar,ilk aşırı alış barı üstünde kalıyorsa yükseliş devam edebilir." + Environment.NewLine +
                          "Yeni alımlar yapılmaz ,pozisyonlar tutululur," + Environment.NewLine +
                          "düşüş başlangıcı ile alış yönündeki pozlar kapatılabilir.";
                return true;
            }

            if (isLowSayac && IsMode3AyiAsiriSatis(yonText))
            {
                color = Color.FromArgb(0, 180, 90);
                dataLine = string.Format(CultureInfo.CurrentCulture, "Çizgi ve Yönü Değeri: {0} | {1}", FormatTwoDecimals(cizgi), sample.Yonu ?? "-");
                comment = "Fiyatlar aşırı satış bölgesinde, genel olarak fiyatların " + Environment.NewLine +
                          "dip olduğunu  ifade eder  ve yükselişin  başlangıcıdır. " + Environment.NewLine +
                          "Ama düşüş trendi kuvvetli ise düşüşü sürdürürür." + Environment.NewLine +
                          "Fiyatlar,ilk aşırı satış barı altında kalıyorsa düşüş devam edebilir." + Environment.NewLine +
                          "Yeni satışlar yapılmaz , pozisyonlar tutululur," + Environment.NewLine +
                          "yükseliş başlangıcı ile satış yönündeki pozlar kapatılabilir.";
                return true;
            }

            return false;
        }

        /// <summary>
        /// The text is tried under the current culture, then the invariant culture, then again
        /// after every comma and dot is removed. NumberStyles.Integer allows no group separators,
        /// so "1.234" fails the first two tries and becomes 1234 on the third. "3,0" becomes 30 in
        /// the same way.
        /// </summary>
        private bool TryParseFlexibleInt(string text, out int value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string normalized = text.Trim();
            if (int.TryParse(normalized, NumberStyles.Integer, CultureInfo.CurrentCulture, out value))
            {
                return true;
            }

            if (int.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                return true;
            }

            normalized = normalized.Replace(",", string.Empty).Replace(".", string.Empty);
            return int.TryParse(normalized, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// The input is expected to be NormalizeMode3ComparisonText output, which is trimmed and
        /// has single spaces. Matching is exact apart from case, and the set includes "BOGA
        /// KARARSIZ".
        /// </summary>
        private static bool IsMode3AyiYon(string yon)
        {
            if (string.IsNullOrWhiteSpace(yon)) return false;
            return string.Equals(yon, "AYI", StringComparison.OrdinalIgnoreCase)
                || string.Equals(yon, "BOGA KARARSIZ", StringComparison.OrdinalIgnoreCase)
                || string.Equals(yon, "YENI AYI", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsMode3BogaYon(string yon)
        {
            if (string.IsNullOrWhiteSpace(yon)) return false;
            return string.Equals(yon, "BOGA", StringComparison.OrdinalIgnoreCase)
                || string.Equals(yon, "AYI KARARSIZ", StringComparison.OrdinalIgnoreCase)
                || string.Equals(yon, "YENI BOGA", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// No null check is needed here: string.Equals returns false for a null value.
        /// </summary>
        private static bool IsMode3BogaAsiriAlis(string yon)
        {
            return string.Equals(yon, "BOGA ASIRI ALIS", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsMode3AyiAsiriSatis(string yon)
        {
            return string.Equals(yon, "AYI ASIRI SATIS", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The trend must be a key from NormalizeMode3TrendKey, which has no spaces, so
        /// BOZULMUSFORMASYON is matched as one token. "AYISTOP" fails here but passes
        /// IsMode3AyiOrStopFormasyonTrend. "AYIX" fails both.
        /// </summary>
        private static bool IsMode3AyiFormasyonTrend(string trend)
        {
            if (string.IsNullOrWhiteSpace(trend)) return false;
            return TrendKeyStartsWith(trend, "AYI")
                && (TrendKeyEquals(trend, "AYI") || TrendKeyContains(trend, "BOZULMUSFORMASYON"));
        }

        private static bool IsMode3AyiOrStopFormasyonTrend(string trend)
        {
            if (string.IsNullOrWhiteSpace(trend)) return false;
            return TrendKeyStartsWith(trend, "AYI")
                && (TrendKeyEquals(trend, "AYI")
                    || TrendKeyContains(trend, "STOP")
                    || TrendKeyContains(trend, "BOZULMUSFORMASYON"));
        }

        private static bool IsMode3BogaFormasyonTrend(string trend)
        {
            if (string.IsNullOrWhiteSpace(trend)) return false;
            return TrendKeyStartsWith(trend, "BOGA")
                && (TrendKeyEquals(trend, "BOGA") || TrendKeyContains(trend, "BOZULMUSFORMASYON"));
        }

        private static bool IsMode3BogaOrStopFormasyonTrend(string trend)
        {
            if (string.IsNullOrWhiteSpace(trend)) return false;
            return TrendKeyStartsWith(trend, "BOGA")
                && (TrendKeyEquals(trend, "BOGA")
                    || TrendKeyContains(trend, "STOP")
                    || TrendKeyContains(trend, "BOZULMUSFORMASYON"));
        }

        /// <summary>
        /// A nullable value takes precedence over the text. When neither yields a number, value is
        /// 0 and the result is false.
        /// </summary>
        private bool TryGetMode3NumericValue(double? numericValue, string text, out double value)
        {
            if (numericValue.HasValue)
            {
                value = numericValue.Value;
                return true;
            }

            if (TryParseDoubleFlexible(text, out value))
            {
                return true;
            }

            value = 0.0d;
            return false;
        }

        /// <summary>
        /// Each character that is not a letter, digit or whitespace becomes a space, and then runs
        /// of spaces are collapsed and the result is trimmed. For example, "AYI/KARARSIZ" becomes
        /// "AYI KARARSIZ". Tabs and newlines are kept as they are, and only space characters are
        /// collapsed.
        /// </summary>
        private string NormalizeMode3ComparisonText(string text)
        {
            string normalized = NormalizeTurkishText(text);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return string.Empty;
            }

            var builder = new System.Text.StringBuilder(normalized.Length);
            foreach (char ch in normalized)
            {
                if (char.IsLetterOrDigit(ch) || char.IsWhiteSpace(ch))
                {
                    builder.Append(ch);
                }
                else
                {
                    builder.Append(' ');
                }
            }

            normalized = builder.ToString();
            // A single Replace pass would leave pairs behind, so the loop repeats until no double
            // space remains. Four spaces become two, then one.
            while (normalized.Contains("  "))
            {
                normalized = normalized.Replace("  ", " ");
            }

            return normalized.Trim();
        }

        /// <summary>
        /// The trend key builds on the comparison text and also drops all whitespace. "AYI - STOP"
        /// becomes "AYI STOP", then "AYISTOP".
        /// </summary>
        private string NormalizeMode3TrendKey(string text)
        {
            string normalized = NormalizeMode3ComparisonText(text);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return string.Empty;
            }

            var builder = new System.Text.StringBuilder(normalized.Length);
            foreach (char ch in normalized)
            {
                if (char.IsLetterOrDigit(ch))
                {
                    builder.Append(ch);
                }
            }

            return builder.ToString();
        }

        private static bool TrendKeyEquals(string trend, string expected)
        {
            return string.Equals(trend, expected, StringComparison.OrdinalIgnoreCase);
        }

        private static bool TrendKeyContains(string trend, string token)
        {
            return !string.IsNullOrWhiteSpace(trend) && trend.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool TrendKeyStartsWith(string trend, string prefix)
        {
            return !string.IsNullOrWhiteSpace(trend) && trend.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        private bool TryParseDoubleFlexible(string text, out double value)
        {
            value = 0.0d;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string normalized = text.Trim();
            // The current culture is tried first without group separators, so a decimal dot is
            // not read as a group separator. NumberStyles.Any accepts group separators, signs and
            // currency symbols and is used in the later attempts.
            if (double.TryParse(normalized, NumberStyles.Float, CultureInfo.CurrentCulture, out value))
            {
                return true;
            }

            // For example, under a culture that uses the dot as its group separator, "12.5" fails
            // the first attempt and parses here as 12.5.
            if (double.TryParse(normalized, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
            {
                return true;
            }

            if (double.TryParse(normalized, NumberStyles.Any, CultureInfo.CurrentCulture, out value))
            {
                return true;
            }

            // After this step every separator is a dot. The next step then turns every dot into a
            // comma, so the last attempt sees commas only.
            normalized = normalized.Replace(',', '.');
            if (double.TryParse(normalized, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
            {
                return true;
            }

            normalized = normalized.Replace('.', ',');
            return double.TryParse(normalized, NumberStyles.Any, CultureInfo.CurrentCulture, out value);
        }

        /// <summary>
        /// A sample counts as having data if any one of the three groups has a field other than
        /// "-". For Cizgi, Model and Yonu, only "-" counts as missing, so null or empty text counts
        /// as present. The Formasyon and GriNokta fields must also be non-blank.
        /// </summary>
        private static bool HasMode3AnalysisData(Mode3TrendYonSample sample)
        {
            if (sample == null) return false;

            bool hasCurve = !string.Equals(sample.Cizgi, "-", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(sample.Model, "-", StringComparison.OrdinalIgnoreCase)
                || !string.Equals(sample.Yonu, "-", StringComparison.OrdinalIgnoreCase);

            // && binds tighter than ||, so each field's two checks form one pair before the pairs
            // are joined with OR.
            bool hasFormation = sample.Formasyon != null
                && (!string.IsNullOrWhiteSpace(sample.Formasyon.FormasyonTrendi) && !string.Equals(sample.Formasyon.FormasyonTrendi, "-", StringComparison.OrdinalIgnoreCase)
                    || !string.IsNullOrWhiteSpace(sample.Formasyon.FormasyonOnayaUzaklik) && !string.Equals(sample.Formasyon.FormasyonOnayaUzaklik, "-", StringComparison.OrdinalIgnoreCase)
                    || !string.IsNullOrWhiteSpace(sample.Formasyon.Hedef1Kalan) && !string.Equals(sample.Formasyon.Hedef1Kalan, "-", StringComparison.OrdinalIgnoreCase)
                    || !string.IsNullOrWhiteSpace(sample.Formasyon.Hedef2Kalan) && !string.Equals(sample.Formasyon.Hedef2Kalan, "-", StringComparison.OrdinalIgnoreCase));

            bool hasGriNokta = sample.GriNokta != null
                && (!string.IsNullOrWhiteSpace(sample.GriNokta.Egim) && !string.Equals(sample.GriNokta.Egim, "-", StringComparison.OrdinalIgnoreCase)
                    || !string.IsNullOrWhiteSpace(sample.GriNokta.EgimSayisi) && !string.Equals(sample.GriNokta.EgimSayisi, "-", StringComparison.OrdinalIgnoreCase)
                    || !string.IsNullOrWhiteSpace(sample.GriNokta.FiyatDurum) && !string.Equals(sample.GriNokta.FiyatDurum, "-", StringComparison.OrdinalIgnoreCase)
                    || !string.IsNullOrWhiteSpace(sample.GriNokta.DegereUzaklik) && !string.Equals(sample.GriNokta.DegereUzaklik, "-", StringComparison.OrdinalIgnoreCase));

            return hasCurve || hasFormation || hasGriNokta;
        }

        /// <summary>
        /// This uses a substring test: a normalized model that contains MODELYOK anywhere has no
        /// commentary, and so do blank text and "-".
        /// </summary>
        private bool HasMode3ModelCommentary(string model)
        {
            if (string.IsNullOrWhiteSpace(model)) return false;

            string normalized = NormalizeTurkishText(model);
            if (string.IsNullOrWhiteSpace(normalized) || normalized == "-")
            {
                return false;
            }

            return normalized.IndexOf("MODELYOK", StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// Each line is written in the box's current ForeColor, with no color of its own.
        /// </summary>
        private void AppendAnalysisBlock(RichTextBox box, IEnumerable<string> lines)
        {
            if (box == null || lines == null) return;
            foreach (var line in lines)
            {
                AppendAnalysisLine(box, line, box.ForeColor);
            }
        }

        /// <summary>
        /// The new text is colored by selecting exactly the appended range. The selection length is
        /// then reset to 0, and the line break is appended after that, outside the colored range.
        /// extraSpacing adds a blank line only when the box already has text, so the first line
        /// never starts with one.
        /// </summary>
        private void AppendAnalysisLine(RichTextBox box, string text, Color color, bool extraSpacing = false)
        {
            if (box == null) return;

            if (extraSpacing && box.TextLength > 0)
            {
                box.AppendText(Environment.NewLine);
            }
            int start = box.TextLength;
            box.AppendText(text ?? string.Empty);
            int length = box.TextLength - start;
            if (length > 0)
            {
                box.Select(start, length);
                box.SelectionColor = color;
                box.SelectionLength = 0;
            }
            box.AppendText(Environment.NewLine);
        }

        private void ClearMode3AnalysisLines()
        {
            // Layout is resumed in finally, so an exception while clearing cannot leave the
            // panel's layout suspended.
            if (_symbolPanelAnalysisLinesPanel == null) return;
            _symbolPanelAnalysisLinesPanel.SuspendLayout();
            try
            {
                _symbolPanelAnalysisLinesPanel.Controls.Clear();
                // The cache is cleared together with the controls. Otherwise a later render could
                // skip lines that match the cache even though their labels are gone.
                _symbolPanelAnalysisLastLines.Clear();
            }
            finally
            {
                _symbolPanelAnalysisLinesPanel.ResumeLayout();
            }
        }

        /// <summary>
        /// Unchanged content is not redrawn. An identical list returns early, though finally still
        /// resumes layout. Otherwise labels are reused by index and created as needed, a label
        /// whose line is unchanged at its index is left alone, extra labels are removed, and the
        /// cache is replaced. An empty or null list clears both the panel and the cache.
        /// </summary>
        private void RenderMode3AnalysisLines(IReadOnlyList<AnalysisTextLine> lines)
        {
            if (_symbolPanelAnalysisLinesPanel == null) return;

            if (lines == null || lines.Count == 0)
            {
                ClearMode3AnalysisLines();
                return;
            }

            _symbolPanelAnalysisLinesPanel.SuspendLayout();
            try
            {
                // A count mismatch alone is enough to force the per-line pass. Equal counts lead
                // to an element-by-element comparison.
                bool sameAsLast = _symbolPanelAnalysisLastLines.Count == lines.Count;
                if (sameAsLast)
                {
                    for (int i = 0; i < lines.Count; i++)
                    {
                        if (!IsSameAnalysisLine(_symbolPanelAnalysisLastLines[i], lines[i]))
                        {
                            sameAsLast = false;
                            break;
                        }
                    }

                    if (sameAsLast)
                    {
                        return;
                    }
                }

                for (int i = 0; i < lines.Count; i++)
                {
                    var line = lines[i];
                    Label label;
                    if (i < _symbolPanelAnalysisLinesPanel.Controls.Count)
                    {
                        label = _symbolPanelAnalysisLinesPanel.Controls[i] as Label;
                    }
                    else
                    {
                        // The width limit is the panel's client width minus 8, but never below
                        // 100; a 60-pixel-wide panel gives 100. A height of 0 leaves the height
                        // unlimited, so long text wraps and grows the label.
                        label = new Label
                        {
                            AutoSize = true,
                            Margin = new Padding(0),
                            Padding = new Padding(0),
                            BackColor = Color.Transparent,
                            MaximumSize = new Size(Math.Max(100, _symbolPanelAnalysisLinesPanel.ClientSize.Width - 8), 0),
                            TextAlign = ContentAlignment.MiddleLeft
                        };
                        _symbolPanelAnalysisLinesPanel.Controls.Add(label);
                    }

                    // A control at this index that is not a Label is skipped and its line is not
                    // shown.
                    if (label == null) continue;

                    // This skip relies on the cache and the panel's controls holding the same
                    // lines at the same indexes. The clear method and the end of this method keep
                    // them that way.
                    if (i < _symbolPanelAnalysisLastLines.Count && IsSameAnalysisLine(_symbolPanelAnalysisLastLines[i], line))
                    {
                        continue;
                    }

                    label.MaximumSize = new Size(Math.Max(100, _symbolPanelAnalysisLinesPanel.ClientSize.Width - 8), 0);
                    // SpacedBefore is rendered as a leading line break inside the label text, not
                    // as a margin.
                    label.Text = line.SpacedBefore
                        ? Environment.NewLine + (line.Text ?? string.Empty)
                        : (line.Text ?? string.Empty);
                    label.ForeColor = line.Color;
                    label.Font = new Font("Segoe UI", 9F, line.Bold ? FontStyle.Bold : FontStyle.Regular);
                    label.Visible = true;
                }

                // Removal runs from the end, so indexes that are still to be removed do not shift.
                for (int i = _symbolPanelAnalysisLinesPanel.Controls.Count - 1; i >= lines.Count; i--)
                {
                    _symbolPanelAnalysisLinesPanel.Controls.RemoveAt(i);
                }

                // The cache stores the same line objects passed in, and later comparisons use them
                // by value through IsSameAnalysisLine.
                _symbolPanelAnalysisLastLines.Clear();
                _symbolPanelAnalysisLastLines.AddRange(lines);
            }
            finally
            {
                _symbolPanelAnalysisLinesPanel.ResumeLayout();
            }
        }

        /// <summary>
        /// Colors are compared by ARGB value, so a named color and an equal FromArgb color count as
        /// the same. Key is compared as well, so lines with the same text but different keys are
        /// redrawn.
        /// </summary>
        private static bool IsSameAnalysisLine(AnalysisTextLine left, AnalysisTextLine right)
        {
            if (ReferenceEquals(left, right)) return true;
            if (left == null || right == null) return false;

            return string.Equals(left.Key, right.Key, StringComparison.Ordinal)
                && string.Equals(left.Text, right.Text, StringComparison.Ordinal)
                && left.Color.ToArgb() == right.Color.ToArgb()
                && left.Bold == right.Bold
                && left.SpacedBefore == right.SpacedBefore;
        }

        /// <summary>
        /// The model text is tested against four substrings in order, and the first hit sets both
        /// the text and the color. If none matches, the result is "-" with the theme color. These
        /// tests keep the spaces inside each phrase, unlike the MODELYOK checks.
        /// </summary>
        private string ResolveMode3ModelCommentary(string model, out Color color)
        {
            string normalized = NormalizeTurkishText(model);
            color = GetForeColorForTheme();

            if (normalized.Contains("BOGA DEVAM TRENDI"))
            {
                color = Color.FromArgb(0, 180, 90);
                return "Son Yükseliş Dalgasının Devamı olan yeni yükseliş dalgası olabilir ." + Environment.NewLine +
                       "Fiyatlar T1 noktasının üstüne geçip tekrar düşebilir yada" + Environment.NewLine +
                       "Fiyatlar T1 üzerinde yükseliş trendi devam edebilir.";
            }

            if (normalized.Contains("AYI DEVAM TRENDI"))
            {
                color = Color.FromArgb(220, 70, 70);
                return "Son Düşüş Dalgasının Devamı olan yeni düşüş dalgası olabilir ." + Environment.NewLine +
                       "Fiyatlar D1 noktasının altına inip tekrar yükselebilir yada" + Environment.NewLine +
                       "Fiyatlar D1 altında ise düşüş trendi devam edebilir.";
            }

            if (normalized.Contains("AYI UZAMIS YUKSELIS"))
            {
                color = Color.FromArgb(220, 70, 70);
                return "Arka arkaya oluşmuş yükseliş dalgasından sonra" + Environment.NewLine +
                       "yeni bir düşüş dalgası başlayabilir" + Environment.NewLine +
                       "yada yükselişin düzeltme düşüş dalgası olabilir." + Environment.NewLine +
                       "Düşüş için ufak satışlar başlanabilir";
            }

            if (normalized.Contains("BOGA UZAMIS DUSUS"))
            {
                color = Color.FromArgb(0, 180, 90);
                return "Arka arkaya oluşmuş düşüş dalgasından sonra" + Environment.NewLine +
                       "yeni bir yükseliş dalgası başlayabilir" + Environment.NewLine +
                       "yada düşüşün düzeltme yükseliş dalgası olabilir." + Environment.NewLine +
                       "Yükseliş için ufak  alımlar  başlanabilir";
            }

            return "-";
        }
    }
}
