/*
 * Builds a small throwaway install tree under a given folder, then drives Services.Ausblenden
 * through reading, hiding, re-reading, showing, a name collision and a full restore, checking the
 * file system after each step. Every check goes through Pruef, which appends a line to the shared
 * static report and counts failures. Laufen writes that report to bericht.txt and returns 0 or 1.
 * It also fills Views.OptionenSeite to check that row states react to checkbox changes without a
 * rebuild, and renders the page to PNG twice, once from the disk state and once from a fixed list.
 * The steps run in a fixed order, and each one relies on the files left by the step before it.
 */
namespace DorviVex.Launcher.Services;

/// <summary>
/// Prüfung des Ausblenden-Sicherheitsnetzes gegen einen kleinen, nachgebauten OMSI
/// mit Kartenordnern, einem Chrono-Unterordner und einem Mehrfachbus-Ordner.
/// </summary>
public static class AusblendenProbe
{
    /// <summary>
    /// Report text and failure count are static and never cleared. A second Laufen call in the same
    /// process appends to the first report and continues its failure count.
    /// </summary>
    private static readonly System.Text.StringBuilder _bericht = new();
    private static int _schlecht;

    private static void Zeile(string s) => _bericht.AppendLine(s);

    /// <summary>
    /// Writes one aligned line per check, for example "  FALSCH name   (detail)". The bracketed
    /// detail appears only when zusatz is non-empty, and only failed checks raise the count.
    /// </summary>
    private static void Pruef(string was, bool ok, string zusatz = "")
    {
        Zeile((ok ? "  ok     " : "  FALSCH ") + was + (zusatz.Length > 0 ? "   (" + zusatz + ")" : ""));
        if (!ok) _schlecht++;
    }

    // ---------- Nachbau ----------

    private static void Datei(string pfad, string inhalt)
    {
        // Creates the whole parent chain first, so deeply nested fixture paths such as
        // Dorf\Chrono\Winter can be written in one call.
        Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
        // Fixtures are written as Latin1. The collision step later reads and writes the same
        // encoding, so its "NEU" marker survives the round trip.
        File.WriteAllText(pfad, inhalt, System.Text.Encoding.Latin1);
    }

    private static string Bus(string hersteller, string typ, bool anhaenger = false)
    {
        var t = "[friendlyname]\r\n" + hersteller + "\r\n" + typ + "\r\nStandard\r\n\r\n";
        if (anhaenger) t += "[coupling_front]\r\n0\r\n";
        return t;
    }

