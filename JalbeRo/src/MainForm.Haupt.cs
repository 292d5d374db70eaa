using System.Drawing;
using System.Globalization;
using System.Runtime.InteropServices;

namespace JalbeRo;

// Hauptteil des Hauptfensters: Felder, Aufbau der Karten und Knoepfe, die Takte und die
// Helfer, die die anderen Teile rufen.
public partial class MainForm : Form
{
    // ---- Lage der Karten (gezeichnet in 760 x 700) ----
    /// <summary>Der Rahmen, in dem die Lagen der Steuerelemente gezeichnet sind.</summary>
    static readonly Size Lagerahmen = new(760, 700);
    /// <summary>Oberkante der Karten unter Kopf, Knopfzeile und Bonus-Band.</summary>
    const int KartenOben = 200;
    /// <summary>Hoehe der Zeile mit dem Verbinden-Knopf in der Verbindungskarte, zugleich die
    /// Entwurfshoehe der Mitspieler-Karte.</summary>
    const int HakenOben = 184;

    // ---- Tastenkuerzel (F6 Overlay, F7 offener Funk) ----
    const int OverlayHotkeyId = 0x4A52;
    const int NahfunkHotkeyId = 0x4A53;
    const int WmHotkey = 0x0312;
    const uint VkF6 = 0x75;
    const uint VkF7 = 0x76;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    // ---- Dienste ----
    readonly Engine _engine;
    Account? _account;
    VorfallClient? _vorfallClient;
    FunkClient? _funkClient;
    KopfLeisteForm? _kopfLeiste;

    // ---- Steuerelemente ----
    GlyphButton _connect = null!, _ooNeustart = null!, _besteVor = null!, _besteZurueck = null!,
        _raumBei = null!, _raumNeu = null!, _funk = null!;
    GlyphButton? _freundeKnopf;
    Label _problem = null!, _freundeLeer = null!, _besteHinweis = null!, _mitLeer = null!, _mitZahl = null!,
        _raumStand = null!, _raumTitel = null!, _counters = null!, _localState = null!, _remoteNameState = null!,
        _remoteState = null!, _targetState = null!, _worldState = null!, _readbackState = null!;
    ComboBox _server = null!;
    TextBox _key = null!, _raumFeld = null!;
    Panel _freundeListe = null!, _vehicles = null!, _raumBox = null!;
    Card _besteCard = null!, _statusCard = null!;
    BestenZeile[] _besteZeilen = null!;
    readonly List<ServerEntry> _servers = new();
    readonly List<(string, bool, bool)> _freundeZeilen = new();
    Ampelpille _omsiPille = null!, _linkPille = null!;
    BonusBand _bonusBand = null!;

    // ---- Fenster ----
    DienstBeginnForm? _dienstBeginn;
    DienstFertigForm? _dienstFertig;
    MeldungForm? _meldung;
    VorfallForm? _vorfall;
    FahrscheinForm? _fahrschein;
    OverlayForm? _overlay;
    WebsiteForm? _website;
    WasserzeichenForm? _wasserzeichen;
    LivekarteForm? _livekarte;
    RepaintForm? _repaintForm;
    ServerBrowserForm? _serverBrowser;

    // ---- Ton, Funk, Tasten ----
    HornSound? _sirene;
    readonly StaticSound _funkStatic = new();
    readonly HornSound _funkRing = new(Sirene.Klang(1175, 880, 0.4), 1, 22050, 16);
    readonly FunkKnistern _knistern = new();
    readonly FunkWecker _wecker = new();
    TastenFenster? _tasten;
    IDisposable? _schilder;
    readonly Zieleinfahrt _zieleinfahrt = new();
    readonly Terminuswache _terminuswache = new();

    // ---- Takte ----
    Timer? _updateTimer, _autoTimer, _einzelTimer;
    /// <summary>Der Abgleich der Atomuhr laeuft einmal je Prozess, wie viele Fenster auch entstehen.</summary>
    static bool _atomuhrLaeuft;

