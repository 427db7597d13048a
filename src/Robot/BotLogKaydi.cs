/*
 * Holds one serializable log entry: bot, symbol, direction and status, stamped with local creation
 * time and printed as one line.
 */
using System;

namespace ideal.Robot
{
    [Serializable]
    public class BotLogKaydi
    {
        public DateTime Zaman { get; set; } = DateTime.Now;
        public string BotAdi { get; set; }
        public string Sembol { get; set; }
        public string Yon { get; set; }
        public string Durum { get; set; }

        public override string ToString() => $"[{Zaman:HH:mm:ss}] {BotAdi} | {Sembol} | {Yon} → {Durum}";
    }
}
