/*
 * Draws the row images with GDI+: bitmaps whose top-left colour is keyed out, linear gradient
 * fills, and rounded rectangles and buttons. Both rounded shapes take their outline from
 * RoundedPath and fill it before stroking it. Every brush, pen, path and attribute set is created
 * inside one call and disposed before that call returns, so no drawing state carries over between
 * calls.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

/// <summary>
/// Drawing helpers for the row images.
/// </summary>
class ImageHelper
{
    /// <summary>
    /// Draws the bitmap into rect, leaving out its transparent parts: the colour of its top-left
    /// pixel counts as transparent.
    /// </summary>
    public static void DrawTransparent(Graphics g, Bitmap bitmap, Rectangle rect)
    {
        using (ImageAttributes attributes = new ImageAttributes())
        {
            // Every pixel of exactly this colour is skipped, including any that lie inside the
            // image. The whole source bitmap is scaled to fit rect.
            Color key = bitmap.GetPixel(0, 0);
            attributes.SetColorKey(key, key);
            g.DrawImage(bitmap, rect, 0, 0, bitmap.Width, bitmap.Height, GraphicsUnit.Pixel, attributes);
        }
    }

    public static void FillGradient(Graphics g, Rectangle rect, Color start, Color end, GradientDirection direction)
    {
        // Any direction other than Vertical gives a horizontal gradient. GDI+ throws when a
        // gradient brush is built on a rect with zero width or height.
        LinearGradientMode mode = direction == GradientDirection.Vertical ? LinearGradientMode.Vertical : LinearGradientMode.Horizontal;
        using (LinearGradientBrush brush = new LinearGradientBrush(rect, start, end, mode))
        {
            g.FillRectangle(brush, rect);
        }
    }

    public static void DrawRoundedRectangle(Graphics g, Color border, Color fill, Rectangle rect, Size corner)
    {
        using (GraphicsPath path = RoundedPath(rect, corner))
        using (SolidBrush brush = new SolidBrush(fill))
        using (Pen pen = new Pen(border))
        {
            // The fill comes before the border so that the one-pixel outline stays visible on top
            // of it.
            g.FillPath(brush, path);
            g.DrawPath(pen, path);
        }
    }

    /// <summary>
    /// A rounded button filled with a vertical gradient from start to end.
    /// </summary>
    public static void DrawRoundedButton(Graphics g, Rectangle rect, Color start, Color end, Color border, Size corner)
    {
        using (GraphicsPath path = RoundedPath(rect, corner))
        using (LinearGradientBrush brush = new LinearGradientBrush(rect, start, end, LinearGradientMode.Vertical))
        using (Pen pen = new Pen(border))
        {
            g.FillPath(brush, path);
            g.DrawPath(pen, path);
        }
    }

    /// <summary>
    /// Returns a new path that the caller must dispose. Both callers do this with a using block.
    /// </summary>
    private static GraphicsPath RoundedPath(Rectangle rect, Size corner)
    {
        GraphicsPath path = new GraphicsPath();
        // The corner size is a radius, and AddArc takes the box of the whole ellipse, so each box
        // is twice as large. For example, with corner (5,5) each arc box is 10 by 10.
        int w = corner.Width * 2;
        int h = corner.Height * 2;
        // The arcs go clockwise from the top-left corner, and each one turns 90 degrees.
        // GraphicsPath joins each arc to the next one with a straight edge.
        path.AddArc(rect.X, rect.Y, w, h, 180, 90);
        // Subtracting 1 keeps the right and bottom arcs on the last pixel inside rect. With rect
        // (0,0,100,40) and a 10 by 10 box, this arc spans x 89 to 99.
        path.AddArc(rect.Right - w - 1, rect.Y, w, h, 270, 90);
        path.AddArc(rect.Right - w - 1, rect.Bottom - h - 1, w, h, 0, 90);
        path.AddArc(rect.X, rect.Bottom - h - 1, w, h, 90, 90);
        // Closes the figure with the left edge, from the bottom-left arc back up to the top-left
        // arc.
        path.CloseFigure();
        return path;
    }
}