    // ---- Zustand ----
    string _sessionPass = "", _dienstBeginnUmlauf = "", _ibisBus = "", _ibisHof = "", _omsiOrdner = "",
        _ooLauncherHinweis = "", _xpText = "", _vorfallZustandZuletzt = "", _fahrgeldSitzung = "", _taktFehlerZuletzt = "";
    bool _autoLaeuft, _einzelLaeuft, _accessChecking, _besteEinpassenLaeuft, _dienstBeginnZu, _dienstFertigOffen,
        _dienstWeggeklickt, _fahrtLief, _funkEnabled, _karteGewuenscht, _neoSelbstNeustart, _tastenGemeldet,
        _terminusGemeldet, _updateDeclined, _updatePrompting, _verbindetGerade, _anmeldungLaeuft, _sitzGesetzt;
    double _deckung = KopfLeisteForm.GeltendeDeckung();
    int _bestenAb, _bestenGesamt, _halteGesamtVorher, _fahrgeldNummer, _sendHz, _recvHz, _beendeteFahrt, _laufendeFahrt;
    long _letzteMeldung = -1, _xpVorher, _lastSent, _lastReceived;
    DateTime _autoBis, _einzelBis, _bestenZuletzt = DateTime.MinValue, _naechsteFreunde, _naechstesFahrgeld,
        _nextAccessCheck, _ooLauncherBis, _xpBis, _lastRateAt, _bonusFaellig;
    (long, int) _fahrtKasseStart;
    (int, int, int) _letzterBlattStand;
    Backend.Bester[] _letzteBesten = Array.Empty<Backend.Bester>();
    Backend.FreundeStand? _letzteFreunde;
    Backend.BonusTeil[]? _bonusTeile;
    Backend.WerbeStand? _werbeStand;

    /// <summary>Die Anmeldung wurde abgebrochen (Anmeldefenster geschlossen).</summary>
    public event Action? LoginAbgebrochen;
    /// <summary>Ob ein Konto angemeldet ist.</summary>
    public bool IstAngemeldet => _account != null;

    public MainForm()
    {
        Text = "JalbeRo";
        BackColor = Th.Bg;
        ForeColor = Th.Text;
        Font = Th.UI(9f);
        AutoScroll = true;
        StartPosition = FormStartPosition.CenterScreen;

        _engine = new Engine();
        if (!_atomuhrLaeuft) { _atomuhrLaeuft = true; Atomuhr.Starten(); }
        _fahrgeldSitzung = Guid.NewGuid().ToString("N").Substring(0, 12);
        _kopfLeiste = new KopfLeisteForm();
        _kopfLeiste.OnSitzhoehe += m => _engine.SitzSetzen(m, "Kopfleiste");
        _kopfLeiste.Meldung += z => _engine.LogZeile(z);
        KopfLeisteForm.DeckungFuerAlle = d => _deckung = d;

        // Die Fusszeile steht am unteren Rand des Rahmens. Die Karten kommen in der Hoehe des Fensters
        // dazu, damit unter der mitwachsenden Mitspieler-Karte Kennzahlen und Fusszeile Platz haben;
        // die volle Breite zuletzt schiebt die Freunde nach rechts, fuer Bestenliste und Raumknoepfe.
        ClientSize = Lagerahmen;
        BuildFooter();
        ClientSize = new Size(Lagerahmen.Width, EntwurfsGroesse.Height);
        BuildKopf();
        BuildConnectionCard();
        BuildBestenlisteCard();
        BuildStatusCard();
        BuildVehicleCard();
        ClientSize = EntwurfsGroesse;
        // Das noch versteckte Bonus-Band zieht Mono nicht mit in die Breite.
        _bonusBand.Width = ClientSize.Width - 2 * _bonusBand.Left;
        // Ein langer Hinweis waechst nach oben in die Freundesliste hinein, statt abgeschnitten zu werden.
        _problem.TextChanged += (_, _) => _freundeListe.Height -= NachObenEinpassen(_problem, 40, 220);
        // Ein Klick auf eine Freundeszeile oeffnet ihr Menue.
        _freundeListe.ControlAdded += (_, e) =>
        {
            if (e.Control is not FreundZeile z) return;
            void Menue()
            {
                var i = _freundeListe.Controls.OfType<FreundZeile>().ToList().IndexOf(z);
                if (i < 0 || i >= _freundeZeilen.Count) return;
                var (name, anfrage, imRaum) = _freundeZeilen[i];
                FreundeMenue(z, new Point(z.Width - 20, z.Height / 2), name, anfrage, imRaum);
            }
            z.Gedrueckt += Menue;
            z.MouseUp += (_, m) => { if (m.Button == MouseButtons.Right) Menue(); };
        };

        // Belegte Tasten selbst abfragen geht nur mit user32 (Windows); sonst bleibt es bei WM_HOTKEY.
        try { _tasten = new TastenFenster(Environment.OSVersion.Platform == PlatformID.Win32NT) { F6 = ToggleOverlay, F7 = ToggleNahfunk }; }
        catch (Exception e) { Hosting.Notiz("Tasten: " + e.Message); }

        var anzeige = new Timer { Interval = 500 };
        anzeige.Tick += AnzeigeTakt;
        anzeige.Start();
        var kopf = new Timer { Interval = 250 };
        kopf.Tick += KopfTakt;
        kopf.Start();

        HandleCreated += TitelleisteSetzen;
        // Ohne gemerktes Konto kommt gleich das Anmeldefenster; wer es wegklickt, bekommt im Launcher den Knopf.
        Shown += async (_, _) => { RunFirstTimeSetup(); await AnmeldenAsync(true); };
        FormClosing += BeimSchliessen;
        FormClosing += SpracheAbmelden;
        FormClosed += (_, _) => { anzeige.Dispose(); kopf.Dispose(); Microsoft.Win32.SystemEvents.UserPreferenceChanged -= ThemaGewechselt; Hosting.KontoGeklaert -= AbmeldungPruefen; };
        Loc.Changed += SpracheUebernehmen;
        Hosting.KontoGeklaert += AbmeldungPruefen;
        Microsoft.Win32.SystemEvents.UserPreferenceChanged += ThemaGewechselt;

        LoadServers();
        StartUpdateWatch();
        UpdateFunkButton();
        Loc.Localize(this);
        ThemaAnwenden();
    }

