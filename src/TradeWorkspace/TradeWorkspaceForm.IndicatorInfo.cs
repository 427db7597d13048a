/*
 * Fills the indicator info list view with the snapshot's values at the hovered bar, under the
 * group headers Seçili Bar, TrendYon, Ftrend, Formasyon ve Trendler Bilgileri and Pivot1453. Every
 * row goes through an add-or-update call with a fixed string key, and each key and group header
 * written in a pass is recorded in a case-insensitive set. Once every layer has been processed,
 * both sets are handed to the removal helpers, which run against what was written in this pass.
 * The snapshot's layer flags decide which sections are filled, and the current Ftrend settings
 * decide which Ftrend line and dot blocks appear. The work runs between BeginUpdate and EndUpdate,
 * and the list's top visible index is read before and restored after, so the scroll position is
 * carried across the rebuild.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ideal.TradeWorkspace
{
    public sealed partial class TradeWorkspaceForm : Form
    {
            /// <summary>
            /// Rebuilds the info rows for one hover position. It reads the snapshot, the Ftrend
            /// settings and the form fields _indicatorInfoList and _indicatorInfoAutoRefreshPaused,
            /// and writes _indicatorInfoLastHoverIndex. Rows are written in a fixed order: hover
            /// rows first, then Formasyon, TrendYon, Ftrend and Pivot1453. Pruning happens last.
            /// That order matters because a row counts as kept only if its key was added to
            /// touchedRowKeys earlier in this same call.
            /// </summary>
            private void ApplyDepthIndicatorInfo(TradeWorkspaceSnapshot snapshot, int hoverIndex, string symbol, string periyot)
            {
                // With no list to fill, no snapshot, or no chart data in the snapshot, nothing is
                // written. The list is left exactly as the previous call left it, and the stored
                // hover index is not changed either.
                if (_indicatorInfoList == null || snapshot == null || snapshot.Grafik == null)
                {
                    return;
                }

                // While auto refresh is paused, the call returns before the hover index is stored.
                // The list keeps its current rows, and _indicatorInfoLastHoverIndex keeps the last
                // index that was actually rendered rather than the newest hover position.
                if (_indicatorInfoAutoRefreshPaused)
                {
                    return;
                }

                // The hover index is stored only after both early returns, so it always names the
                // bar the list was last filled from. It holds the raw index, not the clamped
                // safeIndex computed below.
                _indicatorInfoLastHoverIndex = hoverIndex;
                // The top visible item is read before BeginUpdate and before any rows are added or
                // removed. The finally block restores it after EndUpdate, so the view does not
                // jump back to the first row on every hover.
                var topIndex = GetListViewTopIndex(_indicatorInfoList);
                // Both sets use OrdinalIgnoreCase. Two headers or keys that differ only in letter
                // case therefore count as the same entry when the sets are handed to the pruning
                // calls at the end.
                var touchedGroupHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var touchedRowKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // BeginUpdate stops the list from repainting while dozens of rows are written. The
                // matching EndUpdate sits in the finally block, so painting resumes even if a row
                // write throws part way through.
                _indicatorInfoList.BeginUpdate();
                try
                {
                    // The hover index is clamped into 0..BarSayisi-1. For example, with BarSayisi
                    // 100, a hover index of 150 becomes 99 and -5 becomes 0. With BarSayisi 0,
                    // Math.Min gives -1 and Math.Max lifts that to 0. Every series lookup below
                    // still checks Count > safeIndex, so an empty or short series shows "-"
                    // instead of throwing.
                    var safeIndex = Math.Max(0, Math.Min(hoverIndex, snapshot.Grafik.BarSayisi - 1));
                    // All five groups are ensured on every call, including Ftrend when all of its
                    // blocks are off. Whether a group is kept is decided later by whether its
                    // header was added to touchedGroupHeaders, not by whether it was ensured here.
                    var hoverGroup = EnsureIndicatorGroup("Seçili Bar");
                    var groupTrend = EnsureIndicatorGroup("TrendYon");
                    var groupFtrend = EnsureIndicatorGroup("Ftrend");
                    var groupFormasyon = EnsureIndicatorGroup("Formasyon ve Trendler Bilgileri");
                    // When the settings store has no current value, a default settings object is
                    // built. That keeps every flag read below away from a null reference.
                    var groupPivot = EnsureIndicatorGroup("Pivot1453");var ftrendSettings = TradeWorkspaceFtrendSettingsStore.Current ?? TradeWorkspaceFtrendSettings.CreateDefault();
                    // True when at least one of the six Ftrend line or dot toggles is on. Only
                    // this value decides whether the Ftrend header is marked touched. It does not
                    // depend on whether the snapshot actually carries the Ftrend layer.
                    var ftrendAnyGroupEnabled = ftrendSettings.GriCizgiAcik
                        || ftrendSettings.FusyaCizgiAcik
                        || ftrendSettings.TurkuazCizgiAcik
                        || ftrendSettings.GriNoktaAcik
                        || ftrendSettings.FusyaNoktaAcik
                        || ftrendSettings.TurkuazNoktaAcik;
                    // The hover, TrendYon, Formasyon and Pivot1453 headers are marked touched
                    // unconditionally. When one of those layers is off, its group header stays in
                    // the set, while its rows, which are written only inside the layer blocks, are
                    // left out of touchedRowKeys.
                    touchedGroupHeaders.Add(hoverGroup.Header);
                    touchedGroupHeaders.Add(groupTrend.Header);
                    // Ftrend is the only group whose header depends on settings. With all six
                    // toggles off, the Ftrend header is not marked, so it is absent from the set
                    // given to RemoveIndicatorGroupsNotTouched.
                    if (ftrendAnyGroupEnabled)
                    {
                        touchedGroupHeaders.Add(groupFtrend.Header);
                    }
                    touchedGroupHeaders.Add(groupFormasyon.Header);
                    touchedGroupHeaders.Add(groupPivot.Header);

                    // A null, empty or whitespace-only symbol or period is shown as "-" so the
                    // value column never ends up blank.
                    AddOrUpdateIndicatorInfoRow(hoverGroup, "cross_symbol", "Sembol", string.IsNullOrWhiteSpace(symbol) ? "-" : symbol, touchedRowKeys);
                    AddOrUpdateIndicatorInfoRow(hoverGroup, "cross_periyot", "Periyot", string.IsNullOrWhiteSpace(periyot) ? "-" : periyot, touchedRowKeys);
                    // The bar label shows the clamped index, not the raw hover index. A hover past
                    // the last of 100 bars shows "#99".
                    AddOrUpdateIndicatorInfoRow(hoverGroup, "cross_bar", "Bar", "#" + safeIndex, touchedRowKeys);
                    // The date row is guarded in the same way as the series. When T is missing or
                    // shorter than safeIndex + 1, the row shows "-". Otherwise Convert.ToString
                    // turns the stored element into text.
                    AddOrUpdateIndicatorInfoRow(hoverGroup, "cross_tarih", "Tarih", snapshot.Grafik.T != null && snapshot.Grafik.T.Count > safeIndex ? Convert.ToString(snapshot.Grafik.T[safeIndex]) : "-", touchedRowKeys);

                    // The Formasyon section needs both the layer flag set on snapshot.Layers and a
                    // non-null Formasyon object. If either is missing, none of the form_* keys are
                    // touched in this pass.
                    if ((snapshot.Layers & WorkspaceIndicatorLayer.Formasyon) == WorkspaceIndicatorLayer.Formasyon && snapshot.Formasyon != null)
                    {
                        // Each per-bar series is read at safeIndex only when it exists and is long
                        // enough. A series shorter than the bar count, for example 90 entries with
                        // safeIndex 95, shows "-" for that row.
                        var trendValue = snapshot.Formasyon.FormasyonTrendi != null && snapshot.Formasyon.FormasyonTrendi.Count > safeIndex
                            ? snapshot.Formasyon.FormasyonTrendi[safeIndex]
                            : "-";

                        AddOrUpdateIndicatorInfoRow(groupFormasyon, "form_trend", "FormasyonTrendi", trendValue, touchedRowKeys);
                        // The confirmation bar count is shown through ToString. The distance to
                        // confirmation goes through FormatRawNumber. The Hareketlilik and Kalan
                        // rows below all go through FormatTwoDecimals.
                        AddOrUpdateIndicatorInfoRow(groupFormasyon, "form_onaybarsayisi", "Formasyon Onay Bar Sayısı", snapshot.Formasyon.FormasyonOnayBarSayisi != null && snapshot.Formasyon.FormasyonOnayBarSayisi.Count > safeIndex ? snapshot.Formasyon.FormasyonOnayBarSayisi[safeIndex].ToString() : "-", touchedRowKeys);
                        AddOrUpdateIndicatorInfoRow(groupFormasyon, "form_onayuzaklik", "Formasyon Onaya Uzaklık", snapshot.Formasyon.FormasyonOnayaUzaklik != null && snapshot.Formasyon.FormasyonOnayaUzaklik.Count > safeIndex ? FormatRawNumber(snapshot.Formasyon.FormasyonOnayaUzaklik[safeIndex]) : "-", touchedRowKeys);

                        // The four target rows read from four separate series. Hedef_1 Kalan and
                        // Hedef_2 Kalan read KalanHareketliAlan and KalanHareketliAlan2. Hedef_1
                        // Uzaklık and Hedef_2 Uzaklık read KalanHareketliAlan3 and
                        // KalanHareketliAlan4.
                        AddOrUpdateIndicatorInfoRow(groupFormasyon, "form_hareket_1", "Hareketlilik Ortalaması_1", snapshot.Formasyon.HareketlilikOrtalamasi != null && snapshot.Formasyon.HareketlilikOrtalamasi.Count > safeIndex ? FormatTwoDecimals(snapshot.Formasyon.HareketlilikOrtalamasi[safeIndex]) : "-", touchedRowKeys);
                        AddOrUpdateIndicatorInfoRow(groupFormasyon, "form_hareket_2", "Hareketlilik Ortalaması_2", snapshot.Formasyon.HareketlilikOrtalamasi2 != null && snapshot.Formasyon.HareketlilikOrtalamasi2.Count > safeIndex ? FormatTwoDecimals(snapshot.Formasyon.HareketlilikOrtalamasi2[safeIndex]) : "-", touchedRowKeys);
                        AddOrUpdateIndicatorInfoRow(groupFormasyon, "form_hedef_1_kalan", "Hedef_1 Kalan", snapshot.Formasyon.KalanHareketliAlan != null && snapshot.Formasyon.KalanHareketliAlan.Count > safeIndex ? FormatTwoDecimals(snapshot.Formasyon.KalanHareketliAlan[safeIndex]) : "-", touchedRowKeys);
                        AddOrUpdateIndicatorInfoRow(groupFormasyon, "form_hedef_2_kalan", "Hedef_2 Kalan", snapshot.Formasyon.KalanHareketliAlan2 != null && snapshot.Formasyon.KalanHareketliAlan2.Count > safeIndex ? FormatTwoDecimals(snapshot.Formasyon.KalanHareketliAlan2[safeIndex]) : "-", touchedRowKeys);
                        AddOrUpdateIndicatorInfoRow(groupFormasyon, "form_hedef_1_uzaklik", "Hedef_1 Uzaklık", snapshot.Formasyon.KalanHareketliAlan3 != null && snapshot.Formasyon.KalanHareketliAlan3.Count > safeIndex ? FormatTwoDecimals(snapshot.Formasyon.KalanHareketliAlan3[safeIndex]) : "-", touchedRowKeys);
                        AddOrUpdateIndicatorInfoRow(groupFormasyon, "form_hedef_2_uzaklik", "Hedef_2 Uzaklık", snapshot.Formasyon.KalanHareketliAlan4 != null && snapshot.Formasyon.KalanHareketliAlan4.Count > safeIndex ? FormatTwoDecimals(snapshot.Formasyon.KalanHareketliAlan4[safeIndex]) : "-", touchedRowKeys);
                        // Unlike the series above, the pattern details come from the last
                        // FormasyonBilgileri entry, not from the entry at safeIndex. These rows
                        // therefore stay the same wherever the cursor is. An empty or null list
                        // skips the five zigzag rows entirely.
                        var formasyonSon = snapshot.Formasyon.FormasyonBilgileri != null && snapshot.Formasyon.FormasyonBilgileri.Count > 0 ? snapshot.Formasyon.FormasyonBilgileri.Last() : null;
                        if (formasyonSon != null)
                        {
                            // This row acts as a sub-heading, with an arrow as its value. Each
                            // zigzag text that is null is shown as "-".
                            AddOrUpdateIndicatorInfoRow(groupFormasyon, "form_modeller", "Formasyon Modelleri", "→", touchedRowKeys);
                            AddOrUpdateIndicatorInfoRow(groupFormasyon, "form_zigzag_3", "3 ZigZag", formasyonSon.Zigzag3 ?? "-", touchedRowKeys);
                            AddOrUpdateIndicatorInfoRow(groupFormasyon, "form_zigzag_4", "4 ZigZag", formasyonSon.Zigzag4 ?? "-", touchedRowKeys);
                            AddOrUpdateIndicatorInfoRow(groupFormasyon, "form_zigzag_5", "5 ZigZag", formasyonSon.Zigzag5 ?? "-", touchedRowKeys);
                            AddOrUpdateIndicatorInfoRow(groupFormasyon, "form_zigzag_5no", "5 ZigZagNo", formasyonSon.Zigzag5No ?? "-", touchedRowKeys);
                        }

                        // One RSI row is written per RsiBilgileri entry, after a heading row with
                        // an empty value. Every entry shares the key "form_rsi", and its list
                        // position is passed as the extra trailing argument.
                        if (snapshot.Formasyon.RsiBilgileri != null && snapshot.Formasyon.RsiBilgileri.Count > 0)
                        {
                            AddOrUpdateIndicatorInfoRow(groupFormasyon, "form_rsi_head", "RSI →", "", touchedRowKeys);
                            for (var rsiIndex = 0; rsiIndex < snapshot.Formasyon.RsiBilgileri.Count; rsiIndex++)
                            {
                                var rsi = snapshot.Formasyon.RsiBilgileri[rsiIndex];
                                // A blank RSI text becomes "-". Any text other than "RSI
                                // Uyumsuzluk Yok" (compared case-insensitively) gets a bar count
                                // appended.
                                var rsiValue = string.IsNullOrWhiteSpace(rsi.RsiPuNu) ? "-" : rsi.RsiPuNu;
                                if (!string.Equals(rsiValue, "RSI Uyumsuzluk Yok", StringComparison.OrdinalIgnoreCase))
                                {
                                    // The count is the number of bars from RsiPuNuBarNo up to and
                                    // including the hovered bar. For example, safeIndex 120 and
                                    // RsiPuNuBarNo 100 give 120 + 1 - 100 = 21, shown as "text (21
                                    // Bar)". If the signal bar lies after the hovered bar,
                                    // Math.Max keeps the count at 0.
                                    var rsiBarCount = Math.Max(0, safeIndex + 1 - rsi.RsiPuNuBarNo);
                                    rsiValue = string.Format("{0} ({1} Bar)", rsiValue, rsiBarCount);
                                }
                                AddOrUpdateIndicatorInfoRow(groupFormasyon, "form_rsi", "RSI Uyumsuzluk", rsiValue, touchedRowKeys, rsiIndex.ToString());
                            }
                        }

                        if (snapshot.Formasyon.TrendBilgileri != null && snapshot.Formasyon.TrendBilgileri.Count > 0)
                        {
                            // Each trend entry writes six rows whose keys are built from its Kod.
                            // Two entries with the same Kod would therefore write to the same
                            // keys, and the later entry's values would be the ones left in the
                            // list.
                            foreach (var trend in snapshot.Formasyon.TrendBilgileri)
                            {
                                // Only the codes T2T1 and T3T1 get the "Tepe" label. Every other
                                // code, including null, is labelled "Dip". For example, Kod "D3D1"
                                // produces the heading "Dip Trend D3D1 →".
                                var trendPrefix = trend.Kod == "T2T1" || trend.Kod == "T3T1" ? "Tepe" : "Dip";
                                AddOrUpdateIndicatorInfoRow(groupFormasyon, "form_trend_" + trend.Kod + "_head", trendPrefix + " Trend " + trend.Kod + " →", "", touchedRowKeys);
                                // The trend value is the only trend row that depends on the
                                // hovered bar. The snapshot and safeIndex are passed to
                                // FormatAdaptiveTrendValue. The slope, angle, position and
                                // distance rows come straight from the entry's fields.
                                AddOrUpdateIndicatorInfoRow(groupFormasyon, "form_trend_" + trend.Kod + "_deger", "Değeri", FormatAdaptiveTrendValue(snapshot, trend.TrendDeger, safeIndex), touchedRowKeys);
                                AddOrUpdateIndicatorInfoRow(groupFormasyon, "form_trend_" + trend.Kod + "_egim", "Eğimi", trend.Egim ?? "-", touchedRowKeys);
                                AddOrUpdateIndicatorInfoRow(groupFormasyon, "form_trend_" + trend.Kod + "_egim_acisi", "Eğim Açısı %", FormatTwoDecimals(trend.EgimAci), touchedRowKeys);
                                AddOrUpdateIndicatorInfoRow(groupFormasyon, "form_trend_" + trend.Kod + "_konum", "Fiyat Nerde", trend.Konum ?? "-", touchedRowKeys);
                                AddOrUpdateIndicatorInfoRow(groupFormasyon, "form_trend_" + trend.Kod + "_uzaklik", "Fiyatın Uzaklığı %", FormatTwoDecimals(trend.UzaklikYuzde), touchedRowKeys);
                            }
                        }

                        // As with the pattern details, the Fibonacci rows use the last
                        // FibonacciBilgileri entry, not one chosen by the hovered bar.
                        var fiboSon = snapshot.Formasyon.FibonacciBilgileri != null && snapshot.Formasyon.FibonacciBilgileri.Count > 0
                            ? snapshot.Formasyon.FibonacciBilgileri.Last()
                            : null;
                        // Both squeeze values are nullable. A missing value shows "-", and a
                        // present one is formatted to two decimals.
                        var symmetricalExpressionText = snapshot.Formasyon.T3T1D3D1Sikisma.HasValue
                                    ? FormatTwoDecimals(snapshot.Formasyon.T3T1D3D1Sikisma.Value)
                                    : "-";
                        var ascendingDescendingExpressionText = snapshot.Formasyon.T2T1D2D1Sikisma.HasValue
                            ? FormatTwoDecimals(snapshot.Formasyon.T2T1D2D1Sikisma.Value)
                            : "-";
                        // The channel squeeze heading and its two rows are written whenever the
                        // Formasyon section runs. They do not depend on fiboSon, so they appear
                        // even when there is no Fibonacci entry.
                        AddOrUpdateIndicatorInfoRow(groupFormasyon, "form_kanal_sikisma_head", "Kanal Sıkışma →", "", touchedRowKeys);
                        AddOrUpdateIndicatorInfoRow(groupFormasyon, "form_kanal_t3t1d3d1_sikisma", "T3T1D3D1Sıkısma%", symmetricalExpressionText, touchedRowKeys);
                        AddOrUpdateIndicatorInfoRow(groupFormasyon, "form_kanal_t2t1d2d1_sikisma", "T2T1D2D1Sıkısma%", ascendingDescendingExpressionText, touchedRowKeys);
                        // The heading and all twenty Fibonacci rows are written only when a last
                        // Fibonacci entry exists. AppendFiboRow receives safeIndex and
                        // touchedRowKeys like the other writers. Its final flag is true only for
                        // the two SonFiyat rows and false for the other eighteen.
                        if (fiboSon != null)
                        {
                            AddOrUpdateIndicatorInfoRow(groupFormasyon, "form_fibo_head", "Fibonacci Oranları →", "", touchedRowKeys);
                            AppendFiboRow("fibo_D3_T3_D2_X", "D3-T3-D2-X", fiboSon.D3T3D2Fibo, safeIndex, touchedRowKeys, false);
                            AppendFiboRow("fibo_T3_D2_T2_A", "T3-D2-T2-A", fiboSon.T3D2T2Fibo, safeIndex, touchedRowKeys, false);
                            AppendFiboRow("fibo_D2_T2_D1_B", "D2-T2-D1-B", fiboSon.D2T2D1Fibo, safeIndex, touchedRowKeys, false);
                            AppendFiboRow("fibo_T2_D1_T1_C", "T2-D1-T1-C", fiboSon.T2D1T1Fibo, safeIndex, touchedRowKeys, false);
                            AppendFiboRow("fibo_D1_T1_ENDip_D", "D1-T1-ENDip-D", fiboSon.D1T1EndipFibo, safeIndex, touchedRowKeys, false);
                            AppendFiboRow("fibo_T3_D2_T1_0XC", "T3-D2-T1-0XC", fiboSon.T3D2T1Fibo, safeIndex, touchedRowKeys, false);
                            AppendFiboRow("fibo_T3_D1_T1_0BC", "T3-D1-T1-0BC", fiboSon.T3D1T1Fibo, safeIndex, touchedRowKeys, false);
                            AppendFiboRow("fibo_D2_T2_ENDip_XAD", "D2-T2-ENDip-XAD", fiboSon.D2T2EndipFibo, safeIndex, touchedRowKeys, false);
                            AppendFiboRow("fibo_D2_T1_ENDip_XCD", "D2-T1-ENDip-XCD", fiboSon.D2T1EndipFibo, safeIndex, touchedRowKeys, false);
                            AppendFiboRow("fibo_T3_D3_T2_X", "T3-D3-T2-X", fiboSon.T3D3T2Fibo, safeIndex, touchedRowKeys, false);
                            AppendFiboRow("fibo_D3_T2_D2_A", "D3-T2-D2-A", fiboSon.D3T2D2Fibo, safeIndex, touchedRowKeys, false);
                            AppendFiboRow("fibo_T2_D2_T1_B", "T2-D2-T1-B", fiboSon.T2D2T1Fibo, safeIndex, touchedRowKeys, false);
                            AppendFiboRow("fibo_D2_T1_D1_C", "D2-T1-D1-C", fiboSon.D2T1D1Fibo, safeIndex, touchedRowKeys, false);
                            AppendFiboRow("fibo_T1_D1_EnTepe_D", "T1-D1-EnTepe-D", fiboSon.T1D1EnTepeFibo, safeIndex, touchedRowKeys, false);
                            AppendFiboRow("fibo_D3_T2_D1_0XC", "D3-T2-D1-0XC", fiboSon.D3T2D1Fibo, safeIndex, touchedRowKeys, false);
                            AppendFiboRow("fibo_D3_T1_D1_0BC", "D3-T1-D1-0BC", fiboSon.D3T1D1Fibo, safeIndex, touchedRowKeys, false);
                            AppendFiboRow("fibo_T2_D2_EnTepe_XAD", "T2-D2-EnTepe-XAD", fiboSon.T2D2EnTepeFibo, safeIndex, touchedRowKeys, false);
                            AppendFiboRow("fibo_T2_D1_EnTepe_XCD", "T2-D1-EnTepe-XCD", fiboSon.T2D1EnTepeFibo, safeIndex, touchedRowKeys, false);
                            AppendFiboRow("fibo_T1EnDipSonFiyatFibo", "T1EnDipSonFiyatFibo", fiboSon.T1EndipSonFiyatFibo, safeIndex, touchedRowKeys, true);
                            AppendFiboRow("fibo_D1EnTepeSonFiyatFibo", "D1EnTepeSonFiyatFibo", fiboSon.D1EnTepeSonFiyatFibo, safeIndex, touchedRowKeys, true);
                            AppendFiboRow("fibo_impulseABCD", "impulseABCD", fiboSon.impulseABCDFibo, safeIndex, touchedRowKeys, false);
                        }
                    }

                    // The TrendYon rows need both the TrendYon layer flag and a non-null TrendYon
                    // object. All five values are read at safeIndex with the same null and length
                    // guards, falling back to "-".
                    if ((snapshot.Layers & WorkspaceIndicatorLayer.TrendYon) == WorkspaceIndicatorLayer.TrendYon && snapshot.TrendYon != null)
                    {
                        var trendyonnedirValue = snapshot.TrendYon.trendyonnedir != null && snapshot.TrendYon.trendyonnedir.Count > safeIndex
                            ? snapshot.TrendYon.trendyonnedir[safeIndex]
                            : "-";
                        var sayacValue = snapshot.TrendYon.sayac != null && snapshot.TrendYon.sayac.Count > safeIndex
                            ? snapshot.TrendYon.sayac[safeIndex].ToString()
                            : "-";
                        var ccValue = snapshot.TrendYon.cc != null && snapshot.TrendYon.cc.Count > safeIndex
                            ? FormatTwoDecimals(snapshot.TrendYon.cc[safeIndex])
                            : "-";
                        var hhValue = snapshot.TrendYon.hh != null && snapshot.TrendYon.hh.Count > safeIndex
                            ? FormatTwoDecimals(snapshot.TrendYon.hh[safeIndex])
                            : "-";
                        var modelValue = snapshot.TrendYon.modeller != null && snapshot.TrendYon.modeller.Count > safeIndex
                            ? snapshot.TrendYon.modeller[safeIndex]
                            : "-";
                        // The color is resolved once from the direction text, which may be "-".
                        // Every TrendYon row then gets the same pair of colors: the muted text
                        // color as the first color and this direction color as the second.
                        var trendColor = ResolveTrendYonDetailColor(trendyonnedirValue);

                        AddOrUpdateIndicatorInfoRowWithKeyColor(groupTrend, "trendyon_cizgi_degeri", "TrendYön_Çizgi Değeri", ccValue, touchedRowKeys, GetMutedTextColor(), trendColor);
                        AddOrUpdateIndicatorInfoRowWithKeyColor(groupTrend, "trendyon_histogram_degeri", "TrendYön_Histogram Değeri", hhValue, touchedRowKeys, GetMutedTextColor(), trendColor);
                        AddOrUpdateIndicatorInfoRowWithKeyColor(groupTrend, "trendyon_yonu", "TrendYön_Yönü", trendyonnedirValue, touchedRowKeys, GetMutedTextColor(), trendColor);
                        AddOrUpdateIndicatorInfoRowWithKeyColor(groupTrend, "trendyon_sayac", "TrendYön_Yön BarSayisi", sayacValue, touchedRowKeys, GetMutedTextColor(), trendColor);
                        // The model text is checked for blank a second time here because an
                        // element of modeller can itself be empty or whitespace. Such a value is
                        // shown as "-" instead of an empty cell.
                        AddOrUpdateIndicatorInfoRowWithKeyColor(groupTrend, "trendyon_model", "TrendYön_Model", string.IsNullOrWhiteSpace(modelValue) ? "-" : modelValue, touchedRowKeys, GetMutedTextColor(), trendColor);
                    }

                    // The Ftrend rows need the Ftrend layer flag and a non-null Ftrend object.
                    // Within that, each of the six blocks is written only when its own settings
                    // toggle is on. Rows of a toggled-off block are left out of touchedRowKeys.
                    if ((snapshot.Layers & WorkspaceIndicatorLayer.Ftrend) == WorkspaceIndicatorLayer.Ftrend && snapshot.Ftrend != null)
                    {
                        // Fixed colors for the gray, fuchsia and turquoise blocks. Each block
                        // passes its own color as both colors on its heading, value and counter
                        // rows.
                        var ftrendMuted = Color.FromArgb(128, 138, 148);
                        var ftrendPink = Color.FromArgb(255, 64, 214);
                        var ftrendTurquoise = Color.FromArgb(0, 225, 225);

                        if (ftrendSettings.GriCizgiAcik)
                        {
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_gri_head", "Gri Çizgi", "→", touchedRowKeys, ftrendMuted, ftrendMuted);
                            // FormatTwoDecimalsOrDash receives the whole series and safeIndex, so
                            // the length check is done inside that helper rather than written out
                            // here.
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_gri_deger", "Değeri", FormatTwoDecimalsOrDash(snapshot.Ftrend.GriCizgi, safeIndex), touchedRowKeys, ftrendMuted, ftrendMuted);
                            // The direction and slope rows build the same guarded value expression
                            // twice: once for the shown text and once to pick the second color
                            // through ResolveTrendDirectionColor. If one of the two copies is
                            // changed, the other must be changed to match.
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_gri_yonu", "Yönü", snapshot.Ftrend.GriYon != null && snapshot.Ftrend.GriYon.Count > safeIndex ? snapshot.Ftrend.GriYon[safeIndex] : "-", touchedRowKeys, ftrendMuted, ResolveTrendDirectionColor(snapshot.Ftrend.GriYon != null && snapshot.Ftrend.GriYon.Count > safeIndex ? snapshot.Ftrend.GriYon[safeIndex] : "-"));
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_gri_sayac", "Yön BarSayisi", snapshot.Ftrend.GriSayac != null && snapshot.Ftrend.GriSayac.Count > safeIndex ? snapshot.Ftrend.GriSayac[safeIndex].ToString() : "-", touchedRowKeys, ftrendMuted, ftrendMuted);
                            // The price-position rows color their value through
                            // ResolveTrendLocationColor, fed with the same text that is shown. A
                            // missing value is passed to it as "-".
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_gri_durum", "Fiyat ÇizgiDurumu", snapshot.Ftrend.FiyatGriCizgiDurum != null && snapshot.Ftrend.FiyatGriCizgiDurum.Count > safeIndex ? snapshot.Ftrend.FiyatGriCizgiDurum[safeIndex] : "-", touchedRowKeys, ftrendMuted, ResolveTrendLocationColor(snapshot.Ftrend.FiyatGriCizgiDurum != null && snapshot.Ftrend.FiyatGriCizgiDurum.Count > safeIndex ? snapshot.Ftrend.FiyatGriCizgiDurum[safeIndex] : "-"));
                            // The distance rows read the last element of their series (Count - 1),
                            // not the element at safeIndex. They therefore show the latest
                            // distance wherever the cursor is. The color comes from
                            // ResolveSignedNumberColor applied to the already formatted
                            // two-decimal string.
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_gri_uzaklik", "Fiyat Değere Uzaklık%", snapshot.Ftrend.FiyatGriCizgiYuzdeUzaklik != null && snapshot.Ftrend.FiyatGriCizgiYuzdeUzaklik.Count > 0 ? FormatTwoDecimals(snapshot.Ftrend.FiyatGriCizgiYuzdeUzaklik[snapshot.Ftrend.FiyatGriCizgiYuzdeUzaklik.Count - 1]) : "-", touchedRowKeys, ftrendMuted, ResolveSignedNumberColor(snapshot.Ftrend.FiyatGriCizgiYuzdeUzaklik != null && snapshot.Ftrend.FiyatGriCizgiYuzdeUzaklik.Count > 0 ? FormatTwoDecimals(snapshot.Ftrend.FiyatGriCizgiYuzdeUzaklik[snapshot.Ftrend.FiyatGriCizgiYuzdeUzaklik.Count - 1]) : "-"));
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_gri_egim", "Eğimi", snapshot.Ftrend.GriCizgiEgim != null && snapshot.Ftrend.GriCizgiEgim.Count > safeIndex ? snapshot.Ftrend.GriCizgiEgim[safeIndex] : "-", touchedRowKeys, ftrendMuted, ResolveTrendDirectionColor(snapshot.Ftrend.GriCizgiEgim != null && snapshot.Ftrend.GriCizgiEgim.Count > safeIndex ? snapshot.Ftrend.GriCizgiEgim[safeIndex] : "-"));
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_gri_egimsayac", "Eğim Sayısı", snapshot.Ftrend.GriCizgiEgimSayac != null && snapshot.Ftrend.GriCizgiEgimSayac.Count > safeIndex ? snapshot.Ftrend.GriCizgiEgimSayac[safeIndex].ToString() : "-", touchedRowKeys, ftrendMuted, ftrendMuted);
                        }

                        if (ftrendSettings.FusyaCizgiAcik)
                        {
                            // The fuchsia line block mirrors the gray line block row for row. Its
                            // keys use the "ftrend_fusya_" prefix, and its colors come from the
                            // fuchsia series.
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_fusya_head", "Fuşya Çizgi", "→", touchedRowKeys, ftrendPink, ftrendPink);
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_fusya_deger", "Değeri", FormatTwoDecimalsOrDash(snapshot.Ftrend.FusyaCizgi, safeIndex), touchedRowKeys, ftrendPink, ftrendPink);
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_fusya_yonu", "Yönü", snapshot.Ftrend.FusyaYon != null && snapshot.Ftrend.FusyaYon.Count > safeIndex ? snapshot.Ftrend.FusyaYon[safeIndex] : "-", touchedRowKeys, ftrendPink, ResolveTrendDirectionColor(snapshot.Ftrend.FusyaYon != null && snapshot.Ftrend.FusyaYon.Count > safeIndex ? snapshot.Ftrend.FusyaYon[safeIndex] : "-"));
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_fusya_sayac", "Yön BarSayisi", snapshot.Ftrend.FusyaSayac != null && snapshot.Ftrend.FusyaSayac.Count > safeIndex ? snapshot.Ftrend.FusyaSayac[safeIndex].ToString() : "-", touchedRowKeys, ftrendPink, ftrendPink);
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_fusya_durum", "Fiyat ÇizgiDurumu", snapshot.Ftrend.FiyatFusyaCizgiDurum != null && snapshot.Ftrend.FiyatFusyaCizgiDurum.Count > safeIndex ? snapshot.Ftrend.FiyatFusyaCizgiDurum[safeIndex] : "-", touchedRowKeys, ftrendPink, ResolveTrendLocationColor(snapshot.Ftrend.FiyatFusyaCizgiDurum != null && snapshot.Ftrend.FiyatFusyaCizgiDurum.Count > safeIndex ? snapshot.Ftrend.FiyatFusyaCizgiDurum[safeIndex] : "-"));
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_fusya_uzaklik", "Fiyat Değere Uzaklık%", snapshot.Ftrend.FiyatFusyaCizgiYuzdeUzaklik != null && snapshot.Ftrend.FiyatFusyaCizgiYuzdeUzaklik.Count > 0 ? FormatTwoDecimals(snapshot.Ftrend.FiyatFusyaCizgiYuzdeUzaklik[snapshot.Ftrend.FiyatFusyaCizgiYuzdeUzaklik.Count - 1]) : "-", touchedRowKeys, ftrendPink, ResolveSignedNumberColor(snapshot.Ftrend.FiyatFusyaCizgiYuzdeUzaklik != null && snapshot.Ftrend.FiyatFusyaCizgiYuzdeUzaklik.Count > 0 ? FormatTwoDecimals(snapshot.Ftrend.FiyatFusyaCizgiYuzdeUzaklik[snapshot.Ftrend.FiyatFusyaCizgiYuzdeUzaklik.Count - 1]) : "-"));
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_fusya_egim", "Eğimi", snapshot.Ftrend.FusyaCizgiEgim != null && snapshot.Ftrend.FusyaCizgiEgim.Count > safeIndex ? snapshot.Ftrend.FusyaCizgiEgim[safeIndex] : "-", touchedRowKeys, ftrendPink, ResolveTrendDirectionColor(snapshot.Ftrend.FusyaCizgiEgim != null && snapshot.Ftrend.FusyaCizgiEgim.Count > safeIndex ? snapshot.Ftrend.FusyaCizgiEgim[safeIndex] : "-"));
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_fusya_egimsayac", "Eğim Sayısı", snapshot.Ftrend.FusyaCizgiEgimSayac != null && snapshot.Ftrend.FusyaCizgiEgimSayac.Count > safeIndex ? snapshot.Ftrend.FusyaCizgiEgimSayac[safeIndex].ToString() : "-", touchedRowKeys, ftrendPink, ftrendPink);
                        }

                        if (ftrendSettings.TurkuazCizgiAcik)
                        {
                            // The turquoise line keys carry a "_cizgi" infix, while the turquoise
                            // dot keys below use plain "ftrend_turkuaz_". Keeping the two prefixes
                            // different is what stops the line rows and dot rows from writing to
                            // the same keys.
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_turkuaz_cizgi_head", "Turkuaz Çizgi", "→", touchedRowKeys, ftrendTurquoise, ftrendTurquoise);
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_turkuaz_cizgi_deger", "Değeri", FormatTwoDecimalsOrDash(snapshot.Ftrend.TurkuazCizgi, safeIndex), touchedRowKeys, ftrendTurquoise, ftrendTurquoise);
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_turkuaz_cizgi_yonu", "Yönü", snapshot.Ftrend.TurkuazYon != null && snapshot.Ftrend.TurkuazYon.Count > safeIndex ? snapshot.Ftrend.TurkuazYon[safeIndex] : "-", touchedRowKeys, ftrendTurquoise, ResolveTrendDirectionColor(snapshot.Ftrend.TurkuazYon != null && snapshot.Ftrend.TurkuazYon.Count > safeIndex ? snapshot.Ftrend.TurkuazYon[safeIndex] : "-"));
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_turkuaz_cizgi_sayac", "Yön BarSayisi", snapshot.Ftrend.TurkuazSayac != null && snapshot.Ftrend.TurkuazSayac.Count > safeIndex ? snapshot.Ftrend.TurkuazSayac[safeIndex].ToString() : "-", touchedRowKeys, ftrendTurquoise, ftrendTurquoise);
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_turkuaz_cizgi_durum", "Fiyat ÇizgiDurumu", snapshot.Ftrend.FiyatTurkuazCizgiDurum != null && snapshot.Ftrend.FiyatTurkuazCizgiDurum.Count > safeIndex ? snapshot.Ftrend.FiyatTurkuazCizgiDurum[safeIndex] : "-", touchedRowKeys, ftrendTurquoise, ResolveTrendLocationColor(snapshot.Ftrend.FiyatTurkuazCizgiDurum != null && snapshot.Ftrend.FiyatTurkuazCizgiDurum.Count > safeIndex ? snapshot.Ftrend.FiyatTurkuazCizgiDurum[safeIndex] : "-"));
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_turkuaz_cizgi_uzaklik", "Fiyat Değere Uzaklık%", snapshot.Ftrend.FiyatTurkuazCizgiYuzdeUzaklik != null && snapshot.Ftrend.FiyatTurkuazCizgiYuzdeUzaklik.Count > 0 ? FormatTwoDecimals(snapshot.Ftrend.FiyatTurkuazCizgiYuzdeUzaklik[snapshot.Ftrend.FiyatTurkuazCizgiYuzdeUzaklik.Count - 1]) : "-", touchedRowKeys, ftrendTurquoise, ResolveSignedNumberColor(snapshot.Ftrend.FiyatTurkuazCizgiYuzdeUzaklik != null && snapshot.Ftrend.FiyatTurkuazCizgiYuzdeUzaklik.Count > 0 ? FormatTwoDecimals(snapshot.Ftrend.FiyatTurkuazCizgiYuzdeUzaklik[snapshot.Ftrend.FiyatTurkuazCizgiYuzdeUzaklik.Count - 1]) : "-"));
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_turkuaz_cizgi_egim", "Eğimi", snapshot.Ftrend.TurkuazCizgiEgim != null && snapshot.Ftrend.TurkuazCizgiEgim.Count > safeIndex ? snapshot.Ftrend.TurkuazCizgiEgim[safeIndex] : "-", touchedRowKeys, ftrendTurquoise, ResolveTrendDirectionColor(snapshot.Ftrend.TurkuazCizgiEgim != null && snapshot.Ftrend.TurkuazCizgiEgim.Count > safeIndex ? snapshot.Ftrend.TurkuazCizgiEgim[safeIndex] : "-"));
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_turkuaz_cizgi_egimsayac", "Eğim Sayısı", snapshot.Ftrend.TurkuazCizgiEgimSayac != null && snapshot.Ftrend.TurkuazCizgiEgimSayac.Count > safeIndex ? snapshot.Ftrend.TurkuazCizgiEgimSayac[safeIndex].ToString() : "-", touchedRowKeys, ftrendTurquoise, ftrendTurquoise);
                        }

                        // The dot blocks have no direction or direction-count rows. The gray and
                        // fuchsia dot blocks each write six rows: heading, value, price position,
                        // distance, slope and slope count.
                        if (ftrendSettings.GriNoktaAcik)
                        {
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_gri_nokta_head", "Gri Nokta", "→", touchedRowKeys, ftrendMuted, ftrendMuted);
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_gri_nokta_deger", "Değeri", FormatTwoDecimalsOrDash(snapshot.Ftrend.GriNokta, safeIndex), touchedRowKeys, ftrendMuted, ftrendMuted);
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_gri_nokta_durum", "Fiyat NoktaDrurumu", snapshot.Ftrend.FiyatGriNoktaDurum != null && snapshot.Ftrend.FiyatGriNoktaDurum.Count > safeIndex ? snapshot.Ftrend.FiyatGriNoktaDurum[safeIndex] : "-", touchedRowKeys, ftrendMuted, ResolveTrendLocationColor(snapshot.Ftrend.FiyatGriNoktaDurum != null && snapshot.Ftrend.FiyatGriNoktaDurum.Count > safeIndex ? snapshot.Ftrend.FiyatGriNoktaDurum[safeIndex] : "-"));
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_gri_nokta_uzaklik", "Fiyat Değere Uzaklık%", snapshot.Ftrend.FiyatGriNoktaYuzdeUzaklik != null && snapshot.Ftrend.FiyatGriNoktaYuzdeUzaklik.Count > 0 ? FormatTwoDecimals(snapshot.Ftrend.FiyatGriNoktaYuzdeUzaklik[snapshot.Ftrend.FiyatGriNoktaYuzdeUzaklik.Count - 1]) : "-", touchedRowKeys, ftrendMuted, ResolveSignedNumberColor(snapshot.Ftrend.FiyatGriNoktaYuzdeUzaklik != null && snapshot.Ftrend.FiyatGriNoktaYuzdeUzaklik.Count > 0 ? FormatTwoDecimals(snapshot.Ftrend.FiyatGriNoktaYuzdeUzaklik[snapshot.Ftrend.FiyatGriNoktaYuzdeUzaklik.Count - 1]) : "-"));
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_gri_nokta_egim", "Eğimi", snapshot.Ftrend.GriNoktaEgim != null && snapshot.Ftrend.GriNoktaEgim.Count > safeIndex ? snapshot.Ftrend.GriNoktaEgim[safeIndex] : "-", touchedRowKeys, ftrendMuted, ResolveTrendDirectionColor(snapshot.Ftrend.GriNoktaEgim != null && snapshot.Ftrend.GriNoktaEgim.Count > safeIndex ? snapshot.Ftrend.GriNoktaEgim[safeIndex] : "-"));
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_gri_nokta_egimsayac", "Eğim Sayısı", snapshot.Ftrend.GriNoktaEgimSayac != null && snapshot.Ftrend.GriNoktaEgimSayac.Count > safeIndex ? snapshot.Ftrend.GriNoktaEgimSayac[safeIndex].ToString() : "-", touchedRowKeys, ftrendMuted, ftrendMuted);
                        }

                        if (ftrendSettings.FusyaNoktaAcik)
                        {
                            // The fuchsia dot keys use "ftrend_fusya_nokta_", which keeps them
                            // apart from the "ftrend_fusya_" line keys.
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_fusya_nokta_head", "Fuşya Nokta", "→", touchedRowKeys, ftrendPink, ftrendPink);
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_fusya_nokta_deger", "Değeri", FormatTwoDecimalsOrDash(snapshot.Ftrend.FusyaNokta, safeIndex), touchedRowKeys, ftrendPink, ftrendPink);
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_fusya_nokta_durum", "Fiyat NoktaDrurumu", snapshot.Ftrend.FiyatFusyaNoktaDurum != null && snapshot.Ftrend.FiyatFusyaNoktaDurum.Count > safeIndex ? snapshot.Ftrend.FiyatFusyaNoktaDurum[safeIndex] : "-", touchedRowKeys, ftrendPink, ResolveTrendLocationColor(snapshot.Ftrend.FiyatFusyaNoktaDurum != null && snapshot.Ftrend.FiyatFusyaNoktaDurum.Count > safeIndex ? snapshot.Ftrend.FiyatFusyaNoktaDurum[safeIndex] : "-"));
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_fusya_nokta_uzaklik", "Fiyat Değere Uzaklık%", snapshot.Ftrend.FiyatFusyaNoktaYuzdeUzaklik != null && snapshot.Ftrend.FiyatFusyaNoktaYuzdeUzaklik.Count > 0 ? FormatTwoDecimals(snapshot.Ftrend.FiyatFusyaNoktaYuzdeUzaklik[snapshot.Ftrend.FiyatFusyaNoktaYuzdeUzaklik.Count - 1]) : "-", touchedRowKeys, ftrendPink, ResolveSignedNumberColor(snapshot.Ftrend.FiyatFusyaNoktaYuzdeUzaklik != null && snapshot.Ftrend.FiyatFusyaNoktaYuzdeUzaklik.Count > 0 ? FormatTwoDecimals(snapshot.Ftrend.FiyatFusyaNoktaYuzdeUzaklik[snapshot.Ftrend.FiyatFusyaNoktaYuzdeUzaklik.Count - 1]) : "-"));
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_fusya_nokta_egim", "Eğimi", snapshot.Ftrend.FusyaNoktaEgim != null && snapshot.Ftrend.FusyaNoktaEgim.Count > safeIndex ? snapshot.Ftrend.FusyaNoktaEgim[safeIndex] : "-", touchedRowKeys, ftrendPink, ResolveTrendDirectionColor(snapshot.Ftrend.FusyaNoktaEgim != null && snapshot.Ftrend.FusyaNoktaEgim.Count > safeIndex ? snapshot.Ftrend.FusyaNoktaEgim[safeIndex] : "-"));
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_fusya_nokta_egimsayac", "Eğim Sayısı", snapshot.Ftrend.FusyaNoktaEgimSayac != null && snapshot.Ftrend.FusyaNoktaEgimSayac.Count > safeIndex ? snapshot.Ftrend.FusyaNoktaEgimSayac[safeIndex].ToString() : "-", touchedRowKeys, ftrendPink, ftrendPink);
                        }

                        if (ftrendSettings.TurkuazNoktaAcik)
                        {
                            // The turquoise dot block writes the same six rows as the other dot
                            // blocks, plus two counters at the end, for eight rows in all.
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_turkuaz_head", "Turkuaz Nokta", "→", touchedRowKeys, ftrendTurquoise, ftrendTurquoise);
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_turkuaz_deger", "Değeri", FormatTwoDecimalsOrDash(snapshot.Ftrend.TurkuazNokta, safeIndex), touchedRowKeys, ftrendTurquoise, ftrendTurquoise);
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_turkuaz_durum", "Fiyat NoktaDrurumu", snapshot.Ftrend.FiyatTurkuazNoktaDurum != null && snapshot.Ftrend.FiyatTurkuazNoktaDurum.Count > safeIndex ? snapshot.Ftrend.FiyatTurkuazNoktaDurum[safeIndex] : "-", touchedRowKeys, ftrendTurquoise, ResolveTrendLocationColor(snapshot.Ftrend.FiyatTurkuazNoktaDurum != null && snapshot.Ftrend.FiyatTurkuazNoktaDurum.Count > safeIndex ? snapshot.Ftrend.FiyatTurkuazNoktaDurum[safeIndex] : "-"));
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_turkuaz_uzaklik", "Fiyat Değere Uzaklık%", snapshot.Ftrend.FiyatTurkuazNoktaYuzdeUzaklik != null && snapshot.Ftrend.FiyatTurkuazNoktaYuzdeUzaklik.Count > 0 ? FormatTwoDecimals(snapshot.Ftrend.FiyatTurkuazNoktaYuzdeUzaklik[snapshot.Ftrend.FiyatTurkuazNoktaYuzdeUzaklik.Count - 1]) : "-", touchedRowKeys, ftrendTurquoise, ResolveSignedNumberColor(snapshot.Ftrend.FiyatTurkuazNoktaYuzdeUzaklik != null && snapshot.Ftrend.FiyatTurkuazNoktaYuzdeUzaklik.Count > 0 ? FormatTwoDecimals(snapshot.Ftrend.FiyatTurkuazNoktaYuzdeUzaklik[snapshot.Ftrend.FiyatTurkuazNoktaYuzdeUzaklik.Count - 1]) : "-"));
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_turkuaz_egim", "Eğimi", snapshot.Ftrend.TurkuazNoktaEgim != null && snapshot.Ftrend.TurkuazNoktaEgim.Count > safeIndex ? snapshot.Ftrend.TurkuazNoktaEgim[safeIndex] : "-", touchedRowKeys, ftrendTurquoise, ResolveTrendDirectionColor(snapshot.Ftrend.TurkuazNoktaEgim != null && snapshot.Ftrend.TurkuazNoktaEgim.Count > safeIndex ? snapshot.Ftrend.TurkuazNoktaEgim[safeIndex] : "-"));
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_turkuaz_egimsayac", "Eğim Sayısı", snapshot.Ftrend.TurkuazNoktaEgimSayac != null && snapshot.Ftrend.TurkuazNoktaEgimSayac.Count > safeIndex ? snapshot.Ftrend.TurkuazNoktaEgimSayac[safeIndex].ToString() : "-", touchedRowKeys, ftrendTurquoise, ftrendTurquoise);
                            // The two extra counters are read at safeIndex like the other counters
                            // and shown through ToString, or "-" when the series is missing or too
                            // short.
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_turkuaz_ayisayac", "ÖzelAyıSayacı", snapshot.Ftrend.TurkuazNoktaAyiSayac != null && snapshot.Ftrend.TurkuazNoktaAyiSayac.Count > safeIndex ? snapshot.Ftrend.TurkuazNoktaAyiSayac[safeIndex].ToString() : "-", touchedRowKeys, ftrendTurquoise, ftrendTurquoise);
                            AddOrUpdateIndicatorInfoRowWithKeyColor(groupFtrend, "ftrend_turkuaz_bogasayac", "ÖzelBoğaSayacı", snapshot.Ftrend.TurkuazNoktaBogaSayac != null && snapshot.Ftrend.TurkuazNoktaBogaSayac.Count > safeIndex ? snapshot.Ftrend.TurkuazNoktaBogaSayac[safeIndex].ToString() : "-", touchedRowKeys, ftrendTurquoise, ftrendTurquoise);
                        }
                    }

                    // The Pivot1453 rows need the Pivot1453 layer flag and a non-null Pivot1453
                    // object. The helper receives the pivot data and the symbol but not safeIndex.
                    // The rows are taken from the last SonBarBilgileri entry it returns, not from
                    // a bar chosen by the hover.
                    if ((snapshot.Layers & WorkspaceIndicatorLayer.Pivot1453) == WorkspaceIndicatorLayer.Pivot1453 && snapshot.Pivot1453 != null)
                    {
                        var pivotTooltipInfo = CreatePivot1453InfoForSelectedBar(snapshot.Pivot1453, symbol);
                        // When the helper returns null, or its SonBarBilgileri list is null or
                        // empty, pivotLatestInfo stays null. Every pivot row then shows "-" with
                        // the muted color in both color slots.
                        var pivotLatestInfo = pivotTooltipInfo != null && pivotTooltipInfo.SonBarBilgileri != null && pivotTooltipInfo.SonBarBilgileri.Count > 0
                            ? pivotTooltipInfo.SonBarBilgileri.Last()
                            : null;

                        // The heading row is written whenever the Pivot1453 layer is present, even
                        // when pivotLatestInfo is null.
                        AddOrUpdateIndicatorInfoRow(groupPivot, "pivot_head", "Pivot1453 Bilgileri →", "", touchedRowKeys);
                        // Text states are colored through ResolveIndicatorStateColor, the bar
                        // count uses the strong text color, and the break row uses
                        // ResolveTrendLocationColor. Every percentage row is colored by
                        // ResolveSignedNumberColor applied to the same two-decimal string that is
                        // shown.
                        AddOrUpdateIndicatorInfoRowWithKeyColor(groupPivot, "pivot_durum", "Durum", pivotLatestInfo != null ? pivotLatestInfo.Durum : "-", touchedRowKeys, GetMutedTextColor(), pivotLatestInfo != null ? ResolveIndicatorStateColor(pivotLatestInfo.Durum) : GetMutedTextColor());
                        AddOrUpdateIndicatorInfoRowWithKeyColor(groupPivot, "pivot_kacbar", "Kaç Bar Oldu", pivotLatestInfo != null ? pivotLatestInfo.KacBarOldu.ToString() : "-", touchedRowKeys, GetMutedTextColor(), pivotLatestInfo != null ? GetStrongTextColor() : GetMutedTextColor());
                        AddOrUpdateIndicatorInfoRowWithKeyColor(groupPivot, "pivot_seviye1_uzaklik", "Seviye1 Uzaklık %", pivotLatestInfo != null ? FormatTwoDecimals(pivotLatestInfo.Seviye1Uzaklik) : "-", touchedRowKeys, GetMutedTextColor(), pivotLatestInfo != null ? ResolveSignedNumberColor(FormatTwoDecimals(pivotLatestInfo.Seviye1Uzaklik)) : GetMutedTextColor());
                        AddOrUpdateIndicatorInfoRowWithKeyColor(groupPivot, "pivot_hangi_seviye", "Hangi Seviye", pivotLatestInfo != null ? pivotLatestInfo.HangiSeviye : "-", touchedRowKeys, GetMutedTextColor(), pivotLatestInfo != null ? ResolveIndicatorStateColor(pivotLatestInfo.HangiSeviye) : GetMutedTextColor());
                        AddOrUpdateIndicatorInfoRowWithKeyColor(groupPivot, "pivot_ana_alt_uzaklik", "Ana Seviye Alt Uzaklık %", pivotLatestInfo != null ? FormatTwoDecimals(pivotLatestInfo.AnaSeviyeAltUzaklik) : "-", touchedRowKeys, GetMutedTextColor(), pivotLatestInfo != null ? ResolveSignedNumberColor(FormatTwoDecimals(pivotLatestInfo.AnaSeviyeAltUzaklik)) : GetMutedTextColor());
                        AddOrUpdateIndicatorInfoRowWithKeyColor(groupPivot, "pivot_ana_ust_uzaklik", "Ana Seviye Üst Uzaklık %", pivotLatestInfo != null ? FormatTwoDecimals(pivotLatestInfo.AnaSeviyeUstUzaklik) : "-", touchedRowKeys, GetMutedTextColor(), pivotLatestInfo != null ? ResolveSignedNumberColor(FormatTwoDecimals(pivotLatestInfo.AnaSeviyeUstUzaklik)) : GetMutedTextColor());
                        AddOrUpdateIndicatorInfoRowWithKeyColor(groupPivot, "pivot_break", "Pivot Kırılım", pivotLatestInfo != null ? pivotLatestInfo.PivotBreak : "-", touchedRowKeys, GetMutedTextColor(), pivotLatestInfo != null ? ResolveTrendLocationColor(pivotLatestInfo.PivotBreak) : GetMutedTextColor());
                        AddOrUpdateIndicatorInfoRowWithKeyColor(groupPivot, "pivot_ema60", "EMA60 %", pivotLatestInfo != null ? FormatTwoDecimals(pivotLatestInfo.EMA60) : "-", touchedRowKeys, GetMutedTextColor(), pivotLatestInfo != null ? ResolveSignedNumberColor(FormatTwoDecimals(pivotLatestInfo.EMA60)) : GetMutedTextColor());
                        AddOrUpdateIndicatorInfoRowWithKeyColor(groupPivot, "pivot_ema360", "EMA360 %", pivotLatestInfo != null ? FormatTwoDecimals(pivotLatestInfo.EMA360) : "-", touchedRowKeys, GetMutedTextColor(), pivotLatestInfo != null ? ResolveSignedNumberColor(FormatTwoDecimals(pivotLatestInfo.EMA360)) : GetMutedTextColor());
                        AddOrUpdateIndicatorInfoRowWithKeyColor(groupPivot, "pivot_ara_seviye", "Ara Seviye", pivotLatestInfo != null ? pivotLatestInfo.AraSeviyeler : "-", touchedRowKeys, GetMutedTextColor(), pivotLatestInfo != null ? ResolveIndicatorStateColor(pivotLatestInfo.AraSeviyeler) : GetMutedTextColor());
                        AddOrUpdateIndicatorInfoRowWithKeyColor(groupPivot, "pivot_ara_alt_uzaklik", "Ara Seviye Alt Uzaklık %", pivotLatestInfo != null ? FormatTwoDecimals(pivotLatestInfo.AraSeviyeAltUzaklik) : "-", touchedRowKeys, GetMutedTextColor(), pivotLatestInfo != null ? ResolveSignedNumberColor(FormatTwoDecimals(pivotLatestInfo.AraSeviyeAltUzaklik)) : GetMutedTextColor());
                        AddOrUpdateIndicatorInfoRowWithKeyColor(groupPivot, "pivot_ara_ust_uzaklik", "Ara Seviye Üst Uzaklık %", pivotLatestInfo != null ? FormatTwoDecimals(pivotLatestInfo.AraSeviyeUstUzaklik) : "-", touchedRowKeys, GetMutedTextColor(), pivotLatestInfo != null ? ResolveSignedNumberColor(FormatTwoDecimals(pivotLatestInfo.AraSeviyeUstUzaklik)) : GetMutedTextColor());
                        AddOrUpdateIndicatorInfoRowWithKeyColor(groupPivot, "pivot_prim", "Pivot Prim %", pivotLatestInfo != null ? FormatTwoDecimals(pivotLatestInfo.PivotPrim) : "-", touchedRowKeys, GetMutedTextColor(), pivotLatestInfo != null ? ResolveSignedNumberColor(FormatTwoDecimals(pivotLatestInfo.PivotPrim)) : GetMutedTextColor());
                    }

                    // Pruning runs only after every section has written its rows, so it sees the
                    // complete touched set. Rows are pruned before groups. Neither call is reached
                    // if a row write throws.
                    RemoveIndicatorInfoRowsNotTouched(touchedRowKeys);
                    // touchedGroupHeaders always holds the hover, TrendYon, Formasyon and
                    // Pivot1453 headers, so only the Ftrend header can be absent from it, and only
                    // when all six Ftrend toggles are off.
                    RemoveIndicatorGroupsNotTouched(touchedGroupHeaders);
                }
                finally
                {
                    // EndUpdate runs even after an exception, so the list always resumes painting.
                    // The top index is restored only after EndUpdate, once the list holds its
                    // final rows.
                    _indicatorInfoList.EndUpdate();
                    RestoreListViewTopIndex(_indicatorInfoList, topIndex);
                }
            }
    }
}
