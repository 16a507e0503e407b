/*
 * Builds a closed rounded-rectangle path, which the setup window uses to clip its shape and to
 * draw its border and fallback logo.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

internal static class RoundUtil
{
    public static GraphicsPath Path(Rectangle r, int radius)
    {
        GraphicsPath p = new GraphicsPath();
        int d = radius * 2;
        // A width or height within two radii leaves no room for corners, so a plain rectangle is
        // returned.
        if (r.Width <= d || r.Height <= d)
        {
            p.AddRectangle(r);
            p.CloseFigure();
            return p;
        }
        p.AddArc(r.X, r.Y, d, d, 180f, 90f);
        p.AddArc(r.X + r.Width - d, r.Y, d, d, 270f, 90f);
        p.AddArc(r.X + r.Width - d, r.Y + r.Height - d, d, d, 0f, 90f);
        p.AddArc(r.X, r.Y + r.Height - d, d, d, 90f, 90f);
        p.CloseFigure();
        return p;
    }
}
