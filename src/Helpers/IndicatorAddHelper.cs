/*
 * Replaces an indicator, matched by its long name, on every chart control placed directly on each
 * open chart form. The replacement is a fresh copy of a template indicator. Charts that do not
 * show the indicator are left untouched. On the others, one matching instance is removed. If the
 * template key exists, a shallow copy renamed to the same long name is then appended to the
 * chart's current indicators, and the whole list is reinserted in one call.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace ideal.Helpers
{
    internal class IndicatorAddHelper
    {
        public static void RefreshIndicator(string indicatorKey, string template)
        {
            foreach (var f in Application.OpenForms.OfType<formChart>())
            {
                foreach (var chart in f.Controls.OfType<ChartControl>())
                {
                    var ind = chart.Frames
                        .SelectMany(frame => frame.Indicators)
                        .FirstOrDefault(ind0 => ind0.LongName == indicatorKey);

                    if (ind != null)
                    {
                        foreach (var frame in chart.Frames)
                        {
                            var target = frame.Indicators.FirstOrDefault(i => i.LongName == indicatorKey);
                            if (target != null)
                            {
                                frame.Indicators.Remove(target);
                                // Only the first frame holding a match loses it; any later
                                // duplicates in other frames stay in the list that gets
                                // reinserted.
                                break;
                            }
                        }
                        if (cxIndicator.Items.ContainsKey(template))
                        {
                            var o = cxIndicator.Items[template].ShallowCopy();
                            o.LongName = indicatorKey;
                            var indikatorler = chart.Frames.SelectMany(f2 => f2.Indicators).ToList();
                            indikatorler.Add(o);
                            chart.InsertIndicators(indikatorler);
                        }
                    }
                }
            }
        }
    }
}
