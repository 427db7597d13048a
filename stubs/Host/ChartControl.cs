// Stand-in for the host trading platform: a plain stand-in, not a rebuilt platform.
// ChartControl is the chart area of a chart window: its frames (panels) and their
// indicators. It draws nothing; inserting indicators raises IndicatorInserted for each
// indicator that was not on the chart before, so the host part can run what it names.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ideal
{
    public class ChartControl : Control
    {
        public ChartControl()
        {
            Dock = DockStyle.Fill;
            BackColor = Color.Black;
            Frames.Add(new cxFrame());
        }

        public List<cxFrame> Frames { get; } = new List<cxFrame>();

        /// <summary>Raised once for each indicator that InsertIndicators newly put on the chart.</summary>
        public event Action<ChartControl, cxIndicator> IndicatorInserted;

        /// <summary>
        /// Makes the given list the chart's indicators: all of them go to the first frame, the
        /// other frames are emptied.
        /// </summary>
        public void InsertIndicators(List<cxIndicator> indicators)
        {
            List<cxIndicator> onceki = Frames.SelectMany(f => f.Indicators).ToList();
            foreach (cxFrame f in Frames)
                f.Indicators.Clear();
            if (Frames.Count == 0)
                Frames.Add(new cxFrame());

            foreach (cxIndicator ind in indicators ?? new List<cxIndicator>())
            {
                if (ind != null && !Frames[0].Indicators.Contains(ind))
                    Frames[0].Indicators.Add(ind);
            }

            Console.WriteLine("GRAFIK InsertIndicators " + string.Join(", ", Frames[0].Indicators.Select(i => i.LongName)));
            Invalidate();

            foreach (cxIndicator ind in Frames[0].Indicators.ToList())
            {
                if (!onceki.Contains(ind))
                    IndicatorInserted?.Invoke(this, ind);
            }
        }
    }
}
