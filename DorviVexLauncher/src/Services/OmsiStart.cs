using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.IO;
using System.Globalization;
using JalbeRo;

namespace DorviVex.Launcher.Services;

/// <summary>
/// Richtet das Spiel vor dem Start ein: Karte aktivieren und eine Startsituation schreiben
/// (`[map]`, `[time]`, `[centerkachel]`, `[mapcam]`, `[egopos]`, dazu Bus, Anhänger und Fahrt).
/// </summary>
public static class OmsiStart
{
    /// <summary>
    /// Base name of the situation written to the Situations folder; Aufraeumen deletes every file
    /// there that starts with this name plus a dot.
    /// </summary>
    public const string SituationsName = "JalbeRo Dienst";

    /// <summary>Direktstart: Omsi.exe mit laststn.osn als Argument starten. Umgebungsvariable
    /// JALBERO_DIREKTSTART = 0 startet ohne Argument.</summary>
    public static bool DirektStart => (Environment.GetEnvironmentVariable("JALBERO_DIREKTSTART") ?? "1").Trim() != "0";

    /// <summary>
    /// Relative name only; it resolves against the working directory, which Starten sets to the
    /// game folder.
    /// </summary>
    public static string StartArgument() => DirektStart ? "laststn.osn" : "";

    /// <summary>«Anhänger als Zug schicken»: Gelenkbus + Anhänger als eine .zug-Datei.
    /// Umgebungsvariable JALBERO_ZUG = 0 schaltet ab (dann kommt der Anhänger als
    /// zweites Fahrzeug in die Situation).</summary>
    public static bool ZugWeg => !string.Equals(
        Environment.GetEnvironmentVariable("JALBERO_ZUG"), "0", StringComparison.Ordinal);

