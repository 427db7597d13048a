using System.Collections.Generic;

namespace ideal.Indikatorler
{
    /// <summary>
    /// Result of Dedektor.Hesapla: one value per bar in each array, the bars where a three-bar
    /// rise (A) or fall (S) of Mom1 begins, and the last three of each as (bar, Mom1).
    /// </summary>
    public class DedektorVerileri
    {
        public float[] Atr { get; set; }
        public float[] Qma { get; set; }
        public float[] AtrMa { get; set; }
        public float[] VhiYuzde { get; set; }
        public float[] Mom1 { get; set; }
        public List<int> YonABarlar { get; set; } = new List<int>();
        public List<int> YonSBarlar { get; set; } = new List<int>();
        public List<(int, float)> Son3A { get; set; } = new List<(int, float)>();
        public List<(int, float)> Son3S { get; set; } = new List<(int, float)>();

        public DedektorVerileri(int n)
        {
            Atr = new float[n];
            Qma = new float[n];
            AtrMa = new float[n];
            VhiYuzde = new float[n];
            Mom1 = new float[n];
        }
    }
}
