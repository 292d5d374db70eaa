using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DorviVex.Launcher.Services;

/// Prüft, ob die übersetzten Fassungen des Launchers noch deutsche Texte zeigen.
///
/// Jede Ansicht wird in der gewählten Sprache gebaut und ausgelegt; alle
/// sichtbaren Texte, Knöpfe, Überschriften und Hinweise werden auf deutsche
/// Wörter und Umlaute durchsucht.
public static class EnglischProbe
{
    private const string Wortliste =
        @"\b(der|die|das|dem|den|und|oder|nicht|kein|keine|ein|eine|einen|einem|mit|von|zum|zur|auf|im|ist|sind|wird|werden|wurde|wurden|kann|kannst|muss|musst|dein|deine|dich|dir|du|sich|noch|schon|hier|dann|wenn|aber|also|nur|alle|neu|neue|neuen|laden|geladen|speichern|abbrechen|waehlen|starten|beenden|zeigen|anzeigen|Fahrt|Fahrten|Linie|Karte|Karten|Datei|Ordner|Spieler|Betrieb|Fahrer|Dienst|Stand|Fassung|Konto|Woche|Verbindung|Anmelden|Abmelden|Einstellungen|Zurueck|Weiter|Schliessen)\b";

    /// Französisch verwendet das Wort "du" und Portugiesisch das Wort "das".
    /// Beide dürfen in ihrer eigenen Sprache nicht als Restdeutsch
    /// gemeldet werden.
    private static readonly Dictionary<string, string[]> Eigen = new()
    {
        ["fr"] = ["du"],
        ["pt"] = ["das"],
    };

