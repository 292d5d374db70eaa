/*
 * Runs a console self-test of Absturzwache. It calls Haengen twice, passes German, English,
 * unknown-language and empty fault reports to ProbeWesentliches and checks the results by
 * substring. It then writes the "checked up to here" mark and reads it back, and restores the
 * previous mark in a finally block. Every check goes through the local Pruefe function, which
 * prints ok or FEHLER and counts failures, and the method returns 0 when none failed and 1
 * otherwise.
 */
using System;
using System.Linq;

using JalbeRo;

namespace DorviVex.Launcher.Services;

/// <summary>
/// Die Probe für die Absturzwache: Aufspannen, Zusammenfassen einer
/// Windows-Fehlermeldung (deutsch und englisch) und die Marke
/// "bis hierhin nachgesehen". Dass dabei keine Ausnahme fliegt, gehört zur Probe.
/// </summary>
public static class WacheProbe
{
    /// <summary>
    /// The German sample includes timestamps and process lines; the checks below look only for the
    /// module name, the exception code and the "Fehleroffset" label in the summary.
    /// </summary>
    private const string Deutsch =
        "Name der fehlerhaften Anwendung: DorviVexLauncher.exe, Version: 1.0.202.0, Zeitstempel: 0x68c1a2b3\r\n" +
        "Name des fehlerhaften Moduls: coreclr.dll, Version: 8.0.1123.42427, Zeitstempel: 0x65409a1f\r\n" +
        "Ausnahmecode: 0xc0000005\r\n" +
        "Fehleroffset: 0x001f2a4c\r\n" +
        "ID des fehlerhaften Prozesses: 0x1a2c\r\n" +
        "Pfad der fehlerhaften Anwendung: C:\\Program Files\\DorviVexLauncher.exe\r\n";

    /// <summary>
    /// The English sample has no timestamps or process lines; only the module name and the
    /// exception code are checked.
    /// </summary>
    private const string Englisch =
        "Faulting application name: DorviVexLauncher.exe, version: 1.0.202.0\r\n" +
        "Faulting module name: KERNELBASE.dll, version: 10.0.26200.1\r\n" +
        "Exception code: 0xe0434352\r\n" +
        "Fault offset: 0x0005f20c\r\n";

    public static int Laufen()
    {
        int fehler = 0;
        // Pruefe captures fehler, so each failed check raises the count by one and decides the
        // exit code.
        void Pruefe(bool gut, string text)
        { if (!gut) fehler++; Console.WriteLine((gut ? "  ok      " : "  FEHLER  ") + text); }

        Console.WriteLine("Absturzwache");
        Console.WriteLine();

        // ---------- das Aufspannen
        Console.WriteLine("Aufspannen");
        try
        {
            Absturzwache.Haengen();
            // The second call only has to not throw; nothing else about repeated registration is
            // checked.
            Absturzwache.Haengen();   // zweimal
            Pruefe(true, "zweimal aufspannen geht ohne Ausnahme");
        }
        catch (Exception ex) { Pruefe(false, "Aufspannen wirft " + ex.GetType().Name + ": " + ex.Message); }

        // ---------- das Zusammenfassen: aus einer Windows-Meldung bleibt nur das
        // Wesentliche übrig, deutsch und englisch.
        Console.WriteLine();
        Console.WriteLine("Was aus einer Windows-Meldung übrig bleibt");

        string de = Absturzwache.ProbeWesentliches(Deutsch);
        Console.WriteLine(de);
        Pruefe(de.Contains("coreclr.dll"),     "deutsch: das fehlerhafte MODUL steht drin");
        Pruefe(de.Contains("0xc0000005"),      "deutsch: der Ausnahmecode steht drin");
        Pruefe(de.Contains("Fehleroffset"),    "deutsch: der Versatz steht drin");
        // This passes on any non-blank summary, whatever its content.
        Pruefe(de.Trim().Length > 0,           "deutsch: überhaupt etwas (der Fehler von damals)");

        string en = Absturzwache.ProbeWesentliches(Englisch);
        Console.WriteLine(en);
        Pruefe(en.Contains("KERNELBASE.dll"),  "englisch: das fehlerhafte Modul steht drin");
        Pruefe(en.Contains("0xe0434352"),      "englisch: der Ausnahmecode steht drin");

        // Eine unbekannte Sprache darf nicht leer herauskommen.
        Pruefe(Absturzwache.ProbeWesentliches("Nazwa aplikacji: Launcher.exe\r\nKod: 0x1\r\n").Trim().Length > 0,
               "unbekannte Sprache: nicht leer, sondern roh");

        // Und was nichts findet, findet trotzdem ohne Ausnahme.
        try { Absturzwache.ProbeWesentliches(""); Pruefe(true, "leere Meldung ohne Ausnahme"); }
        catch (Exception ex) { Pruefe(false, "leere Meldung wirft " + ex.GetType().Name); }

        // ---------- die Marke
        Console.WriteLine();
        Console.WriteLine("Die Marke \"bis hierhin nachgesehen\"");

        // The current mark is read before anything is written so that the finally block can put it
        // back; a default DateTime means no mark existed.
        var vorher = Absturzwache.ProbeMarkeLesen();
        try {
            var jetzt = DateTime.Now;
            Absturzwache.ProbeMarkeSchreiben(jetzt);
            var zurueck = Absturzwache.ProbeMarkeLesen();
            // Passes when the read-back time is within one second of the written one; for example,
            // writing 12:00:00.4 and reading 12:00:00 gives 0.4 seconds, which passes.
            Pruefe(Math.Abs((zurueck - jetzt).TotalSeconds) < 1,
                   $"geschrieben {jetzt:HH:mm:ss}, gelesen {zurueck:HH:mm:ss}");
        } finally {
            // Die echte, die vorher da war, ist wieder da – oder keine, wenn noch
            // keine war.
            if (vorher == default) Absturzwache.ProbeMarkeLoeschen();
            else Absturzwache.ProbeMarkeSchreiben(vorher);
        }
        // This exact equality only holds if writing and reading vorher returns the same DateTime,
        // or if the deleted mark reads back as default.
        Pruefe(Absturzwache.ProbeMarkeLesen() == vorher, "und hinterher steht wieder die echte da");

        Console.WriteLine();
        Console.WriteLine(fehler == 0 ? "Bestanden." : $"{fehler} FEHLER");
        return fehler == 0 ? 0 : 1;
    }
}