    private void ThemaGewechselt(object? a, Microsoft.Win32.UserPreferenceChangedEventArgs b) => ThemaAnwenden();

    // ---- Aufbau ----

    /// <summary>Kopf: Name, die beiden Zustandspillen, die Knopfzeile und das Bonus-Band.</summary>
    private void BuildKopf()
    {
        Controls.Add(new Label { Text = "JalbeRo", Font = Th.Semi(16f), ForeColor = Th.Text, AutoSize = true, Location = new Point(18, 20) });
        _omsiPille = new Ampelpille { Location = new Point(288, 26), Anchor = AnchorStyles.Top | AnchorStyles.Right };
        _linkPille = new Ampelpille { Location = new Point(520, 26), Anchor = AnchorStyles.Top | AnchorStyles.Right };
        Controls.Add(_omsiPille);
        Controls.Add(_linkPille);

        _funk = Button("Funk", "\uE720", 20, 80, 120);
        _funk.Click += (_, _) => ToggleOverlay();
        // Durchsage an alle ueber das Kontextmenue des Funkknopfs - nur fuer die Leitstelle.
        var menue = new ContextMenuStrip { ShowImageMargin = false };
        var durchsage = menue.Items.Add(Loc.T("Durchsage an alle Spieler"), null, async (_, _) =>
        {
            var text = PromptDurchsage();
            if (!string.IsNullOrEmpty(text) && _funkClient != null) await _funkClient.SendBroadcast(text!);
        });
        menue.Opening += (_, _) => durchsage.Enabled = _funkClient?.IsLeitstelle == true;
        _funk.ContextMenuStrip = menue;
        var karte = Button("Livekarte", "\uE707", 150, 80, 130);
        karte.Click += (_, _) => ToggleLivekarte();
        var repaint = Button("Repaints", "\uE790", 290, 80, 130);
        repaint.Click += (_, _) => OpenRepaint();
        var website = Button("Website", "\uE774", 430, 80, 130);
        website.Click += (_, _) => OpenWebsite();
        var log = Button("Protokoll", "\uE7C3", 570, 80, 170);
        log.Click += (_, _) => OpenLog();
        Controls.AddRange(new Control[] { _funk, karte, repaint, website, log });

        _bonusBand = new BonusBand { Location = new Point(20, 140), Width = 720, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        Controls.Add(_bonusBand);
    }

    /// <summary>Eine unten stehende Zeile waechst nach oben, bis ihr Text hineinpasst (zwischen
    /// mindestens und hoechstens); zurueck kommt der Zuwachs.</summary>
    internal static int NachObenEinpassen(Label zeile, int mindestens, int hoechstens)
    {
        int mehr = Math.Min(hoechstens, Math.Max(mindestens, TextRenderer.MeasureText(zeile.Text, zeile.Font,
            new Size(zeile.Width, 0), TextFormatFlags.WordBreak).Height + 4)) - zeile.Height;
        if (mehr != 0) zeile.SetBounds(zeile.Left, zeile.Top - mehr, zeile.Width, zeile.Height + mehr);
        return mehr;
    }

    private GlyphButton Button(string text, string glyph, int x, int y, int w, bool primary = false) =>
        new() { Text = text, Glyph = glyph, Location = new Point(x, y), Size = new Size(w, 34), Primary = primary };

    private Card NewCard(int x, int y, int w, int h, string titel, string glyph, AnchorStyles anker)
    {
        var card = new Card { Caption = titel, Glyph = glyph, Location = new Point(x, y), Size = new Size(w, h), Anchor = anker };
        Controls.Add(card);
        return card;
    }

    /// <summary>Beschriftung und darunter ein gerahmtes Eingabefeld; das Feld liegt in einem
    /// eigenen Rahmen-Panel, damit rechts noch ein Knopf (das Auge) hineinpasst.</summary>
    private TextBox AddField(Card card, int y, string caption, string value)
    {
        card.Controls.Add(new Label { Text = caption, ForeColor = Th.Muted, BackColor = Th.Card, AutoSize = true, Location = new Point(18, y) });
        var rahmen = new Panel
        {
            Location = new Point(18, y + 20), Size = new Size(card.Width - 36, 34), BackColor = Th.Input,
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
        };
        var box = new TextBox
        {
            Text = value, Location = new Point(8, 8), Size = new Size(rahmen.Width - 16, 22), BorderStyle = BorderStyle.None,
            BackColor = Th.Input, ForeColor = Th.Text, Font = Th.UI(10f), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
        };
        rahmen.Controls.Add(box);
        card.Controls.Add(rahmen);
        return box;
    }

    private ComboBox AddServerCombo(Card card, int y, string caption)
    {
        card.Controls.Add(new Label { Text = caption, ForeColor = Th.Muted, BackColor = Th.Card, AutoSize = true, Location = new Point(18, y) });
        var box = new ComboBox
        {
            Location = new Point(18, y + 22), Width = card.Width - 36, DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat, BackColor = Th.Input, ForeColor = Th.Text, Font = Th.UI(10f),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
        };
        card.Controls.Add(box);
        return box;
    }

    // ---- Anmeldung ----

    /// <summary>Anmeldung nachholen, wenn der Launcher darum bittet - mit Anmeldefenster.</summary>
    public void AnmeldungNachholen() => _ = AnmeldenAsync(true);

    private async Task AnmeldenAsync(bool mitFenster)
    {
        if (_account != null || _anmeldungLaeuft) return;
        _anmeldungLaeuft = true;
        try
        {
            // zuerst der Wunsch nach einer Aktualisierung, dann die gemerkte Anmeldung
            var konto = await TryPostUpdateLogin() ?? await TryGespeicherterLogin();
            if (konto == null && mitFenster && !IsDisposed)
            {
                using var login = new LoginForm();
                if (login.ShowDialog(this) == DialogResult.OK && login.Account != null)
                {
                    konto = login.Account;
                    _sessionPass = login.Password;
                }
                else
                {
                    LoginAbgebrochen?.Invoke();
                    return;
                }
            }
            if (konto != null) KontoUebernehmen(konto);
        }
        finally { _anmeldungLaeuft = false; }
    }

    private void KontoUebernehmen(Account konto)
    {
        _account = konto;
        Hosting.KontoGesetzt(konto.Username, konto.MpKey.Length > 0, konto.MpKey, konto.Free);
        if (konto.MpKey.Length > 0)
        {
            _key.Text = konto.MpKey;
            _key.ReadOnly = true;
        }
        _funkClient?.Stop();
        _funkClient = new FunkClient(Backend.BaseUrl, konto.Username, konto.MpKey);
        var fc = _funkClient;
        fc.Changed += () => { try { BeginInvoke(new Action(() => FunkGeaendert(fc))); } catch { } };
        fc.Start();
        _vorfallClient?.Stop();
        _vorfallClient = new VorfallClient(Backend.BaseUrl) { Key = konto.MpKey, Protokoll = _engine.LogZeile };
        _vorfallClient.Start();
        _bonusFaellig = DateTime.MinValue;
        _ = RaumHolenAsync();
        BestenlisteAuffrischen();
    }

    /// <summary>Im Launcher abgemeldet (Hosting.Abmelden): das Konto samt Funk geht, die Anmeldung kommt wieder.</summary>
    private void AbmeldungPruefen()
    {
        try
        {
            BeginInvoke(new Action(() =>
            {
                if (_account == null || Hosting.AngemeldetAls.Length > 0) return;
                _account = null;
                _sessionPass = "";
                _funkClient?.Stop();
                _funkClient = null;
                _vorfallClient?.Stop();
                _vorfallClient = null;
                _key.ReadOnly = false;
                _key.Text = "";
                _ = AnmeldenAsync(true);
            }));
        }
        catch { }
    }

    // ---- Takte ----

    /// <summary>Kopfleiste und die Meldungen ueber OMSI, viermal je Sekunde.</summary>
    private void KopfTakt(object? a, EventArgs b)
    {
        try
        {
            var k = _engine.Kopf;
            if (_kopfLeiste != null)
            {
                if (_engine.Running && OmsiVorn())
                {
                    _kopfLeiste.Setze(FahrerName(), k.Umlauf, k.Linie, k.Ziel, k.VerspaetungSek, k.NaechsterHalt, k.HaltZeit,
                        k.HaltWeit, k.Uhrzeit, k.TempInnen, k.TempAussen, _engine.AktuelleKarte, k.PaxNun, k.PaxMax,
                        k.HaltIndex, k.HalteGesamt, k.Haltewunsch, _engine.HostTzMin);
                    _kopfLeiste.AnDenRand();
                    if (!_kopfLeiste.Visible) _kopfLeiste.Show();
                }
                else if (_kopfLeiste.Visible) _kopfLeiste.Hide();
            }
            if (!_engine.Running) { _sitzGesetzt = false; _schilder?.Dispose(); _schilder = null; return; }
            // Die Namensschilder der Mitspieler, je Verbindung eine Leinwand.
            _schilder ??= new SchilderLeinwand(() => _engine.Tafeln);
            // Einmal je Verbindung die gemerkte Sitzhoehe, wie sie der Regler der Kopfleiste setzt.
            if (!_sitzGesetzt) { _sitzGesetzt = true; _engine.SitzSetzen(KopfLeisteForm.GemerkteSitzhoehe() / 100f, "gemerkt"); }
            // Haltestellen und Kartenhintergrund fuer die Leitstelle, einmal je Karte.
            RoadmapSenden.Anstossen(_engine.AktuelleKarte, _account?.MpKey ?? "");
            DienstBeginnFuehren(k);
            IbisFuehren(k);
            VorfallFuehren(k);
            DienstFertigFuehren(k);
            if (_dienstFertig != null && !_dienstFertig.IsDisposed && _dienstFertigOffen)
                _dienstFertig.Visible = DienstFertigSichtbar(_dienstFertigOffen, _engine.Running, OmsiVorn(), _dienstWeggeklickt);
            FahrscheinFuehren();
            KontrolleFuehren();
            MeldungFuehren();
            UpdateWasserzeichen();
            FreundeHolenAsync();
            // Die Fenster unter der Kopfleiste decken wie sie.
            foreach (var f in new Form?[] { _dienstBeginn, _dienstFertig, _meldung, _vorfall, _fahrschein })
                if (f is { IsDisposed: false } && f.Opacity != _deckung) f.Opacity = _deckung;
        }
        catch (Exception ex) { TaktFehler(ex); }
    }

    /// <summary>Ein Fehler im Takt kommt einmal ins Protokoll, nicht bei jedem Durchlauf.</summary>
    private void TaktFehler(Exception ex)
    {
        var text = ex.GetType().Name + ": " + ex.Message;
        if (text == _taktFehlerZuletzt) return;
        _taktFehlerZuletzt = text;
        try { _engine.LogZeile("Anzeige-Takt: " + text); } catch { }
    }

    private void SpracheUebernehmen()
    {
        if (IsDisposed) return;
        if (InvokeRequired) { BeginInvoke(new Action(SpracheUebernehmen)); return; }
        Loc.Localize(this);
        _connect.Text = Loc.T(_engine.Running ? "Trennen" : "Verbinden");
        UpdateFunkButton();
        if (_letzteFreunde != null) FreundeZeigen(_letzteFreunde);
    }

    // ---- Funk und Overlay ----

    bool _amPlatzZuletzt;

    private async void LeitstelleVerbinden(System.Net.IPEndPoint peer, string karte)
    {
        if (!await _engine.LeitstelleStartAsync(peer, karte, FahrerName(), PlayerId(), FahrerSchluessel())) return;
        _connect.Text = Loc.T("Trennen");
        _connect.Primary = false;
        _connect.Invalidate();
    }

    private void FunkGeaendert(FunkClient fc)
    {
        if (IsDisposed || fc != _funkClient) return;
        // Eben an den eigenen Leitstellenplatz gesetzt, ohne OMSI: nur Funk ueber den gewaehlten Server.
        if (fc.AmLeitstellenplatz && !_amPlatzZuletzt && !_engine.Running && !_engine.Startet && !OmsiLaeuftUeberhaupt()
            && _server.SelectedIndex >= 0 && _server.SelectedIndex < _servers.Count
            && ParsePeer($"{_servers[_server.SelectedIndex].Host}:{_servers[_server.SelectedIndex].Port}") is { } peer)
            LeitstelleVerbinden(peer, fc.MeineLeitstellenKarte);
        _amPlatzZuletzt = fc.AmLeitstellenplatz;
        FunkWegFuehren(fc, fc.LsCallFrom.Length > 0);
        _overlay?.SetNahfunkState(Funkstrecke.OffenAn);
        UpdateOverlayVisibility();
    }

    /// <summary>Overlay zeigen: nur verbunden, im Gespraech immer, sonst mit F6 und OMSI vorn.</summary>
    internal static bool OverlayZeigen(bool verbunden, bool gespraech, bool funkAn, bool omsiVorn) =>
        verbunden && (gespraech || (funkAn && omsiVorn));

    /// <summary>Darf der Funkvorgang den Schalter aufmachen: ein Ruf an mich, ein Ruf der Leitstelle,
    /// eine Durchsage oder eine offene Quittung.</summary>
    internal static bool FunkAufwecken(string state, string role, bool lsRuf, bool durchsage, bool quittung) =>
        (state == "ringing" && role == "callee") || lsRuf || durchsage || quittung;

    /// <summary>OMSI vorn - oder vor einem Augenblick noch, damit ein Klick ins Overlay es nicht wegnimmt.</summary>
    internal static bool OmsiVorn()
    {
        bool vorn;
        try { vorn = Omsifenster.Vorn(); } catch { vorn = false; }
        if (vorn) _omsiVornZuletzt = DateTime.UtcNow;
        return vorn || DateTime.UtcNow - _omsiVornZuletzt < TimeSpan.FromSeconds(1.5);
    }

    /// <summary>Das Overlay anlegen und fuer einen Augenblick zeigen, damit zu sehen ist, was ihm
    /// gerade gemeldet wird - auch ohne Verbindung.</summary>
    private void EnsureOverlay()
    {
        OverlayAnlegen();
        _overlayHaltenBis = DateTime.UtcNow.AddSeconds(3);
        if (!_overlay!.Visible) _overlay.Show();
    }

    DateTime _overlayHaltenBis;
    bool _gespraechZuletzt;

    private void OverlayAnlegen()
    {
        if (_overlay != null && !_overlay.IsDisposed) return;
        _overlay = new OverlayForm();
        _overlay.OnNahfunk += ToggleNahfunk;
        _overlay.OnLivekarte += ToggleLivekarte;
        FunkAnschliessen(_overlay, () => _funkClient);
        ProfilAnschliessen(_overlay, () => _account?.MpKey ?? "");
        var flaeche = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 720);
        _overlay.Location = new Point(flaeche.Right - _overlay.Width - 16, flaeche.Top + 120);
        _overlay.SetEinzelspieler(_engine.Einzel);
        _overlay.SetNahfunkState(Funkstrecke.OffenAn);
        _overlay.SetLivekarteState(_karteGewuenscht && _livekarte is { IsDisposed: false });
    }

