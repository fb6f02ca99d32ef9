/*
 * Holds one building mass: its Brep, its areas and where it sits. SiteData.FAR matches SiteId
 * against SiteData.Id, and ProgramLayer sums FloorPlateArea into GFA.
 */
using System;
using Rhino.Geometry;

namespace Elreto.Core
{
    public class BuildingMass
    {
        public Guid Id { get; set; }
        public Guid SiteId { get; set; }
        public Guid RhinoObjectId { get; set; }
        public Brep Geometry { get; set; }
        public double FloorPlateArea { get; set; }
        public double FootprintArea { get; set; }
        public Point3d BottomCentroid { get; set; }
        public double BottomElevation { get; set; }
        /// <summary>
        /// Starts with an instance, so it is not null unless it is set to null.
        /// </summary>
        public BuildingMetrics Metrics { get; set; } = new BuildingMetrics();
    }
}
