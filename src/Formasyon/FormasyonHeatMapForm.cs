/*
 * Hosts one FormasyonPanel that fills the window, keeps the window title in step with the panel's
 * current market, and loads the panel when the window is first shown. On Shown it builds the
 * symbol list for the current market and awaits the panel's load with period "G". A load failure
 * is reported in a message box instead of escaping the handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ideal.Models;
using ideal.Services;

namespace ideal.Formasyon
{
    public sealed class FormasyonHeatMapForm : Form
    {
        private readonly object _sistem;

        private string _market;

        private readonly FormasyonPanel _panel;

        public FormasyonHeatMapForm(object sistem, VeriYonetimServisi veriServisi, string market = "IMKBH")
        {
            _sistem = sistem;
            // A blank or whitespace market falls back to "IMKBH", so the title and symbol prefixes
            // never use an empty market.
            _market = string.IsNullOrWhiteSpace(market) ? "IMKBH" : market;

            Text = "WELROVIO - Formasyon HeatMap (" + _market + ")";
            Width = 1200;
            Height = 750;
            StartPosition = FormStartPosition.CenterScreen;

            // The cast to dynamic makes the FormasyonPanel constructor overload get chosen at run
            // time from the actual type of sistem.
            _panel = new FormasyonPanel((dynamic)_sistem, veriServisi, _market);
            _panel.Dock = DockStyle.Fill;

            // Updating _market here means a market change made before the first Shown is picked up
            // by the load below.
            _panel.MarketChanged += yeniMarket =>
            {
                _market = yeniMarket;

                Text = "WELROVIO - Formasyon HeatMap (" + _market + ")";
            };

            Controls.Add(_panel);

            Shown += async (s, e) =>
            {
                try
                {
                    var semboller = GuvenliSembolListesiAl(_market);

                    await _panel.YukleAsync(semboller, "G");
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Formasyon paneli yüklenemedi: " + ex.Message);
                }
            };
        }

        /// <summary>
        /// Example for market "IMKBH" with entries "ABC", "IMKBH'ABC" and " ": the blank entry is
        /// dropped, "ABC" becomes "IMKBH'ABC", and the case-insensitive Distinct leaves one item.
        /// Any exception, including one from the service call, gives an empty list.
        /// </summary>
        private List<string> GuvenliSembolListesiAl(string market)
        {
            try
            {
                return (GrafikServisi.GetAllHisseSembolleri(market, "") ?? Array.Empty<string>())
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => x.Contains("'") ? x : market + "'" + x)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch
            {
                return new List<string>();
            }
        }
    }
}