    /// Muster für deutsche Wörter und Umlaute in der Sprache "lang", ohne die
    /// Wörter, die in dieser Sprache selbst vorkommen.
    private static Regex DeutschFuer(string lang)
    {
        // The list is copied per language, so removing a word for one language never changes the
        // shared constant.
        var rest = Wortliste;
        string[] eigen;
        // The first Replace drops a word and the bar after it. The second covers a word at the end
        // of the group, which has no bar after it. For "fr", "|du|" becomes "|".
        if (Eigen.TryGetValue(lang, out eigen))
            foreach (var e in eigen)
                rest = rest.Replace(e + "|", "").Replace("|" + e + ")", ")");
        // Umlauts and ß are flagged in every language, whatever the word list says. IgnoreCase
        // also lets "Linie" match "linie".
        return new Regex(@"[äöüÄÖÜß]|" + rest, RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }

    /// Das Muster der gerade geprüften Sprache.
    private static System.Text.RegularExpressions.Regex _deutsch = DeutschFuer("en");

    /// Reiter, deren Inhalt vom Server kommt; was dort gefunden wird, gilt
    /// nicht als Übersetzungslücke.
    private static readonly string[] NamenReiter = { "Höfe", "Fuhrpark", "Mitglieder" };

    /// Eigennamen, die bewusst nicht übersetzt werden. Die längsten stehen
    /// vorn, damit "Bremen fährt mit" vor dem bloßen "Bremen" entfernt wird.
    private static readonly string[] Eigennamen =
        new[] { "Bremen-Nord", "Bremen-Süd", "ÖPNV-LeitSim", "DorviVex", "Bremen",
                "JalbeRo", "OMSI", "Patreon", "Discord", "Stripe",
                "MAN", "Mercedes", "Setra", "Solaris", "Citaro", "Volvo", "Irisbus", "Iveco",
                "Bremen fährt mit", "Rönnebeck", "Rietze" }
            .OrderByDescending(s => s.Length).ToArray();
    /// <summary>
    /// \b on both ends keeps "MAN" from matching inside a longer word such as "Mannschaft".
    /// </summary>
    private static readonly Regex NamenAusdruck = new(
        @"\b(?:" + string.Join("|", Eigennamen.Select(Regex.Escape)) + @")\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// Texte, die deutsch aussehen, aber nicht unsere sind:
    /// Probedaten und Inhalte, die vom Server geliefert werden.
    private static readonly string[] Fremd =
    {
        "Straßenbahn Nord", "BSN ·", "Spieler4711", "Nutzer0815",
        "A. Muster", "B. Beispiel", "Kreditrate", "Wagen ", "Umlauf 3",
        "Bewerbung", "Abends und am Wochenende", "voll besetzt", "Abend- und Wochenendbetrieb",
        "Zubringerverkehr", "Gröpelingen", "Vegesack", "Blumenthal",
        "Hamburg Linie", "Bremen Linie",
        "Kampagne", "Linienwerbung", "alle Linien und Fahrzeuge", "Unfallschäden",
        "Kalender anzeigen",
    };

    /// Ein Fund gilt als fremd, wenn er aus einem Server-Reiter stammt oder
    /// einen der bekannten fremden Texte enthält.
    private static bool Fremdtext(string w, string seite)
    {
        // This matches on the view name, not the text. Every finding from "Company: Höfe",
        // including a BAUFEHLER entry, counts as foreign.
        foreach (var r in NamenReiter)
            if (seite.Contains(r, StringComparison.OrdinalIgnoreCase))
                return true;
        foreach (var f in Fremd)
            if (w.Contains(f, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// Prüft Englisch, Französisch, Spanisch und Portugiesisch nacheinander.
    ///
    /// Ist ein Bericht angegeben, bekommt jede Sprache ihre eigene Datei.
    /// Ergebnis 1, sobald eine Sprache Lücken hat.
    public static int Alle(string bericht = "")
    {
        int fehler = 0;
        foreach (var lang in new[] { "en", "fr", "es", "pt" })
            fehler += Laufen(bericht.Length > 0 ? bericht + "-" + lang : "", lang);
        // Each language adds 0 or 1, so fehler ranges from 0 to 4. It is reduced to a single 1.
        return fehler != 0 ? 1 : 0;
    }

    public static int Laufen(string bericht = "", string lang = "en")
    {
        var vorher = JalbeRo.Loc.Lang;
        var funde = new List<(string Ansicht, string Art, string Text)>();
        try
        {
            // NurJetzt statt dauerhaft setzen: die Probe soll die gewählte
            // Sprache des Spielers nicht verändern.
            JalbeRo.Loc.NurJetzt(lang);
            // Verdaechtig reads this static field, so it must be set for the current language
            // before the first view is inspected. The next run overwrites it.
            _deutsch = DeutschFuer(lang);

            Sehen(funde, "Seitenleiste (Hauptfenster)", () => Leiste());
            Sehen(funde, "Start", () => new Views.StartSeite());
            Sehen(funde, "Download", () => new Views.DownloadSeite());
            Sehen(funde, "Multiplayer", () => new Views.MultiplayerSeite());
            Sehen(funde, "Verabredungen", () => new Views.VerabredungenSeite());
            // The room window is built from sample data in RaumProbe.
            Sehen(funde, "Privater Raum (Fenster)", () => Views.RaumFenster.FuerProbe(RaumProbe.Raum(), RaumProbe.Freunde()));
            Sehen(funde, "Zur Verabredung starten (Fenster)", () =>
                Views.MitfahrenFenster.FuerProbe(
                    Karten.Liste().FirstOrDefault()?.Ordner ?? "HB_2027_Bremen-Nord",
                    System.DateTime.Today.AddHours(19), "Feierabendrunde"));
            Sehen(funde, "Singleplayer", () => new Views.SingleplayerSeite());

            // Company ohne Betrieb: das Gründungsformular (die grossen Schalter)
            var aktiv = new CompanyClient.Stand(true, "Chef", true, true,
                CompanyProbe.Betrieb("aktiv"), null);

            Sehen(funde, "Company (Gründung)", () => Fuellen(s => s.ProbeStand(
                new CompanyClient.Stand(true, "Chef", true, false, null, CompanyProbe.Einladungen()), CompanyProbe.Fremde())));

            // jeder Reiter einzeln, jeweils mit aktivem Betrieb
            foreach (var (name, reiter) in Reiter())
                Sehen(funde, "Company: " + name, () => Fuellen(s => { s.ProbeStand(aktiv, null); s.ProbeReiter(reiter(s)); }));

            Sehen(funde, "Company: Werkstatt", () => Fuellen(s => { s.ProbeStand(aktiv, null); s.ProbeWerkstatt(CompanyProbe.Werkstatt()); }));
            Sehen(funde, "Company: Schaden melden", () => Fuellen(s => { s.ProbeStand(aktiv, null); s.ProbeSchadenMelden(CompanyProbe.Werkstatt()); }));
            Sehen(funde, "Company: Verwaltung (Admin)", () => Fuellen(s => s.ProbeAdmin(CompanyProbe.Admin())));

            Sehen(funde, "Freischaltung", () => new Views.FreischaltAnsicht());
            Sehen(funde, "Optionen", () => new Views.OptionenSeite());
            Sehen(funde, "Fehler melden", () => new Views.FehlerSeite());
            Sehen(funde, "Support", () => new Views.SupportSeite());
            Sehen(funde, "Einstellungen", () => new Views.EinstellungenSeite());
            Sehen(funde, "Ueber", () => new Views.UeberSeite());
            Sehen(funde, "Testing", () => new Views.TestingSeite());
            Sehen(funde, "Redaktion", () => new Views.RedaktionsSeite());
            Sehen(funde, "Beitraege", () => new Views.BeitragsSeite("news"));
        }
        finally
        {
            // Restores the earlier language even when a view throws or Sehen is interrupted.
            JalbeRo.Loc.NurJetzt(vorher);
        }

        // Each finding goes to exactly one of the two lists, because Fremdtext is evaluated with
        // the same arguments both times.
        var ernst = funde.Where(f => !Fremdtext(f.Text, f.Ansicht)).ToList();
        var andere = funde.Where(f => Fremdtext(f.Text, f.Ansicht)).Select(f => f.Text).Distinct().OrderBy(s => s).ToList();

        var sb = new System.Text.StringBuilder();
        var sprache = lang switch { "fr" => "Französisch", "es" => "Spanisch", "pt" => "Portugiesisch", _ => "Englisch" };
        sb.AppendLine("Was auf " + sprache + " deutsch dasteht");
        sb.AppendLine();
        foreach (var g in ernst.GroupBy(f => f.Ansicht))
        {
            // The count includes repeated texts, while the lines below show each (Art, Text) pair
            // only once.
            sb.AppendLine("  " + g.Key + " (" + g.Count() + ")");
            foreach (var (art, text) in g.Select(x => (x.Art, x.Text)).Distinct())
                sb.AppendLine("      " + art.PadRight(12) + text);
            sb.AppendLine();
        }
        // ernst.Count counts every finding, duplicates included.
        sb.AppendLine(ernst.Count == 0 ? "  ok      Keine Übersetzungslücke." : "  FEHLER  " + ernst.Count + " Stellen, die auf " + sprache + " deutsch bleiben.");

        if (andere.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("  Nicht unsere Texte (" + andere.Count + ") - vom Server oder von Windows,");
            sb.AppendLine("  siehe die Begründung bei EnglischProbe.Fremd:");
            foreach (var a in andere) sb.AppendLine("      " + a);
        }

        System.Console.Write(sb.ToString());

        if (bericht.Length > 0)
        {
            try
            {
                // GetFullPath resolves a relative name, so GetDirectoryName returns its real
                // parent folder.
                var ordner = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(bericht));
                if (!string.IsNullOrEmpty(ordner)) System.IO.Directory.CreateDirectory(ordner);
                System.IO.File.WriteAllText(bericht, sb.ToString());
            }
            catch (System.Exception e)
            {
                // A failed write is only printed. The return value still depends on the findings
                // alone.
                System.Console.WriteLine("Bericht nicht geschrieben: " + e.Message);
            }
        }
        return ernst.Count == 0 ? 0 : 1;
    }

    /// Baut das Hauptfenster außerhalb des Bildschirms, damit die
    /// Seitenleiste geprüft werden kann.
    private static System.Windows.FrameworkElement Leiste()
    {
        // The window is placed at -10000 so it is built and laid out off screen.
        var w = new MainWindow { Width = 1180, Height = 760, WindowStartupLocation = System.Windows.WindowStartupLocation.Manual,
                                 Left = -10000, Top = -10000 };
        w.ProbeLeiste(true, false);
        return w;
    }

    /// Baut eine Ansicht, legt sie aus und sammelt ihre verdächtigen Texte;
    /// scheitert der Bau, wird das als Fund gemeldet.
    private static void Sehen(List<(string, string, string)> funde, string name, Func<System.Windows.FrameworkElement> bauen)
    {
        try
        {
            var ansicht = bauen();
            // Windows are laid out as they are. Every other view is wrapped in a Border with the
            // app's "Bg" brush. If that resource is missing or is not a Brush, the background
            // stays null.
            System.Windows.FrameworkElement mount = ansicht is System.Windows.Window ? ansicht
                : new System.Windows.Controls.Border { Background = System.Windows.Application.Current.Resources["Bg"] as System.Windows.Media.Brush, Child = ansicht };
            // Fixed size of 1420 x 1600 so that layout-dependent content is built the same way for
            // every view.
            mount.Measure(new System.Windows.Size(1420, 1600));
            mount.Arrange(new System.Windows.Rect(0, 0, 1420, 1600));
            mount.UpdateLayout();
            foreach (var (art, text) in Woerter(mount))
                if (Verdaechtig(text))
                    funde.Add((name, art, text.Replace("\n", " ").Trim()));
        }
        catch (System.Exception e)
        {
            // A view that fails to build is reported like a text finding and makes the language
            // fail.
            funde.Add((name, "BAUFEHLER", e.GetType().Name + ": " + e.Message));
        }
    }

    /// Alle Texte unter "wurzel" mit ihrer Art: Texte, Felder, Überschriften,
    /// Knöpfe, Inhalte und Hinweise. Durchsucht wird der visuelle und der
    /// logische Baum, jedes Element nur einmal.
    private static IEnumerable<(string, string)> Woerter(System.Windows.DependencyObject wurzel)
    {
        var offen = new Stack<System.Windows.DependencyObject>();
        var gesehen = new HashSet<System.Windows.DependencyObject>();
        offen.Push(wurzel);
        while (offen.Count > 0)
        {
            var k = offen.Pop();
            // An element can be reached through both the visual and the logical tree, so the
            // HashSet makes sure it is reported and expanded only once.
            if (!gesehen.Add(k)) continue;

            switch (k)
            {
                // Runs inside a TextBlock are reported as well as the TextBlock itself, so one
                // text can show up twice.
                case System.Windows.Documents.Run r when r.Text.Length > 0: yield return ("Text", r.Text); break;
                case System.Windows.Controls.TextBlock tb when tb.Text.Length > 0: yield return ("Text", tb.Text); break;
                case System.Windows.Controls.TextBox tx when tx.Text.Length > 0: yield return ("Feld", tx.Text); break;
                // HeaderedContentControl derives from ContentControl and must come first. Once its
                // header matches, its string Content is not reported.
                case System.Windows.Controls.HeaderedContentControl hc when hc.Header is string h && h.Length > 0: yield return ("Überschrift", h); break;
                case System.Windows.Controls.ContentControl cc when cc.Content is string c && c.Length > 0:
                    yield return (cc is System.Windows.Controls.Primitives.ButtonBase ? "Knopf" : "Inhalt", c);
                    break;
            }
            if (k is System.Windows.FrameworkElement fe && fe.ToolTip is string tip && tip.Length > 0)
                yield return ("Hinweis", tip);

            // VisualTreeHelper accepts only Visual or Visual3D. Other nodes, such as a Run, are
            // walked only through the logical tree.
            if (k is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D)
            {
                int n = System.Windows.Media.VisualTreeHelper.GetChildrenCount(k);
                for (int i = 0; i < n; i++)
                    offen.Push(System.Windows.Media.VisualTreeHelper.GetChild(k, i));
            }
            // was nicht sichtbar im Baum hängt, etwa ein Run, erreicht man nur über den logischen Baum
            foreach (var c in System.Windows.LogicalTreeHelper.GetChildren(k))
                if (c is System.Windows.DependencyObject d)
                    offen.Push(d);
        }
    }

    /// Eine neue CompanySeite, mit Probedaten gefüllt.
    private static System.Windows.FrameworkElement Fuellen(Action<Views.CompanySeite> fuellen)
    {
        var s = new Views.CompanySeite();
        fuellen(s);
        return s;
    }

    /// Die Reiter der CompanySeite mit ihren Namen.
    private static (string, Func<Views.CompanySeite, System.Windows.Controls.Primitives.ToggleButton>)[] Reiter() => new[]
    {
        ("Übersicht",     (Func<Views.CompanySeite, System.Windows.Controls.Primitives.ToggleButton>)(s => s.ReiterUebersicht)),
        ("Dienste",       (Func<Views.CompanySeite, System.Windows.Controls.Primitives.ToggleButton>)(s => s.ReiterDienste)),
        ("Leitstelle",    (Func<Views.CompanySeite, System.Windows.Controls.Primitives.ToggleButton>)(s => s.ReiterLeitstelle)),
        ("Verwaltung",    (Func<Views.CompanySeite, System.Windows.Controls.Primitives.ToggleButton>)(s => s.ReiterStamm)),
        ("Mitglieder",    (Func<Views.CompanySeite, System.Windows.Controls.Primitives.ToggleButton>)(s => s.ReiterMitglieder)),
        ("Fuhrpark",      (Func<Views.CompanySeite, System.Windows.Controls.Primitives.ToggleButton>)(s => s.ReiterFuhrpark)),
        ("Höfe",          (Func<Views.CompanySeite, System.Windows.Controls.Primitives.ToggleButton>)(s => s.ReiterHoefe)),
        ("Finanzen",      (Func<Views.CompanySeite, System.Windows.Controls.Primitives.ToggleButton>)(s => s.ReiterFinanzen)),
        ("Marketing",     (Func<Views.CompanySeite, System.Windows.Controls.Primitives.ToggleButton>)(s => s.ReiterMarketing)),
        ("Versicherungen",(Func<Views.CompanySeite, System.Windows.Controls.Primitives.ToggleButton>)(s => s.ReiterPolicen)),
        ("Freischaltung", (Func<Views.CompanySeite, System.Windows.Controls.Primitives.ToggleButton>)(s => s.ReiterFreischaltung)),
    };

    internal static bool Verdaechtig(string w)
    {
        w = w.Trim();
        // Texts shorter than 4 characters are never flagged, so a lone "du" or "im" passes.
        if (w.Length < 4) return false;
        // Eigennamen zuerst entfernen, damit sie nicht als deutsch gelten
        var vonSatz = NamenAusdruck.Replace(w, " ");
        // Zahlen und Zeichen allein sind nie deutsch
        if (!vonSatz.Any(char.IsLetter)) return false;
        return _deutsch.IsMatch(vonSatz);
    }
}
