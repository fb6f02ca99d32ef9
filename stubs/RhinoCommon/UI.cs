// Stand-in for RhinoCommon's Rhino.UI: dock panels, the main window and icons. Rhino itself is not
// on these machines; the Eto platform under these calls is stubs/Eto.Headless.
using Rhino.PlugIns;

namespace Rhino.UI
{
    public enum ShowPanelReason { Show, ShowOnDeactivate, ShowOnActivate }

    public interface IPanel
    {
        void PanelShown(uint documentSerialNumber, ShowPanelReason reason);
        void PanelHidden(uint documentSerialNumber, ShowPanelReason reason);
        void PanelClosing(uint documentSerialNumber, bool onCloseDocument);
    }

    public static class Panels
    {
        private class Registration
        {
            public Type Type;
            public string Caption;
            public System.Drawing.Icon Icon;
            public object Instance;
        }

        private static readonly Dictionary<Guid, Registration> Registered = new Dictionary<Guid, Registration>();

        public static void RegisterPanel(PlugIn plugin, Type type, string caption, System.Drawing.Icon icon) =>
            Registered[type.GUID] = new Registration { Type = type, Caption = caption, Icon = icon };

        public static string GetCaption(Guid panelId) => Registered.TryGetValue(panelId, out var r) ? r.Caption : null;
        public static System.Drawing.Icon GetIcon(Guid panelId) => Registered.TryGetValue(panelId, out var r) ? r.Icon : null;

        /// <summary>Creates the registered panel once (given the active document's serial number),
        /// puts it in the main window, shows it and tells it so.</summary>
        public static bool OpenPanel(Guid panelId)
        {
            if (!Registered.TryGetValue(panelId, out var registration)) return false;
            var serial = RhinoDoc.ActiveDoc?.RuntimeSerialNumber ?? 0;
            if (registration.Instance == null)
            {
                registration.Instance = Activator.CreateInstance(registration.Type, serial);
                var window = RhinoEtoApp.MainWindow;
                window.Title = registration.Caption;
                window.Content = (Eto.Forms.Control)registration.Instance;
                if (window is Eto.Forms.Form form) form.Show();
            }
            (registration.Instance as IPanel)?.PanelShown(serial, ShowPanelReason.Show);
            return true;
        }

        public static T GetPanel<T>(RhinoDoc rhinoDoc) where T : class =>
            Registered.Values.Select(r => r.Instance).OfType<T>().FirstOrDefault();
    }

    public static class RhinoEtoApp
    {
        private static Eto.Forms.Window _mainWindow;
        /// <summary>The host's main window, made on first use.</summary>
        public static Eto.Forms.Window MainWindow => _mainWindow ??= new Eto.Forms.Form { Title = "Rhino" };
    }

    public static class ImageResources
    {
        /// <summary>A blank icon of the asked size: the stand-in draws no SVG.</summary>
        public static Eto.Drawing.Icon CreateEtoIcon(string svg, int width, int height, bool adjustForDarkMode) =>
            new Eto.Drawing.Icon(1f, new Eto.Drawing.Bitmap(width, height, Eto.Drawing.PixelFormat.Format32bppRgba));
    }
}
