/*
 * Renders a WPF visual tree to a PNG by walking it with VisualTreeHelper and redrawing each
 * element's drawing content with System.Drawing, then adds a black 22-pixel strip with a text note
 * below the image. Save sets up the bitmap and calls DrawVisual. DrawVisual recurses through the
 * visuals, building a world matrix from each one's transform and offset and multiplying opacity
 * down the tree. Draw handles group, geometry, glyph-run and image content. ToPath flattens
 * geometries into GDI+ paths, and brushes are reduced to one solid color or a two-color linear
 * gradient.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Drawing.Brushes;
using Color = System.Windows.Media.Color;
using Pen = System.Drawing.Pen;
using Point = System.Windows.Point;
using DColor = System.Drawing.Color;
using PointF = System.Drawing.PointF;
using ImageFormat = System.Drawing.Imaging.ImageFormat;
using RectF = System.Drawing.RectangleF;

namespace CalleLix.Desktop.Services;

internal static class FallbackRenderer
{
    public static void Save(Visual root, int width, int height, string path, Brush background, string note)
    {
        // The bitmap is 22 pixels taller than the requested area to make room for the note strip
        // at the bottom.
        using var bmp = new Bitmap(width, height + 22);
        using (var g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            // Only a SolidColorBrush background is used, and its alpha is forced to 255. Any other
            // brush, or null, clears to white.
            g.Clear(background is SolidColorBrush s ? System.Drawing.Color.FromArgb(255, s.Color.R, s.Color.G, s.Color.B) : System.Drawing.Color.White);
            // Clipping to the content area stops visuals that extend past height from painting
            // over the note strip.
            g.SetClip(new System.Drawing.Rectangle(0, 0, width, height));
            DrawVisual(g, root, Matrix.Identity, 1);
            g.ResetClip();
            g.FillRectangle(Brushes.Black, 0, height, width, 22);
            using var font = new Font("Segoe UI", 9f);
            g.DrawString(note, font, Brushes.White, 6f, height + 3f);
        }
        bmp.Save(path, ImageFormat.Png);
    }

    private static void DrawVisual(Graphics g, Visual v, Matrix parent, double opacity)
    {
        if (v is UIElement ui && ui.Visibility != Visibility.Visible) return;
        double vOpacity = opacity * VisualTreeHelper.GetOpacity(v);
        // Opacity is cumulative, so a parent at 0.1 with a child at 0.05 gives 0.005. That child
        // and its whole subtree are then skipped.
        if (vOpacity <= .01) return;
        Matrix own = VisualTreeHelper.GetTransform(v)?.Value ?? Matrix.Identity;
        var offset = VisualTreeHelper.GetOffset(v);
        // The offset is added after the visual's own transform, and the parent matrix is applied
        // last. The world matrix therefore maps local coordinates straight to bitmap pixels.
        own.Translate(offset.X, offset.Y);
        var world = own * parent;
        // Restoring in finally also undoes this visual's clip on the early return, so siblings are
        // not clipped by it.
        var state = g.Save();
        try
        {
            var clip = VisualTreeHelper.GetClip(v);
            // An empty clip, or one that flattens to no points, hides the visual and all of its
            // children.
            if (clip is not null && !Clip(g, clip, world)) return;
            var drawing = VisualTreeHelper.GetDrawing(v);
            if (drawing is not null) Draw(g, drawing, world, vOpacity);
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(v); i++)
                if (VisualTreeHelper.GetChild(v, i) is Visual child) DrawVisual(g, child, world, vOpacity);
        }
        finally { g.Restore(state); }
    }

    /// <summary>
    /// Returns false when nothing could be visible. Otherwise it intersects the current clip with
    /// the transformed geometry, so nested clips keep narrowing.
    /// </summary>
    private static bool Clip(Graphics g, Geometry clip, Matrix world)
    {
        if (clip.IsEmpty()) return false;
        using var path = ToPath(clip, world, true); if (path.PointCount == 0) return false; g.SetClip(path, System.Drawing.Drawing2D.CombineMode.Intersect); return true;
    }

    private static void Draw(Graphics g, Drawing d, Matrix world, double opacity)
    {
        if (d is DrawingGroup group)
        {
            double o = opacity * group.Opacity; if (o <= .01) return;
            // The group's own transform is applied before the inherited world matrix.
            Matrix m = group.Transform is null ? world : group.Transform.Value * world;
            var state = g.Save();
            try
            {
                if (group.ClipGeometry is { } gc && !Clip(g, gc, m)) return;
                foreach (var child in group.Children) Draw(g, child, m, o);
            }
            finally { g.Restore(state); }
        }
        else if (d is GeometryDrawing gd && gd.Geometry is { } geo && !geo.IsEmpty())
        {
            if (gd.Brush is not null)
            {
                using var path = ToPath(geo, world, true);
                Fill(g, path, gd.Brush, opacity);
            }
            var pen = gd.Pen;
            if (pen?.Brush is not null && pen.Thickness > 0)
            {
                using var path = ToPath(geo, world, false);
                // The stroke color comes from ToColor, so a gradient pen uses its first stop. A
                // fully transparent result returns null and draws no stroke.
                if (path.PointCount > 1 && ToColor(pen.Brush, opacity) is { } col)
                {
                    // Pen width is scaled by the matrix's area factor, with a minimum of 0.6 px.
                    // For example, a world scale of 2 on both axes turns a 1-unit pen into 2 px.
                    using var p = new Pen(col, (float)Math.Max(.6, pen.Thickness * Scale(world)));
                    g.DrawPath(p, path);
                }
            }
        }
        else if (d is GlyphRunDrawing run && run.GlyphRun is { } gr && run.ForegroundBrush is { } fg)
        {
            // Text is turned into outline geometry and filled like any other shape, so no GDI+
            // font drawing is used for it.
            var gg = gr.BuildGeometry(); if (gg.IsEmpty()) return;
            using var path = ToPath(gg, world, true); Fill(g, path, run.ForegroundBrush, opacity);
        }
        else if (d is ImageDrawing img && img.ImageSource is BitmapSource src)
        {
            try
            {
                using var bmp = ToBitmap(src);
                var r = img.Rect;
                // DrawImage takes the upper-left, upper-right and lower-left corners, so rotation
                // or skew in the world matrix carries over to the image.
                var points = new[] { world.Transform(r.TopLeft), world.Transform(r.TopRight), world.Transform(r.BottomLeft) }
                    .Select(p => new PointF((float)p.X, (float)p.Y)).ToArray();
                g.DrawImage(bmp, points);
            }
            catch { }
        }
    }

    /// <summary>
    /// This is the square root of the absolute determinant, i.e. the geometric mean of the axis
    /// scales. The absolute value keeps mirrored transforms positive.
    /// </summary>
    private static double Scale(Matrix m) => Math.Sqrt(Math.Abs(m.M11 * m.M22 - m.M12 * m.M21));
    private static void Fill(Graphics g, System.Drawing.Drawing2D.GraphicsPath p, Brush brush, double opacity)
    {
        if (p.PointCount < 3) return;
        // Gradients are approximated using only the first and last stops, spread over the path
        // bounds and not over the brush's start and end points. Start (0,0) to end (1,0.3) gives
        // dx 1 > dy 0.3, which picks horizontal.
        if (brush is LinearGradientBrush lg && lg.GradientStops is { Count: > 1 })
        {
            // Paths less than half a pixel wide or tall are not filled.
            var bounds = p.GetBounds(); if (bounds.Width < .5 || bounds.Height < .5) return;
            double bo = lg.Opacity * opacity;
            var a = lg.GradientStops[0].Color; var b = lg.GradientStops[^1].Color;
            bool hz = Math.Abs(lg.EndPoint.X - lg.StartPoint.X) > Math.Abs(lg.EndPoint.Y - lg.StartPoint.Y);
            using var gb = new OpacityGradientBrush(bounds, a, b, bo, hz);
            g.FillPath(gb.Brush, p);
            return;
        }
        if (ToColor(brush, opacity) is not { } color) return;
        using var sb = new SolidBrush(color); g.FillPath(sb, p);
    }

    /// <summary>
    /// Holds a GDI+ linear gradient whose two end colors have their alpha scaled by the combined
    /// opacity. Dispose releases the inner brush.
    /// </summary>
    private sealed class OpacityGradientBrush : IDisposable
    {
        public System.Drawing.Drawing2D.LinearGradientBrush Brush { get; }
        public OpacityGradientBrush(RectF b, Color first, Color last, double a, bool horizontal)
            => Brush = new System.Drawing.Drawing2D.LinearGradientBrush(b, D(first, a), D(last, a), horizontal ? System.Drawing.Drawing2D.LinearGradientMode.Horizontal : System.Drawing.Drawing2D.LinearGradientMode.Vertical);
        public void Dispose() => Brush.Dispose();
        /// <summary>
        /// Alpha 200 at opacity 0.5 gives 100. The clamp keeps the result within 0 to 255.
        /// </summary>
        private static DColor D(Color c, double a) => DColor.FromArgb((int)Math.Clamp(c.A * a, 0, 255), c.R, c.G, c.B);
    }

    /// <summary>
    /// Returns a solid brush's color, or a gradient's first stop, with alpha multiplied by brush
    /// and inherited opacity. Other brush types, or a zero alpha, give null, and callers then skip
    /// drawing.
    /// </summary>
    private static DColor? ToColor(Brush brush, double opacity)
    {
        Color? c = brush is SolidColorBrush s ? s.Color : (brush as GradientBrush)?.GradientStops is { Count: > 0 } gs ? gs[0].Color : null;
        if (c is not { } color) return null;
        int a = (int)Math.Clamp(color.A * brush.Opacity * opacity, 0, 255); return a == 0 ? null : DColor.FromArgb(a, color.R, color.G, color.B);
    }

    private static System.Drawing.Drawing2D.GraphicsPath ToPath(Geometry geo, Matrix world, bool fill)
    {
        // An even-odd fill rule maps to Alternate; anything else maps to Winding.
        var path = new System.Drawing.Drawing2D.GraphicsPath(geo is PathGeometry { FillRule: System.Windows.Media.FillRule.EvenOdd } or StreamGeometry { FillRule: System.Windows.Media.FillRule.EvenOdd } ? System.Drawing.Drawing2D.FillMode.Alternate : System.Drawing.Drawing2D.FillMode.Winding);
        // Flattening at an absolute tolerance of 0.15 turns curves into line pieces, so only line
        // and polyline segments are read below.
        var flat = geo.GetFlattenedPathGeometry(.15, ToleranceType.Absolute);
        // The flattened geometry's rule can switch the mode to Alternate, but never back to
        // Winding.
        if (flat.FillRule == System.Windows.Media.FillRule.EvenOdd) path.FillMode = System.Drawing.Drawing2D.FillMode.Alternate;
        foreach (var fig in flat.Figures)
        {
            var pts = new System.Collections.Generic.List<PointF>();
            void Add(Point p) { var w = world.Transform(p); pts.Add(new PointF((float)w.X, (float)w.Y)); }
            Add(fig.StartPoint);
            foreach (var s in fig.Segments)
            {
                if (s is LineSegment l) Add(l.Point);
                else if (s is PolyLineSegment pl) foreach (var p in pl.Points) Add(p);
            }
            // Figures with fewer than two points cannot form a line and are dropped.
            if (pts.Count < 2) continue;
            path.StartFigure();
            // Filled paths and closed figures with three or more points become closed polygons.
            // Open strokes stay as polylines so the last point is not joined back to the first.
            if (fill || fig.IsClosed)
            {
                if (pts.Count >= 3) path.AddPolygon(pts.ToArray()); else path.AddLines(pts.ToArray());
            }
            else path.AddLines(pts.ToArray());
        }
        return path;
    }
    private static Bitmap ToBitmap(BitmapSource src)
    {
        // Bgra32 matches the memory layout of Format32bppArgb, so the pixels can be copied
        // straight into the locked bitmap.
        var conv = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
        int w = conv.PixelWidth, h = conv.PixelHeight;
        var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        var data = bmp.LockBits(new System.Drawing.Rectangle(0, 0, w, h), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        // The buffer size is stride times height. The bits are unlocked even if the copy throws,
        // and the caller owns and disposes the returned bitmap.
        try { conv.CopyPixels(new Int32Rect(0, 0, w, h), data.Scan0, data.Stride * h, data.Stride); }
        finally { bmp.UnlockBits(data); }
        return bmp;
    }
}
