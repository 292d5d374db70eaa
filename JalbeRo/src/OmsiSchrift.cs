/*
 * Loads OMSI bitmap fonts from the .oft text files of a Fonts folder and draws text with them into
 * an RGBA pixel buffer. Verzeichnis parses each file into fonts whose glyphs are rectangles in a
 * shared alpha bitmap. It does not fill that bitmap, so Schreiben draws nothing until Alpha,
 * Breite and BildHoehe are set. Laenge uses the same per-character widths that Schreiben advances
 * by, which lets callers measure text before drawing it. OmsiTextur receives the pixels and drops
 * any write outside its bounds.
 */
using System.Collections.Concurrent;
using System.Globalization;

namespace JalbeRo;

/// <summary>Ein OMSI-Font aus einer .oft-Datei: Blöcke "[newfont]" (Name, Bilddatei, Höhe, Abstand)
/// und "[char]" (Zeichen, x0, x1, y0).</summary>
public sealed class OmsiSchrift
{
    public string Name = "";
    public int Hoehe;
    public int Abstand;
    public int Breite;
    /// <summary>
    /// Each glyph covers columns x0 up to but not including x1 and rows y0 to y0 + Hoehe - 1; its
    /// width is x1 - x0, with negative widths treated as 0.
    /// </summary>
    public readonly Dictionary<char, (int x0, int x1, int y0)> Zeichen = new();
    /// <summary>
    /// Row-major with Breite bytes per row and BildHoehe rows; a value of 0 counts as transparent.
    /// </summary>
    public byte[] Alpha = Array.Empty<byte>();
    public int BildHoehe;

    /// <summary>Breite eines Leerzeichens: die Glyphe ' ' bzw. '0', sonst die erste Glyphe
    /// des Fonts, ohne Glyphen die halbe Höhe (mindestens 1 Pixel).</summary>
    public int Leerzeichen()
    {
        // Example: a ' ' glyph with x0 = 10 and x1 = 14 gives 4; with no glyphs and Hoehe = 9 the
        // result is 4, and with Hoehe = 1 it is 1.
        if (Zeichen.TryGetValue(' ', out var f) || Zeichen.TryGetValue('0', out f))
            return Math.Max(0, f.x1 - f.x0);
        return Zeichen.Count > 0
            ? Math.Max(0, Zeichen.Values.First().x1 - Zeichen.Values.First().x0)
            : Math.Max(1, Hoehe / 2);
    }

    private (int x0, int x1, int y0)? Glyphe(char c)
    {
        if (Zeichen.TryGetValue(c, out var g)) return g;
        // Only ASCII lowercase falls back to the uppercase glyph; other missing characters return
        // null and are measured as a space.
        if (c >= 'a' && c <= 'z' && Zeichen.TryGetValue(char.ToUpperInvariant(c), out g)) return g;
        return null;
    }

    /// <summary>Zeichenkettenlänge in Pixeln (für das Rechtsbündig-Einrücken).</summary>
    public int Laenge(string text)
    {
        var w = 0;
        foreach (var ch in text)
        {
            var g = char.IsWhiteSpace(ch) ? null : Glyphe(ch);
            w += g != null ? Math.Max(0, g.Value.x1 - g.Value.x0) : Leerzeichen();
        }
        // Sperrung is not included, so this matches Schreiben only when sperrung is 0. Example:
        // widths 5 and 6 with Abstand 1 give 12; an empty string gives 0.
        return w + Math.Max(0, text.Length - 1) * Abstand;
    }

    /// <summary>Zeichnet den Text Glyphe für Glyphe ab (x, y) in die Textur; nach jedem Zeichen
    /// rückt die Position um Glyphenbreite + Abstand + Sperrung weiter. Jedes nicht durchsichtige
    /// Glyphenpixel erhält die Farbe rgb mit dem Alpha aus dem Font.</summary>
    public void Schreiben(OmsiTextur t, int x, int y, int sperrung, string text, (byte R, byte G, byte B) rgb)
    {
        var bx = x;
        foreach (var ch in text)
        {
            var g = char.IsWhiteSpace(ch) ? null : Glyphe(ch);
            if (g == null) { bx += Leerzeichen() + Abstand + sperrung; continue; }
            var gb = Math.Max(0, g.Value.x1 - g.Value.x0);
            // At least one row is drawn even when Hoehe is 0 or negative.
            for (var j = 0; j < Math.Max(1, Hoehe); j++)
            {
                var gy = g.Value.y0 + j;
                // Rows and columns outside the source bitmap are skipped, and Setzen clips the
                // destination, so glyphs near either edge are cut off rather than failing.
                if (gy < 0 || gy >= BildHoehe) continue;
                for (var k = 0; k < gb; k++)
                {
                    var gx = g.Value.x0 + k;
                    if (gx < 0 || gx >= Breite) continue;
                    var a = Alpha[gy * Breite + gx];
                    // Transparent pixels leave the texture unchanged, so earlier content shows
                    // through.
                    if (a != 0) t.Setzen(bx + k, y + j, rgb.R, rgb.G, rgb.B, a);
                }
            }
            bx += gb + Abstand + sperrung;
        }
    }

