using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace JalbeRo;

/// <summary>
/// Zeichnet die Roadmap-Miniaturen einer Karte selbst, aus ihren eigenen
/// Splines und in OMSIs Weltkoordinaten, und legt sie als
/// tile_N_N.map.roadmap.bmp unter texture/map/ ab.
/// </summary>
public static class RoadmapBauen
{
    /// Breite und Höhe eines Bildes in Pixeln.
    /// [EN] 256 px per tile.
    private const int Kante = 256;
    /// [EN] An asphalted lane is about 3.2 m wide.
    private const double SpurBreite = 3.2;

    /// [EN] Light grey ground, white lanes, a darker grey rim around them.
    private static readonly Color Grund = Color.FromArgb(230, 230, 230);
    private static readonly Color Fahrbahn = Color.FromArgb(255, 255, 255);
    private static readonly Color Rand = Color.FromArgb(180, 180, 180);

    /// <summary>Der Aufruf. Gibt den Prozesscode zurück.</summary>
    public static int Laufen(string[] args)
    {
        var karte = args.Length > 0 ? args[0] : "";
        // Without a second argument the OMSI root is looked up. It may come back null or empty,
        // which the check below catches.
        var omsi = args.Length > 1 ? args[1] : PluginInstaller.FindOmsiDir();
        Console.WriteLine("Roadmap selbst erzeugen");
        Console.WriteLine();
        // An empty first argument also ends here, so Directory.Exists is never asked about an
        // empty path.
        if (karte.Length == 0 || !Directory.Exists(karte))
        {
            Console.WriteLine("Aufruf: JalbeRo.exe --roadmap-bauen <Kartenordner> " +
                              "[OMSI-Wurzel]");
            Console.WriteLine("Der Kartenordner ist der mit global.cfg und den tile_*.map darin.");
            return 1;
        }
        if (string.IsNullOrEmpty(omsi) || !Directory.Exists(omsi))
        {
            Console.WriteLine("OMSI nicht gefunden - die Splines und Objekte liegen dort.");
            Console.WriteLine("Gib die Wurzel als zweites an.");
            return 1;
        }
        Console.WriteLine("  Karte : " + karte);
        Console.WriteLine("  OMSI  : " + omsi);
        Console.WriteLine();

        var kacheln = Fahrweg.Kacheln(karte);
        if (kacheln.Count == 0)
        {
            Console.WriteLine("Keine Kacheln gefunden - ist das ein Kartenordner?");
            return 1;
        }
        var weg = Fahrweg.AusOrdner(karte, omsi);
        if (weg == null)
        {
            Console.WriteLine("Das Netz liess sich nicht lesen.");
            return 1;
        }
        Console.WriteLine($"  {kacheln.Count} Kacheln, {weg.StueckZahl} Fahrbahnstuecke, " +
                          $"{weg.KnotenZahl} Knoten");
        if (weg.DateienFehlen > 0)
            Console.WriteLine($"  {weg.DateienFehlen} Dateien fehlten (Splines/Objekte nicht installiert)");
        Console.WriteLine();
        if (weg.StueckZahl == 0)
        {
            // Ohne Splines kein Strassennetz - dann malen wir nichts, statt
            // leere Bilder zu schreiben.
            Console.WriteLine("Kein einziges befahrbares Stueck - ohne die Splines dieser Karte");
            Console.WriteLine("laesst sich nichts zeichnen. Installiere sie und versuch es noch einmal.");
            return 1;
        }

        // Dorthin, wo OMSI es erwartet.
        var bilder = Path.Combine(karte, "texture", "map");
        try { Directory.CreateDirectory(bilder); }
        catch (Exception e) { Console.WriteLine("Zielordner: " + e.Message); return 1; }

        int geschrieben = 0, ohneStrasse = 0;
        foreach (var (_, gx, gy) in kacheln)
        {
            // The bitmap is disposed even when the tile is skipped, because the using covers the
            // continue as well.
            using var bild = KachelMalen(weg, gx, gy, out var etwas);
            // Tiles without any road are not written at all, so an existing file for such a tile
            // stays untouched.
            if (!etwas) { ohneStrasse++; continue; }
            var datei = Path.Combine(bilder, $"tile_{gx}_{gy}.map.roadmap.bmp");
            try { bild.Save(datei, ImageFormat.Bmp); geschrieben++; }
            catch (Exception e) { Console.WriteLine($"  {Path.GetFileName(datei)}: {e.Message}"); }
        }
        Console.WriteLine($"{geschrieben} Kacheln geschrieben, {ohneStrasse} ohne eine Strasse " +
                          "(uebersprungen).");
        Console.WriteLine("Sie liegen in " + bilder);
        // Exit code 0 only if at least one tile was saved. Failed saves are printed but do not
        // stop the loop.
        return geschrieben > 0 ? 0 : 1;
    }

