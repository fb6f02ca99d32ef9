// Stand-in for RhinoCommon's document (Rhino, Rhino.DocObjects, Rhino.DocObjects.Tables): layers,
// objects, strings and selection, raising Rhino's static events for each edit, and a plain text
// model file in place of .3dm. Rhino itself is not on these machines.
using System.Drawing;
using System.Globalization;
using System.IO;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace Rhino
{
    public class DocumentEventArgs : EventArgs
    {
        internal DocumentEventArgs(RhinoDoc doc) { Document = doc; }
        public RhinoDoc Document { get; }
    }

    public class DocumentOpenEventArgs : DocumentEventArgs
    {
        internal DocumentOpenEventArgs(RhinoDoc doc, string fileName) : base(doc) { FileName = fileName; }
        public string FileName { get; }
    }

    public class RhinoDoc
    {
        private static uint _nextSerial = 1;
        private readonly Stack<Action> _undo = new Stack<Action>();

        private RhinoDoc()
        {
            RuntimeSerialNumber = _nextSerial++;
            Layers = new LayerTable(this);
            Objects = new ObjectTable(this);
        }

        public static RhinoDoc ActiveDoc { get; set; }
        public uint RuntimeSerialNumber { get; }
        public string Path { get; private set; }
        public LayerTable Layers { get; }
        public ObjectTable Objects { get; }
        public StringTable Strings { get; } = new StringTable();
        public ViewTable Views { get; } = new ViewTable();

        public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
        public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
        public static event EventHandler<RhinoModifyObjectAttributesEventArgs> ModifyObjectAttributes;
        public static event EventHandler<RhinoObjectSelectionEventArgs> SelectObjects;
        public static event EventHandler<RhinoObjectSelectionEventArgs> DeselectObjects;
        public static event EventHandler<RhinoDeselectAllObjectsEventArgs> DeselectAllObjects;
        public static event EventHandler<LayerTableEventArgs> LayerTableEvent;
        public static event EventHandler<DocumentOpenEventArgs> EndOpenDocument;

        internal void RaiseAdd(RhinoObject o) => AddRhinoObject?.Invoke(this, new RhinoObjectEventArgs(o));
        internal void RaiseDelete(RhinoObject o) => DeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(o));
        internal void RaiseReplace(RhinoObject oldObject, RhinoObject newObject) =>
            ReplaceRhinoObject?.Invoke(this, new RhinoReplaceObjectEventArgs(oldObject, newObject));
        internal void RaiseModify(RhinoObject o, ObjectAttributes oldAttributes, ObjectAttributes newAttributes) =>
            ModifyObjectAttributes?.Invoke(this, new RhinoModifyObjectAttributesEventArgs(o, oldAttributes, newAttributes));
        internal void RaiseSelect(RhinoObject o, bool selected) =>
            (selected ? SelectObjects : DeselectObjects)?.Invoke(this, new RhinoObjectSelectionEventArgs(selected, o));
        internal void RaiseDeselectAll(int count) => DeselectAllObjects?.Invoke(this, new RhinoDeselectAllObjectsEventArgs(count));
        internal void RaiseLayer(LayerTableEventType type, int index) => LayerTableEvent?.Invoke(this, new LayerTableEventArgs(type, index));

        /// <summary>Records how to reverse an edit, for Undo.</summary>
        internal void AddUndo(Action reverse) { if (!_undoing) _undo.Push(reverse); }
        private bool _undoing;

        /// <summary>Reverses the last edit between Command.UndoRedo's begin and end events.</summary>
        public bool Undo()
        {
            // Each recorded edit is undone on its own, so one call reverses a single table change,
            // whereas Rhino groups the edits of a whole command into one undo record.
            if (_undo.Count == 0) return false;
            Command.RaiseUndoRedo(new UndoRedoEventArgs(true, false));
            _undoing = true;
            try { _undo.Pop()(); }
            finally { _undoing = false; }
            Command.RaiseUndoRedo(new UndoRedoEventArgs(false, true));
            return true;
        }

        /// <summary>
        /// The template name is ignored, and the new document always starts with one layer,
        /// Default, and no objects, whereas Rhino builds the new document from the given template
        /// file.
        /// </summary>
        public static RhinoDoc Create(string modelTemplateFileName)
        {
            var doc = new RhinoDoc();
            doc.Layers.Add("Default", Color.Black);
            ActiveDoc = doc;
            return doc;
        }

        /// <summary>Opens a text model (one item a line), makes it the active document, hands the
        /// plug-ins their data and then raises EndOpenDocument.</summary>
        public static RhinoDoc Open(string filePath, out bool wasAlreadyOpen)
        {
            wasAlreadyOpen = false;
            var doc = new RhinoDoc { Path = filePath };
            var data = new List<string>();
            string current = null;
            foreach (var raw in File.ReadAllLines(filePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("data ")) data.Add(line.Substring(5));
                else if (line.StartsWith("current ")) current = line.Substring(8).Trim();
                else doc.AddModelLine(line);
            }
            if (doc.Layers.Count == 0) doc.Layers.Add("Default", Color.Black);
            doc.Layers.SetCurrentLayerIndex(current == null ? 0 : doc.Layers.FindByFullPath(current, 0), true);
            doc._undo.Clear();
            ActiveDoc = doc;
            if (data.Count > 0)
                foreach (var plugIn in PlugIn.Loaded)
                    plugIn.CallReadDocument(doc, new BinaryArchiveReader(data));
            EndOpenDocument?.Invoke(null, new DocumentOpenEventArgs(doc, filePath));
            return doc;
        }

        /// <summary>Writes layers, the current layer, every object with its id, then the strings of
        /// each plug-in that asks to write.</summary>
        public bool SaveAs(string file3dmPath)
        {
            var lines = new List<string>();
            foreach (var layer in Layers.Where(l => !l.IsDeleted))
                lines.Add($"layer {layer.FullPath} {layer.Color.R},{layer.Color.G},{layer.Color.B}");
            lines.Add("current " + Layers[Layers.CurrentLayerIndex].FullPath);
            lines.AddRange(Objects.Select(o => o.ToModelLine()));
            foreach (var plugIn in PlugIn.Loaded)
            {
                var writer = new BinaryArchiveWriter();
                if (plugIn.CallWriteDocument(this, writer))
                    lines.AddRange(writer.Strings.Select(s => "data " + s));
            }
            // Write errors throw from File.WriteAllLines and a finished write always returns true,
            // whereas Rhino's SaveAs reports a failed save by returning false.
            File.WriteAllLines(file3dmPath, lines);
            Path = file3dmPath;
            return true;
        }

        /// <summary>Adds one model line: a layer, or an object on a layer (made if missing).</summary>
        public Guid AddModelLine(string line)
        {
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length > 1 && words[0] == "layer")
            {
                var rgb = words.Length > 2 ? words[2].Split(',').Select(int.Parse).ToArray() : new[] { 0, 0, 0 };
                Layers.AddPath(words[1], Color.FromArgb(rgb[0], rgb[1], rgb[2]));
                return Guid.Empty;
            }
            var geometry = ParseModelGeometry(line, out var id);
            return Objects.Add(geometry, new ObjectAttributes { Name = words[1], LayerIndex = Layers.AddPath(words[2], Color.Black) }, id);
        }

        /// <summary>The geometry of an object model line:
        /// kind name layer [id=guid] [height] x,y,z x,y,z ...</summary>
        public static GeometryBase ParseModelGeometry(string line, out Guid id)
        {
            var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (words.Count < 4) throw new FormatException("Object line needs a kind, name, layer and points: " + line);
            id = Guid.Empty;
            var rest = words.Skip(3).ToList();
            if (rest[0].StartsWith("id=")) { id = Guid.Parse(rest[0].Substring(3)); rest.RemoveAt(0); }
            bool extrusion = words[0] == "extrusion";
            double height = extrusion ? double.Parse(rest[0], CultureInfo.InvariantCulture) : 0;
            var points = rest.Skip(extrusion ? 1 : 0).Select(ParsePoint).ToList();
            var outline = new Polyline(points);
            if (words[0] != "box" && !outline.IsClosed) outline.Add(points[0]);
            return words[0] switch
            {
                "box" => Brep.CreateFromBox(new BoundingBox(points[0], points[1])),
                "extrusion" => Extrusion.Create(new PolylineCurve(outline), height, true),
                "curve" => new PolylineCurve(outline),
                "surface" => Brep.CreatePlanarBreps(new PolylineCurve(outline), 0.001)[0],
                "mesh" => Mesh.CreateFromClosedPolyline(outline),
                _ => throw new FormatException("Unknown model item: " + words[0])
            };
        }

        private static Point3d ParsePoint(string text)
        {
            var v = text.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
            return new Point3d(v[0], v[1], v.Length > 2 ? v[2] : 0);
        }
    }

    public class ViewTable
    {
        /// <summary>Nothing is drawn on these machines.</summary>
        public void Redraw() { }
    }
}

