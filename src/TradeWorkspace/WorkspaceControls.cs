using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ideal.TradeWorkspace
{
    public enum WorkspaceTheme
    {
        Dark,
        Light,
        White,
        Night,
        Elite
    }

    /// <summary>
    /// Price is the bare price chart: it carries no bit, so a selection without any indicator
    /// layer reads as Price.
    /// </summary>
    [Flags]
    public enum WorkspaceIndicatorLayer
    {
        None = 0,
        /// <summary>
        /// Since Price and None are both 0, HasFlag(Price) is true for every value. A selection is
        /// plain Price only when it equals None.
        /// </summary>
        Price = 0,
        Formasyon = 1,
        TrendYon = 2,
        Ftrend = 4,
        Pivot1453 = 8
    }

    /// <summary>
    /// Header on/off switch: caption on the left, a pill track with the state text and a knob on
    /// the right. A click flips Checked and raises CheckedChanged.
    /// </summary>
    public sealed class WorkspaceToggleSwitchButton : Control
    {
        private bool _checked;
        private string _caption = string.Empty;
        private string _onStateText = "Açık";
        private string _offStateText = "Kapalı";
        private Color _onTrackColor = Color.FromArgb(50, 205, 50);
        private Color _offTrackColor = Color.FromArgb(185, 28, 28);
        private Color _captionColor = Color.Gray;
        private Color _stateTextColor = Color.White;
        private Color _trackBackgroundColor = Color.FromArgb(28, 37, 49);
        private Color _trackBorderColor = Color.FromArgb(51, 65, 85);

        public event EventHandler CheckedChanged;

        public WorkspaceToggleSwitchButton()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
            Cursor = Cursors.Hand;
        }

        public bool Checked
        {
            get => _checked;
            set
            {
                // Assigning the current state does nothing, so a CheckedChanged handler that sets
                // Checked again does not loop.
                if (_checked == value)
                    return;
                _checked = value;
                Invalidate();
                // The event is raised after the field changes, so handlers read the new state.
                CheckedChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public string Caption { get => _caption; set { _caption = value ?? string.Empty; Invalidate(); } }
        public string OnStateText { get => _onStateText; set { _onStateText = value ?? string.Empty; Invalidate(); } }
        public string OffStateText { get => _offStateText; set { _offStateText = value ?? string.Empty; Invalidate(); } }
        public Color OnTrackColor { get => _onTrackColor; set { _onTrackColor = value; Invalidate(); } }
        public Color OffTrackColor { get => _offTrackColor; set { _offTrackColor = value; Invalidate(); } }
        public Color CaptionColor { get => _captionColor; set { _captionColor = value; Invalidate(); } }
        public Color StateTextColor { get => _stateTextColor; set { _stateTextColor = value; Invalidate(); } }
        public Color TrackBackgroundColor { get => _trackBackgroundColor; set { _trackBackgroundColor = value; Invalidate(); } }
        public Color TrackBorderColor { get => _trackBorderColor; set { _trackBorderColor = value; Invalidate(); } }

        /// <summary>
        /// Sets the state from code (restore, theme pass) without raising CheckedChanged.
        /// </summary>
        public void SetCheckedSilently(bool value)
        {
            if (_checked == value)
                return;
            _checked = value;
            Invalidate();
        }

        protected override void OnClick(EventArgs e)
        {
            // Click handlers run before the flip and see the old state; CheckedChanged handlers
            // see the new one.
            base.OnClick(e);
            Checked = !Checked;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(BackColor);

            // The track keeps 4 px above and below but stays within 12 to 22 px. For example,
            // Height 30 gives 22, and Height 16 gives 12 even though the margin is lost.
            int trackHeight = Math.Max(12, Math.Min(22, Height - 8));
            // The track is at least twice its height so the pill has room for the knob. Otherwise
            // it takes half the width, capped at 72. For example, Width 200 gives 72, and Width 60
            // gives 44 at height 22.
            int trackWidth = Math.Max(trackHeight * 2, Math.Min(72, Width / 2));
            var track = new Rectangle(Width - trackWidth - 2, (Height - trackHeight) / 2, trackWidth, trackHeight);
            // Max(0) keeps the caption width non-negative when the track is wider than the
            // control.
            var captionRect = new Rectangle(0, 0, Math.Max(0, track.Left - 6), Height);
            TextRenderer.DrawText(g, _caption, Font, captionRect, _captionColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

            using (GraphicsPath path = BuildPill(track))
            {
                // A disabled switch shows the neutral track colour whatever its state.
                Color fill = Enabled ? (_checked ? _onTrackColor : _offTrackColor) : _trackBackgroundColor;
                using (var brush = new SolidBrush(fill))
                    g.FillPath(brush, path);
                using (var pen = new Pen(_trackBorderColor))
                    g.DrawPath(pen, path);
            }

            // The knob sits 2 px inside the track, so a 22 px track gives an 18 px knob.
            int knobSize = trackHeight - 4;
            int knobX = _checked ? track.Right - knobSize - 2 : track.Left + 2;
            using (var knob = new SolidBrush(Color.White))
                g.FillEllipse(knob, knobX, track.Top + 2, knobSize, knobSize);

            // The state text fills the side away from the knob. For example, a 72 px track with an
            // 18 px knob leaves 72 - 18 - 8 = 46 px of text width.
            var stateRect = _checked
                ? new Rectangle(track.Left + 4, track.Top, track.Width - knobSize - 8, track.Height)
                : new Rectangle(track.Left + knobSize + 4, track.Top, track.Width - knobSize - 8, track.Height);
            // The state text is bold and one point smaller than Font, but never below 6 pt.
            using (var stateFont = new Font(Font.FontFamily, Math.Max(6f, Font.Size - 1f), FontStyle.Bold))
                TextRenderer.DrawText(g, _checked ? _onStateText : _offStateText, stateFont, stateRect, _stateTextColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        private static GraphicsPath BuildPill(Rectangle r)
        {
            var path = new GraphicsPath();
            // Arcs as wide as the track height give round ends, and CloseFigure adds the straight
            // top and bottom edges. This needs a width of at least the height, which OnPaint
            // guarantees.
            int d = r.Height;
            path.AddArc(r.Left, r.Top, d, d, 90, 180);
            path.AddArc(r.Right - d, r.Top, d, d, 270, 180);
            path.CloseFigure();
            return path;
        }
    }

    /// <summary>
    /// Thin owner-drawn scroll bar. Value runs from 0 to Maximum (the largest offset, not the
    /// content size); LargeChange is the visible extent and sizes the thumb.
    /// </summary>
    public abstract class WorkspaceScrollBarBase : Control
    {
        private int _value;
        private int _maximum;
        private int _largeChange = 1;
        private bool _hover;
        private bool _dragging;
        private int _dragStartPos;
        private int _dragStartValue;
        private Color _trackColor = Color.FromArgb(16, 22, 30);
        private Color _thumbColor = Color.FromArgb(86, 97, 112);
        private Color _thumbHoverColor = Color.FromArgb(117, 130, 148);

        public event EventHandler ValueChanged;

        protected WorkspaceScrollBarBase()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        }

        protected abstract bool IsVertical { get; }

        public Color TrackColor { get => _trackColor; set { _trackColor = value; Invalidate(); } }
        public Color ThumbColor { get => _thumbColor; set { _thumbColor = value; Invalidate(); } }
        public Color ThumbHoverColor { get => _thumbHoverColor; set { _thumbHoverColor = value; Invalidate(); } }

        public int Maximum
        {
            get => _maximum;
            set
            {
                // Lowering Maximum below Value pulls Value down through its setter, so
                // ValueChanged fires.
                _maximum = Math.Max(0, value);
                if (_value > _maximum)
                    Value = _maximum;
                Invalidate();
            }
        }

        public int LargeChange
        {
            get => _largeChange;
            // LargeChange is at least 1 because it sizes the thumb and sets the page step.
            set { _largeChange = Math.Max(1, value); Invalidate(); }
        }

        public int Value
        {
            get => _value;
            set
            {
                // A value that clamps to the current one raises no ValueChanged.
                int clamped = Math.Max(0, Math.Min(_maximum, value));
                if (clamped == _value)
                    return;
                _value = clamped;
                Invalidate();
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private int TrackLength => IsVertical ? ClientSize.Height : ClientSize.Width;

        private Rectangle GetThumbRect()
        {
            int length = TrackLength;
            // The thumb length is the visible share of the track, and long keeps the product from
            // overflowing. For example, track 200, LargeChange 50 and Maximum 150 give 200 * 50 /
            // 200 = 50 px, with a floor of 12 px.
            int thumb = _maximum <= 0 ? length : Math.Max(12, (int)((long)length * _largeChange / (_maximum + _largeChange)));
            // This keeps the 12 px floor from overrunning a short track.
            thumb = Math.Min(length, thumb);
            // This maps Value 0..Maximum onto 0..(length - thumb). With the figures above, Value
            // 75 gives (200 - 50) * 75 / 150 = 75.
            int pos = _maximum <= 0 ? 0 : (int)((long)(length - thumb) * _value / _maximum);
            return IsVertical
                ? new Rectangle(0, pos, ClientSize.Width, thumb)
                : new Rectangle(pos, 0, thumb, ClientSize.Height);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(_trackColor);
            // Without anything to scroll, only the track colour is drawn.
            if (!Enabled || _maximum <= 0)
                return;
            using (var brush = new SolidBrush(_hover || _dragging ? _thumbHoverColor : _thumbColor))
                e.Graphics.FillRectangle(brush, GetThumbRect());
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left || _maximum <= 0)
                return;
            int pos = IsVertical ? e.Y : e.X;
            Rectangle thumb = GetThumbRect();
            int thumbStart = IsVertical ? thumb.Top : thumb.Left;
            int thumbEnd = IsVertical ? thumb.Bottom : thumb.Right;
            // A press before the thumb pages back and one after it pages forward. A press on the
            // thumb, including its end pixel, starts a drag.
            if (pos < thumbStart)
                Value -= _largeChange;
            else if (pos > thumbEnd)
                Value += _largeChange;
            else
            {
                _dragging = true;
                _dragStartPos = pos;
                _dragStartValue = _value;
                // Capture keeps mouse moves coming while the pointer is outside the control during
                // a drag.
                Capture = true;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (!_dragging)
                return;
            Rectangle thumb = GetThumbRect();
            int free = TrackLength - (IsVertical ? thumb.Height : thumb.Width);
            // free is 0 when the thumb fills the track, and dividing by it would fail.
            if (free <= 0)
                return;
            int delta = (IsVertical ? e.Y : e.X) - _dragStartPos;
            // The value is recomputed from the drag start each time rather than accumulated, so
            // rounding does not drift. For example, with 150 px free and Maximum 300, each pixel
            // moves Value by 2.
            Value = _dragStartValue + (int)((long)delta * _maximum / free);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            _dragging = false;
            Capture = false;
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            base.OnMouseEnter(e);
            _hover = true;
            Invalidate();
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = false;
            Invalidate();
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Only the sign of Delta counts. Wheeling away from the user scrolls back by a quarter
            // page, at least 1 (LargeChange 40 gives 10).
            Value -= Math.Sign(e.Delta) * Math.Max(1, _largeChange / 4);
        }
    }

    public sealed class WorkspaceScrollBar : WorkspaceScrollBarBase
    {
        protected override bool IsVertical => true;
    }

    public sealed class WorkspaceHorizontalScrollBar : WorkspaceScrollBarBase
    {
        protected override bool IsVertical => false;
    }

    /// <summary>
    /// The search box is multiline only to take its minimum height; Enter must not break the
    /// query into a second line.
    /// </summary>
    public sealed class WorkspaceSearchTextBox : TextBox
    {
        protected override bool IsInputKey(Keys keyData)
        {
            // Only a plain Enter is refused as input key, so it goes on to dialog-key handling.
            // Enter with modifiers still reaches the base check.
            return keyData != Keys.Enter && base.IsInputKey(keyData);
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // This catches the newline characters that Enter with modifiers still types, for
            // example '\n' from Ctrl+Enter.
            if (e.KeyChar == '\r' || e.KeyChar == '\n')
            {
                e.Handled = true;
                return;
            }
            base.OnKeyPress(e);
        }
    }

    /// <summary>
    /// The symbol list repaints every row on hover and on each live tick; double buffering keeps
    /// that from flickering.
    /// </summary>
    public sealed class WorkspaceSymbolGrid : DataGridView
    {
        public WorkspaceSymbolGrid()
        {
            DoubleBuffered = true;
        }
    }
}
