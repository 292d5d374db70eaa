/*
 * Builds each launcher page once from a fixed table of labels and constructors and writes an ok or
 * error line per page into a report. Laufen prints the report to the console, also saves it when a
 * file path is given, and returns 0 when every page builds and 1 otherwise.
 */
using System;
using System.IO;
using System.Runtime.Versioning;
using System.Text;
using DorviVex.Launcher.Views;

namespace DorviVex.Launcher.Services;

/// <summary>
/// Baut jede Seite des Launchers einmal auf und meldet, welche sich nicht oeffnen laesst.
/// </summary>
public static class SeitenProbe
{
    /// <summary>
    /// Each entry pairs the report label with a factory, so a page is only constructed when Laufen
    /// calls it; the label "JalbeRo" builds MultiplayerSeite.
    /// </summary>
    internal static (string Name, Func<object> Bauen)[] Liste() =>
    [
        ("Start", () => new StartSeite()),
        ("News", () => new BeitragsSeite("alle")),
        ("Download", () => new DownloadSeite()),
        ("Singleplayer", () => new SingleplayerSeite()),
        ("JalbeRo", () => new MultiplayerSeite()),
        ("Verabredungen", () => new VerabredungenSeite()),
        ("Company", () => new CompanySeite()),
        ("Leitstelle", () => new LeitstelleSeite()),
        ("Testing", () => new TestingSeite()),
        ("Redaktion", () => new RedaktionsSeite()),
        ("Optionen", () => new OptionenSeite()),
        ("Fehler melden", () => new FehlerSeite()),
        ("Support", () => new SupportSeite()),
        ("Einstellungen", () => new EinstellungenSeite()),
        ("Ueber", () => new UeberSeite()),
    ];

    public static int Laufen(string datei)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Seiten des Launchers - laesst sich jede aufbauen?");
        sb.AppendLine();

        var liste = Liste();
        var kaputt = 0;
        foreach (var (name, bauen) in liste)
        {
            try
            {
                // A page whose constructor throws counts as broken, and the loop moves on, so one
                // failure does not hide the rest.
                var seite = bauen();
                sb.AppendLine($"  ok      {name}");
                (seite as IDisposable)?.Dispose();
            }
            catch (Exception ex)
            {
                kaputt++;
                sb.AppendLine($"  FEHLER  {name}: {ex.GetType().Name} - {ex.Message}");
                // Walks the whole chain of inner exceptions, one indented line each, so the
                // innermost cause is reported too.
                for (var inner = ex.InnerException; inner is not null; inner = inner.InnerException)
                    sb.AppendLine($"          darunter: {inner.GetType().Name} - {inner.Message}");
            }
        }

        sb.AppendLine();
        sb.AppendLine($"Geprueft {liste.Length}, davon kaputt {kaputt}");
        sb.AppendLine(kaputt == 0
            ? "Bestanden: Jede Seite laesst sich aufbauen."
            : "DURCHGEFALLEN - siehe oben.");

        // An empty path skips the file, and a failed write is swallowed so the console output and
        // exit code still follow.
        try { if (datei.Length > 0) File.WriteAllText(datei, sb.ToString()); } catch { }
        Console.Write(sb.ToString());
        return kaputt == 0 ? 0 : 1;
    }
}