    /// <summary>
    /// Every failure returns Ok=false with a message rather than throwing. Datei stays empty until
    /// the situation path is known, and Situation is filled only when the Situations copy was
    /// written.
    /// </summary>
    public static Ergebnis Starten(string karteOrdner, DateTime wann,
        Einstiege.Einstieg? einstieg = null, string busDatei = "", string hof = "", int repaint = 0,
        Fahrtwahl? fahrt = null, string anhaenger = "", string kennzeichen = "", string wagennummer = "")
    {
        string omsi;
        try { omsi = PluginInstaller.FindOmsiDir(); }
        catch (Exception ex) { return new Ergebnis(false, ex.Message, "", wann); }
        // FindOmsiDir may return an empty string instead of throwing, so both cases are checked.
        if (omsi.Length == 0 || !Directory.Exists(omsi))
            return new Ergebnis(false, Sprache.T("Der OMSI-Ordner wurde nicht gefunden."), "", wann);
        string exe = Path.Combine(omsi, "Omsi.exe");
        if (!File.Exists(exe))
            return new Ergebnis(false, Sprache.T("Omsi.exe steht nicht in {0}.", omsi), "", wann);
        // Hofsammlung sofort, nicht mit dem App-Takt.
        HofsammlungDienst.Verteilen(einschliesslichZu: true);
        // An empty map folder skips this check; the situation then goes to the game folder's own
        // laststn.osn.
        if (karteOrdner.Length > 0 && !Directory.Exists(Path.Combine(omsi, "maps", karteOrdner)))
            return new Ergebnis(false, Sprache.T("Die Karte {0} ist hier nicht installiert.", karteOrdner), "", wann);

        // Nennt der Bus seinen Nachlaeufer selbst ([couple_back]), gibt es keine Zugdatei:
        // der Anhaenger kommt als zweites Fahrzeug in die Situation.
        bool nenntsSeinHeckSelbst = anhaenger.Length > 0 && busDatei.Length > 0
            && NenntSeinHeckSelbst(omsi, busDatei);
        // This check runs before the train decision, because a bus that names its own rear vehicle
        // must not also be sent as a .zug.
        if (nenntsSeinHeckSelbst)
            Protokoll.Schreiben("Dienst laden: " + busDatei + " nennt sein Heck selbst ([couple_back]) - keine Zugdatei, der Nachlaeufer kommt als zweites Fahrzeug.");

        // Gelenkbus mit Anhaenger als Zug schicken (ZugWeg): eine .zug-Datei mit beiden Fahrzeugen.
        var zug = "";
        // If writing the train file fails, zug stays empty and the trailer falls back to a second
        // vehicle entry.
        if (anhaenger.Length > 0 && busDatei.Length > 0 && ZugWeg && !nenntsSeinHeckSelbst)
        {
            try
            {
                const string zugName = "JalbeRo Dienst.zug";
                File.WriteAllText(Path.Combine(omsi, zugName), Zuginhalt(busDatei, anhaenger), new UTF8Encoding(false));
                zug = zugName;
                Protokoll.Schreiben($"Dienst laden: Gelenkbus als Zug - {zug} mit {busDatei} + {anhaenger}");
            }
            catch (Exception ex) { Protokoll.Fehler("Zugdatei schreiben", ex); }
        }
        // With a train file, the situation names the .zug instead of the bus and drops the
        // separate trailer entry, so the trailer is never placed twice.
        var datei = zug.Length > 0 ? zug : busDatei;
        var anhaengerOhneZug = zug.Length > 0 ? "" : anhaenger;

        // laststn.osn im Kartenordner, ohne Karte im OMSI-Ordner.
        var global = karteOrdner.Length > 0
            ? Path.Combine(omsi, "maps", karteOrdner, "laststn.osn")
            : Path.Combine(omsi, "laststn.osn");
        try
        {
            // The backup is taken before the first overwrite, so a user's own situation survives
            // the first launch.
            Sichern(global);
            // UTF-16 little-endian with a BOM (UnicodeEncoding(false, true)); the text is rebuilt
            // for each file written.
            File.WriteAllText(global, Situation(karteOrdner, wann, einstieg, datei, hof, repaint, fahrt, anhaengerOhneZug, kennzeichen, wagennummer), new UnicodeEncoding(false, true));
            // Zusätzlich die globale laststn.osn, falls sie nicht schon dieselbe Datei war.
            var omsiGlobal = Path.Combine(omsi, "laststn.osn");
            // Case-insensitive comparison because Windows paths ignore case; without a map folder
            // both paths are the same file.
            if (!string.Equals(omsiGlobal, global, StringComparison.OrdinalIgnoreCase))
            {
                Sichern(omsiGlobal);
                File.WriteAllText(omsiGlobal,
                    Situation(karteOrdner, wann, einstieg, datei, hof, repaint, fahrt, anhaengerOhneZug, kennzeichen, wagennummer), new UnicodeEncoding(false, true));
            }
        }
        catch (Exception ex) { Protokoll.Fehler("Situation schreiben", ex); return new Ergebnis(false, ex.Message, global, wann); }

        // Dazu die Situation "JalbeRo Dienst" im Situations-Ordner, wenn Einstieg und Bus bekannt sind.
        var situationErzeugt = "";
        // Without a start point or a bus, only laststn.osn is written and the result carries an
        // empty situation name.
        if (einstieg != null && busDatei.Length > 0)
        {
            try
            {
                var situationsOrdner = Path.Combine(omsi, "Situations");
                Directory.CreateDirectory(situationsOrdner);
                File.WriteAllText(Path.Combine(situationsOrdner, "JalbeRo Dienst.osn"), Situation(karteOrdner, wann, einstieg, datei, hof, repaint, fahrt, anhaengerOhneZug, kennzeichen, wagennummer),
                    new UnicodeEncoding(false, true));
                situationErzeugt = SituationsName;
            }
            catch (Exception ex) { Protokoll.Fehler("Situation unter Situations schreiben", ex); }
        }

        // Runs only after the situation files are written and even if the Situations copy failed;
        // it never throws.
        LetzteKarteSetzen(omsi, karteOrdner);

        try
        {
            // Direktstart (DirektStart): laststn.osn als Argument, sonst ohne Argument.
            var arg = StartArgument();
            Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = omsi, UseShellExecute = true, Arguments = arg });
            Protokoll.Schreiben("OMSI gestartet" + (arg.Length > 0 ? " (direkt: " + arg + ")" : "") + ", Situation: " + karteOrdner + " "
                + wann.ToString("dd.MM.yyyy HH:mm") + (einstieg != null ? " ab " + einstieg.Name : "")
                + (busDatei.Length > 0 ? " mit " + busDatei : "")
                + (situationErzeugt.Length > 0 ? " (Situation \"" + situationErzeugt + "\")" : ""));
            return new Ergebnis(true, "", global, wann, situationErzeugt);
        }
        catch (Exception ex) { Protokoll.Fehler("OMSI starten", ex); return new Ergebnis(false, ex.Message, global, wann, situationErzeugt); }
    }

    /// <summary>Nennt die Fahrzeugdatei des Busses selbst einen Nachlaeufer?
    /// (Eine Zeile [couple_back] genuegt.)</summary>
    internal static bool NenntSeinHeckSelbst(string omsi, string busDatei)
    {
        try
        {
            var datei = Path.Combine(omsi, busDatei);
            if (File.Exists(datei))
                foreach (var zeile in OmsiText.Zeilen(datei))
                    if (zeile.Trim().Equals("[couple_back]", StringComparison.OrdinalIgnoreCase))
                        return true;
        }
        catch (Exception ex) { Protokoll.Schreiben("couple_back lesen: " + ex.Message); }
        return false;
    }

    /// <summary>[vars]-Block für den Fahrzeug-Eintrag der Situation: Anzahl, dann je Name
    /// und Wert (Colorscheme, train_backcoupling).</summary>
    private static void VarBlock(StringBuilder t, int repaint, bool gekuppelt)
    {
        // The count line must match the number of name/value pairs that follow; a negative repaint
        // leaves out Colorscheme.
        int n = (repaint >= 0 ? 1 : 0) + (gekuppelt ? 1 : 0);
        t.Append("\r\n[vars]\r\n").Append(n).Append("\r\n");
        if (n == 0) return;
        if (repaint >= 0)
            t.Append("Colorscheme\r\n").Append(repaint.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
        // Kupplung nach hinten für das gekuppelte Fahrzeug.
        if (gekuppelt)
            t.Append("train_backcoupling\r\n1.000\r\n");
    }

    /// <summary>[stringvars]-Block für den Fahrzeug-Eintrag der Situation: Kennzeichen
    /// (ident) und Wagennummer (number), sofern gesetzt; sonst null Einträge.</summary>
    private static void StringVarBlock(StringBuilder t, string kennzeichen = "", string wagennummer = "")
    {
        // Anzeige-Texte: Kennzeichen (ident) und Wagennummer (number). Nur wenn
        // JALBERO_SCHILD nicht auf 0; leer = Standard der .bus-Datei.
        var eintraege = new List<(string Name, string Wert)>();
        if (SchildSetzen)
        {
            var ident = Einzeilig(kennzeichen);
            var nummer = Einzeilig(wagennummer);
            if (ident.Length > 0) eintraege.Add(("ident", ident));
            if (nummer.Length > 0) eintraege.Add(("number", nummer));
        }

        // The count is written even when it is zero, so the block is always present in the vehicle
        // entry.
        t.Append("\r\n[stringvars]\r\n").Append(eintraege.Count.ToString(CultureInfo.InvariantCulture)).Append("\r\n");
        foreach (var (name, wert) in eintraege)
            t.Append(name).Append("\r\n").Append(wert).Append("\r\n");
    }

    /// <summary>JALBERO_SCHILD=0 schaltet die editierten Anzeige-Texte der Situation ab.</summary>
    public static bool SchildSetzen => !string.Equals(
        Environment.GetEnvironmentVariable("JALBERO_SCHILD"), "0", StringComparison.Ordinal);

    /// <summary>
    /// Line breaks would split the value across lines in the line-based file, so they are turned
    /// into spaces.
    /// </summary>
    private static string Einzeilig(string? s) =>
        (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim();

    /// <summary>«Anhänger als Zug schicken»: der Inhalt der .zug-Datei, je Fahrzeug Datei
    /// und 0. Reihenfolge: führendes Fahrzeug zuerst, Heck hinten.</summary>
    internal static string Zuginhalt(string busDatei, string anhaenger)
        => busDatei + "\r\n0\r\n" + anhaenger + "\r\n0\r\n";

    /// <summary>Räumt die Dienst-Situation und die Zugdatei nach einem Dienst wieder auf.</summary>
    public static bool Aufraeumen()
    {
        try
        {
            var omsi = PluginInstaller.FindOmsiDir();
            // A missing game folder or a missing situation both report false; deleting the train
            // file is best effort either way.
            if (omsi.Length == 0) return false;
            try
            {
                var zug = Path.Combine(omsi, "JalbeRo Dienst.zug");
                if (File.Exists(zug)) File.Delete(zug);
            }
            catch { }
            var datei = Path.Combine(omsi, "Situations", "JalbeRo Dienst.osn");
            // Returns false when the main .osn is already gone, and the side files are then left
            // alone.
            if (!File.Exists(datei)) return false;
            File.Delete(datei);
            // Nebendateien gleichen Namens ebenfalls entfernen.
            foreach (var rest in Directory.EnumerateFiles(Path.Combine(omsi, "Situations"), SituationsName + ".*"))
                try { File.Delete(rest); } catch { }
            Protokoll.Schreiben("Situation \"" + SituationsName + "\" wieder entfernt.");
            return true;
        }
        catch (Exception ex) { Protokoll.Schreiben("Situation aufraeumen: " + ex.Message); return false; }
    }

    /// <summary>Setzt `[last_map]` in options.cfg auf die Karte.
    /// options.cfg ist latin1 - stillschweigend neu schreiben verdirbt andere Zeichen.</summary>
    internal static void LetzteKarteSetzen(string omsi, string karteOrdner)
    {
        if (omsi.Length == 0 || karteOrdner.Length == 0) return;
        var cfg = Path.Combine(omsi, "options.cfg");
        try
        {
            if (!File.Exists(cfg)) return;
            // Code page 28591 maps every byte to one character and back, so bytes the game wrote
            // survive unchanged.
            var latin = Encoding.GetEncoding(28591);
            var inhalt = latin.GetString(File.ReadAllBytes(cfg));
            var neu = Neuewert(inhalt, "[last_map]", @"maps\" + karteOrdner + @"\global.cfg");
            // Empty means the marker was not found; the file is then left untouched, and so is an
            // unchanged value.
            if (neu.Length == 0 || neu == inhalt) return;
            Sichern(cfg);
            File.WriteAllBytes(cfg, latin.GetBytes(neu));
            Protokoll.Schreiben("OMSI [last_map] auf " + karteOrdner + " gesetzt.");
        }
        catch (Exception ex) { Protokoll.Schreiben("options.cfg nicht schreibbar: " + ex.Message); }
    }

    /// <summary>Ersetzt den Wert nach einer `[marke]`-Zeile, Zeilenenden bleiben erhalten.</summary>
    internal static string Neuewert(string inhalt, string marke, string wert)
    {
        var zeilen = inhalt.Split('\n');
        // Stops one line early because the value sits on the line after the marker; a marker on
        // the last line is ignored.
        for (var i = 0; i < zeilen.Length - 1; i++)
        {
            if (!zeilen[i].TrimEnd('\r').Trim().Equals(marke, StringComparison.OrdinalIgnoreCase)) continue;
            // Keeps a CRLF file CRLF: the split on \n leaves the \r at the end of each line.
            // Example: "[last_map]\r\nold\r\n" becomes "[last_map]\r\nnew\r\n".
            var abschluss = zeilen[i + 1].EndsWith("\r", StringComparison.Ordinal) ? "\r" : "";
            zeilen[i + 1] = wert + abschluss;
            return string.Join("\n", zeilen);
        }
        return "";
    }

    /// <summary>Einmalig neben der Datei sichern, nie überschreiben - der Vorstand ist der
    /// Stand, den der Fahrer selbst abgelegt hatte.</summary>
    private static void Sichern(string ziel)
    {
        // Only the first backup is kept; later runs never overwrite it, so it holds the state from
        // before the first run.
        var kopie = ziel + ".vor-jalbero";
        if (File.Exists(ziel) && !File.Exists(kopie)) File.Copy(ziel, kopie);
    }

    /// <summary>Der Situationsinhalt: Kartenpfad mit `maps\`-Präfix, Zeit, Kachel, Kamera,
    /// dazu Bus, Fahrt und Anhänger, soweit angegeben.</summary>
    internal static string Situation(string karteOrdner, DateTime wann, Einstiege.Einstieg? einstieg = null, string busDatei = "", string hof = "", int repaint = 0,
        Fahrtwahl? fahrt = null, string anhaenger = "", string kennzeichen = "", string wagennummer = "")
    {
        var t = new StringBuilder();
        // Sections are separated by CRLF, one value per line; the order of the sections is kept as
        // written.
        t.Append("[name]\r\n").Append("JalbeRo: Company\r\n");
        t.Append("[description]\r\n").Append("Vom FenteRel vorbereitet: ")
            .Append(wann.ToString("dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("de-DE"))).Append("\r\n[end]\r\n\r\n");
        t.Append("[map]\r\n");
        // An empty map folder leaves the [map] value line empty.
        if (karteOrdner.Length > 0) t.Append(@"maps\").Append(karteOrdner).Append(@"\global.cfg");
        t.Append("\r\n\r\n");
        t.Append("[time]\r\n").Append(wann.Year).Append("\r\n")
            .Append(wann.DayOfYear).Append("\r\n")
            .Append(wann.Hour).Append("\r\n")
            .Append(wann.Minute).Append("\r\n")
            .Append("0\r\n");

        // Without a start point, only map and time are written: there is no camera, no tile and no
        // vehicle.
        if (einstieg == null) return t.ToString();
        t.Append("\r\n[centerkachel]\r\n")
            .Append(einstieg.KachelX).Append("\r\n")
            .Append(einstieg.KachelY).Append("\r\n");
        // Z prints three decimals with a dot separator whatever the system culture is.
        t.Append("\r\n[mapcam]\r\n").Append(Z(einstieg.X)).Append("\r\n").Append(Z(einstieg.Y)).Append("\r\n").Append(Z(einstieg.Z)).Append("\r\n")
            .Append("0.000\r\n-7.000\r\n24.000\r\n")
            .Append("[egopos]\r\n").Append("10.000\r\n0\r\n10.000\r\n0\r\n0\r\n");
        // Mit Fahrt: Marker [TT_active], ohne Inhalt.
        if (fahrt != null) t.Append("\r\n[TT_active]\r\n");

        // The timetable and the trailer also need a bus; without one, they are dropped.
        if (busDatei.Length == 0) return t.ToString();
        // Der Bus am Einstieg: Lage, Drehung (Quaternion), Kachel und Hof.
        t.Append("\r\n[vehicle]\r\n")
            .Append(busDatei).Append("\r\n")
            .Append(Z(einstieg.X)).Append("\r\n")
            .Append(Z(einstieg.Y)).Append("\r\n")
            .Append(Z(einstieg.Z)).Append("\r\n")
            .Append(Z(einstieg.QX)).Append("\r\n")
            .Append(Z(einstieg.QY)).Append("\r\n")
            .Append(Z(einstieg.QZ)).Append("\r\n")
            .Append(Z(einstieg.QW)).Append("\r\n")
            .Append("0.000\r\n0.000\r\n0.000\r\n")
            .Append(einstieg.KachelX).Append("\r\n").Append(einstieg.KachelY).Append("\r\n")
            .Append("0.000\r\n")
            .Append(hof).Append("\r\n")
            .Append("\r\n[ismyVehicle]\r\n");
        // The bus gets train_backcoupling whenever any trailer is given, even when that trailer
        // went into the .zug.
        VarBlock(t, repaint, anhaenger.Length > 0);
        // [stringvars] folgt dem [vars]-Block im Fahrzeug-Eintrag.
        StringVarBlock(t, kennzeichen, wagennummer);

        // Die Fahrt als [settimetable]: Fahrplan, Umlauf, Eintrag, zwei Nullen und der Tagesindex.
        if (fahrt != null && fahrt.Fahrplan.Length > 0 && fahrt.Umlauf.Length > 0 && fahrt.Eintrag >= 0)
        {
            t.Append("\r\n[settimetable]\r\n")
             .Append(fahrt.Fahrplan).Append("\r\n")
             .Append(fahrt.Umlauf).Append("\r\n")
             .Append(fahrt.Eintrag.ToString(CultureInfo.InvariantCulture)).Append("\r\n")
             .Append("0\r\n0\r\n")
             .Append(Tagesindex(fahrt.Tag == default ? wann : fahrt.Tag).ToString(CultureInfo.InvariantCulture)).Append("\r\n");
        }

        // Gelenkbus: der Anhänger als eigener [vehicle]-Eintrag, 8,07 m hinter dem Bus
        // entlang der Fahrzeugrichtung.
        if (anhaenger.Length > 0)
        {
            // The heading (yaw) taken from the quaternion. With no rotation, QW=1 and the rest 0,
            // so phi=0 and the trailer sits at Z-8.07 with the same X.
            var phi = Math.Atan2(2 * (einstieg.QW * einstieg.QY + einstieg.QX * einstieg.QZ),
                1 - 2 * (einstieg.QY * einstieg.QY + einstieg.QZ * einstieg.QZ));
            var anhaengerX = (float)(einstieg.X - 8.07 * Math.Sin(phi));
            var anhaengerZ = (float)(einstieg.Z - 8.07 * Math.Cos(phi));
            t.Append("\r\n[vehicle]\r\n")
                .Append(anhaenger).Append("\r\n")
                .Append(Z(anhaengerX)).Append("\r\n")
                .Append(Z(einstieg.Y)).Append("\r\n")
                .Append(Z(anhaengerZ)).Append("\r\n")
                .Append(Z(einstieg.QX)).Append("\r\n")
                .Append(Z(einstieg.QY)).Append("\r\n")
                .Append(Z(einstieg.QZ)).Append("\r\n")
                .Append(Z(einstieg.QW)).Append("\r\n")
                .Append("0.000\r\n0.000\r\n0.000\r\n")
                .Append(einstieg.KachelX).Append("\r\n").Append(einstieg.KachelY).Append("\r\n")
                .Append("0.000\r\n")
                .Append(hof).Append("\r\n")
                .Append("\r\n[coupledwith]\r\n-1\r\n");
            VarBlock(t, repaint, true);
            // Nach dem [vars]-Block wie beim Bus.
            StringVarBlock(t, kennzeichen, wagennummer);
        }
        return t.ToString();
    }

    /// <summary>Tage seit dem 31.12.1999.</summary>
    internal static int Tagesindex(DateTime wann) => (int)(wann.Date - new DateTime(1999, 12, 31)).TotalDays;

    private static string Z(float f) => f.ToString("0.000", CultureInfo.InvariantCulture);

    public sealed record Ergebnis(bool Ok, string Fehler, string Datei, DateTime Wann, string Situation = "");

    /// <summary>Die Fahrtwahl für die Startsituation: Fahrplan, Umlauf, Eintrag und Tag -
    /// landet als [settimetable] in der Situation.</summary>
    public sealed record Fahrtwahl(string Fahrplan, string Umlauf, int Eintrag, DateTime Tag = default);
}
