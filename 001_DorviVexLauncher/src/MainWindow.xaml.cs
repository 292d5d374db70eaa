using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using DorviVex.Launcher.Services;
using DorviVex.Launcher.Views;

namespace DorviVex.Launcher;

/// <summary>
/// Das Hauptfenster: links die Seitenleiste, oben der Kopf mit Event-Banner, rechts die Seite.
/// Jede Seite wird beim ersten Aufruf gebaut und danach behalten, damit der eingebettete
/// Client und halb ausgefüllte Formulare beim Wechseln bleiben.
/// </summary>
public partial class MainWindow : Window
{
    private readonly Dictionary<string, object> _seiten = new();
    private CompanyFenster? _company;
    private CompanySeite? _companySeite;

    public MainWindow()
    {
        InitializeComponent();
        TxtFassung.Text = LauncherUpdater.AktuelleFassung;
        ReiterRedaktion.Visibility = Zustand.Aktuell.DarfRedigieren ? Visibility.Visible : Visibility.Collapsed;
        Zustand.Aktuell.PropertyChanged += ZustandGeaendert;
        Fensterplatz.Anwenden(this);
        Loaded += async (_, _) =>
        {
            Wechseln(Zustand.Aktuell.Startreiter.Length > 0 ? Zustand.Aktuell.Startreiter : "start");
            try { await Zustand.Aktuell.AktualisierenAsync(); }
            catch (Exception ex) { Protokoll.Fehler("Beiträge holen", ex); }
            // null heisst: nicht erreicht, das Banner bleibt wie es ist
            var events = await EventBanner.HolenAsync();
            if (events != null) ProbeEvents(events);
            await BetreiberPruefenAsync();
            await NordPruefenAsync();
        };
        Closing += (_, _) => Fensterplatz.Merken(this);
        Closed += (_, _) =>
        {
            Zustand.Aktuell.PropertyChanged -= ZustandGeaendert;
            _company?.Close();
            MultiplayerSeite.Beenden();
        };
    }

    /// <summary>Zeigt die Seite mit diesem Namen (wie im Tag ihres Reiters, auch --seite);
    /// "company" öffnet das Company-Fenster, ein unbekannter Name die Startseite.</summary>
    public void Wechseln(string seite)
    {
        var name = (seite ?? "").Trim().ToLowerInvariant();
        if (name == "company") { CompanyOeffnen(); return; }
        if (!_seiten.TryGetValue(name, out var inhalt))
        {
            inhalt = Bauen(name);
            if (inhalt is StartSeite && name != "start") name = "start";
            _seiten[name] = inhalt;
        }
        Inhalt.Content = inhalt;
        var reiter = Reiter().FirstOrDefault(r => (string)r.Tag == name);
        // Der Download-Reiter traegt neben dem Namen die Marke "Neu"
        TxtSeite.Text = reiter?.Content switch
        {
            string t => t,
            Panel p => p.Children.OfType<TextBlock>().First().Text,
            _ => "",
        };
        if (reiter != null && reiter.IsChecked != true) reiter.IsChecked = true;
        if (reiter?.Parent == Untermenue) UntermenueZeigen(true);
    }

    private static object Bauen(string name) => name switch
    {
        "news" => new BeitragsSeite("news"),
        "patreon" => new BeitragsSeite("patreon"),
        "download" => new DownloadSeite(),
        "singleplayer" => new SingleplayerSeite(),
        "multiplayer" => new MultiplayerSeite(),
        "verabredungen" => new VerabredungenSeite(),
        "leitstelle" => new LeitstelleSeite(),
        "testing" => new TestingSeite(),
        "redaktion" => new RedaktionsSeite(),
        "optionen" => new OptionenSeite(),
        "fehler" => new FehlerSeite(),
        "support" => new SupportSeite(),
        "einstellungen" => new EinstellungenSeite(),
        "ueber" => new UeberSeite(),
        _ => new StartSeite(),
    };

