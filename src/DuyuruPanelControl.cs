/*
 * Shows announcement items as a vertically scrolling list of dark rows. Each row has a time label
 * on the left, a coloured type badge on the right and a read-only text box that fills the space
 * between them. SetItems replaces the whole list, disposing the old rows and the fonts their text
 * boxes used, and CreateRow builds one row per item. Clicking a link inside a message opens it
 * through the shell.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using static DuyuruServisi;

public class DuyuruPanelControl : UserControl
{
    private readonly FlowLayoutPanel _list;

    public DuyuruPanelControl()
    {
        Dock = DockStyle.Fill;

        _list = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(10),
            BackColor = Color.FromArgb(20, 20, 20)
        };

        Controls.Add(_list);
    }

    /// <summary>
    /// Each row's RichTextBox gets its own Font in CreateRow, so those fonts are collected first
    /// and disposed after their row. Layout is suspended so the whole rebuild causes one layout
    /// pass. An empty sequence leaves an empty list; a null sequence throws after the old rows are
    /// already gone.
    /// </summary>
    public void SetItems(IEnumerable<DuyuruItem> items)
    {
        _list.SuspendLayout();
        try
        {
            var old = new List<Control>();
            foreach (Control c in _list.Controls) old.Add(c);
            _list.Controls.Clear();
            foreach (var c in old)
            {
                var fonts = new List<Font>();
                foreach (Control child in c.Controls)
                    if (child is RichTextBox r) fonts.Add(r.Font);
                c.Dispose();
                foreach (var f in fonts) f.Dispose();
            }

            foreach (var d in items)
                _list.Controls.Add(CreateRow(d));
        }
        finally
        {
            _list.ResumeLayout();
        }
    }

    private Control CreateRow(DuyuruItem d)
    {
        // A GonderiZamani equal to DateTime.MinValue counts as having no time: the row is not
        // highlighted, and the raw gonderi_zamani string is shown instead.
        bool bugun =
            d.GonderiZamani != DateTime.MinValue &&
            d.GonderiZamani.Date == DateTime.Today;

        // Kept 25 pixels narrower than the list's client area, and that width is set again on
        // every resize of the row.
        var row = new Panel
        {
            Height = 70,
            Width = _list.ClientSize.Width - 25,
            BackColor = bugun ? Color.FromArgb(45, 45, 60) : Color.FromArgb(30, 30, 30),
            Margin = new Padding(0, 0, 0, 8),
            Padding = new Padding(10)
        };

        var lblTime = new Label
        {
            Dock = DockStyle.Left,
            Width = 170,
            ForeColor = Color.Gainsboro,
            TextAlign = ContentAlignment.MiddleLeft,
            Text = (d.GonderiZamani == DateTime.MinValue) ? (d.gonderi_zamani ?? "") : d.GonderiZamani.ToString("dd.MM.yyyy HH:mm")
        };

        var lblType = new Label
        {
            Dock = DockStyle.Right,
            Width = 90,
            ForeColor = Color.White,
            TextAlign = ContentAlignment.MiddleCenter,
            Text = (d.mesaj_tipi ?? "").ToUpperInvariant(),
            BackColor = TypeColor(d.mesaj_tipi)
        };

        var rtb = new RichTextBox
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            ReadOnly = true,
            DetectUrls = true,
            ScrollBars = RichTextBoxScrollBars.Vertical,
            BackColor = row.BackColor,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 11f),
            Text = d.mesaj ?? "",
            TabStop = false
        };

        rtb.LinkClicked += (s, e) =>
        {
            var link = (e.LinkText ?? "").Trim();
            if (string.IsNullOrWhiteSpace(link)) return;

            if (link.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
                link = "https://" + link;

            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = link,
                    UseShellExecute = true
                });
            }
            catch { }
        };

        // Windows Forms docks controls in reverse order of addition, so the left and right labels,
        // added later, take their edges first and the text box fills what is left.
        row.Controls.Add(rtb);
        row.Controls.Add(lblType);
        row.Controls.Add(lblTime);

        row.Resize += (s, e) => row.Width = _list.ClientSize.Width - 25;

        return row;
    }

    /// <summary>
    /// Matches case-insensitively after trimming; a null or unknown type gets DimGray.
    /// </summary>
    private Color TypeColor(string type)
    {
        var t = (type ?? "").Trim().ToLowerInvariant();

        if (t == "critical") return Color.DarkRed;
        if (t == "warn") return Color.DarkOrange;
        if (t == "eğitim") return Color.SeaGreen;
        if (t == "strateji") return Color.Orange;
        if (t == "güncelleme") return Color.Red;
        if (t == "tarama") return Color.DarkTurquoise;
        if (t == "robot") return Color.DodgerBlue;

        return Color.DimGray;
    }
}
