// Settings of the plug-in: the display switches and period choices of each indicator, the detail
// chart's theme, and the base addresses of the Binance spot and futures APIs and of the portal.
namespace ideal.Properties
{
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// Built once, when the class is first used, and passed through
        /// ApplicationSettingsBase.Synchronized. The cast back to Settings gives callers the typed
        /// properties. Every user of Settings.Default shares this one object. A value one indicator
        /// writes, such as the period selections CizMiniChartOverlay sets, is therefore seen by the
        /// others at once, even before Save.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        /// <summary>
        /// This is the only instance the shown code reads and writes. Values set through it stay in
        /// memory until Save is called. CizMiniChartOverlay calls Save right after writing the four
        /// Ftrend period selections.
        /// </summary>
        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// The handler is attached per instance, so each new Settings gets its own. Default uses
        /// the instance built by the static field above. The handler runs on every Save, before the
        /// values are written out.
        /// </summary>
        public Settings()
        {
            // Mono writes every user-scoped value on Save, an unread one as an empty string: each
            // value is given to itself first, so the saved file holds what the program reads.
            SettingsSaving += (s, e) =>
            {
                // Properties lists every declared setting, application-scoped ones too. Reading
                // through the indexer loads the stored value, or the DefaultSettingValueAttribute
                // text converted to the property's type when nothing was stored. Writing it back
                // sets that value on the instance.
                foreach (global::System.Configuration.SettingsProperty p in Properties)
                    this[p.Name] = this[p.Name];
            };
        }