    /// <summary>Die Knoepfe des Overlays an den Funk: jeder Klick ruft den FunkClient. Dass ein Ziel
    /// besetzt ist, meldet der FunkClient nur waehrend seines Changed-Ereignisses - das merkt sich der Ruf.</summary>
    internal static void FunkAnschliessen(OverlayForm o, Func<FunkClient?> funk)
    {
        async void Rufen(Func<FunkClient, Task> ruf, Func<FunkClient, string> besetzt)
        {
            if (funk() is not { } f) return;
            bool warBesetzt = false;
            void Merken() => warBesetzt |= f.Note == "besetzt";
            f.Changed += Merken;
            try { await ruf(f); }
            finally { f.Changed -= Merken; }
            if (warBesetzt) o.SetStatus(besetzt(f));
        }
        o.OnAnrufen += name => Rufen(f => f.Call(name), _ => Loc.T("Ziel ist besetzt"));
        o.OnLeitstelle += unfall => Rufen(f => f.CallLeitstelle(unfall),
            f => Loc.T(f.LeitstelleBesetzt ? "Ziel ist besetzt" : "Leitstelle nicht besetzt – keine Meldung möglich"));
        // ein Ruf der Leitstelle kommt, solange der eigene Anruf ruht
        o.OnAnnehmen += () => { if (funk() is { } f) _ = f.State == "idle" ? f.AcceptLeitstelle() : f.Accept(); };
        o.OnAblehnen += () => { if (funk() is { } f) _ = f.State == "idle" ? f.DeclineLeitstelle() : f.Decline(); };
        o.OnAuflegen += () => _ = funk()?.Hangup();
        o.OnStumm += () => { if (funk() is { } f) _ = f.SetMute(!f.SelfMuted); };
        o.OnQuittung += async ok =>
        {
            if (funk() is not { } f) return;
            await f.Quittieren(ok);
            o.SetStatus(Loc.T(ok ? "Quittung gesendet: Verstanden" : "Quittung gesendet: Rückfrage"));
        };
    }

