/*
 * Runs the plug-in inside the host and checks several things: the panel's registration, the Elreto
 * and ElretoRunAnalysis commands, and how the panel responds to edits, undo, layer renames, saving
 * and reopening. Command prompts are answered through Ui.Run, which feeds lines to standard input
 * and captures what is printed. The panel belongs to the host rather than to a test, so OpenPanel
 * resets it through the UI before each use.
 */
using Elreto.UI;
using Rhino;
using Rhino.DocObjects;
using Rhino.PlugIns;
using Rhino.UI;
using Xunit;

namespace Elreto.Tests;

/// <summary>Jobs 1, 2, 3, 17 and 18, through the plug-in loaded as the host loads it.</summary>
public class HostTests
{
    /// <summary>
    /// A 120 by 120 parcel (14,400 SF) around the residential masses; the retail masses lie beyond
    /// x 110.
    /// </summary>
    private const string Parcel = "curve parcel Site -10,-10,0 110,-10,0 110,110,0 -10,110,0";

    private static RhinoDoc Load(params string[] modelLines)
    {
        // Creates the single Eto application on first use, before the plug-in is loaded.
        Ui.App.RunIteration();
        PlugIn.LoadPlugIn(typeof(ElretoPlugin).Assembly.Location, out _);
        return Model.Create(modelLines);
    }

    /// <summary>Opens the one panel and analyses the current layer from whatever state it is in.</summary>
    private static Ui OpenPanel()
    {
        // Shows the panel in the main window, which the Ui then reads.
        RhinoApp.RunScript("Elreto", false);
        var ui = new Ui(RhinoEtoApp.MainWindow);
        // If the start button is not shown, an analysis already exists, and the prompt from Change
        // Analysis Layer is answered yes.
        if (ui.Show().Contains("Select Layer to Start")) ui.Click("Select Layer to Start");
        else ui.Click("Change Analysis Layer", "yes");
        return ui;
    }

    [Fact]
    public void Loading_registers_the_panel_and_the_Elreto_command_opens_it()
    {
        var doc = Load();
        Assert.Equal("Elreto", Panels.GetCaption(ElretoPanel.PanelId));
        Assert.NotNull(Panels.GetIcon(ElretoPanel.PanelId));

        Assert.True(RhinoApp.RunScript("Elreto", false));

        // The panel registered for this document is the same object placed in the main window.
        Assert.Same(Panels.GetPanel<ElretoPanel>(doc), RhinoEtoApp.MainWindow.Content);
    }

    [Fact]
    public void Run_analysis_prints_programs_site_area_and_FAR()
    {
        Load(Parcel);

        // The command asks for the layer and then for the site boundary by object name.
        var output = Ui.Run(() => RhinoApp.RunScript("ElretoRunAnalysis", false), "Massing", "parcel");

        Assert.Contains("  Residential: 3 floors, 30000.00 GFA", output);
        Assert.Contains("  Retail: 2 floors, 12000.00 GFA", output);
        Assert.Contains("  Total GFA: 42000.00", output);
        Assert.Contains("  Site Area: 14400.00", output);
        // Here FAR divides all 42,000 GFA by 14,400, giving 2.92, so the retail outside the parcel
        // is included.
        Assert.Contains("  FAR: 2.92", output);
    }

    [Fact]
    public void Run_analysis_reports_no_layer_an_unknown_layer_and_a_skipped_site()
    {
        Load(Parcel);
        string Run(params string[] input) => Ui.Run(() => RhinoApp.RunScript("ElretoRunAnalysis", false), input);

        // An empty answer to the layer prompt stops the command.
        Assert.Contains("Elreto: No layer selected.", Run(""));
        Assert.Contains("Elreto: Layer 'Towers' not found.", Run("Towers"));
        // A valid layer followed by an empty site answer still prints the totals, but with no site
        // lines.
        var noSite = Run("Massing", "");
        Assert.Contains("Elreto: Skipping site data.", noSite);
        Assert.Contains("  Total GFA: 42000.00", noSite);
        Assert.DoesNotContain("Site Area", noSite);
    }

