/*
 * Runs an analysis in three prompted steps and prints a report. First it asks for a parent layer
 * name and passes it to the engine. If the engine returns a design option, it asks for a site
 * boundary to get a site area. Cancelling the layer prompt returns Cancel, and a null engine
 * result returns Failure. Skipping the site step only drops the site area and FAR lines from the
 * report.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Elreto.Commands
{
    public class RunAnalysisCommand : Command
    {
        public override string EnglishName => "ElretoRunAnalysis";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Null means the prompt ended without a typed string, for example when it was escaped.
            string parentLayer = SelectParentLayer(doc);
            if (parentLayer == null)
            {
                RhinoApp.WriteLine("Elreto: No layer selected.");
                return Result.Cancel;
            }

            var result = Core.ElretoEngine.RunAnalysis(doc, parentLayer);
            // A null result stops here, so the user is never asked for a site.
            if (result == null) return Result.Failure;

            var siteData = CreateSiteData(doc, result);
            // A missing site does not stop the command. The report is printed without the site
            // lines.
            if (siteData == null) RhinoApp.WriteLine("Elreto: Skipping site data.");

            RhinoApp.WriteLine($"Elreto: Design Option '{result.Name}'");
            foreach (var p in result.Programs)
                RhinoApp.WriteLine($"  {p.Name}: {p.FloorCount} floors, {p.TotalGFA:F2} GFA");
            RhinoApp.WriteLine($"  Total GFA: {result.TotalGFA:F2}");
            if (siteData != null)
            {
                RhinoApp.WriteLine($"  Site Area: {siteData.SiteArea:F2}");
                // SiteArea cannot be zero here, because CreateSiteData returns null for a zero
                // area. The ratio uses the GFA of every program, so 12000 GFA on a 4000 site
                // prints 3.00.
                RhinoApp.WriteLine($"  FAR: {(result.TotalGFA / siteData.SiteArea):F2}");
            }

            return Result.Success;
        }

        private string SelectParentLayer(RhinoDoc doc)
        {
            var gs = new Rhino.Input.Custom.GetString();
            gs.SetCommandPrompt("Enter parent layer name");
            // Only a typed string counts as an answer. Any other result gives null.
            return gs.Get() == Rhino.Input.GetResult.String ? gs.StringResult() : null;
        }

        private Core.SiteData CreateSiteData(RhinoDoc doc, Core.DesignOption designOption)
        {
            var go = new Rhino.Input.Custom.GetObject();
            go.SetCommandPrompt("Select site boundary curve or surface");
            go.GeometryFilter = ObjectType.Curve | ObjectType.Surface | ObjectType.Brep;
            go.Get();

            // A cancelled or empty selection gives null.
            if (go.CommandResult() != Result.Success) return null;

            // Only the first selected object is measured.
            var geo = go.Object(0).Geometry();
            double area = 0;
            var curve = geo as Curve;
            if (curve != null)
            {
                var amp = AreaMassProperties.Compute(curve);
                // If Compute returns null, for example for a curve that encloses no area, the area
                // stays 0.
                if (amp != null) area = amp.Area;
            }
            else if (geo is Brep brep)
            {
                var amp = AreaMassProperties.Compute(brep);
                if (amp != null) area = amp.Area;
            }
            else if (geo is Surface surf)
            {
                var amp = AreaMassProperties.Compute(surf);
                if (amp != null) area = amp.Area;
            }

            // Zero covers both a failed computation and geometry that is none of the three handled
            // types.
            if (area == 0)
            {
                RhinoApp.WriteLine("Elreto: Could not compute site area.");
                return null;
            }

            return new Core.SiteData
            {
                Name = "Site",
                SiteArea = area,
                DesignOption = designOption
            };
        }
    }
}
