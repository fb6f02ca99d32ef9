/*
 * Groups program layers and sites into one option and derives totals from them. The totals are
 * recomputed on every read.
 */
using System.Collections.Generic;
using System.Linq;

namespace Elreto.Core
{
    public class DesignOption
    {
        public string Name { get; set; }
        public List<ProgramLayer> Programs { get; set; } = new List<ProgramLayer>();
        public List<SiteData> Sites { get; set; } = new List<SiteData>();

        public double TotalGFA => Programs.Sum(p => p.TotalGFA);
        public int TotalFloorCount => Programs.Sum(p => p.FloorCount);
        public double TotalSiteArea => Sites.Sum(s => s.SiteArea);
        /// <summary>
        /// Returns 0 when there are no sites or their area sums to 0. All programs are counted,
        /// whatever their IncludeInFAR setting. For example, 5000 GFA over sites of 2000 and 500
        /// gives 2.0.
        /// </summary>
        public double CumulativeFAR => TotalSiteArea > 0 ? TotalGFA / TotalSiteArea : 0;
    }
}
