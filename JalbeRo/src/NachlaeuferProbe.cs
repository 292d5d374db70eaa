/*
 * Runs a self-test of Bridge.SpawnFundFertig by replaying scripted per-round spawn observations
 * and checking the round in which the search stops and whether the trailer was seen by then.
 * Laufen walks each case in the Faelle table, builds up the per-round state that SpawnFundFertig
 * expects, and stops at its first true answer. It writes an aligned report with a pass or fail
 * summary to the console and to a file.
 */
using System;
using System.IO;
using System.Text;

namespace JalbeRo;

/// <summary>
/// Selbsttest fuer <see cref="Bridge.SpawnFundFertig"/>: Wann darf die Suche
/// nach dem eben erzeugten Bus aufhoeren, wenn ggf. ein Nachlaeufer erwartet wird?
/// </summary>
public static class NachlaeuferProbe
{
    /// <summary>
    /// One search round as observed: whether the main bus, any bus, or the trailer was found in
    /// that round.
    /// </summary>
    private readonly record struct Runde(bool Haupt, bool Irgendeiner, bool Trailer);

    /// <summary>
    /// A test case: label, whether a trailer is expected, the scripted rounds, the zero-based round
    /// in which the search should end, and whether the trailer should have been seen by then.
    /// </summary>
    private readonly record struct Fall(string Was,
                                        bool TrailerErwartet,
                                        Runde[] Runden,
                                        int SollRunde,
                                        bool SollTrailer);

    /// <summary>
    /// In "Nachlaeufer bleibt aus", five rounds never show a trailer, yet the search must still end
    /// at round 3 without one.
    /// </summary>
    static readonly Fall[] Faelle =
    {
        // kein Nachlaeufer zu erwarten: Hauptbus reicht
        new("Solobus, sofort da",
            TrailerErwartet: false,
            Runden: new[] { new Runde(true, true, false) },
            SollRunde: 0, SollTrailer: false),
        new("Solobus, erst in Runde 3",
            TrailerErwartet: false,
            Runden: new[] { new Runde(false, false, false), new Runde(false, false, false),
                            new Runde(false, false, false), new Runde(true, true, false) },
            SollRunde: 3, SollTrailer: false),
        new("unerkanntes Modell: ab Runde 2 der erstbeste",
            TrailerErwartet: false,
            Runden: new[] { new Runde(false, true, false), new Runde(false, true, false),
                            new Runde(false, true, false) },
            SollRunde: 2, SollTrailer: false),

        // Gelenkbus: auf den Nachlaeufer warten
        new("Gelenkbus, beide sofort da",
            TrailerErwartet: true,
            Runden: new[] { new Runde(true, true, true) },
            SollRunde: 0, SollTrailer: true),
        new("Gelenkbus, Nachlaeufer eine Runde spaeter",
            TrailerErwartet: true,
            Runden: new[] { new Runde(true, true, false), new Runde(true, true, true) },
            SollRunde: 1, SollTrailer: true),
        new("Gelenkbus, Nachlaeufer zwei Runden spaeter",
            TrailerErwartet: true,
            Runden: new[] { new Runde(true, true, false), new Runde(true, true, false),
                            new Runde(true, true, true) },
            SollRunde: 2, SollTrailer: true),

        // der Nachlaeufer faellt komplett aus
        new("Nachlaeufer bleibt aus: nach drei Runden trotzdem weiter",
            TrailerErwartet: true,
            Runden: new[] { new Runde(true, true, false), new Runde(true, true, false),
                            new Runde(true, true, false), new Runde(true, true, false),
                            new Runde(true, true, false) },
            SollRunde: 3, SollTrailer: false),
        new("unerkanntes Modell mit Heck",
            TrailerErwartet: true,
            Runden: new[] { new Runde(false, true, false), new Runde(false, true, false),
                            new Runde(false, true, false), new Runde(false, true, true) },
            SollRunde: 3, SollTrailer: true),
    };

    /// <summary>
    /// Builds the report in memory first, so the console gets it even if writing the file fails.
    /// </summary>
    public static void Laufen(string datei)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Nachlaeufer beim Spawn - Selbsttest");
        sb.AppendLine("Wann darf die Suche nach dem eben erzeugten Bus aufhoeren?");
        sb.AppendLine();
        sb.AppendLine(string.Format("{0,-52} {1,7} {2,7} {3,8}", "Fall", "Runde", "soll", "Heck"));

        // Counts the cases whose stop round or trailer flag differs from the expectation.
        int falsch = 0;
        foreach (var f in Faelle)
        {
            // Runde, in der die Suche endet (oder -1)
            int fundRunde = -1;
            // Once true it stays true, so SpawnFundFertig sees whether the trailer appeared in
            // this or any earlier round.
            var heckGesehen = false;
            // Set once, to the first round in which the main bus or any bus showed up; in
            // "Solobus, erst in Runde 3" that is 3.
            var hauptVorherGesehen = -1;
            for (var runde = 0; runde < f.Runden.Length; runde++)
            {
                var r = f.Runden[runde];
                if (r.Trailer) heckGesehen = true;
                if (hauptVorherGesehen < 0 && (r.Haupt || r.Irgendeiner))
                    hauptVorherGesehen = runde;

                // Stops at the first round in which SpawnFundFertig answers true; if it never
                // does, fundRunde stays -1.
                if (Bridge.SpawnFundFertig(r.Haupt, r.Irgendeiner,
                                           f.TrailerErwartet,
                                           heckGesehen, runde, hauptVorherGesehen))
                {
                    fundRunde = runde;
                    break;
                }
            }

            // wurde der Nachlaeufer bis zur Fundrunde gesehen?
            bool heckInFund = false;
            // Scans up to the stop round, or through the last round if the search never stopped.
            // In "Gelenkbus, Nachlaeufer eine Runde spaeter" the stop is round 1, whose trailer
            // flag gives "ja".
            for (var runde = 0; runde <= (fundRunde < 0 ? f.Runden.Length - 1 : fundRunde); runde++)
                if (f.Runden[runde].Trailer) heckInFund = true;

            // A case passes only if both the stop round and the trailer flag match.
            var okay = fundRunde == f.SollRunde && heckInFund == f.SollTrailer;
            if (!okay) falsch++;
            // The columns are padded to the same widths as the header, so the rows line up.
            sb.AppendLine(string.Format("{0,-52} {1,7} {2,7} {3,8} {4}",
                f.Was,
                fundRunde,
                f.SollRunde,
                heckInFund ? "ja" : "nein",
                okay ? "" : "  FEHLER (Heck soll " + (f.SollTrailer ? "ja" : "nein") + ")"));
        }

        sb.AppendLine();
        sb.AppendLine(falsch == 0
            ? "Bestanden: Auf den Nachlaeufer wird gewartet, aber nicht ewig."
            : "DURCHGEFALLEN: " + falsch + " Faelle stimmen nicht.");

        var text = sb.ToString();
        Console.Write(text);
        // UTF8Encoding(false) writes no byte order mark, and any failure to write the file is
        // swallowed.
        try { File.WriteAllText(datei, text, new UTF8Encoding(false)); }
        catch { /* dem Aufrufer gleich gleichgueltig */ }
    }
}
