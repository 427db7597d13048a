// Stand-in for the host trading platform: a plain stand-in, not a rebuilt platform.
// formChart is a chart window: the symbol and period it shows and its ChartControl,
// which sits directly in the window's Controls, as the plug-in looks for it.
using System.Drawing;
using System.Windows.Forms;

namespace ideal
{
    public class formChart : Form
    {
        private string _activeSymbol = "";
        private string _activePeriod = "";

        public formChart(string sembol = "", string periyot = "G")
        {
            ClientSize = new Size(1000, 600);
            ChartControl = new ChartControl();
            Controls.Add(ChartControl);
            ActiveSymbol = sembol;
            ActivePeriod = periyot;
        }

        public ChartControl ChartControl { get; }

        /// <summary>Full symbol, e.g. IMKBH'EREGL.</summary>
        public string ActiveSymbol
        {
            get { return _activeSymbol; }
            set
            {
                _activeSymbol = value ?? "";
                BasligiYaz();
            }
        }

        /// <summary>Period, e.g. "G", "60", "H".</summary>
        public string ActivePeriod
        {
            get { return _activePeriod; }
            set
            {
                _activePeriod = value ?? "";
                BasligiYaz();
            }
        }

        private void BasligiYaz()
        {
            Text = _activeSymbol + " - " + _activePeriod;
        }
    }
}
