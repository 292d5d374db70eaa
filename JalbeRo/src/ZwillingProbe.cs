using System.Text;

namespace JalbeRo;

/// <summary>
/// Selbsttest fuer die Ordner-Zwillinge: derselbe Bus liegt unter mehreren Ordnernamen
/// (Solaris Urbino / Solaris BVG / Solaris Ganze Frontscheibe, Kajosoft mit und ohne
/// Facelift). Eine Antwort, die nur den eigenen Ordnernamen kennt, meldet "unbekannt"
/// und der Busfahrer sieht einen fremden Bus.
/// </summary>
public static class ZwillingProbe
{
    // Datei rein, erwartete Zwillinge raus, Beschreibung.
    // Leer: kein Zwilling vorhanden - genau das soll NICHT erfunden werden.
    static readonly (string Rein, string[] Raus, string Fall)[] Faelle = new (string, string[], string)[]
    {
        ("Vehicles\\Solaris Urbino\\U12_2D_Hybrid.bus",
         new[] { "Vehicles\\Solaris BVG\\U12_2D_Hybrid.bus", "Vehicles\\Solaris Ganze Frontscheibe\\U12_2D_Hybrid.bus" },
         "Urbino -> BVG und Ganze Frontscheibe"),
        ("vehicles\\MB_C2_EN_BVG\\MB_C2_E6_Gn_main.bus",
         new[] { "vehicles\\HB_MercedesBenz_C2\\BSAG_MB_C2G_Hybrid_2019.bus", "vehicles\\MB_C2_BSAG\\MB_C2_E6_Gn_main.bus" },
         "BVG-Gelenkbus -> BSAG-Hybrid (und der alte Ordnerzwilling)"),
        ("vehicles\\HB_MercedesBenz_C2\\BSAG_MB_C2G_Hybrid_2019.bus",
         new[] { "vehicles\\MB_C2_EN_BVG\\MB_C2_E6_Gn_main.bus" },
         "BSAG-Hybrid -> BVG-Gelenkbus"),
        ("vehicles\\N_Solaris_III_Gen_Pack_Sobol\\ContinentalMOKI3__U18_3D_Main.bus",
         new[] { "vehicles\\Solaris Urbino\\Urbino 18 Main.bus" },
         "Sobol-Urbino-18 -> Solaris Urbino"),
        ("Vehicles\\Solaris Urbino\\Urbino 18 Main.bus",
         new[] { "vehicles\\N_Solaris_III_Gen_Pack_Sobol\\ContinentalMOKI3__U18_3D_Main.bus",
                 "Vehicles\\Solaris BVG\\Urbino 18 Main.bus",
                 "Vehicles\\Solaris Ganze Frontscheibe\\Urbino 18 Main.bus" },
         "Solaris Urbino 18 -> Sobol (und die Ordnerzwillinge)"),
        ("Vehicles\\Citybus 530 Facelift by Kajosoft\\01a_o530k_e3_2_d3.bus",
         new[] { "Vehicles\\Citybus 530 by Kajosoft\\01a_o530k_e3_2_d3.bus" },
         "Facelift -> Grundordner"),
        ("Vehicles\\Citybus 530 by Kajosoft\\01a_o530_e2_2.bus",
         new[] { "Vehicles\\Citybus 530 Facelift by Kajosoft\\01a_o530_e2_2.bus" },
         "und rueckwaerts"),
        ("Vehicles\\Solaris BVG\\U12_2D_Hybrid.bus",
         new[] { "Vehicles\\Solaris Urbino\\U12_2D_Hybrid.bus", "Vehicles\\Solaris Ganze Frontscheibe\\U12_2D_Hybrid.bus" },
         "BVG -> Urbino, also auch rueckwaerts"),
        ("Vehicles\\Solaris Ganze Frontscheibe\\Urbino 18 Main LED.bus",
         new[] { "Vehicles\\Solaris Urbino\\Urbino 18 Main LED.bus", "Vehicles\\Solaris BVG\\Urbino 18 Main LED.bus" },
         "Ganze Frontscheibe -> Urbino und BVG"),
        ("Vehicles\\Solaris Urbino\\U18_3D_DAF-E4_Voith_Trail.bus",
         new[] { "Vehicles\\Solaris BVG\\U18_3D_DAF-E4_Voith_Trail.bus", "Vehicles\\Solaris Ganze Frontscheibe\\U18_3D_DAF-E4_Voith_Trail.bus" },
         "Nachlaeufer werden mitgezogen"),
        ("Vehicles\\Solaris Urbino\\Unterordner\\X.bus",
         new[] { "Vehicles\\Solaris BVG\\Unterordner\\X.bus", "Vehicles\\Solaris Ganze Frontscheibe\\Unterordner\\X.bus" },
         "Unterordner bleiben erhalten"),
        // Die eigentliche Falle: der Dateiname ist in keinem anderen gelisteten Ordner - das
        // Auffinden ueber den Ordnernamen darf nicht trotzdem greifen.
        ("Vehicles\\MAN_NL_NG\\MAN_EN92_main.bus", Array.Empty<string>(), "fremder Bus - kein Zwilling"),
        // Ordner, die nur AEHNLICH heissen - eine Pruefung ohne Rand wuerde sie hier treffen.
        ("Vehicles\\Solaris Urbino_alt\\X.bus", Array.Empty<string>(), "Ordner heisst nur AEHNLICH - darf nicht greifen"),
        ("Solaris Urbino\\X.bus", Array.Empty<string>(), "ohne fuehrenden Ordner kein Treffer - der Pfad ist immer Vehicles\\..."),
        ("vehicles\\HB76_MAN_LionsCity_Selfmodded\\MAN_NG313_main.bus",
         new[] { "vehicles\\HB76_MAN_LionsCity\\MAN_NG313_main.bus" },
         "Selfmodded -> Grundordner"),
        ("vehicles\\HB76_MAN_LionsCity\\MAN_NG313_main.bus",
         new[] { "vehicles\\HB76_MAN_LionsCity_Selfmodded\\MAN_NG313_main.bus" },
         "und rueckwaerts - wer nur den abgewandelten hat, sieht auch den richtigen Bus"),
        // Die IBIS-Plus-Dateien tragen die Vorsilbe "ibisplus_" und liegen in beiden Grundordnern.
        ("Vehicles\\MB_C2_BSAG\\ibisplus_MB_C2_E5_Gn_main.bus",
         new[] { "Vehicles\\MB_C2_EN_BVG\\ibisplus_MB_C2_E5_Gn_main.bus" },
         "IBIS-Plus: BSAG -> EN_BVG"),
        ("Vehicles\\MB_C2_EN_BVG\\ibisplus_MB_C2_E6_Solo.bus",
         new[] { "Vehicles\\MB_C2_BSAG\\ibisplus_MB_C2_E6_Solo.bus" },
         "und rueckwaerts - wer sie nur im BSAG-Ordner hat"),
        ("Vehicles\\MB_C2_EN_BVG\\MB_C2_E6_Solo.bus",
         new[] { "Vehicles\\MB_C2_BSAG\\MB_C2_E6_Solo.bus" },
         "auch eine Datei OHNE die Vorsilbe wird umgeschrieben - schadet nicht, denn die beiden Ordner haben keinen gemeinsamen Dateinamen"),
        ("Vehicles\\MB_C2_BSAG_KI\\ibisplus_MB_C2_E6_Solo.bus", Array.Empty<string>(),
         "ein AEHNLICH benannter Ordner greift nicht"),
        ("vehicles\\HB76_MAN_LionsCity_KI\\MAN_NG313_main.bus", Array.Empty<string>(),
         "KI-Ordner heisst nur aehnlich - kein Zwilling"),
    };

