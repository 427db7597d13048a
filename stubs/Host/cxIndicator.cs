// Stand-in for the host trading platform: a plain stand-in, not a rebuilt platform.
// cxIndicator is a chart indicator; Items holds the templates the host offers, of which
// the stand-in has the two the plug-in copies: "ADX" and "Linear Regression".
using System.Collections.Generic;

namespace ideal
{
    public class cxIndicator
    {
        /// <summary>Indicator templates by name.</summary>
        public static Dictionary<string, cxIndicator> Items { get; } = new Dictionary<string, cxIndicator>
        {
            ["ADX"] = new cxIndicator { LongName = "ADX" },
            ["Linear Regression"] = new cxIndicator { LongName = "Linear Regression" }
        };

        /// <summary>The indicator's name on the chart; the plug-in sets its own key here.</summary>
        public string LongName { get; set; }

        public cxIndicator ShallowCopy()
        {
            return (cxIndicator)MemberwiseClone();
        }
    }
}
