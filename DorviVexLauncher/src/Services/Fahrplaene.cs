/*
 * Lists the bus line plans a player may drive on a map and turns one plan into its circulations,
 * with times and XP estimates for each trip. Liste and Umlaeufe both start from the map's TTData
 * folder given by TtOrdner. Liste also merges plans from dated Chrono folders that apply on the
 * chosen day. Umlaeufe finds the plan's folder through TtlOrdner, then reads each referenced .ttp
 * trip once through FahrtLesen. Times are held as minutes after midnight and formatted as HH:MM,
 * which the records use for display text and for a bar on a 3-to-27 o'clock timeline.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DorviVex.Launcher.Services;

public static class Fahrplaene
{
    /// <summary>
    /// A trip's XP is round(minutes × weight × 1.25 × 1.2); for example, a 20-minute line trip
    /// gives round(20 × 1.25 × 1.2) = 30.
    /// </summary>
    const double XpJeSollminute = 1.25;
    const double XpZuschlagPuenktlich = 0.20;
    /// <summary>
    /// Weight for trips without a line number; a 20-minute service trip gives round(20 × 0.5 × 1.25
    /// × 1.2) = 15.
    /// </summary>
    const double XpBetriebsfahrt = 0.50;

    /// <summary>Alle <c>.ttl</c> aus <c>…\OMSI 2\maps\&lt;Karte&gt;\TTData</c>.</summary>
    public static List<Fahrplan> Liste(string karteOrdner)
        => Liste(karteOrdner, DateTime.Today);

    /// <summary>Alle Busläufe, die an diesem Tag fahren.</summary>
    public static List<Fahrplan> Liste(string karteOrdner, DateTime tag)
    {
        var aus = new List<Fahrplan>();
        var basis = TtOrdner(karteOrdner);
        if (basis.Length == 0) return aus;

        // Files are keyed by name, ignoring case, so a Chrono file with the same name replaces the
        // base one. Among Chrono steps, the last applicable one in Chrono.Schritte order wins.
        var dateien = new Dictionary<string, (string Pfad, string Chrono)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Base files come first and carry an empty Chrono name.
            foreach (var p in Directory.EnumerateFiles(basis, "*.ttl")) dateien[Path.GetFileName(p)] = (p, "");
            foreach (var s in Chrono.Schritte(karteOrdner))
            {
                if (!s.Gilt(tag)) continue;
                var ttdata = Path.Combine(s.Ordner, "TTData");
                if (!Directory.Exists(ttdata)) continue;
                foreach (var p in Directory.EnumerateFiles(ttdata, "*.ttl"))
                    dateien[Path.GetFileName(p)] = (p, s.Name);
            }
            // Only plans that FuerSpieler accepts are listed.
            foreach (var (datei, v) in dateien)
                if (FuerSpieler(v.Pfad))
                    aus.Add(new Fahrplan(datei, Path.GetFileNameWithoutExtension(datei), v.Chrono));
        }
        catch (Exception ex) { Protokoll.Schreiben("Fahrplaene lesen: " + ex.Message); }
        // An exception stops the scan, but whatever was collected is still sorted and returned.
        aus.Sort((x, y) => string.Compare(x.Name, y.Name, StringComparison.CurrentCultureIgnoreCase));
        return aus;
    }

    /// <summary>Der Ordner, in dem der Lauf liegt: zuerst der Chrono-Ordner, in dem der Start
    /// ausgewählt hat, sonst die Hauptkarte, zuletzt irgendein Chrono-Plan.</summary>
    internal static string TtlOrdner(string karteOrdner, string ttlDatei, string chrono)
    {
        var basis = TtOrdner(karteOrdner);
        if (basis.Length == 0 || ttlDatei.Length == 0) return basis;
        try
        {
            // A given Chrono name points to maps/<map>/Chrono/<name>/TTData, beside the base
            // TTData folder.
            if ((chrono ?? "").Length > 0)
            {
                var c = Path.Combine(Path.GetDirectoryName(basis) ?? "", "Chrono", chrono, "TTData");
                if (File.Exists(Path.Combine(c, ttlDatei))) return c;
            }
            if (File.Exists(Path.Combine(basis, ttlDatei))) return basis;
            var aus = basis;
            // The last Chrono step that holds the file wins. If none does, basis comes back
            // without the file, and Umlaeufe rejects that case with File.Exists.
            foreach (var s in Chrono.Schritte(karteOrdner))
                if (File.Exists(Path.Combine(s.Ordner, "TTData", ttlDatei)))
                    aus = Path.Combine(s.Ordner, "TTData");
            return aus;
        }
        catch { return basis; }
    }

    internal static bool FuerSpieler(string ttlPfad)
    {
        // A file that cannot be read counts as not released.
        try { return FreigabeInZeilen(OmsiText.Zeilen(ttlPfad)); }
        catch { return false; }
    }

    /// <summary>Steht <c>[userallowed]</c> vor dem ersten <c>[newtour]</c>, darf der Spieler
    /// den Plan fahren.</summary>
    internal static bool FreigabeInZeilen(string[] zeilen)
    {
        // Lines are trimmed and compared ignoring case, and an empty file gives false.
        foreach (var z0 in zeilen)
        {
            var z = z0.Trim();
            if (z.Equals("[userallowed]", StringComparison.OrdinalIgnoreCase)) return true;
            if (z.Equals("[newtour]", StringComparison.OrdinalIgnoreCase)) return false;
        }
        return false;
    }

    /// <summary>Ob der Linienplan einen Umlauf mit genau diesem Namen hat.</summary>
    internal static bool HatUmlauf(string ttlPfad, string umlauf)
    {
        var u = (umlauf ?? "").Trim();
        var datei = ttlPfad ?? "";
        if (u.Length == 0 || datei.Length == 0) return false;
        try
        {
            var z = OmsiText.Zeilen(datei);
            // The tour name is the line right after [newtour]. Stopping at Length - 1 keeps z[i +
            // 1] in range.
            for (int i = 0; i < z.Length - 1; i++)
                if (z[i].Trim().Equals("[newtour]", StringComparison.OrdinalIgnoreCase)
                    && z[i + 1].Trim().Equals(u, StringComparison.OrdinalIgnoreCase))
                    return true;
        }
        catch (Exception ex) { Protokoll.Schreiben("Umlauf suchen: " + ex.Message); }
        return false;
    }

    /// <summary>Umläufe eines Linienplans, einer je <c>[newtour]</c>: der Name des Umlaufs,
    /// zeitlicher Rahmen und die einzelnen Fahrten mit möglichem XP je Fahrt.</summary>
    public static List<Umlauf> Umlaeufe(string karteOrdner, string ttlDatei, string chrono = "")
    {
        var aus = new List<Umlauf>();
        var basis = TtOrdner(karteOrdner);
        if (basis.Length == 0 || ttlDatei.Length == 0) return aus;
        var ordner = TtlOrdner(karteOrdner, ttlDatei, chrono);
        var pfad = Path.Combine(ordner, ttlDatei);
        if (!File.Exists(pfad)) return aus;
        // Caches trips by .ttp name, so a trip used by several tours is read only once per call.
        var fahrten = new Dictionary<string, Fahrt>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var z = OmsiText.Zeilen(pfad);
            string name = "";
            int tage = -1;
            var abfahrten = new List<double>();
            var teile = new List<(Fahrt Fahrt, int Profil)>();
            // Turns the tour gathered so far into an Umlauf. It runs at each new [newtour] and
            // once at the end, and drops a tour that has no name or no trips.
            void Abschliessen()
            {
                if (name.Length == 0 || abfahrten.Count == 0) return;
                double max = 0; var linien = new List<string>(); var einzeln = new List<Einzelfahrt>();
                for (int k = 0; k < teile.Count; k++)
                {
                    var dauer = teile[k].Fahrt.Dauer(teile[k].Profil);
                    bool betrieb = teile[k].Fahrt.Linie.Length == 0;
                    // MaxXp is rounded once over the weighted sum, so it can differ from the sum
                    // of the per-trip rounded Xp.
                    max += dauer * (betrieb ? XpBetriebsfahrt : 1);
                    if (!betrieb) linien.Add(teile[k].Fahrt.Linie);
                    einzeln.Add(new Einzelfahrt(Uhr(abfahrten[k]), Uhr(abfahrten[k] + dauer),
                        teile[k].Fahrt.Linie, teile[k].Fahrt.Ziel,
                        (int)Math.Round(dauer * (betrieb ? XpBetriebsfahrt : 1) * XpJeSollminute * (1 + XpZuschlagPuenktlich)),
                        betrieb, Haltestellen.Name(karteOrdner, teile[k].Fahrt.ErsteHalt), teile[k].Fahrt.ErsteHalt));
                }
                // The end time is the last departure plus the duration of the last trip.
                var ende = abfahrten[^1] + (teile.Count > 0 ? teile[^1].Fahrt.Dauer(teile[^1].Profil) : 0);
                // The main line is the most frequent line among non-service trips. On a tie the
                // first one seen wins, because GroupBy keeps first-seen order and
                // OrderByDescending is stable.
                aus.Add(new Umlauf(name, linien.GroupBy(l => l).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault() ?? "",
                    Uhr(abfahrten[0]), Uhr(ende), abfahrten.Count,
                    (int)Math.Round(max * XpJeSollminute * (1 + XpZuschlagPuenktlich)), einzeln,
                    einzeln.Count > 0 ? einzeln[0].Start : "", einzeln.Count > 0 ? einzeln[^1].Ziel : "", tage));
                // name and tage stay set until the next [newtour] overwrites them.
                abfahrten.Clear(); teile.Clear();
            }
            for (int i = 0; i < z.Length; i++)
            {
                string zeile = z[i].Trim();
                // Tags here must match exactly, including case, unlike in HatUmlauf.
                if (zeile == "[newtour]" && i + 1 < z.Length)
                {
                    Abschliessen();
                    name = z[i + 1].Trim();
                    // OMSI zählt die Wochentage als Bitmaske: Montag 1, Dienstag 2, …
                    tage = i + 3 < z.Length && int.TryParse(z[i + 3].Trim(), out var m) && m > 0 ? m : -1;
                    continue;
                }
                // An [addtrip] block holds the trip name, the profile index and the departure in
                // minutes on its next three lines. Trips before any named tour are ignored.
                if (zeile != "[addtrip]" || i + 3 >= z.Length || name.Length == 0) continue;
                var tt = z[i + 1].Trim(); int halt = Ganz(z[i + 2]); double von = Zahl(z[i + 3]);
                // Zahl returns -1 for text it cannot parse, so such trips are skipped.
                if (von < 0) continue;
                if (!fahrten.TryGetValue(tt, out var f))
                    fahrten[tt] = f = FahrtLesen(File.Exists(Path.Combine(ordner, tt + ".ttp")) ? ordner : basis, tt);
                abfahrten.Add(von); teile.Add((f, halt));
            }
            Abschliessen();
        }
        catch (Exception ex) { Protokoll.Schreiben("Umlaeufe lesen (" + ttlDatei + "): " + ex.Message); }
        return aus;
    }

    /// <summary>
    /// An empty Linie marks a service trip, and ErsteHalt is the first station entry of the trip
    /// file.
    /// </summary>
    sealed record Fahrt(string Linie, string Ziel, IReadOnlyList<double> Profile, string ErsteHalt = "")
    {
        /// <summary>Fahrzeit im Profil <paramref name="profil"/>; gibt es dieses Profil nicht,
        /// die des ersten Profils.</summary>
        public double Dauer(int profil) => Profile.Count > 0
            ? Profile[profil >= 0 && profil < Profile.Count ? profil : 0]
            : 0;
    }

    static Fahrt FahrtLesen(string ttOrdner, string name)
    {
        try
        {
            var pfad = Path.Combine(ttOrdner, name + ".ttp");
            if (!File.Exists(pfad)) return new Fahrt("", "", Array.Empty<double>());
            var z = OmsiText.Zeilen(pfad);
            string linie = "", ziel = "", start = "";
            var profile = new List<double>();
            for (int i = 0; i < z.Length; i++)
            {
                string zeile = z[i].Trim();
                // In a [trip] block the destination is two lines after the tag and the line number
                // three lines after. A later block overrides an earlier one.
                if (zeile == "[trip]" && i + 3 < z.Length) { ziel = z[i + 2].Trim(); linie = z[i + 3].Trim(); }
                else if (zeile == "[profile]" && i + 2 < z.Length) profile.Add(Math.Max(0, Zahl(z[i + 2])));
                else if ((zeile == "[station_typ2]" || zeile == "[station]")) { if (start.Length == 0 && i + 1 < z.Length) start = z[i + 1].Trim(); }
            }
            return new Fahrt(linie, ziel, profile, start);
        }
        catch { return new Fahrt("", "", Array.Empty<double>()); }
    }

    /// <summary>
    /// Returns "" on any failure, and callers treat "" as having no timetable data.
    /// </summary>
    internal static string TtOrdner(string karteOrdner)
    {
        try
        {
            if (karteOrdner.Length == 0) return "";
            var omsi = JalbeRo.PluginInstaller.FindOmsiDir();
            if (omsi.Length == 0) return "";
            var p = Path.Combine(omsi, "maps", karteOrdner, "TTData");
            return Directory.Exists(p) ? p : "";
        }
        catch { return ""; }
    }

    static string Uhr(double minuten)
    {
        // A negative value is wrapped once by a day, so -30 gives "23:30". Values of 1440 or more
        // stay unwrapped, so 1510 gives "25:10".
        int t = (int)Math.Round(minuten); if (t < 0) t += 1440;
        return (t / 60).ToString("00") + ":" + (t % 60).ToString("00");
    }

    /// <summary>"H:MM" in Minuten seit Mitternacht, -1 bei falscher Form.</summary>
    public static int Minuten(string uhrzeit)
    {
        // Hours have no upper bound, so "25:10" gives 1510.
        var t = (uhrzeit ?? "").Trim().Split(':');
        if (t.Length != 2 || !int.TryParse(t[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var h)
            || !int.TryParse(t[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var m)
            || h < 0 || m < 0 || m > 59) return -1;
        return h * 60 + m;
    }

    /// <summary>Gleiche Uhrzeit, auch über Mitternacht hinaus.</summary>
    public static bool GleicheUhrzeit(string a, string b)
    {
        int ma = Minuten(a), mb = Minuten(b);
        if (ma < 0 || mb < 0) return string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.Ordinal);
        // Compared modulo one day, so "25:10" equals "1:10". If either value is not a time, the
        // trimmed texts are compared instead.
        return ma % 1440 == mb % 1440;
    }

    /// <summary>
    /// Invariant culture expects a decimal point. The fallbacks are -1 for Zahl and 0 for Ganz.
    /// </summary>
    static double Zahl(string s) => double.TryParse(s.Trim(), NumberStyles.Float,
        CultureInfo.InvariantCulture, out var v) ? v : -1;
    static int Ganz(string s) => int.TryParse(s.Trim(), NumberStyles.Integer,
        CultureInfo.InvariantCulture, out var v) ? v : 0;

    public sealed record Fahrplan(string Datei, string Name, string Chrono = "")
    {
        public override string ToString() => this.Chrono.Length > 0 ? Name + "  ·  " + this.Chrono : Name;
    }

    /// <param name="Tage">Bitmaske der fahrenden Wochentage (Montag 1, Dienstag 2, … Sonntag 64); -1:
    /// jeden Tag.</param>
    public sealed record Umlauf(string Name, string Linie, string Von, string Bis,
        int Fahrten, int MaxXp, List<Einzelfahrt> Einzelfahrten, string Start = "", string Ziel = "",
        int Tage = -1)
    {
        /// <summary>
        /// DayOfWeek counts Sunday as 0, so (d + 6) % 7 puts Monday on bit 0 and Sunday on bit 6.
        /// Wednesday (3) tests bit 2, which is the value 4.
        /// </summary>
        public bool FaehrtAm(DateTime tag) => Tage < 0 || (Tage & 1 << (((int)tag.DayOfWeek + 6) % 7)) != 0;

        public string Rechts => Sprache.T("{0} Fahrten · max. {1} XP", Fahrten, MaxXp);
        public string Unten => (Linie.Length > 0 ? Sprache.T("Linie {0}", Linie) : "")
             + (Start.Length > 0 || Ziel.Length > 0 ? (Linie.Length > 0 ? " · " : "") + Start + " → " + Ziel : "");

        /// <summary>Balken auf der Uhrzeitleiste von 3 Uhr bis 27 Uhr.</summary>
        public double BalkenVor => Math.Clamp((Minuten(Von) - 180) / 1440.0, 0, 1);
        /// <summary>
        /// An end before the start adds a day. The minimum width of 0.005 shrinks to whatever room
        /// is left after BalkenVor.
        /// </summary>
        public double BalkenLang => Math.Clamp((Minuten(Bis) - Minuten(Von) + (Minuten(Bis) < Minuten(Von) ? 1440 : 0)) / 1440.0,
            Math.Min(0.005, 1 - this.BalkenVor), 1 - this.BalkenVor);
        public double BalkenNach => Math.Max(0, 1 - this.BalkenVor - this.BalkenLang);

        /// <summary>
        /// Times before 03:00 move past midnight, so "01:30" becomes 1530 and BalkenVor becomes
        /// (1530 − 180) / 1440 ≈ 0.94. Text that cannot be parsed gives 0.
        /// </summary>
        internal static int Minuten(string hhmm)
        {
            var t = (hhmm ?? "").Split(':');
            if (t.Length < 2 || !int.TryParse(t[0], out var h) || !int.TryParse(t[1], out var m)) return 0;
            int v = h * 60 + m; return v < 180 ? v + 1440 : v;
        }

        public override string ToString() => (Linie.Length > 0 ? Sprache.T("Linie {0}", Linie) + " · " : "")
            + Sprache.T("Umlauf {0} ({1}–{2}) · {3} Fahrten · max. {4} XP", Name, Von, Bis, Fahrten, MaxXp);
    }

    /// <summary>Eine Fahrt des Umlaufs mit max. XP nach 1,25 × Sollminuten × 1,2.
    /// <paramref name="Start"/> ist der Haltestellenname, <paramref name="StartNr"/> der Eintrag aus
    /// dem Netz.</summary>
    public sealed record Einzelfahrt(string Von, string Bis, string Linie, string Ziel, int Xp,
        bool Betriebsfahrt, string Start = "", string StartNr = "")
    {
        /// <summary>
        /// The destination is shown unless this is a service trip whose destination reads
        /// "Betriebsfahrt".
        /// </summary>
        public override string ToString() => Von + " – " + Bis + "  "
            + (Linie.Length > 0 ? Sprache.T("Linie {0}", Linie) : Sprache.T("Betriebsfahrt"))
            + (Ziel.Length > 0 && (Linie.Length > 0 || Ziel != "Betriebsfahrt") ? "  " + Ziel : "")
            + "  ·  " + Sprache.T("max. {0} XP", Xp);
    }
}