    /// <summary>Eine Kachel: die weissen Strassenzeilen auf grauem Grund.
    /// [EN] Clipped at the tile edge - neighbouring tiles draw their own part
    /// of the same road.</summary>
    private static Bitmap KachelMalen(Fahrweg w, int gx, int gy, out bool wasDrin)
    {
        var bild = new Bitmap(Kante, Kante, PixelFormat.Format32bppArgb);
        wasDrin = false;
        using var g = Graphics.FromImage(bild);
        g.Clear(Grund);
        g.SmoothingMode = SmoothingMode.AntiAlias;

        double ox = gx * w.KachelGroesse, oz = gy * w.KachelGroesse;
        // Metres → pixels. Y nach unten, in OMSIs Bilder.
        double fak = Kante / w.KachelGroesse;
        var dicke = (float)(SpurBreite * fak);
        using var rand = new Pen(Rand, dicke + (float)(1.6 * fak)) { StartCap = LineCap.Round, EndCap = LineCap.Round,
            LineJoin = LineJoin.Round };
        using var strasse = new Pen(Fahrbahn, dicke) { StartCap = LineCap.Round, EndCap = LineCap.Round,
            LineJoin = LineJoin.Round };

        // Die Stuecke sind schon in Metern; nur noch verschieben und herunterrechnen.
        var linien = new List<PointF[]>();
        for (int i = 0; i < w.StueckZahl; i++)
        {
            // Stuecke mit weniger als zwei Punkten ergeben keine Linie.
            var s = w.StueckHolen(i);
            if (s.X.Length < 2) continue;
            // Bounding box of the piece in world metres: n and osten are the X extremes, s2 and w2
            // the Z extremes. It is only used for the cheap reject test below.
            double n = double.MaxValue, osten = double.MinValue, s2 = double.MaxValue, w2 = double.MinValue;
            for (int j = 0; j < s.X.Length; j++)
            {
                if (s.X[j] < n) n = s.X[j];
                if (s.X[j] > osten) osten = s.X[j];
                if (s.Z[j] < s2) s2 = s.Z[j];
                if (s.Z[j] > w2) w2 = s.Z[j];
            }
            // A piece is skipped only if its bounding box misses the tile plus a 20 m margin.
            // Pieces just outside the edge are still drawn, so their round caps and rim reach into
            // this tile and the road joins up with the neighbouring tile.
            if (osten < ox - 20 || n > ox + w.KachelGroesse + 20 ||
                w2 < oz - 20 || s2 > oz + w.KachelGroesse + 20) continue;
            var punkte = new PointF[s.X.Length];
            for (int j = 0; j < s.X.Length; j++)
                punkte[j] = new PointF((float)((s.X[j] - ox) * fak),
                                       (float)(Kante - (s.Z[j] - oz) * fak));
            linien.Add(punkte);
        }
        if (linien.Count == 0) return bild;
        wasDrin = true;

        // Erst die breiten grauen Linien, dann die Fahrbahn obenauf — sonst
        // schaute je ein grauer Saum unter der Kante durch.
        foreach (var p in linien) { try { g.DrawLines(rand, p); } catch { } }
        foreach (var p in linien) { try { g.DrawLines(strasse, p); } catch { } }
        return bild;
    }
}