    /// <returns>1, wenn ein Fall nicht stimmt - 0 ist gruen.</returns>
    public static int Laufen(string datei)
    {
        var aus = new StringBuilder();
        aus.AppendLine("Ordner-Zwillinge - Selbsttest");
        aus.AppendLine("Derselbe Bus unter mehreren Ordnernamen (Solaris Urbino / BVG / Ganze Frontscheibe, Kajosoft mit und ohne Facelift).");
        aus.AppendLine();

        int schlecht = 0;

        // Feste Ordner auf DIESEM Rechner - nur hier stimmt das "Naechste im selben Ordner"
        // (auf einem anderen PC ist der Inhalt der Busordner ein anderer).
        string omsi = "";
        // Any failure while locating the OMSI folder leaves the path empty, which skips the
        // nearest-file checks instead of aborting the whole test.
        try { omsi = PluginInstaller.FindOmsiDir(); } catch { }
        string kajosoft = omsi.Length > 0 ? Path.Combine(omsi, "Vehicles", "Citybus 530 by Kajosoft") : "";
        if (kajosoft.Length > 0 && Directory.Exists(kajosoft))
        {
            // Facelift-Datei fehlt im Grundordner: die naechstliegende Datei dort muss eine o530 sein.
            string e3 = Bridge.NaechsteImOrdner(omsi, @"Vehicles\Citybus 530 by Kajosoft\01a_o530k_e3_2_d3.bus", gelenk: false);
            // Only the prefix up to "01a_o530" is required, because which file is nearest depends
            // on what is installed on this machine; the exact name is not stable.
            bool e3_gut = e3.StartsWith(@"Vehicles\Citybus 530 by Kajosoft\01a_o530", StringComparison.OrdinalIgnoreCase);
            aus.AppendLine((e3_gut ? "  ok      " : "  FEHLER  ")
                + $"Facelift-Datei fehlt -> naechstliegende: {(e3.Length > 0 ? e3 : "(keine)")}");
            if (!e3_gut) schlecht++;

            // Als Gelenkzug: gefunden wird nur ein Gelenkbus (o530g) - oder gar nichts.
            string e3g = Bridge.NaechsteImOrdner(omsi, @"Vehicles\Citybus 530 by Kajosoft\30a_o530g_e3_3_d3.bus", gelenk: true);
            // An empty result is accepted: with no articulated bus in the folder the replacement
            // bus is used, which is still correct, but a solo bus is not.
            bool e3g_gut = e3g.Length == 0 || e3g.IndexOf("o530g", StringComparison.OrdinalIgnoreCase) >= 0;
            aus.AppendLine((e3g_gut ? "  ok      " : "  FEHLER  ")
                + $"als Gelenkzug: {(e3g.Length > 0 ? e3g : "(keiner - dann der Ersatzbus)")}");
            if (!e3g_gut) schlecht++;
        }
        else
            aus.AppendLine("  --      Kajosoft-Ordner nicht installiert, Naeherung ungeprueft");
        aus.AppendLine();

        foreach (var (rein, raus, fall) in Faelle)
        {
            var bekommen = Bridge.Zwillingspfade(rein).ToArray();
            // The comparison is ordinal and positional, so twins must come back in the listed
            // order and with the same spelling and case as the expected paths; a reordered but
            // otherwise correct result counts as a failure.
            bool gut = bekommen.Length == raus.Length
                && !bekommen.Where((t, i) => !t.Equals(raus[i], StringComparison.Ordinal)).Any();
            if (!gut) schlecht++;

            aus.AppendLine((gut ? "ok    " : "FEHLER") + "  " + fall);
            aus.AppendLine("          rein:     " + rein);
            aus.AppendLine("          erwartet: " + (raus.Length == 0 ? "(nichts)" : string.Join(" | ", raus)));
            // The actual result is printed only on failure to keep the passing report short.
            if (!gut)
                aus.AppendLine("          bekommen: " + (bekommen.Length == 0 ? "(nichts)" : string.Join(" | ", bekommen)));
            aus.AppendLine();
        }

        // Failures from the folder search are added to the same counter, so one exit code covers
        // both parts.
        schlecht += Ordnersuche(aus);

        aus.AppendLine();
        aus.AppendLine(schlecht == 0
            ? "Bestanden: Der Zwillingsordner wird richtig gebildet, und ein Bus unter fremdem Ordnernamen wird gefunden - aber nur, wenn er eindeutig ist."
            : $"DURCHGEFALLEN: {schlecht} Faelle stimmen nicht.");

        // The report is best effort; a write failure is ignored and only the return value reports
        // the result.
        try { File.WriteAllText(datei, aus.ToString()); } catch { }
        // Any positive count maps to 1, so callers see pass or fail, not the number of failed
        // cases.
        return schlecht == 0 ? 0 : 1;
    }

