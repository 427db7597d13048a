/*
 * Helpers for the detail form. They turn rate-symbol text into currency labels and look up symbol
 * descriptions in cxBasic.Dictionary. They format numbers safely and find the symbol-row controls
 * by their type and caption. They also hold the list of symbols the form browses. Most control
 * getters go through FindSembolRow, so each of them returns null when mainLayout is missing or has
 * no row holding cmbOranSembol or _numInterval.
 */
using ideal.Services;
using ideal.Helpers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;

namespace ideal.Forms
{
    public partial class DetayForm : Form
    {
        private string GetParaBirimiFromOranSembol(string oranSembol)
        {
            // The checks run in order and the first match wins, so text containing both "USD" and
            // "EUR" yields "USD". Null, empty and unmatched input all give "Orjinal".
            if (string.IsNullOrEmpty(oranSembol)) return "Orjinal";
            if (oranSembol.Contains("USD")) return "USD";
            if (oranSembol.Contains("EUR")) return "EUR";
            if (oranSembol.Contains("GLD")) return "ALTIN";
            if (oranSembol.Contains("SLV")) return "GÜMÜŞ";
            if (oranSembol.Contains("XU100")) return "ENDEKS";
            return "Orjinal";
        }



        private string GetSembolAciklama(string sembol)
        {
            try
            {
                // The symbol must hold an apostrophe, so the split yields at least two parts. For
                // "A'B" the prefix is "A" and the root is "B", and any parts after the second are
                // ignored.
                if (string.IsNullOrEmpty(sembol) || !sembol.Contains("'")) return "";

                var parts = sembol.Split('\'');
                string prefix = parts[0];
                string root = parts[1];

                // Root is compared through ToString against the root text, and entries with a null
                // Root are skipped. The catch below means any exception in the lookup also returns
                // "", the same as no match.
                var sembolC = cxBasic.Dictionary.Values.FirstOrDefault(x => x.Prefix == prefix && x.Root != null && x.Root.ToString() == root);
                if (sembolC != null && !string.IsNullOrEmpty(sembolC.Description))
                    return sembolC.Description.Trim();

                return "";
            }
            catch
            {
                return "";
            }
        }


        /// <summary>
        /// Keys map to values written in the same prefix'root form, split on the apostrophe, that
        /// GetSembolAciklama takes apart.
        /// </summary>
        private static readonly Dictionary<string, string> sektorMap = new Dictionary<string, string>
        {
            {"S_00010", "IMKBX'XGIDA"}, {"S_00020", "IMKBX'XTEKS"}, {"S_00040", "IMKBX'XKAGT"}, {"S_00050", "IMKBX'XKMYA"},
            {"S_00060", "IMKBX'XTAST"}, {"S_00070", "IMKBX'XMANA"}, {"S_00080", "IMKBX'XMESY"}, {"S_00090", "IMKBX'XELKT"},
            {"S_00110", "IMKBX'XTCRT"}, {"S_00120", "IMKBX'XTRZM"}, {"S_00130", "IMKBX'XULAS"}, {"S_00150", "IMKBX'XBANK"},
            {"S_00160", "IMKBX'XSGRT"}, {"S_00170", "IMKBX'XFINK"}, {"S_00180", "IMKBX'XHOLD"}, {"S_00190", "IMKBX'XYORT"},
            {"S_00210", "IMKBX'XGMYO"}, {"S_00200", "IMKBX'XARKU"}, {"S_00220", "IMKBX'XBLSM"}, {"S_00230", "IMKBX'XSPOR"},
            {"S_01000", "IMKBX'XMADN"}
        };
        // Helper: Safe get from list
        private static float SafeGet(List<float> list, int index, float fallback = 0) => list != null && index >= 0 && index < list.Count ? list[index] : fallback;

        private static string SafeNum(float v, int decimals = 2)
        {
            // NaN and infinities show as "-" instead of a number. Otherwise decimals builds the
            // format, for example 2 gives "F2", so 3.14159 prints as "3.14".
            if (float.IsNaN(v) || float.IsInfinity(v)) return "-";
            return v.ToString("F" + decimals);
        }

