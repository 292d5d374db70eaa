/*
 * Runs each name in a fixed table through Bridge.IsHornName, compares the verdict with the
 * expected one and writes a plain-text report to the given file. Mismatches are counted and marked
 * in their row. A closing line reports either a pass or the number of misfiled names. A failure to
 * write the file is swallowed, so the caller gets no sign of it.
 */
using System;
using System.IO;
using System.Text;

namespace JalbeRo;

/// <summary>
/// Selbsttest der Hupenerkennung: prueft Variablennamen aus der Fahrzeugflotte gegen
/// <c>Bridge.IsHornName</c>.
/// </summary>
public static class HupeProbe
{
    /// <summary>
    /// There are 21 cases: 7 expect a horn trigger and 14 are near-miss names for visibility,
    /// light, volume, pitch, air supply, animation or timing values. "AI_Horn" is lowered here, so
    /// the check receives "ai_horn".
    /// </summary>
    private static readonly (string Name, bool ErwartetHupe, string Sinn)[] Faelle =
    {
        ("cockpit_hupe",               true,  "die Hupe"),
        ("cockpit_hupe_swheel",        true,  "Hupenknopf im Lenkrad"),
        ("horn",                       true,  "Systemname"),
        ("hupe",                       true,  "Systemname"),
        ("sound_horn",                 true,  "Systemname"),
        ("AI_Horn".ToLowerInvariant(), true,  "Systemname der KI"),
        ("druckluftfanfare",           true,  "Fanfare - der Ausloeser selbst"),
        ("cp_hornl_visible",           false, "Sichtbarkeit des Bauteils - dauerhaft 1"),
        ("cp_hornm_visible",           false, "Sichtbarkeit des Bauteils - dauerhaft 1"),
        ("cp_hornu_visible",           false, "Sichtbarkeit des Bauteils - dauerhaft 1"),
        ("cp_actia_hornlight_sw",      false, "Schalter der Hupen-Leuchte (englisch light)"),
        ("cp_actia_hornlight_sw_active", false, "dasselbe, Zustand"),
        ("cockpit_hupe_volume",        false, "Lautstaerke"),
        ("hupe_lautstaerke",           false, "Lautstaerke, deutsch"),
        ("lichthupe",                  false, "Lichthupe - ein Lichtblitz, kein Ton"),
        ("cp_lichthupe_sw",            false, "Lichthupenschalter"),
        ("hupe_pitch",                 false, "Tonhoehe"),
        ("fanfare_luftdruck",          false, "Druckluftvorrat, nicht der Ausloeser"),
        ("hupe_tank",                  false, "Vorratsbehaelter"),
        ("hupe_anim",                  false, "Ablauf der Bewegung"),
        ("hupe_delay",                 false, "Ablaufsteuerung"),
    };

    /// <summary>
    /// Prueft alle Faelle und schreibt das Ergebnis in die Datei.
    /// </summary>
    public static void Laufen(string datei)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Hupenerkennung - Selbsttest");
        sb.AppendLine("Namen aus den varlist-Dateien der Fahrzeugflotte.");
        sb.AppendLine();
        // Name is left-aligned in 34 characters; expected and actual are right-aligned in 10 each.
        // This header uses the same widths as the rows so the columns line up.
        sb.AppendLine($"{"Variablenname",-34}{"erwartet",10}{"ist",10}  Bedeutung");

        int fehler = 0;
        foreach (var (name, erwartet, sinn) in Faelle)
        {
            bool ist = Bridge.IsHornName(name);
            bool ok = ist == erwartet;
            if (!ok) fehler++;
            // Example: if "lichthupe" were judged a horn, its row would show "-" under expected,
            // "Hupe" under actual, and "FEHLER: " before its meaning.
            sb.AppendLine($"{name,-34}{(erwartet ? "Hupe" : "-"),10}{(ist ? "Hupe" : "-"),10}  {(ok ? "" : "FEHLER: ")}{sinn}");
        }
        sb.AppendLine();
        // Any single mismatch fails the whole test; the message carries the count, for example
        // "DURCHGEFALLEN: 2 Namen ...".
        sb.AppendLine(fehler == 0
            ? "Bestanden: Nur der Hupendruck zaehlt, keine Eigenschaft der Hupe."
            : $"DURCHGEFALLEN: {fehler} Namen werden falsch eingeordnet - Dauerhupe droht.");

        // Write errors are swallowed, so a missing report file is the only sign of an unwritable
        // path.
        try { File.WriteAllText(datei, sb.ToString()); } catch { }
    }
}
