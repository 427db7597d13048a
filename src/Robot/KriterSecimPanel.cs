/*
 * Shows two checked lists of filter names, saved filters on the left and ready-made filters on the
 * right, with a radio choice between AND and OR that decides how checked filters combine. The
 * lists hold names only, so every query method reloads both filter sources and matches them to the
 * checked names. Callers can check items by condition dictionary or by name. They can then read
 * back the merged condition ranges, the symbol set, the period set or the selected filter objects.
 * Each of these follows the AND/OR choice: intersection for AND, union for OR.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ideal.Domain;
using Newtonsoft.Json;

namespace ideal.Robot

{
    public class KriterSecimPanel : Panel
    {
        /// <summary>
        /// Both lists hold plain name strings, filled and sorted by LoadFiltreler.
        /// </summary>
        private CheckedListBox clbKayitli, clbHazir;
        private RadioButton rbAnd, rbOr;
        private Label lblBaslik;

        /// <summary>
        /// True means AND (intersection) mode. The setter writes both radio buttons so the two
        /// never disagree, even before the form is shown.
        /// </summary>
        public bool AndMode
        {
            get => rbAnd.Checked;
            set { rbAnd.Checked = value; rbOr.Checked = !value; }
        }

        public KriterSecimPanel(string baslik, Color renk)
        {
            Dock = DockStyle.Fill;
            BackColor = Color.FromArgb(36, 39, 46);

            lblBaslik = new Label
            {
                Text = baslik,
                ForeColor = renk,
                Font = new Font("Segoe UI Semibold", 10),
                Dock = DockStyle.Top,
                Height = 25,
                TextAlign = ContentAlignment.MiddleCenter
            };
            // The title label is docked Top and added first. BuildUi then adds the table and the
            // bottom radio strip around it.
            Controls.Add(lblBaslik);

            BuildUi();
        }

        private void BuildUi()
        {
            var tl = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2
            };
            tl.RowStyles.Add(new RowStyle(SizeType.Absolute, 25)); // başlıklar
            tl.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); // listeler
            tl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            tl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            Controls.Add(tl);
            // WinForms docks controls from the back of the z-order to the front. Bringing the Fill
            // table to the front makes it dock last, so it takes only the space left by the Top
            // title and the Bottom radio strip.
            tl.BringToFront();

            // 1. satır: kutu başlıkları
            tl.Controls.Add(new Label
            {
                Text = "Kayıtlı Filtreler",
                ForeColor = Color.Cyan,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter
            }, 0, 0);
            tl.Controls.Add(new Label
            {
                Text = "Hazır Filtreler",
                ForeColor = Color.Orange,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter
            }, 1, 0);

            // 2. satır: checked list box'lar
            clbKayitli = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, BackColor = Color.FromArgb(45, 48, 55), ForeColor = Color.White };
            clbHazir = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, BackColor = Color.FromArgb(45, 48, 55), ForeColor = Color.White };
            tl.Controls.Add(clbKayitli, 0, 1);
            tl.Controls.Add(clbHazir, 1, 1);
            // AND/OR seçimi
            var flp = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 35,
                FlowDirection = FlowDirection.RightToLeft
            };

            rbAnd = new RadioButton
            {
                Text = "Tüm Koşulları Sağlayanlar",
                Checked = true,
                ForeColor = Color.White,
                AutoSize = true
            };
            rbOr = new RadioButton
            {
                Text = "Herhangi Koşulu Sağlayanlar",
                ForeColor = Color.White,
                AutoSize = true
            };
            // With RightToLeft flow the first control added sits at the right edge, so rbOr ends
            // up right-most and rbAnd to its left.
            flp.Controls.Add(rbOr);
            flp.Controls.Add(rbAnd);

            Controls.Add(flp);

            // Runs last because it needs both list boxes to exist.
            LoadFiltreler();
        }

        private void LoadFiltreler()
        {
            // Clearing first makes a reload replace the items instead of adding duplicates. Each
            // list is sorted by name, culture-aware and case-insensitive.
            clbKayitli.Items.Clear();
            foreach (var f in FiltreManager.Yukle().OrderBy(x => x.Ad, StringComparer.CurrentCultureIgnoreCase))
                clbKayitli.Items.Add(f.Ad);

            clbHazir.Items.Clear();
            foreach (var f in HazirFiltreManager.GetHazirFiltreler().OrderBy(x => x.Ad, StringComparer.CurrentCultureIgnoreCase))
                clbHazir.Items.Add(f.Ad);
        }

        // Kaydedilmiş filtre koşullarından check işaretle
        public void IsaretleFiltreler(Dictionary<string, (string, string)> kosullar, IEnumerable<string> beklenenAdlar = null)
        {
            // A null or empty condition set returns without touching any check state.
            if (kosullar == null || kosullar.Count == 0)
                return;

            // Filters from both sources are tested. A name found in both lists gets checked in
            // both.
            var tumFiltreler = FiltreManager.Yukle().Concat(HazirFiltreManager.GetHazirFiltreler()).ToList();
            foreach (var filtre in tumFiltreler)
            {
                bool eslesme = false;
                if (!string.IsNullOrWhiteSpace(filtre.Kosul))
                {
                    try
                    {
                        // A filter matches only if its stored JSON has exactly as many keys as
                        // kosullar and every key has equal min and max strings. For example
                        // {"A":("1","5")} matches ("1","5") but not ("1","5.0"), because the
                        // comparison is on strings.
                        var json = JsonConvert.DeserializeObject<Dictionary<string, (string, string)>>(filtre.Kosul);
                        if (json != null && json.Count == kosullar.Count)
                        {
                            eslesme = json.All(kv =>
                                kosullar.ContainsKey(kv.Key) &&
                                kosullar[kv.Key].Item1 == kv.Value.Item1 &&
                                kosullar[kv.Key].Item2 == kv.Value.Item2
                            );
                        }
                    }
                    catch
                    {
                    }
                    // JSON that fails to parse is swallowed and leaves eslesme false, so that
                    // filter is skipped.
                    if (eslesme)
                    {
                        // A null or empty beklenenAdlar accepts every matching filter. Otherwise
                        // the filter's name must appear in it, compared case-insensitively.
                        bool isimUyumu = beklenenAdlar == null || !beklenenAdlar.Any() ||
                                         beklenenAdlar.Contains(filtre.Ad, StringComparer.OrdinalIgnoreCase);

                        if (isimUyumu)
                        {
                            // Only sets checks and never clears them, so earlier checks stay.
                            // Items.IndexOf compares the name string case-sensitively.
                            int idx1 = clbKayitli.Items.IndexOf(filtre.Ad);
                            if (idx1 >= 0) clbKayitli.SetItemChecked(idx1, true);
                            int idx2 = clbHazir.Items.IndexOf(filtre.Ad);
                            if (idx2 >= 0) clbHazir.SetItemChecked(idx2, true);
                        }
                    }
                }
            }
        }
        // Kaydedilmiş filtre koşullarından check işaretle
        public void IsaretleFiltrelereski(Dictionary<string, (string, string)> kosullar)
        {
            // Same JSON match as IsaretleFiltreler but without the name restriction, plus a
            // plain-text fallback in the catch block.
            if (kosullar == null || kosullar.Count == 0)
                return;

            var tumFiltreler = FiltreManager.Yukle().Concat(HazirFiltreManager.GetHazirFiltreler()).ToList();
            foreach (var filtre in tumFiltreler)
            {
                bool eslesme = false;
                if (!string.IsNullOrWhiteSpace(filtre.Kosul))
                {
                    try
                    {
                        var json = JsonConvert.DeserializeObject<Dictionary<string, (string, string)>>(filtre.Kosul);
                        if (json != null && json.Count == kosullar.Count)
                        {
                            eslesme = json.All(kv =>
                                kosullar.ContainsKey(kv.Key) &&
                                kosullar[kv.Key].Item1 == kv.Value.Item1 &&
                                kosullar[kv.Key].Item2 == kv.Value.Item2
                            );
                        }
                    }
                    catch
                    {
                        // Düz string formatı: kolon=deger
                        // Örnek: Filtre.Kosul == "PPV=9.3"
                        var parca = filtre.Kosul.Split('=');
                        // Only a Kosul containing exactly one '=' splits into two parts. The left
                        // part must be a key of kosullar, and the match holds if the right part
                        // equals that range's min or max string.
                        if (parca.Length == 2 && kosullar.ContainsKey(parca[0]))
                        {
                            var aralik = kosullar[parca[0]];
                            // Eğer verilen değer min veya max eşit ise eşleşme
                            if (aralik.Item1 == parca[1] || aralik.Item2 == parca[1])
                                eslesme = true;
                        }
                    }
                    if (eslesme)
                    {
                        int idx1 = clbKayitli.Items.IndexOf(filtre.Ad);
                        if (idx1 >= 0) clbKayitli.SetItemChecked(idx1, true);
                        int idx2 = clbHazir.Items.IndexOf(filtre.Ad);
                        if (idx2 >= 0) clbHazir.SetItemChecked(idx2, true);
                    }
                }
            }
        }
        /// <summary>
        /// Checks each given name in whichever list contains it. Unknown names are ignored, and
        /// existing checks are never cleared.
        /// </summary>
        public void IsaretleFiltreAdlari(IEnumerable<string> adlar)
        {
            if (adlar == null) return;
            foreach (var ad in adlar)
            {
                int idx1 = clbKayitli.Items.IndexOf(ad);
                if (idx1 >= 0) clbKayitli.SetItemChecked(idx1, true);
                int idx2 = clbHazir.Items.IndexOf(ad);
                if (idx2 >= 0) clbHazir.SetItemChecked(idx2, true);
            }
        }

        // Seçilenlerin ortak birleştirilmiş kriterini döndürür
        public Dictionary<string, (string, string)> GetBirlesikKosul()
        {
            // Checked names are captured once, then matched case-sensitively against freshly
            // loaded filters. A name no longer in its source simply drops out.
            var seciliKay = clbKayitli.CheckedItems.Cast<string>().ToList();
            var seciliHaz = clbHazir.CheckedItems.Cast<string>().ToList();

            var kayList = FiltreManager.Yukle().Where(x => seciliKay.Contains(x.Ad));
            var hazList = HazirFiltreManager.GetHazirFiltreler().Where(x => seciliHaz.Contains(x.Ad));
            var secili = kayList.Concat(hazList);

            bool andMode = rbAnd.Checked;

            // Keys merge case-insensitively, so "rsi" and "RSI" from two filters combine into one
            // entry. The first filter to supply a key keeps that key's spelling.
            var birlesikKosullar = new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);

            foreach (var f in secili)
            {
                if (!string.IsNullOrWhiteSpace(f.Kosul))
                {
                    Dictionary<string, (string, string)> dict;
                    // A filter whose condition is not valid JSON is skipped. The rest still merge.
                    try { dict = JsonConvert.DeserializeObject<Dictionary<string, (string, string)>>(f.Kosul); }
                    catch { continue; }
                    foreach (var kv in dict)
                    {
                        // The first filter to use a key sets its range as is. Each later filter
                        // with that key is folded in through MergeRanges.
                        if (!birlesikKosullar.ContainsKey(kv.Key))
                            birlesikKosullar[kv.Key] = kv.Value;
                        else
                            birlesikKosullar[kv.Key] = MergeRanges(birlesikKosullar[kv.Key], kv.Value, andMode);
                    }
                }
            }
            return birlesikKosullar;
        }
        private static bool TryDec(string s, out decimal d)
        {
            // Commas become dots and parsing uses the invariant culture, so "1,5" reads as 1.5. A
            // null input is treated as empty and fails to parse.
            return decimal.TryParse((s ?? "").Replace(',', '.'),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out d);
        }

        /// <summary>
        /// Takes the numeric path when each side has at least one end that parses as a number;
        /// otherwise it combines comma-separated text lists.
        /// </summary>
        private static (string, string) MergeRanges((string min, string max) a, (string min, string max) b, bool andMode)
        {
            // Önce sayı mı diye dene
            bool aNumeric = TryDec(a.min, out var a1) | TryDec(a.max, out var a2);
            bool bNumeric = TryDec(b.min, out var b1) | TryDec(b.max, out var b2);

            if (aNumeric && bNumeric)
            {
                // Sayısal aralık birleştirme (AND: kesişim, OR: birleşim)
                if (andMode)
                {
                    // An empty end stands for no limit, mapped to decimal.MinValue or MaxValue.
                    // For AND, ("10","50") with ("20","") gives max(10,20)=20 and
                    // min(50,MaxValue)=50, so the result is ("20","50").
                    decimal min = Math.Max(TryDec(a.min, out var am) ? am : decimal.MinValue, TryDec(b.min, out var bm) ? bm : decimal.MinValue);
                    decimal max = Math.Min(TryDec(a.max, out var ax) ? ax : decimal.MaxValue, TryDec(b.max, out var bx) ? bx : decimal.MaxValue);
                    // A limit still at its sentinel value turns back into an empty string, so an
                    // open end stays open.
                    return (min == decimal.MinValue ? "" : min.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            max == decimal.MaxValue ? "" : max.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
                else
                {
                    // For OR, ("10","50") with ("20","") gives min(10,20)=10 and
                    // max(50,MinValue)=50, so the result is ("10","50").
                    decimal min = Math.Min(TryDec(a.min, out var am) ? am : decimal.MaxValue, TryDec(b.min, out var bm) ? bm : decimal.MaxValue);
                    decimal max = Math.Max(TryDec(a.max, out var ax) ? ax : decimal.MinValue, TryDec(b.max, out var bx) ? bx : decimal.MinValue);
                    return (min == decimal.MaxValue ? "" : min.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            max == decimal.MinValue ? "" : max.ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            else
            {
                // String birleşim / kesişim
                var setA = new HashSet<string>((a.min ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()), StringComparer.OrdinalIgnoreCase);
                var setB = new HashSet<string>((b.min ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()), StringComparer.OrdinalIgnoreCase);
                if (andMode)
                    setA.IntersectWith(setB);
                else
                    setA.UnionWith(setB);
                // The joined order follows HashSet enumeration, not the input order.
                return (string.Join(",", setA), "");
            }
        }

        /// <summary>
        /// With no filters checked, an empty set is returned.
        /// </summary>
        public HashSet<string> GetSembolSet()
        {
            var seciliKay = clbKayitli.CheckedItems.Cast<string>().ToList();
            var seciliHaz = clbHazir.CheckedItems.Cast<string>().ToList();

            var kayList = FiltreManager.Yukle().Where(x => seciliKay.Contains(x.Ad));
            var hazList = HazirFiltreManager.GetHazirFiltreler().Where(x => seciliHaz.Contains(x.Ad));
            var secili = kayList.Concat(hazList).ToList();

            bool ilk = true;
            var sonuc = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in secili)
            {
                var semboller = new List<string>();
                // Missing, empty or unparseable symbol JSON counts as an empty list. In AND mode
                // that one filter empties the whole result.
                if (!string.IsNullOrWhiteSpace(f.SembollerJson))
                {
                    try { semboller = JsonConvert.DeserializeObject<List<string>>(f.SembollerJson) ?? new List<string>(); }
                    catch { semboller = new List<string>(); }
                }
                // The first selected filter seeds the set; each later one is intersected (AND) or
                // united (OR) with it. For example {X,Y} then {Y,Z} gives {Y} for AND and {X,Y,Z}
                // for OR.
                if (ilk)
                {
                    sonuc = new HashSet<string>(semboller, StringComparer.OrdinalIgnoreCase);
                    ilk = false;
                }
                else
                {
                    // The mode is read per filter from the radio button; within one call it does
                    // not change.
                    if (rbAnd.Checked)
                        sonuc.IntersectWith(semboller);
                    else
                        sonuc.UnionWith(semboller);
                }
            }
            return sonuc;
        }

        /// <summary>
        /// Same seeding and intersect/union scheme as GetSembolSet, applied to each filter's period
        /// list.
        /// </summary>
        public HashSet<string> GetPeriyotSet()
        {
            var seciliKay = clbKayitli.CheckedItems.Cast<string>().ToList();
            var seciliHaz = clbHazir.CheckedItems.Cast<string>().ToList();

            var kayList = FiltreManager.Yukle().Where(x => seciliKay.Contains(x.Ad));
            var hazList = HazirFiltreManager.GetHazirFiltreler().Where(x => seciliHaz.Contains(x.Ad));
            var secili = kayList.Concat(hazList).ToList();

            bool ilk = true;
            var sonuc = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in secili)
            {
                var periyotlar = new List<string>();
                // Missing, empty or unparseable period JSON counts as an empty list, which empties
                // the result in AND mode.
                if (!string.IsNullOrWhiteSpace(f.PeriyotlarJson))
                {
                    try { periyotlar = JsonConvert.DeserializeObject<List<string>>(f.PeriyotlarJson) ?? new List<string>(); }
                    catch { periyotlar = new List<string>(); }
                }
                if (ilk)
                {
                    sonuc = new HashSet<string>(periyotlar, StringComparer.OrdinalIgnoreCase);
                    ilk = false;
                }
                else
                {
                    if (rbAnd.Checked)
                        sonuc.IntersectWith(periyotlar);
                    else
                        sonuc.UnionWith(periyotlar);
                }
            }
            return sonuc;
        }

        /// <summary>
        /// Returns new Filtre objects from a fresh load, saved filters first and then ready-made
        /// ones, matched to the checked names case-sensitively.
        /// </summary>
        public List<Filtre> GetSeciliFiltreler()
        {
            var seciliKay = clbKayitli.CheckedItems.Cast<string>().ToList();
            var seciliHaz = clbHazir.CheckedItems.Cast<string>().ToList();

            var kayList = FiltreManager.Yukle().Where(x => seciliKay.Contains(x.Ad)).ToList();
            var hazList = HazirFiltreManager.GetHazirFiltreler().Where(x => seciliHaz.Contains(x.Ad)).ToList();
            return kayList.Concat(hazList).ToList();
        }
    }
}
