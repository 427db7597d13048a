// Stand-in for the host trading platform: a plain stand-in, not a rebuilt platform.
// cxDepth holds the order-book depth per symbol, read from depth.json of the data folder
// (an array of { "Symbol": ..., "Bids": [{ "Price": .., "Size": .. }], "Asks": [...] }).
using System.Collections.Generic;
using System.Linq;

namespace ideal
{
    public class cxDepth
    {
        public class Line
        {
            public double Price { get; set; }
            public long Size { get; set; }
        }

        private static readonly object _kilit = new object();
        private static Dictionary<string, cxDepth> _dictionary;

        public string Symbol { get; set; }
        public List<Line> Bids { get; set; }
        public List<Line> Asks { get; set; }

        /// <summary>Depth by full symbol; null while the data folder holds no depth file.</summary>
        public static Dictionary<string, cxDepth> Dictionary
        {
            get
            {
                lock (_kilit)
                {
                    if (_dictionary == null)
                        _dictionary = Oku();
                    return _dictionary;
                }
            }
        }

        private static Dictionary<string, cxDepth> Oku()
        {
            List<HostData.DerinlikKaydi> kayitlar = HostData.JsonOku<List<HostData.DerinlikKaydi>>(HostData.Dosya("depth.json"));
            if (kayitlar == null)
                return null;

            var d = new Dictionary<string, cxDepth>();
            foreach (HostData.DerinlikKaydi k in kayitlar)
            {
                if (string.IsNullOrWhiteSpace(k?.Symbol))
                    continue;
                d[k.Symbol.Trim()] = new cxDepth
                {
                    Symbol = k.Symbol.Trim(),
                    Bids = (k.Bids ?? new List<HostData.KademeKaydi>()).Select(x => new Line { Price = x.Price, Size = x.Size }).ToList(),
                    Asks = (k.Asks ?? new List<HostData.KademeKaydi>()).Select(x => new Line { Price = x.Price, Size = x.Size }).ToList()
                };
            }
            return d;
        }
    }
}
