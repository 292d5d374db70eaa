/*
 * Builds a map picture for a named map and caches it, together with a compact JSON line network
 * when one can be built. Fuer looks up a static cache keyed by the two style flags and the map
 * name. On a miss it first tries AusNetz, which draws roads and rails from the Fahrweg pieces as
 * vector lines on a dark ground. If that yields nothing, it falls back to Laden, which reads the
 * roadmap bitmaps, recolours them through Entstrassen and shrinks them through Verkleinern. Each
 * Roadmap owns its bitmap and records the world frame X0..Z1 and the metres per tile, so callers
 * can map world points onto the image.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Text.RegularExpressions;

namespace JalbeRo;

/// <summary>
/// OMSI-Straßenkarte einer Karte. Hauptweg ist die Vektorzeichnung aus dem
/// Fahrweg der Karte; Fallback ist das Roadmap-Bild (<c>whole.roadmap.bmp</c>
/// oder die Kacheln <c>*.roadmap.bmp</c>), umgefärbt in eine einheitliche Palette.
/// Statisch je Karte und Stil gecacht.
/// </summary>
public sealed class Roadmap : IDisposable
{
    /// <summary>
    /// Verkleinern scales any image wider than this many pixels down to exactly this width.
    /// </summary>
    private const int MaxBreite = 1800;
    private const double SpurM = 3.2;

    /// <summary>
    /// Ausgedünntes Liniennetz der Karte als UTF-8-JSON
    /// (n = Nebenwege, h = Hauptwege, g = Schienen); null, wenn nicht gebaut.
    /// </summary>
    public byte[] Netz { get; private set; }

    /// <summary>Toleranz (m) beim Ausdünnen der Netz-Linien.</summary>
    private const double NetzToleranzM = 0.25;

    public const int VektorStil = 3;

    /// <summary>Pixel der längeren Bildseite im Vektorbild.</summary>
    private const int VektorBreite = 2400;

    /// <summary>Ausgedünntes Liniennetz je Kartenweg als JSON (Punkte relativ zu x0/z0, in 0.1 m).</summary>
    private static byte[] NetzBauen(List<(double[] x, double[] z, bool breit)> zuege,
                                    List<(double[] x, double[] z, bool breit)> gleise,
                                    double x0, double z0, double x1, double z1, double kachel)
    {
        // Invariant culture keeps '.' as the decimal separator whatever the system locale is, and
        // the "R" format writes doubles so they read back to the same value.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var sb = new System.Text.StringBuilder(1 << 20);
        // The header states version 1 and scale 0.1, because every point below is written in
        // tenths of a metre relative to x0/z0; the frame and tile size follow.
        sb.Append("{\"v\":1,\"e\":0.1")
          .Append(",\"x0\":").Append(x0.ToString("R", inv))
          .Append(",\"z0\":").Append(z0.ToString("R", inv))
          .Append(",\"x1\":").Append(x1.ToString("R", inv))
          .Append(",\"z1\":").Append(z1.ToString("R", inv))
          .Append(",\"kachel\":").Append(kachel.ToString("R", inv));
        // The keys are written in a fixed order, n, h, g, and each holds an array of polylines; a
        // key is present even when its array is empty.
        Linie("n", zuege.FindAll(z => !z.breit));   // Nebenwege
        Linie("h", zuege.FindAll(z => z.breit));    // Hauptwege
        Linie("g", gleise);                         // Schienen
        sb.Append('}');
        return System.Text.Encoding.UTF8.GetBytes(sb.ToString());

        /// <summary>Eine Linienliste (je Weg x[], z[] m) als Punktfolgen
        /// [x*10, z*10, …] in das vorhandene JSON-Objekt hängen.</summary>
        void Linie(string name, IEnumerable<(double[] x, double[] z, bool breit)> linien)
        {
            // The leading comma is always correct because the header has already written fields
            // into the object.
            sb.Append(",\"").Append(name).Append("\":[");
            bool erst = true;
            foreach (var (px, pz, _) in linien)
            {
                // Ausduennen returns the kept indices in ascending order, so the line keeps its
                // direction.
                var aus = Ausduennen(px, pz, NetzToleranzM);
                var pkt = new List<long>(aus.Count * 2);
                // Starting from long.MinValue guarantees that the first kept point is always
                // written.
                long lastx = long.MinValue, lastz = long.MinValue;
                foreach (int i in aus)
                {
                    // Example: px = 1234.56 and x0 = 1000 give 2345.6, which rounds to 2346, that
                    // is 234.6 m from the frame edge.
                    long x = (long)System.Math.Round((px[i] - x0) * 10);
                    long z = (long)System.Math.Round((pz[i] - z0) * 10);
                    // Two neighbours that round to the same 0.1 m cell would only repeat a point,
                    // so they are dropped.
                    if (x != lastx || z != lastz) { pkt.Add(x); pkt.Add(z); lastx = x; lastz = z; }
                }
                // A line needs at least two distinct points (four numbers); shorter ones are
                // skipped, and no empty or single-point array appears in the output.
                if (pkt.Count < 4) continue;
                // erst makes sure a comma goes only between line arrays, never before the first
                // one.
                if (!erst) sb.Append(',');
                erst = false;
                sb.Append('[');
                for (int i = 0; i < pkt.Count; i++) { if (i > 0) sb.Append(','); sb.Append(pkt[i].ToString(inv)); }
                sb.Append(']');
            }
            sb.Append(']');
        }
    }

    /// <summary>
    /// Thins a polyline with the Ramer–Douglas–Peucker method and returns the sorted indices of the
    /// points to keep. It uses an explicit stack instead of recursion, so long lines cannot
    /// overflow the call stack. The first and last points are always kept, and with two or fewer
    /// points every index is returned. pz must be at least as long as px.
    /// </summary>
    internal static List<int> Ausduennen(double[] px, double[] pz, double toleranz)
    {
        int n = px.Length;
        var keep = new List<int>();
        if (n <= 2) { for (int i = 0; i < n; i++) keep.Add(i); return keep; }
        var bleibt = new bool[n];
        bleibt[0] = bleibt[n - 1] = true;
        var stack = new Stack<(int a, int e)>();
        stack.Push((0, n - 1));
        // Distances are compared squared, so no square root is needed.
        double tol2 = toleranz * toleranz;
        while (stack.Count > 0)
        {
            var (a, e) = stack.Pop();
            // A span with no interior point has nothing to test.
            if (e - a < 2) continue;
            double dx = px[a], dz = pz[a];
            double ex = px[e], ez = pz[e];
            double dxx = ex - dx, dzz = ez - dz;
            double len2 = dxx * dxx + dzz * dzz;
            int worst = -1;
            double worstD = -1;
            for (int i = a + 1; i < e; i++)
            {
                double d2;
                // When start and end coincide, as on a closed loop, the distance is measured to
                // that single point.
                if (len2 < 1e-12)
                {
                    double ex2 = px[i] - dx, ez2 = pz[i] - dz;
                    d2 = ex2 * ex2 + ez2 * ez2;
                }
                else
                {
                    // t is the projection onto the chord, clamped to 0..1 so that the distance is
                    // to the segment and not to the infinite line. Example: chord (0,0)-(10,0) and
                    // point (5,0.3) give t = 0.5 and d² = 0.09, which is above 0.25² = 0.0625, so
                    // the point is kept.
                    double t = ((px[i] - dx) * dxx + (pz[i] - dz) * dzz) / len2;
                    t = t < 0 ? 0 : (t > 1 ? 1 : t);
                    double ex2 = dx + t * dxx - px[i], ez2 = dz + t * dzz - pz[i];
                    d2 = ex2 * ex2 + ez2 * ez2;
                }
                // The strict comparison keeps the first point of equally distant ones.
                if (d2 > worstD) { worstD = d2; worst = i; }
            }
            // Only a point farther than the tolerance splits the span; both halves are pushed, and
            // their order does not matter because the result is read from the flags.
            if (worstD > tol2 && worst > 0)
            {
                bleibt[worst] = true;
                stack.Push((a, worst));
                stack.Push((worst, e));
            }
        }
        // Collecting from the flag array yields ascending indices.
        for (int i = 0; i < n; i++) if (bleibt[i]) keep.Add(i);
        return keep;
    }

    /// <summary>
    /// Karten-Roadmap aus den OMSI-Daten: die Kacheln geben den Rahmen, der
    /// Fahrweg die Straßen und Schienen. Dunkler Grund, Nebenwege schmal,
    /// Hauptwege breit, Schienen gestrichelt.
    /// </summary>
    public static Roadmap AusNetz(string kartenName)
    {
        // Each early null return lets Fuer fall back to the bitmap roadmap.
        if (string.IsNullOrWhiteSpace(kartenName)) return null;
        string omsi = JalbeRo.PluginInstaller.FindOmsiDir();
        if (string.IsNullOrEmpty(omsi)) return null;
        string ordner = Fahrweg.KartenOrdner(omsi, kartenName);
        if (ordner.Length == 0) return null;
        var kacheln = Fahrweg.Kacheln(ordner);
        if (kacheln.Count == 0) return null;
        Fahrweg nav = Fahrweg.Fuer(kartenName);
        if (nav == null || nav.StueckZahl == 0) return null;
        // The tile index bounds come from the second and third items of each Kacheln entry.
        int kx0 = int.MaxValue, kz0 = int.MaxValue, kx1 = int.MinValue, kz1 = int.MinValue;
        foreach (var k in kacheln)
        {
            if (k.Item2 < kx0) kx0 = k.Item2;
            if (k.Item3 < kz0) kz0 = k.Item3;
            if (k.Item2 > kx1) kx1 = k.Item2;
            if (k.Item3 > kz1) kz1 = k.Item3;
        }
        // World metres per tile, as taken from the Fahrweg.
        double kachel = nav.KachelGroesse;
        var zuege  = new List<(double[] x, double[] z, bool breit)>(nav.StueckZahl);
        var gleise = new List<(double[] x, double[] z, bool breit)>();
        for (int s = 0; s < nav.StueckZahl; s++)
        {
            Fahrweg.Stueck st = nav.StueckHolen(s);
            // A piece with fewer than two points cannot be drawn as a line.
            if (st.X.Length < 2) continue;
            var (px, pz) = AlsDouble(st.X, st.Z);
            // Pieces with two or more lanes count as main roads, which are drawn wide and written
            // under "h".
            zuege.Add((px, pz, st.Spuren >= 2));
        }
        for (int g = 0; g < nav.SchienenZahl; g++)
        {
            var (gx, gz) = nav.SchieneHolen(g);
            if (gx.Length < 2) continue;
            var (hx, hz) = AlsDouble(gx, gz);
            gleise.Add((hx, hz, false));
        }
        // Without any road pieces there is no vector map, even if rails exist.
        if (zuege.Count == 0) return null;
        // The tile frame runs to max index + 1 so that it covers the far edge of the last tile.
        // Example: kx0 = -1, kx1 = 2 and 300 m tiles give -300..900.
        double ax0 = kx0 * kachel, az0 = kz0 * kachel, ax1 = (kx1 + 1) * kachel, az1 = (kz1 + 1) * kachel;
        // Rahmen auf den Fahrweg mit 200 m Rand zuschneiden
        double pxMin = double.MaxValue, pzMin = double.MaxValue, pxMax = double.MinValue, pzMax = double.MinValue;
        foreach (var z in zuege)
        {
            double[] fxs = z.x, fzs = z.z;
            for (int i = 0; i < fxs.Length; i++)
            {
                if (fxs[i] < pxMin) pxMin = fxs[i];
                if (fxs[i] > pxMax) pxMax = fxs[i];
                if (fzs[i] < pzMin) pzMin = fzs[i];
                if (fzs[i] > pzMax) pzMax = fzs[i];
            }
        }
        // The frame is cut to the road extent plus 200 m on each side, but never beyond the tile
        // frame; rails do not widen it.
        double x0 = System.Math.Max(ax0, pxMin - 200);
        double z0 = System.Math.Max(az0, pzMin - 200);
        double x1 = System.Math.Min(ax1, pxMax + 200);
        double z1 = System.Math.Min(az1, pzMax + 200);
        // If the cut frame is 50 m or less in either direction, or NaN, the full tile frame is
        // used instead.
        if (!(x1 - x0 > 50) || !(z1 - z0 > 50)) { x0 = ax0; z0 = az0; x1 = ax1; z1 = az1; }
        double wx = x1 - x0, wz = z1 - z0;
        // sc is pixels per metre and gives the longer side 2400 px. Example: 3000 m × 1500 m gives
        // sc = 0.8 and an image of 2400 × 1200.
        double sc = VektorBreite / System.Math.Max(wx, wz);
        // At least 16 px per side, even for a very narrow frame.
        int w = System.Math.Max(16, (int)System.Math.Round(wx * sc));
        int h = System.Math.Max(16, (int)System.Math.Round(wz * sc));
        Bitmap bmp;
        // If the bitmap cannot be created, for example because it is too large, there is no vector
        // map.
        try { bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb); }
        catch { return null; }
        try
        {
            using var g = Graphics.FromImage(bmp);
            g.Clear(DunkelGrund);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // Widths are world widths converted to pixels, 5 m for minor and 7.5 m for main roads,
            // with pixel minimums so roads stay visible on large maps.
            float pen = (float)System.Math.Max(4, 5 * sc);      // Nebenweg
            float innen = (float)System.Math.Max(5.5, 7.5 * sc); // Hauptweg
                // Outlines are wider than the fills, so a rim of the edge colour shows on both
                // sides.
                float u = pen + 2.5f, iUmr = innen + 3f;   // Umriss

                // 1) Schienen: Bett, darüber gestrichelte Schwellen
                if (gleise.Count > 0)
                {
                    // Rails come first so that roads cover them where they cross; the bed pen is
                    // 1.5 px wider than the dashed sleepers on top of it.
                    float szmm = (float)System.Math.Max(2, 2.5 * sc);
                    using var schwBrush = new Pen(DunkelBett, szmm + 1.5f);
                    using var schwDash = new Pen(DunkelSchwelle, szmm) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
                    var ziel = gleise.Select(z => Punkte(z.x, z.z)).ToList();
                    // A failing polyline is skipped so that one bad line does not stop the whole
                    // drawing.
                    foreach (var seg in ziel) { try { g.DrawLines(schwBrush, seg); } catch { } }
                    foreach (var seg in ziel) { try { g.DrawLines(schwDash, seg); } catch { } }
                }

                // 2) Umriss, dann Fahrbahn oben
                var schmalZ = zuege.Where(z => !z.breit).Select(z => Punkte(z.x, z.z)).ToList();
                var breitZ = zuege.Where(z => z.breit).Select(z => Punkte(z.x, z.z)).ToList();

                using (var penR = Stift(DunkelRandNeben, u))
                    foreach (var seg in schmalZ)
                        try { g.DrawLines(penR, seg); } catch { }
                using (var penB = Stift(DunkelBahnNeben, pen))
                    foreach (var seg in schmalZ)
                        try { g.DrawLines(penB, seg); } catch { }

                using (var penRu = Stift(DunkelRandHaupt, iUmr))
                    foreach (var seg in breitZ)
                        try { g.DrawLines(penRu, seg); } catch { }
                using (var penBu = Stift(DunkelBahnHaupt, innen))
                    foreach (var seg in breitZ)
                        try { g.DrawLines(penBu, seg); } catch { }
        }
        catch { bmp.Dispose(); return null; }
        // The image is tagged "vektor" and gets the clipped frame that the drawing used.
        var rm = new Roadmap(bmp, x0, z0, x1, z1, "vektor", kachel);
        // If the network cannot be built, Netz stays null and the image is still returned.
        try { rm.Netz = NetzBauen(zuege, gleise, x0, z0, x1, z1, kachel); } catch { }
        return rm;

        // Maps world metres to pixels and flips z, because image rows grow downward. Example: z =
        // z0 lands at y = h. It captures x0, z0, sc and h, so those must be final before it is
        // called.
        PointF[] Punkte(double[] px, double[] pz)
        {
            var pkt = new PointF[px.Length];
            for (int i = 0; i < px.Length; i++)
                pkt[i] = new PointF((float)((px[i] - x0) * sc), (float)(h - (pz[i] - z0) * sc));
            return pkt;
        }

        // Round caps and joins let neighbouring segments overlap without gaps or spikes.
        static Pen Stift(Color farbe, float breite) =>
            new Pen(farbe, breite)
            {
                StartCap = System.Drawing.Drawing2D.LineCap.Round,
                EndCap = System.Drawing.Drawing2D.LineCap.Round,
                LineJoin = System.Drawing.Drawing2D.LineJoin.Round
            };
    }
    /// <summary>
    /// Returns the cached roadmap for a map name and builds it on the first request. The lock
    /// serialises both lookup and build, so a map is built only once per key.
    /// </summary>
    public static Roadmap Fuer(string kartenName)
    {
        if (string.IsNullOrWhiteSpace(kartenName)) return null;
        lock (_cache)
        {
            // Example: with OhneStrassen false and Modern true the key is "+m" plus the name.
            // Changing a flag builds a new entry and leaves the old ones in place.
            string key = (OhneStrassen ? "-" : "+") + (Modern ? "m" : "o") + kartenName;
            if (_cache.TryGetValue(key, out Roadmap r)) return r;
            // Vektorbild aus dem Fahrweg, Fallback auf das Roadmap-Bild.
            Roadmap roh = null;
            // Exceptions from either builder are swallowed, so a failed vector build still tries
            // the bitmap.
            try { roh = AusNetz(kartenName); } catch { }
            if (roh == null) { try { roh = Laden(kartenName); } catch { } }
            _cache[key] = roh;         // null wird auch gecacht (kein Neu-Parsen je Anzeige)
            return roh;
        }
    }

    /// <summary>
    /// Bitmap fallback: the frame is taken from the tile file names, and the image from
    /// whole.roadmap.bmp or from the tiles.
    /// </summary>
    private static Roadmap Laden(string kartenName)
    {
        string omsi = JalbeRo.PluginInstaller.FindOmsiDir();
        if (string.IsNullOrEmpty(omsi)) return null;
        string kartenOrdner = Fahrweg.KartenOrdner(omsi, kartenName);
        if (kartenOrdner.Length == 0) return null;
        string mapDir = System.IO.Path.Combine(kartenOrdner, "texture", "map");
        if (!System.IO.Directory.Exists(mapDir)) return null;
        // Rahmen aus den Kachelnamen tile_X_Y.map.roadmap.bmp
        int x0 = int.MaxValue, y0 = int.MaxValue, x1 = int.MinValue, y1 = int.MinValue;
        // The file pattern preselects names; the anchored regex then checks the full name and
        // captures signed tile indices.
        foreach (string f in System.IO.Directory.EnumerateFiles(mapDir, "tile_*.map.roadmap.bmp"))
        {
            var m = _kachel.Match(System.IO.Path.GetFileName(f));
            if (!m.Success) continue;
            // An index too large for int throws here; Fuer catches that and caches null.
            int gx = int.Parse(m.Groups[1].Value), gy = int.Parse(m.Groups[2].Value);
            if (gx < x0) x0 = gx;
            if (gy < y0) y0 = gy;
            if (gx > x1) x1 = gx;
            if (gy > y1) y1 = gy;
        }
        // No matching tile means no frame and no image.
        if (x0 == int.MaxValue) return null;
        // The prebuilt whole image is preferred; the tiles are used only when it is missing or
        // unreadable.
        Bitmap bildBig = GanzesBild(mapDir) ?? AusKacheln(mapDir, x0, y0, x1, y1);
        if (bildBig == null) return null;
        Bitmap bild = Verkleinern(bildBig);
        // Tile Y becomes world Z, and tiles are fixed at 300 m here, whereas AusNetz takes the
        // size from the Fahrweg.
        return new Roadmap(bild, x0 * 300d, y0 * 300d, (x1 + 1) * 300d, (y1 + 1) * 300d, "bild", 300d);
    }

    /// <summary>
    /// Fertig zusammengesetztes Roadmap-Bild "whole.roadmap.bmp", umgefärbt.
    /// </summary>
    private static Bitmap GanzesBild(string ordner)
    {
        // Returns null when the file is missing or cannot be decoded.
        string p = System.IO.Path.Combine(ordner, "whole.roadmap.bmp");
        if (!System.IO.File.Exists(p)) return null;
        try
        {
            // Reading the bytes first means the Bitmap does not keep the file itself open.
            var ms = new System.IO.MemoryStream(System.IO.File.ReadAllBytes(p));
            return Entstrassen(new Bitmap(ms));
        }
        catch { return null; }
    }

    /// <summary>
    /// Setzt die Kacheln tile_X_Y.map.roadmap.bmp (je 128 px) zu einem Bild zusammen;
    /// null, wenn keine Kachel gelesen werden konnte.
    /// </summary>
    private static Bitmap AusKacheln(string ordner, int gx0, int gy0, int gx1, int gy1)
    {
        // Grid size in tiles; each tile takes 128 × 128 px.
        int breite = gx1 - gx0 + 1;
        int hoehe = gy1 - gy0 + 1;
        Bitmap bmp;
        try { bmp = new Bitmap(breite * 128, hoehe * 128); }
        catch { return null; }
        using var g = Graphics.FromImage(bmp);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        bool gezeichnet = false;
        foreach (string f in System.IO.Directory.EnumerateFiles(ordner, "tile_*.map.roadmap.bmp"))
        {
            var m = _kachel.Match(System.IO.Path.GetFileName(f));
            if (!m.Success) continue;
            int gx = int.Parse(m.Groups[1].Value), gy = int.Parse(m.Groups[2].Value);
            try
            {
                var ms = new System.IO.MemoryStream(System.IO.File.ReadAllBytes(f));
                using Bitmap kachel = Entstrassen(new Bitmap(ms));
                // Rows are flipped so the highest Y index sits at the top. Example: gy0 = 0 and
                // gy1 = 3 put gy = 3 at y = 0 and gy = 0 at y = 384.
                g.DrawImage(kachel, new Rectangle((gx - gx0) * 128, (gy1 - gy) * 128, 128, 128));
                gezeichnet = true;
            }
            catch { }
        }
        // Returns null if no tile could be drawn, so the blank canvas is not used.
        if (!gezeichnet) { bmp.Dispose(); return null; }
        return bmp;
    }

    /// <summary>Bilder breiter als MaxBreite werden seitentreu auf MaxBreite verkleinert.</summary>
    private static Bitmap Verkleinern(Bitmap b)
    {
        // Returns the input itself when it is narrow enough; otherwise it returns a new bitmap and
        // disposes the input. Example: 3840 × 2560 becomes 1800 × 1200.
        if (b.Width <= MaxBreite) return b;
        int hoehe = (int)System.Math.Round(b.Height * (double)MaxBreite / b.Width);
        var klein = new Bitmap(MaxBreite, hoehe);
        using (var g = Graphics.FromImage(klein))
        {
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(b, new Rectangle(0, 0, MaxBreite, hoehe));
        }
        b.Dispose();
        return klein;
    }

    /// <summary>
    /// Färbt ein Roadmap-Bild um: mit OhneStrassen werden die Straßenfarben
    /// zum Grund, mit Modern werden bekannte Farben auf die Palette gesetzt.
    /// </summary>
    private static Bitmap Entstrassen(Bitmap roh)
    {
        // With both flags off the input comes back unchanged; otherwise a 24-bit copy is returned
        // and the input is disposed.
        if (!OhneStrassen && !Modern) return roh;
        Bitmap bmp;
        try
        {
            bmp = new Bitmap(roh.Width, roh.Height, PixelFormat.Format24bppRgb);
            using var g = Graphics.FromImage(bmp);
            // Nearest-neighbour with half-pixel offset copies the pixels one to one, without
            // blending, so the exact colour matches below still hit.
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            g.DrawImage(roh, new Rectangle(0, 0, roh.Width, roh.Height));
        }
        catch { return roh; }
        roh.Dispose();
        var rect = new Rectangle(0, 0, bmp.Width, bmp.Height);
        BitmapData data = null;
        try
        {
            data = bmp.LockBits(rect, ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            int stride = data.Stride, hh = bmp.Height, ww = bmp.Width;
            // Stride may include padding at the end of a row; the loops only touch the first ww ×
            // 3 bytes of each row.
            var rgb = new byte[stride * hh];
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, rgb, 0, rgb.Length);
            // Roadmap-Grund = häufigste Pixelfarbe
            var zaehl = new Dictionary<int, int>();
            for (int y = 0; y < hh; y++)
            {
                int row = y * stride;
                for (int x = 0; x < ww; x++)
                {
                    int k = row + x * 3;
                    // 24-bit pixels are stored as B, G, R; the key packs them as 0xRRGGBB.
                    int key = (rgb[k + 2] << 16) | (rgb[k + 1] << 8) | rgb[k];
                    zaehl[key] = zaehl.TryGetValue(key, out var z) ? z + 1 : 1;
                }
            }
            // The most frequent colour is taken as the ground; light grey 230,230,230 is used only
            // if no pixel was counted. On a tie, whichever count the dictionary yields first
            // stays.
            int groesster = 0x00E6E6E6, best = -1;
            foreach (var kv in zaehl)
                if (kv.Value > best) { best = kv.Value; groesster = kv.Key; }
            byte gR = (byte)(groesster >> 16), gG = (byte)(groesster >> 8), gB = (byte)groesster;
            // Street pixels get the ground colour, or its palette replacement when Modern is on.
            byte ziel = gR, zielG = gG, zielB = gB;
            // Straßen bekommen die Grundfarbe, mit Modern die umgefärbte.
            if (Modern)
                foreach (var p in Palette)
                    if (gR == p.ar && gG == p.ag && gB == p.ab) { ziel = p.br; zielG = p.bg; zielB = p.bb; break; }
            for (int y = 0; y < hh; y++)
            {
                int row = y * stride;
                for (int x = 0; x < ww; x++)
                {
                    int k = row + x * 3;
                    byte b0 = rgb[k], b1 = rgb[k + 1], b2 = rgb[k + 2];
                    bool isStreet = false;
                    // Street colours are tested only with OhneStrassen; with Modern alone, streets
                    // are recoloured through the palette like any other pixel.
                    if (OhneStrassen)
                        foreach (var s in StrassenFarben)
                            if (b2 == s.r && b1 == s.g && b0 == s.b) { isStreet = true; break; }
                    // Pixels that match neither list keep their colour.
                    if (isStreet)
                    {
                        rgb[k] = zielB; rgb[k + 1] = zielG; rgb[k + 2] = ziel;
                    }
                    else if (Modern)
                        foreach (var p in Palette)
                            if (b2 == p.ar && b1 == p.ag && b0 == p.ab)
                            { rgb[k] = p.bb; rgb[k + 1] = p.bg; rgb[k + 2] = p.br; break; }
                }
            }
            // Writes the recoloured bytes back into the locked bitmap.
            System.Runtime.InteropServices.Marshal.Copy(rgb, 0, data.Scan0, rgb.Length);
        }
        catch
        {
            // Umfärben ist eine Zugabe, nicht Pflicht: bei Fehler bleibt das
            // unveränderte Bild, die Sperre wird unten frei gemacht
        }
        finally
        {
            // Unlocking in finally releases the lock after success and after failure.
            if (data != null) try { bmp.UnlockBits(data); } catch { }
        }
        return bmp;
    }

    // Straßenfarben (rot, grün, blau) im Roadmap-Bild.
    private static readonly (byte r, byte g, byte b)[] StrassenFarben = new[]
    {
        ((byte)255, (byte)255, (byte)255),
        ((byte)180, (byte)180, (byte)180),
        ((byte)128, (byte)128, (byte)128),
    };
    // Umfärbung: alte Farbe (ar, ag, ab) → neue Farbe (br, bg, bb).
    private static readonly (byte ar, byte ag, byte ab, byte br, byte bg, byte bb)[] Palette = new[]
    {
        ((byte)230, (byte)230, (byte)230, (byte)245, (byte)246, (byte)248),   // Grund
        ((byte)255, (byte)255, (byte)255, (byte)255, (byte)255, (byte)255),
        ((byte)180, (byte)180, (byte)180, (byte)211, (byte)216, (byte)224),
        ((byte)128, (byte)128, (byte)128, (byte)192, (byte)199, (byte)209),
        ((byte)103, (byte)188, (byte)137, (byte)198, (byte)226, (byte)205),
        ((byte)170, (byte)198, (byte)232, (byte)200, (byte)223, (byte)240),
    };

    /// <summary>
    /// Ohne Straßen: die Straßenfarben des Roadmap-Bilds werden zum Grund.
    /// </summary>
    public static bool OhneStrassen { get; set; }
    /// <summary>
    /// Modern is on by default; together with OhneStrassen it controls Entstrassen and also forms
    /// part of the cache key.
    /// </summary>
    public static bool Modern { get; set; } = true;
    /// <summary>
    /// Same colour as the palette's new ground colour, 245,246,248.
    /// </summary>
    public static Color Grundton => Color.FromArgb(245, 246, 248);   // Roadmap-Bodenplatte der Anzeige

    /// <summary>Farben der Netz-Anzeige: heller Grund, Rand, Bahn.</summary>
    public static Color NaviGrund => Color.FromArgb(228, 236, 224);
    public static Color NaviRand => Color.FromArgb(150, 158, 168);
    public static Color NaviBahn => Color.White;

    /// <summary>
    /// Farben des Vektorbilds: dunkler Grund, Rand und Bahn je Neben- und
    /// Hauptweg, Schienenbett und Schwellen.
    /// </summary>
    public static Color DunkelGrund => Color.FromArgb(22, 29, 40);
    public static Color DunkelRandNeben => Color.FromArgb(36, 45, 58);
    public static Color DunkelBahnNeben => Color.FromArgb(96, 108, 128);
    public static Color DunkelRandHaupt => Color.FromArgb(50, 60, 76);
    public static Color DunkelBahnHaupt => Color.FromArgb(156, 168, 188);
    public static Color DunkelBett => Color.FromArgb(44, 52, 64);
    public static Color DunkelSchwelle => Color.FromArgb(86, 96, 112);

    /// <summary>
    /// Map names are compared ignoring case, so "Name" and "name" share an entry. Values may be
    /// null, and all access goes through the lock in Fuer.
    /// </summary>
    private static readonly Dictionary<string, Roadmap> _cache =
        new Dictionary<string, Roadmap>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Accepts negative tile indices, for example tile_-1_2.map.roadmap.bmp.
    /// </summary>
    private static readonly Regex _kachel = new Regex(
        @"^tile_(-?\d+)_(-?\d+)\.map\.roadmap\.bmp$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>float-Koordinatenarrays → double[].</summary>
    internal static (double[] x, double[] z) AlsDouble(float[] xs, float[] zs)
    {
        // zs must be at least as long as xs; only the first xs.Length values are copied.
        var x = new double[xs.Length];
        var z = new double[xs.Length];
        for (int i = 0; i < xs.Length; i++) { x[i] = xs[i]; z[i] = zs[i]; }
        return (x, z);
    }

    /// <summary>
    /// The Roadmap takes ownership of the bitmap and releases it in Dispose.
    /// </summary>
    private Roadmap(Bitmap bild, double x0, double z0, double x1, double z1,
                    string quelle = "bild", double kachel = 300)
    {
        Bild = bild; X0 = x0; Z0 = z0; X1 = x1; Z1 = z1; Quelle = quelle; Kachel = kachel;
    }

    public Bitmap Bild { get; }
    public string Quelle { get; }
    public double X0 { get; }     // Weltkoordinaten des Bildrahmens
    public double Z0 { get; }
    public double X1 { get; }
    public double Z1 { get; }
    /// <summary>
    /// In Laden this is always 300; in AusNetz it is the Fahrweg's tile size.
    /// </summary>
    public double Kachel { get; }   // Welt-Meter je Kachel

    /// <summary>
    /// Fuer hands out the cached instance itself, so the bitmap is shared by every caller that uses
    /// the same key.
    /// </summary>
    public void Dispose() => Bild.Dispose();
}
