/*
 * Holds a site parcel and its area, and computes FAR for the masses placed on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Elreto.Core
{
    public class SiteData
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = "no name";
        public Guid ParcelCurveRhinoId { get; set; }
        public double SiteArea { get; set; }
        public Curve ParcelCurve { get; set; }
        public DesignOption DesignOption { get; set; }
        public bool IsDeleted { get; set; }

        /// <summary>
        /// Programs with no definition are counted. Only masses whose SiteId equals this Id are
        /// summed. A null programs list throws.
        /// </summary>
        public double FAR(List<ProgramLayer> programs)
        {
            // A zero area returns 0 instead of dividing. For example, masses of 1200 and 800 on a
            // site of 1000 give 2.0.
            if (SiteArea == 0) return 0;
            return programs.Where(p => p.Definition == null || p.Definition.IncludeInFAR)
                .SelectMany(p => p.Masses.Values)
                .Where(m => m.SiteId == Id)
                .Sum(m => m.FloorPlateArea) / SiteArea;
        }
    }
}
