/*
 * Runs a console check that switches the shared localisation state (Loc) through German and then
 * each listed language, feeds Loc fixed German sentences, and checks the output. Outside German,
 * the output must differ from the input, keep the numbers and stop names, and contain none of the
 * German words in Deutsch. Pruef prints each result and counts failures in the static _schlecht,
 * which Laufen turns into exit code 0 or 1. Hinweise drives a VorfallForm through fixed states,
 * once in German as a baseline and once per language, and the hints are matched by name. Optional
 * source paths let KatalogPruefen and ZielePruefen extract German names by regex and require a
 * translation for each, and the previous language is restored in finally.
 */
namespace JalbeRo;

/// <summary>
/// Prueft, dass alles, was Leute im Spiel lesen, in jeder Launchersprache uebersetzt herauskommt:
/// die Saetze vom Dienst, die Kontrollen, die Anschluesse, die Durchsagen, die Meldungen
/// und die Hinweise der Einsatzfenster.<br/>
/// Mit den Pfaden zu Program.cs und Ziele.cs werden auch die Namen der Einsatzarten, der
/// Einsatzkraefte, der Tagesziele und ihrer Einheiten aus dem Quelltext geprueft.<br/>
/// </summary>
public static class SpieltextProbe
{
    /// <summary>
    /// German is not in this list because it is checked once before the loop as the untranslated
    /// baseline.
    /// </summary>
    private static readonly string[] Sprachen = { "en", "fr", "es", "pt" };
    // Deutsche Woerter, die nach der Uebersetzung nicht mehr vorkommen duerfen.
    private static readonly System.Text.RegularExpressions.Regex Deutsch = new(
        @"\b(nicht|und|oder|bitte|Bitte|Verbindung|Karte|Rechten|Schluessel|unverändert|fehlgeschlagen"
        + @"|Spielerfahrzeug|Haltestelle|Speicher|starten|verbinden|Stunde|Minuten|Fahrzeug|erzeugen"
        + @"|gebaut|Adressraum|Stueck|Umlaufende|Puffer)\b");

    /// <summary>
    /// Counts failed checks across every Pruef call; nothing here resets it, so the count keeps
    /// growing for as long as the process runs.
    /// </summary>
    private static int _schlecht;

    /// <summary>
    /// Prints an aligned ok/FEHLER line and appends the actual text in parentheses only when ist is
    /// non-empty; only a failure changes the counter.
    /// </summary>
    private static void Pruef(string was, bool ok, string ist = "")
    {
        if (!ok) _schlecht++;
        Console.WriteLine((ok ? "  ok      " : "  FEHLER  ") + was + (ist.Length > 0 ? "   (" + ist + ")" : ""));
    }

    /// <summary>
    /// Uses a fresh VorfallForm that the using declaration disposes on return; the keys are the
    /// same on every call, so the German and translated results line up by name.
    /// </summary>
    private static Dictionary<string, string> Hinweise()
    {
        var d = new Dictionary<string, string>();
        using var f = new VorfallForm();

        // Laesst das Fenster eine Lage zeigen und merkt sich seinen Hinweis.
        void an(string name, string zustand, bool besetzt, long xp, string kraft,
                string regel, bool terminus = false, double anhalten = 0)
        {
            // Every case shares the same incident text and the value 90, so differences between
            // hints come only from state, occupancy, XP, force, rule, terminus flag and hold
            // value.
            f.Setze(zustand, "Schlägerei im Bus", besetzt, 90, xp, kraft, regel, terminus, anhalten);
            // Uses indexer assignment, so a repeated name overwrites the earlier hint instead of
            // throwing.
            d[name] = f.ProbeHinweis;
        }

        // Some cases form pairs that differ in one input, for example fertig/fertig-ohne (10 vs 0
        // XP) and gemeldet/gemeldet-leer (occupied vs empty).
        an("vorfall",        "vorfall",   true,  0,  "Polizei", "warten");
        an("vorfall-nebenher","vorfall",  true,  0,  "Polizei", "nur-terminus");
        an("gemeldet",       "gemeldet",  true,  0,  "Polizei", "warten");
        an("gemeldet-leer",  "gemeldet",  false, 0,  "Polizei", "warten");
        an("unterwegs",      "unterwegs", true,  0,  "Polizei", "warten");
        an("unterwegs-terminus","unterwegs",true,0,  "Polizei", "nur-terminus", true);
        an("vorort",         "vorort",    true,  0,  "Polizei", "warten");
        an("allein",         "vorort",    true,  0,  "Keine",   "tuer-offen");
        an("fertig",         "fertig",    true,  10, "Polizei", "warten");
        an("fertig-ohne",    "fertig",    true,  0,  "Polizei", "warten");
        an("gescheitert",    "gescheitert",true, 0,  "Polizei", "warten");
        an("anhalten",       "vorfall",   true,  0,  "Polizei", "warten", false, 20);
        return d;
    }

