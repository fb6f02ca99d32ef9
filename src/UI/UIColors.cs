/*
 * Holds the named colors for the Eto interface. Each property builds a new Color on every access
 * from 0–255 channel values divided by 255, giving the 0–1 floats Eto expects.
 */
#nullable enable
using Eto.Drawing;

namespace Elreto.UI;

public static class UIColors
{
    // Card colors
    public static Color CardBackground => new Color(0x08 / 255f, 0x08 / 255f, 0x08 / 255f); // #080808
    /// <summary>
    /// Cards with an assignment are drawn a shade lighter than the base card background.
    /// </summary>
    public static Color CardBackgroundAssigned => new Color(0x12 / 255f, 0x12 / 255f, 0x12 / 255f); // #121212

    // Text colors
    public static Color EmptyStateText => new Color(0x80 / 255f, 0x80 / 255f, 0x80 / 255f); // #808080
    public static Color TextHint => new Color(0x99 / 255f, 0x99 / 255f, 0x99 / 255f); // #999999

    // Border and divider colors
    public static Color Divider => new Color(0xBF / 255f, 0xBF / 255f, 0xBF / 255f); // #BFBFBF
    /// <summary>
    /// Border matches Divider exactly, so both properties have to be edited to keep them the same.
    /// </summary>
    public static Color Border => new Color(0xBF / 255f, 0xBF / 255f, 0xBF / 255f); // #BFBFBF

    // Button colors (flat, secondary)
    public static Color DefaultBtn => new Color(13 / 255f, 13 / 255f, 13 / 255f);   // #0D0D0D
    /// <summary>
    /// Hover and click states step progressively lighter from the default button shade.
    /// </summary>
    public static Color HoverBtn => new Color(0x16 / 255f, 0x16 / 255f, 0x16 / 255f); // #161616
    public static Color ClickBtn => new Color(0x20 / 255f, 0x20 / 255f, 0x20 / 255f); // #202020
    public static Color IconBtn => new Color(0xFF / 255f, 0xFF / 255f, 0xFF / 255f); // #FFFFFF

    // Parking colors
    public static Color Parking0to50 => new Color(120 / 255f, 232 / 255f, 230 / 255f); // #78E8E6
    /// <summary>
    /// The parking colors run from light cyan to violet across five ranges that together cover 0 to
    /// 100.
    /// </summary>
    public static Color Parking51to70 => new Color(18 / 255f, 223 / 255f, 219 / 255f); // #12DFDB
    public static Color Parking71to85 => new Color(14 / 255f, 160 / 255f, 221 / 255f); // #0EA0DD
    public static Color Parking86to95 => new Color(17 / 255f, 74 / 255f, 220 / 255f); // #114ADC
    public static Color Parking96to100 => new Color(158 / 255f, 66 / 255f, 151 / 255f); // #9E4297
}
