// Stand-in for an Eto platform's control handlers: each keeps its state (text, items, selection,
// visibility, size, content), draws nothing, and raises events through the widget's callback as a
// real platform does.
using Eto.Drawing;
using Eto.Forms;

namespace Eto.Headless
{
    public class ControlHandler<TWidget, TCallback> : WidgetHandler<object, TWidget, TCallback>, Control.IHandler, IHeadlessControl
        where TWidget : Control where TCallback : Control.ICallback
    {
        private static Control _focused;
        private Size _size = new Size(-1, -1);
        private bool _enabled = true;

        public Color BackgroundColor { get; set; }
        public bool Visible { get; set; } = true;
        public string ToolTip { get; set; }
        public Cursor Cursor { get; set; }
        public int TabIndex { get; set; }
        public bool TabStop { get; set; } = true;
        public bool AllowDrop { get; set; }
        public ContextMenu ContextMenu { get; set; }
        /// <summary>
        /// Every control reports position zero and screen points map to themselves, whereas real
        /// platforms give each control its laid-out place.
        /// </summary>
        public Point Location => Point.Empty;
        public bool IsMouseCaptured => false;
        public IEnumerable<string> SupportedPlatformCommands => Enumerable.Empty<string>();
        public virtual IEnumerable<Control> VisualControls => Enumerable.Empty<Control>();
        public bool HasFocus => _focused == Widget;
        public bool Clickable => IsEventHandled(Eto.Forms.Control.MouseDownEvent) || IsEventHandled(Eto.Forms.Control.MouseUpEvent);

        /// <summary>Mouse down then up at the middle of the control.</summary>
        public virtual void Click()
        {
            var middle = new PointF(Size.Width / 2f, Size.Height / 2f);
            Callback.OnMouseDown(Widget, new MouseEventArgs(MouseButtons.Primary, Keys.None, middle));
            Callback.OnMouseUp(Widget, new MouseEventArgs(MouseButtons.Primary, Keys.None, middle));
        }

        /// <summary>The laid-out size stands in as the set size, else the minimum size, else 100 x 24.</summary>
        protected virtual Size DefaultSize => new Size(100, 24);

        /// <summary>Setting a new size raises SizeChanged.</summary>
        public virtual Size Size
        {
            // A width or height still at -1 uses DefaultSize, so a control given only Width = 50
            // reports 50 × 24.
            get => new Size(_size.Width >= 0 ? _size.Width : DefaultSize.Width, _size.Height >= 0 ? _size.Height : DefaultSize.Height);
            set
            {
                if (_size == value) return;
                _size = value;
                Callback.OnSizeChanged(Widget, EventArgs.Empty);
            }
        }

        public int Width { get => Size.Width; set => Size = new Size(value, Size.Height); }
        public int Height { get => Size.Height; set => Size = new Size(Size.Width, value); }

        public bool Enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                Callback.OnEnabledChanged(Widget, EventArgs.Empty);
            }
        }

        /// <summary>Moves the focus here: the control that had it loses it first.</summary>
        public void Focus()
        {
            if (_focused == Widget) return;
            var previous = _focused;
            _focused = Widget;
            if (previous != null) ((Control.ICallback)((ICallbackSource)previous).Callback).OnLostFocus(previous, EventArgs.Empty);
            Callback.OnGotFocus(Widget, EventArgs.Empty);
        }

        /// <summary>Takes the focus away, as a click elsewhere does.</summary>
        public void Unfocus()
        {
            if (_focused != Widget) return;
            _focused = null;
            Callback.OnLostFocus(Widget, EventArgs.Empty);
        }

        /// <summary>
        /// Invalidate schedules no repaint, unlike real platforms, which raise Paint later; a
        /// Drawable is painted only when PaintText is called.
        /// </summary>
        public void Invalidate(bool invalidateChildren) { }
        public void Invalidate(Rectangle rect, bool invalidateChildren) { }
        public void SuspendLayout() { }
        public void ResumeLayout() { }
        public void OnPreLoad(EventArgs e) { }
        public void OnLoad(EventArgs e) { }
        public void OnLoadComplete(EventArgs e) { }
        public void OnUnLoad(EventArgs e) { }
        public void SetParent(Container oldParent, Container newParent) { }
        public void MapPlatformCommand(string systemCommand, Command command) { }
        public PointF PointFromScreen(PointF point) => point;
        public PointF PointToScreen(PointF point) => point;
        public void DoDragDrop(DataObject data, DragEffects allowedEffects, Image image, PointF cursorOffset) { }
        public Window GetNativeParentWindow() => null;
        /// <summary>
        /// The preferred size is the current size whatever the content, where a real platform
        /// measures the content.
        /// </summary>
        public SizeF GetPreferredSize(SizeF availableSize) => Size;
        public void UpdateLayout() { }
        public bool CaptureMouse() => false;
        public void ReleaseMouseCapture() { }
        public void AddGesture(Gesture item) { }
        public void ClearGestures() { }
        public void RemoveGesture(Gesture item) { }
        public Font Font { get; set; }
    }

    public class PanelHandler<TWidget, TCallback> : ControlHandler<TWidget, TCallback>, Panel.IHandler
        where TWidget : Panel where TCallback : Control.ICallback
    {
        public Control Content { get; set; }
        public Padding Padding { get; set; }
        public Size MinimumSize { get; set; }
        public Size ClientSize { get => Size; set => Size = value; }
        public bool RecurseToChildren => true;
        protected override Size DefaultSize => new Size(MinimumSize.Width > 0 ? MinimumSize.Width : 100, MinimumSize.Height > 0 ? MinimumSize.Height : 24);
        public override IEnumerable<Control> VisualControls => Content == null ? Enumerable.Empty<Control>() : new[] { Content };
    }

    public class PanelHandler : PanelHandler<Panel, Control.ICallback> { }

    public class DrawableHandler : PanelHandler<Drawable, Drawable.ICallback>, Drawable.IHandler
    {
        public bool SupportsCreateGraphics => false;
        public bool CanFocus { get; set; }
        public void Create() { }
        public void Create(bool largeCanvas) { }
        public void Update(Rectangle region) { }
        public Graphics CreateGraphics() => null;
        public void CancelTextComposition() { }
        public void CommitTextComposition() { }

        /// <summary>Raises Paint with a Graphics that records the text drawn, and returns it.</summary>
        public IList<string> PaintText()
        {
            // The canvas is at least 200 × 24 and never smaller than the set or minimum size, so a
            // 50 × 10 Drawable paints on 200 × 24.
            var size = new Size(Math.Max(Size.Width, Math.Max(MinimumSize.Width, 200)), Math.Max(Size.Height, Math.Max(MinimumSize.Height, 24)));
            using (var graphics = new Graphics(new Bitmap(size.Width, size.Height, PixelFormat.Format32bppRgba)))
            {
                Callback.OnPaint(Widget, new PaintEventArgs(graphics, new RectangleF(size)));
                return ((GraphicsHandler)graphics.Handler).Texts;
            }
        }
    }

    public class ScrollableHandler : PanelHandler<Scrollable, Scrollable.ICallback>, Scrollable.IHandler
    {
        public void UpdateScrollSizes() { }
        public Point ScrollPosition { get; set; }
        public Size ScrollSize { get; set; }
        public BorderType Border { get; set; }
        public Rectangle VisibleRect => new Rectangle(Size);
        public bool ExpandContentWidth { get; set; }
        public bool ExpandContentHeight { get; set; }
        public float MinimumZoom { get; set; } = 1;
        public float MaximumZoom { get; set; } = 1;
        public float Zoom { get; set; } = 1;
    }

    public class WindowHandler<TWidget> : PanelHandler<TWidget, Window.ICallback>, Window.IHandler where TWidget : Window
    {
        public bool IsOpen { get; protected set; }
        public ToolBar ToolBar { get; set; }
        public new Point Location { get; set; }
        public Rectangle Bounds { get; set; }
        public double Opacity { get; set; } = 1;
        public string Title { get; set; }
        public Screen Screen => null;
        public MenuBar Menu { get; set; }
        public Icon Icon { get; set; }
        public bool Resizable { get; set; }
        public bool Maximizable { get; set; }
        public bool Minimizable { get; set; }
        public bool Closeable { get; set; } = true;
        public bool ShowInTaskbar { get; set; }
        public bool Topmost { get; set; }
        public WindowState WindowState { get; set; }
        public Rectangle RestoreBounds => Bounds;
        public WindowStyle WindowStyle { get; set; }
        public float LogicalPixelSize => 1;
        public bool MovableByWindowBackground { get; set; }
        public bool AutoSize { get; set; }
        public void BringToFront() { }
        public void SendToBack() { }
        public void SetOwner(Window owner) { }

        public void Close()
        {
            // Closed is raised without Closing first, so nothing can cancel the close as it can on
            // a real platform.
            IsOpen = false;
            Callback.OnClosed(Widget, EventArgs.Empty);
        }
    }

    public class FormHandler : WindowHandler<Form>, Form.IHandler
    {
        public bool ShowActivated { get; set; } = true;
        public bool CanFocus { get; set; } = true;
        /// <summary>Shown windows finish loading as a platform's do: LoadComplete reaches every control.</summary>
        public void Show()
        {
            IsOpen = true;
            Callback.OnLoadComplete(Widget, EventArgs.Empty);
        }
    }

    /// <summary>ShowModal prints the dialog, then takes show/click/type/pick lines until it closes.</summary>
    public class DialogHandler : WindowHandler<Dialog>, Dialog.IHandler
    {
        public DialogDisplayMode DisplayMode { get; set; }
        public Button DefaultButton { get; set; }
        public Button AbortButton { get; set; }
        public void InsertDialogButton(bool positive, int index, Button item) { }
        public void RemoveDialogButton(bool positive, int index, Button item) { }
        public Task ShowModalAsync() { ShowModal(); return Task.FromResult(0); }

        public void ShowModal()
        {
            IsOpen = true;
            Callback.OnLoadComplete(Widget, EventArgs.Empty);
            var screen = new TextScreen(Widget);
            Console.WriteLine($"--- dialog: {Title} (show, click n, type n text, pick n index; empty line closes)");
            screen.Print();
            while (IsOpen)
            {
                var line = Console.In.ReadLine();
                // A blank line closes the dialog here; a real platform closes it only through its
                // buttons or window frame.
                if (string.IsNullOrWhiteSpace(line)) { Close(); break; }
                if (!screen.Act(line)) Console.WriteLine("In a dialog: show, click n, type n text, pick n index.");
            }
        }
    }

    public class TableLayoutHandler : ControlHandler<TableLayout, Control.ICallback>, TableLayout.IHandler
    {
        private readonly Dictionary<Control, Point> _cells = new Dictionary<Control, Point>();
        public Size Spacing { get; set; }
        public Padding Padding { get; set; }
        public Size ClientSize { get => Size; set => Size = value; }
        public bool RecurseToChildren => true;
        public override IEnumerable<Control> VisualControls => _cells.OrderBy(c => c.Value.Y).ThenBy(c => c.Value.X).Select(c => c.Key);
        /// <summary>
        /// Columns and rows are ignored; cell positions only set the order in which children are
        /// listed.
        /// </summary>
        public void CreateControl(int columns, int rows) => _cells.Clear();
        public bool GetColumnScale(int column) => false;
        public void SetColumnScale(int column, bool scale) { }
        public bool GetRowScale(int row) => false;
        public void SetRowScale(int row, bool scale) { }
        public void Update() { }
        /// <summary>
        /// A null control is skipped, and adding a control again moves it to the new cell.
        /// </summary>
        public void Add(Control control, int x, int y) { if (control != null) _cells[control] = new Point(x, y); }
        public void Move(Control control, int x, int y) => Add(control, x, y);
        public void Remove(Control control) => _cells.Remove(control);
    }

    public class TextControlHandler<TWidget, TCallback> : ControlHandler<TWidget, TCallback>, TextControl.IHandler
        where TWidget : TextControl where TCallback : TextControl.ICallback
    {
        private string _text = "";
        public Color TextColor { get; set; }

        /// <summary>Setting new text raises TextChanged.</summary>
        public string Text
        {
            get => _text;
            set
            {
                if (_text == (value ?? "")) return;
                _text = value ?? "";
                Callback.OnTextChanged(Widget, EventArgs.Empty);
            }
        }
    }

    public class LabelHandler : TextControlHandler<Label, TextControl.ICallback>, Label.IHandler
    {
        public TextAlignment TextAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
        public WrapMode Wrap { get; set; }
        public TextTrimming Trimming { get; set; }
        public bool UseMnemonic { get; set; }
        public bool AlwaysShowMnemonic { get; set; }
    }

    public class TextBoxHandler : TextControlHandler<TextBox, TextBox.ICallback>, TextBox.IHandler
    {
        public bool ReadOnly { get; set; }
        public int MaxLength { get; set; }
        public string PlaceholderText { get; set; }
        public int CaretIndex { get; set; }
        public Range<int> Selection { get; set; }
        public bool ShowBorder { get; set; } = true;
        public TextAlignment TextAlignment { get; set; }
        public AutoSelectMode AutoSelectMode { get; set; }
        public bool AlwaysShowSelection { get; set; }
        public void SelectAll() => Selection = new Range<int>(0, Math.Max(0, Text.Length - 1));
        public int GetCharacterIndex(PointF location) => 0;
    }

    public class ButtonHandler : TextControlHandler<Button, Button.ICallback>, Button.IHandler
    {
        public Image Image { get; set; }
        public ButtonImagePosition ImagePosition { get; set; }
        public bool ImageNextToText { get; set; }
        public Size MinimumSize { get; set; }
        public bool UseMnemonic { get; set; }
        public bool AlwaysShowMnemonic { get; set; }
        /// <summary>
        /// Clicking a Button raises Click directly, without the mouse down and up that the base
        /// Click sends.
        /// </summary>
        public override void Click() => Callback.OnClick(Widget, EventArgs.Empty);
    }

    public class DropDownHandler : ControlHandler<DropDown, DropDown.ICallback>, DropDown.IHandler
    {
        private int _selectedIndex = -1;
        public IEnumerable<object> DataStore { get; set; }
        public Color TextColor { get; set; }
        public IIndirectBinding<string> ItemTextBinding { get; set; }
        public IIndirectBinding<string> ItemKeyBinding { get; set; }
        public bool ShowBorder { get; set; } = true;
        public IList<string> ItemTexts => (DataStore ?? Enumerable.Empty<object>()).Select(i => ItemTextBinding?.GetValue(i) ?? i?.ToString()).ToList();

        /// <summary>Setting a new selection raises SelectedIndexChanged.</summary>
        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                if (_selectedIndex == value) return;
                _selectedIndex = value;
                Callback.OnSelectedIndexChanged(Widget, EventArgs.Empty);
            }
        }
    }

    /// <summary>Show lists the items; the next input line names one by number or text, and an
    /// empty line dismisses the menu.</summary>
    public class ContextMenuHandler : WidgetHandler<object, ContextMenu, ContextMenu.ICallback>, ContextMenu.IHandler
    {
        private readonly List<MenuItem> _items = new List<MenuItem>();
        public ContextMenuSystemItems IncludeSystemItems { get; set; }
        public void AddMenu(int index, MenuItem item) => _items.Insert(index, item);
        public void RemoveMenu(MenuItem item) => _items.Remove(item);
        public void Clear() => _items.Clear();

        public void Show(Control relativeTo, PointF? location)
        {
            var choices = _items.Where(i => !(i is SeparatorMenuItem) && i.Visible).ToList();
            Console.WriteLine("--- menu (number or text; empty line dismisses)");
            for (int i = 0; i < choices.Count; i++)
                Console.WriteLine($"  {i + 1}. {choices[i].Text}");
            var line = Console.In.ReadLine()?.Trim();
            if (string.IsNullOrEmpty(line)) return;
            // A number from 1 to the item count picks by position; any other answer matches item
            // text, ignoring case and a leading check mark.
            var chosen = int.TryParse(line, out var n) && n >= 1 && n <= choices.Count
                ? choices[n - 1]
                : choices.FirstOrDefault(c => c.Text.Trim().TrimStart('✓').Trim().Equals(line, StringComparison.OrdinalIgnoreCase));
            if (chosen == null) { Console.WriteLine($"No menu item '{line}'."); return; }
            // A disabled item that is chosen does nothing and prints nothing.
            if (chosen.Enabled) chosen.PerformClick();
        }
    }

    public class MenuItemHandler<TWidget> : WidgetHandler<object, TWidget, MenuItem.ICallback>, MenuItem.IHandler where TWidget : MenuItem
    {
        public Keys Shortcut { get; set; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Visible { get; set; } = true;
        public void CreateFromCommand(Command command) { }
    }

    public class ButtonMenuItemHandler : MenuItemHandler<ButtonMenuItem>, ButtonMenuItem.IHandler
    {
        public Image Image { get; set; }
        public void AddMenu(int index, MenuItem item) { }
        public void RemoveMenu(MenuItem item) { }
        public void Clear() { }
    }

    public class SeparatorMenuItemHandler : MenuItemHandler<SeparatorMenuItem>, SeparatorMenuItem.IHandler { }

    /// <summary>Prints the message and reads the answer from the next input line.</summary>
    public class MessageBoxHandler : MessageBox.IHandler
    {
        public string Text { get; set; }
        public string Caption { get; set; }
        public MessageBoxType Type { get; set; }
        public MessageBoxButtons Buttons { get; set; }
        public MessageBoxDefaultButton DefaultButton { get; set; }

        public DialogResult ShowDialog(Control parent)
        {
            bool yesNo = Buttons == MessageBoxButtons.YesNo || Buttons == MessageBoxButtons.YesNoCancel;
            Console.WriteLine($"--- {Caption}: {Text}" + (yesNo ? " (yes/no)" : " (OK: press Enter)"));
            var answer = Console.In.ReadLine()?.Trim().ToLowerInvariant();
            // A box without yes and no returns Ok whatever is typed. For yes/no boxes any answer
            // but "yes" or "y" gives No, so YesNoCancel never returns Cancel here.
            if (!yesNo) return DialogResult.Ok;
            return answer == "yes" || answer == "y" ? DialogResult.Yes : DialogResult.No;
        }
    }

    /// <summary>The next input line is the file path; an empty line cancels.</summary>
    public class SaveFileDialogHandler : WidgetHandler<object, SaveFileDialog>, SaveFileDialog.IHandler
    {
        public string FileName { get; set; }
        public int CurrentFilterIndex { get; set; }
        public bool CheckFileExists { get; set; }
        public string Title { get; set; }
        public Uri Directory { get; set; }
        public void InsertFilter(int index, FileFilter filter) { }
        public void RemoveFilter(int index) { }
        public void ClearFilters() { }

        public DialogResult ShowDialog(Window parent)
        {
            Console.WriteLine($"--- {Title}: file path (suggested {FileName}; empty line cancels)");
            var line = Console.In.ReadLine()?.Trim();
            // A blank line cancels; any other text becomes FileName without a check that the path
            // exists or can be written.
            if (string.IsNullOrEmpty(line)) return DialogResult.Cancel;
            FileName = line;
            return DialogResult.Ok;
        }
    }

    public class CursorHandler : WidgetHandler<object, Cursor>, Cursor.IHandler
    {
        public void Create(CursorType type) { }
        public void Create(Image image, PointF hotspot) { }
        public void Create(string fileName) { }
        public void Create(System.IO.Stream stream) { }
    }
}
