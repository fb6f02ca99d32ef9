/*
 * Checks the analysis engine and serializer directly on documents built by Model.Create, without
 * any panel. RunAnalysis turns a parent layer's sublayers into program layers of masses, and
 * AssignMassesToSites then sets each mass's SiteId from the sites added to the option.
 * CalculateOutputs and SiteData.FAR derive units, rooms, stalls and FAR from GFA and metrics. The
 * serializer tests write an option, sites and definitions under the Elreto.SaveData document
 * string and read them back.
 */
using Elreto.Core;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace Elreto.Tests;

public class EngineTests
{
    [Fact]
    public void RunAnalysis_gives_floors_and_bottom_face_GFA_per_program_sorted_by_name()
    {
        var doc = Model.Create("surface open Massing::Retail 0,200,0 50,200,0 50,250,0 0,250,0");

        var option = ElretoEngine.RunAnalysis(doc, "Massing");

        // The empty layer adds no program, and the open surface adds no floor.
        Assert.Equal(new[] { "Residential", "Retail" }, option.Programs.Select(p => p.Name));
        // Residential is three stacked 100 by 100 boxes, so 3 floors of 10,000 each.
        Assert.Equal(3, option.Programs[0].FloorCount);
        Assert.Equal(30000, option.Programs[0].TotalGFA, 6);
        Assert.Equal(2, option.Programs[1].FloorCount);
        // The 100 by 80 box gives 8,000 and the 80 by 50 extrusion gives 4,000; the open 50 by 50
        // surface would have added 2,500.
        Assert.Equal(8000 + 4000, option.Programs[1].TotalGFA, 6);
        // The lowest residential box starts at z 10, so BottomElevation is taken from the geometry
        // and does not default to zero.
        Assert.Equal(10, option.Programs[0].Masses.Values.Min(m => m.BottomElevation), 6);
    }

    [Fact]
    public void RunAnalysis_of_an_unknown_layer_is_null()
    {
        // A name with no matching layer returns null, not an empty option.
        Assert.Null(ElretoEngine.RunAnalysis(Model.Create(), "Nowhere"));
    }

    [Fact]
    public void AssignMassesToSites_tests_plan_position_against_a_parcel_at_another_elevation()
    {
        // The parcel spans x -10 to 310 and y -10 to 90 at z 50, above every mass. The office
        // box's bottom centroid falls at x 310, on the parcel's edge.
        var doc = Model.Create("curve parcel Site -10,-10,50 310,-10,50 310,90,50 -10,90,50",
            "box edge Massing::Office 300,0,0 320,20,3");
        var option = ElretoEngine.RunAnalysis(doc, "Massing");
        var parcel = (Curve)doc.Objects.FindId(doc.Objects.First(o => o.Name == "parcel").Id).Geometry;
        // SiteArea is set by hand to the parcel's 320 by 100 extent.
        var site = new SiteData { ParcelCurve = parcel, SiteArea = 32000 };
        option.Sites.Add(site);

        ElretoEngine.AssignMassesToSites(option);

        // Sorting by centroid X puts the shop box (x 250) before the kiosk (x 440), so the second
        // one is the mass beyond the parcel.
        var retail = option.Programs.Single(p => p.Name == "Retail").Masses.Values.OrderBy(m => m.BottomCentroid.X).ToList();
        Assert.All(option.Programs.Single(p => p.Name == "Residential").Masses.Values, m => Assert.Equal(site.Id, m.SiteId));
        Assert.Equal(site.Id, retail[0].SiteId);
        Assert.Equal(Guid.Empty, retail[1].SiteId);
        // A mass centred on the parcel's edge is not inside it.
        Assert.Equal(Guid.Empty, option.Programs.Single(p => p.Name == "Office").Masses.Values.Single().SiteId);
        // The parcel itself was not moved down to the plan.
        Assert.True(parcel.Contains(new Point3d(0, 0, 0), Plane.WorldXY, 0.01) == PointContainment.Inside);
    }

    [Fact]
    public void AssignMassesToSites_skips_a_site_without_a_parcel_curve()
    {
        // The 120 by 120 parcel covers the residential masses only.
        var doc = Model.Create("curve parcel Site -10,-10,0 110,-10,0 110,110,0 -10,110,0");
        var option = ElretoEngine.RunAnalysis(doc, "Massing");
        // The site with no curve is listed first, which shows it is skipped while the later site
        // still receives the masses.
        var meshSite = new SiteData { SiteArea = 1000, ParcelCurve = null };
        var curveSite = new SiteData { SiteArea = 14400, ParcelCurve = (Curve)doc.Objects.First(o => o.Name == "parcel").Geometry };
        option.Sites.AddRange(new[] { meshSite, curveSite });

        ElretoEngine.AssignMassesToSites(option);

        Assert.All(option.Programs[0].Masses.Values, m => Assert.Equal(curveSite.Id, m.SiteId));
        // No mass carries the curveless site's Id, so its FAR has no GFA to count and is 0.
        Assert.Equal(0, meshSite.FAR(option.Programs));
    }