namespace Rhino.DocObjects
{
    /// <summary>
    /// Only a few of Rhino's ObjectType flags are defined here, and each of them keeps Rhino's
    /// value.
    /// </summary>
    [Flags]
    public enum ObjectType : uint
    {
        None = 0, Point = 1, Curve = 4, Surface = 8, Brep = 0x10, Mesh = 0x20, Extrusion = 0x40000000
    }

    public class Layer
    {
        internal LayerTable Table { get; set; }
        public string Name { get; set; }
        public Guid Id { get; internal set; }
        public int Index { get; internal set; } = -1;
        public Guid ParentLayerId { get; set; }
        public Color Color { get; set; } = Color.Black;
        public bool IsDeleted { get; internal set; }

        public string FullPath
        {
            get
            {
                var parent = Table?.FirstOrDefault(l => l.Id == ParentLayerId && ParentLayerId != Guid.Empty);
                return parent == null ? Name : parent.FullPath + "::" + Name;
            }
        }
    }

    public class ObjectAttributes
    {
        public string Name { get; set; }
        public int LayerIndex { get; set; }
        public ObjectAttributes Duplicate() => (ObjectAttributes)MemberwiseClone();
    }

    public class RhinoObject
    {
        internal RhinoObject(RhinoDoc doc, Guid id, GeometryBase geometry, ObjectAttributes attributes)
        {
            Document = doc; Id = id; Geometry = geometry; Attributes = attributes;
        }

