/*
 * Renders a bus's destination display into two script textures, one holding the line number and
 * destination text and one turning that text into a dot matrix. Bilder caches each finished result
 * by bus, line, destination and hof, and calls Malen only for keys it has not seen. Malen reads
 * the bus once through BusLesen, picks the destination texts with Zielzeilen from the cached hof
 * files, and lays out the text with Speicher and Ziel. It then copies each text pixel into a
 * square dot. The shared caches are concurrent dictionaries, and the font directory is guarded by
 * one lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace JalbeRo;

/// <summary>Die Matrix-Anzeige nach dem Vorbild von OpenOMSI: aus dem Skriptmodell der Vendor-Dateien
/// werden Linie, Ziel und Hofspruch berechnet und in die Skripttexturen des Busses gemalt.</summary>
public static class OpenOmsiMatrix
{
    /// <summary>
    /// One entry per relative bus path, compared case-insensitively; a path that could not be read
    /// is cached as null and is not retried.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Bus?> _busse = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Finished images keyed by bus, line, destination and hof joined with '|'; the whole cache is
    /// emptied once it holds more than 200 entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, IReadOnlyList<OpenOmsiBild>> _bilder = new(StringComparer.Ordinal);
    /// <summary>
    /// Parsed destinations for each hof file, together with the file's last write time in UTC, so
    /// that a changed file is parsed again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (DateTime Stand, List<(string Kennung, string[] Texte)> Ziele)> _hoefe = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Font name mapped to the font and its bitmap path; built for the folder in _schriftOrdner and
    /// reached only under _schloss.
    /// </summary>
    private static Dictionary<string, (OmsiSchrift Schrift, string Bild)>? _schriften;
    private static string _schriftOrdner = "";
    private static readonly object _schloss = new();
    /// <summary>
    /// Shared empty result, returned when nothing can be drawn.
    /// </summary>
    private static readonly IReadOnlyList<OpenOmsiBild> Keine = Array.Empty<OpenOmsiBild>();

    /// <summary>
    /// Returns one entry per script texture of the bus, or an empty list; any exception thrown
    /// while drawing also gives the empty list, and that list is cached like a real result.
    /// </summary>
    public static IReadOnlyList<OpenOmsiBild> Bilder(string omsiDir, string busRel, string linie, string ziel,
        string hof)
    {
        string schluessel = busRel + "|" + linie + "|" + ziel + "|" + hof;
        if (_bilder.TryGetValue(schluessel, out var schon)) return schon;
        IReadOnlyList<OpenOmsiBild> malen;
        try { malen = Malen(omsiDir, busRel, linie ?? "", ziel ?? "", hof ?? "") ?? Keine; }
        catch { malen = Keine; }
        // The cache is trimmed by clearing it completely rather than by dropping single entries.
        if (_bilder.Count > 200) _bilder.Clear();
        // GetOrAdd rather than an indexer, so that when two threads draw the same key, both return
        // whichever result was stored first.
        return _bilder.GetOrAdd(schluessel, malen);
    }

    /// <summary>
    /// Returns null when no folder or bus is given, the bus cannot be read, or both line and
    /// destination are blank.
    /// </summary>
    private static IReadOnlyList<OpenOmsiBild>? Malen(string omsiDir, string busRel, string linie, string ziel,
        string hof)
    {
        if (string.IsNullOrEmpty(omsiDir) || string.IsNullOrWhiteSpace(busRel)) return null;
        // BusLesen runs only the first time a bus path is seen; later calls reuse its result,
        // including a null one.
        var bus = _busse.GetOrAdd(busRel, r => BusLesen(omsiDir, r));
        if (bus is null || (linie.Trim().Length == 0 && ziel.Trim().Length == 0)) return null;

        // Starts as an empty texture of the size the model declares for the text texture.
        var speicher = new OmsiTextur(bus.Texturen[bus.Speicher].Breite, bus.Texturen[bus.Speicher].Hoehe);
        var (l1, l2, l3) = Zielzeilen(bus, ziel, hof);
        // Eine fertige Textur aus „Anzeigen\Krueger“ gewinnt, wenn sie da ist.
        if (l3.Length > 0)
        {
            // The image name comes from text 7 of the destination and is looked up in
            // Anzeigen\Krueger, a sibling of the bus folder, because the two ".." steps climb out
            // of Texture and then out of the bus folder.
            string bildpfad = Path.GetFullPath(Path.Combine(bus.Ordner, "Texture", "..\\..\\Anzeigen\\Krueger", l3));
            // A loaded image replaces the drawn texture entirely and keeps its own size.
            if (BitmapLaden(bildpfad) is { } fix)
                speicher = fix;
            else
                schreiben();
        }
        else
        {
            schreiben();
        }

        // Translates a size key such as "16x9" into the font name the script assigned to that
        // size; a size the script never names gives null.
        void schreiben() => Speicher(speicher, linie.Trim(), l1, l2, bus.Breite,
            groesse => bus.Schriften.TryGetValue(groesse, out var n) ? Schrift(omsiDir, n) : null);

        // Die Punktmatrix: jedes Pixel der Zieltextur wird zu einem Punkt von Faktor-1 Pixeln Kantenlänge.
        var punkte = new OmsiTextur(bus.Texturen[bus.Punkte].Breite, bus.Texturen[bus.Punkte].Hoehe);
        // Each text pixel becomes a dot of f-1 by f-1 pixels plus a one-pixel gap; with f = 4,
        // pixel (2, 1) fills x 8..10 and y 4..6, leaving column 11 and row 7 dark.
        int f = bus.Faktor;
        for (int zeile = 0; zeile < 2; zeile++)
            for (int sp = 0; sp < bus.Breite; sp++)
                for (int sz = 0; sz < bus.Hoehe; sz++)
                {
                    // The two halves are always 16 text rows apart, so the lower half reads from
                    // row 16 whatever the matrix height is.
                    int pz = sz + zeile * 16;
                    // The red channel serves as brightness and becomes the alpha of a white dot.
                    byte st = speicher.Rot(sp, pz);
                    for (int y = pz * f; y <= pz * f + f - 2; y++)
                        for (int x = sp * f; x <= sp * f + f - 2; x++)
                            punkte.Setzen(x, y, 255, 255, 255, st);
                }

        // Only the text and dot slots are filled; every other script texture index stays null.
        var bilder = new OpenOmsiBild[bus.Texturen.Length];
        bilder[bus.Speicher] = new OpenOmsiBild(speicher.Breite, speicher.Hoehe, false, speicher.Rgba);
        bilder[bus.Punkte] = new OpenOmsiBild(punkte.Breite, punkte.Hoehe, true, punkte.Rgba);
        return bilder;
    }

    /// <summary>Die Zieltext-Textur: Liniennummer vorne, daneben das Ziel in der oberen Hälfte,
    /// darunter die Nummer noch einmal gesperrt und das Ziel ab Spalte 30.</summary>
    internal static void Speicher(OmsiTextur t, string nr, string z1, string z2, int breite,
        Func<string, OmsiSchrift?> schrift)
    {
        static int Laenge(string s, OmsiSchrift? f) => f?.Laenge(s) ?? 0;

        const byte rot = byte.MaxValue, grün = 0, blau = 0;
        int ze;
        if (nr.Length == 0)
        {
            ze = 0;   // ohne Nummer beginnt das Ziel am linken Rand
        }
        else
        {
            // With "123" this counts 2 gaps, each of which gets one pixel of letter spacing in the
            // top half.
            int n = Math.Max(nr.Length - 1, 0);   // Buchstabenabstände dazurechnen
            int platz = 25;
            // Erst die große Schrift; passt die Nummer nicht, die mittlere Schrift 16x7.
            OmsiSchrift? schr = schrift("16x9");
            // The number must fit in 25 columns including its gaps; first 16x9 is tried, then
            // 16x7, and if 16x7 is still too wide, the gaps are dropped.
            int breit = nr.Length == 0 ? 0 : Laenge(nr, schr) + n;
            int nrY;
            if (breit > platz)
            {
                schr = schrift("16x7");
                breit = nr.Length == 0 ? 0 : Laenge(nr, schr) + n;
                if (breit > platz) { breit -= n; nrY = 0; }   // zu weit: ohne Buchstabenabstand
                else nrY = 1;
            }
            else
            {
                nrY = 1;
            }
            // nrY is passed where Ziel passes the letter spacing, so it is 1 while the gaps fit
            // and 0 after they have been dropped.
            schr?.Schreiben(t, 0, 0, nrY, nr, (rot, grün, blau));

            // The destination starts three columns after the number and never before column 30; a
            // width of 20 gives 30 and a width of 28 gives 31.
            ze = Math.Max(breit + 3, 30);
            // Die Nummer in der unteren Hälfte: die größte Schrift, die in den Platz passt.
            int zXy = 0;
            // The lower half picks its font again, without counting gaps, stepping down through
            // 16x9, 16x7, 11x5 and 9x4.
            schr = schrift("16x9");
            int zBreit = nr.Length == 0 ? 0 : Laenge(nr, schr);
            if (zBreit > platz) { schr = schrift("16x7"); zBreit = nr.Length == 0 ? 0 : Laenge(nr, schr); }
            if (zBreit > platz) { schr = schrift("11x5"); zBreit = nr.Length == 0 ? 0 : Laenge(nr, schr); }
            // The smallest font is drawn three rows lower.
            if (zBreit > platz) { zXy = 3; schr = schrift("9x4"); zBreit = nr.Length == 0 ? 0 : Laenge(nr, schr); }
            // Spacing is at most one pixel; e.g. a width of 18 with one gap gives spacing 1 and a
            // total width of 19, and the number is centred at column trunc((25 - 19) / 2) = 3.
            var (nrAbst, nrBreit) = Sperren(platz, zBreit, n, 1);
            schr?.Schreiben(t, (int)Math.Truncate((platz - nrBreit) / 2.0), 16 + zXy, nrAbst, nr, (rot, grün, blau));
        }

        // Das Ziel neben der Nummer
        Ziel(t, ze, 0, z1, z2, breite, schrift);

        // Das Ziel in der unteren Hälfte
        Ziel(t, 30, 16, z1, z2, breite, schrift);
    }

    /// <summary>Der Abstand zwischen den Buchstaben einer Zeile: höchstens <paramref name="hoechstens"/>,
    /// und höchstens so, daß der Zeilenrest gerade voll wird.</summary>
    private static (int Abstand, int Breite) Sperren(int platz, int laenge, int luecken, int hoechstens)
    {
        // With a single letter there is no gap, so the width stays unchanged and the spacing value
        // has no effect.
        if (luecken == 0) return (hoechstens, laenge);            // ohne Zwischenräume wird nichts gesperrt
        // Spreads the free space evenly over the gaps, truncated and capped; with a space of 85, a
        // width of 60 and 4 gaps, this gives min(6, 9) = 6 and a total width of 84. When the text
        // is wider than the space, the value comes out negative.
        int abstand = (int)Math.Min(Math.Truncate((double)(platz - laenge) / luecken), hoechstens);
        return (abstand, laenge + luecken * abstand);
    }

    /// <summary>Das Ziel ab Spalte <paramref name="xpos"/>, Zeile <paramref name="ypos"/>, im Platz bis zum
    /// rechten Rand horizontal zentriert – einzeilig in großer Schrift, zweizeilig in den 7er-Schriften.</summary>
    private static void Ziel(OmsiTextur t, int xpos, int ypos, string z1, string z2, int breite,
        Func<string, OmsiSchrift?> schrift)
    {
        const byte rot = 255, grün = 0, blau = 0;
        int l3 = breite - xpos;   // der Platz rechts neben der Nummer, bis zum rechten Rand der Textur

        // Die erste Schrift, in die der Text passt; sonst die zuletzt versuchte.
        (OmsiSchrift? Schrift, int Breite, int Luecken, int Ypos) Stufe(string text,
            (string N, int Abstand, int Ypos)[] stufen)
        {
            (OmsiSchrift? Schrift, int Breite, int Luecken, int Ypos) letzte = default;
            // The fonts are tried in order, and the last one is kept as the fallback when none
            // fits in l3.
            foreach (var (n, abstand, y) in stufen)
            {
                OmsiSchrift? schr = schrift(n);
                letzte = (schr, schr?.Laenge(text) ?? 0, abstand, y);
                if (letzte.Breite <= l3) break;
            }
            return letzte;
        }

        // Each tier gives a font size, the largest spacing allowed for it and an extra downward
        // shift; only 9x4 is shifted, by three rows.
        var stufenEinzeilig = new[] { ("16x9", 9, 0), ("16x7", 7, 0), ("11x5", 5, 0), ("9x4", 4, 3) };
        var stufenZweizeilig = new[] { ("7x7", 7, 0), ("7x6", 6, 0), ("7x5", 5, 0), ("7x4", 4, 0) };
        // A second text line switches both lines to the 7-pixel-high fonts.
        bool zweizeilig = z2.Length > 0;
        var (schr, z1Breit, z1xy, z1ya) = Stufe(z1, zweizeilig ? stufenZweizeilig : stufenEinzeilig);
        var (z1Abst, z1Breit2) = Sperren(l3, z1Breit, Math.Max(z1.Length - 1, 0), z1xy);
        // Centres the spaced line in the free space to the right of xpos.
        schr?.Schreiben(t, xpos + (int)Math.Truncate((l3 - z1Breit2) / 2.0), ypos + z1ya, z1Abst, z1, (rot, grün, blau));
        if (!zweizeilig) return;
        var (schr2, z2Breit, z2xy, z2ya) = Stufe(z2, stufenZweizeilig);
        var (z2Abst, z2Breit2) = Sperren(l3, z2Breit, Math.Max(z2.Length - 1, 0), z2xy);
        // The second line sits nine rows below the top of its half.
        schr2?.Schreiben(t, xpos + (int)Math.Truncate((l3 - z2Breit2) / 2.0), ypos + 9, z2Abst, z2, (rot, grün, blau));
    }

    /// <summary>Die Zielzeilen: ein Ziel, dessen Kennung genau das Suchwort ist, gewinnt; sonst das Ziel
    /// mit den besten Treffern. Zurück kommen die Texte 1 und 2 und der Bildname aus Text 7.</summary>
    private static (string L1, string L2, string L3) Zielzeilen(Bus bus, string ziel, string hof)
    {
        string gesucht = ziel.Trim();
        // A blank destination gives three empty strings, so nothing is drawn beside the number.
        if (gesucht.Length == 0) return ("", "", "");
        string[]? texte = null;
        int bester = 0;
        // Files are read lazily, so an exact match stops the parsing of later hof files.
        foreach (var datei in HofZiele(bus, hof))
        {
            // The Kennung comparison is exact and case-sensitive; when no entry matches,
            // FirstOrDefault yields the default tuple, whose Texte is null.
            var genau = datei.FirstOrDefault(z => z.Kennung == gesucht).Texte;   // die Kennung ist
            if (genau is not null) { texte = genau; break; }                     //   genau der Zielname
            foreach (var (kennung, zs) in datei)
            {
                int treffer = Treffer(kennung, zs, gesucht);
                // Only a strictly higher score replaces the current pick, so ties go to the
                // earlier file and the earlier entry.
                if (treffer > bester) { bester = treffer; texte = zs; }
            }
        }
        // When no destination scores at all, the search word itself becomes the single text line.
        if (texte is null) return (gesucht, "", "");
        // Index 0 is the first text line after the Kennung, so 1, 2 and 7 select the second, third
        // and eighth lines.
        string Bis(int i) => i < texte.Length ? texte[i].Trim() : "";
        string t1 = Bis(1), t2 = Bis(2);
        // When text 1 is empty, text 2 moves up and the display shows one line.
        if (t1.Length == 0) { t1 = t2; t2 = ""; }
        return (t1, t2, Bis(7));
    }

    /// <summary>Wie gut ein Ziel zum Suchwort paßt: 3 – Kennung oder erster nichtleerer Text ist das Wort;
    /// 2 – ein anderer Text ist das Wort; 1 – ein Text beginnt mit dem Wort oder umgekehrt, getrennt
    /// durch ein Leerzeichen; 0 – keiner.</summary>
    internal static int Treffer(string kennung, string[] texte, string gesucht)
    {
        // Runs of whitespace collapse to single spaces and case is ignored, so "  Main   Station"
        // equals "main station".
        static string Norm(string s) => string.Join(' ', s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            .ToLowerInvariant();
        string ges = Norm(gesucht);
        if (ges.Length == 0) return 0;
        // This is -1 when every text is blank; the Kennung still scores 3 in that case.
        int ersterText = Array.FindIndex(texte, t => t.Trim().Length > 0);
        int besser = 0;
        // The Kennung takes index 0, so text k sits at index k + 1.
        string[] alle = [kennung, .. texte];
        for (int i = 0; i < alle.Length; i++)
        {
            string z = Norm(alle[i]);
            if (z.Length == 0) continue;
            // A prefix match needs a space boundary, so "Main Station" against "Main Station
            // North" scores 1, while "Main" against "Mainz" scores nothing.
            if (z == ges) besser = Math.Max(besser, i == 0 || i - 1 == ersterText ? 3 : 2);
            else if (ges.StartsWith(z + " ", StringComparison.Ordinal) || z.StartsWith(ges + " ", StringComparison.Ordinal))
                besser = Math.Max(besser, 1);
        }
        return besser;
    }

    /// <summary>
    /// Yields the destination list of each hof file to search, parsing a file again only when its
    /// write time has changed.
    /// </summary>
    private static IEnumerable<List<(string Kennung, string[] Texte)>> HofZiele(Bus bus, string hof)
    {
        // Ist ein Hof gewählt, nur dessen Datei, sonst alle.
        var gewählt = bus.Hoefe.FirstOrDefault(h => Path.GetFileNameWithoutExtension(h)
                          .Equals(hof.Trim(), StringComparison.OrdinalIgnoreCase)
                      || Path.GetFileName(h).Equals(hof.Trim(), StringComparison.OrdinalIgnoreCase))
                      ?? bus.Hoefe.FirstOrDefault(h => HofName(h).Equals(hof.Trim(), StringComparison.OrdinalIgnoreCase));
        // The blank-hof check matters because a file without [name] yields "", which would equal
        // an empty hof and pick that file alone.
        var dateien = gewählt is not null && hof.Trim().Length > 0 ? new[] { gewählt } : bus.Hoefe;
        foreach (var datei in dateien)
        {
            // Every time a file's destinations are requested, its write time is read again.
            var stand = File.GetLastWriteTimeUtc(datei);
            if (!_hoefe.TryGetValue(datei, out var h) || h.Stand != stand)
            {
                h = (stand, HofLesen(File.ReadAllLines(datei, Encoding.Latin1)));
                _hoefe[datei] = h;
            }
            yield return h.Ziele;
        }
    }

    /// <summary>
    /// Returns the trimmed line after [name], or "" when the file has no such line or cannot be
    /// read.
    /// </summary>
    private static string HofName(string datei)
    {
        try
        {
            var z = File.ReadAllLines(datei, Encoding.Latin1);
            int i = Array.FindIndex(z, l => l.Trim().Equals("[name]", StringComparison.OrdinalIgnoreCase));
            return i >= 0 && i + 1 < z.Length ? z[i + 1].Trim() : "";
        }
        catch { return ""; }
    }

    /// <summary>Hof-Datei: [addterminus] – Kennung und so viele Textzeilen, wie stringcount_terminus angibt,
    /// oder [addterminus_list] – »ID ␉ Bild ␉ Kennung ␉ Texte…« bis [end].</summary>
    internal static List<(string Kennung, string[] Texte)> HofLesen(string[] z)
    {
        int terminuszeilen = 0;
        // A separate first pass reads the line count, so it applies wherever it stands in the
        // file; the last occurrence wins, and a value that fails to parse sets 0.
        for (int i = 0; i + 1 < z.Length; i++)
            if (z[i].Trim().Equals("stringcount_terminus", StringComparison.OrdinalIgnoreCase))
                int.TryParse(z[i + 1].Trim(), out terminuszeilen);
        var ziele = new List<(string, string[])>();
        for (int i = 0; i < z.Length; i++)
        {
            string zeile = z[i].Trim();
            if (zeile.Equals("[addterminus]", StringComparison.OrdinalIgnoreCase)
                || zeile.Equals("[addterminus_allexit]", StringComparison.OrdinalIgnoreCase))
            {
                // The line right after the header is skipped; the Kennung is the second line after
                // it.
                string kennung = i + 2 < z.Length ? z[i + 2].TrimEnd() : "";
                // The text count is fixed by stringcount_terminus, and lines past the end of the
                // file become "".
                var texte = new string[terminuszeilen];
                for (int t = 0; t < terminuszeilen; t++)
                    texte[t] = i + 3 + t < z.Length ? z[i + 3 + t].TrimEnd('\r', '\n') : "";
                ziele.Add((kennung.Trim(), texte));
                // Together with the loop's own increment, this moves past the header, the two
                // lines after it and all the text lines.
                i += 2 + terminuszeilen;
            }
            else if (zeile.Equals("[addterminus_list]", StringComparison.OrdinalIgnoreCase))
            {
                // Rows are read up to the [end] line, and blank rows are skipped; the outer
                // increment then moves past [end].
                for (i++; i < z.Length && !z[i].Trim().Equals("[end]", StringComparison.OrdinalIgnoreCase); i++)
                {
                    if (z[i].Trim().Length == 0) continue;
                    // ID ␉ Bild ␉ Kennung ␉ Text 1 …
                    var spalten = z[i].Split('\t');
                    // List rows are padded to the text count but never shortened, so they may
                    // carry more texts than block entries do.
                    var texte = spalten.Skip(3).ToList();
                    while (texte.Count < terminuszeilen) texte.Add("");
                    ziele.Add(((spalten.Length > 2 ? spalten[2] : "").Trim(), texte.ToArray()));
                }
            }
        }
        return ziele;
    }

    /// <summary>
    /// Reads the vendor file, its scripts, its model and its constant files; returns null when a
    /// needed part is missing or the two texture indices clash.
    /// </summary>
    private static Bus? BusLesen(string omsiDir, string busRel)
    {
        // Accepts forward or back slashes in the relative path, and a leading separator is
        // ignored.
        string vendor = Path.Combine(omsiDir, busRel.Replace('/', '\\').TrimStart('\\'));
        if (!File.Exists(vendor)) return null;
        string ordner = Path.GetDirectoryName(vendor)!;
        var z = File.ReadAllLines(vendor, Encoding.Latin1);

        // Im Skript werden die Schriftarten benannt (Schriftname -> Größe); gesucht wird das Skript mit
        // dem Macro Matrix_PixelRefresh und der Schrift 16x9.
        var schriftWahl = new Regex("\"(?<n>[^\"]+)\"\\s*\\(M\\.V\\.GetFontIndex\\)\\s*\\(S\\.L\\.Font_(?<k>\\d+x\\d+)\\)",
            RegexOptions.IgnoreCase);
        // Reads a section made of a header line, a count and that many file names relative to the
        // bus folder; a missing or malformed header gives an empty list.
        List<string> TexturKopf(string kopf)
        {
            int pos = Array.FindIndex(z, l => l.Trim().Equals(kopf, StringComparison.OrdinalIgnoreCase));
            if (pos < 0 || pos + 1 >= z.Length || !int.TryParse(z[pos + 1].Trim(), out int n)) return [];
            return z.Skip(pos + 2).Take(n).Select(l => Path.Combine(ordner, l.Trim())).ToList();
        }
        // The script chosen is the first existing one that defines Matrix_PixelRefresh and assigns
        // some font to size 16x9.
        var text = TexturKopf("[script]").Where(File.Exists).Select(s => File.ReadAllText(s, Encoding.Latin1))
            .FirstOrDefault(t => t.Contains("{macro:Matrix_PixelRefresh}", StringComparison.OrdinalIgnoreCase)
                                 && schriftWahl.Matches(t).Cast<Match>().Any(x => x.Groups["k"].Value == "16x9"));
        if (text is null) return null;
        var schriften = new Dictionary<string, string>();
        // When several fonts are assigned to one size, the first assignment in the script is kept.
        foreach (Match m in schriftWahl.Matches(text)) schriften.TryAdd(m.Groups["k"].Value, m.Groups["n"].Value);

        // Takes the number written before the first STNewTex call, with 0 and 1 as defaults when
        // the call is absent.
        int speicherstelle = Aufruf(text, "STNewTex", 0);   // Index der Zieltext-Textur
        int punktestelle = Aufruf(text, "STFilter", 1);     // Index der Punktmatrix-Textur
        int vendorIdx = Array.FindIndex(z, l => l.Trim().Equals("[model]", StringComparison.OrdinalIgnoreCase));
        if (vendorIdx < 0 || vendorIdx + 1 >= z.Length) return null;
        string modell = Path.Combine(ordner, z[vendorIdx + 1].Trim());
        if (!File.Exists(modell)) return null;
        var mz = File.ReadAllLines(modell, Encoding.Latin1);
        var texturen = new List<(int B, int H)>();
        // Script textures are numbered in the order their [scripttexture] blocks appear in the
        // model, each followed by a width line and a height line.
        for (int i = 0; i + 2 < mz.Length; i++)
            if (mz[i].Trim().Equals("[scripttexture]", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(mz[i + 1].Trim(), out int bA) && int.TryParse(mz[i + 2].Trim(), out int hA))
                texturen.Add((bA, hA));
        if (speicherstelle >= texturen.Count || punktestelle >= texturen.Count || speicherstelle == punktestelle)
            return null;

        // Skriptkonstanten für Matrixgröße und Punktmatrix-Faktor.
        var konst = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (var datei in TexturKopf("[constfile]").Where(File.Exists))
        {
            var c = File.ReadAllLines(datei, Encoding.Latin1);
            // Each [const] block holds a name line and then a value line parsed in invariant
            // culture; the first definition of a name wins across all constant files.
            for (int i = 0; i + 2 < c.Length; i++)
                if (c[i].Trim().Equals("[const]", StringComparison.OrdinalIgnoreCase)
                    && double.TryParse(c[i + 2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var wert))
                    konst.TryAdd(c[i + 1].Trim(), wert);
        }
        // Only positive constants are used, truncated to int; zero, negative and absent values
        // fall back to the default.
        int Wert(string n, int sonst) => konst.TryGetValue(n, out var w) && w > 0 ? (int)w : sonst;
        // Die Zahl vor dem Aufruf im Skript, sonst der Vorgabewert.
        int Aufruf(string script, string aufruf, int sonst) =>
            System.Text.RegularExpressions.Regex.Match(
                script, @"(\d+)\s+\(M\.V\." + aufruf + @"\)") is { Success: true } m
                    ? int.Parse(m.Groups[1].Value) : sonst;
        // Without Matrix_PixelFactor, the factor is the width ratio of the two textures, e.g. 512
        // / 128 = 4, and is never below 1.
        int faktor = Wert("Matrix_PixelFactor", Math.Max(1, texturen[punktestelle].Item1 / Math.Max(1, texturen[speicherstelle].Item1)));

        // Sorting the hof files fixes the search order and therefore which file wins a tie in
        // Zielzeilen.
        var hoefe = Directory.GetFiles(ordner, "*.hof")
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        return new Bus(ordner, texturen.ToArray(), speicherstelle, punktestelle,
            Wert("Matrix_Width", 115), Wert("Matrix_Height", 16), faktor, hoefe, schriften);
    }

    /// <summary>
    /// Returns a loaded font or null; the lock covers both the directory rebuild and the lazy
    /// loading of the font bitmap, which changes the shared font objects.
    /// </summary>
    private static OmsiSchrift? Schrift(string omsiDir, string name)
    {
        lock (_schloss)
        {
            // The directory is built again whenever a different game folder is requested.
            if (_schriften is null || _schriftOrdner != omsiDir)
            {
                _schriften = OmsiSchrift.Verzeichnis(omsiDir);
                _schriftOrdner = omsiDir;
            }
            if (!_schriften!.TryGetValue(name, out var eintrag)) return null;
            // A bitmap that fails to load leaves the width at 0, so the load is tried again on the
            // next call and null is returned meanwhile.
            if (eintrag.Schrift.Breite == 0)   // Breite 0 ist das Lade-Kennzeichen
            {
                var buchstaben = BitmapLaden(eintrag.Bild);
                if (buchstaben is not null)
                {
                    // The first of each pixel's four bytes becomes that pixel's alpha in the font.
                    eintrag.Schrift.Alpha = Enumerable.Range(0, buchstaben.Breite * buchstaben.Hoehe)
                        .Select(i => buchstaben.Rgba[i * 4]).ToArray();
                    eintrag.Schrift.BildHoehe = buchstaben.Hoehe;
                    eintrag.Schrift.Breite = buchstaben.Breite;
                }
            }
            return eintrag.Schrift.Breite > 0 ? eintrag.Schrift : null;
        }
    }

    /// <summary>Lädt eine Bilddatei als OMSI-Textur (RGBA).</summary>
    private static OmsiTextur? BitmapLaden(string datei)
    {
        // Returns null for a missing file or for any failure while decoding.
        if (!File.Exists(datei)) return null;
        try
        {
            // Format32bppArgb stores each pixel as blue, green, red and alpha bytes, which the
            // loop below reorders into red, green, blue and alpha.
            using var bmp = new Bitmap(datei);
            var tex = new OmsiTextur(bmp.Width, bmp.Height);
            var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly,
                PixelFormat.Format32bppArgb);
            try
            {
                var zeile = new byte[bmp.Width * 4];
                for (int y = 0; y < bmp.Height; y++)
                {
                    // Rows are copied one at a time using Stride, because a locked row can be
                    // longer than width times four bytes.
                    Marshal.Copy(data.Scan0 + y * data.Stride, zeile, 0, zeile.Length);
                    for (int x = 0; x < bmp.Width; x++)
                        tex.Setzen(x, y, zeile[x * 4 + 2], zeile[x * 4 + 1], zeile[x * 4], zeile[x * 4 + 3]);
                }
            }
            finally { bmp.UnlockBits(data); }
            return tex;
        }
        catch { return null; }
    }

    /// <summary>
    /// The folder of the vendor file, the sizes of all script textures, the indices of the text and
    /// dot textures, the matrix width and height, the dot factor, the sorted hof files, and font
    /// size mapped to font name.
    /// </summary>
    private sealed record Bus(string Ordner, (int Breite, int Hoehe)[] Texturen, int Speicher, int Punkte,
        int Breite, int Hoehe, int Faktor, string[] Hoefe, Dictionary<string, string> Schriften);
}