    [Fact]
    public void CalculateOutputs_follows_the_program_type_and_truncates_stalls()
    {
        // Each layer holds one mass whose floor plate equals the given GFA, with metrics applied
        // from a definition of the same type.
        ProgramLayer Layer(ProgramType type, double gfa, BuildingMetrics metrics)
        {
            var layer = new ProgramLayer { Type = type };
            var mass = new BuildingMass { Id = Guid.NewGuid(), FloorPlateArea = gfa };
            layer.Masses.Add(mass.Id, mass);
            ElretoEngine.AssignMetricsToProgramLayer(layer, new ProgramDefinition { BaseType = type, Metrics = metrics });
            return layer;
        }

        var residential = ElretoEngine.CalculateOutputs(Layer(ProgramType.Residential, 10000,
            new BuildingMetrics { ResidentialEfficiency = 0.85, ResidentialSFPerUnit = 850, ResidentialParkingPerUnit = 1.5 }));
        var hotel = ElretoEngine.CalculateOutputs(Layer(ProgramType.Hotel, 10000,
            new BuildingMetrics { HotelEfficiency = 0.7, HotelSFPerRoom = 350, HotelSFPerStall = 1000 }));
        var parking = ElretoEngine.CalculateOutputs(Layer(ProgramType.Parking, 10000,
            new BuildingMetrics { ParkingEfficiency = 0.5, ParkingSFPerStall = 180 }));
        var unassigned = ElretoEngine.CalculateOutputs(Layer(ProgramType.Unassigned, 10000, new BuildingMetrics()));

        // Outputs are (units, rooms, stalls). 10,000 x 0.85 / 850 gives 10 units, and at 1.5
        // stalls each that is 15 stalls. The hotel gets 10,000 x 0.7 / 350 = 20 rooms and 10,000 /
        // 1,000 = 10 stalls. Parking is 10,000 x 0.5 / 180, truncated to 27.
        Assert.Equal((10, 0, 15.0), residential);
        Assert.Equal((0, 20, 10.0), hotel);
        Assert.Equal((0, 0, 27.0), parking); // 27.7 stalls
        // An unassigned type yields zeros.
        Assert.Equal((0, 0, 0.0), unassigned);
    }

    [Fact]
    public void SiteData_FAR_leaves_out_a_definition_excluded_from_FAR()
    {
        var site = new SiteData { SiteArea = 10000 };
        // Every mass carries the site's Id, so only the definition's IncludeInFAR flag decides
        // whether it counts.
        ProgramLayer Layer(bool includeInFAR, double gfa)
        {
            var layer = new ProgramLayer { Definition = new ProgramDefinition { IncludeInFAR = includeInFAR } };
            var mass = new BuildingMass { Id = Guid.NewGuid(), FloorPlateArea = gfa, SiteId = site.Id };
            layer.Masses.Add(mass.Id, mass);
            return layer;
        }

        // 20,000 included over a 10,000 site gives 2.0; the excluded 5,000 would have raised it to
        // 2.5.
        Assert.Equal(2.0, site.FAR(new List<ProgramLayer> { Layer(true, 20000), Layer(false, 5000) }), 6);
    }

    [Fact]
    public void Serializer_stores_definitions_and_sites_in_the_document_and_reads_them_back()
    {
        var doc = Model.Create();
        var definition = new ProgramDefinition { Name = "Flats", BaseType = ProgramType.Residential, IncludeInFAR = false,
            Metrics = new BuildingMetrics { ResidentialSFPerUnit = 900, CostPerSF = 200, NSFPercent = 80 } };
        // The curve id points at no object, so only the stored value is compared on reading back.
        var site = new SiteData { Name = "North", SiteArea = 43560, ParcelCurveRhinoId = Guid.NewGuid() };

        ElretoSerializer.SaveToDoc(doc, new DesignOption { Name = "Massing" }, new List<SiteData> { site }, new List<ProgramDefinition> { definition });
        var data = ElretoSerializer.LoadFromDoc(doc);

        Assert.Equal("Massing", data.DesignOptionName);
        // BaseType comes back as the enum's name, as a string.
        Assert.Equal(("Flats", "Residential", false, 900.0), (data.ProgramDefinitions[0].Name, data.ProgramDefinitions[0].BaseType,
            data.ProgramDefinitions[0].IncludeInFAR, data.ProgramDefinitions[0].Metrics.ResidentialSFPerUnit));
        Assert.Equal((200.0, 80.0), (data.ProgramDefinitions[0].Metrics.CostPerSF, data.ProgramDefinitions[0].Metrics.NSFPercent));
        Assert.Equal((site.Id, "North", site.ParcelCurveRhinoId, 43560.0), (data.Sites[0].Id, data.Sites[0].Name, data.Sites[0].ParcelCurveRhinoId, data.Sites[0].SiteArea));
    }

    [Fact]
    public void Serializer_reads_missing_or_broken_data_as_null()
    {
        var doc = Model.Create();
        Assert.Null(ElretoSerializer.LoadFromDoc(doc));
        // Text under the save key that is not valid JSON also reads as null instead of throwing.
        doc.Strings.SetString("Elreto.SaveData", "{ not json");
        Assert.Null(ElretoSerializer.LoadFromDoc(doc));
    }
}
