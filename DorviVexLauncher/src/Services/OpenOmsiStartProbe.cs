/*
 * Runs a self-test of the openOMSI command line without starting the game. It builds argument
 * lists with OpenOmsiStart.Argumente for four cases: a service trip, a chosen entry without a
 * depot, free driving without bus or service, and neoOMSI. WortNach reads single switches from
 * those lists, and each check goes through Pruefe into one Ergebnis. It also checks LackName
 * against given name lists and SpielStattLauncher against a temporary folder. It then writes the
 * lines to the report file and returns 0 if no check failed, otherwise 1.
 */
using System.IO;

namespace DorviVex.Launcher.Services;

/// <summary>Selbsttest für den openOMSI-Start: prüft die Befehlszeile ohne laufendes
/// Spiel und schreibt das Ergebnis in eine Berichtsdatei.</summary>
public static class OpenOmsiStartProbe
{
    /// <summary>
    /// Pruefe tallies every check into one Ergebnis passed by ref, so a single failure count survives across
    /// all checks.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct Ergebnis { public int schlecht; public List<string> zeilen; }
    /// <summary>
    /// Each check adds exactly one line, marked ok or FEHLER with equal padding so the descriptions
    /// line up; only a failed check raises the count.
    /// </summary>
    private static void Pruefe(bool ok, string was, ref Ergebnis a)
    {
        if (!ok) a.schlecht++;
        a.zeilen.Add((ok ? "  ok      " : "  FEHLER  ") + was);
    }
    // Das Wort NACH einem Schalter, leer wenn der Schalter fehlt.
    internal static string WortNach(List<string> a, string schalter)
    {
        // Only the first occurrence of the switch counts.
        var i = a.IndexOf(schalter);
        // Also empty when the switch is the last word, e.g. a list ending in "--no-menu" gives ""
        // for "--no-menu".
        return i < 0 || i + 1 >= a.Count ? "" : a[i + 1];
    }