    /// <summary>
    /// Der Rueckweg: derselbe Dateiname in einem anderen Ordner wird gefunden. Liegt er in
    /// mehreren Ordnern, werden alle gemeldet - gewaehlt wird keiner.
    /// </summary>
    private static int Ordnersuche(StringBuilder aus)
    {
        int schlecht = 0;
        aus.AppendLine();
        aus.AppendLine("Derselbe Dateiname in einem anderen Ordner");
        // A fresh random folder under the temp path per run, so leftovers from an aborted earlier
        // run cannot add extra matches to the same-file-name search.
        string wurzel = Path.Combine(Path.GetTempPath(), "bmp-ordnerprobe-" + Guid.NewGuid().ToString("N")[..8]);

        void Pruefe(bool ok, string was)
        {
            if (!ok) schlecht++;
            aus.AppendLine((ok ? "ok    " : "FEHLER") + "  " + was);
        }

        void Bus(string ordner, string datei)
        {
            string dir = Path.Combine(wurzel, "Vehicles", ordner);
            Directory.CreateDirectory(dir);
            // File content is irrelevant; only the existence of the name is searched for.
            File.WriteAllText(Path.Combine(dir, datei), "x");
        }

        try
        {
            // Derselbe Bus, anderer Ordnername
            Bus("Citybus 530 Facelift by Kajosoft", "01a_o530k_e3_2_d3.bus");
            // Ein fremder Ordner und zwei Ordner mit demselben Dateinamen
            Bus("MAN_NL_NG", "MAN_EN92_main.bus");
            // Two folders hold the same file name to check that an ambiguous match is reported in
            // full and never resolved to one of them.
            Bus("Doppelt A", "zweimal.bus");
            Bus("Doppelt B", "zweimal.bus");

            var treffer = Bridge.AndereOrdnerMitDieserDatei(wurzel, @"Vehicles\Citybus 530 by Kajosoft\01a_o530k_e3_2_d3.bus");
            // Exactly one hit is required; a second hit here would mean the search also returns
            // the twin from the requested folder name.
            Pruefe(treffer.Count == 1 && treffer[0] == @"Vehicles\Citybus 530 Facelift by Kajosoft\01a_o530k_e3_2_d3.bus",
                "anderer Ordnername, gleicher Dateiname - gefunden");

            // Der eigene Ordner kommt nie vor
            Pruefe(Bridge.AndereOrdnerMitDieserDatei(wurzel, @"Vehicles\MAN_NL_NG\MAN_EN92_main.bus").Count == 0,
                "der eigene Ordner wird uebersprungen");

            // Geteilter Dateiname in zwei Ordnern: beide melden, keiner wird gewaehlt
            Pruefe(Bridge.AndereOrdnerMitDieserDatei(wurzel, @"Vehicles\Irgendwo\zweimal.bus").Count == 2,
                "zweimal vorhanden - beide gemeldet, keiner gewaehlt");

            Pruefe(Bridge.AndereOrdnerMitDieserDatei(wurzel, @"Vehicles\Fremd\gibtsnicht.bus").Count == 0,
                "gibt es nirgends - nichts gefunden");

            // Kein Vehicles-Ordner im Verzeichnis - kein Absturz
            Pruefe(Bridge.AndereOrdnerMitDieserDatei(Path.Combine(wurzel, "gibtsnicht"), @"Vehicles\X\y.bus").Count == 0,
                "kein Vehicles-Ordner - keine Ausnahme, leere Liste");
        }
        catch (Exception ex)
        {
            // An exception anywhere in the probe counts as one failure, and the cases not yet run
            // are not reported.
            schlecht++;
            aus.AppendLine("FEHLER  Die Probe selbst ist ausgestiegen: " + ex.Message);
        }
        finally
        {
            // Cleanup failure is swallowed so it cannot turn a passed probe into a crash; an
            // undeleted temp folder only leaves files behind.
            try { Directory.Delete(wurzel, recursive: true); } catch { }
        }
        return schlecht;
    }
}
