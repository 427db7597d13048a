/*
 * Builds an indicator preview for a snapshot through the chart host and returns the
 * FormasyonOnayaUzaklik2 value at one bar, falling back to FormasyonOnayaUzaklik. Missing inputs,
 * short series and exceptions all give null.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using ideal.Services;
using Newtonsoft.Json;

namespace ideal.TradeWorkspace
{
    public sealed partial class TradeWorkspaceForm : Form
    {
        private double? ResolveMode2FormasyonOnayValue(TradeWorkspaceSnapshot preview, int index)
        {
            if (preview == null || _chartHost == null || _grafikServisi == null || _sistem == null)
                return null;

            // Negative indexes are clamped, so -3 reads element 0.
            int safeIndex = Math.Max(0, index);
            string symbol = preview.Symbol ?? string.Empty;
            string periyot = preview.Periyot ?? "G";
            string paraBirimi = preview.ParaBirimi ?? "Orjinal";
            WorkspaceIndicatorLayer layers = preview.Layers;
            // A positive replay source count wins over the chart's BarSayisi, so a replay preview
            // spans its whole source.
            int totalBars = preview.ReplaySourceBarCount > 0
                ? preview.ReplaySourceBarCount
                : (preview.Grafik != null ? preview.Grafik.BarSayisi : 0);
            if (totalBars <= 0)
                return null;

            try
            {
                dynamic gosterge = _chartHost.BuildSnapshotPreview(
                    _sistem,
                    _grafikServisi,
                    symbol,
                    periyot,
                    paraBirimi,
                    layers,
                    totalBars,
                    safeIndex,
                    preview);
                if (gosterge == null || gosterge.Formasyon == null)
                    return null;

                dynamic uzaklik = gosterge.Formasyon.FormasyonOnayaUzaklik2;
                // The first series is used only when the second is null or empty.
                if (uzaklik == null || uzaklik.Count == 0)
                    uzaklik = gosterge.Formasyon.FormasyonOnayaUzaklik;
                // An index past the end, such as 10 on a 10-element series, gives null.
                if (uzaklik == null || uzaklik.Count <= safeIndex)
                    return null;

                return uzaklik[safeIndex];
            }
            catch
            {
                // Exceptions, including dynamic binding failures on absent members, become null.
                return null;
            }
        }
    }
}
