// Stands in for Mono.Android's Android.Graphics: drawing, decoding and encoding for real through System.Drawing.
using System;
using System.Collections.Generic;
using System.IO;
using SD = System.Drawing;
using SD2 = System.Drawing.Drawing2D;

namespace Android.Graphics
{
    /// <summary>
    /// Each Android object wraps a System.Drawing one: a Bitmap wraps its image and a Path wraps a
    /// GraphicsPath. A Canvas draws into the bitmap's image at once, always antialiased, and draws
    /// text as filled glyph outlines rather than through a text renderer.
    /// </summary>
    public struct Color
    {
        readonly int argb;
        public Color(int argb) { this.argb = argb; }
        public int ToArgb() => argb;

        public static Color Argb(int a, int r, int g, int b) => new Color((a & 0xff) << 24 | (r & 0xff) << 16 | (g & 0xff) << 8 | (b & 0xff));
        public static int GetAlphaComponent(int color) => (color >> 24) & 0xff;
        public static int GetRedComponent(int color) => (color >> 16) & 0xff;
        public static int GetGreenComponent(int color) => (color >> 8) & 0xff;
        public static int GetBlueComponent(int color) => color & 0xff;

        public static Color Black => new Color(unchecked((int)0xff000000));
        public static Color White => new Color(unchecked((int)0xffffffff));
        public static Color Red => new Color(unchecked((int)0xffff0000));
        public static Color Green => new Color(unchecked((int)0xff00ff00));
        public static Color Blue => new Color(unchecked((int)0xff0000ff));
        public static Color Yellow => new Color(unchecked((int)0xffffff00));

        internal SD.Color ToDrawing() => SD.Color.FromArgb(argb);
        public override string ToString() => "#" + argb.ToString("x8");
    }

    public class Point
    {
        public int X, Y;
        public Point(int x, int y) { X = x; Y = y; }
    }

    public class Rect
    {
        public int Left, Top, Right, Bottom;
        public void Set(int left, int top, int right, int bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public int Width() => Right - Left;
        public int Height() => Bottom - Top;
    }

    /// <summary>
    /// RectF has no members in this stub, unlike Android's, which holds float Left, Top, Right and
    /// Bottom.
    /// </summary>
    public class RectF
    {
    }

    public class Typeface : Java.Lang.Object
    {
        internal readonly SD.FontStyle Style;
        Typeface(SD.FontStyle style) { Style = style; }
        public static readonly Typeface Default = new Typeface(SD.FontStyle.Regular);
    }

    [Flags]
    public enum PaintFlags { AntiAlias = 1 }

    public class Paint : Java.Lang.Object
    {
        public class Style { internal Style() { } public static readonly Style Fill = new Style(), Stroke = new Style(); }
        public class Cap { internal Cap() { } public static readonly Cap Butt = new Cap(), Round = new Cap(); }
        public class Join { internal Join() { } public static readonly Join Miter = new Join(), Round = new Join(); }

        public Paint() { }
        /// <summary>
        /// Flags are stored but no drawing reads them: the canvas always antialiases, while Android
        /// draws without antialiasing unless AntiAlias is set.
        /// </summary>
        public Paint(PaintFlags flags) { Flags = flags; }

        public PaintFlags Flags { get; set; }
        public Color Color { get; set; } = Color.Black;
        public float StrokeWidth { get; set; }
        public float TextSize { get; set; } = 12f;
        public Cap StrokeCap { get; set; } = Cap.Butt;
        public Join StrokeJoin { get; set; } = Join.Miter;
        internal Style PaintStyle = Style.Fill;
        Typeface typeface = Typeface.Default;

        public void SetStyle(Style style) { PaintStyle = style; }
        public Typeface SetTypeface(Typeface tf) { typeface = tf ?? Typeface.Default; return typeface; }
        public void SetARGB(int a, int r, int g, int b) { Color = Color.Argb(a, r, g, b); }

        internal SD.Font Font() => new SD.Font(SD.FontFamily.GenericSansSerif, Math.Max(TextSize, 0.1f), typeface.Style, SD.GraphicsUnit.Pixel);

        internal float Ascent(SD.Font font) =>
            font.Size * font.FontFamily.GetCellAscent(font.Style) / font.FontFamily.GetEmHeight(font.Style);

        static readonly SD.Graphics measurer = SD.Graphics.FromImage(new SD.Bitmap(1, 1));

        public float MeasureText(string text) {
            if (string.IsNullOrEmpty(text))
                return 0;
            using (var font = Font())
            lock (measurer)
                return measurer.MeasureString(text, font, SD.PointF.Empty, SD.StringFormat.GenericTypographic).Width;
        }

        /// <summary>
        /// The bounds come from the font's ascent, its line spacing and the measured advance, not
        /// from glyph outlines as in Android, so every text of one size gets the same top and
        /// bottom.
        /// </summary>
        public void GetTextBounds(string text, int start, int end, Rect bounds) {
            using (var font = Font()) {
                float ascent = Ascent(font);
                float height = font.Size * font.FontFamily.GetLineSpacing(font.Style) / font.FontFamily.GetEmHeight(font.Style);
                bounds.Set(0, -(int)Math.Ceiling(ascent), (int)Math.Ceiling(MeasureText(text.Substring(start, end - start))), (int)Math.Ceiling(height - ascent));
            }
        }

        internal SD.Pen Pen() {
            var pen = new SD.Pen(Color.ToDrawing(), Math.Max(StrokeWidth, 1f));
            if (StrokeCap == Cap.Round) { pen.StartCap = pen.EndCap = SD2.LineCap.Round; }
            if (StrokeJoin == Join.Round) pen.LineJoin = SD2.LineJoin.Round;
            return pen;
        }
    }

