// The start: a console host standing in for Rhino's window. It loads Elreto.dll as Rhino loads a
// plug-in, opens the model file named on the command line, then reads command lines.
using System.IO;
using Eto.Forms;
using Eto.Headless;
using Rhino;
using Rhino.DocObjects;
using Rhino.PlugIns;
using Rhino.UI;

static class Program
{
    static int Main(string[] args)
    {
        // The Eto Application and its headless platform are created first, because the TextScreen
        // on the main window and every control the plug-in builds need a platform to get handlers
        // from.
        var app = new Application(new HeadlessPlatform());
        var screen = new TextScreen(RhinoEtoApp.MainWindow);
        var plugInPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Elreto.dll");
        // Only ErrorUnknown stops the host with exit code 1; any other load result lets it go on.
        if (PlugIn.LoadPlugIn(plugInPath, out _) == LoadPlugInResult.ErrorUnknown) return 1;
        if (args.Length > 0) RhinoDoc.Open(args[0], out _);
        else RhinoDoc.Create(null);
        Console.WriteLine("Elreto host ready: type a command (Elreto, ElretoRunAnalysis), list, show, exit ...");
        while (true)
        {
            // Pending UI work queued since the last command runs before the next line is read.
            app.RunIteration();
            var line = Console.ReadLine();
            // End of input (null, as at the end of a piped file) and "exit" both end the host with
            // code 0.
            if (line == null || line.Trim() == "exit") return 0;
            // When input comes from a file or pipe, the command is echoed so the output reads as a
            // transcript.
            if (Console.IsInputRedirected) Console.WriteLine("> " + line);
            try { Handle(line.Trim(), app, screen); }
            catch (Exception e) { Console.WriteLine("Error: " + (e.InnerException ?? e).Message); }
        }
    }

    static void Handle(string line, Application app, TextScreen screen)
    {
        var doc = RhinoDoc.ActiveDoc;
        var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        // Rest rejoins the words from the given index with single spaces, so "save my  model.3dm"
        // saves to "my model.3dm".
        string Rest(int from) => string.Join(" ", words.Skip(from));
        if (words.Length == 0 || line.StartsWith("#")) return;
        switch (words[0])
        {
            case "open": RhinoDoc.Open(Rest(1), out _); break;
            case "save": doc.SaveAs(Rest(1)); Console.WriteLine("Saved " + Rest(1)); break;
            case "list": List(doc); break;
            case "layer": doc.Layers.SetCurrentLayerIndex(LayerIndex(doc, words[1]), false); break;
            case "rename":
                var layer = doc.Layers[LayerIndex(doc, words[1])];
                // The replacement Layer copies only the name, colour and parent; every other
                // property keeps the value a new Layer starts with.
                doc.Layers.Modify(new Layer { Name = words[2], Color = layer.Color, ParentLayerId = layer.ParentLayerId }, layer.Index, false);
                break;
            case "add": doc.AddModelLine(Rest(1)); break;
            case "move":
                // The attributes are duplicated, given the new layer index and written back
                // through ModifyAttributes.
                var attributes = Find(doc, words[1]).Attributes.Duplicate();
                attributes.LayerIndex = LayerIndex(doc, words[2]);
                doc.Objects.ModifyAttributes(Find(doc, words[1]).Id, attributes, false);
                break;
            case "replace": doc.Objects.Replace(Find(doc, words[1]).Id, RhinoDoc.ParseModelGeometry(Rest(2), out _), false); break;
            case "delete": doc.Objects.Delete(Find(doc, words[1]).Id, false); break;
            case "undo": if (!doc.Undo()) Console.WriteLine("Nothing to undo."); break;
            case "select": foreach (var name in words.Skip(1)) Find(doc, name).Select(true); break;
            case "selnone": doc.Objects.UnselectAll(); break;
            case "wait":
                // With no argument the wait is 300 ms. Iterations run every 10 ms so timers and
                // queued UI work fire, and one more runs after the deadline.
                var until = DateTime.Now.AddMilliseconds(words.Length > 1 ? int.Parse(words[1]) : 300);
                while (DateTime.Now < until) { app.RunIteration(); Thread.Sleep(10); }
                app.RunIteration();
                break;
            default:
                // A line goes to the on-screen controls first and then to Rhino's script runner;
                // it is reported as unknown only when both refuse it.
                if (!screen.Act(line) && !RhinoApp.RunScript(line, false))
                    Console.WriteLine($"Unknown command: {line}");
                break;
        }
    }

    static int LayerIndex(RhinoDoc doc, string path)
    {
        int index = doc.Layers.FindByFullPath(path, -1);
        // A negative index means no layer has that full path; the exception is printed by the loop
        // in Main, which keeps running.
        return index >= 0 ? index : throw new ArgumentException($"No layer '{path}'.");
    }

    /// <summary>
    /// A name or an Id string matches, and when several objects share a name the first in document
    /// order wins.
    /// </summary>
    static RhinoObject Find(RhinoDoc doc, string nameOrId) =>
        doc.Objects.FirstOrDefault(o => o.Name == nameOrId || o.Id.ToString() == nameOrId)
        ?? throw new ArgumentException($"No object '{nameOrId}'.");

    static void List(RhinoDoc doc)
    {
        Console.WriteLine("Layers:");
        // Deleted layers are skipped, and a star marks the current layer.
        foreach (var layer in doc.Layers.Where(l => !l.IsDeleted))
            Console.WriteLine($"  {(layer.Index == doc.Layers.CurrentLayerIndex ? "*" : " ")} {layer.FullPath}");
        Console.WriteLine("Objects:");
        foreach (var o in doc.Objects)
            Console.WriteLine($"  {o.Name} {o.Geometry.GetType().Name} on {doc.Layers[o.Attributes.LayerIndex].FullPath} {o.Id}{(o.IsSelected(false) > 0 ? " (selected)" : "")}");
    }
}
