// Stand-in for an Eto platform's drawing handlers: fonts, bitmaps with real pixel memory, icons,
// paths, pens and brushes, and a Graphics that draws nothing but records the text drawn with it.
using System.IO;
using System.Runtime.InteropServices;
using Eto.Drawing;

namespace Eto.Headless
{
    public class FontHandler : WidgetHandler<object, Font>, Font.IHandler
    {
        public void Create(FontFamily family, float size, FontStyle style, FontDecoration decoration) =>
            (FamilyName, Size, FontStyle, FontDecoration) = (family?.Name ?? "Sans", size, style, decoration);

        public void Create(SystemFont systemFont, float? size, FontDecoration decoration) =>
            (FamilyName, Size, FontStyle, FontDecoration) = ("Sans", size ?? 9, systemFont == SystemFont.Bold ? FontStyle.Bold : FontStyle.None, decoration);

        public void Create(FontTypeface typeface, float size, FontDecoration decoration) =>
            (FamilyName, Size, FontDecoration) = ("Sans", size, decoration);

        /// <summary>About 0.6 of the size a character wide and 1.3 a line high.</summary>
        public SizeF MeasureString(string text)
        {
            // Real platforms measure the font's glyphs; here "ab\ncde" at size 10 gives 3 × 10 ×
            // 0.6 = 18 wide and 2 × 13 = 26 high.
            var lines = (text ?? "").Split('\n');
            return new SizeF(lines.Max(l => l.Length) * Size * 0.6f, lines.Length * LineHeight);
        }

        public float Size { get; private set; }
        public string FamilyName { get; private set; }
        public FontStyle FontStyle { get; private set; }
        public FontDecoration FontDecoration { get; private set; }
        public FontFamily Family => null;
        public FontTypeface Typeface => null;
        public float XHeight => Size * 0.5f;
        public float Ascent => Size;
        public float Descent => Size * 0.3f;
        public float LineHeight => Size * 1.3f;
        public float Leading => 0;
        public float Baseline => Size;
        public float UnderlinePosition => Size * 0.1f;
        public float UnderlineThickness => 1;
    }

    public class FontFamilyHandler : WidgetHandler<object, FontFamily>, FontFamily.IHandler
    {
        public void Create(string familyName) => Name = familyName;
        public void CreateFromFiles(IEnumerable<string> fileNames) => Name = "Sans";
        public void CreateFromStreams(IEnumerable<Stream> streams) => Name = "Sans";
        public string Name { get; private set; }
        public string LocalizedName => Name;
        public IEnumerable<FontTypeface> Typefaces => Enumerable.Empty<FontTypeface>();
    }

    /// <summary>ARGB pixels in pinned memory, so Lock gives BitmapData over real pixels.</summary>
    public class BitmapHandler : WidgetHandler<object, Bitmap>, Bitmap.IHandler
    {
        private int[] _pixels = new int[1];
        private GCHandle _pin;
        public Size Size { get; private set; }

        public void Create(int width, int height, PixelFormat pixelFormat)
        {
            Size = new Size(width, height);
            _pixels = new int[Math.Max(1, width * height)];
        }

        /// <summary>
        /// Neither the file nor the stream is read, unlike real Eto platforms, which load the
        /// image; the result is a blank 1 × 1 bitmap.
        /// </summary>
        public void Create(string fileName) => Create(1, 1, PixelFormat.Format32bppRgba);
        public void Create(Stream stream) => Create(1, 1, PixelFormat.Format32bppRgba);
        public void Create(int width, int height, Graphics graphics) => Create(width, height, PixelFormat.Format32bppRgba);
        public void Create(Image image, int width, int height, ImageInterpolation interpolation) => Create(width, height, PixelFormat.Format32bppRgba);
        /// <summary>
        /// Nothing is written, unlike real platforms, which encode the image to the stream or file.
        /// </summary>
        public void Save(Stream stream, ImageFormat format) { }
        public void Save(string fileName, ImageFormat format) { }

        /// <summary>
        /// The rectangle is ignored and the whole bitmap is copied, whereas Eto's Clone with a
        /// rectangle gives only that region.
        /// </summary>
        public Bitmap Clone(Rectangle? rectangle)
        {
            var copy = new Bitmap(Size.Width, Size.Height, PixelFormat.Format32bppRgba);
            Array.Copy(_pixels, ((BitmapHandler)copy.Handler)._pixels, _pixels.Length);
            return copy;
        }

        public Color GetPixel(int x, int y) => Color.FromArgb(_pixels[y * Size.Width + x]);

        public BitmapData Lock()
        {
            // The pixel array stays pinned until Unlock runs, or until the returned data is
            // disposed, which calls Unlock.
            _pin = GCHandle.Alloc(_pixels, GCHandleType.Pinned);
            return new PixelData(Widget, _pin.AddrOfPinnedObject(), Size.Width * 4, _pixels, Size.Width, () => Unlock(null));
        }

