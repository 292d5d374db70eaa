/*
 * Tries out the single-player tab of the launcher without a live session. Laufen fills the page,
 * the calendar and the daily-goal window with fixed sample data and renders them to PNG files,
 * first in the current colour scheme and then in the light one. It then runs fourteen groups of
 * console checks on the rules behind the tab. Each drawing method returns 1 when its PNG was
 * written and 0 after printing the exception. Each check group counts its own failures through a
 * local Pruefe helper that prints an ok or FEHLER line. The sample builders at the end (ZielStand,
 * BaumStand, RangStand, Umlaeufe, Fahrten and the rest) feed both the drawings and the checks, and
 * several groups change process-wide state (colour scheme, language, a stored setting) and put the
 * old value back in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DorviVex.Launcher.Views;

namespace DorviVex.Launcher.Services
{
    /// <summary>Versuchsfahrt fuer den Singleplayer-Reiter. Zeichnet den Reiter mit Beispieldaten in PNG-Dateien, damit man nicht
    /// nur den Code lesen, sondern die Seite sehen kann, und prueft die Regeln dahinter auf der Konsole.</summary>
    public static class SingleProbe
    {
        /// <summary>
        /// Size of every page drawing in device-independent units; because the bitmaps below use 96
        /// dpi, this is also the size of the PNG in pixels.
        /// </summary>
        const int Breite = 1420, Hoehe = 900;

        /// <summary>
        /// ordner is the output folder for the images. The return value is meant as a process exit
        /// code: 0 only when all eleven drawings succeeded and every check group reported zero
        /// failures, otherwise 1.
        /// </summary>
        public static int Laufen(string ordner)
        {
            // CreateDirectory does nothing when the folder already exists, so a second run writes
            // the same PNG names again over the old ones.
            Directory.CreateDirectory(ordner);
            // fehler adds up the 1 that each drawing returns when its PNG was written; seven
            // drawings here and four in the light scheme give 11 when nothing went wrong.
            int fehler = 0;
            fehler += Zeichnen(ordner, "1-singleplayer", "dienst");
            // Same tab as the first image, but the daily goal comes from ZielStand(true), so the
            // completed goal, the long streak and a fully driven chain are shown.
            fehler += Zeichnen(ordner, "2-singleplayer-tagesziel", "dienst", zielGeschafft: true);
            fehler += Zeichnen(ordner, "3-singleplayer-extra", "extra");
            fehler += Zeichnen(ordner, "4-singleplayer-skilltree", "skill");
            fehler += Zeichnen(ordner, "5-singleplayer-persoenlich", "person");
            // The calendar and the goal window are rendered as their own controls, not as part of
            // the page, so each gets its own image.
            fehler += KalenderBild(ordner, "6-kalender");
            fehler += ZielFensterBild(ordner, "7-tagesziel-fenster", false);
            // Dasselbe noch einmal im hellen Schema
            bool hell = Farben.Hell;
            // Only four of the seven images are repeated in the light scheme; the scheme stays
            // switched until the finally block below sets it back to the value saved in hell.
            Farben.Setzen(true);
            try
            {
                fehler += Zeichnen(ordner, "1-singleplayer-hell", "dienst");
                fehler += Zeichnen(ordner, "4-singleplayer-skilltree-hell", "skill");
                fehler += KalenderBild(ordner, "6-kalender-hell");
                fehler += ZielFensterBild(ordner, "7-tagesziel-fenster-hell", geschafft: true);
            }
            finally
            {
                // Restores whatever scheme was active before, so the light setting does not
                // outlast the drawing even if one of the calls above throws.
                Farben.Setzen(hell);
            }
            // Every group runs no matter how earlier groups ended, because each returns its
            // failure count instead of stopping; the sum is only compared with zero below.
            int reglerfehler = Regeln() + Varianz() + Baum() + RangProbe() + Nachzug() + Einsetzpunkt() + Liniensperre() + Sterne()
                + Hoefe() + Zeitschritte() + Wochentage() + Einzahlen() + Kettenfolge() + Diensttexte();
            // Prints how many images were written, which is the success count gathered in fehler.
            Console.WriteLine(fehler + " Bilder in " + ordner);
            // Example: if one drawing fails, fehler is 10 and the exit code is 1 even when every
            // rule check passed.
            return fehler == 11 && reglerfehler == 0 ? 0 : 1;
        }

        /// <summary>Im Dienst stehen nur die Fahrplaene, die auf der gewaehlten Karte freigeschaltet sind.</summary>
        static int Liniensperre()
        {
            // Failure counter of this group; Pruefe increments it and the method returns it to
            // Laufen.
            int schlecht = 0;
            // Local helper repeated in every group: it prints the result with an aligned ok or
            // FEHLER marker and counts a failure, so each group keeps a separate count.
            void Pruefe(bool ok, string was) { if (!ok) schlecht++; Console.WriteLine((ok ? "   ok      " : "   FEHLER  ") + was); }
            Console.WriteLine();
            Console.WriteLine("Singleplayer: nur freigeschaltete Linien im Dienst");
            // The first file name without its extension equals the line name that BaumStand
            // unlocks on the Bremen-Nord map; the Saturday and Sunday files have no unlock in that
            // state.
            var dateien = new List<string> { "BSAG Mo-Fr.ttl", "BSAG_Sa.ttl", "BSAG_So.ttl" };
            var seite = new SingleplayerSeite();
            // The tree state has to be loaded into the page before ProbeOffeneLinien can filter
            // anything; the return value of ProbeBaumNachzug is not needed here.
            seite.ProbeBaumNachzug(BaumStand(), BaumKarten(), BaumLinien());
            var offen = seite.ProbeOffeneLinien("HB_2027_Bremen-Nord_PATREON", dateien);
            Pruefe(offen.Count == 1, "von drei Fahrplaenen bleibt einer (%d)".Replace("%d", offen.Count.ToString()));
            Pruefe(offen.Contains("BSAG Mo-Fr.ttl"), "und zwar der freigeschaltete (" + string.Join(", ", offen) + ")");
            Pruefe(!offen.Contains("BSAG_Sa.ttl") && !offen.Contains("BSAG_So.ttl"), "die gesperrten sind weg");
            // Grundorf has its own unlocked line in BaumStand, which matches none of these files,
            // so an unlock on one map must not open a file of the same name list on another map.
            Pruefe(seite.ProbeOffeneLinien("Grundorf", dateien).Count == 0, "auf einer anderen Karte zaehlt sie nicht");
            // A fresh page that never received a tree state; the expectation is that nothing is
            // filtered out then and all three files remain selectable.
            var ohneStand = new SingleplayerSeite();
            Pruefe(ohneStand.ProbeOhneStand("HB_2027_Bremen-Nord_PATREON", dateien).Count == 3, "ohne Skilltree stehen alle drei zur Wahl");
            return schlecht;
        }

        /// <summary>Kommt im Skilltree eine Karte frei, muss die Umlaufliste nachgelesen werden. Aendert sich aber nichts mehr, darf
        /// auch nichts mehr nachgelesen werden.</summary>
        static int Nachzug()
        {
            int schlecht = 0;
            void Pruefe(bool ok, string was) { if (!ok) schlecht++; Console.WriteLine((ok ? "   ok      " : "   FEHLER  ") + was); }
            Console.WriteLine();
            Console.WriteLine("Singleplayer: der Skilltree kommt nach");
            // One page instance for both calls, because the second call is judged against the
            // state that the first call left in the page.
            var n = new SingleplayerSeite();
            // The first call sees the unlocked maps for the first time and must return true,
            // meaning the Umlauf list is read.
            Pruefe(n.ProbeBaumNachzug(BaumStand(), BaumKarten(), BaumLinien()), "erste freigeschaltete Karte: die Umlaufliste wird gelesen");
            // Identical data a second time must return false; a page that rereads the list on
            // every call would fail here.
            Pruefe(!n.ProbeBaumNachzug(BaumStand(), BaumKarten(), BaumLinien()), "derselbe Stand noch einmal: nicht noch einmal lesen");
            return schlecht;
        }

        /// <summary>Einzahlen verlangt eine Zahl. Was im Feld stehen kann, wird von BetragInCent in Cent umgerechnet - wer
        /// 1.000 Euro einzahlt, hat nicht einen einzahlen wollen. Abgelehnt wird, was nicht als Zahl gelesen werden kann.</summary>
        static int Einzahlen()
        {
            // Short alias so each case fits on one line; BetragInCent is static, so no page
            // instance is needed.
            long C(string s) { return SingleplayerSeite.BetragInCent(s); }
            int schlecht = 0;
            void Pruefe(bool ok, string was) { if (!ok) schlecht++; Console.WriteLine((ok ? "   ok      " : "   FEHLER  ") + was); }
            Console.WriteLine();
            Console.WriteLine("Einzahlen: was im Feld steht, und was es heisst");
            // The cases together fix the separator rule: a separator followed by one or two digits
            // marks cents, one followed by exactly three digits groups thousands, so "100,5" gives
            // 10050 and "1,000" gives 100000.
            Pruefe(C("100") == 10000, "\"100\" sind hundert Euro");
            Pruefe(C("100,50") == 10050, "\"100,50\" mit Komma");
            Pruefe(C("100.50") == 10050, "\"100.50\" mit Punkt - dieselbe Summe");
            Pruefe(C("1.000") == 100000, "\"1.000\" sind tausend Euro und nicht einer");
            Pruefe(C("1,000") == 100000, "\"1,000\" ebenso - der letzte Trenner entscheidet");
            // Trace: the dot groups thousands, and the last separator is the comma with two digits
            // behind it, so 1234 euros and 50 cents give 123450.
            Pruefe(C("1.234,50") == 123450, "\"1.234,50\" beides gemischt");
            Pruefe(C("1.234.567") == 123456700, "\"1.234.567\" ohne Komma");
            // A space is accepted as a thousands separator too, and a trailing euro sign with its
            // space is ignored.
            Pruefe(C("1 000") == 100000, "Leerzeichen als Trenner");
            Pruefe(C("50 €") == 5000, "das Eurozeichen darf mit");
            Pruefe(C("100,5") == 10050, "eine Stelle hinter dem Komma sind Zehner-Cent");
            Pruefe(C("0,99") == 99, "unter einem Euro");
            // -1 is the marker for input that cannot be read as an amount, kept apart from 0,
            // which is a valid amount of zero cents.
            Pruefe(C("") == -1, "leeres Feld: kein Betrag");
            Pruefe(C("   ") == -1, "nur Leerzeichen: kein Betrag");
            Pruefe(C("abc") == -1, "Buchstaben: kein Betrag");
            // A leading minus also yields -1, so a negative amount cannot be entered through this
            // field.
            Pruefe(C("-100") == -1, "kein Minus - der Weg hinaus ist nicht angesagt");
            // Only the parser is tested here; the refusal of zero by the button is not part of
            // this check.
            Pruefe(C("0") == 0, "Null ist ein Betrag, aber der Knopf lehnt ihn ab");
            return schlecht;
        }

        /// <summary>Die Tageskette wird mit dem heutigen Tag vorne angezeigt, dahinter geht es rueckwaerts - gleich in welcher
        /// Reihenfolge der Dienst sie schickt.</summary>
        static int Kettenfolge()
        {
            int schlecht = 0;
            void Pruefe(bool ok, string was) { if (!ok) schlecht++; Console.WriteLine((ok ? "   ok      " : "   FEHLER  ") + was); }
            Console.WriteLine();
            Console.WriteLine("Tageskette: heute steht vorne");
            // ZielStand builds the chain oldest day first with today last, so the display order
            // must be the reverse of what comes in.
            var kette = ZielStand(false).Kette;
            // KetteAnzeige is the static reordering under test; it receives the raw chain and
            // returns the boxes in display order.
            var anzeige = CompanyClient.KetteAnzeige(kette);
            Pruefe(anzeige.Count == 7, "sieben Tage");
            Pruefe(anzeige.Count > 0 && anzeige[0].Heute, "der erste Kasten ist der heutige");
            Pruefe(anzeige.Skip(1).All(k => !k.Heute), "und sonst traegt keiner den Rahmen");
            // Von da an rueckwaerts: gestern, vorgestern, ...
            bool aufsteigend = true;
            // Days are "yyyy-MM-dd" strings, so ordinal comparison orders them like the dates
            // themselves; each box must be strictly later than the next one, and any equal or
            // rising pair clears the flag.
            for (int i = 1; i < anzeige.Count; i++)
                if (string.CompareOrdinal(anzeige[i - 1].Tag, anzeige[i].Tag) <= 0)
                    aufsteigend = false;
            Pruefe(aufsteigend, "dahinter geht es rueckwaerts: gestern, vorgestern, ...");
            // Sorting both sides before comparing checks that the same set of days comes out, so
            // no day is lost or doubled by the reordering.
            Pruefe(anzeige.Select(k => k.Tag).OrderBy(x => x, StringComparer.Ordinal).SequenceEqual(kette.Select(k => k.Tag).OrderBy(x => x, StringComparer.Ordinal)),
                "dieselben sieben Tage, nur anders herum");
            // With ZielStand(false) only yesterday and the day before count as driven, so both
            // sides must count 2.
            Pruefe(anzeige.Count(k => k.Da) == kette.Count(k => k.Da), "und dieselbe Zahl gefahrener Tage");
            // Auch wenn der Dienst sie anders herum schickt
            var falsch = new List<CompanyClient.TagesKette>(kette);
            // A copy is reversed, because List.Reverse works in place and would otherwise change
            // kette itself.
            falsch.Reverse();
            Pruefe(CompanyClient.KetteAnzeige(falsch)[0].Heute, "auch wenn der Dienst sie anders herum schickt");
            // A null chain must give an empty list and not an exception.
            Pruefe(CompanyClient.KetteAnzeige(null).Count == 0, "und ohne Kette bleibt es leer");
            return schlecht;
        }

        /// <summary>Texte, die vom Dienst kommen, folgen der eingestellten Sprache; auf Deutsch bleiben sie unberuehrt.</summary>
        static int Diensttexte()
        {
            int schlecht = 0;
            void Pruefe(bool ok, string was) { if (!ok) schlecht++; Console.WriteLine((ok ? "   ok      " : "   FEHLER  ") + was); }
            // The current language is saved so the finally block can set it back for any code that
            // runs after this group.
            var vorher = JalbeRo.Loc.Lang;
            // Passes when T returns something other than the German input; it proves that a
            // translation exists, not that it is correct, and prints the pair so it can be read.
            void Uebersetzt(string de, string quelle) { Pruefe(Servertexte.T(de) != de, quelle + ": \"" + de + "\" -> \"" + Servertexte.T(de) + "\""); }
            Console.WriteLine();
            Console.WriteLine("Texte vom Dienst: auf Englisch auch englisch");
            try
            {
                // English is checked against the full set of service texts; the other languages
                // below only check two samples each.
                JalbeRo.Loc.Set("en");
                Uebersetzt("Fahranfänger", "Rang");
                Uebersetzt("Fahrlehrer Senior", "Rang");
                Uebersetzt("Neueinsteiger", "Karriere");
                Uebersetzt("Dienstältester", "Karriere");
                Uebersetzt("Zuverlässiger Dienst", "Tagesziel");
                Uebersetzt("Beende einen vollständig eingeteilten Dienst.", "Tagesziel");
                Uebersetzt("Spätdienst", "Singleplayer-Ziel");
                Uebersetzt("Drei Tage am Stück", "Serie");
                Uebersetzt("Qualitätswoche", "Wochenthema");
                Uebersetzt("Der Anfang", "Meilenstein");
                Uebersetzt("Abgeschlossene Dienste", "Monatsauftrag");
                Uebersetzt("Gefahrene Kilometer", "Wochenabrechnung");
                Uebersetzt("Teilkasko", "Versicherung");
                Uebersetzt("Glas, Brand, Diebstahl", "Versicherung");
                Uebersetzt("Radiospot", "Werbung");
                Uebersetzt("Plakate an Haltestellen", "Werbung");
                Uebersetzt("Startbetriebshof — zwei Reihen mit je 5 Plätzen", "Betriebshof");
                Uebersetzt("Dienst", "Einheit");
                Uebersetzt("Schichten", "Einheit");
                foreach (string sprache in new[] { "fr", "es", "pt" })
                {
                    JalbeRo.Loc.Set(sprache);
                    // T is called twice per check, once for the comparison and once for the
                    // printed text; both calls see the same language.
                    Pruefe(Servertexte.T("Teilkasko") != "Teilkasko", sprache + ": \"Teilkasko\" -> \"" + Servertexte.T("Teilkasko") + "\"");
                    Pruefe(Servertexte.T("Der Anfang") != "Der Anfang", sprache + ": \"Der Anfang\" -> \"" + Servertexte.T("Der Anfang") + "\"");
                }
                // und auf Deutsch bleibt der Text unberuehrt
                JalbeRo.Loc.Set("de");
                // In German, T has to return the input unchanged, so text from the service passes
                // through untouched.
                Pruefe(Servertexte.T("Teilkasko") == "Teilkasko", "auf Deutsch bleibt der Satz stehen");
            }
            finally
            {
                // Restores the saved language even if a check throws.
                JalbeRo.Loc.Set(vorher);
            }
            return schlecht;
        }

        /// <summary>Die Fortbildung geht erst, wenn das Guthaben den Preis deckt und die Fahrerstufe reicht.</summary>
        static int RangProbe()
        {
            int schlecht = 0;
            // One page is reused; every ProbeRang call replaces its rank state before
            // ProbeFortbildungMoeglich is read.
            var seite = new SingleplayerSeite();
            void Pruefe(bool ok, string was) { if (!ok) schlecht++; Console.WriteLine((ok ? "   ok      " : "   FEHLER  ") + was); }
            // Driver level 99 lies above every level in RangStand, so in Geht only the balance can
            // block the training.
            bool Geht(long sterne, long guthaben) { seite.ProbeRang(RangStand(sterne, guthaben, 99)); return seite.ProbeFortbildungMoeglich; }
            // Same as Geht with a chosen driver level, to test the level requirement while the
            // balance is more than enough.
            bool GehtMitStufe(long sterne, long guthaben, long stufe) { seite.ProbeRang(RangStand(sterne, guthaben, stufe)); return seite.ProbeFortbildungMoeglich; }
            Console.WriteLine();
            Console.WriteLine("Rang: wann die Fortbildung geht");
            // With 0 stars the next price is preise[0] = 50000 cents, i.e. 500 euros; the next
            // case is one cent short and must fail.
            Pruefe(Geht(0, 50000), "erster Stern, genau 500 Euro in der Kasse");
            Pruefe(!Geht(0, 49999), "einen Cent zu wenig: geht nicht");
            // With 4 stars the next price is preise[4] = 750000 cents; 749999 is again one cent
            // short.
            Pruefe(Geht(4, 750000), "fuenfter Stern, 7500 Euro");
            Pruefe(!Geht(4, 749999), "und auch da zaehlt der Cent");
            // The sixth and seventh ranks cost 0 in RangStand, so a balance of 0 suffices; their
            // levels 33 and 37 lie below 99.
            Pruefe(Geht(5, 0), "sechster Stern (Fahrlehrer) geht auch ohne einen Cent");
            Pruefe(Geht(6, 0), "siebter Stern (Senior) ebenso");
            // With all 7 stars RangStand offers no next rank (weiter is false), so even a large
            // balance does not open the training.
            Pruefe(!Geht(7, 10000000), "wer alle sieben hat, kann nichts mehr buchen");
            // Und der Stufenpreis: Geld ist da, reicht aber vor Stufe 5 nicht zur Fortbildung
            Pruefe(!GehtMitStufe(1, 10000000, 4), "Geld im Ueberfluss, aber Stufe 4: geht nicht");
            Pruefe(GehtMitStufe(1, 10000000, 5), "mit Stufe 5 der Geuebte Fahrer");
            Pruefe(!GehtMitStufe(4, 10000000, 19), "der Fahrlehrer nicht auf Stufe 19");
            Pruefe(GehtMitStufe(4, 10000000, 20), "auf Stufe 20 schon");
            // stufen[0] is 0, so any level reaches the first star and only the 500 euros count.
            Pruefe(GehtMitStufe(0, 50000, 1), "der erste Stern bleibt ohne Stufe");
            return schlecht;
        }

        /// <summary>
        /// Checks the skill-tree rules in Freischaltungen: map slots per level, the level shown as
        /// the next step, which unlock buttons appear, and the trip progress with its line bonus.
        /// </summary>
        static int Baum()
        {
            int schlecht = 0;
            void Pruefe(bool ok, string was) { if (!ok) schlecht++; Console.WriteLine((ok ? "   ok      " : "   FEHLER  ") + was); }
            Console.WriteLine();
            Console.WriteLine("Skilltree: Karten nach Stufe");
            // The expected values give a new map slot on every odd level: 1 gives 1, 3 gives 2, 5
            // gives 3 and 21 gives 11; level 0 is expected to count like level 1.
            Pruefe(Freischaltungen.KartenPlaetze(1) == 1, "Stufe 1: eine Karte");
            Pruefe(Freischaltungen.KartenPlaetze(2) == 1, "Stufe 2: immer noch eine");
            Pruefe(Freischaltungen.KartenPlaetze(3) == 2, "Stufe 3: die zweite");
            Pruefe(Freischaltungen.KartenPlaetze(4) == 2, "Stufe 4: keine neue");
            Pruefe(Freischaltungen.KartenPlaetze(5) == 3, "Stufe 5: die dritte");
            Pruefe(Freischaltungen.KartenPlaetze(21) == 11, "Stufe 21: elf");
            Pruefe(Freischaltungen.KartenPlaetze(0) == 1, "und eine Stufe null gibt es nicht");
            // Naechste Stufe: die, bei der ein neuer Kartenplatz dazukommt
            for (long s = 1; s <= 30; s++)
            {
                // For each level from 1 to 30 the next level must be the first one where the slot
                // count grows by exactly one: its count is one higher and the level just before it
                // still has the old count. Example: from 1 the next is 3, with 2 slots, while
                // level 2 still has 1.
                long naechste = Freischaltungen.NaechsteStufe(s);
                if (Freischaltungen.KartenPlaetze(naechste) != Freischaltungen.KartenPlaetze(s) + 1
                    || Freischaltungen.KartenPlaetze(naechste - 1) != Freischaltungen.KartenPlaetze(s))
                {
                    Pruefe(false, "bei Stufe " + s + " zeigt die Kopfzeile auf " + naechste + " - dort kommt aber nichts dazu");
                    // Stops at the first mismatch, so one broken rule prints a single FEHLER line
                    // instead of up to thirty.
                    break;
                }
            }
            Pruefe(Freischaltungen.NaechsteStufe(1) == 3, "von Stufe 1 aus wartet man auf die 3");
            Pruefe(Freischaltungen.NaechsteStufe(3) == 5, "von der 3 auf die 5");

            Console.WriteLine();
            Console.WriteLine("Skilltree: welcher Knopf hingehoert");
            // with copies Leer and changes only the named properties, so every case starts from
            // the same empty state; one level, one slot, none used means a free slot.
            var frei = Freischaltungen.Leer with { Stufe = 1, Plaetze = 1, Benutzt = 0 };
            Pruefe(Freischaltungen.KarteFrei(frei, "Ahlheim 5"), "der erste Platz ist frei");
            var belegt = frei with { Benutzt = 1 };
            Pruefe(!Freischaltungen.KarteFrei(belegt, "Ruhrgebiet"), "ist er belegt, gehoert kein Knopf hin");
            // Even apart from the used slot, a map that is already in Karten must not get an
            // unlock button.
            Pruefe(!Freischaltungen.KarteFrei(belegt with { Karten = new List<string> { "Ahlheim 5" } }, "Ahlheim 5"), "und an eine offene Karte auch nicht");

            // Eine Linie ist bei jeder Karte ein eigener Kauf - die erste ist umsonst
            var offene = Freischaltungen.Leer with
            {
                Karten = new List<string> { "Ahlheim 5" },
                Linien = new List<Freischaltungen.OffeneLinie>() { new Freischaltungen.OffeneLinie("Ahlheim 5", "131") },
                Guthaben = 0
            };
            // An empty Linien list means no line of this map is open yet, so the first line is
            // free and needs no credit.
            Pruefe(Freischaltungen.LinieUmsonst(offene with { Linien = new List<Freischaltungen.OffeneLinie>() }, "Ahlheim 5"),
                "die erste Linie einer Karte ist umsonst");
            Pruefe(Freischaltungen.LinieFrei(offene with { Linien = new List<Freischaltungen.OffeneLinie>() }, "Ahlheim 5", "131"),
                "also geht sie auch ohne Guthaben auf");
            Pruefe(!Freischaltungen.LinieUmsonst(offene, "Ahlheim 5"), "die zweite ist es nicht mehr");
            Pruefe(!Freischaltungen.LinieFrei(offene, "Ahlheim 5", "132"), "und ohne Guthaben geht sie nicht auf");
            Pruefe(Freischaltungen.LinieFrei(offene with { Guthaben = 1 }, "Ahlheim 5", "132"), "mit Guthaben schon");
            // An open line gets no button whatever the credit, and a map that is not open offers
            // no line at all.
            Pruefe(!Freischaltungen.LinieFrei(offene with { Guthaben = 5 }, "Ahlheim 5", "131"), "eine schon offene Linie bleibt ohne Knopf");
            Pruefe(!Freischaltungen.LinieFrei(offene with { Guthaben = 5 }, "Ruhrgebiet", "SB19"), "und auf einer gesperrten Karte gibt es gar nichts");
            // Map lookups ignore case, so both lower-case and upper-case spellings must find the
            // open map and its line.
            Pruefe(offene.KarteOffen("ahlheim 5") && offene.LinieOffen("AHLHEIM 5", "131"), "Gross- und Kleinschreibung entscheidet nicht");

            Console.WriteLine();
            Console.WriteLine("Skilltree: Fahrten und Linienbonus");
            // FahrtAnteil is the bar fraction towards the threshold, capped at 1: 0 of 3 gives 0,
            // 2 of 3 gives 0.667, 9 of 3 gives 1.
            Pruefe(Math.Abs(Freischaltungen.FahrtAnteil(0, 3)) < 0.001, "null Fahrten: leerer Balken");
            Pruefe(Math.Abs(Freischaltungen.FahrtAnteil(2, 3) - 2.0 / 3) < 0.001, "zwei von drei");
            Pruefe(Math.Abs(Freischaltungen.FahrtAnteil(9, 3) - 1.0) < 0.001, "und ueber die Schwelle hinaus laeuft er nicht weiter");
            // The bonus cases expect one percent per full five trips beyond the threshold: 8 - 3 =
            // 5 gives 1, 14 - 3 = 11 gives 2, 7 - 3 = 4 still gives 0.
            Pruefe(Freischaltungen.Bonus(3, 3) == 0, "bei drei Fahrten noch kein Bonus");
            Pruefe(Freischaltungen.Bonus(7, 3) == 0, "bei sieben auch nicht");
            Pruefe(Freischaltungen.Bonus(8, 3) == 1, "die fuenfte weitere bringt das erste Prozent");
            Pruefe(Freischaltungen.Bonus(14, 3) == 2, "elf weitere: zwei Prozent");
            // BisBonus is the number of trips to the next percent: at 7 four of five are done, so
            // 1 is left and BonusAnteil shows 4/5; at 8 a new block of five begins.
            Pruefe(Freischaltungen.BisBonus(3, 3) == 5, "von vorn sind es fuenf Fahrten");
            Pruefe(Freischaltungen.BisBonus(7, 3) == 1, "kurz davor nur noch eine");
            Pruefe(Freischaltungen.BisBonus(8, 3) == 5, "und danach wieder fuenf");
            Pruefe(Math.Abs(Freischaltungen.BonusAnteil(7, 3) - 4.0 / 5) < 0.001, "der Balken steht dabei auf vier Fuenfteln");
            return schlecht;
        }

        /// <summary>
        /// Checks that the spawn point chosen for a trip follows the stop where that trip starts
        /// and not the position of the point in the list.
        /// </summary>
        static int Einsetzpunkt()
        {
            int schlecht = 0;
            void Pruefe(bool ok, string was) { if (!ok) schlecht++; Console.WriteLine((ok ? "   ok      " : "   FEHLER  ") + was); }
            Console.WriteLine();
            Console.WriteLine("Singleplayer: der Einsetzpunkt folgt der Fahrt");
            // Der erste Punkt der Liste passt zu keiner Fahrt - er darf nicht genommen werden, nur weil er vorn steht
            var einstiege = new List<Einstiege.Einstieg>()
            {
                new Einstiege.Einstieg("Auf dem Flintacker (nur Schulverkehr, 90E)", 24, -13, 0, 0, 0, 0, 1, 0, 0),
                new Einstiege.Einstieg("Gröpelingen, Bhf", 0, 0, 0, 0, 0, 0, 1, 0, 0),
                new Einstiege.Einstieg("Blumenthal Bstg. D (96)", 16, -6, 0, 0, 0, 0, 1, 0, 0)
            };
            // The page is filled with the same sample blocks as the drawings; trips 1 and 2 of
            // Fahrten() start at Gröpelingen and Blumenthal, and the expected names follow those
            // start stops.
            var seite = new SingleplayerSeite();
            seite.ProbeFuellen(Karten(), Umlaeufe(), Busse(), 300, true);
            var richtig = seite.ProbeEinstieg(einstiege, "Karte", 2);
            // ?. together with == true turns a null result into a failed check instead of a
            // NullReferenceException.
            Pruefe(richtig?.Name.StartsWith("Blumenthal") == true, "Fahrt ab Blumenthal setzt in Blumenthal ein (" + (richtig?.Name ?? "nichts") + ")");
            var hin = seite.ProbeEinstieg(einstiege, "Karte", 1);
            Pruefe(hin?.Name.StartsWith("Gröpelingen") == true, "Fahrt ab Gröpelingen setzt in Gröpelingen ein (" + (hin?.Name ?? "nichts") + ")");
            // The first list entry matches neither trip, so picking it for either one counts as a
            // failure.
            Pruefe(richtig?.Name.StartsWith("Auf dem Flintacker") != true && hin?.Name.StartsWith("Auf dem Flintacker") != true,
                "und nie der erste Eintrag der Liste, nur weil er vorn steht");
            // Was nicht passt, wird nicht genommen
            var nurSchule = new List<Einstiege.Einstieg>() { einstiege[0] };
            // With only the non-matching point left, the expected answer is null rather than
            // falling back to that point.
            Pruefe(seite.ProbeEinstieg(nurSchule, "Karte", 2) == null, "kein passender Punkt: lieber nichts als der falsche");
            return schlecht;
        }

        /// <summary>Singleplayer-Fahrzeugliste: ein mit Stern markiertes Fahrzeug steht oben; wird der Stern wieder abgenommen,
        /// steht die alte Reihenfolge wieder da.</summary>
        static int Sterne()
        {
            int schlecht = 0;
            void Pruefe(bool ok, string was) { if (!ok) schlecht++; Console.WriteLine((ok ? "   ok      " : "   FEHLER  ") + was); }
            Console.WriteLine();
            Console.WriteLine("Singleplayer: markierte Fahrzeuge stehen oben");
            // Die gespeicherte Markierung wird gemerkt und am Ende zurueckgeschrieben - der echte Bestand darf davon nichts mitbekommen
            string gemerkt = JalbeRo.Settings.Get("single_lieblingsbusse", "");
            try
            {
                // Starting from an empty marking makes the first order predictable and free of
                // stars.
                JalbeRo.Settings.Save(new Dictionary<string, string> { ["single_lieblingsbusse"] = "" });
                var s = new SingleplayerSeite();
                s.ProbeFuellen(Karten(), Umlaeufe(), Busse(), 300, true);
                var liste = s.ProbeBusListe();
                Pruefe(liste.Count == 2, "zwei Fahrzeuge in der Liste (" + liste.Count + ")");
                Pruefe(liste.Count > 0 && !liste[0].StartsWith("★"), "ohne Markierung kein Stern");
                // The button next to the selection shows the empty star while the selected vehicle
                // is not marked.
                Pruefe(s.ProbeSternZeichen() == "☆", "und der Knopf zeigt den leeren Stern");
                // Das zweite Fahrzeug markieren und den Stern neben dem Auswahlfeld druecken
                s.ProbeBusWaehlen(1);
                string anderes = s.ProbeBusListe()[1];
                s.ProbeSternKlick();
                var mit = s.ProbeBusListe();
                Pruefe(mit.Count == 2, "es bleiben zwei (" + mit.Count + ")");
                // The marked vehicle must come first, shown as "★ " followed by its previous text.
                Pruefe(mit.Count > 0 && mit[0] == "★ " + anderes, "der markierte steht jetzt oben: " + (mit.Count > 0 ? mit[0] : "-"));
                Pruefe(mit.Count > 1 && !mit[1].StartsWith("★"), "der andere darunter, ohne Stern");
                // The selection must follow the marked vehicle to its new place, so the button
                // still shows the filled star.
                Pruefe(s.ProbeSternZeichen() == "★", "der markierte ist weiterhin gewaehlt (Knopf: " + s.ProbeSternZeichen() + ")");
                // Und wieder abnehmen - die alte Reihenfolge ist wiederhergestellt
                s.ProbeSternKlick();
                var ohne = s.ProbeBusListe();
                Pruefe(ohne.Count == 2 && !ohne[0].StartsWith("★") && !ohne[1].StartsWith("★"), "der Stern laesst sich wieder abnehmen");
                // Removing the star must restore the original order, compared entry by entry with
                // the list taken at the start.
                Pruefe(ohne.Count == 2 && ohne[0] == liste[0] && ohne[1] == liste[1], "und die alte Reihenfolge steht wieder da");
            }
            finally
            {
                // Writes back the value read at the start, so the stored favourites are the same
                // after the test, also when a check throws.
                JalbeRo.Settings.Save(new Dictionary<string, string> { ["single_lieblingsbusse"] = gemerkt });
            }
            return schlecht;
        }

        /// <summary>Welcher Betriebshof zur Karte passt, und dass eine neu in den Busordner kopierte Hof-Datei ohne Neustart
        /// gelesen wird.</summary>
        static int Hoefe()
        {
            int schlecht = 0;
            void Pruefe(bool ok, string was) { if (!ok) schlecht++; Console.WriteLine((ok ? "   ok      " : "   FEHLER  ") + was); }
            Console.WriteLine();
            Console.WriteLine("Singleplayer: welcher Betriebshof vorgeschlagen wird");
            // Matching needs a meaningful shared word such as "Bremen"; the cases below show that
            // a trailing tag, a year or a two-letter prefix taken from the map name must not count
            // as a match.
            Pruefe(SingleplayerSeite.PasstZurKarte("Bremen 2026", "HB_2027_Bremen-Nord_PATREON"), "\"Bremen 2026\" passt zu Bremen-Nord");
            Pruefe(SingleplayerSeite.PasstZurKarte("Bremen Modern", "HB62_Bremen"), "\"Bremen Modern\" passt zu HB62_Bremen");
            Pruefe(SingleplayerSeite.PasstZurKarte("Grundorf", "Grundorf"), "Grundorf passt zu Grundorf");
            Pruefe(!SingleplayerSeite.PasstZurKarte("Spandau 94", "HB_2027_Bremen-Nord_PATREON"), "Spandau passt nicht nach Bremen");
            Pruefe(!SingleplayerSeite.PasstZurKarte("Ahlheim 4", "HB62_Bremen"), "Ahlheim auch nicht");
            Pruefe(!SingleplayerSeite.PasstZurKarte("PATREON", "HB_2027_Bremen-Nord_PATREON"), "PATREON zaehlt nicht als Treffer");
            Pruefe(!SingleplayerSeite.PasstZurKarte("2027", "HB_2027_Bremen-Nord_PATREON"), "eine Jahreszahl auch nicht");
            Pruefe(!SingleplayerSeite.PasstZurKarte("HB", "HB62_Bremen"), "und zwei Buchstaben erst recht nicht");
            // An empty depot name or an empty map name never matches.
            Pruefe(!SingleplayerSeite.PasstZurKarte("", "HB62_Bremen") && !SingleplayerSeite.PasstZurKarte("Bremen", ""), "leere Angaben treffen nie");
            // Ueber eine Beispielliste von Hoefen gezaehlt
            var eigene = new List<string> { "BRT Berlin", "X10 Berlin", "Spandau 1994", "Bremen ab 2018", "Grundorf", "Rheinhausen" };
            // Three of the six depots match Berlin-Spandau (two through "Berlin", one through
            // "Spandau"), so none of them can be proposed as the only fit; on Bremen-Nord exactly
            // one matches.
            int berlin = eigene.Count(h => SingleplayerSeite.PasstZurKarte(h, "Berlin-Spandau"));
            Pruefe(berlin == 3, "auf Berlin-Spandau passen drei Hoefe - keiner davon eindeutig (" + berlin + ")");
            int bremenNord = eigene.Count(h => SingleplayerSeite.PasstZurKarte(h, "HB_2027_Bremen-Nord_PATREON"));
            Pruefe(bremenNord == 1, "auf Bremen-Nord passt genau einer (" + bremenNord + ")");

            // A folder on a drive that does not exist must give an empty list and not an
            // exception.
            Pruefe(JalbeRo.Hofdatei.ImBusordner("Z:\\gibtesnicht").Count == 0, "ein fehlender Busordner liefert eine leere Liste");

            string ordner = null;
            try
            {
                // A random eight-character suffix from the GUID in "N" format keeps this run from
                // sharing a folder with another run or with a leftover folder.
                ordner = Path.Combine(Path.GetTempPath(), "hofprobe-" + Guid.NewGuid().ToString("N")[..8]);
                Directory.CreateDirectory(ordner);
                File.WriteAllText(Path.Combine(ordner, "Bremen 2026.hof"), "[name]\r\nBremen 2026+\r\n", System.Text.Encoding.Latin1);
                // The first file is read before the second one is written, so the second read only
                // finds two entries if ImBusordner looks at the folder again instead of reusing
                // its earlier result.
                int eine = JalbeRo.Hofdatei.ImBusordner(ordner).Count;
                File.WriteAllText(Path.Combine(ordner, "Ahlheim 5.hof"), "[name]\r\nAhlheim 5\r\n", System.Text.Encoding.Latin1);
                var mehrere = JalbeRo.Hofdatei.ImBusordner(ordner);
                Pruefe(eine == 1 && mehrere.Count == 2 && mehrere.Exists(h => h.Name == "Ahlheim 5"),
                    "eine neu hineinkopierte Hof-Datei erscheint ohne Neustart (" + eine + " -> " + mehrere.Count + ")");
            }
            finally
            {
                // Errors while deleting are ignored; a leftover temporary folder does not change
                // the result.
                try { if (ordner != null) Directory.Delete(ordner, true); } catch { /* Probeordner darf liegen bleiben */ }
            }
            return schlecht;
        }

        /// <summary>Schulbusse und andere besondere Linien stehen nicht jeden Tag im Dienstplan - "Mo-Do Schule" faehrt montags,
        /// aber nicht freitags und sonntags, "Sonn- und Feiertag" nur sonntags.</summary>
        static int Wochentage()
        {
            int schlecht = 0;
            void Pruefe(bool ok, string was) { if (!ok) schlecht++; Console.WriteLine((ok ? "   ok      " : "   FEHLER  ") + was); }
            Console.WriteLine();
            Console.WriteLine("Disposition: Umlaeufe nach Wochentag");
            // A Monday, and the Friday and Sunday of the same week, as the days to test the masks
            // against.
            var mo = new DateTime(2026, 10, 26);
            var fr = new DateTime(2026, 10, 30);
            var so = new DateTime(2026, 11, 1);
            // Gelesen wird aus der Installation - fehlt Ahlheim 5, wird der Abschnitt uebersprungen
            var schule = Fahrplaene.Umlaeufe("Ahlheim 5", "Eichenhoehe TA11 Mo-Do Schule.ttl");
            var feier = Fahrplaene.Umlaeufe("Ahlheim 5", "Eichenhoehe TA14 Sonn- und Feiertag.ttl");
            if (schule.Count == 0 || feier.Count == 0) { Console.WriteLine("   --      Ahlheim 5 nicht installiert - uebersprungen"); return 0; }
            // Every block must carry a nonzero Tage mask; the value of the first block is printed
            // for reading.
            Pruefe(schule.All(u => u.Tage > 0), "Mo-Do Schule: jede Tour hat eine Maske (" + schule[0].Tage + ")");
            // The school timetable must run on the Monday and on neither the Friday nor the
            // Sunday; the Sunday timetable must run on the Sunday and not on the Monday.
            Pruefe(schule.All(u => u.FaehrtAm(mo) && !u.FaehrtAm(fr) && !u.FaehrtAm(so)), "Mo-Do Schule: montags ja, freitags und sonntags nein");
            Pruefe(feier.All(u => u.FaehrtAm(so) && !u.FaehrtAm(mo)), "Sonn- und Feiertag: sonntags ja, montags nein (" + feier[0].Tage + ")");
            return schlecht;
        }

        /// <summary>Datumschritte eines Fahrplans oder Umlaufs.</summary>
        static int Zeitschritte()
        {
            int schlecht = 0;
            void Pruefe(bool ok, string was) { if (!ok) schlecht++; Console.WriteLine((ok ? "   ok      " : "   FEHLER  ") + was); }
            Console.WriteLine();
            Console.WriteLine("Singleplayer: das Datum folgt dem Zeitschritt");

            // The requested date and time lie well after schritt, the boundary of the time step.
            var wunsch = new DateTime(2026, 9, 15, 6, 30, 0);
            var schritt = new DateTime(1987, 5, 1);

            // The expected result is a date before the step on the same weekday with the same time
            // of day; the one-week limit leaves only one possible day.
            var ersetzt = Chrono.DatumFuerFahrplan(wunsch, schritt);
            Pruefe(ersetzt.Date < schritt, "das Datum liegt vor dem Zeitschritt (" + ersetzt.ToString("dd.MM.yyyy") + ")");
            Pruefe(ersetzt.DayOfWeek == wunsch.DayOfWeek, "und faellt auf denselben Wochentag (" + ersetzt.DayOfWeek + ")");
            Pruefe(ersetzt.TimeOfDay == wunsch.TimeOfDay, "die Uhrzeit bleibt (" + ersetzt.ToString("HH:mm") + ")");
            Pruefe((schritt - ersetzt.Date).TotalDays <= 7, "und liegt hoechstens eine Woche davor");
            // Nie nach vorn ziehen: ohne Zeitschritt, oder wenn die gewaehlte Zeit schon davor liegt
            Pruefe(Chrono.DatumFuerFahrplan(wunsch, null) == wunsch, "ohne Zeitschritt bleibt alles");
            var spaeter = new DateTime(1986, 6, 3, 6, 30, 0);
            // A date that already lies before the step is not moved.
            Pruefe(Chrono.DatumFuerFahrplan(spaeter, schritt) == spaeter, "wer schon davor faehrt, bleibt");
            // Six in the morning on the very day of the step already counts as after it, so this
            // date must be moved back too.
            var gewinnt = schritt.AddHours(6);
            var ersetzt2 = Chrono.DatumFuerFahrplan(gewinnt, schritt);
            Pruefe(ersetzt2.Date < schritt, "am Tag des Wechsels gilt schon der neue Stand");

            // Reads from the installation; no value means the map is not there and the check is
            // skipped with a note.
            var grenze = Chrono.ErsetztAb("Berlin-Spandau", "13N.ttl");
            if (grenze.HasValue)
                Pruefe(grenze.Value == new DateTime(1987, 5, 1), "Spandau: die 13N wird am 01.05.1987 ersetzt (" + grenze.Value.ToString("dd.MM.yyyy") + ")");
            else
                Console.WriteLine("   --      Berlin-Spandau liegt hier nicht - Abschnitt uebersprungen");

            // Ersetzt ist nicht abgeschafft: wer nach dem Stichtag noch darin steht, faehrt ihn weiter
            Console.WriteLine();
            Console.WriteLine("Singleplayer: ersetzt ist nicht abgeschafft");
            // The first version starts at DateTime.MinValue, so it covers every date before the
            // cut-over.
            var alt = DateTime.MinValue;
            var stichtag = new DateTime(2026, 3, 9);
            var spaet = new DateTime(2026, 9, 17, 6, 30, 0);
            // Each Fassungsstand pairs the start of a version with whether the block is contained
            // in it; here the block is in both versions, so the requested day stays.
            var steht = new[] { new Chrono.Fassungsstand(alt, true), new Chrono.Fassungsstand(stichtag, true) };
            Pruefe(Chrono.DatumFuerUmlauf(spaet, steht) == spaet, "steht der Umlauf noch drin, bleibt der 17.09. stehen");
            // The block drops out at the cut-over, which is a Monday; the requested day is a
            // Thursday, and the only Thursday within a week before the cut-over is four days
            // earlier, which is the one value these checks accept, at 06:30.
            var gefallen = new[] { new Chrono.Fassungsstand(alt, true), new Chrono.Fassungsstand(stichtag, false) };
            var zurueck = Chrono.DatumFuerUmlauf(spaet, gefallen);
            Pruefe(zurueck.Date < stichtag, "faellt er weg, geht es vor den Zeitschritt (" + zurueck.ToString("dd.MM.yyyy") + ")");
            Pruefe(zurueck.DayOfWeek == spaet.DayOfWeek, "auf denselben Wochentag");
            Pruefe(zurueck.TimeOfDay == spaet.TimeOfDay, "die Uhrzeit bleibt");
            Pruefe((stichtag - zurueck.Date).TotalDays <= 7, "und hoechstens eine Woche davor");
            var frueh = new DateTime(2026, 1, 8, 6, 30, 0);
            // A date before the cut-over lies in the version that still contains the block, so it
            // stays.
            Pruefe(Chrono.DatumFuerUmlauf(frueh, gefallen) == frueh, "wer schon davor faehrt, bleibt");
            // Kommt der Umlauf zurueck, gilt der Wunschtag wieder
            var kehrt = new[] { new Chrono.Fassungsstand(alt, true), new Chrono.Fassungsstand(stichtag, false), new Chrono.Fassungsstand(new DateTime(2026, 7, 12), true) };
            Pruefe(Chrono.DatumFuerUmlauf(spaet, kehrt) == spaet, "kommt der Umlauf zurueck, gilt der Wunschtag");
            // If no version contains the block, there is no version to move to and the date stays.
            var nie = new[] { new Chrono.Fassungsstand(alt, false), new Chrono.Fassungsstand(stichtag, false) };
            Pruefe(Chrono.DatumFuerUmlauf(spaet, nie) == spaet, "steht er nirgends, bleibt der Wunschtag");
            // With an empty block id the date is not changed.
            Pruefe(Chrono.DatumFuerFahrplan(spaet, "Berlin-Spandau", "13N.ttl", "") == spaet, "ohne Umlauf bleibt das Datum unangetastet");

            // Geprueft wird nur, was wirklich in der Installation liegt
            bool liegt = false;
            // Two map names are tried; only those with at least two versions of the file in the
            // installation are checked, and liegt records whether any was.
            foreach (string inhalt in new[] { "HB_2027_Bremen-Nord_PATREON", "HB_2026_Bremen-Nord" })
            {
                if (Chrono.Fassungen(inhalt, "BSAG_Mo-Fr.ttl").Count < 2)
                    continue;
                liegt = true;
                // Block 3541 is expected to be contained in the current version, so the date
                // stays; an unknown id such as 9999 must not move it either.
                var t = Chrono.DatumFuerFahrplan(spaet, inhalt, "BSAG_Mo-Fr.ttl", "3541");
                Pruefe(t == spaet, inhalt + ": Umlauf 3541 bleibt am 17.09.2026 stehen (" + t.ToString("dd.MM.yyyy") + ")");
                Pruefe(Chrono.DatumFuerFahrplan(spaet, inhalt, "BSAG_Mo-Fr.ttl", "9999") == spaet, "ein erfundener Umlauf verschiebt nichts");
            }
            if (!liegt)
                Console.WriteLine("   --      Bremen-Nord liegt hier nicht - Abschnitt uebersprungen");

            // The chrono steps of the map; the section only runs when the named event is present.
            var schritte = Chrono.Schritte("Ahlheim 5");
            if (schritte.Any(s => s.Name == "Allerheiligen 2025"))
            {
                var allerheiligen = schritte.First(s => s.Name == "Allerheiligen 2025");
                // Bis is nullable; ?. keeps a missing end date from throwing and makes the
                // comparison fail instead.
                Pruefe(allerheiligen.Bis?.Date == new DateTime(2025, 11, 2), "Ahlheim: [enddate] gelesen (" + allerheiligen.Bis?.ToString("dd.MM.yyyy") + ")");
                // Die Fahrplaene zu einem Datum: das abgelaufene Ereignis steht nur am 01.11.2025 drin
                var juli = Fahrplaene.Liste("Ahlheim 5", new DateTime(2026, 10, 27));
                var januar = Fahrplaene.Liste("Ahlheim 5", new DateTime(2025, 11, 1));
                Console.WriteLine("            27.10.2026: " + juli.Count + " Fahrplaene, davon Chrono: " + string.Join("; ", juli.Where(p => p.Chrono.Length > 0)));
                Console.WriteLine("            01.11.2025: " + januar.Count + " Fahrplaene, davon Chrono: " + string.Join("; ", januar.Where(p => p.Chrono.Length > 0)));
                Pruefe(juli.Any(p => p.Chrono == "Vorlesungszeit Wintersemester 2025"), "der Linienpack ohne Ende steht heute im Dienstplan");
                Pruefe(!juli.Any(p => p.Chrono == "Allerheiligen 2025"), "das abgelaufene Ereignis nicht");
                Pruefe(januar.Any(p => p.Chrono == "Allerheiligen 2025"), "am 01.11.2025 steht es drin");
                // Und die Umlaeufe desselben Fahrplans werden aus dem Chrono-Ordner gelesen
                var fest = juli.FirstOrDefault(p => p.Chrono == "Vorlesungszeit Wintersemester 2025");
                // Skipped without a failure when that pack is not in the list.
                if (fest != null)
                {
                    // The chrono name is passed so the blocks are read from that pack's folder,
                    // and at least one of them must carry a MaxXp above 0.
                    var u = Fahrplaene.Umlaeufe("Ahlheim 5", fest.Datei, fest.Chrono);
                    Pruefe(u.Count > 0 && u.Any(u => u.MaxXp > 0), fest.Name + ": " + u.Count + " Umlaeufe aus dem Chrono-Ordner gelesen");
                }
            }
            else
                Console.WriteLine("   --      Ahlheim 5 liegt hier nicht - Chrono-Fahrplaene uebersprungen");
            return schlecht;
        }

        /// <summary>Extraschichten werden aus mehreren Karten zusammengesucht - reihum, damit keine Karte die anderen
        /// verdraengt.</summary>
        static int Varianz()
        {
            int schlecht = 0;
            void Pruefe(bool ok, string was) { if (!ok) schlecht++; Console.WriteLine((ok ? "   ok      " : "   FEHLER  ") + was); }
            Console.WriteLine();
            Console.WriteLine("Extraschichten: Karten-Varianz");
            var heute = new DateTime(2026, 9, 14);
            var morgen = new DateTime(2026, 9, 15);

            // Sieben Karten mit gleichem Angebot - es kommen fuenf Schichten heraus, aus fuenf verschiedenen Karten
            var alle = Extraschichten.FuerMehrere(GleicheKarten(7), heute, 5);
            Pruefe(alle.Count == 5, $"aus sieben Karten kommen fuenf Schichten ({alle.Count})");
            Pruefe(alle.Select(s => s.Karte).Distinct().Count() == 5,
                "und zwar aus fuenf VERSCHIEDENEN Karten (" + string.Join(", ", alle.Select(s => s.Karte).Distinct()) + ")");

            // Zwei Karten fuellen die fuenf Plaetze, keine nimmt mehr als drei
            var zwei = Extraschichten.FuerMehrere(GleicheKarten(2), heute, 5);
            var anteile = zwei.GroupBy(s => s.Karte).Select(g => g.Count()).OrderByDescending(n => n).ToList();
            Pruefe(zwei.Count == 5, $"zwei Karten fuellen die fuenf Plaetze ({zwei.Count})");
            Pruefe(anteile.Count == 2 && anteile[0] <= 3, "keine Karte nimmt mehr als drei (" + string.Join("/", anteile) + ")");

            // Eine Karte: wie bisher alle fuenf
            var einzeln = Extraschichten.FuerMehrere(GleicheKarten(1), heute, 5);
            Pruefe(einzeln.Count == 5 && einzeln.All(s => s.Karte == "Karte0"), $"eine Karte stellt weiterhin alle fuenf ({einzeln.Count})");

            // Reihenfolge nach Schichtbeginn und dieselbe Fassung beim zweiten Mal
            Pruefe(Extraschichten.FuerMehrere(GleicheKarten(7), heute, 5).Select(s => s.Karte + "|" + s.Umlauf + "|" + s.Von).SequenceEqual(
                   alle.Select(s => s.Karte + "|" + s.Umlauf + "|" + s.Von)), "zweimal gefragt: dieselben fuenf");
            Pruefe(!Extraschichten.FuerMehrere(GleicheKarten(7), morgen, 5).Select(s => s.Karte + "|" + s.Umlauf + "|" + s.Von).SequenceEqual(
                    alle.Select(s => s.Karte + "|" + s.Umlauf + "|" + s.Von)), "am naechsten Tag sind es andere");
            // Start times are turned into minutes, so the order check compares numbers and not
            // strings.
            var zeiten = alle.Select(s => Fahrplaene.Minuten(s.Von)).ToList();
            Pruefe(zeiten.SequenceEqual(zeiten.OrderBy(z => z)), "ausgegeben nach der Uhr");
            // An empty list of maps must give an empty result.
            Pruefe(Extraschichten.FuerMehrere(new List<(string Karte, IEnumerable<(string Ttl, Fahrplaene.Umlauf Umlauf)> Umlaeufe)>(), heute, 5).Count == 0, "ohne Karten bleibt die Liste leer");
            return schlecht;
        }

        /// <summary>Gleichartige Karten mit reichlich Umlaeufen.</summary>
        internal static List<(string Karte, IEnumerable<(string Ttl, Fahrplaene.Umlauf Umlauf)> Umlaeufe)> GleicheKarten(int wieviele)
        {
            var karten = new List<(string Karte, IEnumerable<(string Ttl, Fahrplaene.Umlauf Umlauf)> Umlaeufe)>();
            // Maps are named Karte0, Karte1 and so on; each gets its own list from Viele(), so all
            // of them offer the same blocks.
            for (int i = 0; i < wieviele; i++)
                karten.Add(("Karte" + i, Viele()));
            return karten;
        }

        /// <summary>
        /// Checks the daily extra shifts that Extraschichten.Fuer picks for one map: the count,
        /// repeatability, the exclusions, the weekday files, duplicates across files, and the
        /// removal of shifts already driven.
        /// </summary>
        static int Regeln()
        {
            int schlecht = 0;
            void Pruefe(bool ok, string was) { if (!ok) schlecht++; Console.WriteLine((ok ? "   ok      " : "   FEHLER  ") + was); }
            Console.WriteLine();
            Console.WriteLine("Extraschichten des Tages");
            var heute = new DateTime(2026, 9, 14);   // Montag

            var bsag = Viele();
            // Asked twice with the same input to show that the pick depends only on map, day and
            // data.
            var erste = Extraschichten.Fuer("Bremen-Nord", heute, bsag);
            var nochmal = Extraschichten.Fuer("Bremen-Nord", heute, bsag);
            Pruefe(erste.Count <= 5, $"hoechstens fuenf am Tag ({erste.Count})");
            // Viele offers twelve blocks with five eligible trips each, so the cap of five must be
            // reached.
            Pruefe(erste.Count == 5, "aus reichlich Fahrten werden auch fuenf");
            // Zweimal dasselbe gefragt - gleiches Ergebnis
            Pruefe(erste.Select(s => s.Umlauf + s.Von).SequenceEqual(nochmal.Select(s => s.Umlauf + s.Von)), "zweimal gefragt: dieselben fuenf");
            // Ueber den Tag getauscht
            var andererTag = Extraschichten.Fuer("Bremen-Nord", heute.AddDays(1), bsag);
            // Changing only the day, and below only the map name, must change the pick.
            Pruefe(!erste.Select(s => s.Umlauf + s.Von).SequenceEqual(andererTag.Select(s => s.Umlauf + s.Von)), "am naechsten Tag sind es andere");
            // Und ueber die Karte getauscht
            var andereKarte = Extraschichten.Fuer("Spandau", heute, bsag);
            Pruefe(!erste.Select(s => s.Umlauf + s.Von).SequenceEqual(andereKarte.Select(s => s.Umlauf + s.Von)), "und auf einer anderen Karte auch");
            // Depot runs have an empty line and the six-minute trip lies below ten minutes;
            // neither may appear in the offer.
            Pruefe(erste.All(s => s.Linie.Length > 0), "keine Betriebsfahrt im Angebot");
            Pruefe(erste.All(s => Extraschichten.Dauer(s.Von, s.Bis) >= 10), "und nichts unter zehn Minuten");
            var zeiten = erste.Select(s => Fahrplaene.Minuten(s.Von)).ToList();
            Pruefe(zeiten.SequenceEqual(zeiten.OrderBy(z => z)), "ausgegeben wird nach der Uhr");

            // Montag gefragt: kein Sonntagsfahrplan darunter
            Pruefe(erste.All(s => !s.Ttl.Contains("_So", StringComparison.OrdinalIgnoreCase)), "am Montag nichts aus dem Sonntagsfahrplan");
            // Sonntag gefragt: kein Werktagsfahrplan darunter
            var sonntag = Extraschichten.Fuer("Bremen-Nord", new DateTime(2026, 9, 20), bsag);
            Pruefe(sonntag.Count > 0 && sonntag.All(s => !s.Ttl.Contains("Mo-Fr", StringComparison.OrdinalIgnoreCase)),
                $"und am Sonntag nichts aus dem Werktagsfahrplan ({sonntag.Count})");
            // No blocks at all must give an empty list.
            Pruefe(Extraschichten.Fuer("Leer", heute, new List<(string, Fahrplaene.Umlauf)>()).Count == 0, "ohne Umlaeufe bleibt die Liste leer");

            // dieselbe Fahrt steht in mehreren Fahrplandateien und zaehlt nur einmal
            var doppelt = new List<(string Ttl, Fahrplaene.Umlauf Umlauf)>();
            // Same block number, line, times and trip in two different files; the offer must hold
            // it only once.
            doppelt.Add(("TA11 Mo-Do Schule.ttl", new Fahrplaene.Umlauf("4711", "12", "08:00", "09:00", 1, 33,
                new List<Fahrplaene.Einzelfahrt>() { new Fahrplaene.Einzelfahrt("08:00", "08:33", "12", "Ziel", 33, false) })));
            doppelt.Add(("TA31 Mo-Do Ferien.ttl", new Fahrplaene.Umlauf("4711", "12", "08:00", "09:00", 1, 33,
                new List<Fahrplaene.Einzelfahrt>() { new Fahrplaene.Einzelfahrt("08:00", "08:33", "12", "Ziel", 33, false) })));
            Pruefe(Extraschichten.Fuer("Doppel", heute, doppelt).Count == 1, "dieselbe Fahrt aus zwei Dateien steht einmal da");
            // Heute gefahrene Schichten stehen nicht noch einmal da
            var heute1 = new List<Extraschichten.Schicht> { new Extraschichten.Schicht("t.ttl", "3521", "90", "08:00", "08:40", "Ziel", 40, 1, "Bremen"),
                                                  new Extraschichten.Schicht("t.ttl", "3522", "91", "09:00", "09:40", "Ziel", 40, 2, "Bremen"),
                                                  new Extraschichten.Schicht("t.ttl", "3523", "92", "10:00", "10:40", "Ziel", 40, 3, "") };
            // Keys: 3522 under its own map "Bremen", and 3523 under "Gewaehlt", the map name
            // passed to OhneGefahrene. The check expects both to be removed, so a shift with an
            // empty map is matched under the passed name, and only 3521 stays.
            var gefahren = new HashSet<string> { JalbeRo.Fahrtenmappe.Schluessel("Bremen", "3522", 2), JalbeRo.Fahrtenmappe.Schluessel("Gewaehlt", "3523", 3) };
            var ohneGefahrene = SingleplayerSeite.OhneGefahrene(heute1, "Gewaehlt", gefahren);
            Pruefe(ohneGefahrene.Count == 1 && ohneGefahrene[0].Umlauf == "3521",
                "gefahrene Schichten stehen nicht mehr im Angebot (" + string.Join(",", ohneGefahrene.Select(s => s.Umlauf)) + ")");
            // An empty set of driven keys removes nothing.
            Pruefe(SingleplayerSeite.OhneGefahrene(heute1, "Gewaehlt", new HashSet<string>()).Count == 3,
                "ohne gefahrene bleibt das Angebot vollstaendig");
            return schlecht;
        }

        /// <summary>Reichlich Umlaeufe aus einem Werktags- und einem Sonntagsfahrplan.</summary>
        static List<(string Ttl, Fahrplaene.Umlauf Umlauf)> Viele()
        {
            var umlaeufe = new List<(string Ttl, Fahrplaene.Umlauf Umlauf)>();
            foreach (var ttl in new[] { "BSAG_Mo-Fr.ttl", "BSAG_So.ttl" })
                for (int i = 0; i < 6; i++)
                {
                    // Each block begins with a depot run and a six-minute trip, neither of which
                    // qualifies for the offer.
                    var fahrten = new List<Fahrplaene.Einzelfahrt>()
                    {
                        new Fahrplaene.Einzelfahrt("04:50", "05:00", "", "Betriebshof", 5, true),
                        new Fahrplaene.Einzelfahrt("05:00", "05:06", "95", "Kurz", 6, false)      // unter zehn Minuten, kommt nicht ins Angebot
                    };
                    // Five trips of 45 minutes, leaving at ten past each hour from 06:10 to 10:10,
                    // all of them eligible.
                    for (int j = 0; j < 5; j++)
                        fahrten.Add(new Fahrplaene.Einzelfahrt((6 + j).ToString("00") + ":10", (6 + j).ToString("00") + ":55", "9" + i, "Ziel " + j, 45, false));
                    // The block spans 04:50 to 11:55, from the depot run to the end of the last
                    // trip.
                    umlaeufe.Add((ttl, new Fahrplaene.Umlauf("35" + (10 + i), "9" + i, "04:50", "11:55", fahrten.Count, 225, fahrten)));
                }
            return umlaeufe;
        }

        /// <summary>
        /// Renders the styled calendar off screen at 360 by 380 into a PNG; returns 1 on success
        /// and 0 after printing the error.
        /// </summary>
        static int KalenderBild(string ordner, string name)
        {
            try
            {
                // Needs Application.Current and its resources; the date is fixed so the image
                // looks the same on every run.
                var kalender = new System.Windows.Controls.Calendar { Style = (Style)System.Windows.Application.Current.Resources["KalenderStil"],
                    DisplayDate = new DateTime(2026, 9, 17), SelectedDate = new DateTime(2026, 9, 17),
                    HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
                var rahmen = new System.Windows.Controls.Border { Background = (Brush)System.Windows.Application.Current.Resources["Bg"],
                    Padding = new Thickness(20), Child = kalender };
                // Measure, Arrange and UpdateLayout are needed because the control is never shown;
                // without a layout pass RenderTargetBitmap would have nothing sized to draw.
                rahmen.Measure(new Size(360, 380));
                rahmen.Arrange(new Rect(0, 0, 360, 380));
                rahmen.UpdateLayout();
                // At 96 dpi one device-independent unit is one pixel, so the bitmap matches the
                // arranged size.
                var bild = new RenderTargetBitmap(360, 380, 96, 96, PixelFormats.Pbgra32);
                bild.Render(rahmen);
                string datei = Path.Combine(ordner, name + ".png");
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bild));
                // The using block closes the file even if Save throws.
                using (var stream = File.Create(datei)) encoder.Save(stream);
                Console.WriteLine("   " + name + ".png");
                return 1;
            }
            catch (Exception e)
            {
                Console.WriteLine("   " + name + " FEHLER: " + e.Message);
                return 0;
            }
        }

        /// <summary>
        /// Renders the content of the daily-goal window without showing the window, at 440 wide and
        /// as tall as the content needs.
        /// </summary>
        static int ZielFensterBild(string ordner, string name, bool geschafft)
        {
            try
            {
                var fenster = new DorviVex.Launcher.Views.ZielFenster(ZielStand(geschafft));
                // The window's Grid is taken out and Content set to null, because a WPF element
                // can have only one parent and the Border below could not take it otherwise.
                var rahmen = (Grid)fenster.Content;
                fenster.Content = null;

                var hintergrund = new Border { Background = (Brush)Application.Current.Resources["Bg"], Child = rahmen, Width = 440 };
                // Width is fixed at 440 and height allowed up to 640; Arrange uses the measured
                // height, so the image is no taller than the content.
                hintergrund.Measure(new Size(440, 640));
                hintergrund.Arrange(new Rect(0, 0, 440, hintergrund.DesiredSize.Height));
                hintergrund.UpdateLayout();

                // Rounded up, so a fractional height does not cut off the last row of pixels.
                int hoehe = (int)Math.Ceiling(hintergrund.ActualHeight);
                var bitmap = new RenderTargetBitmap(440, hoehe, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(hintergrund);

                string datei = Path.Combine(ordner, name + ".png");
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (var stream = File.Create(datei)) encoder.Save(stream);
                Console.WriteLine("   " + name + ".png");
                return 1;
            }
            catch (Exception e)
            {
                Console.WriteLine("   " + name + " FEHLER: " + e.Message);
                return 0;
            }
        }

        /// <summary>
        /// Fills one page with all sample data, switches to the tab named by reiter and renders it
        /// at Breite by Hoehe.
        /// </summary>
        static int Zeichnen(string ordner, string name, string reiter = "dienst", bool zielGeschafft = false)
        {
            try
            {
                var seite = new SingleplayerSeite();
                // Every Probe setter runs before ProbeReiter, so whichever tab is chosen already
                // holds its data.
                seite.ProbeFuellen(Karten(), Umlaeufe(), Busse(), 300, true);
                seite.ProbeBaum(BaumStand(), BaumKarten(), BaumLinien());
                seite.ProbePersoenlich(BaumProfil(), 1482060);
                seite.ProbeEinzahlen(7, "BSAG Probe", 1482060, 3875000);
                seite.ProbeRang(RangStand(2));
                seite.ProbeZiel(ZielStand(zielGeschafft));
                seite.ProbeReiter(reiter);

                // The Bg resource behind the page gives the PNG the app background instead of
                // transparent areas.
                var rahmen = new Border { Background = (Brush)Application.Current.Resources["Bg"], Child = seite };
                rahmen.Measure(new Size(Breite, Hoehe));
                rahmen.Arrange(new Rect(0, 0, Breite, Hoehe));
                rahmen.UpdateLayout();

                var bild = new RenderTargetBitmap(Breite, Hoehe, 96, 96, PixelFormats.Pbgra32);
                bild.Render(rahmen);
                string datei = Path.Combine(ordner, name + ".png");
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bild));
                using (var stream = File.Create(datei)) encoder.Save(stream);
                Console.WriteLine("   " + name + ".png");
                return 1;
            }
            catch (Exception e)
            {
                Console.WriteLine("   " + name + " FEHLER: " + e.Message);
                return 0;
            }
        }

        /// <summary>Ein Tagesziel mit Serie und einer Kette von sieben Tagen bis heute - geschafft oder nicht.</summary>
        static CompanyClient.TagesZielStand ZielStand(bool geschafft)
        {
            // DateTime.Today makes the chain end on the day of the run, so the images change with
            // the date.
            var heute = DateTime.Today;
            var tage = new[] { "Mo", "Di", "Mi", "Do", "Fr", "Sa", "So" };
            var kette = new List<CompanyClient.TagesKette>();
            // i runs from 6 down to 0, so days are added oldest first; i == 0 is today and is the
            // only one flagged as today.
            for (int i = 6; i >= 0; i--)
            {
                var datum = heute.AddDays(-i);
                bool gefahren = geschafft || i == 1 || i == 2;   // sonst nur gestern und vorgestern gefahren
                // Example: a Wednesday has DayOfWeek 3, which gives index 2 and "Mi"; a Sunday has
                // 0, which gives 6 and "So".
                int tag = (int)datum.DayOfWeek == 0 ? 6 : (int)datum.DayOfWeek - 1;   // 0=So..6=Sa -> Mo..So
                kette.Add(new CompanyClient.TagesKette(datum.ToString("yyyy-MM-dd"), tage[tag], gefahren, i == 0));
            }
            // Completed and open versions differ in the goal, the streak and the driven days of
            // the chain; the last argument is the same in both.
            return new CompanyClient.TagesZielStand(
                heute.ToString("yyyy-MM-dd"),
                geschafft
                    ? new CompanyClient.TagesZiel("puenktlich", "Nach Fahrplan", "Beende drei Fahrten pünktlich.", 3, 3, "Fahrten", 100, true, 20000)
                    : new CompanyClient.TagesZiel("km", "Dreissig Kilometer", "Fahre heute 30 km.", 18, 30, "km", 60, false, 10000),
                geschafft
                    ? new CompanyClient.TagesSerie(7, 14, "Vierzehn Tage", 100000, 400, 7)
                    : new CompanyClient.TagesSerie(2, 3, "Drei Tage am Stück", 0, 100, 1),
                kette,
                1482060);
        }

        /// <summary>Der Skilltree des Versuchsspielers: zwei offene Karten mit je einer offenen Linie.</summary>
        static Freischaltungen.Stand BaumStand()
        {
            // Two open maps with one open line each; the trip counts 14 and 1 per line feed the
            // progress and bonus display.
            return new Freischaltungen.Stand(3480, 17, 3600, 9, 2, 19, 3, 1,
                new List<string> { "HB_2027_Bremen-Nord_PATREON", "Grundorf" },
                new List<Freischaltungen.OffeneLinie> { new Freischaltungen.OffeneLinie("HB_2027_Bremen-Nord_PATREON", "BSAG Mo-Fr"), new Freischaltungen.OffeneLinie("Grundorf", "Grundorf Ring") },
                new List<Freischaltungen.LinienFahrten> { new Freischaltungen.LinienFahrten("HB_2027_Bremen-Nord_PATREON", "BSAG Mo-Fr", 14), new Freischaltungen.LinienFahrten("Grundorf", "Grundorf Ring", 1) });
        }

        /// <summary>
        /// Eight maps, of which BaumStand opens two, so the other six appear as locked on the tree.
        /// </summary>
        static List<Karten.Karte> BaumKarten()
        {
            return new List<Karten.Karte>
            {
                new Karten.Karte("HB_2027_Bremen-Nord_PATREON", "Bremen-Nord Modern 2027"),
                new Karten.Karte("Grundorf", "Grundorf"),
                new Karten.Karte("Ahlheim 5", "Ahlheim 5"),
                new Karten.Karte("Ruhrgebiet", "Ruhrgebiet"),
                new Karten.Karte("Berlin-Spandau", "Berlin-Spandau"),
                new Karten.Karte("HamburgLi20", "Hamburg Linie 20"),
                new Karten.Karte("Rheinhausen", "Rheinhausen"),
                new Karten.Karte("Wuppertal2", "Wuppertal Nord"),
            };
        }

        /// <summary>
        /// Lines for five of the eight maps; the remaining maps have no entry.
        /// </summary>
        static Dictionary<string, List<Fahrplaene.Fahrplan>> BaumLinien()
        {
            return new Dictionary<string, List<Fahrplaene.Fahrplan>>
            {
                { "HB_2027_Bremen-Nord_PATREON", new List<Fahrplaene.Fahrplan> { new Fahrplaene.Fahrplan("BSAG_Mo-Fr.ttl", "BSAG Mo-Fr", ""), new Fahrplaene.Fahrplan("BSAG_Sa.ttl", "BSAG Sa", ""), new Fahrplaene.Fahrplan("BSAG_So.ttl", "BSAG So", "") } },
                { "Grundorf", new List<Fahrplaene.Fahrplan> { new Fahrplaene.Fahrplan("Grundorf.ttl", "Grundorf Ring", "") } },
                { "Ahlheim 5", new List<Fahrplaene.Fahrplan> { new Fahrplaene.Fahrplan("131.ttl", "Linie 131", ""), new Fahrplaene.Fahrplan("132.ttl", "Linie 132", "") } },
                { "Ruhrgebiet", new List<Fahrplaene.Fahrplan> { new Fahrplaene.Fahrplan("SB19.ttl", "SB19", ""), new Fahrplaene.Fahrplan("NE1.ttl", "NE1", "") } },
                { "Berlin-Spandau", new List<Fahrplaene.Fahrplan> { new Fahrplaene.Fahrplan("M45.ttl", "M45", "") } },
            };
        }

        /// <summary>Der Rang des Versuchsspielers. Die Fahrerstufe steht im Beispiel hoch genug, dass nur das Geld ueber die
        /// Fortbildung entscheidet.</summary>
        static Rang.Stand RangStand(long sterne, long guthaben = 1482060, long fahrerstufe = 99)
        {
            // Index i is the rank reached with i + 1 stars; prices are in cents, and the last two
            // ranks cost nothing.
            var preise = new long[] { 50000, 100000, 300000, 500000, 750000, 0, 0 };
            // Minimum driver level for each rank, with the same indexing as preise.
            var stufen = new long[] { 0, 5, 10, 15, 20, 33, 37 };
            var namen = new[] { "Fahranfänger", "Geübter Fahrer", "Routinierter Fahrer", "Erfahrener Fahrer",
                "Fahrlehrer Junior", "Fahrlehrer", "Fahrlehrer Senior" };
            var stufenliste = new List<Rang.Stufe>();
            for (int i = 0; i < preise.Length; i++)
                stufenliste.Add(new Rang.Stufe(i + 1, namen[i], preise[i], Geld(preise[i]), i < sterne, stufen[i], fahrerstufe >= stufen[i]));
            // The next rank has index sterne; with 7 stars that index would run past the arrays,
            // so weiter guards every access below.
            bool weiter = sterne < preise.Length;   // naechster Rang, nur wenn einer kommt
            // Example: with 2 stars the next rank costs preise[2] = 300000 cents and needs level
            // stufen[2] = 10.
            long naechsterPreis = weiter ? preise[sterne] : 0, naechsteStufe = weiter ? stufen[sterne] : 0;
            // No stars shows "Fahrer"; the progress value is capped at five stars times 2.5, so 2
            // stars give 5.0.
            return new Rang.Stand(sterne, 7, sterne <= 0 ? "Fahrer" : namen[sterne - 1],
                Math.Min(sterne, 5) * 2.5, 2.5, sterne >= 7 ? 5 : sterne >= 6 ? 2.5 : 0,
                guthaben, Geld(guthaben),
                weiter ? sterne + 1 : 0, weiter ? namen[sterne] : "",
                naechsterPreis, weiter ? Geld(naechsterPreis) : "",
                weiter && guthaben >= naechsterPreis,
                fahrerstufe, naechsteStufe, weiter && fahrerstufe >= naechsteStufe,
                stufenliste);
        }

        /// <summary>
        /// Turns cents into an amount with two decimals in the current culture's format: 50000
        /// cents become 500.00 with that culture's group and decimal signs.
        /// </summary>
        static string Geld(long cent) => (cent / 100.0).ToString("N2") + " €";

        /// <summary>Das Profil des Versuchsspielers.</summary>
        static CompanyClient.Profil BaumProfil()
        {
            return new CompanyClient.Profil("Probe", true, 3480, 17, 200, 412, 9814200, 387, 640, 12, 284100,
                "", "", null, null,
                3400, 3600, 1785600, 168, 11);
        }

        /// <summary>
        /// Three maps for the map list of the filled page.
        /// </summary>
        static List<Karten.Karte> Karten()
        {
            return new List<Karten.Karte>
            {
                new Karten.Karte("HB_2027_Bremen-Nord_PATREON", "Bremen-Nord Modern 2027 Mo-Fr"),
                new Karten.Karte("HB_76_Bremen-Nord", "Bremen-Nord 1976"),
                new Karten.Karte("Grundorf", "Grundorf"),
            };
        }

        /// <summary>Ein Solobus und ein Gelenkbus mit Haenger.</summary>
        static List<Busse.Bus> Busse()
        {
            // The second bus passes a trailer file as its extra last argument.
            return new List<Busse.Bus>
            {
                new Busse.Bus("HB76_MAN_LionsCity", "MAN_NL263.bus", "MAN", "Lion's City A21", "", 95),
                new Busse.Bus("MAN_NG272", "MAN_NG272.bus", "MAN", "NG272 Gelenkbus", "", 143, "MAN_NG272_trail.bus"),
            };
        }

        /// <summary>Drei Umlaeufe aus zwei Fahrplaenen.</summary>
        static List<(string Ttl, Fahrplaene.Umlauf Umlauf)> Umlaeufe()
        {
            // Every block gets the same four trips from Fahrten(), a new list on each call.
            return new List<(string, Fahrplaene.Umlauf)>
            {
                ("BSAG_Mo-Fr.ttl", new Fahrplaene.Umlauf("3509", "95", "05:13", "19:29", 34, 719, Fahrten(), Start: "Gröpelingen", Ziel: "Blumenthal")),
                ("BSAG_Mo-Fr.ttl", new Fahrplaene.Umlauf("3517", "94", "06:02", "14:41", 21, 544, Fahrten(), Start: "Bf Vegesack", Ziel: "Grohn")),
                ("BSAG_Sa.ttl", new Fahrplaene.Umlauf("3572", "N7", "22:00", "01:10", 6, 190, Fahrten(), Start: "Blumenthal", Ziel: "Bf Farge"))
            };
        }

        /// <summary>
        /// The first trip is a depot run without a line; the second and fourth share StartNr "2"
        /// and the start stop.
        /// </summary>
        static List<Fahrplaene.Einzelfahrt> Fahrten()
        {
            return new List<Fahrplaene.Einzelfahrt>
            {
                new Fahrplaene.Einzelfahrt("05:13", "05:24", "", "Betriebshof", 6, true, Start: "Gröpelingen", StartNr: "1"),
                new Fahrplaene.Einzelfahrt("05:24", "06:09", "95", "Blumenthal", 45, false, Start: "Gröpelingen", StartNr: "2"),
                new Fahrplaene.Einzelfahrt("06:14", "06:58", "95", "Gröpelingen", 44, false, Start: "Blumenthal", StartNr: "3"),
                new Fahrplaene.Einzelfahrt("07:03", "07:47", "95", "Blumenthal", 44, false, Start: "Gröpelingen", StartNr: "2")     // Linie 2 zweimal - die Startstelle entscheidet
            };
        }
    }
}
