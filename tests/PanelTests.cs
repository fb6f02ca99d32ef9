/*
 * Drives an ElretoPanel shown in a headless window, clicking, typing and picking through Ui and
 * reading its printed screen. Each test starts from the shared massing, analysed by Analysed. Most
 * tests then pick a site boundary on Site Data and assign programs with Assign before checking the
 * Summary, Site Data and Program Types tabs. Expected figures follow from the bottom faces: 30,000
 * of residential and 12,000 of retail. Only the residential lies inside the 14,400 SF parcel. The
 * export tests read the written Excel and JSON files back with ClosedXML and Json.NET.
 */
using System.Globalization;
using ClosedXML.Excel;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Elreto.Tests;

/// <summary>Jobs 4 to 16, through ElretoPanel and its views as a user drives them.</summary>
public class PanelTests
{
    /// <summary>
    /// The same 120 by 120 plan as the host tests, raised to z 5, so site membership is decided by
    /// plan position.
    /// </summary>
    private const string Parcel = "curve parcel Site -10,-10,5 110,-10,5 110,110,5 -10,110,5";

    /// <summary>
    /// Model.Create makes Massing the current layer, so the start button analyses it.
    /// </summary>
    private static (Ui Ui, Rhino.RhinoDoc Doc) Analysed(params string[] modelLines)
    {
        var (ui, doc, _) = Ui.Panel(modelLines);
        ui.Click("Select Layer to Start");
        return (ui, doc);
    }

    /// <summary>
    /// The dropdown is found by the layer name plus two spaces on its row. The index is a position
    /// in the definition list, and the helper finishes back on Summary.
    /// </summary>
    private static void Assign(Ui ui, string layer, int definition)
    {
        ui.Click("Program Types");
        ui.Pick(layer + "  ", definition);
        ui.Click("Summary");
    }

    [Fact]
    public void Select_layer_analyses_the_current_layer_into_total_areas()
    {
        var (ui, _) = Analysed();
        var screen = ui.Show();
        // The analysed layer's name appears in capitals as the heading.
        Assert.Contains("MASSING", screen);
        Assert.Contains("Residential  30,000 GFA", screen);
        Assert.Contains("Retail  12,000 GFA", screen);
        Assert.Contains("Total GFA  42,000 GFA", screen);
        Assert.Contains("Select a site boundary on the Site Data tab", screen);
        Assert.Contains("Assign program types to see metrics", screen);
    }

    [Fact]
    public void Change_analysis_layer_asks_and_on_yes_clears_assignments_and_analyses_again()
    {
        // A second top-level layer with one 10 by 10 office box gives the re-analysis a different
        // result of 100 GFA.
        var (ui, doc) = Analysed("box other1 Other::Office 0,0,0 10,10,3");
        Assign(ui, "Residential", 1);

        // Answering no leaves the analysis and its assignments untouched.
        ui.Click("Change Analysis Layer", "no");
        Assert.Contains("Units - 30", ui.Show());

        doc.Layers.SetCurrentLayerIndex(doc.Layers.FindByFullPath("Other", -1), true);
        ui.Click("Change Analysis Layer", "yes");
        var screen = ui.Show();
        Assert.Contains("OTHER", screen);
        Assert.Contains("Office  100 GFA", screen);
        Assert.DoesNotContain("Units", screen);
    }

    [Fact]
    public void Site_boundary_makes_a_card_with_area_and_FAR_and_a_boundary_is_used_once()
    {
        var (ui, _) = Analysed(Parcel);
        ui.Click("Site Data");
        ui.Click("Curve", "parcel");
        // Picking the same curve again is refused with a printed message and creates no second
        // card.
        var refused = ui.Click("Curve", "parcel");

        var screen = ui.Show();
        Assert.Contains("Site 1", screen);
        Assert.Contains("Site Area  0.33 Acres / 14,400 SF", screen);
        Assert.Contains("FAR  2.08", screen); // 30,000 of residential inside, retail outside
        Assert.DoesNotContain("Site 2", screen);
        Assert.Contains("already assigned", refused);
        ui.Click("Summary");
        Assert.Contains("Total Site Area  0.33 Acres / 14,400 SF", ui.Show());
    }