    public class Bitmap : Java.Lang.Object
    {
        public enum Config { Argb8888 }
        public enum CompressFormat { Png, Jpeg }

        internal SD.Bitmap Image;
        internal Bitmap(SD.Bitmap image) { Image = image; }

        public int Width => Image.Width;
        public int Height => Image.Height;

        public static Bitmap CreateBitmap(int width, int height, Config config) =>
            new Bitmap(new SD.Bitmap(width, height, SD.Imaging.PixelFormat.Format32bppArgb));

        public static Bitmap CreateBitmap(int[] colors, int width, int height, Config config) {
            var image = new SD.Bitmap(width, height, SD.Imaging.PixelFormat.Format32bppArgb);
            var data = image.LockBits(new SD.Rectangle(0, 0, width, height), SD.Imaging.ImageLockMode.WriteOnly, image.PixelFormat);
            for (int y = 0; y < height; y++)
                System.Runtime.InteropServices.Marshal.Copy(colors, y * width, data.Scan0 + y * data.Stride, width);
            image.UnlockBits(data);
            return new Bitmap(image);
        }

        /// <summary>
        /// Config and mutable are ignored, so the copy is always drawable, while Android returns an
        /// immutable bitmap when mutable is false.
        /// </summary>
        public Bitmap Copy(Config config, bool mutable) => new Bitmap(new SD.Bitmap(Image));

        public bool Compress(CompressFormat format, int quality, Stream stream) {
            if (format == CompressFormat.Png) {
                Image.Save(stream, SD.Imaging.ImageFormat.Png);
                return true;
            }
            var codec = Array.Find(SD.Imaging.ImageCodecInfo.GetImageEncoders(), c => c.FormatID == SD.Imaging.ImageFormat.Jpeg.Guid);
            using (var ps = new SD.Imaging.EncoderParameters(1)) {
                ps.Param[0] = new SD.Imaging.EncoderParameter(SD.Imaging.Encoder.Quality, (long)quality);
                Image.Save(stream, codec, ps);
            }
            return true;
        }

        public void Recycle() { Image?.Dispose(); Image = null; }
        protected override void Dispose(bool disposing) { Recycle(); }
    }

    public static class BitmapFactory
    {
        public static Bitmap DecodeFile(string path) {
            try {
                using (var fs = File.OpenRead(path))
                    return DecodeStream(fs);
            } catch (IOException) {
                return null;
            } catch (UnauthorizedAccessException) {
                return null;
            }
        }

        public static Bitmap DecodeByteArray(byte[] data, int offset, int length) =>
            DecodeStream(new MemoryStream(data, offset, length));

        static Bitmap DecodeStream(Stream stream) {
            try {
                // Copied so that the decoded image does not keep the stream open.
                using (var image = SD.Image.FromStream(stream))
                    return new Bitmap(new SD.Bitmap(image));
            } catch (ArgumentException) {
                return null;
            }
        }
    }

    public class Path : Java.Lang.Object
    {
        /// <summary>
        /// GraphicsPath fills with the even-odd rule by default, while Android's Path fills by
        /// winding, so self-overlapping figures can fill differently.
        /// </summary>
        internal readonly SD2.GraphicsPath Shape = new SD2.GraphicsPath();
        SD.PointF last;
        public void MoveTo(float x, float y) { Shape.StartFigure(); last = new SD.PointF(x, y); }
        public void LineTo(float x, float y) { var p = new SD.PointF(x, y); Shape.AddLine(last, p); last = p; }
    }

    public class Canvas : Java.Lang.Object
    {
        readonly SD.Graphics g;
        public Canvas(Bitmap bitmap) {
            g = SD.Graphics.FromImage(bitmap.Image);
            g.SmoothingMode = SD2.SmoothingMode.AntiAlias;
            g.TextRenderingHint = SD.Text.TextRenderingHint.AntiAlias;
        }

        readonly Stack<SD2.GraphicsState> saved = new Stack<SD2.GraphicsState>();
        public int Save() { saved.Push(g.Save()); return saved.Count; }
        public void Restore() { g.Restore(saved.Pop()); }
        public void Scale(float sx, float sy) { g.ScaleTransform(sx, sy); }

        /// <summary>
        /// The paint is ignored, so its alpha has no effect, unlike Android.
        /// </summary>
        public void DrawBitmap(Bitmap bitmap, float left, float top, Paint paint) { g.DrawImage(bitmap.Image, left, top, bitmap.Width, bitmap.Height); }

        public void DrawCircle(float cx, float cy, float radius, Paint paint) {
            using (var shape = new SD2.GraphicsPath()) {
                shape.AddEllipse(cx - radius, cy - radius, 2 * radius, 2 * radius);
                Fill(shape, paint);
            }
        }

        public void DrawPath(Path path, Paint paint) { Fill(path.Shape, paint); }

        void Fill(SD2.GraphicsPath shape, Paint paint) {
            if (paint.PaintStyle != Paint.Style.Stroke)
                using (var b = new SD.SolidBrush(paint.Color.ToDrawing())) g.FillPath(b, shape);
            if (paint.PaintStyle != Paint.Style.Fill)
                using (var pen = paint.Pen()) g.DrawPath(pen, shape);
        }

        public void DrawText(string text, float x, float y, Paint paint) {
            if (string.IsNullOrEmpty(text))
                return;
            using (var font = paint.Font())
            using (var shape = new SD2.GraphicsPath()) {
                shape.AddString(text, font.FontFamily, (int)font.Style, font.Size, new SD.PointF(x, y - paint.Ascent(font)), SD.StringFormat.GenericTypographic);
                Fill(shape, paint);
            }
        }

        protected override void Dispose(bool disposing) { g.Dispose(); }
    }
}
