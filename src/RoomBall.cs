/*
 * The room's one ball. A kicked ball leaves (x, y) at Start and covers range units along (dx, dy)
 * in duration ms, slowing to rest, then stays where it stopped; a held ball has an owner and no
 * range. goal says which net a shot entered and when. Command is the kick that Sync sends as play.
 */
using System;
using System.Drawing;

public class BallGoal { public int side { get; set; } public int hitMs { get; set; } }
public class RoomBall {
    public double x { get; set; } public double y { get; set; } public double dx { get; set; } public double dy { get; set; } public double range { get; set; } public double duration { get; set; }
    public string kind { get; set; } public string owner { get; set; } public int age { get; set; } public BallGoal goal { get; set; }
    public long Start; public object Command;
    /// <summary>
    /// Eases out as range·(1 − (1 − t)²) with t the share of duration gone, so the ball leaves fast
    /// and comes to rest at range. rolled is the distance covered, which Draw turns into spin.
    /// Example: range 69 over 520 ms, 260 ms in → 51.75 units.
    /// </summary>
    public PointF Position(long now, out double rolled) {
        var length = Math.Sqrt(dx * dx + dy * dy);
        var t = duration <= 0 ? 1 : Math.Max(0, Math.Min(1, (now - Start) / duration));
        rolled = length == 0 ? 0 : range * (1 - (1 - t) * (1 - t));
        return length == 0 ? new PointF((float)x, (float)y) : new PointF((float)(x + dx / length * rolled), (float)(y + dy / length * rolled));
    }
    /// <summary>
    /// A 6-unit ball on the row of OnPaint's trail (y − 98); its dark patch steps every 3 units rolled.
    /// </summary>
    public static void Draw(Graphics g, PointF point, double rolled) {
        var left = (int)point.X - 3; var top = (int)point.Y - 101;
        g.FillEllipse(Brushes.White, left, top, 6, 6); g.DrawEllipse(Pens.DimGray, left, top, 6, 6);
        g.FillRectangle(Brushes.Black, left + 1 + (int)((long)(rolled / 3) % 4), top + 2, 2, 2);
    }
}