    /// <summary>Alle Schriften aus dem Fonts-Ordner (Name → (Schrift, Pfad der Bilddatei)).</summary>
    public static Dictionary<string, (OmsiSchrift Schrift, string OftPfad)> Verzeichnis(string omsiDir)
    {
        var erg = new Dictionary<string, (OmsiSchrift, string)>(StringComparer.OrdinalIgnoreCase);
        var ordner = Path.Combine(omsiDir, "Fonts");
        if (!Directory.Exists(ordner)) return erg;
        // Files are sorted by name so that, on a duplicate font name, the file that sorts first
        // wins.
        foreach (var oft in Directory.GetFiles(ordner, "*.oft").OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase))
        {
            string[] zeilen;
            try { zeilen = File.ReadAllLines(oft, System.Text.Encoding.Latin1); } catch { continue; }
            OmsiSchrift? neu = null;
            for (var i = 0; i < zeilen.Length; i++)
            {
                var z = zeilen[i].Trim();
                if (z.Equals("[newfont]", StringComparison.OrdinalIgnoreCase) && i + 5 < zeilen.Length)
                {
                    // Resetting here stops [char] blocks that follow a rejected header from going
                    // into the previous font.
                    neu = null;
                    var name = zeilen[i + 1].Trim();
                    var datei = zeilen[i + 3].Trim();
                    if (int.TryParse(zeilen[i + 4].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var hoehe) && hoehe > 0
                        && !name.StartsWith('{') && !erg.ContainsKey(name))
                    {
                        // An unreadable spacing line leaves Abstand at 0.
                        int.TryParse(zeilen[i + 5].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var abstand);
                        neu = new OmsiSchrift { Name = name, Hoehe = hoehe, Abstand = abstand };
                        erg[name] = (neu, Path.Combine(ordner, datei));
                        i += 5;
                    }
                }
                else if (z.Equals("[char]", StringComparison.OrdinalIgnoreCase) && neu != null
                         && i + 4 < zeilen.Length && zeilen[i + 1].Length > 0
                         && int.TryParse(zeilen[i + 2].Trim(), out var x0) && int.TryParse(zeilen[i + 3].Trim(), out var x1) && int.TryParse(zeilen[i + 4].Trim(), out var y0))
                {
                    // TryAdd keeps the first definition of a character, and only the first
                    // character of the line is used.
                    neu.Zeichen.TryAdd(zeilen[i + 1][0], (x0, x1, y0));
                    i += 4;
                }
            }
        }
        return erg;
    }
}

/// <summary>RGBA-Textur mit 4 Bytes je Pixel.</summary>
public sealed class OmsiTextur
{
    public readonly int Breite, Hoehe;
    public readonly byte[] Rgba;

    public OmsiTextur(int b, int h) { Breite = b; Hoehe = h; Rgba = new byte[b * h * 4]; }

    /// <summary>Setzt ein Pixel; Koordinaten außerhalb der Textur werden ignoriert.</summary>
    public void Setzen(int x, int y, byte r, byte g, byte b, byte a)
    {
        if (x < 0 || y < 0 || x >= Breite || y >= Hoehe) return;
        // Pixels are stored row-major as four bytes in R, G, B, A order.
        var o = (y * Breite + x) * 4;
        Rgba[o] = r; Rgba[o + 1] = g; Rgba[o + 2] = b; Rgba[o + 3] = a;
    }

    /// <summary>
    /// Coordinates outside the texture read as 0.
    /// </summary>
    public byte Rot(int x, int y) => x < 0 || y < 0 || x >= Breite || y >= Hoehe ? (byte)0 : Rgba[(y * Breite + x) * 4];
}
