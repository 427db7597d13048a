using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ideal.CoachMark
{
    /// <summary>
    /// One stop of a tour. DynamicTarget, when set, is asked for the control each time the step
    /// is shown; otherwise Target is used. OnEnter runs before the step is drawn.
    /// </summary>
    public class CoachTourStep
    {
        public Control Target { get; set; }
        public Func<Control> DynamicTarget { get; set; }
        public string Title { get; set; }
        public string Body { get; set; }
        public Action OnEnter { get; set; }
    }

    /// <summary>
    /// The guided tour behind the "?" buttons: steps through the target controls, framing each
    /// one on the host form with a box beside it that holds the title, the text and the
    /// Geri / İleri / Kapat buttons. A tour can be started again after it ends.
    /// </summary>
    public class CoachTour
    {
        private const int CerceveKalinlik = 3;
        private const int KutuGenislik = 340;

        private static readonly Color VurguRengi = Color.FromArgb(0, 188, 212);

        private readonly Control _host;
        private readonly List<CoachTourStep> _steps;
        private readonly Panel[] _cerceve = new Panel[4];
        private Panel _kutu;
        private Label _lblBaslik, _lblMetin, _lblSayac;
        private Button _btnGeri, _btnIleri, _btnKapat;
        private Control _yuzey;
        private int _index = -1;

        public CoachTour(Control host, List<CoachTourStep> steps)
        {
            _host = host;
            _steps = steps ?? new List<CoachTourStep>();
        }

        public void Start()
        {
            if (_host == null || _host.IsDisposed || _steps.Count == 0) return;

            Kapat();
            _yuzey = _host.FindForm() ?? _host;
            OlusturKontroller();
            _yuzey.Resize += Yuzey_Resize;
            Goster(0);
        }

        private void OlusturKontroller()
        {
            for (int i = 0; i < _cerceve.Length; i++)
                _cerceve[i] = new Panel { BackColor = VurguRengi, Size = Size.Empty };

            _kutu = new Panel
            {
                BackColor = Color.FromArgb(33, 37, 43),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Padding = new Padding(10)
            };
            _lblBaslik = new Label { AutoSize = false, Font = new Font("Segoe UI", 10f, FontStyle.Bold), ForeColor = VurguRengi, Location = new Point(10, 10) };
            _lblMetin = new Label { AutoSize = false, Font = new Font("Segoe UI", 9f), ForeColor = Color.White, Location = new Point(10, 36) };
            _lblSayac = new Label { AutoSize = true, Font = new Font("Segoe UI", 8f), ForeColor = Color.Silver };
            _btnGeri = new Button { Text = "◀ Geri", Width = 70, Height = 26, FlatStyle = FlatStyle.Flat, ForeColor = Color.White };
            _btnIleri = new Button { Text = "İleri ▶", Width = 70, Height = 26, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, BackColor = VurguRengi };
            _btnKapat = new Button { Text = "Kapat", Width = 60, Height = 26, FlatStyle = FlatStyle.Flat, ForeColor = Color.White };

            _btnGeri.Click += (s, e) => Goster(_index - 1);
            _btnIleri.Click += (s, e) =>
            {
                if (_index >= _steps.Count - 1) Kapat();
                else Goster(_index + 1);
            };
            _btnKapat.Click += (s, e) => Kapat();

            _kutu.Controls.AddRange(new Control[] { _lblBaslik, _lblMetin, _lblSayac, _btnGeri, _btnIleri, _btnKapat });

            foreach (var p in _cerceve)
                _yuzey.Controls.Add(p);
            _yuzey.Controls.Add(_kutu);
        }

        private void Goster(int index)
        {
            if (_kutu == null || index < 0 || index >= _steps.Count) return;
            _index = index;

            var step = _steps[index];
            try { step.OnEnter?.Invoke(); } catch { }

            Control hedef = null;
            try { hedef = step.DynamicTarget != null ? step.DynamicTarget() : step.Target; } catch { }

            // Hedef yoksa veya görünmüyorsa kutu formun ortasında, çerçevesiz gösterilir.
            Rectangle? alan = null;
            if (hedef != null && !hedef.IsDisposed && hedef.Visible && hedef.IsHandleCreated)
            {
                Rectangle ekran = hedef.Parent != null
                    ? hedef.Parent.RectangleToScreen(hedef.Bounds)
                    : hedef.RectangleToScreen(hedef.ClientRectangle);
                alan = _yuzey.RectangleToClient(ekran);
            }

            CizCerceve(alan);
            YerlestirKutu(step, alan);
        }

        private void CizCerceve(Rectangle? alan)
        {
            if (alan == null)
            {
                foreach (var p in _cerceve) p.Visible = false;
                return;
            }

            var r = Rectangle.Inflate(alan.Value, CerceveKalinlik, CerceveKalinlik);
            _cerceve[0].Bounds = new Rectangle(r.Left, r.Top, r.Width, CerceveKalinlik);
            _cerceve[1].Bounds = new Rectangle(r.Left, r.Bottom - CerceveKalinlik, r.Width, CerceveKalinlik);
            _cerceve[2].Bounds = new Rectangle(r.Left, r.Top, CerceveKalinlik, r.Height);
            _cerceve[3].Bounds = new Rectangle(r.Right - CerceveKalinlik, r.Top, CerceveKalinlik, r.Height);
            foreach (var p in _cerceve)
            {
                p.Visible = true;
                p.BringToFront();
            }
        }

        private void YerlestirKutu(CoachTourStep step, Rectangle? alan)
        {
            int icGenislik = KutuGenislik - 22;
            _lblBaslik.Text = step.Title ?? "";
            _lblBaslik.Size = new Size(icGenislik, 22);
            _lblMetin.Text = step.Body ?? "";
            Size metin = TextRenderer.MeasureText(_lblMetin.Text, _lblMetin.Font, new Size(icGenislik, 0), TextFormatFlags.WordBreak);
            _lblMetin.Size = new Size(icGenislik, metin.Height + 6);

            int butonY = _lblMetin.Bottom + 10;
            _lblSayac.Text = (_index + 1) + " / " + _steps.Count;
            _lblSayac.Location = new Point(10, butonY + 6);
            _btnIleri.Location = new Point(KutuGenislik - 14 - _btnIleri.Width, butonY);
            _btnGeri.Location = new Point(_btnIleri.Left - 4 - _btnGeri.Width, butonY);
            _btnKapat.Location = new Point(_btnGeri.Left - 4 - _btnKapat.Width, butonY);
            _btnGeri.Enabled = _index > 0;
            _btnIleri.Text = _index >= _steps.Count - 1 ? "Bitir" : "İleri ▶";
            _kutu.Size = new Size(KutuGenislik, butonY + _btnIleri.Height + 12);

            Size yuzey = _yuzey.ClientSize;
            int x, y;
            if (alan == null)
            {
                x = (yuzey.Width - _kutu.Width) / 2;
                y = (yuzey.Height - _kutu.Height) / 2;
            }
            else
            {
                // Önce hedefin altına, sığmazsa üstüne, o da olmazsa formun içine sıkıştırılır.
                var r = alan.Value;
                x = r.Left;
                y = r.Bottom + CerceveKalinlik + 8;
                if (y + _kutu.Height > yuzey.Height)
                    y = r.Top - CerceveKalinlik - 8 - _kutu.Height;
            }
            x = Math.Max(0, Math.Min(x, yuzey.Width - _kutu.Width));
            y = Math.Max(0, Math.Min(y, yuzey.Height - _kutu.Height));

            _kutu.Location = new Point(x, y);
            _kutu.Visible = true;
            _kutu.BringToFront();
        }

        private void Yuzey_Resize(object sender, EventArgs e)
        {
            if (_kutu != null && _index >= 0)
                Goster(_index);
        }

        private void Kapat()
        {
            if (_yuzey != null)
            {
                _yuzey.Resize -= Yuzey_Resize;
                foreach (var p in _cerceve)
                {
                    if (p == null) continue;
                    _yuzey.Controls.Remove(p);
                    p.Dispose();
                }
                if (_kutu != null)
                {
                    _yuzey.Controls.Remove(_kutu);
                    _kutu.Dispose();
                }
            }

            _kutu = null;
            _index = -1;
            for (int i = 0; i < _cerceve.Length; i++) _cerceve[i] = null;
        }
    }
}