        /// <summary>
        /// Each property below follows the same pattern. The attribute gives the default as text,
        /// converted to the property's type on first read. The getter unboxes this[name], so the
        /// key string must name a declared setting exactly and the stored value must have that
        /// type, or the access throws. Renaming a property without its key, or the key without the
        /// property, breaks it.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Formasyon_DestekDirencAcKapa
        {
            get { return ((bool)(this["Formasyon_DestekDirencAcKapa"])); }
            set { this["Formasyon_DestekDirencAcKapa"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Formasyon_DolguD21T21AcKapa
        {
            get { return ((bool)(this["Formasyon_DolguD21T21AcKapa"])); }
            set { this["Formasyon_DolguD21T21AcKapa"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Formasyon_DolguD31T31AcKapa
        {
            get { return ((bool)(this["Formasyon_DolguD31T31AcKapa"])); }
            set { this["Formasyon_DolguD31T31AcKapa"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Formasyon_FormasyonBilgisiAcKapa
        {
            get { return ((bool)(this["Formasyon_FormasyonBilgisiAcKapa"])); }
            set { this["Formasyon_FormasyonBilgisiAcKapa"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Formasyon_GecmisAyniFormasyonAcKapa
        {
            get { return ((bool)(this["Formasyon_GecmisAyniFormasyonAcKapa"])); }
            set { this["Formasyon_GecmisAyniFormasyonAcKapa"] = value; }
        }

        /// <summary>
        /// This is free text: the setter stores any string without checking it against a list of
        /// choices.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3ZigZag")]
        public string Formasyon_GecmisAyniZigzagSecimi
        {
            get { return ((string)(this["Formasyon_GecmisAyniZigzagSecimi"])); }
            set { this["Formasyon_GecmisAyniZigzagSecimi"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Formasyon_GecmisDestekDirencAcKapa
        {
            get { return ((bool)(this["Formasyon_GecmisDestekDirencAcKapa"])); }
            set { this["Formasyon_GecmisDestekDirencAcKapa"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Formasyon_GecmisSinyalAcKapa
        {
            get { return ((bool)(this["Formasyon_GecmisSinyalAcKapa"])); }
            set { this["Formasyon_GecmisSinyalAcKapa"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Formasyon_HarmonicFibo0XC0BCAcKapa
        {
            get { return ((bool)(this["Formasyon_HarmonicFibo0XC0BCAcKapa"])); }
            set { this["Formasyon_HarmonicFibo0XC0BCAcKapa"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Formasyon_HarmonicFiboAAcKapa
        {
            get { return ((bool)(this["Formasyon_HarmonicFiboAAcKapa"])); }
            set { this["Formasyon_HarmonicFiboAAcKapa"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Formasyon_HarmonicFiboBAcKapa
        {
            get { return ((bool)(this["Formasyon_HarmonicFiboBAcKapa"])); }
            set { this["Formasyon_HarmonicFiboBAcKapa"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Formasyon_HarmonicFiboCAcKapa
        {
            get { return ((bool)(this["Formasyon_HarmonicFiboCAcKapa"])); }
            set { this["Formasyon_HarmonicFiboCAcKapa"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Formasyon_HarmonicFiboDAcKapa
        {
            get { return ((bool)(this["Formasyon_HarmonicFiboDAcKapa"])); }
            set { this["Formasyon_HarmonicFiboDAcKapa"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Formasyon_HarmonicFiboXDAcKapa
        {
            get { return ((bool)(this["Formasyon_HarmonicFiboXDAcKapa"])); }
            set { this["Formasyon_HarmonicFiboXDAcKapa"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Formasyon_HarmonicFibosuAcKapa
        {
            get { return ((bool)(this["Formasyon_HarmonicFibosuAcKapa"])); }
            set { this["Formasyon_HarmonicFibosuAcKapa"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Formasyon_Hedef1AcKapa
        {
            get { return ((bool)(this["Formasyon_Hedef1AcKapa"])); }
            set { this["Formasyon_Hedef1AcKapa"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Formasyon_Hedef2AcKapa
        {
            get { return ((bool)(this["Formasyon_Hedef2AcKapa"])); }
            set { this["Formasyon_Hedef2AcKapa"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Formasyon_ImpulseAcKapa
        {
            get { return ((bool)(this["Formasyon_ImpulseAcKapa"])); }
            set { this["Formasyon_ImpulseAcKapa"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Formasyon_KlasikFiboAcKapa
        {
            get { return ((bool)(this["Formasyon_KlasikFiboAcKapa"])); }
            set { this["Formasyon_KlasikFiboAcKapa"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("2ZigZag")]
        public string Formasyon_KlasikFiboSecimi
        {
            get { return ((string)(this["Formasyon_KlasikFiboSecimi"])); }
            set { this["Formasyon_KlasikFiboSecimi"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool Formasyon_NbarOptimizeAcKapa
        {
            get { return ((bool)(this["Formasyon_NbarOptimizeAcKapa"])); }
            set { this["Formasyon_NbarOptimizeAcKapa"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Formasyon_OnayEtiketiAcKapa
        {
            get { return ((bool)(this["Formasyon_OnayEtiketiAcKapa"])); }
            set { this["Formasyon_OnayEtiketiAcKapa"] = value; }
        }

        /// <summary>
        /// The default text is the same word the Ftrend code writes for a bull direction ("BOĞA").
        /// It is stored with the Turkish letter as is, so any comparison needs exactly those
        /// characters.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("BOĞA")]
        public string Formasyon_OptimizeAyiBogaSec
        {
            get { return ((string)(this["Formasyon_OptimizeAyiBogaSec"])); }
            set { this["Formasyon_OptimizeAyiBogaSec"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool Formasyon_OranliGosterAcKapa
        {
            get { return ((bool)(this["Formasyon_OranliGosterAcKapa"])); }
            set { this["Formasyon_OranliGosterAcKapa"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Formasyon_RSIAcKapa
        {
            get { return ((bool)(this["Formasyon_RSIAcKapa"])); }
            set { this["Formasyon_RSIAcKapa"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Formasyon_SinyalAcKapa
        {
            get { return ((bool)(this["Formasyon_SinyalAcKapa"])); }
            set { this["Formasyon_SinyalAcKapa"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Formasyon_TepeDipEtiketleriAcKapa
        {
            get { return ((bool)(this["Formasyon_TepeDipEtiketleriAcKapa"])); }
            set { this["Formasyon_TepeDipEtiketleriAcKapa"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Formasyon_TrendD2D1AcKapa
        {
            get { return ((bool)(this["Formasyon_TrendD2D1AcKapa"])); }
            set { this["Formasyon_TrendD2D1AcKapa"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Formasyon_TrendD3D1AcKapa
        {
            get { return ((bool)(this["Formasyon_TrendD3D1AcKapa"])); }
            set { this["Formasyon_TrendD3D1AcKapa"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Formasyon_TrendT2T1AcKapa
        {
            get { return ((bool)(this["Formasyon_TrendT2T1AcKapa"])); }
            set { this["Formasyon_TrendT2T1AcKapa"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Formasyon_TrendT3T1AcKapa
        {
            get { return ((bool)(this["Formasyon_TrendT3T1AcKapa"])); }
            set { this["Formasyon_TrendT3T1AcKapa"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Formasyon_TrendTDEtiketAcKapa
        {
            get { return ((bool)(this["Formasyon_TrendTDEtiketAcKapa"])); }
            set { this["Formasyon_TrendTDEtiketAcKapa"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Formasyon_ZigZagAcKapa
        {
            get { return ((bool)(this["Formasyon_ZigZagAcKapa"])); }
            set { this["Formasyon_ZigZagAcKapa"] = value; }
        }

        /// <summary>
        /// Ftrend's mini chart reads this. When on, TrendYon.HesaplaDetay runs on the same period's
        /// bars, and each close segment takes TrendYon.DurumRengi of its end bar's state; a "Yeni
        /// BOĞA" bar, for example, draws lime. When off, the close stays white and TrendYon is not
        /// computed.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool Ftrend_BarRenkTrendYonOlsunMU
        {
            get { return ((bool)(this["Ftrend_BarRenkTrendYonOlsunMU"])); }
            set { this["Ftrend_BarRenkTrendYonOlsunMU"] = value; }
        }

        /// <summary>
        /// Ftrend.Ciz reads this. When on, it scans bars 0 to n-4 so that the next two closes
        /// always exist; with 100 bars that is bars 0 to 96. With three bars or fewer, nothing is
        /// scanned.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Ftrend_BenzerlikAcKapa
        {
            get { return ((bool)(this["Ftrend_BenzerlikAcKapa"])); }
            set { this["Ftrend_BenzerlikAcKapa"] = value; }
        }

        /// <summary>
        /// Ftrend.Ciz writes one state label per line at x = bar count + 1, at the line's last
        /// value. It does so only when this switch, the line's own Goster switch and a numeric last
        /// value all hold. The label reads like "Gri: BOĞA 7 bar, fiyat Üstünde".
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Ftrend_CizgilerinDurumuAcKapa
        {
            get { return ((bool)(this["Ftrend_CizgilerinDurumuAcKapa"])); }
            set { this["Ftrend_CizgilerinDurumuAcKapa"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Ftrend_FusyaCizgiGoster
        {
            get { return ((bool)(this["Ftrend_FusyaCizgiGoster"])); }
            set { this["Ftrend_FusyaCizgiGoster"] = value; }
        }

        /// <summary>
        /// Fuchsia points are drawn only while Ftrend_NoktalarıAcKapa is on as well. The
        /// point-value label at the right does not check this switch.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Ftrend_FusyaNoktaGoster
        {
            get { return ((bool)(this["Ftrend_FusyaNoktaGoster"])); }
            set { this["Ftrend_FusyaNoktaGoster"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Ftrend_GriCizgiGoster
        {
            get { return ((bool)(this["Ftrend_GriCizgiGoster"])); }
            set { this["Ftrend_GriCizgiGoster"] = value; }
        }

        /// <summary>
        /// Gray points also need Ftrend_NoktalarıAcKapa to be on. Their colour then depends on
        /// Ftrend_GriNoktaYukselenDusenRenk.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Ftrend_GriNoktaGoster
        {
            get { return ((bool)(this["Ftrend_GriNoktaGoster"])); }
            set { this["Ftrend_GriNoktaGoster"] = value; }
        }

        /// <summary>
        /// Applies to gray points only. Against a point at 100, a close of 105 draws lime, 95 draws
        /// red, and exactly 100 keeps gray. When off, every gray point stays gray.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Ftrend_GriNoktaYukselenDusenRenk
        {
            get { return ((bool)(this["Ftrend_GriNoktaYukselenDusenRenk"])); }
            set { this["Ftrend_GriNoktaYukselenDusenRenk"] = value; }
        }

        /// <summary>
        /// With Ftrend_OtoPeriyotAcKapa on, CizMiniChartOverlay overwrites this with the auto set's
        /// first entry and saves it. After the reversal that entry is drawn last, in slot 3, the
        /// box whose bottom sits at 2 on the panel's 0..100 scale.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public string Ftrend_MultiPeriyot1Secimi
        {
            get { return ((string)(this["Ftrend_MultiPeriyot1Secimi"])); }
            set { this["Ftrend_MultiPeriyot1Secimi"] = value; }
        }

        /// <summary>
        /// With auto periods on, this takes the auto set's second entry, which is drawn in slot 2,
        /// the box with its bottom at 27.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("240")]
        public string Ftrend_MultiPeriyot2Secimi
        {
            get { return ((string)(this["Ftrend_MultiPeriyot2Secimi"])); }
            set { this["Ftrend_MultiPeriyot2Secimi"] = value; }
        }

        /// <summary>
        /// With auto periods on, this takes the auto set's third entry, which is drawn in slot 1,
        /// the box with its bottom at 52.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("G")]
        public string Ftrend_MultiPeriyot3Secimi
        {
            get { return ((string)(this["Ftrend_MultiPeriyot3Secimi"])); }
            set { this["Ftrend_MultiPeriyot3Secimi"] = value; }
        }

        /// <summary>
        /// With auto periods on, this takes the auto set's fourth entry. It is drawn first, in slot
        /// 0, the top box, running from 77 to 98.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("AktifPeriyot")]
        public string Ftrend_MultiPeriyot4Secimi
        {
            get { return ((string)(this["Ftrend_MultiPeriyot4Secimi"])); }
            set { this["Ftrend_MultiPeriyot4Secimi"] = value; }
        }

        /// <summary>
        /// Ftrend.Ciz writes "{name} Nokta: value" for each line right of the last bar, at the
        /// point's level, formatted 0.##; 1234.567 shows as 1234.57. A NaN last point writes
        /// nothing. The key keeps the property's spelling with a capital A, so both must change
        /// together.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Ftrend_NoktaDegeriAcKApa
        {
            get { return ((bool)(this["Ftrend_NoktaDegeriAcKApa"])); }
            set { this["Ftrend_NoktaDegeriAcKApa"] = value; }
        }

        /// <summary>
        /// Chooses where the point loop starts. On, it starts at bar 0 and every past point is
        /// drawn; off, only the last bar's point is drawn. With 500 bars and all three lines on,
        /// that is up to 1500 labels instead of 3.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool Ftrend_NoktalariCizgiOlarakAcKapa
        {
            get { return ((bool)(this["Ftrend_NoktalariCizgiOlarakAcKapa"])); }
            set { this["Ftrend_NoktalariCizgiOlarakAcKapa"] = value; }
        }

        /// <summary>
        /// Master switch over the three per-line Nokta switches. The key holds the dotless ı, so a
        /// key typed with a plain i does not find it.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Ftrend_NoktalarıAcKapa
        {
            get { return ((bool)(this["Ftrend_NoktalarıAcKapa"])); }
            set { this["Ftrend_NoktalarıAcKapa"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool Ftrend_OranliGosterAcKapa
        {
            get { return ((bool)(this["Ftrend_OranliGosterAcKapa"])); }
            set { this["Ftrend_OranliGosterAcKapa"] = value; }
        }

        /// <summary>
        /// When on, every CizMiniChartOverlay call drops the periods it was given, takes four from
        /// PeriyotHelper.GetOtoSet for the chart's period, and saves them. Each draw therefore
        /// triggers Save and the SettingsSaving handler above. If the set has fewer than four
        /// entries, the indexing throws, the surrounding catch swallows it, and no mini chart is
        /// drawn.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool Ftrend_OtoPeriyotAcKapa
        {
            get { return ((bool)(this["Ftrend_OtoPeriyotAcKapa"])); }
            set { this["Ftrend_OtoPeriyotAcKapa"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool Ftrend_OverlayAcKapa
        {
            get { return ((bool)(this["Ftrend_OverlayAcKapa"])); }
            set { this["Ftrend_OverlayAcKapa"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Ftrend_TurkuazCizgiGoster
        {
            get { return ((bool)(this["Ftrend_TurkuazCizgiGoster"])); }
            set { this["Ftrend_TurkuazCizgiGoster"] = value; }
        }

        /// <summary>
        /// Turquoise points are drawn only while Ftrend_NoktalarıAcKapa is on as well.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Ftrend_TurkuazNoktaGoster
        {
            get { return ((bool)(this["Ftrend_TurkuazNoktaGoster"])); }
            set { this["Ftrend_TurkuazNoktaGoster"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Pivot1453_DolguAcKapa
        {
            get { return ((bool)(this["Pivot1453_DolguAcKapa"])); }
            set { this["Pivot1453_DolguAcKapa"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Pivot1453_EmaAcKapa
        {
            get { return ((bool)(this["Pivot1453_EmaAcKapa"])); }
            set { this["Pivot1453_EmaAcKapa"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool Pivot1453_GecmisPivotlarGoster
        {
            get { return ((bool)(this["Pivot1453_GecmisPivotlarGoster"])); }
            set { this["Pivot1453_GecmisPivotlarGoster"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool Pivot1453_KisaPivotAcKapa
        {
            get { return ((bool)(this["Pivot1453_KisaPivotAcKapa"])); }
            set { this["Pivot1453_KisaPivotAcKapa"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool Pivot1453_KiyasAcKapa
        {
            get { return ((bool)(this["Pivot1453_KiyasAcKapa"])); }
            set { this["Pivot1453_KiyasAcKapa"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool Pivot1453_OranliGosterAcKapa
        {
            get { return ((bool)(this["Pivot1453_OranliGosterAcKapa"])); }
            set { this["Pivot1453_OranliGosterAcKapa"] = value; }
        }

        /// <summary>
        /// These have the same four defaults as the Ftrend period selections but separate keys, so
        /// each indicator keeps and saves its own choice.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public string TrendYon_MultiPeriyot1Secimi
        {
            get { return ((string)(this["TrendYon_MultiPeriyot1Secimi"])); }
            set { this["TrendYon_MultiPeriyot1Secimi"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("240")]
        public string TrendYon_MultiPeriyot2Secimi
        {
            get { return ((string)(this["TrendYon_MultiPeriyot2Secimi"])); }
            set { this["TrendYon_MultiPeriyot2Secimi"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("G")]
        public string TrendYon_MultiPeriyot3Secimi
        {
            get { return ((string)(this["TrendYon_MultiPeriyot3Secimi"])); }
            set { this["TrendYon_MultiPeriyot3Secimi"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("AktifPeriyot")]
        public string TrendYon_MultiPeriyot4Secimi
        {
            get { return ((string)(this["TrendYon_MultiPeriyot4Secimi"])); }
            set { this["TrendYon_MultiPeriyot4Secimi"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool TrendYon_OranliGosterAcKapa
        {
            get { return ((bool)(this["TrendYon_OranliGosterAcKapa"])); }
            set { this["TrendYon_OranliGosterAcKapa"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool TrendYon_OtoPeriyotAcKapa
        {
            get { return ((bool)(this["TrendYon_OtoPeriyotAcKapa"])); }
            set { this["TrendYon_OtoPeriyotAcKapa"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool TrendYon_OverlayAcKapa
        {
            get { return ((bool)(this["TrendYon_OverlayAcKapa"])); }
            set { this["TrendYon_OverlayAcKapa"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool TrendYon_isaretAcKapa
        {
            get { return ((bool)(this["TrendYon_isaretAcKapa"])); }
            set { this["TrendYon_isaretAcKapa"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool detayformkoyuzemin
        {
            get { return ((bool)(this["detayformkoyuzemin"])); }
            set { this["detayformkoyuzemin"] = value; }
        }

        /// <summary>
        /// Application-scoped, like the next two. Their values come from the application's
        /// configuration or this default, not from the per-user values the settings above keep.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://api.binance.com")]
        public string BinanceSpotBaseUrl
        {
            get { return ((string)(this["BinanceSpotBaseUrl"])); }
            set { this["BinanceSpotBaseUrl"] = value; }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://fapi.binance.com")]
        public string BinanceFuturesBaseUrl
        {
            get { return ((string)(this["BinanceFuturesBaseUrl"])); }
            set { this["BinanceFuturesBaseUrl"] = value; }
        }

        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://portal.example")]
        public string PortalBaseUrl
        {
            get { return ((string)(this["PortalBaseUrl"])); }
            set { this["PortalBaseUrl"] = value; }
        }
    }
}