    private static string Bauen(string wurzel)
    {
        // Any tree from a previous run is deleted recursively, so every run starts from the same
        // layout.
        var omsi = System.IO.Path.Combine(wurzel, "OMSI");
        if (Directory.Exists(omsi)) Directory.Delete(omsi, true);

        // Stadt has a global.cfg with a [name] and an ailists.cfg that uses ai_pkw1, which makes
        // that car locked while Stadt is visible.
        Datei(System.IO.Path.Combine(omsi, "maps", "Stadt", "global.cfg"), "[name]\r\nStadt am Fluss\r\n");
        Datei(System.IO.Path.Combine(omsi, "maps", "Stadt", "ailists.cfg"),
            "[aigroup_2]\r\nNormalCars\r\nvehicles\\KI_PKW\\ai_pkw1.bus\t25\r\n[end]\r\n");
        Datei(System.IO.Path.Combine(omsi, "maps", "Dorf", "global.cfg"), "[name]\r\nDorf\r\n");
        Datei(System.IO.Path.Combine(omsi, "maps", "Dorf", "Chrono", "Winter", "ailists.cfg"),
            "vehicles\\KI_PKW\\ai_pkw2.bus\t5\r\n");
        Datei(System.IO.Path.Combine(omsi, "maps", "Leer", "readme.txt"), "keine Karte");

        // Citybus: drei Fassungen, dazu ein Nachläufer
        Datei(System.IO.Path.Combine(omsi, "Vehicles", "Citybus", "o530_3t.bus"),
            Bus("Mercedes-Benz", "O530 3 Türen"));
        Datei(System.IO.Path.Combine(omsi, "Vehicles", "Citybus", "o530_4t.bus"),
            Bus("Mercedes-Benz", "O530 4 Türen"));
        Datei(System.IO.Path.Combine(omsi, "Vehicles", "Citybus", "o530_g.bus"),
            Bus("Mercedes-Benz", "O530 G"));
        Datei(System.IO.Path.Combine(omsi, "Vehicles", "Citybus", "o530_g_trail.bus"),
            Bus("Mercedes-Benz", "O530 G Heck", anhaenger: true));
        Datei(System.IO.Path.Combine(omsi, "Vehicles", "Citybus", "model", "o530.o3d"), "x");

        // KI-Fahrzeuge und die Ersatzbusse
        Datei(System.IO.Path.Combine(omsi, "Vehicles", "KI_PKW", "ai_pkw1.bus"), Bus("KI", "PKW 1"));
        Datei(System.IO.Path.Combine(omsi, "Vehicles", "KI_PKW", "ai_pkw2.bus"), Bus("KI", "PKW 2"));
        // The two MAN_NL_NG buses are the replacement pair. The checks expect them to stay locked
        // and visible even when they are not in the keep list.
        Datei(System.IO.Path.Combine(omsi, "Vehicles", "MAN_NL_NG", "MAN_EN92_main.bus"), Bus("MAN", "EN92"));
        Datei(System.IO.Path.Combine(omsi, "Vehicles", "MAN_NL_NG", "MAN_GN92_main.bus"), Bus("MAN", "GN92"));

        // This folder holds no .bus file, so it should produce no entry.
        Datei(System.IO.Path.Combine(omsi, "Vehicles", "Leer", "readme.txt"), "kein Fahrzeug");
        return omsi;
    }

    /// <summary>
    /// Matches keys case-insensitively and returns null when nothing matches. Callers use ?. with
    /// ?? "-" or "", so a missing entry shows up as a failed check instead of an exception.
    /// </summary>
    private static Services.Ausblenden.Eintrag? Finde(
        System.Collections.Generic.List<Services.Ausblenden.Eintrag> stand, string schluessel)
        => stand.FirstOrDefault(e => string.Equals(e.Schluessel, schluessel, StringComparison.OrdinalIgnoreCase));

    // ---------- Prüfung ----------