    /// <summary>
    /// The return value works as a process exit code: 0 when every check passed, 1 otherwise.
    /// </summary>
    public static int Laufen(string bericht)
    {
        // The first report line is the title; every Pruefe call and the closing verdict append to
        // it.
        var a = new Ergebnis { schlecht = 0, zeilen = new() { "openOMSI-Start - Selbsttest" } };

        // The trip's day lies one calendar day before the clock time used next, so a correct
        // --date has to come from the trip and not from the clock.
        var fahrt = new OmsiStart.Fahrtwahl("BSAG_Mo-Fr", "3509", 27, new DateTime(2026, 10, 9));
        // Fahrt nach Mitternacht: Spieluhr 01:09, Datum des DIENSTES 2026-10-09.
        var argsF = OpenOmsiStart.Argumente(@"C:\OMSI 2", @"HB_2026_Bremen-Nord",
            new DateTime(2026, 10, 10, 1, 9, 0), -1,
            @"vehicles\HB76_MAN_LionsCity\MAN_NG313_main.bus",
            "Bremen ab 2018", 35, fahrt);
        Pruefe(WortNach(argsF, "--root") == @"C:\OMSI 2", "--root ist die OMSI-2-Installation", ref a);
        Pruefe(WortNach(argsF, "--map") == @"maps/HB_2026_Bremen-Nord/global.cfg", "--map relativ zur Installation", ref a);
        // Argumente takes the date from Fahrtwahl.Tag because it is not default, while --time
        // keeps the hour and minute of the passed time.
        Pruefe(WortNach(argsF, "--date") == "2026-10-09" && WortNach(argsF, "--time") == "01:09", "Datum des DIENSTES, Uhrzeit der Spieluhr (Fahrt nach Mitternacht)", ref a);
        Pruefe(WortNach(argsF, "--bus") == "vehicles/HB76_MAN_LionsCity/MAN_NG313_main.bus", "--bus mit Schraegstrichen", ref a);
        // The expected paint comes from LackName on the same bus and number, because the names
        // depend on the installed bus; if its list cannot be read, the number "35" is the answer.
        var paintE = OpenOmsiStart.LackName(@"vehicles\HB76_MAN_LionsCity\MAN_NG313_main.bus", 35);
        Pruefe(WortNach(argsF, "--hof") == "Bremen ab 2018" && paintE.Length > 0 && WortNach(argsF, "--paint") == paintE, "--hof und --paint beim NAMEN des Schemas (sonst die Nummer): '" + WortNach(argsF, "--paint") + "'", ref a);
        Pruefe(WortNach(argsF, "--line") == "BSAG_Mo-Fr" && WortNach(argsF, "--tour") == "3509", "--line ist die .ttl, --tour der Umlaufname", ref a);
        // Argumente adds one to Eintrag, so 27 becomes "28".
        Pruefe(WortNach(argsF, "--trip") == "28", "--trip zaehlt ab eins (Eintrag 27 -> 28)", ref a);
        // An entry of -1 with a service gives --auto-entry and no --entry, and because neo is
        // false, --keep-time is present.
        Pruefe(argsF.Contains("--whole-tour") && argsF.Contains("--keep-time") && argsF.Contains("--auto-entry") && !argsF.Contains("--entry"), $"ganzer Umlauf, Uhr bleibt, Einstieg automatisch", ref a);
        Pruefe(argsF.Contains("--passengers") && WortNach(argsF, "--traffic") == "30" && argsF.Contains("--schedule") && argsF.Contains("--no-menu"), $"Fahrgaeste, Verkehr, Fahrplanbusse, kein Menue", ref a);
        // Argumente appends "--lan-host 0" in every case, with or without service or bus.
        Pruefe(WortNach(argsF, "--lan-host") == "0", $"openOMSI hostet auf dem naechsten freien Port ab 27015 - nicht fest auf 27015 (belegt = keine Sitzung)", ref a);

        // Gewählter Einstieg statt automatisch, ohne Hof.
        var arg2 = OpenOmsiStart.Argumente(@"C:\OMSI 2", "Grundorf",
            new DateTime(2026, 10, 10, 9, 5, 0), 3, @"vehicles\MAN_SD200\MAN_SD80.bus",
            "", 0, fahrt);
        // An entry of 3 (≥ 0) gives "--entry 3", and --auto-entry is skipped even with a service.
        Pruefe(WortNach(arg2, "--entry") == "3" && !arg2.Contains("--auto-entry"), $"gewaehlter Einstieg statt automatisch", ref a);
        // An empty depot name suppresses the --hof switch entirely.
        Pruefe(!arg2.Contains("--hof"), "Hof der Karte: kein Schalter", ref a);
        // Number 0 must yield the first scheme name when the bus is readable and "" when it is
        // not; both sides make the same call.
        Pruefe(WortNach(arg2, "--paint") == OpenOmsiStart.LackName("vehicles\\MAN_SD200\\MAN_SD80.bus", 0), "kein Lack gewaehlt: das erste Schema wie bei OMSI, nicht das blanke Modell (14.10.2026)", ref a);
        var sch = new List<string> { "Erster", "Zweiter", "Dritter" };
        // Passing the list directly skips reading the bus files, so the indexing rule is tested on
        // its own.
        Pruefe(OpenOmsiStart.LackName("x", 0, sch) == "Erster",
            $"Schema 0 geht mit - bis heute fehlte --paint dafuer (\"repaint > 0\")", ref a);
        Pruefe(OpenOmsiStart.LackName("x", 2, sch) == "Dritter", "Nummer ab null wie Repaints.Nummer", ref a);
        // -1 is outside the list, so a random name is chosen; only membership can be checked.
        Pruefe(sch.Contains(OpenOmsiStart.LackName("x", -1, sch)), "unbekannter Lack: ein zufaelliger des Busses", ref a);
        // With no names, 0 gives no paint and 7 is passed through as the number "7".
        Pruefe(OpenOmsiStart.LackName("x", 0, new List<string>()) == ""
            && OpenOmsiStart.LackName("x", 7, new List<string>()) == "7",
            "Bus hier nicht lesbar: die Nummer wie bisher", ref a);

        // Ohne Dienst und Bus: nur Karte, Zeit und Einstieg.
        var arg3 = OpenOmsiStart.Argumente(@"C:\OMSI 2", "Grundorf",
            new DateTime(2026, 10, 10, 9, 5, 0), 0, "", "", 0, null);
        // A null trip and an empty bus path leave out all service and bus switches.
        Pruefe(!arg3.Contains("--line") && !arg3.Contains("--tour") && !arg3.Contains("--trip") && !arg3.Contains("--bus"), $"ohne Dienst und Bus: nur Karte, Zeit, Einstieg", ref a);
        // Without a service, the date comes from the passed time, and entry 0 is still written as
        // "--entry 0".
        Pruefe(WortNach(arg3, "--date") == "2026-10-10" && WortNach(arg3, "--entry") == "0", $"Datum der Spieluhr, erster Einstieg", ref a);
        Pruefe(WortNach(arg3, "--lan-host") == "0", $"auch frei gefahren als Sitzung", ref a);

        // neoOMSI kennt --keep-time nicht.
        var arg4 = OpenOmsiStart.Argumente(@"C:\OMSI 2", "Grundorf",
            new DateTime(2026, 10, 10, 9, 5, 0), -1,
            @"vehicles\MAN_SD200\MAN_SD80.bus", "", 0, fahrt, neo: true);
        // With neo true, only --keep-time is left out; the rest of the service switches stay.
        Pruefe(!arg4.Contains("--keep-time")
            && arg4.Contains("--whole-tour") && arg4.Contains("--auto-entry") && WortNach(arg4, "--lan-host") == "0",
            "neoOMSI: ohne --keep-time (kennt es nicht und stiege aus), sonst dasselbe", ref a);
        // IstNeo compares the file name without its extension, ignoring case.
        Pruefe(OpenOmsiStart.IstNeo(@"C:\neoOMSI\neoomsi.exe") && !OpenOmsiStart.IstNeo(@"C:\openOMSI\openomsi.exe"),
            "neoomsi.exe erkannt", ref a);

        // Ein eingetragener Launcher wird zum daneben liegenden Spiel aufgelöst.
        var probeOrdner = Path.Combine(Path.GetTempPath(), "bmp-oo-probe-" + Guid.NewGuid().ToString("N"));
        // A fresh folder named with a GUID keeps repeated runs from seeing each other's files.
        Directory.CreateDirectory(probeOrdner);
        // An empty file is enough because SpielStattLauncher only checks that the file exists.
        File.WriteAllText(Path.Combine(probeOrdner, "openomsi.exe"), "");
        // The launcher file itself need not exist; its name containing "launcher" is what triggers
        // the lookup of the game beside it.
        Pruefe(OpenOmsiStart.SpielStattLauncher(Path.Combine(probeOrdner, "openomsi-launcher-app.exe"))
                == Path.Combine(probeOrdner, "openomsi.exe"),
            "openomsi-launcher-app.exe eingetragen: daneben liegende openomsi.exe wird genommen", ref a);
        // A name without "launcher" is returned unchanged.
        Pruefe(OpenOmsiStart.SpielStattLauncher(Path.Combine(probeOrdner, "openomsi.exe"))
                == Path.Combine(probeOrdner, "openomsi.exe"),
            "openomsi.exe eingetragen: bleibt", ref a);
        // A failed cleanup is ignored and does not count as a failed check.
        try { Directory.Delete(probeOrdner, true); } catch { }

        // The closing line gives either the verdict or the number of failures.
        a.zeilen.Add(a.schlecht == 0 ? "ALLES GUT" : $"{a.schlecht} FEHLER");
        // If the report cannot be written, the return code still reflects the checks.
        try { File.WriteAllLines(bericht, a.zeilen); } catch { }
        return a.schlecht == 0 ? 0 : 1;
    }
}
