/*
 * Holds one price bar: its time, its open, high, low and close prices, and its volume, all as
 * floats.
 */
using ideal.Domain;
using ideal.Indikatorler;
using System;
using System.Windows.Forms;

namespace ideal.Models
{
    public class BinanceCandle
    {
        public DateTime Time { get; set; }
        public float Open { get; set; }
        public float High { get; set; }
        public float Low { get; set; }
        public float Close { get; set; }
        public float Volume { get; set; }
    }
}
