/*
 * Turns an SVG path string into a cached GraphicsPath and strokes it, scaled into a target
 * rectangle. Bauen first splits the string into command letters with their numbers, then replays
 * them while tracking the current point and the start of the figure. Arcs go to Bogen, which
 * appends cubic Bezier pieces built from Punkt and Ableitung. Zeichne draws a transformed copy, so
 * the cached geometry stays in 24-unit coordinates.
 */
namespace JalbeRo;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Text.RegularExpressions;

/// <summary>
/// Zeichnet SVG-Pfade als ein einziges Gebilde. Die Pfade werden einmal gelesen und zwischengespeichert.
/// Unterstützt: M,L,H,V,A,Z, absolut und relativ (Kleinbuchstaben). Bögen werden in Bezier-Stücke
/// umgerechnet. Andere Befehle werden übergangen.
/// </summary>
public static class SvgPfad
{
    /// <summary>
    /// Matches one number, including forms like ".5", "5." and exponents. Because a sign may start
    /// a number, "1-2" splits into 1 and -2.
    /// </summary>
    private static readonly Regex _zahl = new(@"[-+]?(?:\d*\.\d+|\d+\.?)(?:[eE][-+]?\d+)?", RegexOptions.Compiled);
    private static readonly Dictionary<string, GraphicsPath> _cache = new(StringComparer.Ordinal);

    /// <summary>
    /// Zeichnet den Pfad, skaliert von einem 24er-Raster auf die Zielfläche, mit der angegebenen Strichstärke.
    /// </summary>
    public static void Zeichne(Graphics g, string d, RectangleF ziel, float strich, Color farbe)
    {
        // Only the width sets the scale, and it applies to both axes. A target 48 pixels wide
        // gives faktor 2, so a stroke of 1.5 becomes a 3-pixel pen.
        float faktor = ziel.Width / 24f;
        // Transform changes a path in place, so it is applied to a clone. Transforming the cached
        // instance would rescale it again on every later call.
        using var p = (GraphicsPath)Roh(d).Clone();
        using var m = new Matrix(faktor, 0, 0, faktor, ziel.X, ziel.Y);
        p.Transform(m);
        using var stift = new Pen(farbe, strich * faktor)
        {
            StartCap = LineCap.Square,
            EndCap = LineCap.Square,
            LineJoin = LineJoin.Miter,
        };
        g.DrawPath(stift, p);
    }

    private static GraphicsPath Roh(string d)
    {
        // The lock covers both the lookup and the insert, so callers passing the same string share
        // a single built path.
        lock (_cache)
        {
            if (_cache.TryGetValue(d, out var gecacht)) return gecacht;
            var p = Bauen(d);
            _cache[d] = p;
            return p;
        }
    }

    private static GraphicsPath Bauen(string d)
    {
        var pfad = new GraphicsPath();
        var werte = new List<float>();
        char befehl = 'M';
        float x = 0, y = 0, startX = 0, startY = 0;

        // Befehle nacheinander lesen: Buchstabe, dann seine Zahlen bis zum nächsten Buchstaben
        int i = 0;
        var befehle = new List<(char Art, List<float> Zahlen)>();
        while (i < d.Length)
        {
            char c = d[i];
            if (char.IsLetter(c))
            {
                befehl = c; i++;
                werte = new List<float>();
                while (i < d.Length && !char.IsLetter(d[i]))
                {
                    var m = _zahl.Match(d, i);
                    // Anything that is not a number starting exactly here, such as a comma, is
                    // stepped over one character at a time.
                    if (!m.Success || m.Index != i) { i++; continue; }
                    werte.Add(float.Parse(m.Value, CultureInfo.InvariantCulture));
                    i += m.Length;
                }
                befehle.Add((befehl, werte));
            }
            else i++;
        }

        foreach (var (art, z) in befehle)
        {
            bool rel = char.IsLower(art);
            int p = 0;
            switch (char.ToUpperInvariant(art))
            {
                case 'M':   // mehr Koordinaten dahinter sind Geraden
                    x = (rel ? x : 0) + z[p++]; y = (rel ? y : 0) + z[p++];
                    pfad.StartFigure();
                    startX = x; startY = y;
                    // Extra pairs after a moveto are drawn as lines. For example, "M1 2 3 4" moves
                    // to (1,2) and draws to (3,4).
                    while (p + 1 < z.Count) { float nx = (rel ? x : 0) + z[p++], ny = (rel ? y : 0) + z[p++]; pfad.AddLine(x, y, nx, ny); x = nx; y = ny; }
                    break;
                case 'L':
                    while (p + 1 < z.Count) { float nx = (rel ? x : 0) + z[p++], ny = (rel ? y : 0) + z[p++]; pfad.AddLine(x, y, nx, ny); x = nx; y = ny; }
                    break;
                case 'H':
                    while (p < z.Count) { float nx = (rel ? x : 0) + z[p++]; pfad.AddLine(x, y, nx, y); x = nx; }
                    break;
                case 'V':
                    while (p < z.Count) { float ny = (rel ? y : 0) + z[p++]; pfad.AddLine(x, y, x, ny); y = ny; }
                    break;
                case 'A':
                    // Each arc takes seven numbers: two radii, the rotation, the large-arc flag,
                    // the sweep flag and the end point. Only the end point is relative.
                    while (p + 6 < z.Count)
                    {
                        float rx = z[p++], ry = z[p++], rot = z[p++];
                        bool gross = z[p++] != 0, sweep = z[p++] != 0;
                        float nx = (rel ? x : 0) + z[p++], ny = (rel ? y : 0) + z[p++];
                        Bogen(pfad, x, y, rx, ry, rot, gross, sweep, nx, ny);
                        x = nx; y = ny;
                    }
                    break;
                case 'Z':
                    // Closing puts the current point back at the figure's start, so a following
                    // relative command continues from there.
                    pfad.CloseFigure(); x = startX; y = startY;
                    break;
            }
        }
        return pfad;
    }