    /// <summary>Ein Wort aus dem Spiel hat eine Uebersetzung.</summary>
    private static void Bekannt(string was, string de)
    {
        // The check treats a result of Loc.T equal to its input as a missing translation; the
        // returned text is shown for inspection.
        Pruef(was + ": " + de, Loc.T(de) != de, Loc.T(de));
    }

    /// <summary>Findet den deutschen Namen jeder Art im Programm und prueft ihn.</summary>
    private static void KatalogPruefen(string quelle)
    {
        // The slice runs from the method header to the first "};" after it, which bounds the
        // catalogue array; if either marker is missing, one failure is recorded and nothing else
        // is checked.
        int anfang = quelle.IndexOf("static VorfallArt[] VorfallArten()", System.StringComparison.Ordinal);
        int ende = anfang < 0 ? -1 : quelle.IndexOf("};", anfang, System.StringComparison.Ordinal);
        if (anfang < 0 || ende < 0) { Pruef("Einsatzkatalog in Program.cs gefunden", false); return; }
        // Captures the first two string literals of each new(...): group 1 is the name and must be
        // non-empty, while group 2 is the force and may be empty; new("Brand", "Feuerwehr", ...)
        // yields Art "Brand" and Einsatzkraft "Feuerwehr".
        var treffer = System.Text.RegularExpressions.Regex.Matches(
            quelle.Substring(anfang, ende - anfang), "new\\(\"([^\"]+)\",\\s*\"([^\"]*)\"");
        // A count below nine flags the extraction itself, which separates a broken regex or moved
        // code from missing translations.
        Pruef("Einsatzkatalog gelesen", treffer.Count >= 9, treffer.Count + " Arten");
        foreach (System.Text.RegularExpressions.Match t in treffer)
        {
            Bekannt("Art", t.Groups[1].Value);
            string kraft = t.Groups[2].Value;
            // An empty force or "Keine" is not a name to translate, so it is skipped.
            if (kraft.Length > 0 && kraft != "Keine") Bekannt("Einsatzkraft", kraft);
        }
        // These two forces are checked regardless of what the catalogue contains.
        Bekannt("Einsatzkraft (gewuerfelt)", "Polizei");
        Bekannt("Einsatzkraft (gewuerfelt)", "Verkehrsmeister");
    }

    /// <summary>Findet die deutschen Satzteile der Tagesziele und ihren Einheitennamen.</summary>
    private static void ZielePruefen(string quelle)
    {
        // Each list is located and sliced independently; a missing list records a failure and the
        // loop moves on to the other list.
        foreach (string liste in new[] { "TagesKatalog =", "SingleKatalog =" })
        {
            int anfang = quelle.IndexOf(liste, System.StringComparison.Ordinal);
            int ende = anfang < 0 ? -1 : quelle.IndexOf("};", anfang, System.StringComparison.Ordinal);
            if (anfang < 0 || ende < 0) { Pruef(liste + " in Ziele.cs gefunden", false); continue; }
            // Matches new("lowercase id", "phrase", "text" with optional + "more" parts, number
            // with optional underscores, "unit"); in new("fahrt", "Fahrten", "a" + "b", 1_000,
            // "Runden") group 1 is "Fahrten" and group 2 is "Runden".
            var treffer = System.Text.RegularExpressions.Regex.Matches(
                quelle.Substring(anfang, ende - anfang),
                "new\\(\"[a-z]+\",\\s*\"([^\"]+)\",\\s*\"[^\"]*\"(?:\\s*\\+\\s*\"[^\"]*\")*,\\s*[\\d_]+,\\s*\"([^\"]+)\"");
            Pruef(liste + " gelesen", treffer.Count >= 6, treffer.Count + " Ziele");
            foreach (System.Text.RegularExpressions.Match t in treffer)
            {
                Bekannt("Tagesziel", t.Groups[1].Value);
                // "km" is skipped as a unit, so it needs no translation entry.
                if (t.Groups[2].Value != "km") Bekannt("Einheit", t.Groups[2].Value);
            }
        }
    }

