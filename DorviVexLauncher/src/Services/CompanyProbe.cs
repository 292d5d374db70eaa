/*
 * Renders the company page offscreen into PNG files for a fixed series of states and tabs, filled
 * with sample data from the static helpers below. Laufen passes one filler lambda per image to
 * Zeichnen, which builds a fresh CompanySeite, lets the lambda load a state and select a tab
 * through the page's Probe members, lays it out at a fixed size and writes the bitmap. Laufen adds
 * up the successful images and compares the sum with an expected total, returning 1 on any
 * mismatch. An optional saved server response is checked and drawn first, and the colour scheme is
 * switched globally for a light-theme pass and then restored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using static DorviVex.Launcher.Services.Karten;
using DorviVex.Launcher.Views;
using static DorviVex.Launcher.Services.Ziele;

namespace DorviVex.Launcher.Services;

/// <summary>
/// Rendert die Unternehmensseite mit Probedaten in PNG-Bilder, ohne ein Fenster zu oeffnen.
/// </summary>
public static class CompanyProbe
{
    /// <summary>
    /// Pixel size of every PNG; rendering at 96 DPI makes device-independent units equal pixels, so
    /// each image is exactly 1420 by 1500.
    /// </summary>
    private const int Breite = 1420, Hoehe = 1500;
    /// <summary>
    /// Shared sample prices: GebietPreis goes into the Preise record and into every map of
    /// Kartenstand, and LinienPreis is the default price of a line there and in Linienstand.
    /// </summary>
    private const long GebietPreis = 500000, LinienPreis = 30000;

    /// <summary>Rendert die gesamte Unternehmensseite in alle Zustaende und Reiter.</summary>
    public static int Laufen(string ordner, string jsonDatei = "")
    {
        // Creates the output folder if it is absent; File.Create in Zeichnen would throw on a
        // missing folder and each image would count as failed.
        Directory.CreateDirectory(ordner);
        // Running total of images written; Zeichnen adds 1 for a success and 0 for a failure, so
        // the total only matches the expectation when every image succeeds.
        int erzeugt = 0;

        // Mit einer JSON-Datei wird zusaetzlich eine echte Serverantwort gelesen und gezeichnet.
        if (jsonDatei.Length > 0 && !AusJsonPruefen(ordner, jsonDatei)) return 1;

        // Zustände: ohne Unternehmen / beantragt / aktiv in jeder Rolle.
        CompanyClient.Stand ohne = new(true, "Chef", true, false, null, Einladungen());
        erzeugt += Zeichnen(ordner, "1-gruendung", s => s.ProbeStand(ohne, Fremde()));
        // The status string ends up in the role slot of the sample company (see Betrieb), so
        // "beantragt" and "aktiv" produce two otherwise identical companies.
        CompanyClient.Betrieb beantragt = Betrieb("beantragt");
        erzeugt += Zeichnen(ordner, "2-pruefung", s =>
            s.ProbeStand(new CompanyClient.Stand(true, "Chef", true, false, beantragt, null), null));

        // Shared by most images below; each Zeichnen call builds a new page, so loading this one
        // state again and again does not carry tab choices from one image to the next.
        CompanyClient.Stand aktiv = new(true, "Chef", true, true, Betrieb("aktiv"), null);
        (string, Func<CompanySeite, ToggleButton>)[] grundReiter =
        {
            ("3-uebersicht", s => s.ReiterUebersicht),
            ("7-dienste", s => s.ReiterDienste),
            ("9-leitstelle", s => s.ReiterLeitstelle),
        };
        (string, Func<CompanySeite, ToggleButton>)[] weitereReiter =
        {
            ("4a-verwaltung", s => s.ReiterStamm),
            ("4-mitglieder", s => s.ReiterMitglieder),
            ("5-fuhrpark", s => s.ReiterFuhrpark),
            ("6-hoefe", s => s.ReiterHoefe),
            ("8-finanzen", s => s.ReiterFinanzen),
            ("16-marketing", s => s.ReiterMarketing),
            ("17-versicherungen", s => s.ReiterPolicen),
        };
        // Each tuple pairs a file name with a selector that picks the tab button from the freshly
        // built page; the selector has to run on that page, which is why it is a function and not
        // a stored button.
        foreach (var (name, reiter) in grundReiter)
        {
            // ProbeStand must come before ProbeReiter so the tab is selected on a page that
            // already holds data.
            erzeugt += Zeichnen(ordner, name, s => { s.ProbeStand(aktiv); s.ProbeReiter(reiter(s)); });
        }

        // Sicht eines Fahrers auf die Dienste, teils vom Disponenten angelegt.
        {
            // Built separately so the driver view below can derive a modified copy without
            // touching aktiv.
            CompanyClient.Betrieb e = Betrieb("aktiv");
            // Same company seen by the driver Linienlotse42, with the fourth flag false like in
            // the pending and no-company states.
            CompanyClient.Stand fahrerSicht = new(true, "Linienlotse42", true, false,
                e with
                {
                    Heute = DateTime.Today.ToString("yyyy-MM-dd"),
                    DisponiertProzent = 10,
                    Auftraege = (e.Auftraege ?? new List<CompanyClient.Auftrag>()).Select(x => x with
                    {
                        AngelegtVon = x.Id % 2 == 0 ? x.Fahrer : "KapitaenTom",
                        Disponiert = x.Id % 2 == 1 && !string.Equals(x.Fahrer, "KapitaenTom", StringComparison.OrdinalIgnoreCase),
                    }).ToList(),
                }, null);
            erzeugt += Zeichnen(ordner, "7c-eigener-dienst", s =>
            { s.ProbeStand(fahrerSicht); s.ProbeReiter(s.ReiterDienste); });
        }
        // Adds the day view on top of the duties tab, so this call order (state, tab, view) has to
        // stay.
        erzeugt += Zeichnen(ordner, "7d-dienste-tag", s =>
        {
            s.ProbeStand(aktiv); s.ProbeReiter(s.ReiterDienste); s.ProbeTagAnsicht();
        });
        // The foreach variables are fresh for each iteration and Zeichnen runs the lambda at once,
        // so name and reiter always refer to the current tuple.
        foreach (var (name, reiter) in weitereReiter)
        {
            erzeugt += Zeichnen(ordner, name, s =>
            {
                s.ProbeStand(aktiv); s.ProbeReiter(reiter(s));
                // Only the administration tab gets the generated logo; every other tab in this
                // list is drawn without one.
                if (name == "4a-verwaltung") s.ProbeLogo(LogoBild());
            });
        }

        // The workshop data is passed after the tab is selected, so the tab shows the sample
        // damage reports.
        erzeugt += Zeichnen(ordner, "11-werkstatt", s =>
        { s.ProbeStand(aktiv); s.ProbeReiter(s.ReiterWerkstatt); s.ProbeWerkstatt(Werkstatt()); });

        // Four steps in order: state, driver tab, switch to the own-duties view, then load the
        // extra shifts into it.
        erzeugt += Zeichnen(ordner, "12-extraschichten", s =>
        { s.ProbeStand(aktiv); s.ProbeReiter(s.ReiterFahrer); s.ProbeMeineDienste(); s.ProbeExtra(Extra()); });

        // The driver tab with the trips view, filled with the sample profile and pay overview.
        erzeugt += Zeichnen(ordner, "13-meine-fahrten", s =>
        { s.ProbeStand(aktiv); s.ProbeReiter(s.ReiterFahrer); s.ProbeMeineFahrten(MeinProfil(), MeineKasse()); });

        erzeugt += Zeichnen(ordner, "14-schaden-melden", s =>
        { s.ProbeStand(aktiv); s.ProbeReiter(s.ReiterFahrer); s.ProbeSchadenMelden(Werkstatt()); });

        // Selects page index 1 of the messages on the overview tab; the sample holds twelve
        // messages for the paging to work on.
        erzeugt += Zeichnen(ordner, "3b-meldungen-seite2", s =>
        { s.ProbeStand(aktiv); s.ProbeReiter(s.ReiterUebersicht); s.ProbeMeldungSeite(1); });

        erzeugt += Zeichnen(ordner, "8c-fahrverhalten", s =>
        {
            s.ProbeStand(aktiv); s.ProbeReiter(s.ReiterFinanzen);
            // Driving behaviour for three drivers and three stops, built inline because only this
            // image uses it.
            s.ProbeVerhalten(new CompanyClient.Verhalten(14, true, 0,
                new List<CompanyClient.FahrerVerhalten>
                {
                    new("Nachtfalke", 23, 1.8, 21, 2, 0, 1, 20, 17),
                    new("Linienlotse42", 11, 3.9, 9, 5, 1, 0, 11, 0),
                    new("HerrTulpe", 4, -1, 0, 0, 0, 0, 0, 0),
                },
                new List<CompanyClient.HaltVerhalten>
                {
                    new("HB62_Bremen", "570", 14, 4, 1, -95),
                    new("HB62_Bremen", "4711", 9, 2, 0, -40),
                    new("HB62_Bremen", "4712", 9, 0, 3, 210),
                }));
        });

        erzeugt += Zeichnen(ordner, "8d-fahrerstatistik", s =>
        {
            s.ProbeStand(aktiv); s.ProbeReiter(s.ReiterFinanzen);
            // Per-driver tour statistics, also only used here.
            s.ProbeStatistik(new CompanyClient.Fahrerstatistik(true, new List<CompanyClient.FahrerTouren>
            {
                new("Nachtfalke", 41, 38, 1284500, true),
                new("Linienlotse42", 17, 12, 512000, true),
                new("HerrTulpe", 6, 0, 90000, false),
            }));
        });

        // Second page of the bookings, which holds nine sample entries.
        erzeugt += Zeichnen(ordner, "8b-finanzen-seite2", s =>
        { s.ProbeStand(aktiv); s.ProbeReiter(s.ReiterFinanzen); s.ProbeBuchungSeite(1); });

        erzeugt += Zeichnen(ordner, "7b-dienste-gefahren", s =>
        { s.ProbeStand(aktiv); s.ProbeReiter(s.ReiterDienste); s.ProbeGefahreneZeigen(); });

        // The argument 3 is handed to the fleet tab's market view as it stands.
        erzeugt += Zeichnen(ordner, "5b-fuhrpark-laden-und-sortierung", s =>
        { s.ProbeStand(aktiv); s.ProbeReiter(s.ReiterFuhrpark); s.ProbeMarktZeigen(3); });

        // The inbox is loaded from a state whose current user is Nachtfalke rather than the owner,
        // and no tab is selected first.
        erzeugt += Zeichnen(ordner, "9-postfach", s =>
            s.ProbePostfach(new CompanyClient.Stand(true, "Nachtfalke", true, false, Betrieb("aktiv"), null)));
        // The admin view gets its data first and the logo afterwards, as in the other admin
        // images.
        erzeugt += Zeichnen(ordner, "10-admin", s => { s.ProbeAdmin(Admin()); s.ProbeAdminLogo(LogoBild()); });

        // One tender list shared by the admin tender image and the administration tender image, so
        // both show the same three tenders.
        CompanyClient.Ausschreibungen aus = new(true, true, new CompanyClient.AusBewertung(77, 75, 80, 6, 5),
            new CompanyClient.AusVorgaben(15, 7, 28), new List<CompanyClient.Ausschreibung>
            {
                new(3, "HB62_Bremen", "62", "", 15, "2026-10-08", "", "offen", 0, "", 2, true,
                    new List<CompanyClient.AusBewerber>
                    {
                        new("BSAG Nord", 77, 75, 80, 6),
                        new("Weser Verkehr", 70, 100, 0, 5),
                    }, false),
                new(2, "Bremen-Nord", "95", "Nur Gelenkbusse", 20, "2026-09-28", "2026-10-26", "vergeben", 1, "BSAG Nord", 3, false,
                    new List<CompanyClient.AusBewerber>(), false),
                new(1, "Bremen-Nord", "90", "", 15, "2026-09-10", "2026-09-30", "abgeschlossen", 1, "BSAG Nord", 1, false,
                    new List<CompanyClient.AusBewerber>(), false),
            });
        // The admin tender tab is selected directly through IsChecked after ProbeAdmin, then the
        // tenders are loaded.
        erzeugt += Zeichnen(ordner, "10c-admin-ausschreibungen", s =>
        { s.ProbeAdmin(Admin()); s.ReiterAdminAusschreibungen.IsChecked = true; s.ProbeAusschreibungen(aus); });
        erzeugt += Zeichnen(ordner, "4b-verwaltung-ausschreibungen", s =>
        { s.ProbeStand(aktiv); s.ProbeReiter(s.ReiterStamm); s.ProbeAusschreibungen(aus); });

        erzeugt += Zeichnen(ordner, "10b-admin-logos", s =>
        { s.ProbeAdmin(Admin()); s.ReiterAdminLogos.IsChecked = true; s.ProbeAdminLogo(LogoBild()); });
        // Freischaltung images differ only in the arguments chosen by the Frei helpers below.
        erzeugt += Zeichnen(ordner, "15-freischaltung", s =>
        { s.ProbeStand(aktiv); Frei(s, ""); });
        // Passes the first map's name as the open line's map so the open-line layout is drawn.
        erzeugt += Zeichnen(ordner, "15b-freischaltung-offen", s =>
        { s.ProbeStand(aktiv); Frei(s, "HB_2027_Bremen-Nord_PATREON"); });
        erzeugt += Zeichnen(ordner, "15c-freischaltung-blank", s =>
        { s.ProbeStand(aktiv); FreiArm(s); });
        erzeugt += Zeichnen(ordner, "15d-freischaltung-erste-umsonst", s =>
        { s.ProbeStand(aktiv); FreiErste(s); });
        erzeugt += Zeichnen(ordner, "15e-freischaltung-betreiber", s =>
        { s.ProbeStand(aktiv); FreiBetreiber(s); });
        erzeugt += Zeichnen(ordner, "15f-freischaltung-betrieb", s =>
        { s.ProbeStand(aktiv); FreiBetrieb(s); });
        erzeugt += Zeichnen(ordner, "15g-freischaltung-gebiet", s =>
        { s.ProbeStand(aktiv); FreiBetriebGebiet(s); });

        // Dieselben Reiter noch einmal im hellen Farbschema.
        bool hellVorher = Farben.Hell;
        // Switches the global scheme to light; everything drawn until the finally block uses the
        // light brushes.
        Farben.Setzen(true);
        // The finally block restores the previous scheme even if something outside Zeichnen
        // throws; Zeichnen catches its own errors.
        try
        {
            // Repeats both tab lists with the suffix "-hell", so these images do not overwrite the
            // dark ones.
            foreach (var (name, reiter) in grundReiter)
            {
                erzeugt += Zeichnen(ordner, name + "-hell", s => { s.ProbeStand(aktiv); s.ProbeReiter(reiter(s)); });
            }
            foreach (var (name, reiter) in weitereReiter)
            {
                erzeugt += Zeichnen(ordner, name + "-hell", s => { s.ProbeStand(aktiv); s.ProbeReiter(reiter(s)); });
            }
            // Three more light images beside the tab loops; the expected total below counts them
            // as the final "+ 3".
            erzeugt += Zeichnen(ordner, "1-gruendung-hell", s => s.ProbeStand(ohne, Fremde()));
            erzeugt += Zeichnen(ordner, "10-admin-hell", s => { s.ProbeAdmin(Admin()); s.ProbeAdminLogo(LogoBild()); });
            erzeugt += Zeichnen(ordner, "15b-freischaltung-offen-hell", s =>
            { s.ProbeStand(aktiv); Frei(s, "HB_2027_Bremen-Nord_PATREON"); });
        }
        finally { Farben.Setzen(hellVorher); }

        // Prints the count before the check so the log shows the number even on a mismatch.
        Console.WriteLine($"{erzeugt} Bilder in {ordner}");
        // Gegen unbemerktes Wegfallen: die Zahl der Bilder muss stimmen.
        int erwartet = grundReiter.Length + weitereReiter.Length + 26 + (grundReiter.Length + weitereReiter.Length + 3);
        if (erzeugt != erwartet)
            Console.WriteLine($"FEHLER: {erzeugt} Bilder, erwartet {erwartet} - wer eines hinzufuegt, zaehlt in CompanyProbe mit.");
        // Exit code 0 only on an exact match; a failed image (0 instead of 1) or a changed list
        // without adjusting erwartet both give 1.
        return erzeugt == erwartet ? 0 : 1;
    }

    /// <summary>
    /// Liest eine gespeicherte Serverantwort, meldet Stufe, Gebietsgrenze und die Groesse jeder Liste
    /// und zeichnet den Fuhrpark dieser Antwort.
    /// </summary>
    private static bool AusJsonPruefen(string ordner, string datei)
    {
        // Any exception, from reading the file through parsing to rendering, is caught below and
        // turns into false, which stops Laufen with 1.
        try
        {
            CompanyClient.Stand? stand = CompanyClient.AusJson(File.ReadAllText(datei));
            // A null Stand and a Stand without Betrieb are treated alike.
            CompanyClient.Betrieb? b = stand?.Betrieb;
            if (b is null) { Console.WriteLine($"   JSON: KEIN BETRIEB in der Antwort"); return false; }

            Console.WriteLine($"   JSON gelesen: {b.Name}");
            // Calls the page's own area limit with the level and area count (0 if the list is
            // null) and zeros for the last two arguments, so the output matches what the page
            // computes.
            var (grenze, voll, knopf) = CompanySeite.GebietGrenze(b.Stufe, b.Gebiete?.Count ?? 0, 0, 0);
            // A missing level is reported explicitly instead of throwing on the null.
            string stufeText = b.Stufe is null ? "NICHT ANGEKOMMEN (null)" : $"{b.Stufe.Stufe} – {b.Stufe.Name}";
            string gebieteText = b.Stufe?.Freischaltungen?.Gebiete.ToString() ?? "-";
            Console.WriteLine($"   Betriebsstufe {stufeText}, " +
                $"Fahrtgebiete erlaubt {gebieteText}, voll {voll}, " +
                $"Knopf '{knopf}'");
            // The limit text is only printed when it is not empty.
            if (grenze.Length > 0) Console.WriteLine($"   Grenze: {grenze}");

            // Jede Liste einzeln melden, damit sichtbar wird, was in der Antwort fehlt.
            foreach ((string liste, int zahl) in new[]
            {
                ("Mitglieder", b.Mitglieder?.Count ?? -1),
                ("Gebiete", b.Gebiete?.Count ?? -1),
                ("Wagen", b.Wagen?.Count ?? -1),
                ("Buchungen", b.Buchungen?.Count ?? -1),
                ("Auftraege", b.Auftraege?.Count ?? -1),
                ("Meldungen", b.Meldungen?.Count ?? -1),
                ("Bewerbungen", b.Bewerbungen?.Count ?? -1),
                ("Kredite", b.Kredite?.Count ?? -1),
                ("PunktLinien", b.PunktLinien?.Count ?? -1),
            })
                Console.WriteLine($"      {liste.PadRight(14)}" + (zahl < 0 ? "NICHT ANGEKOMMEN (null)" : zahl.ToString()));

            // The returned count is ignored, so this image never changes the total checked in
            // Laufen; it is drawn on the fleet tab.
            Zeichnen(ordner, "0-echte-antwort", s =>
            {
                s.ProbeStand(stand);
                s.ProbeReiter(s.ReiterFuhrpark);
            });
            // True means the response had a company and all output succeeded, letting Laufen go on
            // with the sample images.
            return true;
        }
        catch (Exception ex) { Console.WriteLine($"   JSON FEHLER: {ex.Message}"); return false; }
    }

    /// <summary>Baut eine Seite, fuellt sie und speichert sie als PNG; liefert 1 bei Erfolg.</summary>
    private static int Zeichnen(string ordner, string name, Action<CompanySeite> fuellen)
    {
        // Every failure while building, filling, rendering or saving is caught so one broken image
        // does not stop the run; it shows up only as a missing count.
        try
        {
            // A new page per image keeps images independent; nothing selected or loaded for one
            // carries over.
            CompanySeite seite = new();
            fuellen(seite);
            // The page is wrapped in a Border painted with the application's "Bg" brush, because
            // the rendered bitmap is otherwise transparent; this needs Application.Current with
            // that resource, else the exception is caught and the image counts as failed.
            Border wurzel = new()
            {
                Background = (Brush)Application.Current.Resources["Bg"],
                Child = seite,
            };
            // The element is never shown in a window, so WPF does no layout on its own; Measure,
            // Arrange and UpdateLayout are required or the render would come out empty or unsized.
            wurzel.Measure(new Size(Breite, Hoehe));
            wurzel.Arrange(new Rect(0, 0, Breite, Hoehe));
            wurzel.UpdateLayout();

            // Premultiplied BGRA at 96 DPI gives exactly Breite by Hoehe pixels.
            RenderTargetBitmap bmp = new(Breite, Hoehe, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(wurzel);
            string pfad = Path.Combine(ordner, $"{name}.png");
            PngBitmapEncoder pngEnc = new();
            pngEnc.Frames.Add(BitmapFrame.Create(bmp));
            // File.Create replaces an existing file of the same name, so re-running overwrites
            // earlier images.
            using (FileStream fs = File.Create(pfad))
            {
                pngEnc.Save(fs);
            }
            Console.WriteLine($"   {name}.png");
            return 1;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"   {name} FEHLER: {ex.Message}");
            return 0;
        }
    }

    /// <summary>
    /// One pending invitation, shown in the no-company state.
    /// </summary>
    internal static List<CompanyClient.Einladung> Einladungen() => new()
    {
        new(7, "Nordwestbus", "J. Meyer", "2026-09-07T14:47:00", "leitstelle", "NWB"),
    };

    /// <summary>
    /// Three foreign operators listed in the founding view; only the second has its final flag set.
    /// </summary>
    internal static List<CompanyClient.Fremder> Fremde() => new()
    {
        new(1, "BSAG Bremen", "BSAG", "M. Kruse",
            "Bremen-Nord, Bremen-Süd, Spandau · Abend- und Wochenendbetrieb", true, 14, 9,
            "HB_2027_Bremen-Nord_PATREON, Berlin-Spandau", false),
        new(2, "Nordwestbus", "NWB", "J. Meyer",
            "Bremen-Nord · fester Werktagsfahrplan", true, 11, 7,
            "HB_2027_Bremen-Nord_PATREON", true),
        new(3, "Hansa Express", "HBX", "D. Focke",
            "Bremen-Süd · voll besetzt, Warteliste", false, 16, 12, "HB62_Bremen", false),
    };

    /// <summary>Probebetrieb mit Mitgliedern, Fuhrpark, Buchungen und Diensten im angegebenen Status.</summary>
    internal static CompanyClient.Betrieb Betrieb(string status)
    {
        // The locals only name the positional arguments of the constructor call at the end; their
        // order has to match it.
        long id = 4;
        string name = "Bremer Straßenbahn Nord";
        string kennung = "BSN";
        string inhaber = "Chef";
        string seit = "2026-08-21T18:42:00";
        // The status passed in by the caller lands in this slot.
        string rolle = status;
        string kartei = "HB_2027_Bremen-Nord_PATREON";
        string beschreibung = "Linienbetrieb im Bremer Norden, Schwerpunkt Abendverkehr.";
        string grund = "";
        string entschieden = "2026-08-22T09:10:00";
        List<CompanyClient.Mitglied> mitglieder = new()
        {
        new("Chef", "inhaber", "2026-08-21", 128, 2140000, 3120, "", 0),
        new("KapitaenTom", "dispo", "2026-08-23", 94, 1780000, 2410, "", 0),
        new("Linienlotse42", "fahrer", "2026-08-25", 76, 1390000, 1960, "", 0),
        new("Schraubfix", "werkstatt", "2026-08-29", 38, 410000, 640, "", 0),
        new("Nachtfalke", "leitstelle", "2026-09-01", 12, 190000, 290, "", 0),
        };
        List<CompanyClient.Einladung> einladungen = new()
        {
        new(4, "L. Hansen", "Chef", "2026-09-08T14:47:00", "fahrer", "BSN"),
        };
        // The fleet count is a fixed 5 and is not derived from the wagen list, which holds four
        // cars.
        long fahrzeuge = 5;
        long kontostand = 418500;
        List<CompanyClient.Gebiet> gebiete = new()
        {
        new("HB_2027_Bremen-Nord_PATREON", "2026-08-22", true, "Gröpelingen",
            4, 5, 3, 800000, "8.000,00 €", 0, ""),
        new("Berlin-Spandau", "2026-09-02", false, "", 0, 0, 0, 0, "", 0, ""),
        };
        List<CompanyClient.Wagen> wagen = new()
        {
        new(1042, "MAN_NewLionsCity", "BSN Standard", "HB_2027_Bremen-Nord_PATREON", 48210000, 92, "", 76, 88,
            "HB-BS 1042", "", "", "", 0, false, false, -1, 0, 0, false, 0, ""),
        new(2117, "HB76_MAN_LionsCity", "BSN Standard", "HB_2027_Bremen-Nord_PATREON", 63940000, 84, "", 41, 52,
            "HB-BS 2117", "", "Umlauf 3521, 06:12–14:48, Linienlotse42", "", 0, false, false, -1, 0, 0, false, 0, ""),
        new(1408, "MAN_SD202", "BSN Retro", "HB_2027_Bremen-Nord_PATREON", 121470000, 66, "", 95, 74, "", "", "", "", 0, false, false, -1, 0, 0, false, 0, ""),
        };
        // Added separately because its timestamp is computed from the current UTC time plus one
        // hour in sortable format, so it stays in the future at every run.
        wagen.Add(new(2260, "MAN_NL_NG", "BSN Standard", "HB_2027_Bremen-Nord_PATREON", 142880000, 34,
            DateTime.UtcNow.AddHours(1).ToString("s"), 18, 44, "HB-BS 2260", "MAN_GN92_main.bus", "", "", 0,
            false, false, -1, 0, 0, false, 0, ""));
        // Mixed booking kinds with positive income and negative costs in cents, newest first,
        // enough for more than one page in the finance tab.
        List<CompanyClient.Buchung> buchungen = new()
        {
            new("2026-09-08T18:22:00", "fahrt", 124000, "62 XP · 95", "KapitaenTom", "HB_2027_Bremen-Nord_PATREON",
                "3509", "95", "2026-09-07", "16:04", "16:38"),
            new("2026-09-08T18:05:00", "fahrt", 118000, "59 XP · 98", "Linienlotse42", "HB_2027_Bremen-Nord_PATREON",
                "3512", "98", "2026-09-06", "05:12", "06:02"),
            new("2026-09-07T14:36:00", "kauf", -400000, "Fahrzeug 2260", "Chef", "", "", "", "", "", ""),
            new("2026-09-06T09:00:00", "kredit", -48000, "Kreditrate 2 von 12", "", "", "", "", "", "", ""),
            new("2026-08-22T09:10:00", "start", 4000000, "Startkapital", "", "", "", "", "", "", ""),
            new("2026-08-21T17:44:00", "fahrt", 96000, "48 XP · 90", "Schraubfix", "HB_2027_Bremen-Nord_PATREON",
                "3521", "90", "2026-08-21", "14:02", "17:41"),
            new("2026-08-21T08:15:00", "kauf", -500000, "Fahrtgebiet Bremen-Nord", "Chef", "", "", "", "", "", ""),
            new("2026-08-20T19:02:00", "fahrt", 78000, "39 XP · 94", "Rollbahn9", "HB_2027_Bremen-Nord_PATREON",
                "3530", "94", "2026-08-20", "15:30", "18:58"),
            new("2026-08-20T09:00:00", "kredit", -48000, "Kreditrate 1 von 12", "", "", "", "", "", "", ""),
        };
        List<CompanyClient.Bewerbung> bewerbungen = new()
        {
        new("L. Hansen", "fahrer", "Abends und am Wochenende Zeit, Bremen-Nord kenne ich gut.",
            "2026-09-09T08:12:00", 1240, 41, 7, ""),
        new("N. Rüter", "leitstelle", "", "2026-09-08T21:30:00", 380, 12, 2, ""),
        };
        // Duty dates are relative to the local date (today, tomorrow, yesterday), so the day and
        // week views always have content whenever the probe runs.
        List<CompanyClient.Auftrag> auftraege = new();
        auftraege.Add(new(1, DateTime.Today.ToString("yyyy-MM-dd"), "HB_2027_Bremen-Nord_PATREON", "95",
            "3509", "BSAG_Mo-Fr.ttl", "05:13", "19:29", 719, "KapitaenTom", 1042, "zugewiesen",
            "", "", "", 0, "", "", "", "", "", false));
        auftraege.Add(new(2, DateTime.Today.ToString("yyyy-MM-dd"), "HB_2027_Bremen-Nord_PATREON", "98",
            "3512", "BSAG_Mo-Fr.ttl", "05:28", "13:56", 422, "Linienlotse42", 2117, "zugewiesen",
            "", "", "", 0, "", "", "", "", "", false));
        auftraege.Add(new(3, DateTime.Today.ToString("yyyy-MM-dd"), "HB_2027_Bremen-Nord_PATREON", "90",
            "3506", "BSAG_Mo-Fr.ttl", "04:15", "14:08", 526, "", 1408, "offen",
            "", "", "", 0, "", "", "", "", "", false));
        auftraege.Add(new(6, DateTime.Today.ToString("yyyy-MM-dd"), "HB_2027_Bremen-Nord_PATREON", "90",
            "3507", "BSAG_Mo-Fr.ttl", "03:48", "09:20", 210, "Nachtfalke", 1408, "zugewiesen",
            "03:48,05:12,07:30", "Borchsholt", "Bf Vegesack", 0, "", "", "", "", "", false));
        auftraege.Add(new(7, DateTime.Today.ToString("yyyy-MM-dd"), "HB_2027_Bremen-Nord_PATREON", "90",
            "3507", "BSAG_Mo-Fr.ttl", "09:36", "13:56", 176, "", 1408, "offen",
            "09:36", "Bf Vegesack", "HammersbeckN", 0, "", "", "", "", "", false));
        auftraege.Add(new(4, DateTime.Today.AddDays(1).ToString("yyyy-MM-dd"), "HB_2027_Bremen-Nord_PATREON", "95",
            "3514", "BSAG_Mo-Fr.ttl", "05:43", "20:18", 716, "Chef", 1042, "zugewiesen",
            "", "", "", 0, "", "", "", "", "", false));
        auftraege.Add(new(8, DateTime.Today.ToString("yyyy-MM-dd"), "HB_2027_Bremen-Nord_PATREON", "92",
            "3552", "BSAG_Mo-Fr.ttl", "06:10", "13:40", 318, "Chef", 2117, "zugewiesen",
            "", "Gröpelingen", "Blumenthal", 0, "", "", "", "", "", false));
        // The night duty carries a time twelve minutes after the current UTC time, so it always
        // sits just ahead of the moment of rendering.
        auftraege.Add(new(9, DateTime.Today.ToString("yyyy-MM-dd"), "HB_2027_Bremen-Nord_PATREON", "N7",
            "3572", "BSAG_Sa.ttl", "22:00", "01:10", 190, "Chef", 1408, "zugewiesen",
            "", "Bf Vegesack", "Gröpelingen", 25, "", DateTime.UtcNow.AddMinutes(12).ToString("s"), "", "", "", false));
        // The only duty dated yesterday with status "gefahren"; it feeds the driven-duties view.
        auftraege.Add(new(5, DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"), "HB_2027_Bremen-Nord_PATREON", "98",
            "3504", "BSAG_Mo-Fr.ttl", "04:00", "13:42", 479, "Schraubfix", 2260, "gefahren",
            "", "", "", 0, "", "", "", "", "", false));
        // Two duties for the AI employee from ProbeKi, both dated tomorrow.
        auftraege.Add(new(10, DateTime.Today.AddDays(1).ToString("yyyy-MM-dd"), "HB_2027_Bremen-Nord_PATREON", "90",
            "3521", "BSAG_Mo-Fr.ttl", "05:10", "11:10", 300, "Lena Hoffmann", 1408, "zugewiesen",
            "", "", "", 0, "", "", "", "", "", false));
        auftraege.Add(new(11, DateTime.Today.AddDays(1).ToString("yyyy-MM-dd"), "HB_2027_Bremen-Nord_PATREON", "98",
            "3544", "BSAG_Mo-Fr.ttl", "11:40", "15:40", 200, "Lena Hoffmann", 2117, "zugewiesen",
            "", "", "", 0, "", "", "", "", "", false));

        // Twelve messages, newest first, so the overview has a second page for
        // ProbeMeldungSeite(1).
        List<CompanyClient.Meldung> meldungen = new()
        {
        new("2026-09-09T16:34:00", "Neue Bewerbung von L. Hansen (Stufe 7) - offen unter Mitglieder."),
        new("2026-09-09T16:22:00", "Wagen 1408 zurück aus der Werkstatt - Bremsen erneuert."),
        new("2026-09-09T15:58:00", "Umlauf 3506 ab 04:15 ist noch unbesetzt."),
        new("2026-09-09T15:31:00", "KapitaenTom hat Linie 95 (Umlauf 3509) beendet: 62 XP, 1240 Euro für den Betrieb."),
        new("2026-09-09T12:05:00", "Tanken Wagen 2117 gekauft: 120,00 Euro (Schraubfix)."),
        new("2026-09-09T11:40:00", "Nachtfalke hat Umlauf 3541 angenommen."),
        new("2026-09-09T10:12:00", "Wagen 2260 in die Werkstatt: Zustand 34 Prozent."),
        new("2026-09-08T22:31:00", "Kreditrate 2 von 24 abgebucht: 480,00 Euro."),
        new("2026-09-08T19:05:00", "Linienlotse42 hat Linie 98 (Umlauf 3512) beendet: 59 XP."),
        new("2026-09-08T17:48:00", "Betriebshof Blumenthal gekauft: 25.000,00 Euro."),
        new("2026-09-08T09:14:00", "Schraubfix ist dem Betrieb beigetreten."),
        new("2026-09-07T20:02:00", "Linie 90 fuer Nachtfalke freigeschaltet: 300,00 Euro."),
        };
        List<CompanyClient.Kredit> kredit = new() { new(1, 1200000, 740000, 48000, 24, 5.9, "2026-08-25T10:00:00") };
        List<CompanyClient.PunktLinie> linien = new()
        {
        new("95", 28, 27, 96),
        new("98", 19, 18, 95),
        new("90", 12, 10, 83),
        new("N8", 4, 2, 50),
        };
        long punktProzent = 92;
        long punktFahrten = 63;
        bool werbend = true;
        // The first price is GebietPreis, the same value used for each map in Kartenstand.
        CompanyClient.Preise preise = new(GebietPreis, 2000000, 400000, 12000, 4000, 60000, 0, 0, 0, 0, 50, 1, 50, 0, 0, 0);
        CompanyClient.Umbenennung? umbenennung = null;
        long zufrieden = 88;
        long zufriedenPunkt = 92;
        long zufriedenVerhalten = 84;
        long zufriedenFahrten = 63;
        long bonusGrenze = 90;
        long bonusProzent = 10;
        long bonusWocheCent = 184200;
        CompanyClient.Hof? hof = null;
        CompanyClient.LogoStand logo = new("frei", "2026-09-24T10:15:00", "2026-09-24T18:02:00");
        CompanyClient.BeschreibungNeu? beschreibungNeu = null;
        List<string>? loeschungen = null;
        Leiter? stufe = null;

        // Positional fields first, the remaining ones through the object initializer; Heute and
        // DisponiertProzent are left empty and zero here, and the driver view overrides them with
        // a with expression.
        return new(id, name, kennung, inhaber, seit, rolle, kartei, beschreibung, grund, entschieden,
            mitglieder, einladungen, fahrzeuge, kontostand, gebiete, wagen, buchungen, bewerbungen, auftraege, meldungen,
            kredit, linien, punktProzent, punktFahrten, werbend, preise, umbenennung, zufrieden, zufriedenPunkt,
            zufriedenVerhalten, zufriedenFahrten, bonusGrenze, bonusProzent, bonusWocheCent, "1.842,00 €", false, false, false,
            25, 10, 60)
        {
            Rechte = Rechte(), Werbung = Werbung(), WerbungProzent = 6, WerbungMax = 10, WerbungCent = 70000, Policen = Policen(),
            PolicenCent = 49000, Schadensfaelle = Schadensfaelle(), Hof = hof, Logo = logo, BeschreibungNeu = beschreibungNeu,
            BekannteKarten = loeschungen, Stufe = stufe, Ki = ProbeKi(), EinnahmenGesamtCent = -1, AusgabenGesamtCent = -1, Heute = "",
            DisponiertProzent = 0,
        };
    }

    /// <summary>
    /// One AI employee with seven days starting today. Day index 1 gets (600, 0, ""), day 2 gets
    /// (0, 600, "03:40"), every other day (0, 600, "").
    /// </summary>
    private static List<CompanyClient.KiMitarbeiter> ProbeKi() => new()
    {
        new("Lena Hoffmann", "frei", 600, 720, Enumerable.Range(0, 7).Select(i =>
            new CompanyClient.KiTag(DateTime.Today.AddDays(i).ToString("yyyy-MM-dd"),
                i == 1 ? 600 : 0, i == 1 ? 0 : 600,
                i == 2 ? "03:40" : "")).ToList()),
    };

    /// <summary>
    /// Das Logo als PNG-Bytes für die Probe - kreisrunder Block mit dem
    /// Betriebskürzel, genug für ein sichtbares Bild im Logofeld.
    /// </summary>
    internal static byte[] LogoBild()
    {
        // Drawn into a DrawingVisual, which needs no layout pass, unlike the page in Zeichnen.
        DrawingVisual zeichnung = new();
        using (DrawingContext dc = zeichnung.RenderOpen())
        {
            SolidColorBrush block = new(Color.FromRgb(0xE5, 0x53, 0x4B));
            // Filled circle centred at 120,120 with radius 112, inside the 240 pixel square.
            dc.DrawEllipse(block, null, new Point(120, 120), 112, 112);
            // White ring of radius 92 and pen width 9 inside the filled circle.
            dc.DrawEllipse(null, new Pen(Brushes.White, 9), new Point(120, 120), 92, 92);
            FormattedText t = new("BSN", System.Globalization.CultureInfo.InvariantCulture,
                System.Windows.FlowDirection.LeftToRight,
                new Typeface(new System.Windows.Media.FontFamily("Segoe UI"),
                    System.Windows.FontStyles.Normal, System.Windows.FontWeights.Bold,
                    System.Windows.FontStretches.Normal),
                66, Brushes.White, 96);
            // Centres the text by shifting half of its measured width and height left and up from
            // the centre point.
            dc.DrawText(t, new Point(120 - t.Width / 2, 120 - t.Height / 2));
        }
        // 240 by 240 pixels at 96 DPI matches the drawing coordinates one to one.
        RenderTargetBitmap bmp = new(240, 240, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(zeichnung);
        PngBitmapEncoder enc = new();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using MemoryStream ms = new();
        enc.Save(ms);
        // The bytes are the full PNG, the same form the logo slots of the page receive.
        return ms.ToArray();
    }

    private static CompanyClient.ExtraStand Extra()
    {
        // Six extra shifts; the third and fourth carry a name with their true flag, and only the
        // fourth, for Chef, has the second flag set as well.
        List<CompanyClient.ExtraSchicht> s = new()
        {
            new(1, "90", "3521", "BN_Mo-Fr.ttl", "05:10", "09:30", "Gröpelingen", "Farge", 52, 25, "HB_2027_Bremen-Nord_PATREON", "2026-09-13", 260, "4 h 20", 19500, "195,00 €", false, "", false, ""),
            new(2, "98", "3544", "BN_Mo-Fr.ttl", "08:55", "14:10", "Farge", "Vegesack", 63, 10, "HB_2027_Bremen-Nord_PATREON", "2026-09-13", 315, "5 h 15", 20790, "207,90 €", false, "", false, ""),
            new(3, "90", "3547", "BN_Mo-Fr.ttl", "09:40", "15:05", "Vegesack", "Gröpelingen", 65, 10, "HB_2027_Bremen-Nord_PATREON", "2026-09-13", 325, "5 h 25", 21450, "214,50 €", true, "Schraubfix", false, ""),
            new(4, "92", "3552", "BN_Mo-Fr.ttl", "12:20", "17:45", "Gröpelingen", "Blumenthal", 64, 10, "HB_2027_Bremen-Nord_PATREON", "2026-09-13", 325, "5 h 25", 21120, "211,20 €", true, "Chef", true, ""),
            new(5, "98", "3560", "BN_Mo-Fr.ttl", "14:05", "19:30", "Vegesack", "Farge", 66, 10, "HB_2027_Bremen-Nord_PATREON", "2026-09-13", 325, "5 h 25", 21780, "217,80 €", false, "", false, ""),
            new(6, "N7", "3572", "BN_Sa.ttl", "22:00", "01:10", "Vegesack", "Gröpelingen", 38, 25, "HB_2027_Bremen-Nord_PATREON", "2026-09-13", 190, "3 h 10", 14250, "142,50 €", false, "", false, ""),
        };
        return new("HB_2027_Bremen-Nord_PATREON", "2026-09-13", 8, 4, s, "");
    }

    /// <summary>
    /// The trip list alternates true and false in the last field within a duty, giving both
    /// variants on the trips view.
    /// </summary>
    private static CompanyClient.Profil MeinProfil() => new(
        "Chef", true, 1_284, 7, 200, 96, 1_284_000, 81, 214, 17, 238_000, "2026-09-13T17:00:00", "",
        new List<CompanyClient.MeineFahrt>
        {
            new("2026-09-13", "HB_2027_Bremen-Nord_PATREON", "MAN_NewLionsCity", "90", "Bf Farge", 31_200, 4_020, 74,
                "67 Sollminuten, pünktlich +20 %, Stufe 7 +3,5 %", "13:40", "14:47", "3541", true),
            new("2026-09-13", "HB_2027_Bremen-Nord_PATREON", "MAN_NewLionsCity", "90", "Gröpelingen", 29_800, 3_900, 52,
                "65 Sollminuten, 1x zu früh abgefahren -15 %, Stufe 7 +3,5 %", "12:18", "13:23", "3541", false),
            new("2026-09-12", "HB_2027_Bremen-Nord_PATREON", "HB76_MAN_LionsCity", "98", "Bf Vegesack", 18_400, 2_460, 49,
                "41 Sollminuten, pünktlich +20 %, Stufe 7 +3,5 %", "18:05", "18:46", "3516", true),
            new("2026-09-12", "HB_2027_Bremen-Nord_PATREON", "HB76_MAN_LionsCity", "98", "Farge", 18_900, 2_520, 24,
                "41 Sollminuten, 3x zu früh abgefahren -45 %, Stufe 7 +3,5 %", "17:04", "17:45", "3516", false),
            new("2026-09-12", "HB_2027_Bremen-Nord_PATREON", "MB_C2_EN_BVG", "N7", "Gröpelingen", 24_600, 3_300, 58,
                "Betriebsfahrt halb, pünktlich +20 %, Stufe 7 +3,5 %", "23:40", "01:12", "3572", true),
            new("2026-09-11", "HB_2027_Bremen-Nord_PATREON", "MAN_SD202", "92", "Blumenthal", 12_100, 1_680, 31,
                "28 Sollminuten, pünktlich +20 %, Stufe 7 +3,5 %", "09:12", "09:40", "3552", true),
        },
        new List<CompanyClient.MeineLinie>
        {
            new("90", 34, 2_140, 31, 91), new("98", 22, 1_180, 19, 86),
            new("92", 11, 420, 10, 91), new("N7", 4, 210, 4, 100),
        }, -1, -1, 0, 0, 0);

    /// <summary>
    /// The pay parts 271800 and 36200 add up to the total 308000, which matches the formatted
    /// "3.080,00 €".
    /// </summary>
    private static CompanyClient.Kasse MeineKasse() => new(
        "Chef", 248_500, 300, 15, new List<CompanyClient.SpielerBuchung>(),
        new List<CompanyClient.WochenTeil>
        {
            new("lohn", 271_800, "2.718,00 €", 17), new("zuschlag", 36_200, "362,00 €", 2),
        }, 308_000, "3.080,00 €", 0, "", 0);

    internal static CompanyClient.Werkstatt Werkstatt()
    {
        // Report times are built from today's UTC date plus fixed times, so they always fall on
        // the day of rendering.
        string heute = DateTime.UtcNow.ToString("yyyy-MM-dd");
        // Four reports in the states "inArbeit", "offen" and "erledigt"; the cent amounts and
        // their formatted texts must be changed together.
        return new CompanyClient.Werkstatt(new List<CompanyClient.Schaden>
        {
            new(3, 1408, heute + "T07:12:00", "KapitaenTom", "Bremsen", "hoch",
                "Quietscht laut beim Anhalten, zieht nach rechts.", "Linie 95 · Umlauf 3509",
                "inArbeit", "R. Hinrichs", heute + "T07:40:00", heute + "T08:40:00", 90000, "900,00 €", 60),
            new(4, 2260, heute + "T09:02:00", "Schraubfix", "Türen", "mittel",
                "Tür 2 schließt nur beim zweiten Versuch.", "Linie 98 · Umlauf 3512",
                "offen", "", "", "", 40000, "400,00 €", 30),
            new(5, 1408, heute + "T09:44:00", "Linienlotse42", "Beleuchtung", "gering",
                "Innenbeleuchtung hinten links flackert.", "",
                "offen", "", "", "", 15000, "150,00 €", 10),
            new(2, 4661, heute + "T05:30:00", "Rollbahn9", "Klimaanlage / Heizung", "mittel",
                "Heizung bleibt kalt.", "",
                "erledigt", "R. Hinrichs", heute + "T06:00:00", heute + "T06:30:00", 40000, "400,00 €", 30),
        }, 2, 1, 1, 145000, "1.450,00 €", true);
    }

    /// <summary>Freischaltseite mit einer offenen Linie.</summary>
    private static void Frei(CompanySeite s, string offen)
    {
        // One open line and a line balance of 864000; the offen name is passed through unchanged.
        s.ProbeFrei(FreiKarten(), Kartenstand(false, false, 418500), Linienstand(1, 864000, false, false),
            Linien(), offen, false);
    }

    /// <summary>Freischaltseite ohne offene Linie und ohne Kasse.</summary>
    private static void FreiArm(CompanySeite s)
    {
        // Zero open lines and a zero line balance, otherwise the same as Frei.
        s.ProbeFrei(FreiKarten(), Kartenstand(false, false, 418500),
            Linienstand(0, 0, false, false),
            Linien(), "HB_2027_Bremen-Nord_PATREON", false);
    }

    /// <summary>Freischaltseite mit Geschenk.</summary>
    private static void FreiErste(CompanySeite s)
    {
        // The gift flag is set in both the map state and the line state so the two parts of the
        // page agree.
        s.ProbeFrei(FreiKarten(), Kartenstand(true, false, 418500),
            Linienstand(0, 0, true, false), Linien(), "HB_2027_Bremen-Nord_PATREON", false);
    }

    private static void FreiBetreiber(CompanySeite s)
    {
        // The second flag is set in both states, with the final argument still false.
        s.ProbeFrei(FreiKarten(), Kartenstand(false, true, 418500),
            Linienstand(0, 0, false, true), Linien(), "HB_2027_Bremen-Nord_PATREON", false);
    }

    private static void FreiBetrieb(CompanySeite s)
    {
        // Same as FreiBetreiber except the final ProbeFrei argument is true.
        s.ProbeFrei(FreiKarten(), Kartenstand(false, true, 418500), Linienstand(0, 0, false, true), Linien(), "HB_2027_Bremen-Nord_PATREON", true);
    }

    /// <summary>Wie FreiBetrieb, aber mit groesserer Betriebskasse.</summary>
    private static void FreiBetriebGebiet(CompanySeite s)
    {
        // The balance 1200000 is above GebietPreis 500000, while the 418500 used elsewhere is
        // below it.
        s.ProbeFrei(FreiKarten(), Kartenstand(false, true, 1200000), Linienstand(0, 0, false, true), Linien(), "HB_2027_Bremen-Nord_PATREON", true);
    }

    private static CompanyClient.KartenStand Kartenstand(bool geschenk = false, bool allmacht = false,
        long betriebKasse = 418500)
    {
        // As in Betrieb, the locals just label the positional arguments of the record built at the
        // end.
        long betriebPreis = 864000;
        bool einladung = geschenk; bool einwilligung = allmacht; long preis = LinienPreis;
        long kasse = betriebKasse;
        // Three maps; the first lists six lines and carries 6 with the matching name list, the
        // second has the single line "90", and the third has two lines at LinienPreis.
        List<CompanyClient.KarteStand> karten = new()
        {
            new("HB_2027_Bremen-Nord_PATREON", 0, true, "frei", false, 150000, new List<CompanyClient.BetriebLinie>
            {
                new("90", true, 0, 0), new("94", false, 15000, 50), new("95", false, LinienPreis, 0),
                new("98", false, LinienPreis, 0), new("620", false, LinienPreis, 0),
                new("N7", false, LinienPreis, 0),
            }, 6, new List<string> { "90", "94", "95", "98", "620", "N7" }, true, GebietPreis),
            new("HB_76_Bremen-Nord", 0, true, "frei", true, 0, new List<CompanyClient.BetriebLinie>
            {
                new("90", true, 0, 0),
            }, 1, new List<string> { "90" }, false, GebietPreis),
            new("Grundorf", 60000, false, "", false, 60000, new List<CompanyClient.BetriebLinie>
            {
                new("1", false, LinienPreis, 0), new("5", false, LinienPreis, 0),
            }, 2, new List<string> { "1", "5" }, false, GebietPreis),
        };
        // The constant 7 is passed through as it stands next to the balance.
        return new(betriebPreis, einladung, einwilligung, preis, karten, 7, kasse);
    }

    /// <summary>
    /// The third value is 75 minus the open count: offen 1 gives 74 and 1, offen 0 gives 75 and 0.
    /// </summary>
    private static CompanyClient.LinienStand Linienstand(long offen,
        long kasse = 864000, bool geschenk = false, bool allmacht = false) => new(
        75, 75, 75 - offen, offen, LinienPreis, kasse, geschenk, allmacht,
        new List<CompanyClient.FreieLinie>
        {
            new("HB_2027_Bremen-Nord_PATREON", "90", "2026-09-01", "erfahren"),
            new("HB_2027_Bremen-Nord_PATREON", "94", "2026-09-03", "selbst gekauft"),
        }, null, 0, 0);

    /// <summary>Linien je Karte, wie sie aus den Fahrplaenen gelesen werden.</summary>
    private static Dictionary<string, List<FreischaltAnsicht.LinieAusPlan>> Linien() => new()
    {
        ["HB_2027_Bremen-Nord_PATREON"] = new()
        {
            new("90", "Bf Vegesack ↔ Bf Farge", "BSAG_Mo-Fr, BSAG_Sa", 38),
            new("94", "Bf Vegesack ↔ Grohn", "BSAG_Mo-Fr", 31),
            new("95", "Grohn ↔ Betriebshof Blumenthal", "BSAG_Mo-Fr", 24),
            new("98", "Bf Vegesack ↔ Hammersbeck", "BSAG_Mo-Fr, BSAG_So", 29),
            new("620", "Bf Vegesack ↔ Beckedorf", "REGIO_Mo-Fr", 4),
            new("N7", "Blumenthal ↔ Bf Farge", "BSAG_Sa", 6),
        },
        ["HB_76_Bremen-Nord"] = new()
        {
            new("90", "Vegesack ↔ Farge", "1976_Mo-Fr", 22),
        },
        ["Grundorf"] = new()
        {
            new("1", "Grundorf Süd ↔ Nord", "Standard", 12),
            new("5", "", "Standard", 9),
        },
    };

    /// <summary>
    /// Four ad options in cents with formatted texts; only the first two have the final flag set.
    /// </summary>
    private static List<CompanyClient.Werbung> Werbung() => new()
    {
        new("linie", "Linienwerbung auf Wagen", "eigene Fahrzeuge", 22000, "220,00 €", 2, true),
        new("plakat", "Plakate an Haltestellen", "Sitzgebiet des Betriebs", 48000, "480,00 €", 4, true),
        new("radio", "Radiospot", "gesamtes Gebiet", 115000, "1.150,00 €", 7, false),
        new("kampagne", "Kampagne „Bremen fährt mit“", "alle Linien und Fahrzeuge", 195000, "1.950,00 €", 10, false),
    };
    /// <summary>
    /// Four policies, each with two cent amounts and their formatted texts; the first two are set
    /// to true.
    /// </summary>
    private static List<CompanyClient.Police> Policen() => new()
    {
        new("haftpflicht", "Haftpflicht Fuhrpark", "Pflichtversicherung · 5 Mio. € Deckung",
            31000, "310,00 €", 10000, "100,00 €", true, "", "", 0),
        new("teilkasko", "Teilkasko", "Glas, Brand, Diebstahl",
            18000, "180,00 €", 15000, "150,00 €", true, "", "", 0),
        new("vollkasko", "Vollkasko", "Unfallschäden am eigenen Wagen",
            46000, "460,00 €", 25000, "250,00 €", false, "", "", 0),
        new("ausfall", "Betriebsausfall", "Ersatzwagen bei Werkstattaufenthalt",
            9500, "95,00 €", 0, "—", false, "", "", 0),
    };

    /// <summary>
    /// Damage cases with signed cent amounts; negative and positive entries both appear, each with
    /// its formatted text.
    /// </summary>
    private static List<CompanyClient.Schadensfall> Schadensfaelle() => new()
    {
        new("2026-09-11T09:12:00", 2260, "Wagen 2260 · Scheibe / Spiegel · Teilkasko", -15000, "− 150,00 €") { Status = "reguliert" },
        new("2026-09-08T16:40:00", 1408, "Wagen 1408 · Fremdschaden · Haftpflicht", -10000, "− 100,00 €") { Status = "reguliert" },
        new("2026-09-04T11:05:00", 1042, "Wagen 1042 · Ausfallpauschale · Betriebsausfall", 12000, "+ 120,00 €") { Status = "reguliert" },
    };

    /// <summary>
    /// Map names paired with display titles for the unlock page, in the same order as in
    /// Kartenstand.
    /// </summary>
    private static List<Karte> FreiKarten() => new()
    {
        new("HB_2027_Bremen-Nord_PATREON", "Bremen-Nord Modern 2027 Mo-Fr"),
        new("HB_76_Bremen-Nord", "Bremen-Nord 1976"),
        new("Grundorf", "Grundorf"),
    };

    /// <summary>
    /// The owner and dispatcher get their own copies of AlleRechte, so changing one list never
    /// touches the shared source; only the owner entry has the third flag set.
    /// </summary>
    private static List<CompanyClient.RolleRecht> Rechte() => new()
    {
        new("inhaber", new List<string>(CompanySeite.AlleRechte), true),
        new("dispo", new List<string>(CompanySeite.AlleRechte), false),
        new("leitstelle", new() { "dienste", "reparieren", "waschen", "tanken" }, false),
        new("werkstatt", new() { "reparieren", "waschen", "tanken" }, false),
        new("fahrer", new(), false),
    };

    /// <summary>
    /// Four companies for the admin view in the states aktiv, beantragt and gesperrt, with 23 and
    /// 15 passed after the list.
    /// </summary>
    internal static CompanyClient.AdminStand Admin() => new(true, new()
    {
        new(4, "Bremer Straßenbahn Nord", "BSN", "Chef", "2026-08-21T18:42:00", "HB_2027_Bremen-Nord_PATREON", "Linienbetrieb im Bremer Norden.",
            "aktiv", "", 5, 4, 2, 418500, "", "", "", "", "", "frei", "2026-09-24T10:15:00"),
        new(1, "BSAG Bremen", "BSAG", "M. Kruse", "2026-07-14T11:02:00", "HB62_Bremen", "", "aktiv", "", 14, 9, 3, 1_284_000, "", "", "", "", "", "wartet", "2026-09-25T09:14:00"),
        new(8, "Weser Verkehr", "WVG", "T. Ahlers", "2026-09-08T09:15:00", "HB62_Bremen", "Zubringerverkehr zum Hauptbahnhof, geplant mit vier Fahrern.",
            "beantragt", "", 1, 0, 0, 0, "", "", "", "", "", "", ""),
        new(9, "Grundorf Linien", "GRD", "K. Peters", "2026-06-02T17:20:00", "Grundorf", "", "gesperrt",
            "Wiederholt fremde Wagennummern vergeben.", 3, 2, 1, 61000, "", "", "", "", "", "", ""),
    }, 23, 15);
}