    private void UpdateOverlayVisibility()
    {
        var f = _funkClient;
        // was der Funk selbst aufmacht, macht er auch wieder zu
        _funkEnabled = _wecker.Schritt(_funkEnabled, FunkAnlass());
        UpdateFunkButton();
        if (f != null)
        {
            // Karte und Linie aus dem Spiel: Nachrichten "Linie: NN" finden so ihren Fahrer; leer = Launcher
            f.Karte = _engine.Running ? _engine.AktuelleKarte : "";
            f.MeineLinie = _engine.Running ? _engine.Kopf.Linie ?? "" : "";
        }
        bool gespraech = f != null && f.State != "idle";
        // nach dem Gespraech bleibt das Overlay einen Augenblick stehen: "Funkspruch beendet"
        if (_gespraechZuletzt && !gespraech) _overlayHaltenBis = DateTime.UtcNow.AddSeconds(3);
        _gespraechZuletzt = gespraech;
        bool zeigen = OverlayZeigen(_engine.Running, gespraech, _funkEnabled, OmsiVorn());
        if (zeigen)
        {
            OverlayAnlegen();
            _overlay!.SetEinzelspieler(_engine.Einzel);
            if (f != null) _overlay.SetAmLeitstellenplatz(f.AmLeitstellenplatz);
            if (!_overlay.Visible) _overlay.Show();
        }
        else if (_overlay is { IsDisposed: false, Visible: true } && DateTime.UtcNow >= _overlayHaltenBis) _overlay.Hide();
        if (_overlay is not { IsDisposed: false } o) return;
        if (f != null) o.SetFunk(f);
        o.SetSpieler(_engine.FunkPlayers().Select(p => p.Item1), _engine.FunkSprecher());
    }