    [Fact]
    public void Site_card_renames_replaces_expands_and_removes()
    {
        var (ui, _) = Analysed(Parcel, "curve wide Site -10,-10,0 310,-10,0 310,110,0 -10,110,0");
        ui.Click("Site Data");
        ui.Click("Curve", "parcel");

        ui.Click("Site 1");
        // Renames the site by typing over the field that holds its name.
        ui.Type("[Site 1]", "North");
        // The wide curve is 320 by 120 (38,400 SF) and takes in the shop box but not the kiosk at
        // x 400 to 480.
        ui.Click("(Replace site boundary", "click 1", "wide");
        ui.Click("<drawable>");
        var screen = ui.Show();
        Assert.Contains("North", screen);
        Assert.Contains("38,400 SF", screen);
        Assert.Contains("FAR  0.99", screen); // 30,000 + 8,000 over 38,400: the kiosk is outside
        Assert.Contains("Retail  8,000 GFA", screen);
        // The expanded card totals only on-site GFA: 30,000 + 8,000.
        Assert.Contains("Total Area  38,000 GFA", screen);

        ui.Click("(Remove this site");
        Assert.Contains("Select Site Boundary to Populate Site Data", ui.Show());
    }

    [Fact]
    public void Assigned_program_shows_units_rooms_and_parking_in_building_metrics()
    {
        var (ui, _) = Analysed();
        Assign(ui, "Residential", 5); // Hotel: 30,000 x 0.70 / 350 rooms, 30,000 / 1,000 stalls
        Assign(ui, "Retail", 3);      // 12,000 / 350 stalls
        var screen = ui.Show();
        Assert.Contains("Hotel  Rooms - 60", screen);
        Assert.Contains("Retail  Parking Stalls - 34", screen);
        // Required stalls add up across programs: 30 for the hotel plus 12,000 / 350 = 34.3,
        // truncated to 34.
        Assert.Contains("Parking Stalls Required  64", screen);

        Assign(ui, "Residential", 0); // back to "Assign Program"
        screen = ui.Show();
        Assert.DoesNotContain("Hotel", screen);
        // With residential unassigned, only retail's 34 stalls remain.
        Assert.Contains("Parking Stalls Required  34", screen);
    }

    [Fact]
    public void Define_program_edits_reach_the_summary()
    {
        var (ui, _) = Analysed();
        Assign(ui, "Residential", 1);
        ui.Click("Program Types");
        ui.Click("Define Program");
        ui.Type("SF / Unit", "1000");
        ui.Click("Residential  [");
        ui.Type("[Residential]", "Flats");
        ui.Click("<drawable>  Advanced");
        ui.Type("Cost / SF", "200");
        ui.Click("(Add custom metric)");
        ui.Type("GFA /", "500");
        ui.Click("Summary");

        var screen = ui.Show();
        Assert.Contains("Flats  Units - 25", screen); // 30,000 x 0.85 / 1,000
        // The custom metric divides GFA by the typed 500: 30,000 / 500 = 60.
        Assert.Contains("Custom Metric - 60", screen);
        Assert.Contains("Est. Cost", screen);
        // The estimated cost is 30,000 GFA x 200 per SF.
        Assert.Contains("6,000,000", screen);
    }

    [Fact]
    public void Define_program_duplicates_deletes_and_toggles_FAR()
    {
        var (ui, _) = Analysed(Parcel);
        ui.Click("Site Data");
        ui.Click("Curve", "parcel");
        Assign(ui, "Residential", 1);
        ui.Click("Program Types");
        ui.Click("Define Program");
        ui.Click("<drawable>  Advanced");
        ui.Type("Cost / SF", "200");
        ui.Click("(Options)", "Duplicate");
        ui.Click("(Included in FAR");
        Assert.Contains("Residential (copy)", ui.Show());
        Assert.Contains("Excluded from FAR", ui.Show());

        ui.Click("Site Data");
        // The residential GFA on the site no longer counts toward FAR, so the card shows --
        // instead of a number.
        Assert.Contains("FAR  --", ui.Show());

        ui.Click("Program Types");
        // Deleting the assigned definition clears its assignment, so the summary returns to its
        // prompt.
        ui.Click("(Options)", "Delete");
        Assert.DoesNotContain("Flats", ui.Show());
        ui.Click("Summary");
        Assert.Contains("Assign program types to see metrics", ui.Show());
        ui.Click("Program Types");
        ui.Click("Assign Program");
        Assign(ui, "Residential", 6); // the copy keeps the cost per SF
        Assert.Contains("6,000,000", ui.Show());
    }

