using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorviVex.Launcher.Services;
using DorviVex.Launcher.Views;

namespace DorviVex.Launcher;

/// <summary>
/// Das Hauptfenster: links die Seitenleiste, oben der Kopf mit Event-Banner, rechts die Seite.
/// Jede Seite wird beim ersten Aufruf gebaut und danach behalten, damit der eingebettete
/// Client und halb ausgefüllte Formulare beim Wechseln bleiben; nur die Leitstelle kommt je Besuch neu.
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
        JalbeRo.Hosting.Angemeldet += KontoAngemeldet;
        Terminwache.Geaendert += ErinnerungPruefen;
        PatreonZeigen();
        FlaggeSprache.Content = Flagge.Bauen(Sprache.Aktuell.Lang);
        JalbeRo.Loc.Changed += SpracheGewechselt;
        Fensterplatz.Anwenden(this);
        // Der einzeln gestartete Client holt den laufenden Launcher nach vorn und hinterlässt die Seite
        Activated += (_, _) =>
        {
            var wunsch = Zustand.SeitenwunschNehmen();
            if (wunsch.Length > 0) Wechseln(wunsch);
        };
        Loaded += async (_, _) =>
        {
            Wechseln(Zustand.Aktuell.Startreiter.Length > 0 ? Zustand.Aktuell.Startreiter : "start");
            // Still mit der gemerkten Anmeldung; steht sie, meldet Hosting.Angemeldet den Rest
            try { await JalbeRo.Hosting.StilleAnmeldungAsync(); }
            catch (Exception ex) { Protokoll.Fehler("Stille Anmeldung", ex); }
            try { await Zustand.Aktuell.AktualisierenAsync(); }
            catch (Exception ex) { Protokoll.Fehler("Beiträge holen", ex); }
            // null heisst: nicht erreicht, das Banner bleibt wie es ist
            var events = await EventBanner.HolenAsync();
            if (events != null) ProbeEvents(events);
            await BetreiberPruefenAsync();
            await NordPruefenAsync();
            await PatreonAuffrischenAsync();
            await UpdatePruefenAsync();
        };
        Closing += (_, _) => Fensterplatz.Merken(this);
        Closed += (_, _) =>
        {
            Zustand.Aktuell.PropertyChanged -= ZustandGeaendert;
            JalbeRo.Hosting.Angemeldet -= KontoAngemeldet;
            Terminwache.Geaendert -= ErinnerungPruefen;
            JalbeRo.Loc.Changed -= SpracheGewechselt;
            _company?.Close();
            MultiplayerSeite.Beenden();
        };
    }

    /// <summary>Zeigt die Seite mit diesem Namen (wie im Tag ihres Reiters, auch --seite);
    /// "company" öffnet das Company-Fenster, ein unbekannter Name die Startseite.</summary>
    public void Wechseln(string seite)
    {
        var name = (seite ?? "").Trim().ToLowerInvariant();
        // Der Client nennt seine Seite "mp" (--seite mp, launcher_seite_wunsch)
        if (name == "mp") name = "multiplayer";
        if (name == "company")
        {
            // Wer einem Betrieb angehört, bekommt den Firmenhof; mit Umschalttaste gleich das Company-Fenster
            if (FirmaStart.Moeglich() && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            {
                Inhalt.Content = FirmaStart.Ansicht(CompanyOeffnen);
                TxtSeite.Text = Titel(name);
            }
            else CompanyOeffnen();
            return;
        }
        // Die Leitstelle gibt ihren Browser beim Verlassen frei: jeder Besuch bekommt eine neue Seite
        if (name == "leitstelle") _seiten.Remove(name);
        if (!_seiten.TryGetValue(name, out var inhalt))
        {
            inhalt = Bauen(name);
            if (inhalt is StartSeite && name != "start") name = "start";
            _seiten[name] = inhalt;
        }
        Inhalt.Content = inhalt;
        var reiter = Reiter().FirstOrDefault(r => (string)r.Tag == name);
        TxtSeite.Text = Titel(name);
        if (reiter != null && reiter.IsChecked != true) reiter.IsChecked = true;
        if (reiter?.Parent == Untermenue) UntermenueZeigen(true);
    }

    /// <summary>Der Seitentitel: der Text ihres Reiters in der gewählten Sprache.</summary>
    private string Titel(string name) => Reiter().FirstOrDefault(r => (string)r.Tag == name)?.Content switch
    {
        string t => Sprache.T(t),
        // Der Download-Reiter traegt neben dem Namen die Marke "Neu"
        Panel p => Sprache.T(p.Children.OfType<TextBlock>().First().Text),
        _ => "",
    };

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

    /// <summary>Nach dem Sprachwechsel: Flagge, Patreon-Knopf und Seitentitel neu; die behaltenen Seiten werden
    /// neu gebaut, die gezeigte gleich (die Multiplayer-Seite mit dem Client zieht selbst nach).</summary>
    private void SpracheGewechselt()
    {
        FlaggeSprache.Content = Flagge.Bauen(Sprache.Aktuell.Lang);
        PatreonZeigen();
        PraesenzZeigen();
        var gezeigt = _seiten.FirstOrDefault(s => s.Value == Inhalt.Content).Key;
        foreach (var name in _seiten.Keys.Where(n => n != "multiplayer").ToList()) _seiten.Remove(name);
        if (gezeigt != null) Wechseln(gezeigt);
        // sonst steht die Firmenhof-Ansicht von Company da
        else if (Inhalt.Content != null) TxtSeite.Text = Titel("company");
    }

    private void ZustandGeaendert(object? sender, PropertyChangedEventArgs e) =>
        Dispatcher.Invoke(() => ReiterRedaktion.Visibility = Zustand.Aktuell.DarfRedigieren ? Visibility.Visible : Visibility.Collapsed);

    /// <summary>Eine Anmeldung steht (still beim Start oder im Client): was am Konto hängt, neu prüfen,
    /// dann das Tagesziel zeigen, wenn es fällig ist.</summary>
    private void KontoAngemeldet() => Dispatcher.InvokeAsync(async () =>
    {
        try
        {
            _company?.Laden();
            Terminwache.Starten();
            await BetreiberPruefenAsync();
            await NordPruefenAsync();
            if (await ZielFenster.ZeigenWennFaelligAsync(this)) Wechseln("singleplayer");
        }
        catch (Exception ex) { Protokoll.Fehler("Nach der Anmeldung", ex); }
    });

    /// <summary>Steht eine Verabredung an, die noch nicht weggelegt ist: einmal erinnern.</summary>
    private void ErinnerungPruefen() => Dispatcher.InvokeAsync(() =>
    {
        if (Terminwache.Erinnerung() is not { } t) return;
        Terminwache.Weglegen(t.Id);
        if (MeldungsFenster.Frage(this, Sprache.T("Verabredung"), Sprache.T("„{0}“ beginnt um {1}.", t.Titel, t.Ortszeit.ToString("HH:mm")),
                Sprache.T("Zu den Verabredungen"), Sprache.T("Später")))
            VerabredungenFenster.Zeigen(this);
    });

    /// <summary>Oben rechts: das Patreon-Konto, sonst die Anmeldung (Unterstützer prüft allein der Server).</summary>
    private void PatreonZeigen()
    {
        var konto = Zustand.Aktuell.Konto;
        TxtPatreon.Text = konto?.Name ?? "";
        KnopfPatreon.Content = konto == null ? Sprache.T("Mit Patreon anmelden") : Sprache.T("Abmelden");
    }

    private async void PatreonGeklickt(object sender, RoutedEventArgs e)
    {
        var einstellungen = Zustand.Aktuell.Einstellungen;
        if (einstellungen.PatreonKonto == null)
        {
            KnopfPatreon.IsEnabled = false;
            var (konto, fehler) = await PatreonAnmeldung.AnmeldenAsync(einstellungen);
            KnopfPatreon.IsEnabled = true;
            if (konto == null) { MeldungsFenster.Hinweis(this, Sprache.T("Mit Patreon anmelden"), fehler ?? ""); return; }
            einstellungen.PatreonKonto = konto;
        }
        else einstellungen.PatreonKonto = null;
        Zustand.Aktuell.EinstellungenUebernehmen(einstellungen);
        PatreonZeigen();
        await NordPruefenAsync();
    }

    /// <summary>Die Angaben zum gemerkten Patreon-Konto neu holen; ohne Antwort bleibt es, wie es ist.</summary>
    private async Task PatreonAuffrischenAsync()
    {
        if (Zustand.Aktuell.Konto is not { } alt || await PatreonAnmeldung.AngabenLesenAsync(alt) is not { } neu) return;
        if (neu.Sitzung.Length == 0) neu.Sitzung = alt.Sitzung;
        var einstellungen = Zustand.Aktuell.Einstellungen;
        einstellungen.PatreonKonto = neu;
        Zustand.Aktuell.EinstellungenUebernehmen(einstellungen);
        PatreonZeigen();
    }

    /// <summary>Beim Start, wenn eingestellt: bietet der gewählte Kanal eine andere Fassung, sie wie
    /// LauncherUpdater einspielen; dessen Skript wartet auf das Ende des Launchers und startet ihn neu.</summary>
    private async Task UpdatePruefenAsync()
    {
        var info = await LauncherUpdater.BeimStartAsync(Zustand.Aktuell.Einstellungen);
        if (info == null) return;
        var text = LauncherUpdater.IstNeuer(info.version, LauncherUpdater.AktuelleFassung)
            ? Sprache.T("Fassung {0} des Launchers ist da.", info.version)
            : Sprache.T("Der gewählte Kanal hat die Fassung {0}; sie ersetzt die laufende {1}.", info.version, LauncherUpdater.AktuelleFassung);
        if (!MeldungsFenster.Frage(this, Sprache.T("Launcher-Update"), text + (info.notes is { Length: > 0 } n ? "\n\n" + n : ""),
                Sprache.T("Jetzt einspielen"), Sprache.T("Später"))) return;
        var fortschritt = new Progress<(string phase, int prozent)>(p => TxtFassung.Text = Sprache.T("Update {0} %", Math.Max(0, p.prozent)));
        if (await LauncherUpdater.LadenUndInstallierenAsync(LauncherUpdater.Schluessel, fortschritt)) Application.Current.Shutdown();
        else MeldungsFenster.Hinweis(this, Sprache.T("Launcher-Update"), Sprache.T("Das Update ließ sich nicht einspielen.") + "\n\n" + LauncherUpdater.LetzterFehler);
    }

    /// <summary>Die Leitstelle steht nur Mitgliedern eines Betriebs offen.</summary>
    private async Task BetreiberPruefenAsync()
    {
        try
        {
            var s = await CompanyClient.StandAsync();
            ReiterLeitstelle.Visibility = s?.Betrieb != null ? Visibility.Visible : Visibility.Collapsed;
            // Der Betrieb geht mit dem Bus an die Mitspieler und öffnet den Firmenhof (FirmaStart.Moeglich)
            if (s != null) JalbeRo.Settings.Save(new Dictionary<string, string> { ["betrieb"] = s.Betrieb?.Name ?? "" });
        }
        catch (Exception ex) { Protokoll.Fehler("Betrieb pruefen", ex); }
    }

    /// <summary>"Neu" am Download-Reiter, solange der Server einen anderen Bremen-Nord-Stand hat als den eingebauten.</summary>
    private async Task NordPruefenAsync()
    {
        var a = await Erweiterung.AuskunftAsync(Zustand.Aktuell.Konto?.Sitzung ?? "");
        var gemerkt = JalbeRo.Settings.Get("nord_stand", "");
        MarkeNord.Visibility = a is { vorhanden: true, erlaubt: true } && a.stand != gemerkt ? Visibility.Visible : Visibility.Collapsed;
        if (MarkeNord.Visibility == Visibility.Visible && !_nordGemeldet) NordMelden(a!);
    }

    private bool _nordGemeldet;

    /// <summary>Die neue Fassung von Bremen-Nord einmal je Start melden, außer die Meldung ist für eine Weile ausgeschaltet.</summary>
    private void NordMelden(Erweiterung.Auskunft a)
    {
        _nordGemeldet = true;
        if (DateTime.TryParse(JalbeRo.Settings.Get("nord_meldung_aus_bis", ""), out var bis) && bis > DateTime.Today) return;
        var wahl = new List<string> { Sprache.T("nicht ausschalten"), Sprache.T("für {0} Tage", 30) };
        var (ja, gewaehlt) = MeldungsFenster.FrageMitWahl(this, Sprache.T("Bremen-Nord 2027: neue Fassung verfügbar"),
            Sprache.T("Auf dem Server liegt eine neuere Fassung der Erweiterung, als du zuletzt geholt hast.")
            + (a.aenderungen is { Length: > 0 } neu ? "\n\n" + Sprache.T("Das ist neu:") + "\n" + neu : "")
            + "\n\n" + Sprache.T("Umfang des Pakets: {0} MB.", $"{a.groesse / 1024.0 / 1024.0:N0}")
            + "\n\n" + Sprache.T("Unter Download holst du sie dir – sie wird direkt in OMSI 2 eingebaut."),
            Sprache.T("Diese Meldung ausschalten"), wahl, wahl[0], Sprache.T("Zum Download"), Sprache.T("Später"));
        if (Equals(gewaehlt, wahl[1]))
            JalbeRo.Settings.Save(new Dictionary<string, string> { ["nord_meldung_aus_bis"] = DateTime.Today.AddDays(30).ToString("yyyy-MM-dd") });
        if (ja) Wechseln("download");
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

    /// <summary>Meldet den Launcher gleich und dann im Takt von Praesenz beim Backend und zeigt im Kopf, wie viele
    /// gerade offen sind (ohne Antwort nichts). Nur der echte Start ruft das (App), keine Probe.</summary>
    public void PraesenzStarten()
    {
        async void Melden()
        {
            _praesenz = await Praesenz.MeldenAsync();
            PraesenzZeigen();
        }
        var uhr = new System.Windows.Threading.DispatcherTimer { Interval = Praesenz.Takt };
        uhr.Tick += (_, _) => Melden();
        uhr.Start();
        Melden();
    }

    // wie viele Launcher zuletzt offen waren (-1: keine Antwort); der Satz folgt auch dem Sprachwechsel
    private int _praesenz = -1;

    private void PraesenzZeigen()
    {
        TxtPraesenz.Text = Praesenz.Satz(_praesenz);
        TxtPraesenz.Visibility = TxtPraesenz.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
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
