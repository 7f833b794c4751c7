using System.Drawing;

internal static class WardGlyph
{
    /// <summary>
    /// One enemy ward (孔明灯) as a lamp-coloured dot with a dark edge.
    /// </summary>
    internal static void DrawMapDot(Graphics g, PointF centre, float radius)
    {
        RectangleF dot = new RectangleF(centre.X - radius, centre.Y - radius, radius * 2, radius * 2);
        using (SolidBrush fill = new SolidBrush(Color.FromArgb(255, 190, 60))) g.FillEllipse(fill, dot);
        using (Pen edge = new Pen(Color.FromArgb(90, 40, 0))) g.DrawEllipse(edge, dot);
    }
}
