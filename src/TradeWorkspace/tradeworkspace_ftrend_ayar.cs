/*
 * Holds seven on/off flags for drawing grey, fuchsia and turquoise dots and lines, saves them as
 * indented JSON in a fixed file under the application base directory, and provides a dialog that
 * edits them. The store loads the file once, on the first read of Current, and falls back to
 * defaults when the file is missing, unreadable or deserializes to null. The dialog fills its
 * checkboxes from the settings object it is given. Each toggle then rebuilds a full settings
 * object and saves it at once, which replaces the cached instance and raises SettingsChanged, so
 * listeners update while the dialog is still open.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace ideal.TradeWorkspace
{
    public sealed class TradeWorkspaceFtrendSettings
    {
        public bool GriNoktaKapanisaGoreRenklendir { get; set; }
        public bool GriNoktaAcik { get; set; }
        public bool FusyaNoktaAcik { get; set; }
        public bool TurkuazNoktaAcik { get; set; }
        public bool GriCizgiAcik { get; set; }
        public bool FusyaCizgiAcik { get; set; }
        public bool TurkuazCizgiAcik { get; set; }

        /// <summary>
        /// Returns a new instance on each call, with the two fuchsia flags off and the other five
        /// on.
        /// </summary>
        public static TradeWorkspaceFtrendSettings CreateDefault()
        {
            return new TradeWorkspaceFtrendSettings
            {
                GriNoktaKapanisaGoreRenklendir = true,
                GriNoktaAcik = true,
                FusyaNoktaAcik = false,
                TurkuazNoktaAcik = true,
                GriCizgiAcik = true,
                FusyaCizgiAcik = false,
                TurkuazCizgiAcik = true
            };
        }
    }

    public static class TradeWorkspaceFtrendSettingsStore
    {
        /// <summary>
        /// Stays null until Current is first read or Save runs. Load does not set it when reading
        /// succeeds; the Current getter assigns the result.
        /// </summary>
        private static TradeWorkspaceFtrendSettings _current;

        /// <summary>
        /// Raised with a null sender, and only from Save when raiseChanged is true.
        /// </summary>
        public static event EventHandler SettingsChanged;

        public static TradeWorkspaceFtrendSettings Current
        {
            get
            {
                if (_current == null)
                    _current = Load();
                return _current;
            }
        }

        /// <summary>
        /// The path is rebuilt on every access and depends only on the application base directory.
        /// </summary>
        public static string FilePath =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WELROVIO", "tradeworkspace_ftrend_ayar.json");

        public static TradeWorkspaceFtrendSettings Load()
        {
            try
            {
                var path = FilePath;
                var dir = Path.GetDirectoryName(path);
                // The directory is created even on a read, so that the default save further down
                // has somewhere to write.
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                if (File.Exists(path))
                {
                    var json = File.ReadAllText(path);
                    // Properties absent from the file keep the bool default false, not the
                    // CreateDefault values. For example, a file containing {} loads with all seven
                    // flags off. A JSON null literal gives null here and falls through to the
                    // defaults.
                    var loaded = JsonConvert.DeserializeObject<TradeWorkspaceFtrendSettings>(json);
                    if (loaded != null)
                        return loaded;
                }
            }
            catch { }

            // Reached when the file is absent, parses to null, or reading or parsing throws. In
            // each case the file is overwritten with defaults.
            var def = TradeWorkspaceFtrendSettings.CreateDefault();
            try
            {
                // Passes raiseChanged false so the first load notifies nobody. A failed write is
                // ignored and the defaults are still returned; Save has already cached them by
                // then.
                Save(def, false);
            }
            catch { }
            return def;
        }

        public static void Save(TradeWorkspaceFtrendSettings settings, bool raiseChanged = true)
        {
            // A null argument becomes fresh defaults. The cache is updated before the disk write,
            // so if the write throws, the in-memory value has already changed but no event fires.
            _current = settings ?? TradeWorkspaceFtrendSettings.CreateDefault();
            var path = FilePath;
            var dir = Path.GetDirectoryName(path);
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            // Overwrites the whole file each time; nothing is merged with its earlier contents.
            File.WriteAllText(path, JsonConvert.SerializeObject(_current, Formatting.Indented));

            if (raiseChanged)
                SettingsChanged?.Invoke(null, EventArgs.Empty);
        }
    }

    public sealed class TradeWorkspaceFtrendSettingsForm : Form
    {
        private readonly WorkspaceTheme _theme;
        private readonly CheckBox _chkGriNoktaKapanisaGoreRenklendir;
        private readonly CheckBox _chkGriNokta;
        private readonly CheckBox _chkFusyaNokta;
        private readonly CheckBox _chkTurkuazNokta;
        private readonly CheckBox _chkGriCizgi;
        private readonly CheckBox _chkFusyaCizgi;
        private readonly CheckBox _chkTurkuazCizgi;

        /// <summary>
        /// settings is dereferenced directly, so it must not be null. Its values are only copied
        /// into the checkboxes and no reference to it is kept.
        /// </summary>
        public TradeWorkspaceFtrendSettingsForm(WorkspaceTheme theme, TradeWorkspaceFtrendSettings settings)
        {
            _theme = theme;
            Text = "Trade Workspace Ftrend Ayarlari";
            Width = 420;
            Height = 360;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // The theme only selects colours here. CreateCheckBox copies these colours, so they
            // must be set before the checkboxes are built.
            BackColor = theme == WorkspaceTheme.Dark
                ? Color.FromArgb(14, 18, 24)
                : Color.White;
            ForeColor = theme == WorkspaceTheme.Dark
                ? Color.FromArgb(228, 232, 236)
                : Color.FromArgb(36, 42, 52);

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 2,
                ColumnCount = 1,
                Padding = new Padding(12),
                BackColor = BackColor
            };
            // The first row takes all remaining height for the checkbox list. The second row is
            // fixed at 46 pixels for the button bar.
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46f));
            Controls.Add(root);

            var content = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = BackColor
            };
            root.Controls.Add(content, 0, 0);

            _chkGriNoktaKapanisaGoreRenklendir = CreateCheckBox("Gri Noktayi Kapanisa Gore Renklendir", settings.GriNoktaKapanisaGoreRenklendir);
            _chkGriNokta = CreateCheckBox("Gri Nokta Goster", settings.GriNoktaAcik);
            _chkFusyaNokta = CreateCheckBox("Fusya Nokta Goster", settings.FusyaNoktaAcik);
            _chkTurkuazNokta = CreateCheckBox("Turkuaz Nokta Goster", settings.TurkuazNoktaAcik);
            _chkGriCizgi = CreateCheckBox("Gri Cizgi Goster", settings.GriCizgiAcik);
            _chkFusyaCizgi = CreateCheckBox("Fusya Cizgi Goster", settings.FusyaCizgiAcik);
            _chkTurkuazCizgi = CreateCheckBox("Turkuaz Cizgi Goster", settings.TurkuazCizgiAcik);

            content.Controls.Add(_chkGriNoktaKapanisaGoreRenklendir);
            content.Controls.Add(_chkGriNokta);
            content.Controls.Add(_chkFusyaNokta);
            content.Controls.Add(_chkTurkuazNokta);
            content.Controls.Add(_chkGriCizgi);
            content.Controls.Add(_chkFusyaCizgi);
            content.Controls.Add(_chkTurkuazCizgi);
            // Handlers are attached only after the initial Checked values are set, so building the
            // form triggers no saves.
            WireLivePreviewEvents();

            // Right-to-left flow places the close button at the right edge.
            var bottom = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                BackColor = BackColor
            };
            root.Controls.Add(bottom, 0, 1);

            var closeButton = new Button
            {
                Text = "Kapat",
                Width = 92,
                Height = 30,
                BackColor = Color.FromArgb(24, 119, 242),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            closeButton.Click += (s, e) =>
            {
                // Returns OK regardless of what changed. Every change has already been saved by
                // the live handler, so closing writes nothing.
                DialogResult = DialogResult.OK;
                Close();
            };

            bottom.Controls.Add(closeButton);
        }

        private void WireLivePreviewEvents()
        {
            var checkboxes = new[]
            {
                _chkGriNoktaKapanisaGoreRenklendir,
                _chkGriNokta,
                _chkFusyaNokta,
                _chkTurkuazNokta,
                _chkGriCizgi,
                _chkFusyaCizgi,
                _chkTurkuazCizgi
            };

            foreach (var control in checkboxes)
            {
                if (control is CheckBox checkBox)
                    checkBox.CheckedChanged += HandleLivePreviewChanged;
            }
        }

        /// <summary>
        /// Every toggle writes the file and raises SettingsChanged. IO and access errors are
        /// swallowed, but Save has already replaced the cached settings, so the app uses the new
        /// value even if the file keeps the old one. Other exceptions, including any thrown by
        /// event handlers, propagate.
        /// </summary>
        private void HandleLivePreviewChanged(object sender, EventArgs e)
        {
            try
            {
                TradeWorkspaceFtrendSettingsStore.Save(BuildSettings());
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
            }
        }

        private CheckBox CreateCheckBox(string text, bool value)
        {
            // AutoSize is off and the width is fixed at 360, which fits the 420-wide dialog minus
            // its padding. Each checkbox gets its own Font instance.
            return new CheckBox
            {
                AutoSize = false,
                Width = 360,
                Height = 28,
                Text = text,
                Checked = value,
                ForeColor = ForeColor,
                BackColor = BackColor,
                Font = new Font("Segoe UI", 9.25f, FontStyle.Regular),
                Margin = new Padding(0, 0, 0, 6)
            };
        }

        /// <summary>
        /// Builds a new object from the current checkbox states on each call, so the instance the
        /// store caches is never one the form later mutates.
        /// </summary>
        private TradeWorkspaceFtrendSettings BuildSettings()
        {
            return new TradeWorkspaceFtrendSettings
            {
                GriNoktaKapanisaGoreRenklendir = _chkGriNoktaKapanisaGoreRenklendir.Checked,
                GriNoktaAcik = _chkGriNokta.Checked,
                FusyaNoktaAcik = _chkFusyaNokta.Checked,
                TurkuazNoktaAcik = _chkTurkuazNokta.Checked,
                GriCizgiAcik = _chkGriCizgi.Checked,
                FusyaCizgiAcik = _chkFusyaCizgi.Checked,
                TurkuazCizgiAcik = _chkTurkuazCizgi.Checked
            };
        }
    }
}
