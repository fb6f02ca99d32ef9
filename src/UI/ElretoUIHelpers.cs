/*
 * Builds small Eto UI pieces: a horizontal row with a rounded color swatch, a capitalized name and
 * a formatted gfa figure, plus button bitmaps rendered from SVG files embedded in the assembly.
 * Each bitmap is created once, when ElretoIcons is first used, through LoadSvgIcon.
 */
using System.IO;
using System.Reflection;

using Eto.Drawing;
using Eto.Forms;

using Rhino.UI;

namespace Elreto.UI
{
    public static class ElretoUIHelpers
    {
        /// <summary>
        /// name must not be null, since name.Length is read before any check.
        /// </summary>
        public static StackLayout BuildProgramRow(Eto.Drawing.Color swatchColor, string name, double gfa)
        {
            var swatch = new Drawable { Width = 16, Height = 16 };
            swatch.Paint += (s, pe) =>
            {
                // The 14x14 rect starting at 1,1 leaves a one-pixel margin inside the 16x16
                // drawable; corners are rounded with radius 3.
                pe.Graphics.FillPath(
                    swatchColor,
                    Eto.Drawing.GraphicsPath.GetRoundRect(
                        new RectangleF(1, 1, 14, 14), 3));
            };

            // The empty-string branch avoids name[0] throwing; otherwise only the first character
            // changes, so "office" becomes "Office".
            var label = name.Length <= 0
                ? name
                : char.ToUpper(name[0]) + name.Substring(1);

            // Only the name label is set to expand, so it takes the spare width and pushes the gfa
            // label to the right edge. N0 rounds to whole numbers with group separators, so
            // 12345.6 shows as "12,346 GFA" under an en-US culture.
            return new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalContentAlignment = VerticalAlignment.Center,
                Items =
                {
                    new StackLayoutItem(swatch, VerticalAlignment.Center, false),
                    new StackLayoutItem(new Label { Text = label }, true),
                    new Label
                    {
                        Text = $"{gfa:N0} GFA"
                    }
                }
            };
        }
    }

    public static class ElretoIcons
    {
        /// <summary>
        /// Reads the whole SVG as text and has Rhino render it at the requested pixel size; returns
        /// null when no resource has that name.
        /// </summary>
        private static Icon LoadSvgIcon(string resourceName, int width, int height)
        {
            var asm = Assembly.GetExecutingAssembly();
            using (var stream = asm.GetManifestResourceStream(resourceName))
            {
                if (stream == null) return null;
                using (var reader = new StreamReader(stream))
                {
                    var svg = reader.ReadToEnd();
                    return ImageResources.CreateEtoIcon(svg, width, height, false);
                }
            }
        }

        /// <summary>
        /// The ?. keeps the property null instead of throwing when its resource is missing.
        /// </summary>
        public static Eto.Drawing.Bitmap IconReplace { get; } =
           LoadSvgIcon("Elreto.Button_Icons.Elreto_Icons_Replace.svg", 48, 48)?.GetFrame(0f, null).Bitmap;

        public static Eto.Drawing.Bitmap IconDelete { get; } =
               LoadSvgIcon("Elreto.Button_Icons.Elreto_Icons_Delete.svg", 48, 48)?.GetFrame(0f, null).Bitmap;

        public static Eto.Drawing.Bitmap IconFarInactive { get; } =
            LoadSvgIcon("Elreto.Button_Icons.Elreto_Icons_FAR-Inactive.svg", 192, 96)?.GetFrame(0f, null).Bitmap;

        public static Eto.Drawing.Bitmap IconFarActive { get; } =
            LoadSvgIcon("Elreto.Button_Icons.Elreto_Icons_FAR-Active.svg", 192, 96)?.GetFrame(0f, null).Bitmap;

        public static Eto.Drawing.Bitmap IconDuplicate { get; } =
            LoadSvgIcon("Elreto.Button_Icons.Elreto_Icons_Duplicate.svg", 48, 48)?.GetFrame(0f, null).Bitmap;

        public static Eto.Drawing.Bitmap IconSelectionFilter { get; } =
           LoadSvgIcon("Elreto.Button_Icons.Elreto_Icons_Selection-Filter.svg", 96, 96)?.GetFrame(0f, null).Bitmap;

        public static Eto.Drawing.Bitmap IconSelectAll { get; } =
           LoadSvgIcon("Elreto.Button_Icons.Elreto_Icons_Select-All.svg", 96, 96)?.GetFrame(0f, null).Bitmap;

        public static Eto.Drawing.Bitmap IconContextualMenu { get; } =
           LoadSvgIcon("Elreto.Button_Icons.Elreto_Icons_Contextual_Menu.svg", 192, 192)?.GetFrame(0f, null).Bitmap;


    }
}
