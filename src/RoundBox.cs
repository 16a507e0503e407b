/*
 * A container drawn as a rounded rectangle with a one-pixel border, which the setup window puts
 * around its path box.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

internal class RoundBox : Panel
{
    public Color BorderColor;
    public int Radius;

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (GraphicsPath p = RoundUtil.Path(new Rectangle(0, 0, Width - 1, Height - 1), Radius))
        using (Pen pen = new Pen(BorderColor))
            e.Graphics.DrawPath(pen, p);
    }
}
