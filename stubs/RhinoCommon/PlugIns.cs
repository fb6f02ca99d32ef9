// Stand-in for RhinoCommon's plug-in, command, archive, command line and input API (Rhino,
// Rhino.PlugIns, Rhino.Commands, Rhino.FileIO, Rhino.Input): loads a plug-in assembly as Rhino does,
// runs its commands by English name, and reads prompts from standard input. Rhino itself is not on
// these machines.
using System.Reflection;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;

namespace Rhino
{
    public static class RhinoApp
    {
        public static void WriteLine(string message) => Console.WriteLine(message);
        public static void WriteLine(string format, object arg0) => Console.WriteLine(format, arg0);

        /// <summary>The next line of the command line; null at the end of input.</summary>
        internal static string ReadLine(string prompt)
        {
            Console.WriteLine(prompt);
            return Console.In.ReadLine();
        }

        /// <summary>Runs a registered command by its English name; false when there is none.</summary>
        public static bool RunScript(string script, bool echo)
        {
            // The whole trimmed script is taken as one command name and echo is ignored. A macro
            // with options or with several commands therefore finds nothing and gives false here,
            // unlike Rhino, which parses and runs the script as a macro.
            var command = Command.Find(script.Trim());
            if (command == null) return false;
            command.Run(RhinoDoc.ActiveDoc);
            return true;
        }
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { ErrorShowDialog = 0, Success = 1, ErrorNoDialog = -1 }

    public enum LoadPlugInResult { Success, SuccessAlreadyLoaded, ErrorUnknown }

    public abstract class PlugIn
    {
        internal static readonly List<PlugIn> Loaded = new List<PlugIn>();

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        protected virtual bool ShouldCallWriteDocument(FileWriteOptions options) => false;
        protected virtual void WriteDocument(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options) { }
        protected virtual void ReadDocument(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options) { }

        internal bool CallWriteDocument(RhinoDoc doc, BinaryArchiveWriter archive)
        {
            var options = new FileWriteOptions();
            if (!ShouldCallWriteDocument(options)) return false;
            WriteDocument(doc, archive, options);
            return true;
        }

        internal void CallReadDocument(RhinoDoc doc, BinaryArchiveReader archive) => ReadDocument(doc, archive, new FileReadOptions());

        /// <summary>Loads a plug-in assembly as Rhino does: constructs its PlugIn, calls OnLoad and
        /// registers its commands by English name.</summary>
        public static LoadPlugInResult LoadPlugIn(string path, out Guid plugInId)
        {
            var assembly = Assembly.LoadFrom(path);
            plugInId = assembly.GetCustomAttribute<System.Runtime.InteropServices.GuidAttribute>() is { } guid
                ? new Guid(guid.Value) : Guid.Empty;
            var type = assembly.GetTypes().FirstOrDefault(t => typeof(PlugIn).IsAssignableFrom(t) && !t.IsAbstract);
            if (type == null) return LoadPlugInResult.ErrorUnknown;
            if (Loaded.Any(p => p.GetType() == type)) return LoadPlugInResult.SuccessAlreadyLoaded;
            var plugIn = (PlugIn)Activator.CreateInstance(type);
            string message = null;
            if (plugIn.OnLoad(ref message) != LoadReturnCode.Success)
            {
                Console.WriteLine(message ?? "Plug-in failed to load.");
                return LoadPlugInResult.ErrorUnknown;
            }
            Loaded.Add(plugIn);
            foreach (var commandType in assembly.GetTypes().Where(t => typeof(Command).IsAssignableFrom(t) && !t.IsAbstract))
                Command.Register((Command)Activator.CreateInstance(commandType));
            return LoadPlugInResult.Success;
        }
    }
}

namespace Rhino.FileIO
{
    public class FileWriteOptions { }
    public class FileReadOptions { }

    public class BinaryArchiveWriter
    {
        internal List<string> Strings { get; } = new List<string>();
        public void WriteString(string value) => Strings.Add(value);
    }

