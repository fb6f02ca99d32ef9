// Stand-in for an Eto platform's screen: prints a window as text, one visible control a line,
// indented by nesting, and acts on the controls a user can act on, numbered [n] in order.
using Eto.Forms;

namespace Eto.Headless
{
    /// <summary>What the screen needs from a control handler.</summary>
    public interface IHeadlessControl
    {
        /// <summary>True when something listens to the mouse on the control.</summary>
        bool Clickable { get; }
        /// <summary>Mouse down then up on the control, or a button's click.</summary>
        void Click();
    }

    public class TextScreen
    {
        private readonly Window _window;
        private List<Control> _numbered;

        public TextScreen(Window window) { _window = window; }

        /// <summary>Prints the window as text and numbers the controls that can be acted on.</summary>
        public void Print()
        {
            _numbered = new List<Control>();
            Console.WriteLine($"=== {_window.Title} ===");
            foreach (var line in Render(_window, 0)) Console.WriteLine(line);
        }

        /// <summary>Handles show, click n, type n text and pick n index; false for any other line.</summary>
        public bool Act(string line)
        {
            var words = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 1 && words[0] == "show") { Print(); return true; }
            if (words.Length < 2 || !new[] { "click", "type", "pick" }.Contains(words[0])) return false;
            if (_numbered == null) { _numbered = new List<Control>(); Render(_window, 0).ToList(); }
            if (!int.TryParse(words[1], out var n) || n < 1 || n > _numbered.Count)
            {
                Console.WriteLine($"No control [{words[1]}] on the last screen.");
                return true;
            }
            var control = _numbered[n - 1];
            switch (words[0])
            {
                case "click":
                    if (control is TextBox) control.Focus();
                    else ((IHeadlessControl)control.Handler).Click();
                    break;
                case "type" when control is TextBox box:
                    box.Focus();
                    box.Text = words.Length > 2 ? words[2] : "";
                    ((TextBox.ICallback)((ICallbackSource)box).Callback).OnKeyDown(box, new KeyEventArgs(Keys.Enter, KeyEventType.KeyDown, '\r'));
                    ((TextBoxHandler)box.Handler).Unfocus();
                    break;
                case "pick" when control is DropDown dropDown && words.Length > 2 && int.TryParse(words[2], out var index):
                    dropDown.SelectedIndex = index;
                    break;
                default:
                    Console.WriteLine($"[{n}] does not take '{words[0]}'.");
                    break;
            }
            return true;
        }

        private string Number(Control control)
        {
            _numbered.Add(control);
            return $"[{_numbered.Count}] ";
        }

        private static string Flat(string text) => (text ?? "").Replace("\r", "").Replace("\n", " ").Trim();

        private IEnumerable<string> Render(Control control, int indent)
        {
            if (control == null || !control.Visible) yield break;
            var pad = new string(' ', indent);
            switch (control)
            {
                case StackLayout stack when stack.Orientation == Orientation.Horizontal:
                    var cells = stack.Items.Select(i => string.Join(" / ", Render(i.Control, 0).Select(l => l.Trim())))
                        .Where(c => c.Length > 0).ToList();
                    if (cells.Count > 0) yield return pad + string.Join("  ", cells);
                    break;
                case StackLayout stack:
                    foreach (var item in stack.Items)
                        foreach (var line in Render(item.Control, indent)) yield return line;
                    break;
                case Drawable drawable:
                    var handler = (DrawableHandler)drawable.Handler;
                    var text = Flat(string.Join(" ", handler.PaintText()));
                    if (!string.IsNullOrEmpty(drawable.ToolTip)) text += (text.Length > 0 ? " " : "") + $"({drawable.ToolTip})";
                    bool clickable = handler.Clickable;
                    if (clickable && text.Length == 0) text = "<drawable>";
                    if (text.Length > 0) yield return pad + (clickable ? Number(drawable) : "") + text;
                    foreach (var line in Render(drawable.Content, indent + 2)) yield return line;
                    break;
                case Panel panel:
                    foreach (var line in Render(panel.Content, indent)) yield return line;
                    break;
                case Label label:
                    var labelText = Flat(label.Text);
                    bool labelClickable = ((IHeadlessControl)label.Handler).Clickable;
                    if (labelText.Length > 0 || labelClickable) yield return pad + (labelClickable ? Number(label) : "") + labelText;
                    break;
                case TextBox box:
                    yield return pad + Number(box) + $"[{(box.Text.Length > 0 ? box.Text : box.PlaceholderText ?? "")}]";
                    break;
                case DropDown dropDown:
                    var items = ((DropDownHandler)dropDown.Handler).ItemTexts;
                    var choice = dropDown.SelectedIndex >= 0 && dropDown.SelectedIndex < items.Count ? items[dropDown.SelectedIndex] : "";
                    yield return pad + Number(dropDown) + $"<{choice}> ({string.Join(" | ", items.Select((t, i) => $"{i}: {t}"))})";
                    break;
                case Button button:
                    yield return pad + Number(button) + $"<{button.Text}>";
                    break;
            }
        }
    }
}
