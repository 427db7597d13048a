// Stand-in for the host trading platform: a plain stand-in, not a rebuilt platform.
// cxFrame is one panel of a chart with the indicators it shows.
using System.Collections.Generic;

namespace ideal
{
    public class cxFrame
    {
        public List<cxIndicator> Indicators { get; } = new List<cxIndicator>();
    }
}