        public void Unlock(BitmapData bitmapData)
        {
            if (_pin.IsAllocated) _pin.Free();
        }

        private class PixelData : BitmapData
        {
            private readonly int[] _pixels;
            private readonly int _width;
            private readonly Action _unlock;

            public PixelData(Image image, IntPtr data, int scanWidth, int[] pixels, int width, Action unlock)
                : base(image, data, scanWidth, 32, pixels) { _pixels = pixels; _width = width; _unlock = unlock; }

            protected override void Dispose(bool disposing) => _unlock();

            public override int TranslateArgbToData(int argb) => argb;
            public override int TranslateDataToArgb(int bitmapData) => bitmapData;
            public override Color GetPixel(int x, int y) => Color.FromArgb(_pixels[y * _width + x]);
            public override void SetPixel(int x, int y, Color color) => _pixels[y * _width + x] = color.ToArgb();
        }
    }

    public class IconHandler : WidgetHandler<object, Icon>, Icon.IHandler
    {
        private List<IconFrame> _frames = new List<IconFrame>();
        public void Create(Stream stream) { }
        public void Create(string fileName) { }
        public void Create(IEnumerable<IconFrame> frames) => _frames = frames.ToList();
        public IEnumerable<IconFrame> Frames => _frames;
        public Size Size => _frames.Count > 0 ? _frames[0].PixelSize : Size.Empty;
    }

    /// <summary>An icon frame's control object is its bitmap.</summary>
    public class IconFrameHandler : IconFrame.IHandler
    {
        /// <summary>
        /// Frames loaded from a stream get a blank 1 × 1 bitmap instead of the decoded image a real
        /// platform produces.
        /// </summary>
        public object Create(IconFrame frame, Stream stream) => new Bitmap(1, 1, PixelFormat.Format32bppRgba);
        public object Create(IconFrame frame, Func<Stream> load) => new Bitmap(1, 1, PixelFormat.Format32bppRgba);
        public object Create(IconFrame frame, Bitmap bitmap) => bitmap;
        public Bitmap GetBitmap(IconFrame frame) => (Bitmap)frame.ControlObject;
        public Size GetPixelSize(IconFrame frame) => ((Bitmap)frame.ControlObject).Size;
    }

    /// <summary>Draws nothing; keeps the text drawn, for the screen.</summary>
    public class GraphicsHandler : WidgetHandler<object, Graphics>, Graphics.IHandler
    {
        public List<string> Texts { get; } = new List<string>();

        public void DrawText(Font font, Brush brush, float x, float y, string text) => Texts.Add(text);
        public void DrawText(FormattedText formattedText, PointF location) => Texts.Add(formattedText.Text);
        /// <summary>
        /// Without a font the text is taken as 5 units a character and 12 high, so "abcd" measures
        /// 20 × 12.
        /// </summary>
        public SizeF MeasureString(Font font, string text) => font?.MeasureString(text) ?? new SizeF(text.Length * 5, 12);

        public void CreateFromImage(Bitmap image) { }
        public void DrawLine(Pen pen, float startx, float starty, float endx, float endy) { }
        public void DrawLines(Pen pen, IEnumerable<PointF> points) { }
        public void DrawPolygon(Pen pen, IEnumerable<PointF> points) { }
        public void DrawRectangle(Pen pen, float x, float y, float width, float height) { }
        public void FillRectangle(Brush brush, float x, float y, float width, float height) { }
        public void FillEllipse(Brush brush, float x, float y, float width, float height) { }
        public void DrawEllipse(Pen pen, float x, float y, float width, float height) { }
        public void DrawArc(Pen pen, float x, float y, float width, float height, float startAngle, float sweepAngle) { }
        public void FillPie(Brush brush, float x, float y, float width, float height, float startAngle, float sweepAngle) { }
        public void FillPath(Brush brush, IGraphicsPath path) { }
        public void DrawPath(Pen pen, IGraphicsPath path) { }
        public void DrawImage(Image image, float x, float y) { }
        public void DrawImage(Image image, float x, float y, float width, float height) { }
        public void DrawImage(Image image, RectangleF source, RectangleF destination) { }
        public void Flush() { }
        public void TranslateTransform(float offsetX, float offsetY) { }
        public void RotateTransform(float angle) { }
        public void ScaleTransform(float scaleX, float scaleY) { }
        public void MultiplyTransform(IMatrix matrix) { }
        public void SaveTransform() { }
        public void RestoreTransform() { }
        public void SetClip(RectangleF rectangle) { }
        public void SetClip(IGraphicsPath path) { }
        public void ResetClip() { }
        public void Clear(SolidBrush brush) { }
        public float PointsPerPixel => 1;
        public PixelOffsetMode PixelOffsetMode { get; set; }
        public bool AntiAlias { get; set; }
        public ImageInterpolation ImageInterpolation { get; set; }
        public bool IsRetained => false;
        public IMatrix CurrentTransform => null;
        public RectangleF ClipBounds => RectangleF.Empty;
    }