    public static int Laufen(string ordner)
    {
        // The folder must exist before GetFullPath and Bauen build the tree inside it.
        Directory.CreateDirectory(ordner);
        var omsi = Bauen(Path.GetFullPath(ordner));
        Zeile("Ausblenden - an einem nachgebauten OMSI unter " + omsi);

        // --- Lesen
        var stand = Services.Ausblenden.Lesen(omsi);

        // Exactly two maps are expected: Stadt and Dorf, without Leer.
        Pruef("zwei Karten erkannt, der Ordner ohne global.cfg nicht",
            stand.Count(e => e.Art == Services.Ausblenden.Art.Karte) == 2);

        Pruef("Kartenname aus [name]", Finde(stand, "Stadt")?.Anzeige == "Stadt am Fluss",
            Finde(stand, "Stadt")?.Anzeige ?? "-");

        Pruef("drei Citybus-Fassungen, der Nachläufer nicht",
            stand.Count(e => e.Schluessel.StartsWith(@"Citybus\")) == 3,
            string.Join(", ", stand.Where(e => e.Schluessel.StartsWith(@"Citybus\")).Select(e => e.Schluessel)));

        Pruef("Name aus [friendlyname]",
            Finde(stand, @"Citybus\o530_g.bus")?.Anzeige == "Mercedes-Benz O530 G Standard",
            Finde(stand, @"Citybus\o530_g.bus")?.Anzeige ?? "-");

        Pruef("KI-Auto als KI-Fahrzeug",
            Finde(stand, @"KI_PKW\ai_pkw1.bus")?.Art == Services.Ausblenden.Art.KiFahrzeug);

        // Gesperrt is a text reason. The check only requires that it names the map using the car.
        Pruef("KI-Auto der Karte Stadt gesperrt",
            (Finde(stand, @"KI_PKW\ai_pkw1.bus")?.Gesperrt ?? "").Contains("Stadt"),
            Finde(stand, @"KI_PKW\ai_pkw1.bus")?.Gesperrt ?? "-");

        // eine Verwendung im Unterordner Chrono
        Pruef("KI-Auto aus Chrono-Unterordner gesperrt",
            (Finde(stand, @"KI_PKW\ai_pkw2.bus")?.Gesperrt ?? "").Contains("Dorf"));

        // For the replacement buses, any non-empty reason counts as locked.
        Pruef("Ersatzbus Solo gesperrt",
            (Finde(stand, @"MAN_NL_NG\MAN_EN92_main.bus")?.Gesperrt ?? "").Length > 0);
        Pruef("Ersatzbus Gelenk gesperrt",
            (Finde(stand, @"MAN_NL_NG\MAN_GN92_main.bus")?.Gesperrt ?? "").Length > 0);

        // --- Ausblenden: sichtbar bleiben nur Stadt und ein Bus
        var e1 = Services.Ausblenden.Anwenden(omsi, new[] { "Stadt", @"Citybus\o530_3t.bus" }, omsiPruefen: false);
        // The keep list held only Stadt and o530_3t.bus. Errors are joined with " | " so that each
        // one is visible in the report.
        Pruef("ausblenden ohne Fehler", e1.Fehler.Count == 0, string.Join(" | ", e1.Fehler));

        // A hidden map is expected to move whole, subfolders included, under
        // JalbeRo-ausgeblendet\maps, and its original folder must be gone.
        Pruef("Karte Dorf liegt in der Ablage",
            Directory.Exists(Path.Combine(omsi, "JalbeRo-ausgeblendet", "maps", "Dorf", "Chrono")) &&
            !Directory.Exists(Path.Combine(omsi, "maps", "Dorf")));

        // Hidden buses stay in place and only gain an .aus suffix.
        Pruef("o530_4t.bus heisst jetzt .bus.aus",
            File.Exists(Path.Combine(omsi, "Vehicles", "Citybus", "o530_4t.bus.aus")) &&
            !File.Exists(Path.Combine(omsi, "Vehicles", "Citybus", "o530_4t.bus")));

        Pruef("o530_3t.bus bleibt", File.Exists(Path.Combine(omsi, "Vehicles", "Citybus", "o530_3t.bus")));
        // The trailer file was never listed, so hiding must not rename it.
        Pruef("Nachläufer unangetastet", File.Exists(Path.Combine(omsi, "Vehicles", "Citybus", "o530_g_trail.bus")));
        Pruef("Modell unangetastet", File.Exists(Path.Combine(omsi, "Vehicles", "Citybus", "model", "o530.o3d")));
        Pruef("KI-Auto der sichtbaren Karte Stadt bleibt",
            File.Exists(Path.Combine(omsi, "Vehicles", "KI_PKW", "ai_pkw1.bus")));
        // ai_pkw2 is used only by the now hidden Dorf, so it is no longer locked and is hidden
        // like any unlisted entry.
        Pruef("KI-Auto der ausgeblendeten Karte Dorf darf weg",
            File.Exists(Path.Combine(omsi, "Vehicles", "KI_PKW", "ai_pkw2.bus.aus")));
        // Both replacement buses stay in place although neither was in the keep list.
        Pruef("Ersatzbus bleibt",
            File.Exists(Path.Combine(omsi, "Vehicles", "MAN_NL_NG", "MAN_EN92_main.bus")) &&
            File.Exists(Path.Combine(omsi, "Vehicles", "MAN_NL_NG", "MAN_GN92_main.bus")));

        // --- Zustand wird wieder erkannt
        stand = Services.Ausblenden.Lesen(omsi);
        // The property pattern also fails when Finde returns null, so a missing entry does not
        // pass.
        Pruef("Lesen kennt die ausgeblendete Karte", Finde(stand, "Dorf") is { Sichtbar: false });
        // The hidden file is named .bus.aus on disk, but Lesen is expected to report it under its
        // key without the suffix.
        Pruef("Lesen kennt den ausgeblendeten Bus unter seinem echten Namen",
            Finde(stand, @"Citybus\o530_4t.bus") is { Sichtbar: false });

        // --- Einblenden
        var e2 = Services.Ausblenden.Anwenden(omsi, new[] { "Stadt", "Dorf", @"Citybus\o530_3t.bus" }, omsiPruefen: false);
        // Checking the nested Winter folder proves that the map came back whole, not just its top
        // folder.
        Pruef("Karte Dorf ist zurück", Directory.Exists(Path.Combine(omsi, "maps", "Dorf", "Chrono", "Winter")));
        Pruef("ihr KI-Auto kam automatisch mit", File.Exists(Path.Combine(omsi, "Vehicles", "KI_PKW", "ai_pkw2.bus")));
        // Restoring Dorf is expected to bring back ai_pkw2 unasked, and to report exactly that one
        // entry in Mitgenommen.
        Pruef("und das wird gesagt", e2.Mitgenommen.Count == 1, string.Join(" | ", e2.Mitgenommen));

        // --- Kollision: inzwischen liegt eine neue Fassung des Busses da -> nicht überschreiben
        File.WriteAllText(Path.Combine(omsi, "Vehicles", "Citybus", "o530_4t.bus"),
            Bus("Mercedes-Benz", "O530 4 Türen NEU"), System.Text.Encoding.Latin1);

        // A new o530_4t.bus now sits beside the hidden o530_4t.bus.aus. The expected result is
        // exactly one error, with both files left as they are.
        var e3 = Services.Ausblenden.AllesEinblenden(omsi);
        Pruef("Kollision gemeldet", e3.Fehler.Count == 1, string.Join(" | ", e3.Fehler));
        Pruef("die neue Fassung ist unverändert",
            File.ReadAllText(Path.Combine(omsi, "Vehicles", "Citybus", "o530_4t.bus"), System.Text.Encoding.Latin1).Contains("NEU"));
        Pruef("die alte liegt weiter beiseite", File.Exists(Path.Combine(omsi, "Vehicles", "Citybus", "o530_4t.bus.aus")));

        // Ist die alte Fassung weg, ist danach alles wieder sichtbar.
        File.Delete(Path.Combine(omsi, "Vehicles", "Citybus", "o530_4t.bus.aus"));

        // With the old copy deleted, nothing blocks the restore, so there must be no errors and
        // every entry must be visible.
        var e5 = Services.Ausblenden.AllesEinblenden(omsi);
        stand = Services.Ausblenden.Lesen(omsi);
        Pruef("alles wieder sichtbar", stand.All(e => e.Sichtbar) && e5.Fehler.Count == 0, string.Join(" | ", e5.Fehler));
        // Searches all Vehicles subfolders, so a leftover .aus in a nested folder would also fail
        // this check.
        Pruef("keine .aus-Datei mehr übrig",
            !Directory.EnumerateFiles(Path.Combine(omsi, "Vehicles"), "*.aus", SearchOption.AllDirectories).Any());

        // --- Die Seite: der gesperrte KI-Wagen folgt dem Haken seiner Karte
        // von selbst, ohne die Seite neu aufzubauen.
        var seite = new Views.OptionenSeite();
        // The page starts from the fully visible state, so Stadt is ticked and ai_pkw1 is locked.
        seite.Fuellen(Services.Ausblenden.Lesen(omsi));
        var stadt = seite.ProbeKarten.First(z => z.Schluessel == "Stadt");
        var kiAuto = seite.ProbeBusse.First(z => z.Schluessel is @"KI_PKW\ai_pkw1.bus");

        // Hinweis goes into the report so that the shown reason can be checked when the test
        // fails.
        Pruef("Seite: KI-Auto gesperrt, solange Stadt angehakt ist", !kiAuto.Frei, kiAuto.Hinweis);
        // Changing only the map row must update the car row's Frei at once.
        stadt.Sichtbar = false;
        Pruef("Seite: Stadt abgehakt -> KI-Auto sofort frei", kiAuto.Frei, kiAuto.Hinweis);
        // The car is unticked while free, so the next step can show that re-ticking the map both
        // locks and re-ticks it.
        kiAuto.Sichtbar = false;

        // zurückhaken: das KI-Auto ist wieder gesperrt und wieder angehakt
        stadt.Sichtbar = true;
        Pruef("Seite: Stadt wieder angehakt -> gesperrt und wieder angehakt", !kiAuto.Frei && kiAuto.Sichtbar);

        // --- OK mit allem abgehakt: jede Karte und jeder Bus ausser dem
        // Ersatzbus in einem Gang aus.
        var ersatzbus = seite.ProbeBusse.First(z => z.Schluessel == @"MAN_NL_NG\MAN_EN92_main.bus");
        // With every map unticked, no car is needed any more. The check expects exactly two locked
        // rows: the two replacement buses.
        foreach (var z in seite.ProbeKarten) z.Sichtbar = false;
        Pruef("Seite: alle Karten ab -> nur noch der Ersatzbus gesperrt",
            seite.ProbeBusse.Count(z => !z.Frei) == 2 && !ersatzbus.Frei,
            string.Join(", ", seite.ProbeBusse.Where(z => !z.Frei).Select(z => z.Schluessel)));

        // The keep list holds only the replacement pair, so a single call must hide every map and
        // every other bus.
        var eKlick = Services.Ausblenden.Anwenden(omsi, new[]
        {
            @"MAN_NL_NG\MAN_EN92_main.bus",
            @"MAN_NL_NG\MAN_GN92_main.bus",
        }, omsiPruefen: false);

        stand = Services.Ausblenden.Lesen(omsi);
        // Exactly two visible entries must remain, the replacement pair, with no errors.
        Pruef("alle Karten und alle Busse ausser dem Ersatzbus in EINEM Gang aus",
            stand.Count(e => e.Sichtbar) == 2 && eKlick.Fehler.Count == 0,
            string.Join(", ", stand.Where(e => e.Sichtbar).Select(e => e.Schluessel)));

        // A full restore followed by the first hide gives a mixed, known state for the screenshot.
        Services.Ausblenden.AllesEinblenden(omsi);
        Services.Ausblenden.Anwenden(omsi, new[] { "Stadt", @"Citybus\o530_3t.bus" }, omsiPruefen: false);
        Bild(ordner, Services.Ausblenden.Lesen(omsi), "optionen.png");

        // --- Das Bild im Handbuch
        Bild(ordner, HandbuchStand(), "optionen-handbuch.png");

        Zeile("");
        // Final verdict line with the failure count.
        Zeile(_schlecht == 0 ? "Bestanden." : "NICHT bestanden: " + _schlecht + " Fehler.");

        // The report is written as UTF8, unlike the Latin1 fixtures.
        File.WriteAllText(Path.Combine(ordner, "bericht.txt"), _bericht.ToString(), System.Text.Encoding.UTF8);
        // Exit code 0 only when no check failed.
        return _schlecht == 0 ? 0 : 1;
    }

    /// <summary>Ein fester Stand für das Bild im Handbuch.</summary>
    private static List<Services.Ausblenden.Eintrag> HandbuchStand()
    {
        // Short aliases keep the fixed list readable. The list does not depend on the disk and
        // gives the same picture on every run.
        const Services.Ausblenden.Art K = Services.Ausblenden.Art.Karte;
        const Services.Ausblenden.Art B = Services.Ausblenden.Art.Bus;
        const Services.Ausblenden.Art A = Services.Ausblenden.Art.KiFahrzeug;
        return new List<Services.Ausblenden.Eintrag>
        {
            // Karten
            new(K, "Ahlheim 5", "Ahlheim 5", false),
            new(K, "Berlin-Spandau", "Berlin-Spandau", false),
            new(K, "HB_2026_Bremen-Nord", "Bremen-Nord 2026", false),
            new(K, "HB_2027_Bremen-Nord_PATREON", "Bremen-Nord Modern 2027", true),
            new(K, "Grundorf", "Grundorf", false),
            new(K, "Lemmental_Neuenbreid", "Lemmental", false),
            new(K, "Städtedreieck21 V2", "Städtedreieck21 V2", true),

            // Grundextrakt und Busse
            new(B, @"MAN_NL_NG\MAN_EN92_main.bus", "MAN NL/EN92 Standard", true)
                { Ersatz = true, Gesperrt = "Ersatzbus von JalbeRo" },
            new(B, @"MAN_NL_NG\MAN_GN92_main.bus", "MAN NG/GN92 Standard", true)
                { Ersatz = true, Gesperrt = "Ersatzbus von JalbeRo" },
            new(B, @"ZENVEREL_MAN_LionsCity\MAN_NL263.bus", "MAN Lion's City NL263 BSAG", true),
            new(B, @"Citybus 530 Facelift by Kajosoft\03a_o530_e3_2_d3.bus",
                "Mercedes-Benz O530 Facelift 2 Türen", true),
            new(B, @"Citybus 530 Facelift by Kajosoft\03a_o530_e3_3_d3.bus",
                "Mercedes-Benz O530 Facelift 3 Türen", false),
            new(B, @"Citybus 530 Facelift by Kajosoft\03a_o530g_e3_4_d3.bus",
                "Mercedes-Benz O530 G Facelift 4 Türen", false),
            new(B, @"NEOMAN_Overhaul_V3\_12a_VDV_MAN_A21_2D.bus", "NEOMAN A21 VDV 2 Türen", true),
            new(B, @"NEOMAN_Overhaul_V3\_12a_VDV_MAN_A21_3D.bus", "NEOMAN A21 VDV 3 Türen", false),
            new(B, @"SD202\SD202.bus", "MAN SD202", false),
            new(A, @"ZENVEREL_Sprinter\sprinter.ovh", "Mercedes-Benz Sprinter", true)
                { Karten = new[] { "HB_2027_Bremen-Nord_PATREON" },
                  Gesperrt = "gebraucht von Bremen-Nord Modern 2027" },
            new(A, @"ZENVEREL_Passat\passat.ovh", "VW Passat", true)
                { Karten = new[] { "HB_2027_Bremen-Nord_PATREON" },
                  Gesperrt = "gebraucht von Bremen-Nord Modern 2027" },
        };
    }

    /// <summary>Die Optionsseite als PNG.</summary>
    private static void Bild(string ordner, List<Services.Ausblenden.Eintrag> stand, string datei)
    {
        // A rendering failure, such as a missing application or "Bg" resource, is recorded as a
        // failed check instead of ending Laufen.
        try
        {
            var seite = new Views.OptionenSeite();
            seite.Fuellen(stand);

            // Width and Height are fixed to the bitmap size, so the page lays out at the same size
            // it is rendered at.
            var schale = new System.Windows.Controls.Border
            {
                Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["Bg"],
                Child = seite,
                Width = 1100, Height = 640,
            };
            // The element is not in a window, so layout must be forced by hand. Without Measure,
            // Arrange and UpdateLayout, the render would have no size.
            schale.Measure(new System.Windows.Size(1100, 640));
            schale.Arrange(new System.Windows.Rect(0, 0, 1100, 640));
            schale.UpdateLayout();

            // At 96 DPI, device-independent units map one to one to pixels. Pbgra32 is the pixel
            // format that RenderTargetBitmap accepts.
            var puffer = new System.Windows.Media.Imaging.RenderTargetBitmap(1100, 640, 96, 96,
                System.Windows.Media.PixelFormats.Pbgra32);
            puffer.Render(schale);

            var kodierer = new System.Windows.Media.Imaging.PngBitmapEncoder();
            kodierer.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(puffer));

            var datei2 = Path.Combine(ordner, datei);
            // File.Create replaces any image left by an earlier run.
            using (var f = File.Create(datei2)) kodierer.Save(f);
            Zeile("  Bild: " + datei2);
        }
        catch (Exception ex)
        {
            // Reports the exception message as the detail of a failed "Seite als Bild" check.
            Pruef("Seite als Bild", false, ex.Message);
        }
    }
}
