/*
 * Shows an image centred on a custom button, and swaps to a greyscale copy when the button is
 * disabled. On load, a button whose size was never set takes the image size plus 4 pixels. On load
 * complete, the greyscale copy is built only if no disabled image was supplied. Painting then
 * picks the image that matches Enabled.
 */
using System;
using Eto.Drawing;
using Eto.Forms;

namespace Elreto.UI;

public class ImageButton : CustomButton
{
    /// <summary>
    /// Set by the Size setter, so the automatic sizing in OnLoad never replaces a size given from
    /// outside.
    /// </summary>
    private bool sizeSet;

    public Image Image { get; set; }

    public Image DisabledImage { get; set; }

    public override Size Size
    {
        get => base.Size;
        set
        {
            base.Size = value;
            sizeSet = true;
        }
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        if (Image != null && !sizeSet)
        {
            // For a 24x24 image this gives a 28x28 button.
            Size = Image.Size + 4;
        }
    }

    protected override void OnLoadComplete(EventArgs e)
    {
        base.OnLoadComplete(e);
        if (DisabledImage == null)
        {
            var image = Image;
            if (image != null)
            {
                // The image is first drawn into a 32bpp RGBA bitmap so that its pixels can be read
                // and rewritten through Lock.
                var greyscale = new Bitmap(image.Size.Width, image.Size.Height, PixelFormat.Format32bppRgba);
                using (var g = new Graphics(greyscale))
                {
                    g.DrawImage(image, 0, 0);
                }

                using (var data = greyscale.Lock())
                {
                    for (int y = 0; y < image.Size.Height; y++)
                    {
                        for (int x = 0; x < image.Size.Width; x++)
                        {
                            var pixel = data.GetPixel(x, y);
                            // Weighted luma using Eto's 0–1 float channels. Pure red (1,0,0)
                            // becomes 0.299 grey, and alpha is kept.
                            var grey = pixel.R * 0.299f + pixel.G * 0.587f + pixel.B * 0.114f;
                            data.SetPixel(x, y, new Color(grey, grey, grey, pixel.A));
                        }
                    }
                }

                DisabledImage = greyscale;
            }
        }
    }

    protected override void OnPaint(PaintEventArgs pe)
    {
        base.OnPaint(pe);
        var image = Enabled ? Image : DisabledImage;
        if (image == null)
        {
            return;
        }
        // The image is fitted into a box 2 pixels smaller than the button, then centred. Integer
        // division drops half a pixel on odd leftovers.
        var imageSize = image.Size.FitTo(Size - 2);
        var x = (Size.Width - imageSize.Width) / 2;
        var y = (Size.Height - imageSize.Height) / 2;
        pe.Graphics.DrawImage(image, x, y, imageSize.Width, imageSize.Height);
    }
}
