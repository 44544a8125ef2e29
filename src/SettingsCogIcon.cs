/*
 * Draws a 20×20 anti-aliased cog bitmap in code and hands it to the caller, who owns and disposes
 * it.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace BrowserInterceptor;

internal static class SettingsCogIcon
{
    internal static Bitmap Create()
    {
        var bitmap = new Bitmap(20, 20);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Shapes are laid out on a 32-unit grid centred at (16,16) and scaled down to the 20-pixel
        // bitmap.
        graphics.ScaleTransform(20f / 32f, 20f / 32f);
        using var path = new GraphicsPath();
        var points = new PointF[48];
        for (var index = 0; index < points.Length; index++)
        {
            var angle = index * Math.PI * 2 / points.Length;
            // Of each run of four points, two sit at radius 14 and two at radius 11, so the 48
            // points form 12 teeth.
            var radius = index % 4 is 1 or 2 ? 14 : 11;
            points[index] = new PointF(16 + (float)(Math.Cos(angle) * radius), 16 + (float)(Math.Sin(angle) * radius));
        }
        path.AddPolygon(points);
        // Under the path's default alternate fill mode, this circle of radius 5 is cut out as the
        // cog's hole.
        path.AddEllipse(11, 11, 10, 10);
        using (var fill = new LinearGradientBrush(new Point(3, 2), new Point(27, 30), Color.FromArgb(239, 246, 251), Color.FromArgb(61, 86, 111)))
        using (var outline = new Pen(Color.FromArgb(66, 88, 111), 1f))
        using (var highlight = new Pen(Color.FromArgb(230, 245, 255), 1.3f))
        {
            graphics.FillPath(fill, path);
            graphics.DrawPath(outline, path);
            // Two light arcs, on the outer ring and around the hole, add a highlight over the
            // outlined gradient fill.
            graphics.DrawArc(highlight, 7, 7, 18, 18, 195, 125);
            graphics.DrawArc(highlight, 11, 11, 10, 10, 10, 150);
        }
        return bitmap;
    }
}
