/*
 * Turns a parent Rhino layer into a design option: each direct child layer with solid geometry
 * becomes a program, and each solid becomes a mass measured from its lowest face. The later steps
 * work on that result in order. Definitions and sites are carried over from the previous run,
 * metrics are copied onto masses, masses are matched to site parcels, and unit, room and stall
 * counts are derived per program. All state lives in the passed DesignOption, ProgramLayer and
 * BuildingMass objects; the class holds none.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Elreto.Core;

public static class ElretoEngine
{
    public static DesignOption? RunAnalysis(RhinoDoc doc, string parentLayerName)
    {
        // Only direct children are considered, so geometry on grandchild layers never enters the
        // analysis.
        var childLayers = GetChildLayers(doc, parentLayerName);
        
        if (childLayers.Count == 0)
        {
            RhinoApp.WriteLine("Elreto: No child layers found under '{0}'.", parentLayerName);
            return null;
        }

        var designOption = new DesignOption { Name = parentLayerName };
        
        foreach (var childLayer in childLayers)
        {
            var breps = GetBrepsOnLayer(doc, childLayer);
            // Layers with no solid geometry get no program, so Programs can have fewer entries
            // than there are child layers.
            if (breps.Count == 0)
                continue;

            var program = new ProgramLayer
            {
                Name = childLayer.Name,
                LayerColor = childLayer.Color
            };
            
            foreach (var (brep, rhinoId) in breps)
            {
                // A null mass only happens when no face yields area properties; that solid is
                // dropped without a message.
                var mass = CreateBuildingMass(brep);
                if (mass != null)
                {
                    mass.RhinoObjectId = rhinoId;
                    // Masses are keyed by the Guid that CreateBuildingMass generates, so keys
                    // change on every run even for unchanged Rhino objects.
                    program.Masses.Add(mass.Id, mass);
                }
            }
            
            designOption.Programs.Add(program);
        }
        
        return designOption;
    }

    /// <summary>
    /// Returns the direct child layers of the given parent layer, sorted by name.
    /// </summary>
    public static List<Layer> GetChildLayers(RhinoDoc doc, string parentLayerName)
    {
        var result = new List<Layer>();
        
        // The -1 is the value returned when no layer has this full path, which the following check
        // relies on.
        int parentIndex = doc.Layers.FindByFullPath(parentLayerName, -1);
        if (parentIndex < 0)
        {
            RhinoApp.WriteLine("Elreto: Layer '{0}' not found.", parentLayerName);
            return result;
        }
        
        var parentLayer = doc.Layers[parentIndex];
        
        foreach (var layer in doc.Layers)
        {
            // Comparing to the parent's Id keeps only direct children, and deleted layers still in
            // the table are skipped.
            if (layer.ParentLayerId == parentLayer.Id && !layer.IsDeleted)
            {
                result.Add(layer);
            }
        }
        
        return result.OrderBy(l => l.Name).ToList();
    }

    /// <summary>
    /// Returns all Brep solid geometry on a given layer, paired with its RhinoObject ID.
    /// Handles both closed Breps and closed Extrusions (converted to Brep).
    /// </summary>
    public static List<(Brep Brep, Guid RhinoObjectId)> GetBrepsOnLayer(RhinoDoc doc, Layer layer)
    {
        var result = new List<(Brep, Guid)>();
        var objects = doc.Objects.FindByLayer(layer);
        
        if (objects == null) return result;
        
        foreach (var obj in objects)
        {
            // Open Breps fail IsSolid and are ignored; only closed volumes produce masses.
            if (obj.Geometry is Brep brep)
            {
                if (brep.IsSolid)
                    result.Add((brep, obj.Id));
            }
            else if (obj.Geometry is Extrusion extrusion && extrusion.IsSolid)
            {
                // Because the extrusion is converted, the returned Brep is a new object rather
                // than the document's geometry.
                var eBrep = extrusion.ToBrep();
                if (eBrep != null)
                    result.Add((eBrep, obj.Id));
            }
        }
        
        return result;
    }

    /// <summary>
    /// From a solid Brep, identifies the bottom face by finding the face with the lowest centroid elevation.
    /// Sets FootprintArea and FloorPlateArea based on the bottom face area.
    /// </summary>
    public static BuildingMass? CreateBuildingMass(Brep brep)
    {
        BrepFace? bottomFace = null;
        double minElevation = double.MaxValue;
        
        foreach (var face in brep.Faces)
        {
            var amp = AreaMassProperties.Compute(face);
            if (amp != null)
            {
                var centroid = amp.Centroid;
                // The strict comparison keeps the first face on ties. For a box from z=0 to z=10,
                // the side centroids sit at 5 and the top at 10, so the z=0 face wins.
                if (centroid.Z < minElevation)
                {
                    minElevation = centroid.Z;
                    bottomFace = face;
                }
            }
        }
        
        if (bottomFace == null) return null;
        
        // Area properties are computed again for the chosen face because only its centroid height
        // was kept in the loop.
        var bottomAmp = AreaMassProperties.Compute(bottomFace);
        if (bottomAmp == null) return null;
        
        return new BuildingMass
        {
            Id = Guid.NewGuid(),
            Geometry = brep,
            FloorPlateArea = bottomAmp.Area,
            FootprintArea = bottomAmp.Area,
            BottomCentroid = bottomAmp.Centroid,
            BottomElevation = minElevation
        };
    }

    /// <summary>
    /// Re-evaluates which masses fall inside which sites, and sets each mass's SiteId.
    /// </summary>
    public static void AssignMassesToSites(DesignOption designOption)
    {
        // Masses from every program are pooled so that each site sees all of them.
        var allMasses = designOption.Programs.SelectMany(p => p.Masses.Values).ToList();
        
        // Reset assignments
        foreach (var mass in allMasses)
            mass.SiteId = Guid.Empty;
            
        foreach (var site in designOption.Sites)
        {
            // A site without a parcel curve (a mesh boundary, or a Brep with no naked edges)
            // claims no masses.
            if (site.ParcelCurve == null) continue;

            // The parcel is duplicated before flattening so the site's own curve keeps its
            // elevation.
            var flatParcel = site.ParcelCurve.DuplicateCurve();
            flatParcel.Transform(Transform.PlanarProjection(Plane.WorldXY));
            
            // Only unassigned masses are tested, so a mass inside overlapping parcels goes to the
            // earliest site in Sites order.
            foreach (var mass in allMasses.Where(m => m.SiteId == Guid.Empty))
            {
                var point = new Point3d(mass.BottomCentroid.X, mass.BottomCentroid.Y, 0);
                
                // The test uses a 0.01 tolerance, and only Inside counts. A centroid lying on the
                // parcel edge (Coincident) leaves the mass unassigned.
                var containment = flatParcel.Contains(point, Plane.WorldXY, 0.01);
                if (containment == PointContainment.Inside)
                {
                    mass.SiteId = site.Id;
                }
            }
        }
    }

    /// <summary>
    /// Carries over all definition assignments from a previous DesignOption into a new one
    /// by matching on layer name.
    /// </summary>
    public static void PreserveAssignments(DesignOption? previous, DesignOption current)
    {
        if (previous == null) return;
        
        foreach (var currentProgram in current.Programs)
        {
            // Programs are matched by layer name, so a renamed layer loses its earlier type and
            // definition.
            var previousProgram = previous.Programs.FirstOrDefault(p => p.Name == currentProgram.Name);
            if (previousProgram != null)
            {
                currentProgram.Type = previousProgram.Type;
                if (previousProgram.Definition != null)
                {
                    currentProgram.Definition = previousProgram.Definition;
                    AssignMetricsToProgramLayer(currentProgram, previousProgram.Definition);
                }
            }
        }
        
        // Sites are taken from the previous option even when no program name matched.
        current.Sites = previous.Sites;
    }

    public static void AssignMetricsToProgramLayer(ProgramLayer program, ProgramDefinition definition)
    {
        program.Definition = definition;
        var m = definition.Metrics;
        
        foreach (var mass in program.Masses.Values)
        {
            // Each mass gets its own BuildingMetrics instance. Later edits to definition.Metrics
            // do not reach masses until this method is called again.
            mass.Metrics = new BuildingMetrics
            {
                ResidentialEfficiency = m.ResidentialEfficiency,
                ResidentialSFPerUnit = m.ResidentialSFPerUnit,
                ResidentialParkingPerUnit = m.ResidentialParkingPerUnit,
                CommercialSFPerStall = m.CommercialSFPerStall,
                RetailSFPerStall = m.RetailSFPerStall,
                OfficeSFPerStall = m.OfficeSFPerStall,
                HotelEfficiency = m.HotelEfficiency,
                HotelSFPerRoom = m.HotelSFPerRoom,
                HotelSFPerStall = m.HotelSFPerStall,
                ParkingEfficiency = m.ParkingEfficiency,
                ParkingSFPerStall = m.ParkingSFPerStall,
                CostPerSF = m.CostPerSF,
                NSFPercent = m.NSFPercent
            };
        }
    }

    /// <summary>
    /// Calculates output quantities based on program type and building metrics.
    /// Returns (units, rooms, stalls), with stalls truncated to a whole number.
    /// </summary>
    public static (int Units, int Rooms, double Parking) CalculateOutputs(ProgramLayer program)
    {
        double gfa = program.TotalGFA;
        // Metrics come only from the first mass, which assumes all masses share the definition's
        // values. A program with no masses falls back to a default BuildingMetrics.
        var metrics = program.Masses.Values.FirstOrDefault()?.Metrics ?? new BuildingMetrics();
        
        int units = 0;
        int rooms = 0;
        double stalls = 0;
        
        switch (program.Type)
        {
            case ProgramType.Residential:
                // Each division is guarded by a positive divisor. Otherwise that quantity stays 0
                // rather than becoming infinite or NaN.
                if (metrics.ResidentialSFPerUnit > 0)
                    units = (int)(gfa * metrics.ResidentialEfficiency / metrics.ResidentialSFPerUnit);
                // Example: GFA 100000, efficiency 0.8 and 1000 SF per unit give 80 units; at 1.5
                // stalls per unit that is 120 stalls.
                stalls = units * metrics.ResidentialParkingPerUnit;
                break;
            case ProgramType.Hotel:
                if (metrics.HotelSFPerRoom > 0)
                    rooms = (int)(gfa * metrics.HotelEfficiency / metrics.HotelSFPerRoom);
                if (metrics.HotelSFPerStall > 0)
                    stalls = gfa / metrics.HotelSFPerStall;
                break;
            case ProgramType.Commercial:
                if (metrics.CommercialSFPerStall > 0)
                    stalls = gfa / metrics.CommercialSFPerStall;
                break;
            case ProgramType.Office:
                if (metrics.OfficeSFPerStall > 0)
                    stalls = gfa / metrics.OfficeSFPerStall;
                break;
            case ProgramType.Retail:
                if (metrics.RetailSFPerStall > 0)
                    stalls = gfa / metrics.RetailSFPerStall;
                break;
            case ProgramType.Parking:
                if (metrics.ParkingSFPerStall > 0)
                    stalls = gfa * metrics.ParkingEfficiency / metrics.ParkingSFPerStall;
                break;
        }
        
        return (units, rooms, (int)stalls);
    }
}
