/*
 * Holds the on/off switches and zigzag choices for the formation overlays, and keeps one shared
 * copy of them stored as indented JSON. CreateDefault builds a fresh set from the application
 * settings. The static store loads Current from the JSON file on first access. When that file is
 * missing or unreadable, it falls back to those defaults and writes them out. Save normalizes the
 * settings, replaces the shared instance, rewrites the file and, unless told not to, raises
 * SettingsChanged so listeners can redraw. Normalize runs on every load and save path, so blank
 * selections and a switched-off harmonic parent are corrected in one place.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace ideal.TradeWorkspace
{
    /// <summary>
    /// TradeWorkspace icin formasyon ve grafik etiket ayarlarini tasiyan sade veri modeli.
    /// Varsayilan degerler ideal.Properties.Settings.Default ayarlarindan alinir.
    /// </summary>
    public sealed class TradeWorkspaceFormasyonSettings
    {
        /// <summary>
        /// Each switch is a plain auto-property. When Json.NET reads a file that lacks a key, the
        /// property keeps false, or null for the two strings, rather than the application-setting
        /// default.
        /// </summary>
        public bool Hedef1Acik { get; set; }
        public bool Hedef2Acik { get; set; }
        public bool DolguD21T21Acik { get; set; }
        public bool DolguD31T31Acik { get; set; }
        public bool ZigZagAcik { get; set; }
        public bool TrendTDEtiketAcik { get; set; }
        public bool TepeDipEtiketAcik { get; set; }
        public bool HarmonicFiboAcik { get; set; }
        /// <summary>
        /// The six harmonic sub-switches, from this one through HarmonicFiboXDAcik, depend on
        /// HarmonicFiboAcik: Normalize clears all of them whenever that parent is off.
        /// </summary>
        public bool HarmonicFibo0XC0BCAcik { get; set; }
        public bool HarmonicFiboAAcik { get; set; }
        public bool HarmonicFiboBAcik { get; set; }
        public bool HarmonicFiboCAcik { get; set; }
        public bool HarmonicFiboDAcik { get; set; }
        public bool HarmonicFiboXDAcik { get; set; }
        public bool DestekDirencAcik { get; set; }
        public bool GecmisDestekDirencAcik { get; set; }
        public bool GecmisAyniFormasyonAcik { get; set; }
        /// <summary>
        /// Zigzag choice kept as text, such as "3ZigZag". CreateDefault and Normalize replace a
        /// null or whitespace value with "3ZigZag".
        /// </summary>
        public string GecmisAyniZigzagSecimi { get; set; }
        public bool RsiAcik { get; set; }
        public bool KlasikFiboAcik { get; set; }
        /// <summary>
        /// Same scheme as GecmisAyniZigzagSecimi, but the fallback is "2ZigZag".
        /// </summary>
        public string KlasikFiboSecimi { get; set; }
        public bool ImpulseAcik { get; set; }
        public bool SinyalAcik { get; set; }
        public bool GecmisSinyalAcik { get; set; }
        public bool TrendT3T1Acik { get; set; }
        public bool TrendT2T1Acik { get; set; }
        public bool TrendD3D1Acik { get; set; }
        public bool TrendD2D1Acik { get; set; }
        public bool OnayEtiketiAcik { get; set; }

        /// <summary>
        /// Builds a new instance on each call, so callers may change it freely. The two selection
        /// strings fall back when the stored setting is blank; for example, an empty
        /// Formasyon_KlasikFiboSecimi yields "2ZigZag". Harmonic children are copied as stored even
        /// when the parent is off, until Normalize runs.
        /// </summary>
        public static TradeWorkspaceFormasyonSettings CreateDefault()
        {
            var settings = ideal.Properties.Settings.Default;
            return new TradeWorkspaceFormasyonSettings
            {
                Hedef1Acik = settings.Formasyon_Hedef1AcKapa,
                Hedef2Acik = settings.Formasyon_Hedef2AcKapa,
                DolguD21T21Acik = settings.Formasyon_DolguD21T21AcKapa,
                DolguD31T31Acik = settings.Formasyon_DolguD31T31AcKapa,
                ZigZagAcik = settings.Formasyon_ZigZagAcKapa,
                TrendTDEtiketAcik = settings.Formasyon_TrendTDEtiketAcKapa,
                TepeDipEtiketAcik = settings.Formasyon_TepeDipEtiketleriAcKapa,
                HarmonicFiboAcik = settings.Formasyon_HarmonicFibosuAcKapa,
                HarmonicFibo0XC0BCAcik = settings.Formasyon_HarmonicFibo0XC0BCAcKapa,
                HarmonicFiboAAcik = settings.Formasyon_HarmonicFiboAAcKapa,
                HarmonicFiboBAcik = settings.Formasyon_HarmonicFiboBAcKapa,
                HarmonicFiboCAcik = settings.Formasyon_HarmonicFiboCAcKapa,
                HarmonicFiboDAcik = settings.Formasyon_HarmonicFiboDAcKapa,
                HarmonicFiboXDAcik = settings.Formasyon_HarmonicFiboXDAcKapa,
                DestekDirencAcik = settings.Formasyon_DestekDirencAcKapa,
                GecmisDestekDirencAcik = settings.Formasyon_GecmisDestekDirencAcKapa,
                GecmisAyniFormasyonAcik = settings.Formasyon_GecmisAyniFormasyonAcKapa,
                GecmisAyniZigzagSecimi = string.IsNullOrWhiteSpace(settings.Formasyon_GecmisAyniZigzagSecimi) ? "3ZigZag" : settings.Formasyon_GecmisAyniZigzagSecimi,
                RsiAcik = settings.Formasyon_RSIAcKapa,
                KlasikFiboAcik = settings.Formasyon_KlasikFiboAcKapa,
                KlasikFiboSecimi = string.IsNullOrWhiteSpace(settings.Formasyon_KlasikFiboSecimi) ? "2ZigZag" : settings.Formasyon_KlasikFiboSecimi,
                ImpulseAcik = settings.Formasyon_ImpulseAcKapa,
                SinyalAcik = settings.Formasyon_SinyalAcKapa,
                GecmisSinyalAcik = settings.Formasyon_GecmisSinyalAcKapa,
                TrendT3T1Acik = settings.Formasyon_TrendT3T1AcKapa,
                TrendT2T1Acik = settings.Formasyon_TrendT2T1AcKapa,
                TrendD3D1Acik = settings.Formasyon_TrendD3D1AcKapa,
                TrendD2D1Acik = settings.Formasyon_TrendD2D1AcKapa,
                OnayEtiketiAcik = settings.Formasyon_OnayEtiketiAcKapa
            };
        }
    }

    /// <summary>
    /// Process-wide holder of the active settings. All members are static, so every caller shares
    /// the same instance and the same event.
    /// </summary>
    public static class TradeWorkspaceFormasyonSettingsStore
    {
        /// <summary>
        /// Null until the first read of Current or the first Save. Save assigns it before writing
        /// the file, so a failed write still leaves the new values in memory, but SettingsChanged
        /// is not raised.
        /// </summary>
        private static TradeWorkspaceFormasyonSettings _current;

        /// <summary>
        /// Raised with a null sender after a successful write, and only when raiseChanged is true.
        /// The default write inside Load passes false, so a first access notifies nobody.
        /// </summary>
        public static event EventHandler SettingsChanged;

        /// <summary>
        /// Calls Load on first access. Load never returns null, so later reads return the cached
        /// object without touching the disk.
        /// </summary>
        public static TradeWorkspaceFormasyonSettings Current
        {
            get
            {
                if (_current == null)
                    _current = Load();
                return _current;
            }
        }

        /// <summary>
        /// A fixed subfolder under the application base directory. It does not depend on the
        /// current working directory.
        /// </summary>
        public static string FilePath
        {
            get
            {
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WELROVIO", "tradeworkspace_formasyon_ayar.json");
            }
        }

        /// <summary>
        /// Reads the JSON file and normalizes it. Any exception, such as denied access or malformed
        /// JSON, falls through to the defaults, and so does a file whose content deserializes to
        /// null. Those defaults are then written over the file without raising SettingsChanged. If
        /// that write fails, the failure is ignored and the defaults are still returned.
        /// </summary>
        public static TradeWorkspaceFormasyonSettings Load()
        {
            try
            {
                string file = FilePath;
                string dir = Path.GetDirectoryName(file);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                if (File.Exists(file))
                {
                    TradeWorkspaceFormasyonSettings loaded =
                        JsonConvert.DeserializeObject<TradeWorkspaceFormasyonSettings>(File.ReadAllText(file));
                    if (loaded != null)
                        return Normalize(loaded);
                }
            }
            catch
            {
            }

            // Reached only when no usable file was read. Save also makes these defaults the cached
            // instance.
            TradeWorkspaceFormasyonSettings defaults = TradeWorkspaceFormasyonSettings.CreateDefault();
            try
            {
                Save(defaults, false);
            }
            catch
            {
            }
            return defaults;
        }

        /// <summary>
        /// Normalizes the given object in place and keeps that same object as the shared instance,
        /// without copying it, so later changes by the caller show through Current. A null argument
        /// stores fresh defaults. IO errors from the directory or file calls propagate to the
        /// caller.
        /// </summary>
        public static void Save(TradeWorkspaceFormasyonSettings settings, bool raiseChanged = true)
        {
            _current = Normalize(settings ?? TradeWorkspaceFormasyonSettings.CreateDefault());
            string file = FilePath;
            string dir = Path.GetDirectoryName(file);
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            File.WriteAllText(file, JsonConvert.SerializeObject(_current, Formatting.Indented));

            if (raiseChanged && SettingsChanged != null)
                SettingsChanged(null, EventArgs.Empty);
        }

        /// <summary>
        /// Changes the instance it receives and returns that same instance. Example: a file with
        /// KlasikFiboSecimi "" and HarmonicFiboAcik false but HarmonicFiboAAcik true comes back
        /// with KlasikFiboSecimi "2ZigZag" and HarmonicFiboAAcik false.
        /// </summary>
        private static TradeWorkspaceFormasyonSettings Normalize(TradeWorkspaceFormasyonSettings settings)
        {
            settings.GecmisAyniZigzagSecimi = string.IsNullOrWhiteSpace(settings.GecmisAyniZigzagSecimi)
                ? "3ZigZag"
                : settings.GecmisAyniZigzagSecimi;
            settings.KlasikFiboSecimi = string.IsNullOrWhiteSpace(settings.KlasikFiboSecimi)
                ? "2ZigZag"
                : settings.KlasikFiboSecimi;
            if (!settings.HarmonicFiboAcik)
            {
                settings.HarmonicFibo0XC0BCAcik = false;
                settings.HarmonicFiboAAcik = false;
                settings.HarmonicFiboBAcik = false;
                settings.HarmonicFiboCAcik = false;
                settings.HarmonicFiboDAcik = false;
                settings.HarmonicFiboXDAcik = false;
            }
            return settings;
        }
    }
}