    [Fact]
    public void Edits_refresh_the_panel_and_a_deleted_boundary_comes_back_on_undo()
    {
        // The lot is 110 by 100 (11,000 SF) and covers only the shop box.
        var doc = Load(Parcel, "curve lot Site 200,-10,0 310,-10,0 310,90,0 200,90,0");
        var ui = OpenPanel();
        ui.Click("Site Data");
        ui.Click("Curve", "parcel");
        Guid Id(string name) => doc.Objects.First(o => o.Name == name).Id;

        // Each edit is followed by Wait so that the panel's timed refresh runs before the screen
        // is read.
        doc.Objects.Delete(Id("res3"), false);
        ui.Wait();
        Assert.Contains("FAR  1.39", ui.Show()); // 20,000 over 14,400
        ui.Click("Summary");
        Assert.Contains("Total Site Area  0.33 Acres / 14,400 SF", ui.Show()); // kept by the refresh
        ui.Click("Site Data");

        var moved = doc.Objects.FindId(Id("kiosk")).Attributes.Duplicate();
        moved.LayerIndex = doc.Layers.FindByFullPath("Massing::Residential", -1);
        // The kiosk moves to Residential but stays outside the parcel, so the expanded site card
        // still shows 20,000 of residential.
        doc.Objects.ModifyAttributes(Id("kiosk"), moved, false);
        ui.Wait();
        ui.Click("<drawable>");
        Assert.Contains("Residential  20,000 GFA", ui.Show());

        // Deleting the boundary curve removes its site card, and the summary falls back to its
        // prompt.
        doc.Objects.Delete(Id("parcel"), false);
        ui.Wait();
        Assert.Contains("Select Site Boundary to Populate Site Data", ui.Show());
        ui.Click("Summary");
        Assert.Contains("Select a site boundary on the Site Data tab", ui.Show());
        ui.Click("Options ▾", "Create New Option"); // the new option takes no deleted site
        ui.Click("Program Types");
        // Index 5 gives the new option the Hotel type.
        ui.Pick("Residential  ", 5);
        ui.Click("Summary");
        Assert.Contains("Select a site boundary on the Site Data tab", ui.Show());
        ui.Click("Site Data");
        ui.Click("Curve", "lot"); // nor does a boundary picked after the deletion
        ui.Click("Program Types");
        // Index 0 removes the assignment again.
        ui.Pick("Residential  ", 0);
        ui.Click("Summary");
        // 11,000 SF is 0.25 acres at 43,560 SF per acre.
        Assert.Contains("Total Site Area  0.25 Acres / 11,000 SF", ui.Show());
        // Undo brings back the deleted parcel, and its site card returns after the refresh.
        doc.Undo();
        ui.Wait();
        ui.Click("Site Data");
        Assert.Contains("Site 1", ui.Show());

        var layer = doc.Layers[doc.Layers.FindByFullPath("Massing", -1)];
        // Renaming the analysed layer retitles the panel, which shows the name in capitals.
        doc.Layers.Modify(new Layer { Name = "Blocks", Color = layer.Color }, layer.Index, false);
        Assert.Contains("BLOCKS", ui.Show());
    }

    [Fact]
    public void Saving_stores_the_panel_state_and_opening_the_file_restores_it()
    {
        var doc = Load(Parcel);
        var ui = OpenPanel();
        ui.Click("Site Data");
        ui.Click("Curve", "parcel");
        ui.Click("Program Types");
        ui.Pick("Residential  ", 1);
        ui.Click("Options ▾", "Create New Option");
        ui.Click("Program Types");
        ui.Pick("Residential  ", 5);
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".model");
        doc.SaveAs(path);
        // Answering yes clears the panel's state, so anything the summary shows after opening
        // comes from the saved file.
        ui.Click("Change Analysis Layer", "yes");

        RhinoDoc.Open(path, out _);
        ui.Click("Summary");

        var screen = ui.Show();
        Assert.Contains("Option 1 ▾", screen);
        // The option active at save time is restored: Hotel at 30,000 x 0.7 / 350 = 60 rooms.
        Assert.Contains("Hotel  Rooms - 60", screen);
        Assert.Contains("Total Site Area  0.33 Acres / 14,400 SF", screen);
        ui.Click("Option 1 ▾", "Delete Option 1");
        screen = ui.Show();
        Assert.Contains("Residential  Units - 30", screen); // the base option keeps its assignment
        Assert.Contains("Total Site Area  0.33 Acres / 14,400 SF", screen);
    }
}