    /// <summary>Rauschen im Gespraech nach Entfernung, Knistern beim offenen Funk, Klingeln beim Ruf.</summary>
    private void UpdateFunkStatic()
    {
        var f = _funkClient;
        float pegel = 0f;
        if (_engine.Running && f != null && f.State is "accepted" or "active" && f.Other.Length > 0)
            foreach (var (name, _, km) in _engine.FunkPlayers())
                if (string.Equals(name, f.Other, StringComparison.OrdinalIgnoreCase) && km >= 0)
                    pegel = StaticSound.Pegel(km);
        _funkStatic.SetLevel(pegel);
        if (_engine.Running && Funkstrecke.OffenAn) _knistern.An(StaticSound.OffenerFunk);
        else _knistern.Aus();
        bool klingelt = f != null && ((f.State == "ringing" && f.Role == "callee") || (f.State == "idle" && f.LsCallFrom.Length > 0));
        if (klingelt) _funkRing.SetLevel(0.5f);
        else _funkRing.Stop();
    }

    // ---- Bonus und Fahrten ----

    /// <summary>Holt die Bonus-Teile alle fuenf Minuten und stellt das Band jede Runde nach.</summary>
    private async void BonusNachfuehren()
    {
        var key = _account?.MpKey ?? "";
        if (key.Length > 0 && DateTime.UtcNow >= _bonusFaellig)
        {
            _bonusFaellig = DateTime.UtcNow.AddMinutes(5);
            _bonusTeile = await Backend.XpBonusAsync(key, _engine.KarteKern);
            _werbeStand = await Backend.WerbungAsync(key);
        }
        if (IsDisposed) return;
        _bonusBand.Setzen(key.Length == 0 ? BonusBand.Anzeige.Leer
            : BonusBand.Aufbereiten(_bonusTeile ?? Array.Empty<Backend.BonusTeil>(), DateTimeOffset.Now, _werbeStand));
    }