    /// <summary>
    /// args[0] is expected to be Program.cs and args[1] Ziele.cs; the result is 0 when every check
    /// passed and 1 otherwise.
    /// </summary>
    public static int Laufen(string[] args)
    {
        Console.WriteLine("Texte im Spiel - in jeder Launchersprache");
        // Stores the active language so that finally can restore it even when a check throws.
        string zuvor = Loc.Lang;
        try
        {
            // Deutsch: die Texte bleiben wie sie sind.
            Loc.NurJetzt("de");
            // In German, Loc.Satz must return the sentence character for character.
            Pruef("Deutsch: Satz vom Dienst unveraendert",
                Loc.Satz("Meldung aufgenommen. Polizei ist auf dem Weg.") == "Meldung aufgenommen. Polizei ist auf dem Weg.");

            // Captures the German hints once so that each language's hints can be compared against
            // them by name.
            var hinweiseDeutsch = Hinweise();

            foreach (string sprache in Sprachen)
            {
                // Sets the language used by every following Loc call in this pass.
                Loc.NurJetzt(sprache);
                Console.WriteLine();
                Console.WriteLine("  [" + sprache + "]");

                // Der Satz vom Dienst - der Name der Einsatzkraft muss uebersetzt darin stehen.
                string kraft = Loc.T("Polizei und Verkehrsmeister");
                // The combined force name must appear inside the sentence as the same text that
                // Loc.T gives on its own, so Satz has to translate the embedded name as one unit.
                string satz = Loc.Satz("Meldung aufgenommen. Polizei und Verkehrsmeister ist auf dem Weg.");
                Pruef("Meldung aufgenommen: Kraft uebersetzt eingesetzt",
                    satz.Contains(kraft) && !satz.Contains("aufgenommen"), satz);
                satz = Loc.Satz("Meldung aufgenommen. Rettungswagen erwartet dich an der Endhaltestelle - fahre den Fahrplan zu Ende.");
                Pruef("Meldung aufgenommen am Endhalt",
                    satz.Contains(Loc.T("Rettungswagen")) && !satz.Contains("Endhaltestelle"), satz);
                satz = Loc.Satz("Einsatz abgeschlossen - danke. 10 XP gutgeschrieben.");
                // The XP amount 10 must survive while the German verb disappears.
                Pruef("Einsatz abgeschlossen mit XP", satz.Contains("10") && !satz.Contains("gutgeschrieben"), satz);
                Pruef("Einsatz abgeschlossen ohne XP",
                    Loc.Satz("Einsatz abgeschlossen - danke.") != "Einsatz abgeschlossen - danke.");

                // Die Kontrolle - Zahl und Betrag bleiben erhalten, das Uebrige wird uebersetzt.
                string[] kontrollen =
                {
                    "Deine Fahrgäste werden kontrolliert",
                    "Machs gut Kollege, wir sind hier fertig – alle hatten ein Ticket.",
                    "Machs gut Kollege, wir sind hier fertig – einen Schwarzfahrer erwischt.",
                    "Machs gut Kollege, wir sind hier fertig – einen Schwarzfahrer erwischt, 60,00 € für den Betrieb.",
                    "Machs gut Kollege, wir sind hier fertig – 3 Schwarzfahrer erwischt.",
                    "Machs gut Kollege, wir sind hier fertig – 3 Schwarzfahrer erwischt, 180,00 € für den Betrieb.",
                };
                foreach (string de in kontrollen)
                {
                    string ist = Loc.Satz(de);
                    // Amounts must survive in their German form; for the 180,00 sentence the
                    // output needs both "180,00" and "3", and sentences without these values pass
                    // this part.
                    bool zahlen = (!de.Contains("60,00") || ist.Contains("60,00"))
                                  && (!de.Contains("180,00") || ist.Contains("180,00"))
                                  && (de.Contains(" 3 ") ? ist.Contains("3") : true);
                    // The label is cut to 48 characters; the full output is still printed as the
                    // actual value.
                    Pruef("Kontrolle: " + de.Substring(0, System.Math.Min(de.Length, 48)) + " …",
                        ist != de && !ist.Contains("Kollege") && !ist.Contains("kontrolliert") && zahlen, ist);
                }

                // Der Anschluss - "Linie 4" bleibt, die Zusatzsaetze werden uebersetzt.
                foreach (string de in new[] { "Anschluss gesichert (Linie 4): 1,50 Euro und 5 XP gutgeschrieben.",
                                               "Anschluss gesichert (Linie 4): 5 XP gutgeschrieben.",
                                               "Anschluss gesichert: 1,50 Euro und 5 XP gutgeschrieben.",
                                               "Anschluss gesichert: 5 XP gutgeschrieben." })
                {
                    string ist = Loc.Satz(de);
                    // The condition checks that the output changed, that "5" survives and that
                    // "gutgeschrieben" is gone.
                    Pruef("Anschluss: " + de, ist != de && ist.Contains("5") && !ist.Contains("gutgeschrieben"), ist);
                }

                // Die Durchsage eines Menschen kommt unveraendert.
                string mensch = "Umleitung ab Wasserhorst";
                // Free text that is not a known game sentence must come back unchanged from
                // Loc.Satz.
                Pruef("Durchsage eines Menschen bleibt", Loc.Satz(mensch) == mensch);
                string[] spielsaetze =
                {
                    "Polizeieinsatz an der Haltestelle Bf Vegesack, Bussteig D – bitte vorsichtig anfahren.",
                    "Polizeieinsatz an der Haltestelle Bf Blumenthal, Richtung 2 - bitte vorsichtig anfahren.",
                    "Rettungsdienst an der Haltestelle Bf Vegesack – Zufahrt bitte freihalten.",
                    "Feuerwehreinsatz an der Haltestelle Bf Vegesack – mit Sperrung rechnen.",
                    "Fahrscheinkontrolle steigt an der Haltestelle Bf Vegesack, Bussteig D zu.",
                    "Bitte an der Endhaltestelle Puffer nehmen, du bist vor dem Plan.",
                    "Nach Umlaufende bitte in den Hof.",
                };
                foreach (string de in spielsaetze)
                {
                    string ist = Loc.Satz(de);
                    // The stop name must be carried over: "Bf Blumenthal, Richtung 2" for the
                    // Blumenthal sentence, otherwise just "Bf Vegesack"; sentences without "Bf "
                    // pass this part.
                    bool haltestelle = !de.Contains("Bf ") || ist.Contains(de.Contains("Blumenthal") ? "Bf Blumenthal, Richtung 2" : "Bf Vegesack");
                    Pruef("Durchsage: " + de.Substring(0, System.Math.Min(de.Length, 44)) + " …",
                        ist != de && haltestelle && !Deutsch.IsMatch(ist), ist);
                }

                // Meldungen von Mensch und Programm.
                foreach (string de in new[] {
                    "Noch kein Spielerfahrzeug – Karte geladen und im Bus?",
                    "Keine Verbindung zu OMSI: OMSI 2 wurde nicht gefunden.\n\nBitte zuerst OMSI 2 starten, eine Karte laden und in den Bus setzen – erst dann auf Verbinden klicken.\n\nLäuft OMSI doch schon? Dann ist es meist als Administrator gestartet, der Client aber nicht (oder umgekehrt) – dann beide gleich starten.",
                    Engine.OmsiFehlerText(new System.UnauthorizedAccessException("Access to the path is denied.")),
                    "Keine Verbindung zu OMSI: OMSI reagiert nicht: Das RPC-Plugin ist ansprechbar, aber OMSI hat das Anhängen in 600 Sekunden nicht zu Ende gebracht.",
                    "OMSI hat 1900 von 2048 MB Adressraum belegt; das groesste zusammenhaengende freie Stueck ist 60 MB. Damit laesst sich kein Bus mehr erzeugen, und Mitspieler bleiben unsichtbar. Hilft: Sichtweite und Verkehrsdichte senken, kleinere Karte - oder OMSI neu starten.",
                    "'Vehicles\\MAN_NL202\\MAN_NL202.bus' liess sich nicht erzeugen (Versuch 2, RPC gab -1, OMSI bei 1800 MB Adressraum, groesstes freies Stueck 90 MB). Es wird jetzt der Ersatzbus gebaut - ein leichterer Bus ist besser als keiner.",
                    "Seit einer Stunde unverändert - Verbindung getrennt. Zum Weiterfahren neu verbinden.",
                    "Seit 90 Minuten unverändert - Verbindung getrennt. Zum Weiterfahren neu verbinden.",
                    "Dieser Server ist auf eine bestimmte Karte festgelegt: Bremen-Nord. Du fährst Grundorf.",
                    "Speicher verbunden – warte auf das RPC-Plugin (OmsiHookRPCPlugin) …" })
                {
                    // Messages go through Loc.Meldung instead of Loc.Satz, and the German word
                    // list applies to them as well; one entry comes from Engine.OmsiFehlerText, so
                    // its German text is whatever that method builds.
                    string ist = Loc.Meldung(de);
                    // Replacing "\n" with " " keeps the length, so the truncation bound based on
                    // de.Length stays valid.
                    Pruef("Meldung: " + de.Replace("\n", " ").Substring(0, System.Math.Min(de.Length, 44)) + " …",
                        ist != de && !Deutsch.IsMatch(ist), ist.Replace("\r", "").Replace("\n", " | "));
                }
                // Die Plugin-Hilfe - Kopf und Fussnote muessen uebersetzt sein,
                // die Zahl der Zeilen bleibt gleich.
                string plugin = JalbeRo.Diagnostics.PluginFehlerText();
                // Both texts are split after removing "\r"; the check needs equal line counts and
                // a changed first and last line.
                string[] uebersetzt = Loc.Meldung(plugin).Replace("\r", "").Split('\n');
                string[] deutsch = plugin.Replace("\r", "").Split('\n');
                Pruef("Meldung: Plugin-Hilfe, Kopf und Fuss uebersetzt",
                    uebersetzt.Length == deutsch.Length
                    && uebersetzt[0] != deutsch[0] && uebersetzt[uebersetzt.Length - 1] != deutsch[deutsch.Length - 1],
                    uebersetzt[0] + " | " + uebersetzt[uebersetzt.Length - 1]);
                // An English runtime exception text is not a game message and must come back
                // unchanged.
                Pruef("Meldung: rohe Ausnahme bleibt",
                    Loc.Meldung("Object reference not set to an instance of an object.")
                    == "Object reference not set to an instance of an object.");

                // Die Einsatzfenster
                var hinweise = Hinweise();
                // Each German hint name must exist in the translated set, differ from German and
                // be non-empty; TryGetValue guards a missing key, and GetValueOrDefault supplies
                // the printed value.
                foreach (var (name, de) in hinweiseDeutsch)
                    Pruef("Einsatzfenster " + name + ": nicht mehr deutsch", hinweise.TryGetValue(name, out string? ist) && ist != de && ist.Length > 0, hinweise.GetValueOrDefault(name) ?? "");
                // The en-route hint must contain the force name exactly as Loc.T translates it.
                Pruef("Einsatzfenster unterwegs nennt die Kraft uebersetzt", hinweise["unterwegs"].Contains(Loc.T("Polizei")), hinweise["unterwegs"]);
            }

            // The catalogue checks run in English, so Bekannt compares against English
            // translations.
            Loc.NurJetzt("en");
            Console.WriteLine();
            // Both file checks require at least two arguments, even the one that only reads
            // args[0].
            if (args.Length >= 2 && System.IO.File.Exists(args[0]))
                KatalogPruefen(System.IO.File.ReadAllText(args[0]));
            else
                Console.WriteLine("  (Einsatzkatalog nicht geprueft - kein Pfad zu Program.cs)");
            if (args.Length >= 2 && System.IO.File.Exists(args[1]))
                ZielePruefen(System.IO.File.ReadAllText(args[1]));
            else
                Console.WriteLine("  (Tagesziele nicht geprueft - kein Pfad zu Ziele.cs)");
        }
        finally { Loc.NurJetzt(zuvor); }

        Console.WriteLine();
        // A nonzero count reports the number of failures, and the same count decides the exit
        // code.
        Console.WriteLine(_schlecht == 0 ? "Bestanden." : "NICHT bestanden: " + _schlecht + " Fehler.");
        return _schlecht == 0 ? 0 : 1;
    }
}
