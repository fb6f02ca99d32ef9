// Stand-in for an Eto platform: registers a handler for each Eto widget the plug-in creates. The
// handlers keep their state and draw nothing on a screen; Screen prints the window as text.
using System.Reflection;
using Eto.Drawing;
using Eto.Forms;

namespace Eto.Headless
{
    public class HeadlessPlatform : Platform
    {
        public override string ID => "Headless";
        public override bool IsDesktop => true;

        public HeadlessPlatform()
        {
            Add<Application.IHandler>(() => new ApplicationHandler());
            Add<Form.IHandler>(() => new FormHandler());
            Add<Dialog.IHandler>(() => new DialogHandler());
            Add<Panel.IHandler>(() => new PanelHandler());
            Add<Drawable.IHandler>(() => new DrawableHandler());
            Add<Scrollable.IHandler>(() => new ScrollableHandler());
            Add<TableLayout.IHandler>(() => new TableLayoutHandler());
            Add<Label.IHandler>(() => new LabelHandler());
            Add<TextBox.IHandler>(() => new TextBoxHandler());
            Add<DropDown.IHandler>(() => new DropDownHandler());
            Add<Button.IHandler>(() => new ButtonHandler());
            Add<ContextMenu.IHandler>(() => new ContextMenuHandler());
            Add<ButtonMenuItem.IHandler>(() => new ButtonMenuItemHandler());
            Add<SeparatorMenuItem.IHandler>(() => new SeparatorMenuItemHandler());
            Add<MessageBox.IHandler>(() => new MessageBoxHandler());
            Add<SaveFileDialog.IHandler>(() => new SaveFileDialogHandler());
            Add<Cursor.IHandler>(() => new CursorHandler());
            Add<Font.IHandler>(() => new FontHandler());
            Add<FontFamily.IHandler>(() => new FontFamilyHandler());
            Add<Bitmap.IHandler>(() => new BitmapHandler());
            Add<Icon.IHandler>(() => new IconHandler());
            Add<IconFrame.IHandler>(() => new IconFrameHandler());
            Add<Graphics.IHandler>(() => new GraphicsHandler());
            Add<GraphicsPath.IHandler>(() => new GraphicsPathHandler());
            Add<Pen.IHandler>(() => new PenHandler());
            Add<SolidBrush.IHandler>(() => new SolidBrushHandler());
        }
    }

    /// <summary>Invoke runs at once on the UI thread; from another thread it queues and waits until
    /// the UI thread runs the queue in RunIteration. The thread that made the Application, or that
    /// last called RunIteration, is the UI thread.</summary>
    public class ApplicationHandler : WidgetHandler<object, Application, Application.ICallback>, Application.IHandler
    {
        private readonly Queue<Action> _queue = new Queue<Action>();
        private Thread _uiThread = Thread.CurrentThread;

        public void Invoke(Action action)
        {
            if (Thread.CurrentThread == _uiThread) { action(); return; }
            using (var done = new ManualResetEventSlim())
            {
                Exception error = null;
                AsyncInvoke(() => { try { action(); } catch (Exception e) { error = e; } finally { done.Set(); } });
                done.Wait();
                if (error != null) throw new TargetInvocationException(error);
            }
        }

        public void AsyncInvoke(Action action)
        {
            lock (_queue) _queue.Enqueue(action);
        }

        public void RunIteration()
        {
            _uiThread = Thread.CurrentThread;
            while (true)
            {
                Action next;
                lock (_queue)
                {
                    if (_queue.Count == 0) return;
                    next = _queue.Dequeue();
                }
                next();
            }
        }

        public void Attach(object context) { }
        /// <summary>
        /// Run only raises the Initialized callback and returns at once, whereas a real Eto
        /// platform's Run enters the main loop and returns only when the application quits.
        /// </summary>
        public void Run() => Callback.OnInitialized(Widget, EventArgs.Empty);
        /// <summary>
        /// Quit, Open and Restart do nothing here, whereas on a real Eto platform Quit ends the
        /// main loop, Open shows the URL in the default browser and Restart starts the application
        /// again.
        /// </summary>
        public void Quit() { }
        public void Open(string url) { }
        public void OnMainFormChanged() { }
        public void Restart() { }
        public bool QuitIsSupported => false;
        public Keys CommonModifier => Keys.Control;
        public Keys AlternateModifier => Keys.Alt;
        public string BadgeLabel { get; set; }
        public bool IsActive => true;
        public Theme Theme { get; set; }
    }
}