    /// <summary>Kennung eines gebuchten Eintrags: aendert sie sich, ist eine neue Buchung da.</summary>
    internal static string StandKennung(Backend.FahrtStand f) => FahrtKennung(f) + "|" + f.Karte + "|" + f.Grund;

    /// <summary>Die Zeile der Fahrtenliste: Heute/Gestern/Datum und Linie · Ziel; ohne Linie, Ziel
    /// und Bus ist es eine Gutschrift mit ihrem Grund.</summary>
    internal static OverlayForm.Fahrt FahrtFuersOverlay(Backend.FahrtStand f)
    {
        if (f.Linie.Length == 0 && f.Ziel.Length == 0 && f.Bus.Length == 0)
            return new(Loc.T("Gutschrift"), f.Grund.Length > 0 ? f.Grund : Loc.T("Erfahrung"));
        var wann = f.Datum;
        if (DateTime.TryParseExact(f.Datum, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var tag))
            wann = tag == DateTime.Today ? Loc.T("Heute")
                : tag == DateTime.Today.AddDays(-1) ? Loc.T("Gestern")
                : tag.ToString("dd.MM.", CultureInfo.InvariantCulture);
        var linie = f.Linie.Length > 0 && f.Ziel.Length > 0 ? f.Linie + " · " + f.Ziel
            : f.Linie.Length > 0 ? f.Linie : f.Ziel.Length > 0 ? f.Ziel : f.Bus;
        return new(wann, linie);
    }

