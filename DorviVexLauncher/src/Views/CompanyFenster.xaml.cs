/*
 * Drives a window for a company area that switches between three views: no company, a sign-in
 * screen with a live clock, and a tile menu. Laden fetches the user's state through CompanyClient
 * and feeds Setze, which fills the header and company list and then picks the view through Zeige.
 * Tiles are rebuilt whenever the admin flag changes, so the extra admin tile appears or vanishes.
 * Clicking a tile or an entry button opens an overlay titled with the translated name and raises
 * OnKachel, so the caller can place content through InhaltSetzen.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DorviVex.Launcher.Services;

namespace DorviVex.Launcher.Views;

/// <summary>Fenster für JalbeRo: Company.</summary>
public partial class CompanyFenster : Window
{
    /// <summary>
    /// Raised after a tile or entry button opens the overlay. For tiles it carries the untranslated
    /// tile name. For the entry buttons it carries the short key "gründen", "suchen" or "code".
    /// </summary>
    public event Action<string>? OnKachel;

    /// <summary>
    /// Decides whether KacheltBauen appends AdminKachel. It starts false, so the admin tile only
    /// appears once Laden or ProbeMenue sets it.
    /// </summary>
    private bool _darfAdmin;

    /// <summary>
    /// Raised only after a successful invite-code join, before Laden refreshes the window.
    /// </summary>
    public event Action? OnBeigetreten;

    /// <summary>
    /// Ticks once a second while the sign-in view is shown. Zeige stops it for every other view,
    /// and Closed stops it with the window.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _uhr;

    /// <summary>Name der offenen Kachel; leer, wenn keine offen ist.</summary>
    public string OffeneKachel { get; private set; } = "";

    /// <summary>
    /// Selects which of the three view panels Zeige makes visible. Exactly one is shown at a time.
    /// </summary>
    private enum Bild
    {
        Ohne = 0,
        Anmeldung = 1,
        Menue = 2,
    }

    public CompanyFenster()
    {
        InitializeComponent();
        _uhr = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _uhr.Tick += delegate { UhrStellen(); };
        // Runs before any state is loaded, with _darfAdmin still false, so the first build has no
        // admin tile.
        KacheltBauen();
        Closed += delegate { _uhr.Stop(); };
    }

    private string _spieler = "";
    private string _betrieb = "";
    private string _rolle = "";

    /// <summary>
    /// Inputs are null-safe and trimmed. An empty company name selects the no-company view, and any
    /// other name selects the sign-in view. The menu is never chosen here.
    /// </summary>
    public void Setze(string spieler, string betrieb, string rolle)
    {
        _spieler = (spieler ?? "").Trim();
        _betrieb = (betrieb ?? "").Trim();
        _rolle = (rolle ?? "").Trim();
        TxtAvatar.Text = Kuerzel(_spieler);
        TxtSpieler.Text = _spieler;
        // Header line: "company · role", or just the company if there is no role, or empty if
        // there is no company.
        TxtRolle.Text = _betrieb.Length > 0 ? (_rolle.Length > 0 ? _betrieb + " · " + _rolle : _betrieb) : "";
        TxtFussName.Text = _spieler;
        BetriebslisteBauen();
        Zeige(_betrieb.Length == 0 ? Bild.Ohne : Bild.Anmeldung);
    }

    private void Zeige(Bild was)
    {
        AnsichtOhne.Visibility = was == Bild.Ohne ? Visibility.Visible : Visibility.Collapsed;
        AnsichtAnmeldung.Visibility = was == Bild.Anmeldung ? Visibility.Visible : Visibility.Collapsed;
        AnsichtMenue.Visibility = was == Bild.Menue ? Visibility.Visible : Visibility.Collapsed;
        TxtTitel.Text = was == Bild.Menue && _betrieb.Length > 0
            ? "JalbeRo: Company — " + _betrieb
            : "JalbeRo: Company";
        // The clock is set immediately so the sign-in view does not show stale text until the
        // first tick.
        if (was == Bild.Anmeldung) { UhrStellen(); _uhr.Start(); }
        else _uhr.Stop();
        // The menu shows the clock once without ticking, so its footer time stays at the moment
        // the menu opened.
        if (was == Bild.Menue) UhrStellen();
    }

    private void UhrStellen()
    {
        var jetzt = DateTime.Now;
        var kultur = System.Globalization.CultureInfo.CurrentCulture;
        TxtUhr.Text = jetzt.ToString("HH:mm", kultur);
        // Long weekday and month names follow the current culture, while the footer date always
        // uses the dd.MM.yyyy pattern.
        TxtDatum.Text = jetzt.ToString("dddd, d. MMMM", kultur);
        TxtFussUhr.Text = jetzt.ToString("HH:mm", kultur) + Environment.NewLine + jetzt.ToString("dd.MM.yyyy", kultur);
    }

    /// <summary>
    /// Holds at most one row, the user's own company, marked as selected. With no company, the list
    /// is empty.
    /// </summary>
    private void BetriebslisteBauen()
    {
        var zeilen = new List<UIElement>();
        if (_betrieb.Length > 0)
            zeilen.Add(Betriebszeile(_spieler, _betrieb + (_rolle.Length > 0 ? " · " + _rolle : ""), true));
        ListeBetriebe.ItemsSource = zeilen;
    }

    private UIElement Betriebszeile(string name, string unten, bool gewaehlt)
    {
        var zeile = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 8, 10, 8) };
        zeile.Children.Add(new Border
        {
            Width = 30, Height = 30,
            CornerRadius = new CornerRadius(15),
            Background = new SolidColorBrush(Color.FromRgb(42, 51, 64)),
            Child = new TextBlock
            {
                Text = Kuerzel(name),
                Foreground = Brushes.White,
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        });
        var texte = new StackPanel { Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        texte.Children.Add(new TextBlock { Text = name, Foreground = Brushes.White, FontSize = 12.5 });
        texte.Children.Add(new TextBlock
        {
            Text = unten,
            FontSize = 11,
            Foreground = new SolidColorBrush(Color.FromRgb(138, 148, 166)),
        });
        zeile.Children.Add(texte);
        return new Border
        {
            Background = gewaehlt ? new SolidColorBrush(Color.FromRgb(26, 32, 41)) : Brushes.Transparent,
            Child = zeile,
        };
    }

    private void KacheltBauen()
    {
        var knoepfe = new List<UIElement>();
        // Copies the static array so adding the admin tile never changes Kacheln itself. The admin
        // tile therefore always lands last.
        var liste = new List<(string Name, string Pfad, bool Hervor)>(Kacheln);
        if (_darfAdmin) liste.Add(AdminKachel);
        foreach (var (name, pfad, hervor) in liste)
        {
            var inhalt = new StackPanel();
            inhalt.Children.Add(new Border
            {
                Width = 52, Height = 52,
                Background = hervor
                    ? new SolidColorBrush(Color.FromRgb(236, 48, 19))
                    : new SolidColorBrush(Color.FromRgb(42, 51, 64)),
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse(pfad),
                    Stroke = Brushes.White,
                    StrokeThickness = 1.8,
                    StrokeLineJoin = PenLineJoin.Round,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    Stretch = Stretch.Uniform,
                    Width = 28, Height = 28,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            });
            // Only the visible label is translated. The Tag below keeps the raw name, so handlers
            // and OnKachel see a stable key in any language.
            inhalt.Children.Add(new TextBlock
            {
                Text = Sprache.T(name),
                Foreground = Brushes.White,
                FontSize = 12,
                Margin = new Thickness(0, 8, 0, 0),
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
            });
            var knopf = new Button { Content = inhalt, Style = (Style)FindResource("Kachel"), Tag = name };
            knopf.Click += (s, _) =>
            {
                // Reads the name from the clicked button's Tag rather than the loop variable, so
                // each button reports its own tile.
                var n = (string)((Button)s!).Tag;
                AppOeffnen(n);
                OnKachel?.Invoke(n);
            };
            knoepfe.Add(knopf);
        }
        ListeKacheln.ItemsSource = knoepfe;
    }

    /// <summary>
    /// Switches the admin flag and jumps straight to the menu without asking the server. Tiles are
    /// rebuilt only when the flag actually changes.
    /// </summary>
    internal void ProbeMenue(bool admin = false)
    {
        if (admin != _darfAdmin) { _darfAdmin = admin; KacheltBauen(); }
        Zeige(Bild.Menue);
    }

    public async void Laden()
    {
        try
        {
            var s = await CompanyClient.StandAsync();
            // A missing state counts as no admin, no user and no company.
            var admin = s?.DarfAdmin ?? false;
            if (admin != _darfAdmin) { _darfAdmin = admin; KacheltBauen(); }

            var spieler = s?.Nutzer ?? "";
            var betrieb = s?.Betrieb?.Name ?? "";
            var rolle = "";
            // Uses the role of the first member whose name matches the user, ignoring case.
            // Without a match, the role stays empty.
            foreach (var m in s?.Betrieb?.Mitglieder ?? [])
                if (string.Equals(m.Name, spieler, StringComparison.OrdinalIgnoreCase)) { rolle = m.Rolle; break; }
            Setze(spieler, betrieb, rolle);

            var meinBetrieb = s?.Betrieb;
            // The logo is fetched only when the company's logo status is "frei". In every other
            // case the desk image is cleared.
            if (meinBetrieb is { Logo.Status: "frei" })
            {
                byte[]? png = await CompanyClient.LogoBildAsync(meinBetrieb.Id);
                SchreibtischSetzen(png);
                return;
            }
            SchreibtischSetzen(null);
        }
        catch (Exception ex)
        {
            Protokoll.Fehler("Company-Fenster: Stand holen", ex);
            Setze("", "", "");
        }
    }

    internal void SchreibtischSetzen(byte[]? png)
    {
        ImageSource? bild = null;
        if (png is not null)
        {
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole stream during EndInit, and Freeze makes the bitmap
                // read-only and shareable across threads. Unreadable bytes are logged, and the
                // image is then hidden rather than shown broken.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.StreamSource = new MemoryStream(png);
                bmp.EndInit();
                bmp.Freeze();
                bild = bmp;
            }
            catch (Exception ex)
            {
                Protokoll.Fehler("Company-Fenster: Logo lesen", ex);
            }
        }
        BildSchreibtisch.Source = bild;
        BildSchreibtisch.Visibility = bild is null ? Visibility.Collapsed : Visibility.Visible;
    }

    public void InhaltSetzen(object inhalt)
    {
        InhaltApp.Content = inhalt;
    }

    /// <summary>
    /// Only records and shows the overlay title. The content itself comes from InhaltSetzen.
    /// </summary>
    private void AppOeffnen(string name)
    {
        OffeneKachel = name;
        TxtApp.Text = Sprache.T(name);
        FlaecheApp.Visibility = Visibility.Visible;
    }

    private void AppSchliessen(object sender, RoutedEventArgs e)
    {
        OffeneKachel = "";
        FlaecheApp.Visibility = Visibility.Collapsed;
        // When no company is known, closing an app reloads the state, so a company founded or
        // joined inside the app is picked up.
        if (_betrieb.Length == 0) Laden();
    }

    /// <summary>
    /// Shows the menu first so the overlay opens over the menu view, whatever view was active
    /// before.
    /// </summary>
    internal void ProbeApp(string name)
    {
        Zeige(Bild.Menue);
        AppOeffnen(name);
    }

    // --- Fenster ---
    private void TitelGezogen(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState != MouseButtonState.Pressed) return;
        // A double press on the title bar toggles full screen. A single press restores a maximized
        // window before DragMove, so the window can be dragged out of the maximized state.
        if (e.ClickCount == 2) VollbildUmschalten(sender, new RoutedEventArgs());
        else
        {
            if (WindowState == WindowState.Maximized) Vollbild(false);
            DragMove();
        }
    }

    private void VollbildUmschalten(object sender, RoutedEventArgs e) => Vollbild(WindowState != WindowState.Maximized);

    private void Vollbild(bool an)
    {
        WindowState = an ? WindowState.Maximized : WindowState.Normal;
        KnopfVollbild.Content = an ? "❐" : "☐";
        KnopfVollbild.ToolTip = an ? "Fenster verkleinern" : "Vollbild";
    }

    private void Schliessen(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Sign-in and sign-out only switch views locally and never contact the server.
    /// </summary>
    private void Einloggen(object sender, RoutedEventArgs e) => Zeige(Bild.Menue);
    private void Abmelden(object sender, RoutedEventArgs e) => Zeige(Bild.Anmeldung);
    private void Gruenden(object sender, RoutedEventArgs e) => Einstieg("Betrieb gründen", "gründen");
    private void Suchen(object sender, RoutedEventArgs e) => Einstieg("Betrieb suchen", "suchen");
    private void MitCode(object sender, RoutedEventArgs e) => Einstieg("Einladung annehmen", "code");

    /// <summary>Enter im Feld löst den Code ein.</summary>
    private void FeldCodeTaste(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) CodeBeitreten(sender, new RoutedEventArgs()); }

    private async void CodeBeitreten(object sender, RoutedEventArgs e)
    {
        var code = FeldCode.Text.Trim();
        // An empty code gives a translated hint and sends no request.
        if (code.Length == 0) { CodeMeldung(Sprache.T("Trag zuerst den Code ein, z. B. BSAG-4F2K.")); return; }
        // The button stays disabled while the join request runs, so repeated clicks or Enter
        // presses cannot send the code twice.
        BtnCode.IsEnabled = false;
        var r = await CompanyClient.BeitretenAsync(code);
        BtnCode.IsEnabled = true;
        if (r.Ok)
        {
            FeldCode.Clear(); CodeMeldung("");
            OnBeigetreten?.Invoke();
            Laden();
        }
        else CodeMeldung(r.KeinZugang ? Sprache.T("Für Company brauchst du die Erweiterung JalbeRo: Company.") : r.Fehler);
    }

    private void CodeMeldung(string text)
    {
        TxtCodeMeldung.Text = text;
        // An empty text hides the message line entirely instead of leaving a blank gap.
        TxtCodeMeldung.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Entry buttons reuse the tile path: menu, then overlay with the German title, then OnKachel
    /// with the short key.
    /// </summary>
    private void Einstieg(string titel, string was)
    {
        Zeige(Bild.Menue);
        AppOeffnen(titel);
        OnKachel?.Invoke(was);
    }

    /// <summary>Die Kacheln des Menüs: Name, Umriss als Pfad, hervorgehoben.</summary>
    private static readonly (string Name, string Pfad, bool Hervor)[] Kacheln = new (string Name, string Pfad, bool Hervor)[]
    {
        ("Übersicht", "M3 3h7v7H3zM14 3h7v7h-7zM3 14h7v7H3zM14 14h7v7h-7z", true),
        ("Postfach", "M3 7l9 6 9-6M3 7h18v10H3z", false),
        ("Mitglieder", "M17 21v-2a4 4 0 0 0-4-4H5a4 4 0 0 0-4 4v2M9 7a4 4 0 1 0 0 8 4 4 0 0 0 0-8", false),
        ("Fahrerbereich", "M20 21v-2a4 4 0 0 0-4-4H8a4 4 0 0 0-4 4v2M12 3a4 4 0 1 0 0 8 4 4 0 0 0 0-8", false),
        ("Fuhrpark", "M3 6h18v9H3zM6 15v3M18 15v3M3 10h18", false),
        ("Werkstatt", "M14.7 6.3a4 4 0 0 1-5.4 5.4L4 17v3h3l5.3-5.3a4 4 0 0 1 5.4-5.4z", false),
        ("Betriebshöfe", "M3 21V8l9-5 9 5v13M9 21v-6h6v6", false),
        ("Disposition", "M3 5h18v16H3zM3 10h18M8 3v4M16 3v4", false),
        ("Finanzen", "M12 2v20M17 6H9.5a3.5 3.5 0 0 0 0 7h5a3.5 3.5 0 0 1 0 7H6", false),
        ("Leitstelle", "M12 10a2 2 0 1 0 0 4 2 2 0 0 0 0-4M8 8a6 6 0 0 0 0 8M16 8a6 6 0 0 1 0 8M5 5a10 10 0 0 0 0 14M19 5a10 10 0 0 1 0 14", true),
        ("Marketing", "M3 11v2a1 1 0 0 0 1 1h3l5 4V6L7 10H4a1 1 0 0 0-1 1z", false),
        ("Verwaltung", "M3 21h18M5 21V7l7-4 7 4v14M9 10h2M13 10h2M9 14h2M13 14h2", false),
        ("Versicherungen", "M12 3l8 3v6c0 5-3.5 8-8 9-4.5-1-8-4-8-9V6z", false),
    };

    /// <summary>
    /// Only added when _darfAdmin is true, and always highlighted.
    /// </summary>
    private static readonly (string Name, string Pfad, bool Hervor) AdminKachel =
        ("Admin", "M12 3l8 3v6c0 5-3.5 8-8 9-4.5-1-8-4-8-9V6zM9 12l2 2 4-4", true);

    /// <summary>
    /// Builds a two-letter avatar label. If the name has at least two capitals, the first two are
    /// used, so "Max Mustermann" gives "MM". Otherwise the first two characters are uppercased, so
    /// "anna" gives "AN", "x" gives "X", and an empty or null name gives "?".
    /// </summary>
    private static string Kuerzel(string name)
    {
        name = (name ?? "").Trim();
        if (name.Length == 0) return "?";
        var nochmal = "";
        foreach (var c in name) if (char.IsUpper(c)) nochmal += c;
        if (nochmal.Length >= 2) return nochmal[..2];
        return name.Length >= 2 ? name[..2].ToUpperInvariant() : name.ToUpperInvariant();
    }
}
