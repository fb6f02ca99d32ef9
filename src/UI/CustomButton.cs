using System;
using Eto.Drawing;
using Eto.Forms;

namespace Elreto.UI;

/// <summary>
/// Flat button drawn on a Drawable: the background follows the state (default, hover, clicked or
/// pressed) in UIColors' button colours, and the text is centred. Click is raised when the mouse
/// is released over the enabled button.
/// </summary>
public class CustomButton : Drawable
{
    private string _text;
    private bool _pressed;
    private bool _hover;
    private bool _mouseDown;

    public event EventHandler<EventArgs> Click;

    public string Text
    {
        get => _text;
        set { _text = value; Invalidate(); }
    }

    /// <summary>Drawn in the click colour, as the selected tab or an active toggle.</summary>
    public bool Pressed
    {
        get => _pressed;
        set { _pressed = value; Invalidate(); }
    }

    /// <summary>A click flips Pressed.</summary>
    public bool Toggle { get; set; }

    /// <summary>The pressed state stays after the mouse is released.</summary>
    public bool Persistent { get; set; }

    public Font Font { get; set; } = new Font(SystemFont.Default, 9);

    protected override void OnMouseEnter(MouseEventArgs e)
    {
        base.OnMouseEnter(e);
        _hover = true;
        Invalidate();
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = false;
        _mouseDown = false;
        Invalidate();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (!Enabled) return;
        _mouseDown = true;
        Invalidate();
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        bool clicked = _mouseDown && Enabled && new RectangleF(Size).Contains(e.Location);
        _mouseDown = false;
        if (clicked)
        {
            if (Toggle) Pressed = !Pressed;
            else if (Persistent) Pressed = true;
            Click?.Invoke(this, EventArgs.Empty);
        }
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs pe)
    {
        base.OnPaint(pe);
        var background = _mouseDown || _pressed ? UIColors.ClickBtn : _hover ? UIColors.HoverBtn : UIColors.DefaultBtn;
        pe.Graphics.FillRectangle(background, new RectangleF(Size));
        if (string.IsNullOrEmpty(_text)) return;
        var textSize = pe.Graphics.MeasureString(Font, _text);
        pe.Graphics.DrawText(Font, Enabled ? Colors.White : UIColors.TextHint,
            (Size.Width - textSize.Width) / 2, (Size.Height - textSize.Height) / 2, _text);
    }
}
