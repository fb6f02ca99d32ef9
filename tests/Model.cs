using Rhino;

namespace Elreto.Tests;

/// <summary>Builds a test document from the stand-in's model lines and makes it the active one.</summary>
internal static class Model
{
    /// <summary>Massing::Residential has three stacked 100 x 100 floors, Massing::Retail one
    /// 100 x 80 floor and an 80 x 50 extrusion, Massing::Empty nothing.</summary>
    public static readonly string[] Massing =
    {
        "layer Massing",
        "layer Massing::Empty",
        "box res1 Massing::Residential 0,0,10 100,100,20",
        "box res2 Massing::Residential 0,0,20 100,100,30",
        "box res3 Massing::Residential 0,0,30 100,100,40",
        "box shop1 Massing::Retail 200,0,0 300,80,10",
        "extrusion kiosk Massing::Retail 10 400,0,0 480,0,0 480,50,0 400,50,0",
        "layer Site",
        "current Massing",
    };

    public static RhinoDoc Create(params string[] lines)
    {
        var doc = RhinoDoc.Create(null);
        foreach (var line in Massing.Concat(lines))
        {
            if (line.StartsWith("current ")) doc.Layers.SetCurrentLayerIndex(doc.Layers.FindByFullPath(line.Substring(8), 0), true);
            else doc.AddModelLine(line);
        }
        return doc;
    }
}
