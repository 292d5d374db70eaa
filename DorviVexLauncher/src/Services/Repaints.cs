using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using JalbeRo;

namespace DorviVex.Launcher.Services;

/// <summary>
/// Welche Repaints ein Fahrzeug hat - und an welcher Stelle ein Repaint in dieser Liste steht.
/// </summary>
public static class Repaints
{
    /// <summary>Die Repaints eines Fahrzeugs, aus seinem Werbungsordner gelesen und danach gemerkt.</summary>
    public static List<string> Liste(string busOrdner, string busDatei)
    {
        // Empty folder or file name yields a fresh empty list that is never cached.
        if (busOrdner.Length == 0 || busDatei.Length == 0) return new List<string>();

        var gemerktSchluessel = busOrdner + "\\" + busDatei;
        // A cache hit returns the same shared list instance, so callers must not modify it.
        lock (_gemerkt) if (_gemerkt.TryGetValue(gemerktSchluessel, out var gemerkt)) return gemerkt;

        var liste = new List<string>();
        try
        {
            var omsiOrdner = PluginInstaller.FindOmsiDir();
            var busdateiPfad = Path.Combine(omsiOrdner, "Vehicles", busOrdner, busDatei);
            // When the exact path is missing, the first existing alternative spelling from
            // Zwillingspfade is used; if none exists, the original path is kept.
            if (!File.Exists(busdateiPfad))
                foreach (var rel in Bridge.Zwillingspfade("vehicles\\" + busOrdner + "\\" + busDatei))
                {
                    var alt = Path.Combine(omsiOrdner, rel);
                    if (File.Exists(alt)) { busdateiPfad = alt; break; }
                }
            var ordner = Bridge.WerbungsOrdner(busdateiPfad);
            // Names that are empty or already listed are skipped, so each name keeps the position
            // of its first occurrence.
            if (ordner.Length > 0)
                foreach (var s in Bridge.FarbschemenLesen(ordner))
                    if (s.Name.Length > 0 && !liste.Contains(s.Name)) liste.Add(s.Name);
        }
        catch (Exception ex) { Protokoll.Schreiben("Repaints lesen: " + ex.Message); }

        // The list is cached even when reading failed, so an error yields an empty list until
        // restart. Two threads may both read and the later write wins.
        lock (_gemerkt) _gemerkt[gemerktSchluessel] = liste;
        return liste;
    }

    /// <summary>
    /// Die Stelle des Repaints in der Liste - bzw. -1, wenn es nicht darin steht, und 0, wenn
    /// gar keins angegeben ist.
    /// </summary>
    public static int Nummer(string busOrdner, string busDatei, string repaint)
    {
        if (repaint.Trim().Length == 0) return 0;
        var liste = Liste(busOrdner, busDatei);

        // Zuerst: derselbe Name, Gross/Klein egal.
        for (var i = 0; i < liste.Count; i++)
            if (string.Equals(liste[i], repaint, StringComparison.CurrentCultureIgnoreCase)) return i;

        // Dann: dieselbe Lackierung, andere Schreibweise - Leerzeichen, Unterstriche, Bindestriche
        // raus, Gross/Klein egal. Die frueheste Nummer gewinnt.
        var schluessel = Blank(repaint);
        // Loose match: "Stadt_Linie-1" and "stadt linie 1" both become "STADTLINIE1".
        for (var i = 0; i < liste.Count; i++)
            if (Blank(liste[i]) == schluessel) return i;

        // Also -1 when the list is empty or could not be read.
        return -1;
    }

    static readonly Dictionary<string, List<string>> _gemerkt = new(StringComparer.OrdinalIgnoreCase);

    static string Blank(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
            if (ch is not (' ' or '_' or '-')) sb.Append(char.ToUpperInvariant(ch));
        return sb.ToString();
    }
}
