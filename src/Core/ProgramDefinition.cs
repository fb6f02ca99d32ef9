/*
 * Describes one program: its base type, its metrics, whether it counts toward FAR and any custom
 * metrics.
 */
using System;
using System.Collections.Generic;

namespace Elreto.Core
{
    public class ProgramDefinition
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public ProgramType BaseType { get; set; }
        public BuildingMetrics Metrics { get; set; } = new BuildingMetrics();
        /// <summary>
        /// Defaults to true, so a new definition counts toward SiteData.FAR unless it is turned
        /// off.
        /// </summary>
        public bool IncludeInFAR { get; set; } = true;
        public List<CustomMetric> CustomMetrics { get; set; } = new List<CustomMetric>();
        public bool IsCustom { get; set; }
    }
}
