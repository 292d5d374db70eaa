using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace JalbeRo;

/// <summary>
/// Speichert/laedt die Position einer freien Toplevel-Anzeige in den Settings
/// (Keys name_x/name_y) und prueft, ob ein Fenster an dieser Stelle noch angepackt
/// (verschoben) werden kann.
/// </summary>
public static class FensterLage
{
    /// <summary>Titel-/Verschiebe-Streifen oben im Toplevel mindestens so breit sichtbar.</summary>
    private const int GreifBreite = 60;

    /// <summary>Toplevel-Streifen oben mindestens so hoch sichtbar (Titelleiste).</summary>
    private const int GreifHoehe = 24;

    /// <summary>
    /// Liest die letzte, angepackte Position zu <paramref name="name"/>. Liefert null, wenn
    /// keine Position gespeichert, ein Wert kaputt oder gar nichts von der Groesse
    /// <paramref name="groesse"/> am so gespeicherten Punkt auf irgendeinem Bildschirm mehr
    /// angepackt werden kann.
    /// </summary>
    public static Point? Laden(string name, Size groesse)
    {
        // A missing key returns the empty default, which fails parsing below, so a never-saved
        // window gets null.
        string sx = Settings.Get(name + "_x", "");
        string sy = Settings.Get(name + "_y", "");
        // InvariantCulture matches the format written by Merken, so values survive a change of
        // user locale.
        if (!int.TryParse(sx, NumberStyles.Integer, CultureInfo.InvariantCulture, out int x)
            || !int.TryParse(sy, NumberStyles.Integer, CultureInfo.InvariantCulture, out int y))
        {
            return null;
        }
        Point p = new Point(x, y);
        // A spot saved on a monitor that is now detached or rearranged is dropped here rather than
        // placing the window out of reach.
        return Greifbar(p, groesse) ? p : null;
    }

    /// <summary>
    /// Merkt sich die Position unter
    /// <paramref name="name"/>_x/<paramref name="name"/>_y in den Settings.
    /// </summary>
    public static void Merken(string name, Point p)
    {
        // Any exception from saving is swallowed; losing the position must not break closing the
        // window.
        try
        {
            Settings.Save(new Dictionary<string, string>
            {
                [name + "_x"] = p.X.ToString(CultureInfo.InvariantCulture),
                [name + "_y"] = p.Y.ToString(CultureInfo.InvariantCulture),
            });
        }
        catch
        {
            // Merken ist Komfort
        }
    }

    /// <summary>
    /// True, wenn der Titelstreifen an <paramref name="p"/>
    /// noch an einem angeschlossenen Bildschirm liegt und angepackt werden kann.
    /// </summary>
    public static bool Greifbar(Point p, Size groesse)
    {
        // Only the top strip up to GreifHoehe (24 px) counts as the grab area; a zero or negative
        // size still yields a 1 px strip. Example: a 400x300 window is tested as 400x24.
        Rectangle r = new Rectangle(p.X, p.Y, Math.Max(1, groesse.Width), Math.Min(GreifHoehe, Math.Max(1, groesse.Height)));
        foreach (Screen s in Screen.AllScreens)
        {
            Rectangle inter = Rectangle.Intersect(s.WorkingArea, r);
            // Needs at least 60 px (or the full width if narrower) and half the strip height
            // inside one working area. Example: strip 400x24 needs 60x12 on a single screen;
            // partial overlaps on two screens are not added up.
            if (inter.Width >= Math.Min(GreifBreite, r.Width) && inter.Height >= Math.Min(GreifHoehe, r.Height) / 2)
            {
                return true;
            }
        }
        return false;
    }
}