        private static string FormatVolume(float v)
        {
            if (float.IsNaN(v) || float.IsInfinity(v)) return "-";
            // Thresholds are checked from largest to smallest: 2,500,000 gives "2.50M" and 999
            // gives "999". Negative values skip every suffix, so -5e6 prints as "-5000000".
            if (v >= 1e9f) return (v / 1e9f).ToString("F2") + "B";
            if (v >= 1e6f) return (v / 1e6f).ToString("F2") + "M";
            if (v >= 1000f) return (v / 1000f).ToString("F2") + "K";
            return v.ToString("F0");
        }

        // Helper: Şu anki sembole göre FlowLayoutPanel satırını bul
        private FlowLayoutPanel FindSembolRow()
        {
            if (mainLayout == null) return null;
            // The row is recognised by its content, not its name. The getters below search only
            // this row's direct children and take the first control of each type that matches.
            return mainLayout.Controls.OfType<FlowLayoutPanel>()
                .FirstOrDefault(p => p.Controls.Contains(cmbOranSembol) || p.Controls.Contains(_numInterval));
        }

        private bool IsSembolRow(FlowLayoutPanel p) => p.Controls.Contains(cmbOranSembol) || p.Controls.Contains(_numInterval);
        private TextBox GetTxtSembolAra()
        {
            var sembolRow = FindSembolRow();
            if (sembolRow == null) return null;
            return sembolRow.Controls.OfType<TextBox>().FirstOrDefault();
        }

        private Button GetBtnSembolGetir()
        {
            var sembolRow = FindSembolRow();
            if (sembolRow == null) return null;
            // The button is found by its caption, so changing the button text makes this return
            // null.
            return sembolRow.Controls.OfType<Button>().FirstOrDefault(b => b.Text.Contains("Sembol Getir"));
        }
        private CheckBox GetChkAutoRefresh()
        {
            var sembolRow = FindSembolRow();
            if (sembolRow == null) return null;
            return sembolRow.Controls.OfType<CheckBox>().FirstOrDefault(c => c.Text.Contains("Oto"));
        }
        private Button GetBtnGuncelle()
        {
            var sembolRow = FindSembolRow();
            if (sembolRow == null) return null;
            return sembolRow.Controls.OfType<Button>().FirstOrDefault(b => b.Text == "Güncelle");
        }
        private ComboBox GetCmbMarket()
        {
            var sembolRow = FindSembolRow();
            if (sembolRow == null) return null;
            // The market combo is the first combo in the row whose items include "BIST".
            return sembolRow.Controls.OfType<ComboBox>()
                .FirstOrDefault(cb => cb.Items.Count > 0 && cb.Items.Contains("BIST"));
        }
        private Label GetLblSembolPeriyot()
        {
            return _lblSembolPeriyot;
        }

        // Sadece bilgi labellerini bulmak için (pnlBilgiler içindeki FlowLayoutPanel'lerde)
        private Label FindBilgiLabel(string contains)
        {
            // pnlBilgiler içindeki tüm FlowLayoutPanel'lerde arıyoruz
            foreach (var panel in pnlBilgiler.Controls.OfType<FlowLayoutPanel>())
            {
                // Only the first label in each panel is tested against the text.
                var lbl = panel.Controls.OfType<Label>().FirstOrDefault();
                if (lbl != null && lbl.Text != null && lbl.Text.Contains(contains))
                    return lbl;
            }
            return null;
        }
        private static string FormatDegerSatiri(string label, List<float> list, int index, bool allowNegative = false)
        {
            if (list != null && list.Count > index)
            {
                float v = list[index];
                // Without allowNegative only positive values print, and with it any nonzero value
                // prints. For example, 3.14 gives "   label: 3.1\n", while 0 gives "".
                if ((allowNegative && v != 0) || (!allowNegative && v > 0))
                    return $"   {label}: {v:F1}\n";
            }
            return "";
        }
        public void SetSembolListesi(List<string> semboller, string aktifSembol)
        {
            // A null or empty list leaves the earlier list, active symbol and index unchanged.
            if (semboller == null || semboller.Count == 0) return;
            this._semboller = semboller;
            this._aktifSembol = aktifSembol;
            this._sembolIndex = _semboller.IndexOf(aktifSembol);
            // An active symbol missing from the list falls back to the first entry.
            if (_sembolIndex < 0) _sembolIndex = 0;
        }

        protected override void Dispose(bool disposing)
        {
            // This releases the container that InitializeComponent creates.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Text = "DetayForm";
        }
    }

}
