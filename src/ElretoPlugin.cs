/*
 * Registers the Elreto dock panel when Rhino loads the plugin and stores the panel's state inside
 * the document file as one JSON string. On save, WriteDocument asks the panel for its data and
 * serializes it. On open, ReadDocument deserializes that string into _pendingLoadData and
 * subscribes to EndOpenDocument. OnEndOpenDocument then hands the data to the panel once the
 * document is fully open.
 */
using System.Reflection;
using Rhino;
using Rhino.PlugIns;
using Rhino.FileIO;
using Rhino.UI;
using Elreto.Core;
using Elreto.UI;
using Newtonsoft.Json;

namespace Elreto
{
    ///<summary>
    /// <para>Elreto plugin — registers the dock panel and stores its settings in the document.</para>
    ///</summary>
    public class ElretoPlugin : Rhino.PlugIns.PlugIn
    {
        public ElretoPlugin()
        {
            // Set in the constructor so the static Instance is available as soon as Rhino creates
            // the plugin.
            Instance = this;
        }

        ///<summary>Gets the only instance of the Elreto plugin.</summary>
        public static ElretoPlugin Instance { get; private set; }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            // Load the embedded icon
            System.Drawing.Icon icon = null;
            // The resource name must match the embedded icon's name. If it does not, the stream is
            // null and the panel is registered without an icon.
            var iconStream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("Elreto.Resources.Elreto_Icon.ico");
            if (iconStream != null)
            {
                icon = new System.Drawing.Icon(iconStream);
            }

            // Register the dock panel
            Rhino.UI.Panels.RegisterPanel(this, typeof(ElretoPanel), "Elreto", icon);

            return LoadReturnCode.Success;
        }

        protected override bool ShouldCallWriteDocument(FileWriteOptions options)
        {
            // Returning true makes Rhino call WriteDocument on every save.
            return true;
        }

        protected override void WriteDocument(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options)
        {
            var panel = Rhino.UI.Panels.GetPanel<ElretoPanel>(doc);
            if (panel == null) return;

            var saveData = panel.GetSaveData();
            if (saveData == null) return;

            // Writes the state as one compact string, which ReadDocument reads back with a single
            // ReadString, so the two methods must stay symmetric.
            string json = JsonConvert.SerializeObject(saveData, Formatting.None);
            archive.WriteString(json);
        }

        /// <summary>
        /// A single slot that carries deserialized data from ReadDocument to OnEndOpenDocument.
        /// </summary>
        private ElretoSaveData _pendingLoadData;

        protected override void ReadDocument(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options)
        {
            string json = archive.ReadString();
            if (string.IsNullOrEmpty(json)) return;

            try
            {
                var saveData = JsonConvert.DeserializeObject<ElretoSaveData>(json);
                if (saveData == null) return;

                _pendingLoadData = saveData;

                // Panel must be available before we can restore settings.
                // Defer the restore to after document is fully loaded.
                Rhino.RhinoDoc.EndOpenDocument += OnEndOpenDocument;
            }
            catch
            {
                // Silently ignore corrupt data
            }
        }

        private void OnEndOpenDocument(object sender, Rhino.DocumentOpenEventArgs e)
        {
            // Unsubscribes first, so each subscription made in ReadDocument triggers at most one
            // restore.
            Rhino.RhinoDoc.EndOpenDocument -= OnEndOpenDocument;

            if (_pendingLoadData == null) return;

            var panel = Rhino.UI.Panels.GetPanel<ElretoPanel>(e.Document);
            if (panel == null) return;

            panel.RestoreFromSaveData(_pendingLoadData);
            // Cleared only after a successful restore, so the data stays pending if no panel was
            // found.
            _pendingLoadData = null;
        }
    }
}
