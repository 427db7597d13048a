/*
 * Shows a fixed-size, centred, dark window filled entirely by one RobotControl. When the form
 * closes, it runs the base closing logic first and then asks that control to stop every bot.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ideal.Robot
{
    public class RobotCenterForm : Form
    {
        private readonly RobotControl _robotControl;

        public RobotCenterForm()
        {
            Text = "WELROVIO Robot Center";
            StartPosition = FormStartPosition.CenterScreen;
            Size = new Size(1300, 800);
            BackColor = Color.FromArgb(30, 33, 40);
            Font = new Font("Segoe UI", 9F);

            _robotControl = new RobotControl();
            _robotControl.Dock = DockStyle.Fill;

            Controls.Add(_robotControl);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            _robotControl?.StopAllBots();
        }
    }
}