        public RhinoDoc Document { get; }
        public Guid Id { get; }
        public GeometryBase Geometry { get; }
        public ObjectAttributes Attributes { get; internal set; }
        public string Name => Attributes.Name;
        public bool IsDeleted { get; internal set; }
        internal bool Selected { get; set; }

        public int IsSelected(bool checkSubObjects) => Selected ? 2 : 0;

        /// <summary>Selects or deselects the object, raising SelectObjects or DeselectObjects.</summary>
        public int Select(bool on)
        {
            // Deselecting a selected object returns 1 here, whereas Rhino's Select returns 0
            // whenever the object ends up not selected, 1 when it is selected and 2 when it is
            // selected persistently.
            if (IsDeleted || Selected == on) return 0;
            Selected = on;
            Document.RaiseSelect(this, on);
            return 1;
        }

        internal string ToModelLine()
        {
            string P(IEnumerable<Point3d> pts) => string.Join(" ", pts);
            var head = $"{Name ?? "object"} {Document.Layers[Attributes.LayerIndex].FullPath} id={Id}";
            switch (Geometry)
            {
                case Extrusion e: return $"extrusion {head} {e.Height.ToString(CultureInfo.InvariantCulture)} {P(e.Profile)}";
                case Curve c: return $"curve {head} {P(c.Points)}";
                case Mesh m: return $"mesh {head} {P(m.Outline)}";
                case Brep b when b.Faces.Count == 1: return $"surface {head} {P(b.Faces[0].Loop)}";
                case Brep b:
                    var pts = b.Faces.SelectMany(f => f.Loop).ToList();
                    var min = new Point3d(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z));
                    var max = new Point3d(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z));
                    return $"box {head} {min} {max}";
                default: return "# unsupported object " + Id;
            }
        }
    }

    /// <summary>A reference to a document object, as a pick returns it.</summary>
    public class ObjRef
    {
        private readonly RhinoObject _object;
        public ObjRef(RhinoObject rhinoObject) { _object = rhinoObject; }
        public Guid ObjectId => _object.Id;
        public RhinoObject Object() => _object;
        public GeometryBase Geometry() => _object.Geometry;
    }

    public class RhinoObjectEventArgs : EventArgs
    {
        internal RhinoObjectEventArgs(RhinoObject o) { TheObject = o; }
        public RhinoObject TheObject { get; }
    }

    public class RhinoReplaceObjectEventArgs : EventArgs
    {
        internal RhinoReplaceObjectEventArgs(RhinoObject oldObject, RhinoObject newObject) { OldRhinoObject = oldObject; NewRhinoObject = newObject; }
        public RhinoObject OldRhinoObject { get; }
        public RhinoObject NewRhinoObject { get; }
    }

    public class RhinoModifyObjectAttributesEventArgs : EventArgs
    {
        internal RhinoModifyObjectAttributesEventArgs(RhinoObject o, ObjectAttributes oldAttributes, ObjectAttributes newAttributes)
        {
            RhinoObject = o; OldAttributes = oldAttributes; NewAttributes = newAttributes;
        }
        public RhinoObject RhinoObject { get; }
        public ObjectAttributes OldAttributes { get; }
        public ObjectAttributes NewAttributes { get; }
    }

    public class RhinoObjectSelectionEventArgs : EventArgs
    {
        internal RhinoObjectSelectionEventArgs(bool selected, RhinoObject o) { Selected = selected; RhinoObjects = new[] { o }; }
        public bool Selected { get; }
        public RhinoObject[] RhinoObjects { get; }
    }

    public class RhinoDeselectAllObjectsEventArgs : EventArgs
    {
        internal RhinoDeselectAllObjectsEventArgs(int count) { ObjectCount = count; }
        public int ObjectCount { get; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public enum LayerTableEventType { Added, Deleted, Undeleted, Modified, Sorted, Current }

    public class LayerTableEventArgs : EventArgs
    {
        internal LayerTableEventArgs(LayerTableEventType type, int index) { EventType = type; LayerIndex = index; }
        public LayerTableEventType EventType { get; }
        public int LayerIndex { get; }
    }

    public class LayerTable : IEnumerable<Layer>
    {
        private readonly RhinoDoc _doc;
        private readonly List<Layer> _layers = new List<Layer>();
        internal LayerTable(RhinoDoc doc) { _doc = doc; }

        public int Count => _layers.Count;
        public Layer this[int index] => _layers[index];
        public int CurrentLayerIndex { get; private set; }
        public Layer FindIndex(int index) => index >= 0 && index < _layers.Count ? _layers[index] : null;

        public int FindByFullPath(string layerPath, int notFoundReturnValue)
        {
            var layer = _layers.FirstOrDefault(l => !l.IsDeleted && l.FullPath == layerPath);
            return layer?.Index ?? notFoundReturnValue;
        }

        public bool SetCurrentLayerIndex(int layerIndex, bool quiet)
        {
            if (FindIndex(layerIndex) == null) return false;
            CurrentLayerIndex = layerIndex;
            if (!quiet) _doc.RaiseLayer(LayerTableEventType.Current, layerIndex);
            return true;
        }

        public int Add(Layer layer)
        {
            // No name check is made, so a layer whose name is already used by a sibling is still
            // added, whereas Rhino's LayerTable.Add refuses such a layer and returns -1.
            layer.Table = this;
            layer.Id = Guid.NewGuid();
            layer.Index = _layers.Count;
            _layers.Add(layer);
            _doc.RaiseLayer(LayerTableEventType.Added, layer.Index);
            return layer.Index;
        }

        public int Add(string layerName, Color layerColor) => Add(new Layer { Name = layerName, Color = layerColor });

        /// <summary>Finds a layer by its full path, adding it and any missing parents.</summary>
        internal int AddPath(string fullPath, Color color)
        {
            int index = FindByFullPath(fullPath, -1);
            if (index >= 0) return index;
            int cut = fullPath.LastIndexOf("::", StringComparison.Ordinal);
            var parentId = cut < 0 ? Guid.Empty : _layers[AddPath(fullPath.Substring(0, cut), Color.Black)].Id;
            return Add(new Layer { Name = cut < 0 ? fullPath : fullPath.Substring(cut + 2), ParentLayerId = parentId, Color = color });
        }

        /// <summary>Copies the settings onto the layer at the index (a rename, say); undoable.</summary>
        public bool Modify(Layer newSettings, int layerIndex, bool quiet)
        {
            var layer = FindIndex(layerIndex);
            if (layer == null) return false;
            var (name, color, parent) = (layer.Name, layer.Color, layer.ParentLayerId);
            layer.Name = newSettings.Name;
            layer.Color = newSettings.Color;
            layer.ParentLayerId = newSettings.ParentLayerId;
            _doc.AddUndo(() => Modify(new Layer { Name = name, Color = color, ParentLayerId = parent }, layerIndex, quiet));
            if (!quiet) _doc.RaiseLayer(LayerTableEventType.Modified, layerIndex);
            return true;
        }

        public IEnumerator<Layer> GetEnumerator() => _layers.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly RhinoDoc _doc;
        private readonly List<RhinoObject> _objects = new List<RhinoObject>();
        internal ObjectTable(RhinoDoc doc) { _doc = doc; }

        public RhinoObject FindId(Guid id) => _objects.FirstOrDefault(o => o.Id == id);
        public RhinoObject[] FindByLayer(Layer layer) => _objects.Where(o => o.Attributes.LayerIndex == layer.Index).ToArray();
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) => _objects.Where(o => o.Selected).ToList();

        public int UnselectAll()
        {
            var selected = _objects.Where(o => o.Selected).ToList();
            selected.ForEach(o => o.Selected = false);
            _doc.RaiseDeselectAll(selected.Count);
            return selected.Count;
        }

        public Guid Add(GeometryBase geometry, ObjectAttributes attributes) => Add(geometry, attributes, Guid.Empty);

        internal Guid Add(GeometryBase geometry, ObjectAttributes attributes, Guid id)
        {
            if (geometry == null) return Guid.Empty;
            return Insert(new RhinoObject(_doc, id == Guid.Empty ? Guid.NewGuid() : id, geometry, attributes ?? new ObjectAttributes()));
        }

        private Guid Insert(RhinoObject rhinoObject)
        {
            rhinoObject.IsDeleted = false;
            _objects.Add(rhinoObject);
            _doc.AddUndo(() => Delete(rhinoObject.Id, true));
            _doc.RaiseAdd(rhinoObject);
            return rhinoObject.Id;
        }

        public bool Delete(Guid objectId, bool quiet)
        {
            var rhinoObject = FindId(objectId);
            if (rhinoObject == null) return false;
            _objects.Remove(rhinoObject);
            rhinoObject.IsDeleted = true;
            rhinoObject.Selected = false;
            _doc.AddUndo(() => Insert(rhinoObject));
            _doc.RaiseDelete(rhinoObject);
            return true;
        }

        /// <summary>Swaps an object's geometry, keeping its Id: Replace, then Delete and Add events.</summary>
        public bool Replace(Guid objectId, GeometryBase geometry, bool ignoreModes)
        {
            var old = FindId(objectId);
            if (old == null || geometry == null) return false;
            var replacement = new RhinoObject(_doc, old.Id, geometry, old.Attributes);
            _objects[_objects.IndexOf(old)] = replacement;
            old.IsDeleted = true;
            _doc.AddUndo(() => Replace(objectId, old.Geometry, true));
            _doc.RaiseReplace(old, replacement);
            _doc.RaiseDelete(old);
            _doc.RaiseAdd(replacement);
            return true;
        }

        public bool ModifyAttributes(Guid objectId, ObjectAttributes newAttributes, bool quiet)
        {
            var rhinoObject = FindId(objectId);
            if (rhinoObject == null) return false;
            var old = rhinoObject.Attributes;
            rhinoObject.Attributes = newAttributes;
            _doc.AddUndo(() => ModifyAttributes(objectId, old, true));
            _doc.RaiseModify(rhinoObject, old, newAttributes);
            return true;
        }

        public IEnumerator<RhinoObject> GetEnumerator() => _objects.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class StringTable
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public string SetString(string key, string value)
        {
            _values.TryGetValue(key, out var previous);
            _values[key] = value;
            return previous;
        }

        public string GetValue(string key) => _values.TryGetValue(key, out var value) ? value : null;
    }
}
