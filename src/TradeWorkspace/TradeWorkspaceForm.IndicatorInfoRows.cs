/*
 * Maintains a two-column ListView of indicator readouts grouped under section headers, and fills
 * the bid and ask grids of the order-book depth panel. Groups come from EnsureIndicatorGroup, and
 * rows are written through AddOrUpdateIndicatorInfoRow or its key-color variant, which record each
 * row id in a caller-owned touched set. RemoveIndicatorInfoRowsNotTouched and
 * RemoveIndicatorGroupsNotTouched, called after a pass, then drop whatever that pass did not
 * write. ApplyIndicatorInfoRowColors picks colors by group header and key prefix and delegates
 * value-dependent cases to Resolve*Color helpers that classify Turkish status text or signed
 * numbers. The depth helpers bind the grids and choose a color and arrow for the last price from
 * the nearest bid or ask level.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ideal.Indikatorler;

namespace ideal.TradeWorkspace
{
    public sealed partial class TradeWorkspaceForm : Form
    {
        /// <summary>
        /// Returns the group whose header matches ignoring case, creating and appending one if none
        /// exists. It returns null when the list control is absent, and the row writers then return
        /// early.
        /// </summary>
        private ListViewGroup EnsureIndicatorGroup(string header)
        {
            if (_indicatorInfoList == null)
            {
                return null;
            }

            // Linear scan over existing groups, so a header that differs only in case reuses the
            // same group instead of creating a duplicate.
            foreach (ListViewGroup existing in _indicatorInfoList.Groups)
            {
                if (string.Equals(existing.Header, header, StringComparison.OrdinalIgnoreCase))
                {
                    return existing;
                }
            }

            ListViewGroup created = new ListViewGroup(header, HorizontalAlignment.Left);
            _indicatorInfoList.Groups.Add(created);
            return created;
        }

        /// <summary>
        /// Creates or updates the row whose Name is the effective id, putting the key in the first
        /// column and the value in the second. touchedItems must be non-null, and the id is added
        /// to it on both the create and update paths so the later removal pass keeps the row.
        /// </summary>
        private void AddOrUpdateIndicatorInfoRow(ListViewGroup group, string itemId, string key, string value, HashSet<string> touchedItems, string instanceSuffix = null, Color? valueColorOverride = null)
        {
            if (_indicatorInfoList == null || group == null || string.IsNullOrWhiteSpace(itemId))
            {
                return;
            }

            // A null value is shown as "-", which the color resolvers also treat as "no data".
            string safeValue = value ?? "-";
            string effectiveItemId = itemId;
            // The suffix lets one label appear once per indicator instance: itemId "Hedef_1" with
            // suffix "2" gives the row id "Hedef_1_2"; a blank suffix leaves the id unchanged.
            if (!string.IsNullOrWhiteSpace(instanceSuffix))
            {
                effectiveItemId = itemId + "_" + instanceSuffix;
            }

            touchedItems.Add(effectiveItemId);

            ListViewItem existingItem = null;
            // Rows are looked up by Name ignoring case, with a linear scan on every call, so ids
            // that differ only in case share one row.
            foreach (ListViewItem item in _indicatorInfoList.Items)
            {
                if (string.Equals(item.Name, effectiveItemId, StringComparison.OrdinalIgnoreCase))
                {
                    existingItem = item;
                    break;
                }
            }

            if (existingItem == null)
            {
                // The constructor text becomes the first subitem, so adding the value gives
                // exactly the two subitems that the coloring code indexes.
                ListViewItem newItem = new ListViewItem(key);
                newItem.Name = effectiveItemId;
                newItem.Group = group;
                newItem.SubItems.Add(safeValue);

                ApplyIndicatorInfoRowColors(newItem, key, safeValue, group.Header, valueColorOverride, null);

                _indicatorInfoList.Items.Add(newItem);
                return;
            }

            // Both subitem slots are filled before coloring, because ApplyIndicatorInfoRowColors
            // reads SubItems[1] and would throw on a row with fewer than two.
            if (existingItem.SubItems.Count == 0)
            {
                existingItem.SubItems.Add(safeValue);
            }
            else
            {
                existingItem.SubItems[0].Text = key;
            }

            if (existingItem.SubItems.Count < 2)
            {
                existingItem.SubItems.Add(safeValue);
            }
            else
            {
                existingItem.SubItems[1].Text = safeValue;
            }

            // Reassigning the group moves an existing row when the same id is written under a
            // different section.
            existingItem.Group = group;
            ApplyIndicatorInfoRowColors(existingItem, key, safeValue, group.Header, valueColorOverride, null);
        }

        /// <summary>
        /// Computes key and value colors from the trimmed group header and key, then applies
        /// overrides, which win over every rule. The item must already have at least two subitems.
        /// The branch order matters: within a section the if/else chain stops at the first matching
        /// prefix, so a new prefix has to come before any shorter prefix that it starts with.
        /// </summary>
        private void ApplyIndicatorInfoRowColors(
            ListViewItem item,
            string key,
            string value,
            string groupHeader,
            Color? keyColorOverride = null,
            Color? valueColorOverride = null)
        {
            if (item == null)
            {
                return;
            }

            // Defaults used when no section or key rule matches: a muted key and the theme's
            // normal text color for the value.
            Color keyColor = GetMutedTextColor();
            Color valueColor = GetForeColorForTheme();

            string k = (key ?? string.Empty).Trim();
            string v = (value ?? string.Empty).Trim();
            string section = (groupHeader ?? string.Empty).Trim();

            // Section names are compared ignoring case, so the header passed in must match one of
            // these literals apart from case and outer whitespace.
            if (string.Equals(section, "Formasyon ve Trendler Bilgileri", StringComparison.OrdinalIgnoreCase))
            {
                // Key color in this section depends on the theme: a light gray on the dark theme
                // and a dark slate on the light one.
                keyColor = _theme == WorkspaceTheme.Dark
                    ? Color.FromArgb(210, 218, 226)
                    : Color.FromArgb(54, 62, 74);

                // Keys starting with any of these prefixes get orange for both key and value, and
                // no later branch runs for them.
                if (k.StartsWith("Formasyon Modelleri", StringComparison.OrdinalIgnoreCase) ||
                    k.StartsWith("RSI →", StringComparison.OrdinalIgnoreCase) ||
                    k.StartsWith("Tepe Trend", StringComparison.OrdinalIgnoreCase) ||
                    k.StartsWith("Dip Trend", StringComparison.OrdinalIgnoreCase) ||
                    k.StartsWith("Kanal Sıkışma", StringComparison.OrdinalIgnoreCase) ||
                    k.StartsWith("Fibonacci Oranları", StringComparison.OrdinalIgnoreCase))
                {
                    keyColor = Color.Orange;
                    valueColor = Color.Orange;
                }
                else if (k.StartsWith("FormasyonTrendi", StringComparison.OrdinalIgnoreCase))
                {
                    // The value is matched exactly against fixed bull and bear labels, so extra
                    // text around the label falls back to the muted color.
                    valueColor = ResolveFormasyonTrendColor(v);
                }
                else if (k.StartsWith("Formasyon Onay Bar Sayısı", StringComparison.OrdinalIgnoreCase) ||
                         k.StartsWith("OnayBar", StringComparison.OrdinalIgnoreCase))
                {
                    valueColor = GetStrongTextColor();
                }
                else if (k.StartsWith("Formasyon Onaya Uzaklık", StringComparison.OrdinalIgnoreCase) ||
                         k.StartsWith("Hedef_", StringComparison.OrdinalIgnoreCase))
                {
                    // Distance and target values are colored by sign, e.g. "-3.2" red and "4"
                    // green.
                    valueColor = ResolveSignedNumberColor(v);
                }
                else if (k.StartsWith("Hareketlilik Ortalaması", StringComparison.OrdinalIgnoreCase))
                {
                    valueColor = Color.DodgerBlue;
                }
                else if (k.StartsWith("Formasyon Modelleri", StringComparison.OrdinalIgnoreCase))
                {
                    valueColor = GetMarketTabUnderlineColor();
                }
                else if (k.StartsWith("RSI Uyumsuzluk", StringComparison.OrdinalIgnoreCase))
                {
                    valueColor = ResolveRsiInfoColor(v);
                }
                else if (k.StartsWith("Tepe Trend", StringComparison.OrdinalIgnoreCase) ||
                         k.StartsWith("Dip Trend", StringComparison.OrdinalIgnoreCase))
                {
                    valueColor = GetStrongTextColor();
                }
                else if (k.Equals("Değeri", StringComparison.OrdinalIgnoreCase))
                {
                    valueColor = GetStrongTextColor();
                }
                else if (k.StartsWith("Eğimi", StringComparison.OrdinalIgnoreCase))
                {
                    valueColor = ResolveTrendDirectionColor(v);
                }
                else if (k.StartsWith("Fiyat Nerde", StringComparison.OrdinalIgnoreCase))
                {
                    valueColor = ResolveFormasyonTrendLocationColor(v);
                }
                else if (k.StartsWith("Fiyatın Uzaklığı", StringComparison.OrdinalIgnoreCase))
                {
                    valueColor = ResolveSignedNumberColor(v);
                }
                else if (k.StartsWith("Fibonacci Oranları", StringComparison.OrdinalIgnoreCase))
                {
                    valueColor = GetMarketTabUnderlineColor();
                }
                else if (k.StartsWith("3 ZigZag", StringComparison.OrdinalIgnoreCase) ||
                         k.StartsWith("4 ZigZag", StringComparison.OrdinalIgnoreCase) ||
                         k.StartsWith("5 ZigZag", StringComparison.OrdinalIgnoreCase) ||
                         k.StartsWith("5 ZigZagNo", StringComparison.OrdinalIgnoreCase))
                {
                    valueColor = GetStrongTextColor();
                }
            }
            else if (string.Equals(section, "Seçili Bar", StringComparison.OrdinalIgnoreCase))
            {
                keyColor = GetMutedTextColor();
                valueColor = GetForeColorForTheme();
            }
            else if (string.Equals(section, "TrendYon", StringComparison.OrdinalIgnoreCase))
            {
                keyColor = GetMutedTextColor();
                if (k.Equals("Durum", StringComparison.OrdinalIgnoreCase))
                {
                    valueColor = ResolveIndicatorStateColor(v);
                }
                else if (k.Equals("Sayaç", StringComparison.OrdinalIgnoreCase))
                {
                    valueColor = GetStrongTextColor();
                }
            }
            else if (string.Equals(section, "Ftrend", StringComparison.OrdinalIgnoreCase))
            {
                keyColor = GetMutedTextColor();
                // The Ftrend rows are colored by the color name that starts the key, using the
                // same fixed color for key and value.
                if (k.StartsWith("Gri", StringComparison.OrdinalIgnoreCase))
                {
                    keyColor = Color.FromArgb(150, 158, 168);
                    valueColor = Color.FromArgb(150, 158, 168);
                }
                else if (k.StartsWith("Fuşya", StringComparison.OrdinalIgnoreCase))
                {
                    keyColor = Color.FromArgb(255, 64, 214);
                    valueColor = Color.FromArgb(255, 64, 214);
                }
                else if (k.StartsWith("Turkuaz", StringComparison.OrdinalIgnoreCase))
                {
                    keyColor = Color.FromArgb(0, 225, 225);
                    valueColor = Color.FromArgb(0, 225, 225);
                }
            }
            else if (string.Equals(section, "Pivot1453", StringComparison.OrdinalIgnoreCase))
            {
                keyColor = GetMutedTextColor();

                if (k.Equals("Durum", StringComparison.OrdinalIgnoreCase))
                {
                    valueColor = ResolveIndicatorStateColor(v);
                }
                else if (k.Equals("Seviye", StringComparison.OrdinalIgnoreCase))
                {
                    valueColor = GetStrongTextColor();
                }
            }

            // Overrides are applied after all rules, so a caller-supplied color replaces whatever
            // the section logic chose.
            if (keyColorOverride.HasValue)
            {
                keyColor = keyColorOverride.Value;
            }

            if (valueColorOverride.HasValue)
            {
                valueColor = valueColorOverride.Value;
            }

            item.ForeColor = keyColor;
            item.BackColor = GetPanelColor();
            item.SubItems[0].ForeColor = keyColor;
            item.SubItems[1].ForeColor = valueColor;
            // Without this flag WinForms draws every subitem with the item's own style and the
            // per-column fore colors set here would not show.
            item.UseItemStyleForSubItems = false;
            item.BackColor = GetPanelColor();
            item.SubItems[0].BackColor = GetPanelColor();
            item.SubItems[1].BackColor = GetPanelColor();
            item.ForeColor = keyColor;
            item.SubItems[0].ForeColor = keyColor;
            item.SubItems[1].BackColor = GetPanelColor();
        }

        /// <summary>
        /// Same create-or-update flow as AddOrUpdateIndicatorInfoRow, but it always passes
        /// keyColorOverride and hands valueColorOverride through in the value slot. instanceSuffix
        /// is the last parameter here, not the sixth, so positional calls must be ordered
        /// accordingly.
        /// </summary>
        private void AddOrUpdateIndicatorInfoRowWithKeyColor(
            ListViewGroup group,
            string itemId,
            string key,
            string value,
            HashSet<string> touchedItems,
            Color keyColorOverride,
            Color? valueColorOverride = null,
            string instanceSuffix = null)
        {
            if (_indicatorInfoList == null || group == null || string.IsNullOrWhiteSpace(itemId))
            {
                return;
            }

            string safeValue = value ?? "-";
            string effectiveItemId = itemId;
            if (!string.IsNullOrWhiteSpace(instanceSuffix))
            {
                effectiveItemId = itemId + "_" + instanceSuffix;
            }

            // Recorded before the lookup so an unchanged existing row still survives the removal
            // pass.
            touchedItems.Add(effectiveItemId);

            ListViewItem existingItem = null;
            foreach (ListViewItem item in _indicatorInfoList.Items)
            {
                if (string.Equals(item.Name, effectiveItemId, StringComparison.OrdinalIgnoreCase))
                {
                    existingItem = item;
                    break;
                }
            }

            if (existingItem == null)
            {
                ListViewItem newItem = new ListViewItem(key);
                newItem.Name = effectiveItemId;
                newItem.Group = group;
                newItem.SubItems.Add(safeValue);

                ApplyIndicatorInfoRowColors(newItem, key, safeValue, group.Header,
                    new Color?(keyColorOverride), valueColorOverride);

                _indicatorInfoList.Items.Add(newItem);
                return;
            }

            // Guarantees two subitems before coloring, which indexes SubItems[1].
            if (existingItem.SubItems.Count == 0)
            {
                existingItem.SubItems.Add(safeValue);
            }
            else
            {
                existingItem.SubItems[0].Text = key;
            }

            if (existingItem.SubItems.Count < 2)
            {
                existingItem.SubItems.Add(safeValue);
            }
            else
            {
                existingItem.SubItems[1].Text = safeValue;
            }

            existingItem.Group = group;
            ApplyIndicatorInfoRowColors(existingItem, key, safeValue, group.Header,
                new Color?(keyColorOverride), valueColorOverride);
        }

        /// <summary>
        /// Upper-cases the text and tests substrings in order: empty, "-" or anything containing
        /// "YOK" is muted, then "PU" gives green and "NU" gives red. Because "PU" is tested first,
        /// text containing both codes is green.
        /// </summary>
        private Color ResolveRsiInfoColor(string text)
        {
            string normalized = (text ?? string.Empty).Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(normalized) || normalized == "-")
            {
                return GetMutedTextColor();
            }

            if (normalized.Contains("YOK"))
            {
                return GetMutedTextColor();
            }

            if (normalized.Contains("PU"))
            {
                return Color.FromArgb(46, 204, 113);
            }

            if (normalized.Contains("NU"))
            {
                return Color.FromArgb(255, 82, 111);
            }

            return GetForeColorForTheme();
        }

        /// <summary>
        /// Case-sensitive exact comparison after trimming. "BOĞA" and the bear stop or
        /// broken-formation labels map to green, "AYI" and the bull stop or broken-formation labels
        /// map to red, and any other text is muted.
        /// </summary>
        private Color ResolveFormasyonTrendColor(string text)
        {
            string normalized = (text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(normalized) || normalized == "-")
            {
                return GetMutedTextColor();
            }

            if (normalized == "BOĞA" || normalized == "AYI(stop)" || normalized == "AYI(BozulmuşFormasyon)")
            {
                return Color.FromArgb(80, 220, 120);
            }

            if (normalized == "AYI" || normalized == "BOĞA(stop)" || normalized == "BOĞA(BozulmuşFormasyon)")
            {
                return Color.Red;
            }

            return GetMutedTextColor();
        }

        /// <summary>
        /// Works on accent-stripped upper case text. The overbought and oversold phrases are tested
        /// before the plain "BOGA" and "AYI" checks, because those phrases also contain the shorter
        /// words and would otherwise be colored green or red.
        /// </summary>
        private Color ResolveTrendYonDetailColor(string text)
        {
            string normalized = NormalizeTurkishText(text);
            if (string.IsNullOrWhiteSpace(normalized) || normalized == "-")
            {
                return GetMutedTextColor();
            }

            if (normalized.Contains("KARARSIZ"))
            {
                return Color.FromArgb(0, 225, 225);              // Turkuaz
            }

            if (normalized.Contains("BOGA ASIRI ALIS"))
            {
                return Color.Orange;
            }

            if (normalized.Contains("AYI ASIRI SATIS"))
            {
                return Color.Blue;
            }

            if (normalized.Contains("BOGA"))
            {
                return Color.FromArgb(80, 220, 120);             // Yeşil
            }

            if (normalized.Contains("AYI"))
            {
                return Color.Red;
            }

            return GetMutedTextColor();
        }

        /// <summary>
        /// Stop and broken markers are detected first so that, for example, "Boğa (stop)"
        /// upper-cases to "BOĞA (STOP)" and returns IndianRed instead of the plain bull green. Only
        /// text without either marker reaches the bull, bear, undecided and overbought or oversold
        /// checks.
        /// </summary>
        private Color ResolveIndicatorStateColor(string text)
        {
            string normalized = (text ?? string.Empty).Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(normalized) || normalized == "-")
            {
                return GetMutedTextColor();
            }

            bool hasStop = normalized.Contains("STOP");
            bool hasBozul = normalized.Contains("BOZUL");

            // Upper-casing keeps the Turkish letters, so these checks compare against "Ğ" and "İ"
            // rather than the normalized ASCII forms used by the other resolvers.
            if (normalized.Contains("BOĞA") || normalized.Contains("YENİ BOĞA"))
            {
                if (hasStop || hasBozul)
                {
                    return Color.IndianRed;
                }
            }

            if (normalized.Contains("AYI") || normalized.Contains("YENİ AYI"))
            {
                if (hasStop || hasBozul)
                {
                    return Color.SeaGreen;
                }
            }

            if (normalized.Contains("BOĞA") || normalized.Contains("YENİ BOĞA"))
            {
                return Color.FromArgb(46, 204, 113);
            }

            if (normalized.Contains("AYI") || normalized.Contains("YENİ AYI"))
            {
                return Color.FromArgb(255, 82, 111);
            }

            if (normalized.Contains("KARARSIZ"))
            {
                return Color.FromArgb(46, 196, 182);
            }

            if (normalized.Contains("AŞIRI ALIŞ"))
            {
                return Color.Orange;
            }

            if (normalized.Contains("AŞIRI SATIŞ"))
            {
                return Color.RoyalBlue;
            }

            return GetForeColorForTheme();
        }

        /// <summary>
        /// Tries a full numeric parse first, giving red below zero, green above and the strong
        /// color for zero. If parsing fails, a leading sign decides: "+3 bar" does not parse but
        /// starts with "+", so it is green.
        /// </summary>
        private Color ResolveSignedNumberColor(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || text == "-")
            {
                return GetMutedTextColor();
            }

            string normalized = text.Trim();
            if (TryParseIndicatorDecimal(normalized, out decimal number))
            {
                if (number < 0)
                {
                    return Color.FromArgb(255, 82, 111);
                }

                if (number > 0)
                {
                    return Color.FromArgb(46, 204, 113);
                }

                return GetStrongTextColor();
            }

            if (normalized.StartsWith("-", StringComparison.Ordinal))
            {
                return Color.FromArgb(255, 82, 111);
            }

            if (normalized.StartsWith("+", StringComparison.Ordinal))
            {
                return Color.FromArgb(46, 204, 113);
            }

            return GetStrongTextColor();
        }

        /// <summary>
        /// Compares the value at index with the one before it: values [10, 12] at index 1 give
        /// green, [12, 10] give red, and equal values give the strong color. Index 0 has no
        /// predecessor and gets the strong color; a null list or an out-of-range index gets the
        /// muted color.
        /// </summary>
        private Color ResolveVolumeChangeColor(IList<float> values, int index)
        {
            if (values == null || values.Count == 0 || index < 0 || index >= values.Count)
            {
                return GetMutedTextColor();
            }

            float current = values[index];
            if (index <= 0)
            {
                return GetStrongTextColor();
            }

            float prev = values[index - 1];
            if (current > prev)
            {
                return Color.FromArgb(46, 204, 113);
            }

            if (current < prev)
            {
                return Color.FromArgb(255, 82, 111);
            }

            return GetStrongTextColor();
        }

        /// <summary>
        /// Returns true on the first culture and style combination that parses, leaving value set
        /// from that attempt.
        /// </summary>
        private bool TryParseIndicatorDecimal(string text, out decimal value)
        {
            // The current culture is tried first without group separators, so under tr-TR "1,5"
            // parses as 1.5 and "94.5" is not read as 945; then the invariant culture, then the
            // current culture with group separators. NumberStyles.Any also accepts currency
            // symbols and parentheses, so "(5)" parses as -5.
            return decimal.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out value)
                   || decimal.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out value)
                   || decimal.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out value);
        }

        /// <summary>
        /// Rising and bull words are tested before falling and bear words, so text containing both
        /// is green. "Yükselen" normalizes to "YUKSELEN" and matches "YUKSEL".
        /// </summary>
        private Color ResolveTrendDirectionColor(string text)
        {
            string normalized = NormalizeTurkishText(text);
            if (normalized.Contains("YUKSEL") || normalized.Contains("BOGA"))
            {
                return Color.FromArgb(46, 204, 113);
            }

            if (normalized.Contains("DUSEN") || normalized.Contains("AYI"))
            {
                return Color.FromArgb(255, 82, 111);
            }

            if (normalized.Contains("ESIT"))
            {
                return GetStrongTextColor();
            }

            return GetForeColorForTheme();
        }

        /// <summary>
        /// Any text containing "UST", e.g. "ÜSTÜNDE" normalized to "USTUNDE", is green before the
        /// "ALT" or "ASAGI" checks run, and other text gets the theme color.
        /// </summary>
        private Color ResolveTrendLocationColor(string text)
        {
            string normalized = NormalizeTurkishText(text);
            if (normalized.Contains("UST") || normalized.Contains("YUKARI KIRDI"))
            {
                return Color.FromArgb(46, 204, 113);
            }

            if (normalized.Contains("ALT") || normalized.Contains("ASAGI"))
            {
                return Color.FromArgb(255, 82, 111);
            }

            return GetForeColorForTheme();
        }

        /// <summary>
        /// Builds a copy of the source with every list rebuilt as a new list, and null lists
        /// replaced by empty ones, so the calculation below appends to or edits lists that do not
        /// belong to source. Returns null for a null source.
        /// </summary>
        private Pivot1453Verileri CreatePivot1453InfoForSelectedBar(Pivot1453Verileri source, string symbol)
        {
            if (source == null)
            {
                return null;
            }

            // The non-list fields are assigned as they are, without being rebuilt.
            Pivot1453Verileri info = new Pivot1453Verileri
            {
                PozitifKrosBar = source.PozitifKrosBar != null ? new List<int>(source.PozitifKrosBar) : new List<int>(),
                PozitifKrosFiyat = source.PozitifKrosFiyat != null ? new List<float>(source.PozitifKrosFiyat) : new List<float>(),
                NegatifKrosBar = source.NegatifKrosBar != null ? new List<int>(source.NegatifKrosBar) : new List<int>(),
                NegatifKrosFiyat = source.NegatifKrosFiyat != null ? new List<float>(source.NegatifKrosFiyat) : new List<float>(),
                BarSayisi = source.BarSayisi,
                H = source.H,
                O = source.O,
                L = source.L,
                C = source.C,
                V = source.V,
                Mov60 = source.Mov60,
                Mov90 = source.Mov90,
                Mov180 = source.Mov180,
                Mov270 = source.Mov270,
                Mov360 = source.Mov360,
                BogaSeviyeler = source.BogaSeviyeler != null
                    ? source.BogaSeviyeler.Select(x => x != null ? new List<float>(x) : new List<float>()).ToList()
                    : new List<List<float>>(),
                AyiSeviyeler = source.AyiSeviyeler != null
                    ? source.AyiSeviyeler.Select(x => x != null ? new List<float>(x) : new List<float>()).ToList()
                    : new List<List<float>>()
            };

            // Any exception from the calculation is swallowed, and the copy is still returned in
            // whatever state the call left it.
            try
            {
                Pivot1453.HesaplaSonBarBilgileri(info, symbol, 0);
            }
            catch
            {
            }

            return info;
        }

        /// <summary>
        /// Same substring order as ResolveTrendLocationColor, but with the formation palette:
        /// brighter green, plain red, gray for "ESIT", and only the full "ASAGI KIRDI" phrase
        /// rather than any "ASAGI" counting as below.
        /// </summary>
        private Color ResolveFormasyonTrendLocationColor(string text)
        {
            string normalized = NormalizeTurkishText(text);
            if (normalized.Contains("UST") || normalized.Contains("YUKARI KIRDI"))
            {
                return Color.FromArgb(80, 220, 120);
            }

            if (normalized.Contains("ALT") || normalized.Contains("ASAGI KIRDI"))
            {
                return Color.Red;
            }

            if (normalized.Contains("ESIT"))
            {
                return Color.Gray;
            }

            return GetForeColorForTheme();
        }

        /// <summary>
        /// Trims, upper-cases with invariant rules and maps the Turkish letters to ASCII so the
        /// resolvers can match plain keywords: "Düşen" becomes "DÜŞEN" and then "DUSEN". Null or
        /// whitespace gives an empty string, so callers can call Contains without a null check.
        /// </summary>
        private string NormalizeTurkishText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            return text.Trim()
                .ToUpperInvariant()
                .Replace("Ç", "C")
                .Replace("Ğ", "G")
                .Replace("İ", "I")
                .Replace("Ö", "O")
                .Replace("Ş", "S")
                .Replace("Ü", "U")
                .Replace("ı", "I");
        }

        /// <summary>
        /// Removes every row whose Name the current pass did not add to touchedItems, including
        /// rows with no Name. It has to run after all rows of the pass have been written.
        /// </summary>
        private void RemoveIndicatorInfoRowsNotTouched(HashSet<string> touchedItems)
        {
            if (_indicatorInfoList == null)
            {
                return;
            }

            // Iterates backwards so RemoveAt does not shift rows that have not been visited yet.
            for (int i = _indicatorInfoList.Items.Count - 1; i >= 0; i--)
            {
                ListViewItem item = _indicatorInfoList.Items[i];
                if (item == null)
                {
                    continue;
                }

                if (item.Name == null || !touchedItems.Contains(item.Name))
                {
                    _indicatorInfoList.Items.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Drops groups whose header is not in touchedGroups, using that set's own comparer, unlike
        /// EnsureIndicatorGroup, which matches headers ignoring case.
        /// </summary>
        private void RemoveIndicatorGroupsNotTouched(HashSet<string> touchedGroups)
        {
            if (_indicatorInfoList == null)
            {
                return;
            }

            for (int i = _indicatorInfoList.Groups.Count - 1; i >= 0; i--)
            {
                ListViewGroup group = _indicatorInfoList.Groups[i];
                if (group == null)
                {
                    continue;
                }

                if (!touchedGroups.Contains(group.Header))
                {
                    _indicatorInfoList.Groups.RemoveAt(i);
                }
            }
        }


        /// <summary>
        /// Formats the element at index, or returns "-" when the series is null or the index is
        /// outside it, which the color resolvers then treat as no data.
        /// </summary>
        private string SafeSeriesValue(List<float> series, int index)
        {
            if (series == null || index < 0 || index >= series.Count)
            {
                return "-";
            }

            return FormatRawNumber(series[index]);
        }

        /// <summary>
        /// Adds a row to the formation section only when the value is meaningful. With
        /// allowNegative false, 0 and -1.5 are skipped and 2.5 is shown; with it true, only exactly
        /// 0 is skipped. A skipped row is not marked as touched, so a row shown on an earlier pass
        /// is removed by the later cleanup.
        /// </summary>
        private void AppendFiboRow(
            string itemId,
            string label,
            List<float> series,
            int index,
            HashSet<string> touchedItems,
            bool allowNegative = false)
        {
            if (series == null || index < 0 || index >= series.Count)
            {
                return;
            }

            float value = series[index];
            if (!allowNegative && value <= 0f)
            {
                return;
            }

            if (allowNegative && value == 0f)
            {
                return;
            }

            ListViewGroup group = EnsureIndicatorGroup("Formasyon ve Trendler Bilgileri");
            AddOrUpdateIndicatorInfoRow(group, itemId, label, FormatRawNumber(value), touchedItems, null, null);
        }

        /// <summary>
        /// Returns the index of the first visible item, or -1 when there is no list, no top item,
        /// or reading TopItem throws.
        /// </summary>
        private int GetListViewTopIndex(ListView list)
        {
            if (list == null)
            {
                return -1;
            }

            try
            {
                return list.TopItem != null ? list.TopItem.Index : -1;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Restores a saved scroll position after the items were rebuilt, clamping the index to the
        /// new count: 40 with 25 items becomes 24. A negative index, as returned when nothing was
        /// saved, or an empty list leaves the scroll position unchanged.
        /// </summary>
        private void RestoreListViewTopIndex(ListView list, int topIndex)
        {
            if (list == null || topIndex < 0 || list.Items.Count == 0)
            {
                return;
            }

            int safeIndex = Math.Max(0, Math.Min(topIndex, list.Items.Count - 1));
            try
            {
                list.TopItem = list.Items[safeIndex];
            }
            catch
            {
                // Falls back to scrolling the row into view when setting TopItem throws, and
                // ignores a failure there too.
                try
                {
                    list.EnsureVisible(safeIndex);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Resets the grids and labels independently, skipping any control that is null, so it can
        /// run before the depth panel is fully built.
        /// </summary>
        private void ClearDepthPanel()
        {
            if (_depthBidGrid != null) _depthBidGrid.Rows.Clear();
            if (_depthAskGrid != null) _depthAskGrid.Rows.Clear();
            if (_depthBidTotalLabel != null) _depthBidTotalLabel.Text = "Toplam Alış Lotu: -";
            if (_depthAskTotalLabel != null) _depthAskTotalLabel.Text = "Toplam Satış Lotu: -";
            if (_lblDepthLastPrice != null) _lblDepthLastPrice.Text = "-";
            if (_lblDepthLastSubPrice != null) _lblDepthLastSubPrice.Text = "-";
        }

        /// <summary>
        /// Replaces the grid contents with one row per level, showing price, size and order count.
        /// The grid must be non-null and have columns named Price, Size and Total, where Total
        /// receives the order count. Each row's Tag holds a fresh DepthLevelRow carrying the
        /// largest order count of the side.
        /// </summary>
        private void BindDepthGrid(DataGridView grid, List<DepthLevelRow> source, bool isBid)
        {
            // Layout is suspended during the rebuild, and the finally block resumes it even on the
            // early return for an empty source.
            grid.SuspendLayout();

            try
            {
                grid.Rows.Clear();

                if (source == null || source.Count == 0)
                {
                    return;
                }

                float cumulative = 0f;
                float maxOrderCount = 0f;
                var preparedRows = new List<DepthLevelRow>(source.Count);

                // Bid levels are reversed from their source order, while ask levels keep theirs.
                var ordered = isBid
                    ? source.AsEnumerable().Reverse().ToList()
                    : source.ToList();

                foreach (DepthLevelRow src in ordered)
                {

                    cumulative += Math.Max(0f, src.Size);

                    var row = new DepthLevelRow
                    {
                        Price = src.Price,
                        Size = src.Size,
                        OrderCount = src.OrderCount,
                        IsBid = isBid
                    };

                    preparedRows.Add(row);

                    // The maximum is collected in this first pass because every row must know it,
                    // which is why rows are added to the grid only in the second loop.
                    if (row.OrderCount > maxOrderCount)
                        maxOrderCount = row.OrderCount;
                }

                foreach (DepthLevelRow row in preparedRows)
                {
                    int idx = grid.Rows.Add(
                        FormatRawNumber(row.Price),
                        FormatRawNumber(row.Size),
                        FormatRawNumber(row.OrderCount)
                    );

                    DataGridViewRow gridRow = grid.Rows[idx];
                    row.MaxOrderCount = maxOrderCount;
                    gridRow.Tag = row;

                    // Bid prices are drawn red and ask prices green, with the same color when
                    // selected so selection does not hide the side.
                    Color priceColor = isBid
                        ? Color.FromArgb(255, 82, 111)
                        : Color.FromArgb(46, 204, 113);

                    gridRow.Cells["Price"].Style.ForeColor = priceColor;
                    gridRow.Cells["Price"].Style.SelectionForeColor = priceColor;

                    gridRow.Cells["Size"].Style.ForeColor = GetForeColorForTheme();
                    gridRow.Cells["Size"].Style.SelectionForeColor = GetForeColorForTheme();

                    gridRow.Cells["Total"].Style.ForeColor = GetForeColorForTheme();
                    gridRow.Cells["Total"].Style.SelectionForeColor = GetForeColorForTheme();
                }
            }
            finally
            {
                grid.ResumeLayout();
            }
        }

        // TradeWorkspaceForm.cs içinde yardımcı metodlar

        private Color ResolveDepthMidColor(float last, List<DepthLevelRow> bids, List<DepthLevelRow> asks)
        {
            // A zero or negative last price means no trade is known and gets the muted color.
            if (last <= 0) return GetMutedTextColor();

            // LAST fiyatına en yakın olan alış (alacıcı) veya satış (satıcı) fiyatı hangisi?
            bool isAsk = asks != null && asks.Any(x => Math.Abs(x.Price - last) < 0.0000001f);
            // A price within 1e-7 of a level counts as equal, to allow for float rounding. An ask
            // match is checked first, so a price present on both sides gives green.
            bool isBid = bids != null && bids.Any(x => Math.Abs(x.Price - last) < 0.0000001f);

            if (isAsk) return Color.FromArgb(46, 204, 113); // Yeşil (Alıcı baskın)
            if (isBid) return Color.FromArgb(255, 82, 111); // Kırmızı (Satıcı baskın)

            // Hiçbirinde tam eşleşmiyorsa (aradaysa), farkı kıyasla
            float minAskDiff = (asks != null && asks.Count > 0) ? asks.Min(x => Math.Abs(x.Price - last)) : float.MaxValue;
            // A missing or empty side uses float.MaxValue so that the other side wins. With last
            // 10.05, nearest ask 10.06 (diff 0.01) and nearest bid 10.02 (diff 0.03), the result
            // is green; ties and two empty sides also give green.
            float minBidDiff = (bids != null && bids.Count > 0) ? bids.Min(x => Math.Abs(x.Price - last)) : float.MaxValue;

            if (minAskDiff <= minBidDiff) return Color.FromArgb(46, 204, 113); // Yeşil
            return Color.FromArgb(255, 82, 111); // Kırmızı
        }

        /// <summary>
        /// Applies the same decision as ResolveDepthMidColor but returns an arrow, up where that
        /// method gives green and down where it gives red, so the two must be changed together. It
        /// returns an empty string for a non-positive last price.
        /// </summary>
        private string ResolveDepthMidDirectionGlyph(float last, List<DepthLevelRow> bids, List<DepthLevelRow> asks)
        {
            if (last <= 0) return string.Empty;

            bool isAsk = asks != null && asks.Any(x => Math.Abs(x.Price - last) < 0.0000001f);
            bool isBid = bids != null && bids.Any(x => Math.Abs(x.Price - last) < 0.0000001f);

            if (isAsk) return "↑";
            if (isBid) return "↓";

            float minAskDiff = (asks != null && asks.Count > 0) ? asks.Min(x => Math.Abs(x.Price - last)) : float.MaxValue;
            float minBidDiff = (bids != null && bids.Count > 0) ? bids.Min(x => Math.Abs(x.Price - last)) : float.MaxValue;

            if (minAskDiff <= minBidDiff) return "↑";
            return "↓";
        }
    }
}
