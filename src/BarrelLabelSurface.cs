/*
 * Maps arc length and height on a bulging profile to 3D points with a slight irregular wobble. It
 * also works out how far a flat glyph quad must be raised so it does not sink into that surface.
 * GlyphLift builds quads from Sample corners and checks them against Sample's own surface.
 */
using System;

namespace ClanholdDecor
{
internal static class BarrelLabelSurface
{
    private static readonly double[] Heights = { 0, 0.08, 0.27, 0.55, 0.83, 1.02, 1.10 };
    private static readonly double[] Radii = { 0.35, 0.376, 0.427, 0.449, 0.427, 0.376, 0.35 };

    /// <summary>
    /// Interpolates linearly between profile points; for example, z 0.4 gives 0.427 + 0.022 ×
    /// 0.13/0.28 ≈ 0.437. Heights outside 0–1.10 get 0.35.
    /// </summary>
    private static double Radius(double z)
    {
        for (int i = 0; i < Heights.Length - 1; i++)
            if (z >= Heights[i] && z <= Heights[i + 1])
                return Radii[i] + (Radii[i + 1] - Radii[i])
                    * (z - Heights[i]) / (Heights[i + 1] - Heights[i]);
        return 0.35;
    }

    internal static (double X, double Y, double Z) Sample(double arc,
        double height, double lift = 0.012)
    {
        // Arc becomes an angle on one fixed circle of radius about 0.492, so equal arcs span equal
        // angles at every height. Arc 0.1 gives about 0.203 rad, and arc 0 lies on the negative Y
        // side.
        double angle = arc / (Radius(0.57) + 0.045);
        double r0 = Radius(height) + 0.045 + lift;
        double x0 = r0 * Math.Sin(angle), y0 = -r0 * Math.Cos(angle);
        double theta = Math.Atan2(y0, x0), r = Math.Sqrt(x0 * x0 + y0 * y0);
        // The wobble weight is 0 at both rims and 1 at height 0.55, so the ripple, twist and
        // offsets fade toward the top and bottom.
        double middle = Math.Sin(Math.PI * Math.Max(0, Math.Min(1, height / 1.10)));
        r += middle * (0.009 * Math.Sin(3 * theta + 0.5)
            + 0.004 * Math.Sin(7 * theta + height * 2));
        theta += 0.018 * middle * (height / 0.55 - 1);
        return (r * Math.Cos(theta) + 0.016 * middle,
            r * Math.Sin(theta) + 0.008 * middle,
            height + 0.012 * Math.Sin(2 * theta + 0.6) * middle);
    }

    internal static double GlyphLift(double left, double right, double bottom,
        double top)
    {
        const int Segments = 8;
        double lift = 0.006;
        // Starting from 0.006, checks a 9×9 grid over the two triangles split along the bl–tr
        // diagonal against the surface plus 0.002 of clearance, comparing only distance from the
        // vertical axis. Each round raises lift by 1.15 times the deepest sink. There are at most
        // three rounds, and the last raised value is returned without another check.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            double penetration = 0;
            var bl = Sample(left, bottom, lift); var tl = Sample(left, top, lift);
            var tr = Sample(right, top, lift); var br = Sample(right, bottom, lift);
            for (int row = 0; row <= Segments; row++)
                for (int col = 0; col <= Segments; col++)
                {
                    double u = col / (double)Segments, v = row / (double)Segments;
                    double ax, ay;
                    if (v >= u) { ax = bl.X * (1 - v) + tl.X * (v - u) + tr.X * u;
                        ay = bl.Y * (1 - v) + tl.Y * (v - u) + tr.Y * u; }
                    else { ax = bl.X * (1 - u) + tr.X * v + br.X * (u - v);
                        ay = bl.Y * (1 - u) + tr.Y * v + br.Y * (u - v); }
                    var p = Sample(left + (right - left) * u, bottom + (top - bottom) * v, 0);
                    penetration = Math.Max(penetration,
                        Math.Sqrt(p.X * p.X + p.Y * p.Y) + 0.002
                        - Math.Sqrt(ax * ax + ay * ay));
                }
            if (penetration <= 0) break;
            lift += penetration * 1.15;
        }
        return lift;
    }
}
}
