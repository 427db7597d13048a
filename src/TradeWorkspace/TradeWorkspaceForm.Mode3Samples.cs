/*
 * Builds per-bar samples from a TradeWorkspaceSnapshot: trend-direction values, six Ftrend series,
 * formasyon data and the latest pivot 1453 bar. Each value is stored as display text, with "-"
 * when missing, and most numeric ones also as a nullable double. BuildMode3TrendYonSample is the
 * entry point and calls the Ftrend series, formasyon and pivot builders, passing them one index
 * clamped to zero or above. The rest of the file builds a preview of scan candidates per market,
 * picks the periods to scan from the period combo box, and renders a formasyon sample as debug
 * text filtered by the checked criteria.
 */
using ideal.Indikatorler;
using ideal.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;

namespace ideal.TradeWorkspace
{
    public sealed partial class TradeWorkspaceForm : Form
    {
        /// <summary>
        /// Output layout: one "market -&gt; N sembol" line per market, a blank line, the total, up
        /// to maxItems resolved symbols (or "-"), "..." when the raw total exceeds maxItems, a
        /// blank line and the period list. Example: market A has 3 raw symbols, market B has 4, and
        /// maxItems is 5. The total is 7, the preview holds A's three plus B's first two resolvable
        /// symbols, and "..." follows.
        /// </summary>
        private string BuildMode3ScanCandidatesPreviewText(IEnumerable<string> markets, IEnumerable<string> periods, int maxItems)
        {
            var lines = new List<string>();
            var symbols = new List<string>();
            int totalCandidates = 0;

            // A null market sequence is treated as empty, so the text still contains the total of
            // 0, "-" and the period line.
            foreach (string market in markets ?? Array.Empty<string>())
            {
                string[] rawSymbols = GetMode3ScanRawSymbolsForMarket(market);
                // The total counts raw symbols before resolution, so symbols that
                // ResolveFullSymbolForMarket turns into blanks still raise the total and can
                // trigger the "..." line.
                totalCandidates += rawSymbols.Length;
                lines.Add($"{GetMarketTabDisplayText(market)} -> {rawSymbols.Length} sembol");

                foreach (string rawSymbol in rawSymbols)
                {
                    // Every raw symbol is resolved even after the preview cap is reached; only the
                    // adding stops.
                    string fullSymbol = ResolveFullSymbolForMarket(market, rawSymbol);
                    if (string.IsNullOrWhiteSpace(fullSymbol))
                        continue;

                    // With maxItems zero or negative nothing is collected and the preview shows
                    // "-".
                    if (symbols.Count < maxItems)
                        symbols.Add(fullSymbol);
                }
            }

            lines.Add(string.Empty);
            lines.Add($"Toplam aday sembol: {totalCandidates}");
            lines.Add("Önizleme sembolleri:");
            if (symbols.Count == 0)
            {
                lines.Add("-");
            }
            else
            {
                // The collected symbols go in as a single entry joined by newlines, so each symbol
                // still appears on its own line in the final text.
                lines.Add(string.Join(Environment.NewLine, symbols));
                // The comparison uses the raw total, not the number of resolved symbols.
                if (totalCandidates > maxItems)
                    lines.Add("...");
            }

            lines.Add(string.Empty);
            // Null periods produce the label with nothing after it.
            lines.Add("Periyotlar: " + string.Join(", ", periods ?? Array.Empty<string>()));
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Market names are compared case-insensitively. "STAR" reads the favourites and "TAKIP"
        /// reads the Sembol of each tracked item. Both lists drop blanks and duplicates,
        /// case-insensitively. Any other market is passed through GetAllHisseSembolleriForMarket
        /// without filtering, and a null from any source becomes an empty array.
        /// </summary>
        private string[] GetMode3ScanRawSymbolsForMarket(string market)
        {
            if (string.Equals(market, "STAR", StringComparison.OrdinalIgnoreCase))
                return SembolFavoriServisi.Favoriler?.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray() ?? Array.Empty<string>();

            if (string.Equals(market, "TAKIP", StringComparison.OrdinalIgnoreCase))
                return TakipServisi.TakipEdilenler?.Where(x => x != null && !string.IsNullOrWhiteSpace(x.Sembol)).Select(x => x.Sembol).Distinct(StringComparer.OrdinalIgnoreCase).ToArray() ?? Array.Empty<string>();

            return GetAllHisseSembolleriForMarket(market) ?? Array.Empty<string>();
        }

        /// <summary>
        /// Returns the combo box items as trimmed strings, with blanks and case-insensitive
        /// duplicates removed, in their first-seen order. The fixed default list is used when the
        /// combo is missing, has no items, or yields no usable entry. Example: items " 5", "5",
        /// "G", "" give ["5", "G"].
        /// </summary>
        private IEnumerable<string> GetMode3SimilarityPeriods()
        {
            if (_cmbPeriyot == null || _cmbPeriyot.Items.Count == 0)
                return new[] { "1", "5", "60", "G" };

            var list = new List<string>();
            foreach (object item in _cmbPeriyot.Items)
            {
                string period = Convert.ToString(item)?.Trim();
                if (!string.IsNullOrWhiteSpace(period) && !list.Any(x => string.Equals(x, period, StringComparison.OrdinalIgnoreCase)))
                    list.Add(period);
            }

            return list.Count > 0 ? list : new[] { "1", "5", "60", "G" };
        }

        /// <summary>
        /// Returns null when the snapshot or its TrendYon data is missing, even if Ftrend data
        /// exists. Each TrendYon list is read at the clamped index only when it is long enough;
        /// otherwise the text is "-" and the numeric value null. A null Ftrend passes null lists to
        /// the series builder, which then fills every field with "-". The symbol is used only for
        /// the pivot sample, and the snapshot itself is kept on the result.
        /// </summary>
        private Mode3TrendYonSample BuildMode3TrendYonSample(TradeWorkspaceSnapshot snapshot, int index, string symbol = null)
        {
            if (snapshot == null || snapshot.TrendYon == null)
                return null;

            // Negative indices read the first bar, e.g. -3 becomes 0.
            int safeIndex = Math.Max(0, index);
            return new Mode3TrendYonSample
            {
                Cizgi = snapshot.TrendYon.cc != null && snapshot.TrendYon.cc.Count > safeIndex ? FormatTwoDecimals(snapshot.TrendYon.cc[safeIndex]) : "-",
                CizgiValue = snapshot.TrendYon.cc != null && snapshot.TrendYon.cc.Count > safeIndex ? Convert.ToDouble(snapshot.TrendYon.cc[safeIndex], CultureInfo.InvariantCulture) : (double?)null,
                Histogram = snapshot.TrendYon.hh != null && snapshot.TrendYon.hh.Count > safeIndex ? FormatTwoDecimals(snapshot.TrendYon.hh[safeIndex]) : "-",
                HistogramValue = snapshot.TrendYon.hh != null && snapshot.TrendYon.hh.Count > safeIndex ? Convert.ToDouble(snapshot.TrendYon.hh[safeIndex], CultureInfo.InvariantCulture) : (double?)null,
                Yonu = snapshot.TrendYon.trendyonnedir != null && snapshot.TrendYon.trendyonnedir.Count > safeIndex ? (snapshot.TrendYon.trendyonnedir[safeIndex] ?? "-") : "-",
                Sayac = snapshot.TrendYon.sayac != null && snapshot.TrendYon.sayac.Count > safeIndex ? snapshot.TrendYon.sayac[safeIndex].ToString(CultureInfo.CurrentCulture) : "-",
                Model = snapshot.TrendYon.modeller != null && snapshot.TrendYon.modeller.Count > safeIndex ? (snapshot.TrendYon.modeller[safeIndex] ?? "-") : "-",
                GriCizgi = BuildMode3FtrendSeriesSample(snapshot.Ftrend?.GriCizgi, snapshot.Ftrend?.FiyatGriCizgiDurum, snapshot.Ftrend?.FiyatGriCizgiYuzdeUzaklik, snapshot.Ftrend?.GriCizgiEgim, snapshot.Ftrend?.GriCizgiEgimSayac, safeIndex),
                GriNokta = BuildMode3FtrendSeriesSample(snapshot.Ftrend?.GriNokta, snapshot.Ftrend?.FiyatGriNoktaDurum, snapshot.Ftrend?.FiyatGriNoktaYuzdeUzaklik, snapshot.Ftrend?.GriNoktaEgim, snapshot.Ftrend?.GriNoktaEgimSayac, safeIndex),
                FusyaCizgi = BuildMode3FtrendSeriesSample(snapshot.Ftrend?.FusyaCizgi, snapshot.Ftrend?.FiyatFusyaCizgiDurum, snapshot.Ftrend?.FiyatFusyaCizgiYuzdeUzaklik, snapshot.Ftrend?.FusyaCizgiEgim, snapshot.Ftrend?.FusyaCizgiEgimSayac, safeIndex),
                FusyaNokta = BuildMode3FtrendSeriesSample(snapshot.Ftrend?.FusyaNokta, snapshot.Ftrend?.FiyatFusyaNoktaDurum, snapshot.Ftrend?.FiyatFusyaNoktaYuzdeUzaklik, snapshot.Ftrend?.FusyaNoktaEgim, snapshot.Ftrend?.FusyaNoktaEgimSayac, safeIndex),
                TurkuazCizgi = BuildMode3FtrendSeriesSample(snapshot.Ftrend?.TurkuazCizgi, snapshot.Ftrend?.FiyatTurkuazCizgiDurum, snapshot.Ftrend?.FiyatTurkuazCizgiYuzdeUzaklik, snapshot.Ftrend?.TurkuazCizgiEgim, snapshot.Ftrend?.TurkuazCizgiEgimSayac, safeIndex),
                TurkuazNokta = BuildMode3FtrendSeriesSample(snapshot.Ftrend?.TurkuazNokta, snapshot.Ftrend?.FiyatTurkuazNoktaDurum, snapshot.Ftrend?.FiyatTurkuazNoktaYuzdeUzaklik, snapshot.Ftrend?.TurkuazNoktaEgim, snapshot.Ftrend?.TurkuazNoktaEgimSayac, safeIndex),
                Formasyon = BuildMode3FormasyonSample(snapshot, safeIndex),
                Pivot1453 = BuildMode3Pivot1453Sample(snapshot, symbol),
                Snapshot = snapshot
            };
        }

        /// <summary>
        /// The bar index is not used here: the sample always describes the last SonBarBilgileri
        /// entry returned by CreatePivot1453InfoForSelectedBar for the given symbol. The result is
        /// null when there is no snapshot, no pivot data, no info or no entries. Text fields fall
        /// back to "-". Numeric fields are always formatted and converted with the invariant
        /// culture, so they never show "-".
        /// </summary>
        private Mode3Pivot1453Sample BuildMode3Pivot1453Sample(TradeWorkspaceSnapshot snapshot, string symbol)
        {
            if (snapshot == null || snapshot.Pivot1453 == null)
                return null;

            // The symbol is passed on unchanged and may be null, since BuildMode3TrendYonSample
            // defaults it.
            Pivot1453Verileri pivotInfo = CreatePivot1453InfoForSelectedBar(snapshot.Pivot1453, symbol);
            // The final element is taken as the bar the sample describes.
            PivotSonBarBilgi sonBar = pivotInfo != null && pivotInfo.SonBarBilgileri != null && pivotInfo.SonBarBilgileri.Count > 0
                ? pivotInfo.SonBarBilgileri.Last()
                : null;

            if (sonBar == null)
                return null;

            return new Mode3Pivot1453Sample
            {
                Durum = sonBar.Durum ?? "-",
                KacBarOldu = sonBar.KacBarOldu,
                Seviye1Uzaklik = FormatTwoDecimals(sonBar.Seviye1Uzaklik),
                Seviye1UzaklikValue = Convert.ToDouble(sonBar.Seviye1Uzaklik, CultureInfo.InvariantCulture),
                HangiSeviye = sonBar.HangiSeviye ?? "-",
                AnaSeviyeAltUzaklik = FormatTwoDecimals(sonBar.AnaSeviyeAltUzaklik),
                AnaSeviyeAltUzaklikValue = Convert.ToDouble(sonBar.AnaSeviyeAltUzaklik, CultureInfo.InvariantCulture),
                AnaSeviyeUstUzaklik = FormatTwoDecimals(sonBar.AnaSeviyeUstUzaklik),
                AnaSeviyeUstUzaklikValue = Convert.ToDouble(sonBar.AnaSeviyeUstUzaklik, CultureInfo.InvariantCulture),
                PivotBreak = sonBar.PivotBreak ?? "-",
                EMA60 = FormatTwoDecimals(sonBar.EMA60),
                EMA60Value = Convert.ToDouble(sonBar.EMA60, CultureInfo.InvariantCulture),
                EMA360 = FormatTwoDecimals(sonBar.EMA360),
                EMA360Value = Convert.ToDouble(sonBar.EMA360, CultureInfo.InvariantCulture),
                AraSeviyeler = sonBar.AraSeviyeler ?? "-",
                AraSeviyeAltUzaklik = FormatTwoDecimals(sonBar.AraSeviyeAltUzaklik),
                AraSeviyeAltUzaklikValue = Convert.ToDouble(sonBar.AraSeviyeAltUzaklik, CultureInfo.InvariantCulture),
                AraSeviyeUstUzaklik = FormatTwoDecimals(sonBar.AraSeviyeUstUzaklik),
                AraSeviyeUstUzaklikValue = Convert.ToDouble(sonBar.AraSeviyeUstUzaklik, CultureInfo.InvariantCulture),
                PivotPrim = FormatTwoDecimals(sonBar.PivotPrim),
                PivotPrimValue = Convert.ToDouble(sonBar.PivotPrim, CultureInfo.InvariantCulture)
            };
        }

        /// <summary>
        /// Returns null when the snapshot or its Formasyon data is missing. Per-bar lists are read
        /// at the clamped index. The trend blocks, zigzag fields and Fibonacci entry come from
        /// whole-series lists, and the RSI divergence is the latest entry at or before the index.
        /// </summary>
        private Mode3FormasyonSample BuildMode3FormasyonSample(TradeWorkspaceSnapshot snapshot, int index)
        {
            if (snapshot == null || snapshot.Formasyon == null)
                return null;

            int safeIndex = Math.Max(0, index);
            FpivotVerileri source = snapshot.Formasyon;
            // The key comparison ignores case and keys are trimmed, so " ab" and "AB" share one
            // slot and the later trend entry overwrites the earlier one.
            var trendMap = new Dictionary<string, Mode3TrendBlockSample>(StringComparer.OrdinalIgnoreCase);

            if (source.TrendBilgileri != null)
            {
                // Null trends and trends with a blank Kod are skipped, so they never get a block.
                foreach (TrendBilgi trend in source.TrendBilgileri.Where(x => x != null && !string.IsNullOrWhiteSpace(x.Kod)))
                {
                    string code = trend.Kod.Trim();
                    trendMap[code] = new Mode3TrendBlockSample
                    {
                        Kod = code,
                        Egim = trend.Egim ?? "-",
                        EgimAci = FormatTwoDecimals(trend.EgimAci),
                        EgimAciValue = Convert.ToDouble(trend.EgimAci, CultureInfo.InvariantCulture),
                        Konum = trend.Konum ?? "-",
                        Uzaklik = FormatTwoDecimals(trend.UzaklikYuzde),
                        UzaklikValue = Convert.ToDouble(trend.UzaklikYuzde, CultureInfo.InvariantCulture)
                    };
                }
            }

            // Zigzag fields always come from the last FormasyonBilgi entry, whatever index is
            // requested.
            FormasyonBilgi formasyonBilgi = source.FormasyonBilgileri != null && source.FormasyonBilgileri.Count > 0
                ? source.FormasyonBilgileri[source.FormasyonBilgileri.Count - 1]
                : null;

            RsiBilgi rsiBilgi = null;
            if (source.RsiBilgileri != null)
            {
                // The list is scanned from the end, so the result is the last entry in list order
                // that has a non-blank RsiPuNu and a bar number not past the index. Entries beyond
                // the index are skipped rather than stopping the scan.
                for (int i = source.RsiBilgileri.Count - 1; i >= 0; i--)
                {
                    RsiBilgi rsi = source.RsiBilgileri[i];
                    if (rsi == null || string.IsNullOrWhiteSpace(rsi.RsiPuNu))
                        continue;

                    if (rsi.RsiPuNuBarNo <= safeIndex)
                    {
                        rsiBilgi = rsi;
                        break;
                    }
                }
            }

            // A negative bar number is clamped to 0. A bar number of 0 leaves the counter null, so
            // it shows as "-".
            int? rsiPuNuBarNo = rsiBilgi == null ? (int?)null : Math.Max(0, rsiBilgi.RsiPuNuBarNo);
            int? rsiUyumsuzlukSayisi = null;
            if (rsiPuNuBarNo.HasValue && rsiPuNuBarNo.Value > 0)
            {
                // The counter counts bars inclusively from the divergence bar to the index.
                // Example: index 120 and divergence bar 100 give 120 - 100 + 1 = 21.
                int hesaplanan = safeIndex - rsiPuNuBarNo.Value + 1;
                if (hesaplanan > 0)
                    rsiUyumsuzlukSayisi = hesaplanan;
            }

            // Each per-index list yields "-" and a null value when it is null or too short.
            // KalanHareketliAlan and KalanHareketliAlan2 fill Hedef1Kalan and Hedef2Kalan, while
            // KalanHareketliAlan3 and KalanHareketliAlan4 fill Hedef1Uzaklik and Hedef2Uzaklik.
            // Fibonacci is the last list entry, or null when there is none.
            return new Mode3FormasyonSample
            {
                Index = safeIndex,
                FormasyonTrendi = source.FormasyonTrendi != null && source.FormasyonTrendi.Count > safeIndex ? (source.FormasyonTrendi[safeIndex] ?? "-") : "-",
                FormasyonOnayBarSayisi = source.FormasyonOnayBarSayisi != null && source.FormasyonOnayBarSayisi.Count > safeIndex ? source.FormasyonOnayBarSayisi[safeIndex].ToString(CultureInfo.CurrentCulture) : "-",
                FormasyonOnayaUzaklik = source.FormasyonOnayaUzaklik != null && source.FormasyonOnayaUzaklik.Count > safeIndex ? FormatTwoDecimals(source.FormasyonOnayaUzaklik[safeIndex]) : "-",
                FormasyonOnayaUzaklikValue = source.FormasyonOnayaUzaklik != null && source.FormasyonOnayaUzaklik.Count > safeIndex
                    ? Convert.ToDouble(source.FormasyonOnayaUzaklik[safeIndex], CultureInfo.InvariantCulture)
                    : (double?)null,
                HareketlilikOrtalamasi1 = source.HareketlilikOrtalamasi != null && source.HareketlilikOrtalamasi.Count > safeIndex ? FormatTwoDecimals(source.HareketlilikOrtalamasi[safeIndex]) : "-",
                HareketlilikOrtalamasi1Value = source.HareketlilikOrtalamasi != null && source.HareketlilikOrtalamasi.Count > safeIndex
                    ? Convert.ToDouble(source.HareketlilikOrtalamasi[safeIndex], CultureInfo.InvariantCulture)
                    : (double?)null,
                HareketlilikOrtalamasi2 = source.HareketlilikOrtalamasi2 != null && source.HareketlilikOrtalamasi2.Count > safeIndex ? FormatTwoDecimals(source.HareketlilikOrtalamasi2[safeIndex]) : "-",
                HareketlilikOrtalamasi2Value = source.HareketlilikOrtalamasi2 != null && source.HareketlilikOrtalamasi2.Count > safeIndex
                    ? Convert.ToDouble(source.HareketlilikOrtalamasi2[safeIndex], CultureInfo.InvariantCulture)
                    : (double?)null,
                Hedef1Kalan = source.KalanHareketliAlan != null && source.KalanHareketliAlan.Count > safeIndex ? FormatTwoDecimals(source.KalanHareketliAlan[safeIndex]) : "-",
                Hedef1KalanValue = source.KalanHareketliAlan != null && source.KalanHareketliAlan.Count > safeIndex
                    ? Convert.ToDouble(source.KalanHareketliAlan[safeIndex], CultureInfo.InvariantCulture)
                    : (double?)null,
                Hedef2Kalan = source.KalanHareketliAlan2 != null && source.KalanHareketliAlan2.Count > safeIndex ? FormatTwoDecimals(source.KalanHareketliAlan2[safeIndex]) : "-",
                Hedef2KalanValue = source.KalanHareketliAlan2 != null && source.KalanHareketliAlan2.Count > safeIndex
                    ? Convert.ToDouble(source.KalanHareketliAlan2[safeIndex], CultureInfo.InvariantCulture)
                    : (double?)null,
                Hedef1Uzaklik = source.KalanHareketliAlan3 != null && source.KalanHareketliAlan3.Count > safeIndex ? FormatTwoDecimals(source.KalanHareketliAlan3[safeIndex]) : "-",
                Hedef1UzaklikValue = source.KalanHareketliAlan3 != null && source.KalanHareketliAlan3.Count > safeIndex
                    ? Convert.ToDouble(source.KalanHareketliAlan3[safeIndex], CultureInfo.InvariantCulture)
                    : (double?)null,
                Hedef2Uzaklik = source.KalanHareketliAlan4 != null && source.KalanHareketliAlan4.Count > safeIndex ? FormatTwoDecimals(source.KalanHareketliAlan4[safeIndex]) : "-",
                Hedef2UzaklikValue = source.KalanHareketliAlan4 != null && source.KalanHareketliAlan4.Count > safeIndex
                    ? Convert.ToDouble(source.KalanHareketliAlan4[safeIndex], CultureInfo.InvariantCulture)
                    : (double?)null,
                Zigzag3 = formasyonBilgi != null && !string.IsNullOrWhiteSpace(formasyonBilgi.Zigzag3) ? formasyonBilgi.Zigzag3 : "-",
                Zigzag4 = formasyonBilgi != null && !string.IsNullOrWhiteSpace(formasyonBilgi.Zigzag4) ? formasyonBilgi.Zigzag4 : "-",
                Zigzag5 = formasyonBilgi != null && !string.IsNullOrWhiteSpace(formasyonBilgi.Zigzag5) ? formasyonBilgi.Zigzag5 : "-",
                Zigzag5No = formasyonBilgi != null && !string.IsNullOrWhiteSpace(formasyonBilgi.Zigzag5No) ? formasyonBilgi.Zigzag5No : "-",
                RsiUyumsuzluk = rsiBilgi != null && !string.IsNullOrWhiteSpace(rsiBilgi.RsiPuNu) ? rsiBilgi.RsiPuNu : "-",
                RsiUyumsuzlukBarNo = rsiUyumsuzlukSayisi?.ToString(CultureInfo.CurrentCulture) ?? "-",
                RsiUyumsuzlukBarNoValue = rsiUyumsuzlukSayisi,
                TrendBlocksByCode = trendMap,
                Fibonacci = source.FibonacciBilgileri != null && source.FibonacciBilgileri.Count > 0 ? source.FibonacciBilgileri[source.FibonacciBilgileri.Count - 1] : null
            };
        }


        /// <summary>
        /// The five lists are parallel series read at the same clamped index, each checked on its
        /// own. A list that is null or shorter than the index blanks only its own field, with "-"
        /// text and a null value. Deger's text comes from FormatTwoDecimalsOrDash, and its numeric
        /// value uses the same bounds check.
        /// </summary>
        private Mode3FtrendSeriesSample BuildMode3FtrendSeriesSample(List<float> values, List<string> status, List<float> distances, List<string> egim, List<int> egimSayac, int index)
        {
            int safeIndex = Math.Max(0, index);
            return new Mode3FtrendSeriesSample
            {
                Deger = FormatTwoDecimalsOrDash(values, safeIndex),
                DegerValue = values == null || values.Count <= safeIndex ? (double?)null : Convert.ToDouble(values[safeIndex], CultureInfo.InvariantCulture),
                FiyatDurum = status != null && status.Count > safeIndex ? (status[safeIndex] ?? "-") : "-",
                DegereUzaklik = distances != null && distances.Count > safeIndex ? FormatTwoDecimals(distances[safeIndex]) : "-",
                DegereUzaklikValue = distances == null || distances.Count <= safeIndex ? (double?)null : Convert.ToDouble(distances[safeIndex], CultureInfo.InvariantCulture),
                Egim = egim != null && egim.Count > safeIndex ? (egim[safeIndex] ?? "-") : "-",
                EgimSayisi = egimSayac != null && egimSayac.Count > safeIndex ? egimSayac[safeIndex].ToString(CultureInfo.CurrentCulture) : "-"
            };
        }

        /// <summary>
        /// Returns an empty string for a null sample. Otherwise it starts with a header, adds one
        /// indented line per checked criterion, and then appends the trend and Fibonacci sections,
        /// each after a blank line, when they produce text.
        /// </summary>
        private string BuildMode3FormasyonDebugText(Mode3FormasyonSample sample)
        {
            if (sample == null)
                return string.Empty;

            var lines = new List<string>();
            // When the tolerance control has not been created, a tolerance of 0 is passed to the
            // formatter.
            decimal distanceTolerance = _mode3DistanceToleranceUpDown != null ? _mode3DistanceToleranceUpDown.Value : 0m;

            lines.Add("Formasyon bilgileri:");
            // Unchecked criteria are left out entirely rather than printed as "-", so the visible
            // lines depend on the current selection.
            if (IsMode3FormasyonCriterionChecked("Formasyon_FormasyonTrendi")) lines.Add("  FormasyonTrendi: " + sample.FormasyonTrendi);
            if (IsMode3FormasyonCriterionChecked("Formasyon_FormasyonOnayBarSayisi")) lines.Add("  Formasyon Onay Bar Sayısı: " + sample.FormasyonOnayBarSayisi);
            // Only the distance, average and target values go through the tolerance formatter;
            // trend, counter, zigzag and RSI text are printed as stored.
            if (IsMode3FormasyonCriterionChecked("Formasyon_FormasyonOnayaUzaklik")) lines.Add("  Formasyon Onaya Uzaklık: " + FormatMode3DebugNumericWithTolerance(sample.FormasyonOnayaUzaklik, distanceTolerance));
            if (IsMode3FormasyonCriterionChecked("Formasyon_HareketlilikOrtalamasi1")) lines.Add("  Hareketlilik Ortalaması_1: " + FormatMode3DebugNumericWithTolerance(sample.HareketlilikOrtalamasi1, distanceTolerance));
            if (IsMode3FormasyonCriterionChecked("Formasyon_HareketlilikOrtalamasi2")) lines.Add("  Hareketlilik Ortalaması_2: " + FormatMode3DebugNumericWithTolerance(sample.HareketlilikOrtalamasi2, distanceTolerance));
            if (IsMode3FormasyonCriterionChecked("Formasyon_Hedef1Kalan")) lines.Add("  Hedef_1 Kalan: " + FormatMode3DebugNumericWithTolerance(sample.Hedef1Kalan, distanceTolerance));
            if (IsMode3FormasyonCriterionChecked("Formasyon_Hedef2Kalan")) lines.Add("  Hedef_2 Kalan: " + FormatMode3DebugNumericWithTolerance(sample.Hedef2Kalan, distanceTolerance));
            if (IsMode3FormasyonCriterionChecked("Formasyon_Hedef1Uzaklik")) lines.Add("  Hedef_1 Uzaklık: " + FormatMode3DebugNumericWithTolerance(sample.Hedef1Uzaklik, distanceTolerance));
            if (IsMode3FormasyonCriterionChecked("Formasyon_Hedef2Uzaklik")) lines.Add("  Hedef_2 Uzaklık: " + FormatMode3DebugNumericWithTolerance(sample.Hedef2Uzaklik, distanceTolerance));
            if (IsMode3FormasyonCriterionChecked("Formasyon_Zigzag3")) lines.Add("  3 ZigZag: " + sample.Zigzag3);
            if (IsMode3FormasyonCriterionChecked("Formasyon_Zigzag4")) lines.Add("  4 ZigZag: " + sample.Zigzag4);
            if (IsMode3FormasyonCriterionChecked("Formasyon_Zigzag5")) lines.Add("  5 ZigZag: " + sample.Zigzag5);
            if (IsMode3FormasyonCriterionChecked("Formasyon_Zigzag5No")) lines.Add("  5 ZigZagNo: " + sample.Zigzag5No);
            if (IsMode3FormasyonCriterionChecked("Formasyon_RsiUyumsuzluk")) lines.Add("  RSI Uyumsuzluk: " + sample.RsiUyumsuzluk);
            if (IsMode3FormasyonCriterionChecked("Formasyon_RsiUyumsuzlukBarNo")) lines.Add("  RSI Sayaç: " + sample.RsiUyumsuzlukBarNo);

            // The trend and Fibonacci sections are built from the same sample, and whitespace-only
            // results are dropped so no stray blank line is added.
            string trendText = BuildMode3FormasyonTrendDebugText(sample);
            if (!string.IsNullOrWhiteSpace(trendText))
            {
                lines.Add(string.Empty);
                lines.Add(trendText);
            }

            string fiboText = BuildMode3FormasyonFiboDebugText(sample);
            if (!string.IsNullOrWhiteSpace(fiboText))
            {
                lines.Add(string.Empty);
                lines.Add(fiboText);
            }

            // A count of one means only the header was added, i.e. nothing was checked and both
            // sections were empty, so the result is an empty string instead of a lone header.
            return lines.Count <= 1 ? string.Empty : string.Join(Environment.NewLine, lines);
        }
    }
}
