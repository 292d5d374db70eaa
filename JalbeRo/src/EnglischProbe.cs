/*
 * Builds each client window in English, French, Spanish and Portuguese, applies the translation,
 * and collects every visible text that still matches a German-word or umlaut pattern. Alle runs
 * Laufen once per language. Laufen switches the language only for this run, then passes each
 * window builder to Sehen. Sehen walks the window's controls through Texte and records the hits.
 * The findings are printed per window and can also be written to a report file.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace JalbeRo;

/// <summary>
/// Prueft, ob die uebersetzten Fassungen der Fenster des Clients noch deutsche Texte zeigen.
/// Jedes Fenster wird in der gewaehlten Sprache gebaut (nicht gezeigt) und uebersetzt; alle
/// Texte, Platzhalter, Menues und die Texte der Freundeszeilen werden auf deutsche Woerter und
/// Umlaute durchsucht. Das Gegenstueck zur gleichnamigen Probe des Launchers fuer dessen Ansichten.
/// </summary>
public static class EnglischProbe
{
    /// <summary>
    /// Each word is wrapped in \b, so it matches only as a whole word; with IgnoreCase on the final
    /// regex, "karte" matches too.
    /// </summary>
    private const string Wortliste =
        @"\b(der|die|das|dem|den|und|oder|nicht|kein|keine|ein|eine|einen|einem|mit|von|zum|zur|auf|im|ist|sind|wird|werden|wurde|wurden|kann|kannst|muss|musst|dein|deine|dich|dir|du|sich|noch|schon|hier|dann|wenn|aber|also|nur|alle|neu|neue|neuen|laden|geladen|speichern|abbrechen|waehlen|starten|beenden|zeigen|anzeigen|Fahrt|Fahrten|Linie|Karte|Karten|Datei|Ordner|Spieler|Betrieb|Fahrer|Dienst|Stand|Fassung|Konto|Woche|Verbindung|Anmelden|Abmelden|Einstellungen|Zurueck|Weiter|Schliessen)\b";

    /// Woerter, die in der Sprache selbst vorkommen (franzoesisch "du", portugiesisch "das").
    private static readonly Dictionary<string, string[]> Eigen = new()
    {
        ["fr"] = ["du"],
        ["pt"] = ["das"],
    };

    /// Eigennamen und Probedaten, die bewusst so bleiben.
    private static readonly Regex Namen = new(
        @"\b(?:JalbeRo|DorviVex|OMSI|Discord|Grundorf|Feierabendrunde|Anton|Berta|Dora|Fritz|Probeserver)\b",
        RegexOptions.IgnoreCase);

    public static int Alle(string bericht)
    {
        int fehler = 0;
        foreach (var lang in new[] { "en", "fr", "es", "pt" })
            fehler += Laufen(bericht.Length > 0 ? bericht + "-" + lang : "", lang);
        // Each Laufen returns 0 or 1, so fehler counts failing languages; the result only says
        // whether any language failed.
        return fehler != 0 ? 1 : 0;
    }

    public static int Laufen(string bericht, string lang)
    {
        var vorher = Loc.Lang;
        var funde = new List<(string Fenster, string Text)>();
        // For fr, removing "du|" turns "dir|du|sich" into "dir|sich"; the second Replace covers a
        // word that stands last before the closing parenthesis.
        string rest = Wortliste;
        if (Eigen.TryGetValue(lang, out var eigen))
            foreach (var e in eigen)
                rest = rest.Replace(e + "|", "").Replace("|" + e + ")", ")");
        // A text is suspect if it has any umlaut or ß, or any remaining listed word.
        var deutsch = new Regex(@"[äöüÄÖÜß]|" + rest, RegexOptions.IgnoreCase);
        try
        {
            // NurJetzt: the player's chosen language stays as it was saved.
            Loc.NurJetzt(lang);
            Sehen(funde, "Anmeldung", deutsch, () => new LoginForm());
            Sehen(funde, "Freunde", deutsch, () =>
            {
                // Sample state gives one row of every role: an invitation, an incoming request,
                // friends online, in a room and offline, and an outgoing request.
                var f = new FreundeFenster("", _ => Task.CompletedTask);
                f.ProbeStand(new Backend.FreundeStand(
                    new[] { new Backend.Freund("Anton", false, "multi", "Grundorf"), new Backend.Freund("Berta", true), new Backend.Freund("Carl", false, "offline") },
                    new[] { "Dora" }, new[] { "Emil" }, new[] { new Backend.Einladung("ABC123", "Fritz", "Feierabendrunde") }));
                return f;
            });
            // With no entries, the window shows its "Noch niemand." label, so that text is checked
            // too.
            Sehen(funde, "Freunde (leer)", deutsch, () => new FreundeFenster("", _ => Task.CompletedTask));
            Sehen(funde, "Serverliste", deutsch, () => new ServerBrowserForm(
                new List<ServerEntry> { new() { Name = "Probeserver", Host = "127.0.0.1", Port = 7777 } }, _ => { }));
            Sehen(funde, "Update", deutsch, () => new UpdateForm(new Updater.Info("9.9.9", ""), ""));
        }
        finally
        {
            // Restores the previous language even if a builder throws past Sehen.
            Loc.NurJetzt(vorher);
        }

        var sprache = lang switch { "fr" => "Französisch", "es" => "Spanisch", "pt" => "Portugiesisch", _ => "Englisch" };
        var sb = new StringBuilder();
        sb.AppendLine("Was auf " + sprache + " deutsch dasteht (Client)");
        sb.AppendLine();
        // Count includes repeated hits, but each distinct text is printed once; a text found twice
        // counts 2 and appears on one line.
        foreach (var g in funde.GroupBy(f => f.Fenster))
        {
            sb.AppendLine("  " + g.Key + " (" + g.Count() + ")");
            foreach (var text in g.Select(x => x.Text).Distinct())
                sb.AppendLine("      " + text);
            sb.AppendLine();
        }
        sb.AppendLine(funde.Count == 0 ? "  ok      Keine Übersetzungslücke." : "  FEHLER  " + funde.Count + " Stellen, die auf " + sprache + " deutsch bleiben.");
        Console.Write(sb.ToString());
        if (bericht.Length > 0)
        {
            try
            {
                // A failed write only prints a message; the return value still depends only on the
                // findings.
                var ordner = Path.GetDirectoryName(Path.GetFullPath(bericht));
                if (!string.IsNullOrEmpty(ordner)) Directory.CreateDirectory(ordner);
                File.WriteAllText(bericht, sb.ToString());
            }
            catch (Exception e)
            {
                Console.WriteLine("Bericht nicht geschrieben: " + e.Message);
            }
        }
        return funde.Count == 0 ? 0 : 1;
    }

    /// Baut ein Fenster, uebersetzt es und sammelt seine verdaechtigen Texte; scheitert der Bau,
    /// ist das selbst ein Fund.
    private static void Sehen(List<(string, string)> funde, string name, Regex deutsch, Func<Form> bauen)
    {
        try
        {
            // The form is built but never shown, and it is disposed after scanning.
            using var f = bauen();
            Loc.Localize(f);
            // Proper names are removed before matching, so "Grundorf" cannot trigger a hit;
            // newlines are flattened so each finding fits on one report line.
            foreach (var text in Texte(f))
                if (deutsch.IsMatch(Namen.Replace(text, "")))
                    funde.Add((name, text.Replace("\n", " ").Trim()));
        }
        catch (Exception e)
        {
            // A build error counts as a finding, so that language fails instead of passing
            // silently.
            funde.Add((name, "BAUFEHLER " + e.GetType().Name + ": " + e.Message));
        }
    }

    /// Alle Texte unter wurzel: Text, Platzhalter, Kontextmenues und was eine Freundeszeile malt.
    private static IEnumerable<string> Texte(Control wurzel)
    {
        // Depth-first walk with an explicit stack; texts are yielded lazily while Sehen iterates.
        var offen = new Stack<Control>();
        offen.Push(wurzel);
        while (offen.Count > 0)
        {
            var c = offen.Pop();
            if (c.Text.Length > 0) yield return c.Text;
            if (c is TextBox t && t.PlaceholderText.Length > 0) yield return t.PlaceholderText;
            // Card captions and the status and button texts of friend rows are not in Text, so
            // they are read separately.
            if (c is Card k && k.Caption.Length > 0) yield return k.Caption;
            if (c is FreundZeile z)
            {
                if (z.Zustand.Length > 0) yield return z.Zustand;
                if (z.Knopftext.Length > 0) yield return z.Knopftext;
            }
            // Context menu items belong to no control's Controls collection, so only their
            // top-level items are read here.
            if (c.ContextMenuStrip != null)
                foreach (ToolStripItem m in c.ContextMenuStrip.Items)
                    if (m.Text.Length > 0) yield return m.Text;
            foreach (Control kind in c.Controls) offen.Push(kind);
        }
    }
}