    /// <summary>"Profil" im Overlay: das Profil des Kontos holen, die letzten zehn Fahrten als Zeilen
    /// der Fahrtenliste; ein freies Konto hat keins (null).</summary>
    internal static void ProfilAnschliessen(OverlayForm o, Func<string> key) => o.OnProfil += async () =>
    {
        var p = await Backend.ProfilAsync(key());
        if (o.IsDisposed) return;
        o.SetProfil(p is { } v ? new(v.Xp, v.Stufe, v.Fahrten, v.Meter, v.Puenktlich, v.Sekunden, v.Detail.XpStufeBis) : null,
            p?.Detail.Letzte.Select(FahrtFuersOverlay) ?? Enumerable.Empty<OverlayForm.Fahrt>());
    };

    Kennzahl[]? _kennzahlen;
    StufenBalken? _stufenBalken;

    /// <summary>
    /// Die Kennzahlen des eigenen Profils, die der Launcher hereinreicht (XP, Vermögen, Woche,
    /// Strecke und der Weg zur nächsten Stufe): eine Karte unter den übrigen, erst beim ersten Aufruf.
    /// </summary>
    public void KennzahlenSetzen(long xp, long stufe, long fahrten, long? kasseCent, long xpWoche, long fahrtenWoche,
        long meter, long meterWoche, long bisZurNaechsten, double stufeAnteil)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => KennzahlenSetzen(xp, stufe, fahrten, kasseCent, xpWoche, fahrtenWoche, meter, meterWoche, bisZurNaechsten, stufeAnteil)));
            return;
        }
        if (_kennzahlen == null || _stufenBalken == null)
        {
            // unter der Mitspieler-Karte, deren Unterkante mit dem Fenster wandert
            var mit = _vehicles.Parent!;
            var karte = NewCard(mit.Left, mit.Bottom + 16, mit.Width, 140, "", "", AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
            _kennzahlen = new Kennzahl[4];
            for (int i = 0; i < 4; i++)
            {
                _kennzahlen[i] = new Kennzahl { Font = Th.UI(9f), Location = new Point(18 + i * 171, 14), Size = new Size(159, 68), Betont = i == 0 };
                karte.Controls.Add(_kennzahlen[i]);
            }
            _stufenBalken = new StufenBalken { Font = Th.UI(9f), Location = new Point(18, 96), Width = 684 };
            karte.Controls.Add(_stufenBalken);
        }
        static string N(long n) => n.ToString("N0", CultureInfo.CurrentCulture);
        void Setze(int i, string titel, string wert, string notiz)
        {
            _kennzahlen![i].Titel = Loc.T(titel);
            _kennzahlen[i].Wert = wert;
            _kennzahlen[i].Notiz = notiz;
            _kennzahlen[i].Invalidate();
        }
        Setze(0, "Eigene XP", N(xp), string.Format(Loc.T("Stufe {0} · {1} Fahrten"), stufe, fahrten));
        Setze(1, "Vermögen", kasseCent is long cent ? (cent / 100m).ToString("N2", CultureInfo.CurrentCulture) + " €" : "",
            Loc.T(kasseCent.HasValue ? "privates Konto" : "gerade nicht abrufbar"));
        Setze(2, "XP diese Woche", "+" + N(xpWoche), string.Format(Loc.T("{0} Fahrten, 7 Tage"), fahrtenWoche));
        Setze(3, "Gefahren", N(meter / 1000) + " km", string.Format(Loc.T("{0} km diese Woche"), N(meterWoche / 1000)));
        _stufenBalken.Anteil = stufeAnteil;
        _stufenBalken.Links = string.Format(Loc.T("Stufe {0}"), stufe);
        _stufenBalken.Rechts = string.Format(Loc.T("{0} XP bis Stufe {1}"), N(bisZurNaechsten), stufe + 1);
        _stufenBalken.Invalidate();
    }
}
