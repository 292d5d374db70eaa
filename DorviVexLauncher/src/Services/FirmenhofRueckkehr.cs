/*
 * Watches for the game process to end, then offers the player, car by car, to park returned
 * vehicles personally. Starten installs a three-second dispatcher timer. Each TaktAsync tick
 * compares the current process state with the previous one, and a running-to-stopped transition
 * opens a 15-minute window in which the service is queried at most every 30 seconds. Once the
 * service reports waiting cars, the window closes and FragenAsync shows a modal dialog for each
 * car in turn. Each answer either lets the service park the car, writes a file for a running depot
 * program, or starts that program with the car.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace DorviVex.Launcher.Services;

/// <summary>
/// Holt den Spieler vom Fahrdienst zurück und bietet ihm an, den Wagen selbst
/// zum Stellplatz auf dem Betriebshof zu bringen.
///
/// Die Meldung kommt erst, wenn OMSI beendet wurde. Dann gibt es 15 Minuten lang
/// alle 30 Sekunden eine Nachfrage beim Dienst, bis wartende Wagen gemeldet werden.
///
/// Antwortet der Spieler „ja", wird der Wagen dem laufenden Firmenhof über eine
/// Datei gemeldet oder der Firmenhof mit diesem Wagen gestartet.
/// </summary>
public static class FirmenhofRueckkehr
{
    /// <summary>
    /// Shared tick state: _lief is the process state from the previous tick, _fragt blocks
    /// overlapping queries, and the two UTC times bound the query window and the next allowed
    /// query.
    /// </summary>
    private static DispatcherTimer? _uhr;
    private static bool _lief;
    private static bool _fragt;
    private static DateTime _nachfragenBis = DateTime.MinValue;
    private static DateTime _naechsteFrage = DateTime.MinValue;

    private const int NachfragenMinuten = 15;
    /// <summary>
    /// Used as dialog owner; replaced on every Starten call, even when the timer already exists.
    /// </summary>
    private static Window? _eltern;

    /// <summary>
    /// Subfolder of the user's roaming application data, created on demand before the file is
    /// written.
    /// </summary>
    private static string Ordner => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "JalbeRo");

    /// <summary>Muss beim Start des Launchers einmal aufgerufen werden.</summary>
    public static void Starten(Window eltern)
    {
        _eltern = eltern;
        // Later calls only update the owner, so at most one timer is ever created.
        if (_uhr != null) return;
        // Taking the current state here means a game already running at launch still produces the
        // transition when it closes.
        _lief = SpielLaeuft();
        _uhr = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _uhr.Tick += async (_, _) => await TaktAsync();
        _uhr.Start();
    }

    internal static string AbstellenDatei => Path.Combine(Ordner, "firmenhof-abstellen.json");

    /// <summary>
    /// Returns true if any process with one of the listed names exists; an exception while
    /// enumerating counts as not running.
    /// </summary>
    private static bool SpielLaeuft()
    {
        try
        {
            foreach (var name in new[] { "Omsi", "openomsi", "neoomsi" })
                if (Process.GetProcessesByName(name).Length > 0) return true;
        }
        catch { }
        return false;
    }

    private static async Task TaktAsync()
    {
        var jetzt = SpielLaeuft();
        var jetztUtc = DateTime.UtcNow;

        // Example: the game closes at 12:00, so the window runs until 12:15, and setting
        // _naechsteFrage to now lets the first query happen on this same tick.
        if (_lief && !jetzt)
        {
            // OMSI ist zu: der Dienst ist beendet.
            _nachfragenBis = jetztUtc.AddMinutes(NachfragenMinuten);
            _naechsteFrage = jetztUtc;
            Protokoll.Schreiben(
                $"Rückkehr: OMSI ist zu - frage den Dienst {NachfragenMinuten} min lang nach wartenden Wagen");
        }
        // A restarted game cancels any open window.
        if (jetzt) _nachfragenBis = DateTime.MinValue;
        _lief = jetzt;

        // DateTime.MinValue means no window, so outside one every tick ends here.
        if (jetztUtc >= _nachfragenBis) return;
        if (jetztUtc < _naechsteFrage) return;
        // The timer keeps ticking while the service is awaited and while a dialog is open, so
        // _fragt stops a second query from starting; without login the tick is skipped but the
        // window stays open.
        if (_fragt || !CompanyClient.Angemeldet) return;

        // Set before awaiting, so the next query comes 30 seconds after this one starts; with
        // three-second ticks the real gap can be up to three seconds longer.
        _naechsteFrage = jetztUtc.AddSeconds(30);
        _fragt = true;
        // A failure is only logged and leaves the window open for the next attempt; finally clears
        // _fragt in every case.
        try
        {
            var antwort = await CompanyClient.HofZurueckAsync();
            // A null or empty answer keeps the window open so the service is asked again.
            if (antwort == null || antwort.Wagen.Count == 0) return;
            // Found cars end the window; each dialog is awaited before the next one is shown.
            _nachfragenBis = DateTime.MinValue;
            foreach (var w in antwort.Wagen)
                await FragenAsync(w, antwort.Xp);
        }
        catch (Exception ex) { Protokoll.Fehler("Rückkehr vom Dienst", ex); }
        finally { _fragt = false; }
    }

    /// <summary>
    /// Zeigt die Nachfrage zu einem wartenden Wagen.
    /// </summary>
    private static async Task FragenAsync(CompanyClient.ZurueckWagen w, long xp)
    {
        var stapel = new StackPanel { Margin = new Thickness(22) };
        stapel.Children.Add(new TextBlock
        {
            Text = Sprache.T("Bus zum Stellplatz bringen?"),
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Foreground = Pinsel("Fg", Brushes.White),
            Margin = new Thickness(0, 0, 0, 10),
        });
        // Without a line name, the text refers to the duty in general instead of line and run.
        var linie = w.Linie.Length > 0 ? Sprache.T("Linie {0}, Kurs {1}", w.Linie, w.Umlauf) : Sprache.T("dein Dienst");
        var erklaerung = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            Foreground = Pinsel("Fg", Brushes.White),
            Text = Sprache.T("Wagen {0} ist nach {1} zurück und steht an der Einfahrt des Betriebshofs.", w.Wagen, linie)
                + "\n\n" + (w.Platz > 0
                    ? Sprache.T("Bringst du ihn selbst auf seinen Stellplatz P{0}, bekommst du {1} XP. Sonst stellt der Betrieb ihn auf einen freien passenden Platz.", w.Platz, xp)
                    : Sprache.T("Bringst du ihn selbst auf einen freien Stellplatz, bekommst du {0} XP. Sonst stellt der Betrieb ihn auf einen freien passenden Platz.", xp)),
        };
        stapel.Children.Add(erklaerung);

        var schalter = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 20, 0, 0),
        };
        var nein = new Button { Content = Sprache.T("Nein, automatisch abstellen"), Padding = new Thickness(14, 8, 14, 8), Margin = new Thickness(0, 0, 10, 0) };
        var ja = new Button { Content = Sprache.T("Ja, Company öffnen"), Padding = new Thickness(14, 8, 14, 8) };
        // Styles are applied only when the application resources contain them.
        if (Application.Current.Resources["CoKnopf"] is Style st) nein.Style = st;
        if (Application.Current.Resources["CoKnopfAkzent"] is Style sa) ja.Style = sa;
        schalter.Children.Add(nein);
        schalter.Children.Add(ja);
        stapel.Children.Add(schalter);

        // Owned by and centered on the launcher only while it is visible; otherwise centered on
        // the screen.
        var fenster = new Window
        {
            Title = "JalbeRo: Company",
            Content = stapel,
            SizeToContent = SizeToContent.Height,
            Width = 460,
            ResizeMode = ResizeMode.NoResize,
            Background = Pinsel("Card", new SolidColorBrush(Color.FromRgb(28, 32, 40))),
            WindowStartupLocation = _eltern != null && _eltern.IsVisible
                ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            Owner = _eltern != null && _eltern.IsVisible ? _eltern : null,
            Topmost = true,
        };
        // Stays empty if the dialog is closed without a button, which leads to no action at all.
        string wahl = "";
        ja.Click += (_, _) => { wahl = "ja"; fenster.Close(); };
        nein.Click += (_, _) => { wahl = "nein"; fenster.Close(); };
        fenster.ShowDialog();
        Protokoll.Schreiben($"Rückkehr: Wagen {w.Wagen} - Antwort \"{wahl}\"");

        if (wahl == "nein")
        {
            var antwort = await CompanyClient.HofZurueckAutoAsync(w.Wagen);
            if (!antwort.Ok) Protokoll.Schreiben("Rückkehr: automatisch abstellen fehlgeschlagen - " + antwort.Fehler);
            return;
        }
        if (wahl != "ja") return;

        // A running depot program is told through the file, rewritten for each car with the car
        // and the UTC time in round-trip format; a write error is only logged before the program
        // is brought forward.
        if (FirmaStart.Laeuft)
        {
            try
            {
                Directory.CreateDirectory(Ordner);
                File.WriteAllText(AbstellenDatei, JsonSerializer.Serialize(
                    new { Wagen = w.Wagen, Zeit = DateTime.UtcNow.ToString("o", System.Globalization.CultureInfo.InvariantCulture) }));
            }
            catch (Exception ex) { Protokoll.Fehler("Rückkehr: Datei für den Firmenhof", ex); }
            FirmaStart.NachVorn();
            return;
        }
        // Progress reports are discarded; on a false first element the second element is logged as
        // the reason.
        var christimas = await FirmaStart.StartenAsync(new Progress<(string, double)>(_ => { }), w.Wagen);
        if (!christimas.Item1) Protokoll.Schreiben("Rückkehr: Firmenhof nicht gestartet - " + christimas.Item2);
    }

    /// <summary>
    /// Falls back to the given brush when the key is missing or holds no brush.
    /// </summary>
    private static Brush Pinsel(string schluessel, Brush sonst)
        => Application.Current.Resources[schluessel] as Brush ?? sonst;
}
