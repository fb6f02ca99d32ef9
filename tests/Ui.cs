using System.IO;
using System.Text.RegularExpressions;
using Elreto.UI;
using Eto.Forms;
using Eto.Headless;
using Rhino;

namespace Elreto.Tests;

/// <summary>Drives a window as a user does: prints its screen and acts on controls found by the text
/// on their line, with answers to prompts on standard input.</summary>
internal sealed class Ui
{
    private static Application _app;
    private readonly TextScreen _screen;

    public Ui(Window window)
    {
        _screen = new TextScreen(window);
        App.RunIteration();
    }

    /// <summary>One Eto application for the test run; the calling thread is its UI thread.</summary>
    public static Application App => _app ??= new Application(new HeadlessPlatform());

    /// <summary>A new document from the model lines, with an ElretoPanel shown in a window.</summary>
    public static (Ui Ui, RhinoDoc Doc, ElretoPanel Panel) Panel(params string[] modelLines)
    {
        App.RunIteration();
        var doc = Model.Create(modelLines);
        var panel = new ElretoPanel(doc.RuntimeSerialNumber);
        var window = new Form { Title = "Elreto", Content = panel };
        window.Show();
        return (new Ui(window), doc, panel);
    }

    public static string Run(Action action, params string[] input)
    {
        var output = new StringWriter();
        var (oldOut, oldIn) = (Console.Out, Console.In);
        Console.SetOut(output);
        Console.SetIn(new StringReader(string.Join("\n", input) + "\n"));
        try { action(); }
        finally { Console.SetOut(oldOut); Console.SetIn(oldIn); }
        return output.ToString();
    }

    public string Show() => Run(_screen.Print);

    /// <summary>The number of the control on the first line holding the text: the one just before
    /// the text, else the first one after it.</summary>
    private int Number(string text)
    {
        var line = Show().Split('\n').FirstOrDefault(l => l.Contains(text))
            ?? throw new InvalidOperationException($"No '{text}' on the screen:\n{Show()}");
        var at = line.IndexOf(text, StringComparison.Ordinal);
        var before = Regex.Match(line.Substring(0, at), @"\[(\d+)\] $");
        var match = before.Success ? before : Regex.Match(line.Substring(at), @"\[(\d+)\]");
        return int.Parse(match.Groups[1].Value);
    }

    public string Click(string text, params string[] input) => Act($"click {Number(text)}", input);
    public string Type(string text, string value) => Act($"type {Number(text)} {value}");
    public string Pick(string text, int index) => Act($"pick {Number(text)} {index}");
    private string Act(string line, params string[] input) => Run(() => _screen.Act(line), input);

    /// <summary>Lets the panel's 250 ms refresh run and its queued UI work with it.</summary>
    public void Wait(int milliseconds = 1000)
    {
        var until = DateTime.Now.AddMilliseconds(milliseconds);
        while (DateTime.Now < until) { App.RunIteration(); Thread.Sleep(10); }
    }
}