    [Fact]
    public void Building_metrics_compare_stalls_provided_with_required_and_advanced_shows_NSF()
    {
        // A 90 by 100 parking deck (9,000) and a 60 by 100 office (6,000) are added to the
        // massing.
        var (ui, _) = Analysed("box deck Massing::Parking 500,0,0 590,100,3", "box off1 Massing::Office 600,0,0 660,100,3");
        Assign(ui, "Residential", 1); // 30 stalls required
        Assign(ui, "Office", 2);      // Commercial: 6,000 / 1,000 = 6 more
        Assign(ui, "Parking", 6);     // 9,000 x 0.5 / 180 = 25 provided
        ui.Click("Program Types");
        ui.Click("Define Program");
        ui.Click("<drawable>  Advanced");
        ui.Type("NSF %", "80");
        ui.Click("Summary");
        ui.Click("Advanced");

        var screen = ui.Show();
        Assert.Contains("Stalls Provided - 25", screen);
        Assert.Contains("Parking Stalls Provided  25", screen);
        Assert.Contains("Commercial  Parking Stalls - 6", screen);
        // 25 provided over 30 + 6 = 36 required gives 69%.
        Assert.Contains("69% of required", screen);
        // NSF is 80% of residential's 30,000; a program left without a percent shows --.
        Assert.Contains("24,000 NSF", screen);
        Assert.Contains("-- NSF", screen);
    }

    [Fact]
    public void Options_are_created_switched_and_deleted_each_with_its_own_definitions()
    {
        var (ui, _) = Analysed();
        Assign(ui, "Residential", 1);
        // Assignments made after an option is created belong to that option.
        ui.Click("Options ▾", "Create New Option");
        Assign(ui, "Residential", 5);
        Assert.Contains("Hotel  Rooms - 60", ui.Show());

        ui.Click("Option 1 ▾", "Create New Option");
        // The menu button is labelled with the active option, so its text changes with each
        // switch.
        ui.Click("Option 2 ▾", "Option 1");
        Assert.Contains("Hotel  Rooms - 60", ui.Show());

        ui.Click("Option 1 ▾", "Delete Option 1");
        // Deleting every created option returns to the base option and its Residential assignment.
        ui.Click("Option 2 ▾", "Delete Option 2");
        var screen = ui.Show();
        Assert.Contains("Options ▾", screen);
        Assert.Contains("Residential  Units - 30", screen);
    }

    [Fact]
    public void Select_all_selects_every_mass_of_the_option()
    {
        var (ui, doc) = Analysed(Parcel);
        ui.Click("(Select all");
        // All five masses are selected, including those outside the parcel, while the parcel curve
        // is not.
        Assert.Equal(new[] { "kiosk", "res1", "res2", "res3", "shop1" },
            doc.Objects.GetSelectedObjects(false, false).Select(o => o.Name).OrderBy(n => n));
    }

    [Fact]
    public void Selection_filter_counts_only_the_selected_masses()
    {
        var (ui, doc) = Analysed(Parcel);
        ui.Click("Site Data");
        ui.Click("Curve", "parcel");
        ui.Click("(Toggle selection filter");
        // Selections made with the filter on narrow every count to res1 and the kiosk.
        doc.Objects.First(o => o.Name == "res1").Select(true);
        doc.Objects.First(o => o.Name == "kiosk").Select(true);

        var screen = ui.Show();
        Assert.Contains("FAR  0.69", screen); // 10,000 over 14,400: the kiosk is off the site
        ui.Click("Summary");
        screen = ui.Show();
        Assert.Contains("Residential  10,000 GFA", screen);
        Assert.Contains("Retail  4,000 GFA", screen);
        Assert.Contains("Total GFA  14,000 GFA", screen);

        doc.Objects.UnselectAll();
        // With nothing selected, the filter counts every mass again.
        Assert.Contains("Total GFA  42,000 GFA", ui.Show());
    }

