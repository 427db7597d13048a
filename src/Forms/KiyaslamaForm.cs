/*
 * Shows a sortable comparison table for an index picked from Pivot1453.EndeksToSectorMap. The
 * button asks Pivot1453.HesaplaKiyaslama for (difference, detail) pairs and turns each pair into a
 * row. The symbol column is cut out of the detail text, and the difference is shown with two
 * decimals and colored by its sign. Clicking a header re-sorts the rows through
 * ListViewItemComparer, numerically when both cells parse as numbers.
 */
using System;
using System.Windows.Forms;
using System.Linq;
using ideal.Indikatorler;

namespace ideal.Forms
{
    public class KiyaslamaForm : Form
    {
        private System.Windows.Forms.ComboBox cmbEndeks;
        private System.Windows.Forms.Button btnHesapla;
        private System.Windows.Forms.ListView lstSonuc;
        private System.ComponentModel.IContainer components;

        public KiyaslamaForm()
        {
            Text = "Pivot1453 Endekse Göre Kıyaslama";
            Width = 700;
            Height = 450;
            StartPosition = FormStartPosition.CenterParent;
            // Endeks listesi
            cmbEndeks = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
            // Only the map keys are listed; with an empty map nothing is selected and the button
            // handler returns at once.
            foreach (var endeks in Pivot1453.EndeksToSectorMap.Keys)
                cmbEndeks.Items.Add(endeks);
            if (cmbEndeks.Items.Count > 0)
                cmbEndeks.SelectedIndex = 0;
            // Hesapla butonu
            btnHesapla = new Button { Text = "Hesapla", Dock = DockStyle.Top };
            btnHesapla.Click += BtnHesapla_Click;
            // Sonuç tablosu (ListView, sortable)
            lstSonuc = new ListView {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true,
                Font = new System.Drawing.Font("Segoe UI", 9)
            };
            lstSonuc.Columns.Add("Sembol", 120);
            lstSonuc.Columns.Add("Fark (%)", 80, HorizontalAlignment.Right);
            lstSonuc.Columns.Add("Detay", 450);
            lstSonuc.ColumnClick += LstSonuc_ColumnClick;
            // Kontroller
            Controls.Add(lstSonuc);
            Controls.Add(btnHesapla);
            Controls.Add(cmbEndeks);
        }

        private void BtnHesapla_Click(object sender, EventArgs e)
        {
            if (cmbEndeks.SelectedItem == null) return;
            string endeks = cmbEndeks.SelectedItem.ToString();
            // Earlier results are cleared so that rows never pile up across clicks.
            lstSonuc.Items.Clear();
            var sonuc = Pivot1453.HesaplaKiyaslama(endeks);
            foreach (var (fark, detay) in sonuc)
            {
                string sembol = "";
                // The symbol is the text after the first "IMKBH'" up to the next space or the end;
                // +6 skips that six-character prefix. Without the prefix idx is -1 and the symbol
                // stays empty.
                int idx = detay.Contains("IMKBH'") ? detay.IndexOf("IMKBH'") + 6 : -1;
                if (idx > 0)
                {
                    var endIdx = detay.IndexOf(" ", idx);
                    if (endIdx == -1) endIdx = detay.Length;
                    sembol = detay.Substring(idx, endIdx - idx);
                }
                // Formatted with the current culture, as float.TryParse in ListViewItemComparer
                // parses it, so this column sorts numerically.
                string yuzdeStr = fark.ToString("F2");
                var item = new ListViewItem(sembol);
                item.SubItems.Add(yuzdeStr);
                item.SubItems.Add(detay);
                // A difference of exactly zero counts as positive and shows green.
                item.ForeColor = fark >= 0 ? System.Drawing.Color.Green : System.Drawing.Color.Red;
                lstSonuc.Items.Add(item);
            }
            // Kolon genişliklerini otomatik ayarla
            foreach (ColumnHeader col in lstSonuc.Columns)
                col.Width = -2; // AutoSize
        }

        // Sıralama için sutun indexi
        private int sortColumn = -1;
        private bool sortAscending = true;

        /// <summary>
        /// Clicking the same header flips the direction, while a new header restarts ascending; a
        /// fresh comparer carries the current column and direction.
        /// </summary>
        private void LstSonuc_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            if (e.Column == sortColumn)
                sortAscending = !sortAscending;
            else
            {
                sortColumn = e.Column;
                sortAscending = true;
            }
            lstSonuc.ListViewItemSorter = new ListViewItemComparer(e.Column, sortAscending);
            lstSonuc.Sort();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(800, 450);
            Text = "KiyaslamaForm";
        }
    }

    // ListView sıralama için yardımcı comparer
    public class ListViewItemComparer : System.Collections.IComparer
    {
        private int col;
        private bool ascending;
        public ListViewItemComparer(int column, bool ascending)
        {
            col = column;
            this.ascending = ascending;
        }
        /// <summary>
        /// If both cell texts parse as float, they compare numerically, so 10.00 sorts after 9.00.
        /// Otherwise string.Compare is used. Descending order just swaps the operands.
        /// </summary>
        public int Compare(object x, object y)
        {
            var itemx = ((ListViewItem)x).SubItems[col].Text;
            var itemy = ((ListViewItem)y).SubItems[col].Text;

            // Fark kolonu için sayısal sırala
            if (float.TryParse(itemx, out float fx) && float.TryParse(itemy, out float fy))
                return ascending ? fx.CompareTo(fy) : fy.CompareTo(fx);

            // String sırala
            return ascending
                ? string.Compare(itemx, itemy)
                : string.Compare(itemy, itemx);
        }
    }
}