    // SVG-Ellipsenbogen, angenähert mit Bezier-Segmenten von höchstens einem Viertelkreis
    private static void Bogen(GraphicsPath p, float x1, float y1, float rx, float ry, float rotGrad,
                              bool gross, bool sweep, float x2, float y2)
    {
        // Gives the signed angle between two vectors. The clamped cosine gives its size, and the
        // sign of the cross product gives its direction.
        double Winkel(double ux, double uy, double vx, double vy)
        {
            double dt = ux * vx + uy * vy;
            double ch = Math.Sqrt((ux * ux + uy * uy) * (vx * vx + vy * vy));
            double w = Math.Acos(Math.Clamp(dt / ch, -1, 1));
            return (ux * vy - uy * vx) < 0 ? -w : w;
        }
        if (rx == 0 || ry == 0) { p.AddLine(x1, y1, x2, y2); return; }
        double ph = rotGrad * Math.PI / 180;
        double cos = Math.Cos(ph), sin = Math.Sin(ph);
        double dx = (x1 - x2) / 2, dy = (y1 - y2) / 2;
        double px = cos * dx + sin * dy, py = -sin * dx + cos * dy;   // in die gedrehten Achsen
        double r2 = rx * rx, r3 = ry * ry;
        double lambda = px * px / r2 + py * py / r3;
        // If the radii are too small to reach the end point, both grow by the square root of
        // lambda. That makes k zero and puts the centre at the midpoint of the chord.
        if (lambda > 1) { rx *= (float)Math.Sqrt(lambda); ry *= (float)Math.Sqrt(lambda); r2 = rx * rx; r3 = ry * ry; }

        double k = r2 * r3 - r2 * py * py - r3 * px * px;
        double drei = r2 * py * py + r3 * px * px;
        // There are two possible centres, and the flags choose between them. Equal large-arc and
        // sweep flags flip the sign.
        int z = (gross == sweep) ? -1 : 1;
        double cq = z * Math.Sqrt(Math.Max(0, k / drei));
        double cxq = cq * (rx * py / ry), cyq = cq * (-ry * px / rx);   // Mittelpunkt in den gedrehten Achsen
        double cx = cos * cxq - sin * cyq + (x1 + x2) / 2;
        double cy = sin * cxq + cos * cyq + (y1 + y2) / 2;

        double start = Winkel(1, 0, (px - cxq) / rx, (py - cyq) / ry);
        double dwinkel = Winkel((px - cxq) / rx, (py - cyq) / ry, (-px - cxq) / rx, (-py - cyq) / ry);
        // Matches the angle to the sweep flag. With the flag off the angle must be negative, so a
        // result of +90° becomes -270°.
        if (!sweep && dwinkel > 0) dwinkel -= 2 * Math.PI; else if (sweep && dwinkel < 0) dwinkel += 2 * Math.PI;

        // Splits the arc into pieces of at most 90°. A sweep of 180° gives two steps of 90°.
        int teil = (int)Math.Ceiling(Math.Abs(dwinkel) / (Math.PI / 2));
        double schritt = dwinkel / teil, t1 = start;
        var pts = new List<PointF> { new(x1, y1) };
        for (int n = 0; n < teil; n++)
        {
            double t2 = t1 + schritt;
            // Length of the tangent handles. For a 90° step, sin is 1 and tan(45°) is 1, so alpha
            // = (√7 − 1)/3 ≈ 0.549.
            double alpha = Math.Sin(schritt) * (Math.Sqrt(4 + 3 * Math.Pow(Math.Tan(schritt / 2), 2)) - 1) / 3;
            (double ax, double ay) = Punkt(cx, cy, rx, ry, cos, sin, t1);
            (double adx, double ady) = Ableitung(rx, ry, cos, sin, t1);
            (double bx, double by) = Punkt(cx, cy, rx, ry, cos, sin, t2);
            (double bdx, double bdy) = Ableitung(rx, ry, cos, sin, t2);
            pts.Add(new((float)(ax + alpha * adx), (float)(ay + alpha * ady)));
            pts.Add(new((float)(bx - alpha * bdx), (float)(by - alpha * bdy)));
            pts.Add(new((float)bx, (float)by));
            t1 = t2;
        }
        // The list starts with the current point, followed by triples of two control points and an
        // end point, the layout AddBeziers expects.
        p.AddBeziers(pts.ToArray());
    }
    private static (double, double) Punkt(double cx, double cy, double rx, double ry, double cos, double sin, double t)
        => (cx + rx * Math.Cos(t) * cos - ry * Math.Sin(t) * sin,
            cy + rx * Math.Cos(t) * sin + ry * Math.Sin(t) * cos);
    private static (double, double) Ableitung(double rx, double ry, double cos, double sin, double t)
        => (-rx * Math.Sin(t) * cos - ry * Math.Cos(t) * sin,
            -rx * Math.Sin(t) * sin + ry * Math.Cos(t) * cos);
}
