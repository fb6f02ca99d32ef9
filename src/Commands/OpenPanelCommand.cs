/*
 * Adds the "Elreto" command, which only opens the panel identified by ElretoPanel.PanelId.
 */
using Rhino;
using Rhino.Commands;

namespace Elreto.Commands
{
    public class OpenPanelCommand : Command
    {
        public override string EnglishName => "Elreto";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The panel is opened by its id, so that id must match the one the panel is registered
            // under.
            Rhino.UI.Panels.OpenPanel(UI.ElretoPanel.PanelId);
            return Result.Success;
        }
    }
}