    public class BinaryArchiveReader
    {
        private readonly Queue<string> _strings;
        internal BinaryArchiveReader(IEnumerable<string> strings) { _strings = new Queue<string>(strings); }
        /// <summary>The next archived string; an empty string past the end.</summary>
        public string ReadString() => _strings.Count > 0 ? _strings.Dequeue() : string.Empty;
    }
}

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3, UnknownCommand = 4 }

    public enum RunMode { Interactive = 0, Scripted = 1 }

    public class UndoRedoEventArgs : EventArgs
    {
        internal UndoRedoEventArgs(bool isBeginUndo, bool isEndUndo) { IsBeginUndo = isBeginUndo; IsEndUndo = isEndUndo; }
        public bool IsBeginUndo { get; }
        public bool IsEndUndo { get; }
        /// <summary>
        /// These are fixed to false here, and the constructor has no way to set them, unlike Rhino,
        /// which sets them while a redo runs.
        /// </summary>
        public bool IsBeginRedo => false;
        public bool IsEndRedo => false;
    }

    public abstract class Command
    {
        private static readonly Dictionary<string, Command> Registered = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);

        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        public static event EventHandler<UndoRedoEventArgs> UndoRedo;
        internal static void RaiseUndoRedo(UndoRedoEventArgs e) => UndoRedo?.Invoke(null, e);

        internal static void Register(Command command) => Registered[command.EnglishName] = command;
        internal static Command Find(string englishName) => Registered.TryGetValue(englishName, out var c) ? c : null;
        internal Result Run(RhinoDoc doc) => RunCommand(doc, RunMode.Interactive);
    }
}

namespace Rhino.Input
{
    public enum GetResult { NoResult = 0, Cancel = 1, Nothing = 2, Object = 12, String = 14 }
}

namespace Rhino.Input.Custom
{
    public abstract class GetBaseClass
    {
        protected string Prompt { get; private set; } = "";
        public void SetCommandPrompt(string prompt) { Prompt = prompt; }
    }

    /// <summary>Reads a string from the next input line; an empty line is Nothing.</summary>
    public class GetString : GetBaseClass
    {
        private string _result;

        public GetResult Get()
        {
            var line = RhinoApp.ReadLine(Prompt + ":");
            if (line == null) return GetResult.Cancel;
            _result = line.Trim();
            return _result.Length == 0 ? GetResult.Nothing : GetResult.String;
        }

        public string StringResult() => _result;
    }

    /// <summary>Picks a document object by its name or id from the next input line, accepting only
    /// what GeometryFilter allows; an empty line cancels.</summary>
    public class GetObject : GetBaseClass
    {
        private ObjRef _picked;
        public ObjectType GeometryFilter { get; set; }

        public GetResult Get()
        {
            _picked = null;
            var doc = RhinoDoc.ActiveDoc;
            while (true)
            {
                var line = RhinoApp.ReadLine($"{Prompt} (name or id; empty cancels):")?.Trim();
                if (string.IsNullOrEmpty(line)) return GetResult.Cancel;
                var found = doc?.Objects.FirstOrDefault(o => o.Name == line || o.Id.ToString() == line);
                if (found == null) RhinoApp.WriteLine($"No object named '{line}'.");
                else if (!Accepts(found.Geometry)) RhinoApp.WriteLine($"'{line}' is not a {GeometryFilter}.");
                else
                {
                    _picked = new ObjRef(found);
                    return GetResult.Object;
                }
            }
        }

        private bool Accepts(Geometry.GeometryBase geometry)
        {
            if (GeometryFilter == ObjectType.None) return true;
            return geometry switch
            {
                Geometry.Curve _ => GeometryFilter.HasFlag(ObjectType.Curve),
                Geometry.Mesh _ => GeometryFilter.HasFlag(ObjectType.Mesh),
                Geometry.Brep b => GeometryFilter.HasFlag(ObjectType.Brep) || (b.Faces.Count == 1 && GeometryFilter.HasFlag(ObjectType.Surface)),
                Geometry.Extrusion _ => GeometryFilter.HasFlag(ObjectType.Extrusion) || GeometryFilter.HasFlag(ObjectType.Brep),
                _ => false
            };
        }

        public Result CommandResult() => _picked != null ? Result.Success : Result.Cancel;
        public ObjRef Object(int index) => index == 0 ? _picked : null;
    }
}