/// <summary>Misst das eigene Zeichenwerk gegen die Welt — Selbsttest.
///
/// [EN] Runs the roadmap generator over an installed map and checks that the
/// picture agrees with the world on the same metres.</summary>
public static class RoadmapProbe
{
    /// <summary>Eine Karte, eine Prüfung — der Aufruf dahinter.</summary>
    public static int Laufen(string[] args)
    {
        int schlecht = 0;
        Console.WriteLine("Kartenhintergrund aus Splines und Objektpfaden - Selbsttest");
        Console.WriteLine();

        // Eine installierte Karte zum Nachmessen. Ohne OMSI am Rechner gibt
        // es nichts zu prüfen, und das ist kein Fehler.
        string omsi = "";
        try { omsi = PluginInstaller.FindOmsiDir(); } catch { }
        if (string.IsNullOrEmpty(omsi) || !Directory.Exists(Path.Combine(omsi, "maps")))
        {
            Console.WriteLine("  (kein OMSI auf diesem Rechner - nichts zu zeichnen, nichts zu pruefen)");
            Console.WriteLine("Bestanden.");
            return 0;
        }

        // Die installierte Karte mit den wenigsten Kacheln, auf Wunsch die genannte.
        string karte = args.Length > 0 ? args[0] : "";
        if (karte.Length == 0)
            karte = Directory.EnumerateDirectories(Path.Combine(omsi, "maps"))
                .Where(d => File.Exists(Path.Combine(d, "global.cfg")))
                .Select(d => (k: Path.GetFileName(d), n: Fahrweg.Kacheln(d).Count))
                .Where(k => k.n > 0).OrderBy(k => k.n).Select(k => k.k).FirstOrDefault() ?? "";
        if (karte.Length == 0)
        {
            Console.WriteLine("  (keine Karte mit Kacheln installiert)");
            Console.WriteLine("Bestanden.");
            return 0;
        }
        Console.WriteLine("  Karte: " + karte);

        var sw = Stopwatch.StartNew();
        Roadmap? bild = null;
        try { bild = Roadmap.AusNetz(karte); } catch (Exception e) { Console.WriteLine("  Ausnahme: " + e.Message); }
        Console.WriteLine($"  gezeichnet in {sw.ElapsedMilliseconds} ms");

        // Kam kein einziges Stück, gibt es nichts zu zeichnen und auch
        // nichts zu messen.
        var w = Fahrweg.Fuer(karte);
        if (w == null || w.StueckZahl == 0)
        {
            // With no pieces the expected outcome is that no vector image was built at all; a
            // non-null image here counts as a failure.
            Agh(bild == null, "ohne Wegstuecke kein Vektorbild (Rueckfall bleibt OMSIs Bild)", ref schlecht);
            Console.WriteLine(schlecht == 0 ? "Bestanden." : $"DURCHGEFALLEN: {schlecht} Faelle.");
            return schlecht != 0 ? 1 : 0;
        }
        Console.WriteLine($"  {w.StueckZahl} Wegstuecke, {w.DateienFehlen} Dateien fehlen, " +
                          $"Kachel {w.KachelGroesse:F1} m");
        // Accepted tile sizes run from 299.9 m (the default 300 m less rounding) up to 420 m for
        // maps with their own world coordinates.
        Agh(w.KachelGroesse >= 299.9 && w.KachelGroesse <= 420,
            $"Kachelgroesse plausibel ({w.KachelGroesse:F1} m)", ref schlecht);
        Console.WriteLine("  Chrono: " + (w.ChronoStand.Length > 0 ? w.ChronoStand : "(kein gueltiger Stand)"));

        if (w.ChronoStand.Length > 0)
        {
            // Dasselbe Netz noch einmal vor jedem Chrono-Stand lesen und
            // vergleichen.
            int alt = Fahrweg.ChronoDatum;
            // ChronoDatum is static state that Fahrweg reads while loading. It is changed only
            // around this one AusOrdner call and set back straight after, so the later
            // measurements see the real date again.
            Fahrweg.ChronoDatum = 19000102; // ein Datum, das keine Cfg trägt
            var ohne = Fahrweg.AusOrdner(Fahrweg.KartenOrdner(PluginInstaller.FindOmsiDir(), karte),
                                         PluginInstaller.FindOmsiDir());
            Fahrweg.ChronoDatum = alt;
            // A null result counts as 0 pieces, so the growth printed next is then the full piece
            // count.
            int zuvor = ohne?.StueckZahl ?? 0;
            Console.WriteLine($"  ohne Chrono {zuvor} Wegstuecke, mit {w.StueckZahl} (+{w.StueckZahl - zuvor})");
            Agh(ohne != null && ohne.ChronoStand.Length == 0,
                "vor jedem Stand liest das Netz keinen Chrono-Ordner", ref schlecht);
            // Chrono folders may only add or replace pieces. A smaller network with a Chrono state
            // counts as a failure.
            Agh(w.StueckZahl >= zuvor, "mit Chrono-Stand wird das Netz nicht kleiner", ref schlecht);
        }
        // Bekannte Kachelgroessen einzelner Karten.
        if (karte.Equals("HB62_Bremen", StringComparison.OrdinalIgnoreCase))
            Agh(Math.Abs(w.KachelGroesse - 367.1) < 1.0,
                "HB62_Bremen: 367,1 m gemessen (Weltkoordinaten)", ref schlecht);
        else if (karte.StartsWith("HB_2026", StringComparison.OrdinalIgnoreCase))
            Agh(w.KachelGroesse == 300.0, "Bremen-Nord 2026: ohne [worldcoordinates] genau 300 m", ref schlecht);

        Agh(bild != null, "ein Bild ist entstanden", ref schlecht);
        // Every check below reads the image, so the run stops here with failure.
        if (bild == null) return 1;

        // Die Grenzen müssen ein Rechteck ergeben, und das Bild muss im
        // selben Format stehen — sonst saessen die Busse schief.
        Agh(bild.Quelle == "vektor", "Quelle ist 'vektor' (" + bild.Quelle + ")", ref schlecht);
        Agh(bild.Bild.Width <= 2400 && bild.Bild.Height <= 2400 && bild.Bild.Width >= 16 &&
            bild.Bild.Height >= 16,
            $"Groesse {bild.Bild.Width}x{bild.Bild.Height} liegt zwischen 16 und 2400",
            ref schlecht);
        Agh(bild.X1 > bild.X0 && bild.Z1 > bild.Z0,
            $"Grenzen ergeben ein Rechteck ({bild.X0:F2}..{bild.X1:F2} / {bild.Z0:F2}..{bild.Z1:F2})",
            ref schlecht);
        // Das wichtigste: dasselbe Format wie das Kartenbild, denn der
        // Browser legt es über dasselbe Rechteck. Weicht es ab, schauen die
        // Busse daneben.
        double seitenverhBild = (double)bild.Bild.Width / bild.Bild.Height;
        double seitenverhWelt = (bild.X1 - bild.X0) / (bild.Z1 - bild.Z0);
        // Image and world rectangle must agree in aspect ratio to within 0.02. For example,
        // 2000x1000 px needs a world span ratio between 1.98 and 2.02, because the browser
        // stretches the image over that rectangle.
        Agh(Math.Abs(seitenverhBild - seitenverhWelt) < 0.02,
            $"Seitenverhaeltnis Bild {seitenverhBild:F3} = Welt {seitenverhWelt:F3} " +
            "(sonst saessen die Busse daneben)", ref schlecht);

        // Strassen auf dunklem Grund, und sie liegen dort, wo ein Stück in
        // Weltkoordinaten liegt.
        long weiss = 0, pixel = (long)bild.Bild.Width * bild.Bild.Height;
        // The top-left pixel is taken as the background colour. This assumes the corner holds no
        // road.
        var grund = bild.Bild.GetPixel(0, 0);
        Agh(Math.Abs(grund.R - Roadmap.DunkelGrund.R) + Math.Abs(grund.G - Roadmap.DunkelGrund.G) +
            Math.Abs(grund.B - Roadmap.DunkelGrund.B) < 6,
            "Grund im dunklen Navi-Ton", ref schlecht);
        // Sampling step chosen so that roughly 200,000 pixels are read. For 2000x2000 = 4,000,000
        // px the step is (int)√20 = 4, which gives 500 × 500 = 250,000 samples. Small images use
        // step 1.
        int sprung = Math.Max(1, (int)Math.Sqrt(pixel / 200000.0));
        long abgetastet = 0;
        for (int y = 0; y < bild.Bild.Height; y += sprung)
            for (int x = 0; x < bild.Bild.Width; x += sprung)
            {
                abgetastet++;
                var f = bild.Bild.GetPixel(x, y);
                // A sum of channel differences above 12 counts as "not background". This tolerates
                // anti-aliasing noise near the ground colour.
                if (Math.Abs(f.R - grund.R) + Math.Abs(f.G - grund.G) + Math.Abs(f.B - grund.B) > 12)
                    weiss++;
            }
        // At least 1 in 1000 sampled points must differ from the ground, which is 0.1 %.
        Agh(weiss * 1000 >= abgetastet,
            $"Strassen sichtbar ({weiss * 100.0 / abgetastet:F1} % der Punkte)", ref schlecht);

        // Takes the middle piece and its middle point as one spot check of the world-to-pixel
        // mapping. It uses the same scale for X and Z, which relies on the aspect check above.
        var st = w.StueckHolen(w.StueckZahl / 2);
        int mitte = st.X.Length / 2;
        double skala = bild.Bild.Width / (bild.X1 - bild.X0);
        int px = (int)((st.X[mitte] - bild.X0) * skala);
        int py = (int)(bild.Bild.Height - (st.Z[mitte] - bild.Z0) * skala);   // im Bild ist Norden oben
        bool driedruf = false;
        // A 5x5 window (±2 px) absorbs truncation in the (int) casts and thin anti-aliased lines.
        // Pixels outside the image are skipped.
        for (int dy = -2; dy <= 2 && !driedruf; dy++)
            for (int dx = -2; dx <= 2 && !driedruf; dx++)
            {
                int x = px + dx, y = py + dy;
                if (x < 0 || y < 0 || x >= bild.Bild.Width || y >= bild.Bild.Height) continue;
                var f = bild.Bild.GetPixel(x, y);
                if (Math.Abs(f.R - grund.R) + Math.Abs(f.G - grund.G) + Math.Abs(f.B - grund.B) > 12)
                    driedruf = true;
            }
        Agh(driedruf, $"ein Wegstueck liegt im Bild dort, wo die Welt es sagt ({px},{py})", ref schlecht);

        Agh(Math.Abs(bild.Kachel - w.KachelGroesse) < 1e-6,
            $"das Bild nennt seine Kachelgroesse ({bild.Kachel:F6} m)", ref schlecht);

        // Die Höchstgeschwindigkeit. Das Netz sagt zu jedem Stück, was dort
        // gilt.
        Console.WriteLine($"  {w.TempoRegeln} Wegstuecke mit Tempo-Regel");
        if (karte.Equals("HB62_Bremen", StringComparison.OrdinalIgnoreCase) ||
            karte.StartsWith("HB_202", StringComparison.OrdinalIgnoreCase))
            Agh(w.TempoRegeln > 50, $"Tempo-Regeln gelesen ({w.TempoRegeln})", ref schlecht);
        // In der Mitte eines Stücks mit Regel muss TempoAn genau diese Regel
        // liefern.
        int probiert = 0, passt = 0;
        // At most 200 pieces with a rule are tried, which keeps the run short on large maps.
        for (int i = 0; i < w.StueckZahl && probiert < 200; i++)
        {
            int t = w.TempoVon(i);
            if (t <= 0) continue;
            var st3 = w.StueckHolen(i);
            int m3 = st3.X.Length / 2;
            // Heading at the middle point from its two neighbours. The indices are clamped so that
            // pieces with one or two points do not read past either end.
            double w2 = Math.Atan2(st3.Z[m3 + 1 < st3.X.Length ? m3 + 1 : m3] - st3.Z[m3 - 1 >= 0 ? m3 - 1 : m3],
                                   st3.X[m3 + 1 < st3.X.Length ? m3 + 1 : m3] - st3.X[m3 - 1 >= 0 ? m3 - 1 : m3]);
            probiert++;
            if (w.TempoAn(st3.X[m3], st3.Z[m3], w2, true) == t) passt++;
        }
        if (probiert > 0)
            Agh(passt * 10 >= probiert * 9,
                $"auf einem Stueck mit Regel liest TempoAn die Regel ({passt} von {probiert})", ref schlecht);

        string datei = args.Length > 1 ? args[1]
            : Path.Combine(Path.GetTempPath(), "roadmap-probe-" + karte.Replace(' ', '_') + ".png");
        try { bild.Bild.Save(datei, ImageFormat.Png); Console.WriteLine("  Bild: " + datei); }
        catch (Exception e) { Agh(false, "Bild speichern: " + e.Message, ref schlecht); }

        // Das Netz als Linien - der Browser malt die Strecke selbst.
        Agh((bild.Netz is { Length: > 0 }), "das Netz als Linien liegt bei", ref schlecht);
        var netz = bild.Netz;
        if (netz is { Length: > 0 })
        {
            // Roh plus gepackt, wie es verschickt wird.
            string json = Path.ChangeExtension(datei, ".netz.json");
            File.WriteAllBytes(json, netz);
            long gepackt;
            using (var haerten = new MemoryStream())
            {
                using (var co = new System.IO.Compression.GZipStream(
                    haerten, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
                    co.Write(netz, 0, netz.Length);
                // The length is read only after the GZipStream is disposed, because disposing
                // flushes the last compressed block. leaveOpen keeps the MemoryStream usable for
                // this.
                gepackt = haerten.Length;
            }
            try
            {
                using var doc = JsonDocument.Parse(netz);
                var kern = doc.RootElement;
                int linien = 0;
                long knoten = 0;
                foreach (var art in new[] { "n", "h", "g" })
                    foreach (var zug in kern.GetProperty(art).EnumerateArray())
                    { linien++; knoten += zug.GetArrayLength() / 2; }
                Console.WriteLine($"  Netz: {linien} Linien, {knoten} Punkte, {netz.Length / 1024} kB, " +
                                  $"gepackt {gepackt / 1024} kB -> {json}");
                // Only x0 and z1 are compared; they are the frame corners the browser anchors the
                // lines to.
                Agh(Math.Abs(kern.GetProperty("x0").GetDouble() - bild.X0) < 0.001 &&
                    Math.Abs(kern.GetProperty("z1").GetDouble() - bild.Z1) < 0.001,
                    "das Netz liegt im selben Rahmen wie das Bild", ref schlecht);
                // Gepackt muss das Netz unter 4 MB bleiben.
                Agh(gepackt <= 4 * 1024 * 1024, "gepackt passt es unter die Grenze von 4 MB", ref schlecht);
            }
            catch (Exception e)
            {
                Agh(false, "Netz ist kein gueltiges JSON: " + e.Message, ref schlecht);
            }
        }

        // Das Ausdünnen verlangt Fehler-Toleranz — bei einer fast geraden
        // Strecke muessen die inneren Punkte fallen.
        var aus = Roadmap.Ausduennen(new double[] { 0, 1, 2, 3, 4 }, new double[] { 0, 0, 0.1, 0, 0 }, 0.25);
        // The middle point deviates only 0.1, which is below the 0.25 tolerance, so only the two
        // ends remain.
        Agh(aus.Count == 2, $"eine fast gerade Linie behaelt nur ihre Enden ({aus.Count} Punkte)", ref schlecht);
        var knick = Roadmap.Ausduennen(new double[] { 0, 5, 10 }, new double[] { 0, 5, 0 }, 0.25);
        // A 5 m deviation far exceeds the tolerance, so the corner point must survive.
        Agh(knick.Count == 3, "ein Knick bleibt erhalten", ref schlecht);

        Console.WriteLine(schlecht == 0 ? "Bestanden." : $"DURCHGEFALLEN: {schlecht} Faelle.");
        return schlecht != 0 ? 1 : 0;
    }

    /// <summary>[EN] Prints one check and counts it when it failed.</summary>
    private static void Agh(bool ok, string was, ref int schlecht)
    {
        // Every failed check raises the count by one. The final exit code is 1 whenever it is
        // non-zero.
        if (!ok) schlecht++;
        Console.WriteLine((ok ? "  ok      " : "  FEHLER  ") + was);
    }
}

/// <summary>Schickt den Kartenhintergrund und die Haltestellen an den Server.
///
/// Was schon da ist, wird nicht ersetzt, ausser durch ein neueres Vektorbild.
/// [EN] Only one upload per map name per process (_erledigt).
/// </summary>
public static class RoadmapSenden
{
    /// <summary>
    /// Map names are compared case-insensitively. An entry is never removed, so even a failed
    /// upload is not retried until the process restarts.
    /// </summary>
    private static readonly HashSet<string> _erledigt = new(StringComparer.OrdinalIgnoreCase);
    private static readonly object _tor = new();
    /// <summary>
    /// One shared client for all uploads. The 120 s timeout covers large Base64 bodies on slow
    /// links.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(120) };

    /// <summary>Der Befund für die Meldezeile. Null schweigt.</summary>
    public static Action<string>? Melden;

    /// <summary>[EN] Server answer on whether it already holds a roadmap.</summary>
    private sealed class KenntAntwort
    {
        public bool kennt { get; set; }
        public string? quelle { get; set; }
        public string kern { get; set; } = "";
        public int stil { get; set; }
    }

    /// <summary>Einmal anstossen — die Arbeit geschieht im Hintergrund.
    /// [EN] Roadmap and stops run in parallel.</summary>
    public static void Anstossen(string kartenOrdner, string mpkey)
    {
        if (string.IsNullOrWhiteSpace(kartenOrdner) || string.IsNullOrWhiteSpace(mpkey))
            return;
        lock (_tor)
        {
            // Add returns false for a name already present. Under the lock, only the first call
            // per map starts the work, even when several threads call at once.
            if (!_erledigt.Add(kartenOrdner)) return;
        }
        // Fire-and-forget: both tasks catch their own exceptions and report only through Melden,
        // so nothing escapes unobserved.
        _ = Task.Run(() => LaufenAsync(kartenOrdner, mpkey));
        _ = Task.Run(() => HalteLaufenAsync(kartenOrdner, mpkey));
    }

    /// <summary>[EN] Server answer on whether it already holds the stops.</summary>
    private sealed class KenntHalte
    {
        public bool kennt { get; set; }
        public string karte { get; set; } = "";
    }

    /// <summary>Die Haltestellen, einmal je Karte im selben Lauf.</summary>
    private static async Task HalteLaufenAsync(string karte, string key)
    {
        try
        {
            string basis = Backend.BaseUrl;
            try
            {
                var k = await _http.GetFromJsonAsync<KenntHalte>(
                    $"{basis}/halte/kennt?karte={Uri.EscapeDataString(karte)}");
                // An unreadable answer is treated like "already known": nothing is sent.
                if (k == null || k.kennt) return; // da — nie überschreiben
            }
            catch { return; } // kein Netz - der nächste Start versucht es erneut

            // Das Bauen dauert bei einer grossen Karte Sekunden — daher im
            // Hintergrund.
            string ordner = Fahrweg.KartenOrdner(PluginInstaller.FindOmsiDir(), karte);
            // An empty folder means the map could not be located locally.
            if (ordner.Length == 0) return; // kein OMSI hier - woher sollte es kommen
            var (skelett, hinweis) = await Task.Run(() => HalteDatei.Bauen(ordner, out var b) is { } s
                ? (s, b) : (null, b));
            if (skelett == null)
            {
                Melden?.Invoke($"Haltestellen: fuer {karte} nichts zu schicken ({hinweis}).");
                return;
            }
            byte[] gepackt;
            using (var raus = new System.IO.MemoryStream())
            {
                using (var co = new System.IO.Compression.GZipStream(
                           raus, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
                    co.Write(skelett, 0, skelett.Length);
                // ToArray is called after the GZipStream is disposed, so the compressed data is
                // complete.
                gepackt = raus.ToArray();
            }
            // Compressed stops above 8 MB are not sent; the message gives the size in whole MB.
            if (gepackt.Length > 8 * 1024 * 1024)
            {
                Melden?.Invoke($"Haltestellen: {karte} waere gepackt " +
                    $"{gepackt.Length / 1048576} MB - zu gross, bleibt hier.");
                return;
            }

            using var t = await _http.PostAsJsonAsync($"{basis}/halte", new
            {
                key,
                karte,
                datei = Convert.ToBase64String(gepackt),
            });
            Melden?.Invoke(t.IsSuccessStatusCode
                ? $"Haltestellen fuer {karte} geschickt ({hinweis}, {gepackt.Length / 1024} kB " +
                    "gepackt) - die Leitstelle zeigt sie jetzt."
                : $"Haltestellen fuer {karte} nicht angenommen (HTTP {(int)t.StatusCode}).");
        }
        catch (Exception e)
        {
            Melden?.Invoke($"Haltestellen: {e.Message}");
        }
    }

    private static async Task LaufenAsync(string ordner, string key)
    {
        try
        {
            string basis = Backend.BaseUrl; // der festgelegte Server
            long alt = 0;
            string vorhErzeuger = "";
            int vorhStil = 0;
            // Was hat der Server für diese Karte schon? Ist es ein Vektorbild
            // derselben oder neueren Version, schicken wir nichts.
            bool kennt;
            try
            {
                var de = await _http.GetFromJsonAsync<KenntAntwort>(
                    $"{basis}/roadmap/kennt?karte={Uri.EscapeDataString(ordner)}");
                // No usable answer, so nothing is sent and no replacement is risked.
                if (de == null) return;
                kennt = de.kennt;
                vorhErzeuger = (de.quelle ?? "").Trim().ToLowerInvariant();
                vorhStil = de.stil;
            }
            catch { return; } // kein Netz - dann schickt auch niemand etwas
            // The server already holds a vector image of style 3 or newer. The local vector output
            // is style 3, so it cannot improve on it.
            if (kennt && vorhErzeuger == "vektor" && vorhStil >= 3) return;

            var karte = Roadmap.Fuer(ordner);

            // Was schon da ist, nur durch ein Vektorbild ersetzen.
            if (kennt)
            {
                // An existing background is replaced only by a vector image, never by OMSI's own
                // bitmap.
                if (karte == null || karte.Quelle != "vektor") return;
            }
            if (karte == null)
            {
                Melden?.Invoke($"Kartenhintergrund: fuer {ordner} liegt keiner in der " +
                               "OMSI-Installation - es gibt nichts zu schicken.");
                return;
            }

            byte[] png;
            using (var ms = new MemoryStream())
            {
                karte.Bild.Save(ms, ImageFormat.Png);
                png = ms.ToArray();
            }
            // PNGs above 8 MB stay local. For example, 9,000,000 bytes is reported as 8 MB because
            // of integer division.
            if (png.Length > 8 * 1024 * 1024)
            {
                Melden?.Invoke($"Kartenhintergrund: {ordner} waere {png.Length / 1048576} MB " +
                               "gross - das ist zu viel, er bleibt hier.");
                return;
            }

            // Das Netz als Linien dazu, gepackt - nur wenn es unter 4 MB bleibt.
            string netzGz = "";
            var netz = karte.Netz;
            if (netz is { Length: > 0 })
            {
                using (var ms = new MemoryStream())
                {
                    using (var co = new System.IO.Compression.GZipStream(
                        ms, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
                        co.Write(netz, 0, netz.Length);
                    // Above 4 MB compressed, the network is left out and sent as an empty string;
                    // the image itself still goes.
                    if (ms.Length <= 4 * 1024 * 1024)
                        netzGz = Convert.ToBase64String(ms.ToArray());
                }
            }

            // The coordinates, pixel size and tile size travel with the image so the server can
            // place it over the same world rectangle that was checked in the self-test.
            var antwort = await _http.PostAsJsonAsync($"{basis}/roadmap", new
            {
                netz = netzGz,
                key,
                karte = ordner,
                x0 = karte.X0, z0 = karte.Z0, x1 = karte.X1, z1 = karte.Z1,
                breite = (long)karte.Bild.Width, hoehe = (long)karte.Bild.Height,
                datei = Convert.ToBase64String(png),
                // Wie der Hintergrund entstanden ist.
                erzeuger = karte.Quelle,
                // Die Version des Vektorbildes; andere Bilder tragen 0.
                stil = karte.Quelle == "vektor" ? 3 : 0,
                kachel = karte.Kachel,
            });

            try
            {
                Melden?.Invoke(antwort.IsSuccessStatusCode
                    ? $"Kartenhintergrund fuer {ordner} geschickt " +
                      $"({karte.Bild.Width}x{karte.Bild.Height}, {png.Length / 1024} kB, " +
                      (karte.Quelle == "vektor"
                        ? "aus Splines und Objektpfaden gezeichnet"
                        : "OMSIs Roadmap-Bild") +
                      (netzGz.Length > 0 ? $", dazu das Netz als Linien ({netzGz.Length * 3 / 4 / 1024} kB)" : "") +
                      (kennt ? ", ersetzt das bisherige Bild" : "") + "). " +
                      (karte.Quelle == "vektor"
                        ? "Er ist sofort auf der Web-Livekarte und in der Leitstelle zu sehen."
                        : "Er liegt jetzt als Vorschlag beim Betreiber - oeffentlich wird er erst mit dessen Freigabe.")
                    : $"Kartenhintergrund: {ordner} wurde nicht angenommen " +
                      $"(HTTP {(int)antwort.StatusCode}).");
            }
            finally { antwort.Dispose(); }
        }
        catch (Exception e)
        {
            Melden?.Invoke($"Kartenhintergrund: {e.Message}");
        }
    }
}
