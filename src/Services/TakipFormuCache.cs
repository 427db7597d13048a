using System.Windows.Forms;
using ideal.Views;

namespace ideal.Services
{
    /// <summary>
    /// One shared watch-list window (TakipForm), opened from the detail chart's heart. The window
    /// is made once and shown again while it is open; its title names the symbol and period just
    /// followed. With SakinOtomatik the window comes up without taking the focus from the window
    /// that asked.
    /// </summary>
    public static class TakipFormuCache
    {
        private static TakipForm _form;

        public static bool SakinOtomatik { get; set; }
        public static string TakiptekiSembol { get; set; }
        public static string TakiptekiPeriyot { get; set; }

        public static void Goster()
        {
            var isteyen = Form.ActiveForm;

            if (_form == null || _form.IsDisposed)
            {
                _form = new TakipForm(VeriYonetimProvider.GetOrCreate(SistemCache.GetOrCreate(), "IMKBH"));
                _form.FormClosed += (s, e) => _form = null;
            }

            if (!string.IsNullOrEmpty(TakiptekiSembol))
                _form.Text = $"📌 Takip Tablosu - {TakiptekiSembol} ({TakiptekiPeriyot})";

            if (_form.WindowState == FormWindowState.Minimized)
                _form.WindowState = FormWindowState.Normal;

            _form.Show();

            if (SakinOtomatik && isteyen != null && !isteyen.IsDisposed)
                isteyen.Activate();
            else
                _form.Activate();
        }
    }
}
