/*
 * Builds the collapsible sections of the detail panel and maps pivot labels according to the
 * latest trend text. CreateCollapsibleSection stacks a clickable header above a content control
 * and keeps each section's open or closed state in panelStates, keyed by title, so the state
 * carries over when sections are rebuilt. Clicking a header also picks a chart drawing mode from
 * the title, stores it in _lastActiveMode and pushes it to the chart. MapDipLabel and MapTepeLabel
 * are mirror images: each swaps a base label for a fixed one when the trend text names only one
 * direction.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using static ideal.Helpers.CandleChartControl;

namespace ideal.Forms
{
    public partial class DetayForm : Form
    {
        // Helper method to create a collapsible section
        private Panel CreateCollapsibleSection(string title, Control contentPanel)
        {
            // Define the section panel.
            FlowLayoutPanel sectionPanel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                WrapContents = false,
                Width = pnlBilgiler.Width - 30,
                BackColor = (_aktifTema == ideal.Helpers.CandleChartControl.ChartTheme.Dark ? Color.FromArgb(32, 35, 41) : SystemColors.Control)
            };

            // Create a clickable header label.
            Label headerLabel = new Label
            {
                Text = title,
                AutoSize = true,
                Font = new Font("Segoe UI", 10F, FontStyle.Regular),
                ForeColor = (_aktifTema == ideal.Helpers.CandleChartControl.ChartTheme.Dark ? Color.FromArgb(222, 226, 235) : Color.Blue),
                BackColor = sectionPanel.BackColor,
                Cursor = Cursors.Hand,
                Margin = new Padding(0, 5, 0, 5)
            };

            // The content panel takes the section's theme colour; a title not yet in panelStates
            // starts hidden.
            contentPanel.BackColor = sectionPanel.BackColor;
            contentPanel.Visible = panelStates.ContainsKey(title) ? panelStates[title] : false;

            // Toggling saves the new state at once, so a rebuilt section reopens the way the user
            // left it.
            headerLabel.Click += (s, e) =>
            {
                contentPanel.Visible = !contentPanel.Visible;
                panelStates[title] = contentPanel.Visible;
                // Only the first control of grafikPanel is checked; if it is not a
                // CandleChartControl, only the visibility changes.
                if (grafikPanel.Controls.Count > 0)
                {
                    ideal.Helpers.CandleChartControl chart = grafikPanel.Controls[0] as ideal.Helpers.CandleChartControl;
                    if (chart != null)
                    {
                        // The checks run in order and the first match wins. A title matching none
                        // sets None, so any other section's header clears the chart mode, whether
                        // it opened or closed.
                        if (title.Contains("Formasyon ve Trendler"))
                        {
                            _lastActiveMode = ChartViewMode.Formasyon;
                        }
                        else if (title.Contains("FTrend"))
                        {
                            _lastActiveMode = ChartViewMode.FTrend;
                        }
                        else if (title.Contains("Pivot1453"))
                        {
                            _lastActiveMode = ChartViewMode.Pivot1453;
                        }
                        else if (title.Contains("TrendYön"))
                        {
                            _lastActiveMode = ChartViewMode.TrendYon;
                        }
                        else
                        {
                            _lastActiveMode = ChartViewMode.None;
                        }

                        // The mode is assigned and then Invalidate forces a repaint so the chart
                        // redraws in that mode.
                        chart.ActiveMode = _lastActiveMode;
                        chart.Invalidate();
                    }
                }
            };

            // The header is added first, so it sits above the content in the top-down flow.
            sectionPanel.Controls.Add(headerLabel);
            sectionPanel.Controls.Add(contentPanel);
            return sectionPanel;
        }

        /// <summary>
        /// Returns baseLabel when sonTrend is null or empty, or names both BOĞA and AYI, or the
        /// index has no mapping. Matching is case-sensitive.
        /// </summary>
        private string MapDipLabel(string baseLabel, int reverseIndex, string sonTrend)
        {
            if (string.IsNullOrEmpty(sonTrend))
                return baseLabel;
            // Eğer son trend sadece boğa ise (ve AYI yoksa):
            if (sonTrend.Contains("BOĞA") && !sonTrend.Contains("AYI"))
            {
                // Example: sonTrend "BOĞA", reverseIndex 3 gives "D3-0"; index 4 falls through to
                // baseLabel.
                if (reverseIndex == 3)
                    return "D3-0";
                if (reverseIndex == 2)
                    return "D2-A";
                if (reverseIndex == 1)
                    return "D1-C";
            }
            // Eğer son trend sadece ayı ise (ve BOĞA yoksa):
            else if (sonTrend.Contains("AYI") && !sonTrend.Contains("BOĞA"))
            {
                // A bearish trend maps only indexes 2 and 1; index 3 keeps its base label.
                if (reverseIndex == 2)
                    return "D2-X";
                if (reverseIndex == 1)
                    return "D1-B";
            }
            return baseLabel;
        }

        /// <summary>
        /// Mirrors MapDipLabel with the trend directions swapped: the three-step mapping applies
        /// here under AYI, not BOĞA.
        /// </summary>
        private string MapTepeLabel(string baseLabel, int reverseIndex, string sonTrend)
        {
            if (string.IsNullOrEmpty(sonTrend))
                return baseLabel;
            // Boğa trendinde:
            if (sonTrend.Contains("BOĞA") && !sonTrend.Contains("AYI"))
            {
                if (reverseIndex == 2)
                    return "T2-X";
                if (reverseIndex == 1)
                    return "T1-B";
            }
            // Ayı trendinde:
            else if (sonTrend.Contains("AYI") && !sonTrend.Contains("BOĞA"))
            {
                // Example: sonTrend "AYI", reverseIndex 2 gives "T2-A".
                if (reverseIndex == 3)
                    return "T3-0";
                if (reverseIndex == 2)
                    return "T2-A";
                if (reverseIndex == 1)
                    return "T1-C";
            }
            return baseLabel;
        }
    }
}
