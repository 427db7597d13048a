/*
 * Opens a 1200 by 800 window that holds one SuperTaramaControl, which receives the constructor's
 * data service.
 */
using System.Windows.Forms;
using ideal.Services;

namespace ideal.Views
{
    public class SuperTaramaForm : Form
    {
        public SuperTaramaForm(VeriYonetimServisi veriServisi)
        {
            this.Text = "SÜPER TARAMA";
            this.Width = 1200;
            this.Height = 800;

            SuperTaramaControl superTarama = new SuperTaramaControl(veriServisi);
            // With Fill docking, the control resizes along with the form.
            superTarama.Dock = DockStyle.Fill;
            this.Controls.Add(superTarama);
        }
    }
}
