/*
 * Builds a centered 1100 by 650 window whose only child is a TakipTablosuControl, and keeps the
 * supplied service in a field.
 */
using ideal.Services;
using System.Windows.Forms;

namespace ideal.Views
{
    public class TakipForm : Form
    {
        private readonly VeriYonetimServisi _veriServisi;

        public TakipForm(VeriYonetimServisi veriServisi)
        {
            _veriServisi = veriServisi;

            Text = "📌 Takip Tablosu";
            Width = 1100;
            Height = 650;
            StartPosition = FormStartPosition.CenterScreen;

            // Fill docking makes the table take up the whole client area and resize with the
            // window.
            var takipTablosuControl = new TakipTablosuControl
            {
                Dock = DockStyle.Fill
            };

            Controls.Add(takipTablosuControl);
        }
    }
}