    [Fact]
    public void Export_to_Excel_writes_the_four_sheets()
    {
        var (ui, _) = Analysed(Parcel);
        ui.Click("Site Data");
        ui.Click("Curve", "parcel");
        Assign(ui, "Residential", 1);
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        // The path has no extension, and the export adds .xlsx.
        ui.Click("(Menu)", "Export to Excel", path);

        using (var workbook = new XLWorkbook(path + ".xlsx"))
        {
            Assert.Equal(new[] { "Summary", "Site Data", "Program Definitions", "Building Metrics" }, workbook.Worksheets.Select(w => w.Name));
            // Summary B7 holds total GFA, Site Data row 2 holds the first site with its FAR in
            // column D, and Building Metrics C2 holds the 30 residential units.
            Assert.Equal(42000, workbook.Worksheet("Summary").Cell(7, 2).GetDouble());
            Assert.Equal("Site 1", workbook.Worksheet("Site Data").Cell(2, 1).GetString());
            Assert.Equal(2.08, workbook.Worksheet("Site Data").Cell(2, 4).GetDouble());
            Assert.Equal("Residential", workbook.Worksheet("Program Definitions").Cell(2, 1).GetString());
            Assert.Equal(30, workbook.Worksheet("Building Metrics").Cell(2, 3).GetDouble());
        }
    }

    [Fact]
    public void Export_to_JSON_writes_every_mass_with_program_site_and_GFA()
    {
        var (ui, _) = Analysed(Parcel);
        ui.Click("Site Data");
        ui.Click("Curve", "parcel");
        Assign(ui, "Residential", 1);
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

        ui.Click("Site Data");
        ui.Click("Site 1");
        ui.Type("[Site 1]", "Lot \"A\"");
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE"); // a comma decimal separator
        // The culture is restored even if the export throws, so later tests on this thread see the
        // original one.
        try { ui.Click("(Menu)", "Export to JSON", path); }
        finally { CultureInfo.CurrentCulture = culture; }

        // Parsing and reading numbers back checks that the file was written with a point as the
        // decimal separator, not the German comma.
        var masses = (JArray)JObject.Parse(File.ReadAllText(path + ".json"))["masses"];
        // There is one entry per mass: three residential floors, the shop box and the kiosk.
        Assert.Equal(5, masses.Count);
        var flat = masses.First(m => (string)m["programName"] == "Residential");
        // A 10,000 residential floor is written with gfa 8,500, which is 0.85 of it, and the
        // quotes in the site name survive escaping.
        Assert.Equal(("Residential", "Lot \"A\"", 8500.0), ((string)flat["programType"], (string)flat["site"], (double)flat["gfa"]));
        Assert.Equal(0.85, (double)flat["metrics"]["efficiency"]);
        // Retail masses outside the parcel name their site Unassigned.
        Assert.Equal("Unassigned", (string)masses.First(m => (string)m["programName"] == "Retail")["site"]);
    }

    [Fact]
    public void Restore_to_default_on_yes_clears_sites_and_assignments()
    {
        var (ui, _) = Analysed(Parcel);
        ui.Click("Site Data");
        ui.Click("Curve", "parcel");
        Assign(ui, "Residential", 1);

        // The menu item asks first, and answering no keeps everything.
        ui.Click("(Menu)", "Restore to Default", "no");
        Assert.Contains("Units - 30", ui.Show());
        ui.Click("(Menu)", "Restore to Default", "yes");
        var screen = ui.Show();
        Assert.Contains("Assign program types to see metrics", screen);
        Assert.Contains("Select a site boundary on the Site Data tab", screen);
    }
}