    /// <summary>Keeps the figure's points, for its bounds.</summary>
    public class GraphicsPathHandler : GraphicsPath.IHandler
    {
        private readonly List<PointF> _points = new List<PointF>();
        public object ControlObject => this;
        public FillMode FillMode { get; set; }
        public bool IsEmpty => _points.Count == 0;
        public PointF CurrentPoint => _points.LastOrDefault();
        public RectangleF Bounds => IsEmpty ? RectangleF.Empty : RectangleF.FromSides(
            _points.Min(p => p.X), _points.Min(p => p.Y), _points.Max(p => p.X), _points.Max(p => p.Y));

        public void AddLine(float startX, float startY, float endX, float endY) { _points.Add(new PointF(startX, startY)); _points.Add(new PointF(endX, endY)); }
        public void AddLines(IEnumerable<PointF> points) => _points.AddRange(points);
        public void LineTo(float x, float y) => _points.Add(new PointF(x, y));
        public void MoveTo(float x, float y) => _points.Add(new PointF(x, y));
        /// <summary>
        /// Arcs and ellipses keep only their bounding corners, so Bounds is right but the curve
        /// itself is not stored.
        /// </summary>
        public void AddArc(float x, float y, float width, float height, float startAngle, float sweepAngle) => AddRectangle(x, y, width, height);
        public void AddBezier(PointF start, PointF control1, PointF control2, PointF end) => _points.AddRange(new[] { start, end });
        public void AddCurve(IEnumerable<PointF> points, float tension) => _points.AddRange(points);
        public void AddEllipse(float x, float y, float width, float height) => AddRectangle(x, y, width, height);
        public void AddRectangle(float x, float y, float width, float height) { _points.Add(new PointF(x, y)); _points.Add(new PointF(x + width, y + height)); }
        public void AddPath(IGraphicsPath path, bool connect) { if (!path.IsEmpty) AddRectangle(path.Bounds.X, path.Bounds.Y, path.Bounds.Width, path.Bounds.Height); }
        /// <summary>
        /// The matrix is ignored, unlike Eto, where Transform moves the path's points.
        /// </summary>
        public void Transform(IMatrix matrix) { }
        public void StartFigure() { }
        public void CloseFigure() { }
        public IGraphicsPath Clone() { var copy = new GraphicsPathHandler(); copy._points.AddRange(_points); return copy; }
        /// <summary>
        /// Hit testing uses the bounding box, so a point inside the box but outside an ellipse
        /// still counts as contained, and stroke hits are never found.
        /// </summary>
        public bool FillContains(PointF point) => Bounds.Contains(point);
        public bool StrokeContains(Pen pen, PointF point) => false;
        public void Dispose() { }
    }

    public class PenHandler : Pen.IHandler
    {
        private class PenState { public Brush Brush; public float Thickness; public PenLineJoin Join; public PenLineCap Cap; public float Miter = 10; }
        private static PenState State(Pen widget) => (PenState)widget.ControlObject;

        public object Create(Brush brush, float thickness) => new PenState { Brush = brush, Thickness = thickness };
        public Brush GetBrush(Pen widget) => State(widget).Brush;
        public float GetThickness(Pen widget) => State(widget).Thickness;
        public void SetThickness(Pen widget, float thickness) => State(widget).Thickness = thickness;
        public PenLineJoin GetLineJoin(Pen widget) => State(widget).Join;
        public void SetLineJoin(Pen widget, PenLineJoin lineJoin) => State(widget).Join = lineJoin;
        public PenLineCap GetLineCap(Pen widget) => State(widget).Cap;
        public void SetLineCap(Pen widget, PenLineCap lineCap) => State(widget).Cap = lineCap;
        public float GetMiterLimit(Pen widget) => State(widget).Miter;
        public void SetMiterLimit(Pen widget, float miterLimit) => State(widget).Miter = miterLimit;
        /// <summary>
        /// The dash style is dropped; real platforms keep it and draw dashes with it.
        /// </summary>
        public void SetDashStyle(Pen widget, DashStyle dashStyle) { }
    }

    /// <summary>A solid brush's control object is a one-element array holding its colour.</summary>
    public class SolidBrushHandler : SolidBrush.IHandler
    {
        public object Create(Color color) => new[] { color };
        public Color GetColor(SolidBrush widget) => ((Color[])widget.ControlObject)[0];
        public void SetColor(SolidBrush widget, Color color) => ((Color[])widget.ControlObject)[0] = color;
    }
}
