/*
 * Stores four boolean display options for the trade-workspace Pivot1453 view in a JSON file next
 * to the application. TradeWorkspacePivot1453SettingsStore holds one shared in-memory copy, loads
 * it lazily and rewrites the file on every Save. On a successful Save with notification enabled it
 * raises SettingsChanged. TradeWorkspacePivot1453AyarlarForm reads Current to fill its check
 * boxes. Whenever any box changes, it builds a complete new settings object from all four boxes
 * and saves it, so listeners are notified on each toggle.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json;
using ideal.TradeWorkspace;

namespace ideal.GrafikAyarlar
{
    /// <summary>
    /// The properties have no initializers, so Newtonsoft leaves any property missing from the JSON
    /// at false, not at the CreateDefault values. For example, a file containing only
    /// {"EmaAcik":true} loads with GecmisPivotlarGoster and DolguGoster both false.
    /// </summary>
    public sealed class TradeWorkspacePivot1453Settings
    {
        public bool EmaAcik { get; set; }
        public bool GecmisPivotlarGoster { get; set; }
        public bool DolguGoster { get; set; }
        public bool KisaPivotlarGoster { get; set; }

        /// <summary>
        /// Fallback used when no file exists, when the file cannot be read or parsed, or when Save
        /// is given null: past pivots and fill are on, the EMA lines and short pivots are off.
        /// </summary>
        public static TradeWorkspacePivot1453Settings CreateDefault()
        {
            return new TradeWorkspacePivot1453Settings
            {
                EmaAcik = false,
                GecmisPivotlarGoster = true,
                DolguGoster = true,
                KisaPivotlarGoster = false
            };
        }
    }

    public static class TradeWorkspacePivot1453SettingsStore
    {
        /// <summary>
        /// Shared copy behind Current; it is replaced by Save and filled on first read.
        /// </summary>
        private static TradeWorkspacePivot1453Settings _current;

        public static event EventHandler SettingsChanged;

        /// <summary>
        /// The file is read only on the first access; later reads return the cached object until
        /// Save replaces it.
        /// </summary>
        public static TradeWorkspacePivot1453Settings Current
        {
            get
            {
                if (_current == null)
                {
                    _current = Load();
                }

                return _current;
            }
        }

        /// <summary>
        /// Recomputed on each access as BaseDirectory/WELROVIO/tradeworkspace_pivot1453_ayar.json,
        /// so the file follows the application's install folder.
        /// </summary>
        public static string FilePath
        {
            get
            {
                string dir = Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "WELROVIO"
                );

                return Path.Combine(
                    dir,
                    "tradeworkspace_pivot1453_ayar.json"
                );
            }
        }

        /// <summary>
        /// Any exception while creating the folder, reading the file or parsing the JSON is
        /// swallowed, and the method falls through to the defaults. The caller always gets a
        /// non-null object.
        /// </summary>
        public static TradeWorkspacePivot1453Settings Load()
        {
            try
            {
                string file = FilePath;
                string dir = Path.GetDirectoryName(file);

                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                if (File.Exists(file))
                {
                    string json = File.ReadAllText(file);

                    TradeWorkspacePivot1453Settings loaded =
                        JsonConvert.DeserializeObject<TradeWorkspacePivot1453Settings>(json);

                    // A file whose JSON is the literal null deserializes to null and is treated
                    // like a missing file.
                    if (loaded != null)
                        return loaded;
                }
            }
            catch
            {
            }

            TradeWorkspacePivot1453Settings def =
                TradeWorkspacePivot1453Settings.CreateDefault();

            try
            {
                // The defaults are written back with raiseChanged false, so a first load creates
                // the file without firing SettingsChanged. A failed write is ignored and the
                // defaults are still returned.
                Save(def, false);
            }
            catch
            {
            }
            return def;
        }

        /// <summary>
        /// The whole file is overwritten with the given object each time; there is no merging with
        /// what is on disk.
        /// </summary>
        public static void Save(
            TradeWorkspacePivot1453Settings settings,
            bool raiseChanged = true)
        {
            // The cached copy is replaced before anything is written. If the folder creation or
            // the write below throws, Current already reflects the new values while the file still
            // holds the old ones.
            _current = settings ?? TradeWorkspacePivot1453Settings.CreateDefault();

            string file = FilePath;
            string dir = Path.GetDirectoryName(file);

            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            string json = JsonConvert.SerializeObject(
                _current,
                Formatting.Indented
            );

            File.WriteAllText(file, json);

            // The event fires with a null sender, and only after the file write succeeded.
            // Handlers run synchronously on the caller's thread, inside Save.
            if (raiseChanged && SettingsChanged != null)
                SettingsChanged(null, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Theme-aware dialog that edits the four trade-workspace settings and saves them immediately
    /// on every toggle.
    /// </summary>
    public sealed class TradeWorkspacePivot1453AyarlarForm : Form
    {
        private readonly WorkspaceTheme _theme;

        private readonly CheckBox _chkEmaCizgiler;
        private readonly CheckBox _chkGecmisPivotlar;
        private readonly CheckBox _chkDolgu;
        private readonly CheckBox _chkKisaPivotlar;

        public TradeWorkspacePivot1453AyarlarForm(WorkspaceTheme theme)
            : base()
        {
            _theme = theme;

            Text = "Pivot1453 Ayarları";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            Width = 250;
            Height = 350;

            // These colors must be set before CreateCheckBox runs, because each check box copies
            // the form's BackColor and ForeColor when it is created.
            BackColor = GetBackColor();
            ForeColor = GetForeColor();

            TableLayoutPanel table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(10),
                BackColor = BackColor
            };
            // Row 0 takes all remaining height for the scrolling list of options; row 1 is a fixed
            // 40-pixel footer for the close button.
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            Controls.Add(table);

            FlowLayoutPanel flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = BackColor
            };
            table.Controls.Add(flow, 0, 0);

            TradeWorkspacePivot1453Settings current =
                TradeWorkspacePivot1453SettingsStore.Current ??
                TradeWorkspacePivot1453Settings.CreateDefault();

            // Each box is created with its stored value before any handler is attached, so filling
            // the form does not trigger a save.
            _chkEmaCizgiler = CreateCheckBox(
                "Ortalama Çizgilerini Göster",
                current.EmaAcik);

            _chkGecmisPivotlar = CreateCheckBox(
                "Geçmiş Pivotları Göster",
                current.GecmisPivotlarGoster);

            _chkDolgu = CreateCheckBox(
                "Dolgu Göster",
                current.DolguGoster);

            _chkKisaPivotlar = CreateCheckBox(
                "Kısa Pivotları Göster",
                current.KisaPivotlarGoster);

            flow.Controls.Add(_chkEmaCizgiler);
            flow.Controls.Add(_chkGecmisPivotlar);
            flow.Controls.Add(_chkDolgu);
            flow.Controls.Add(_chkKisaPivotlar);

            // One handler per box saves all four current values together. A single toggle
            // therefore rewrites the file and raises SettingsChanged once.
            foreach (CheckBox item in new CheckBox[]
            {
                _chkEmaCizgiler,
                _chkGecmisPivotlar,
                _chkDolgu,
                _chkKisaPivotlar
            })
            {
                item.CheckedChanged += delegate
                {
                    SaveSettings();
                };
            }

            // RightToLeft flow places the close button against the footer's right edge.
            FlowLayoutPanel footer = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                BackColor = BackColor
            };
            table.Controls.Add(footer, 0, 1);

            Button btnClose = new Button
            {
                Text = "Kapat",
                Width = 110,
                Height = 28,
                FlatStyle = FlatStyle.Flat,
                BackColor = GetButtonBackColor(),
                ForeColor = GetButtonForeColor()
            };
            btnClose.Click += delegate
            {
                Close();
            };
            footer.Controls.Add(btnClose);
        }

        private CheckBox CreateCheckBox(
            string text,
            bool checkedValue)
        {
            return new CheckBox
            {
                AutoSize = false,
                Width = 220,
                Height = 28,
                Margin = new Padding(0, 0, 0, 6),
                Text = text,
                Checked = checkedValue,
                BackColor = BackColor,
                ForeColor = ForeColor,
                Font = new Font("Segoe UI", 9.25F, FontStyle.Regular)
            };
        }

        private Color GetBackColor()
        {
            // Any theme value other than Dark gets the light palette; the same rule holds for the
            // three color methods below.
            if (_theme != WorkspaceTheme.Dark)
            {
                return Color.FromArgb(245, 246, 248);
            }

            return Color.FromArgb(14, 18, 24);
        }

        private Color GetForeColor()
        {
            if (_theme != WorkspaceTheme.Dark)
            {
                return Color.FromArgb(36, 42, 52);
            }

            return Color.FromArgb(228, 232, 236);
        }

        private Color GetButtonBackColor()
        {
            if (_theme != WorkspaceTheme.Dark)
            {
                return Color.FromArgb(24, 119, 242);
            }

            return Color.FromArgb(34, 197, 94);
        }

        private Color GetButtonForeColor()
        {
            if (_theme != WorkspaceTheme.Dark)
            {
                return Color.White;
            }

            return Color.FromArgb(14, 18, 24);
        }

        /// <summary>
        /// Only IOException and UnauthorizedAccessException from the write are ignored. Other
        /// exceptions, including any thrown by a SettingsChanged handler, propagate to the
        /// CheckedChanged caller. Because Save updates the cache first, an ignored write failure
        /// still leaves the new values in Current.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                TradeWorkspacePivot1453SettingsStore.Save(BuildSettings());
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
            }
        }

        private TradeWorkspacePivot1453Settings BuildSettings()
        {
            return new TradeWorkspacePivot1453Settings
            {
                EmaAcik = _chkEmaCizgiler.Checked,
                GecmisPivotlarGoster = _chkGecmisPivotlar.Checked,
                DolguGoster = _chkDolgu.Checked,
                KisaPivotlarGoster = _chkKisaPivotlar.Checked
            };
        }
    }
}
