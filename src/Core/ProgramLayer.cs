/*
 * Groups the building masses of one program, keyed by Guid.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Elreto.Core
{
    public class ProgramLayer
    {
        public string Name { get; set; }
        public Color LayerColor { get; set; }
        public ProgramType Type { get; set; }
        public Dictionary<Guid, BuildingMass> Masses { get; set; } = new Dictionary<Guid, BuildingMass>();
        public ProgramDefinition Definition { get; set; }

        public double TotalGFA => Masses.Values.Sum(m => m.FloorPlateArea);
        /// <summary>
        /// Each mass counts as one floor. Three masses of 1000 give 3 floors and a TotalGFA of
        /// 3000.
        /// </summary>
        public int FloorCount => Masses.Count;
    }
}