    /// <summary>Company läuft im eigenen Fenster; eine Kachel öffnet ihren Bereich der Company-Seite darin.</summary>
    private void CompanyOeffnen()
    {
        if (_company != null) { _company.Activate(); return; }
        _company = new CompanyFenster { Owner = this };
        _company.OnKachel += kachel =>
        {
            if (_companySeite == null) { _companySeite = new CompanySeite(); _companySeite.AlsProgramm(true); }
            _companySeite.Bereich(kachel);
            _company.InhaltSetzen(_companySeite);
        };
        _company.OnBeigetreten += async () => await BetreiberPruefenAsync();
        _company.Closed += (_, _) => { _company = null; _companySeite = null; };
        _company.Show();
        _company.Laden();
    }

    private IEnumerable<RadioButton> Reiter() =>
        Leiste.Children.OfType<RadioButton>()
            .Concat(Untermenue.Children.OfType<RadioButton>())
            .Concat(LeisteUnten.Children.OfType<RadioButton>());

    private void ReiterGewaehlt(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton r && r.Tag is string name) Wechseln(name);
        // Company ist ein Fenster, kein Inhalt: der Reiter springt auf die gezeigte Seite zurück
        if (sender is RadioButton c && (string)c.Tag == "company") c.IsChecked = false;
    }

    private void SpielenUmschalten(object sender, RoutedEventArgs e) => UntermenueZeigen(KnopfSpielen.IsChecked == true);

    private void UntermenueZeigen(bool an)
    {
        KnopfSpielen.IsChecked = an;
        Untermenue.Visibility = an ? Visibility.Visible : Visibility.Collapsed;
    }

    private void FarbenUmschalten(object sender, RoutedEventArgs e) => Farben.Umschalten();

    private void SpracheUmschalten(object sender, RoutedEventArgs e) => Sprache.Umschalten();

    private void ZustandGeaendert(object? sender, PropertyChangedEventArgs e) =>
        Dispatcher.Invoke(() => ReiterRedaktion.Visibility = Zustand.Aktuell.DarfRedigieren ? Visibility.Visible : Visibility.Collapsed);

    /// <summary>Die Leitstelle steht nur Mitgliedern eines Betriebs offen.</summary>
    private async Task BetreiberPruefenAsync()
    {
        try
        {
            var s = await CompanyClient.StandAsync();
            ReiterLeitstelle.Visibility = s?.Betrieb != null ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex) { Protokoll.Fehler("Betrieb pruefen", ex); }
    }

    /// <summary>"Neu" am Download-Reiter, solange der Server einen anderen Bremen-Nord-Stand hat als den eingebauten.</summary>
    private async Task NordPruefenAsync()
    {
        var a = await Erweiterung.AuskunftAsync(Zustand.Aktuell.Konto?.Sitzung ?? "");
        var gemerkt = JalbeRo.Settings.Get("nord_stand", "");
        MarkeNord.Visibility = a is { vorhanden: true, erlaubt: true } && a.stand != gemerkt ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Merkt den eingebauten Stand von Bremen-Nord; die Marke am Download-Reiter verschwindet.</summary>
    public void NordStandMerken(string stand)
    {
        JalbeRo.Settings.Save(new Dictionary<string, string> { ["nord_stand"] = stand ?? "" });
        MarkeNord.Visibility = Visibility.Collapsed;
    }

    /// <summary>Zeigt die laufenden Events im Kopf; keine laufenden blenden das Banner aus.</summary>
    public void ProbeEvents(List<EventBanner.Event> events)
    {
        TxtEventBanner.Text = EventBanner.Text(events, DateTimeOffset.Now);
        EventBannerRahmen.Visibility = TxtEventBanner.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Die Leiste ohne Server: mit Leitstelle (Betreiber) und/oder aufgeklapptem Untermenü.</summary>
    internal void ProbeLeiste(bool betreiber, bool untermenue)
    {
        ReiterLeitstelle.Visibility = betreiber ? Visibility.Visible : Visibility.Collapsed;
        UntermenueZeigen(untermenue);
    }

    /// <summary>Zeigt eine fertig gebaute Seite, ohne die Leiste anzufassen.</summary>
    internal void ProbeInhalt(object seite) => Inhalt.Content = seite;
}
