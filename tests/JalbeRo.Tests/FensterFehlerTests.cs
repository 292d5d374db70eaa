using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using JalbeRo;
using static JalbeRo.Tests.Testhilfe;

namespace JalbeRo.Tests;

/// <summary>Das Hauptfenster, wie es ein neuer Spieler erlebt: Anmeldung beim Start, die Takte
/// waehrend der Verbindung, Abschluss- und Funkmeldungen, die Lage der Karten, die Einstellungsdatei.
/// Jeder Test hat eigene Einstellungen (XDG_CONFIG_HOME), ein Stand-in-Spielserver und ein schlafender
/// Prozess namens Omsi stehen fuer Server und Spiel.</summary>
[Collection("OMSI laeuft")]
public sealed class FensterFehlerTests : IDisposable
{
    readonly string _ordner = Path.Combine(Path.GetTempPath(), "jalbero-fenster-" + Guid.NewGuid().ToString("N"));
    readonly string? _xdgVorher = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    readonly bool _imLauncherVorher = Hosting.ImLauncher;
    readonly SynchronizationContext? _kontextVorher = SynchronizationContext.Current;
    Spielserver.Server? _server;
    int _udpPort;
    Process? _spiel;

    public FensterFehlerTests()
    {
        Directory.CreateDirectory(Path.Combine(_ordner, "JalbeRo"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _ordner);
        Hosting.ImLauncher = true;
    }

    public void Dispose()
    {
        SynchronizationContext.SetSynchronizationContext(_kontextVorher);
        try { _spiel?.Kill(); _spiel?.WaitForExit(); } catch { }
        _server?.Dispose();
        Hosting.ImLauncher = _imLauncherVorher;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _xdgVorher);
        try { Directory.Delete(_ordner, true); } catch { }
    }

    static T Feld<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o)!;
    static void Setze(object o, string name, object? wert) => o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(o, wert);
    static object? Rufe(object o, string name, params object?[] args) =>
        o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(o, args);

    // Wartet wie Testhilfe.Warten, stellt dabei aber die Nachrichten des Fensters zu.
    static bool Pumpen(Func<bool> bis, int ms = 15000)
    {
        for (var uhr = Stopwatch.StartNew(); uhr.ElapsedMilliseconds < ms; Thread.Sleep(20))
        {
            Application.DoEvents();
            if (bis()) return true;
        }
        return bis();
    }

    static Bridge.Kopfangaben Kopf(int haltIndex, bool steht) => new("U1", "93", "Bahnhof", 0, "", "", "", "", "", "", 0, 0,
        haltIndex, 5, steht, false, false, "", Bridge.DefaultBus, steht ? 0f : 30f, 10f, "", "");

    // Was das Fenster erwartet, kehrt auf seinen Thread zurueck (wie unter Application.Run).
    sealed class Fensterkontext(Control bote) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? zustand) => bote.BeginInvoke(d, zustand);
    }

    /// <summary>Stand-in-Server und ein Prozess namens Omsi; das Fenster verbindet mit seiner eigenen Engine.</summary>
    MainForm Verbunden()
    {
        (_server, _udpPort) = SpielserverStarten();
        _spiel = OmsiStarten();
        var konto = Task.Run(Konto).GetAwaiter().GetResult();
        var f = new MainForm();
        f.CreateControl();
        SynchronizationContext.SetSynchronizationContext(new Fensterkontext(f));
        var engine = Feld<Engine>(f, "_engine");
        Assert.True(Task.Run(() => engine.StartAsync(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, _udpPort),
            Bridge.DefaultBus, "Ich", 0x1005, konto.MpKey)).GetAwaiter().GetResult(), engine.Problem);
        return f;
    }

    // 1. Ohne gemerktes Konto bietet der Start das Anmeldefenster an; wer es schliesst, loest
    // LoginAbgebrochen aus (daran haengt der Launcher seinen Anmelden-Knopf).
    [Fact]
    public void Start_ohne_Konto_bietet_die_Anmeldung_an()
    {
        using var f = new MainForm();
        var anmeldung = false;
        var abgebrochen = false;
        f.LoginAbgebrochen += () => abgebrochen = true;
        using var takt = new System.Windows.Forms.Timer { Interval = 100 };
        takt.Tick += (_, _) =>
        {
            foreach (Form w in Application.OpenForms.Cast<Form>().ToList())
            {
                if (w is LoginForm) anmeldung = true;
                if (w != f && (w is LoginForm || w.GetType().Name == "MessageBoxForm")) w.Close();
            }
        };
        takt.Start();
        f.Show();
        Assert.True(Pumpen(() => abgebrochen), "kein LoginAbgebrochen");
        Assert.True(anmeldung);
        Assert.False(f.IstAngemeldet);
    }

    // Abmelden im Launcher (Hosting.Abmelden): die gemerkte Anmeldung ist vergessen, das Fenster laesst
    // sein Konto los und bietet die Anmeldung wieder an.
    [Fact]
    public void Abmelden_bietet_die_Anmeldung_wieder_an()
    {
        (_server, _udpPort) = SpielserverStarten();
        var konto = Task.Run(Konto).GetAwaiter().GetResult();
        Settings.Save(new() { ["remember"] = "1", ["accountuser"] = konto.Username, ["passenc"] = Secret.Protect("geheim123") });
        using var f = new MainForm();
        f.CreateControl();
        Rufe(f, "KontoUebernehmen", konto);
        Assert.True(f.IstAngemeldet);
        var anmeldung = false;
        using var takt = new System.Windows.Forms.Timer { Interval = 100 };
        takt.Tick += (_, _) =>
        {
            foreach (var w in Application.OpenForms.OfType<LoginForm>().ToList()) { anmeldung = true; w.Close(); }
        };
        takt.Start();
        Hosting.Abmelden();
        Assert.True(Pumpen(() => anmeldung), "keine Anmeldung angeboten");
        Assert.False(f.IstAngemeldet);
        Assert.Equal("0", Settings.Get("remember", ""));
    }

    // 2. + 7. Verbunden laufen die Takte durch: die Statuszeile mit dem Kachelteil steht im Protokoll,
    // und der Anzeigetakt kommt ohne winmm (offener Funk an) bis zum Fahrgeld und zur Bestenliste.
    [Fact]
    public void Verbunden_schreibt_die_Statuszeile_und_der_Anzeigetakt_laeuft_durch()
    {
        Funkstrecke.OffenSetzen(true);
        using var f = Verbunden();
        var engine = Feld<Engine>(f, "_engine");
        Assert.True(Pumpen(() => File.Exists(engine.LogPath) && File.ReadAllText(engine.LogPath).Contains("Kachel[")),
            "keine Statuszeile: " + engine.Problem);
        Rufe(f, "AnzeigeTakt", null, EventArgs.Empty);
        Assert.Equal("", Feld<string>(f, "_taktFehlerZuletzt"));
        Assert.True(Feld<DateTime>(f, "_naechstesFahrgeld") > DateTime.UtcNow, "FahrgeldMelden lief nicht");
        engine.Stop();
    }

    // 6. Die gemerkte Sitzhoehe kommt nach dem Verbinden an die Fahrerkamera, ohne den Regler.
    [Fact]
    public void Gemerkte_Sitzhoehe_gilt_nach_dem_Verbinden()
    {
        using var hook = new OmsiHook.OmsiHook();
        hook.AttachToOMSI(false).GetAwaiter().GetResult();
        var kamera = hook.GetRoadVehicleInst(hook.Globals.PlayerVehicleIndex).Cameras_Driver[0];
        var basis = kamera.Pos.y;
        Settings.Save(new() { ["sitzhoehe_cm"] = "7" });
        using var f = Verbunden();
        Rufe(f, "KopfTakt", null, EventArgs.Empty);
        Assert.True(Pumpen(() => Math.Abs(kamera.Pos.y - (basis + 0.07f)) < 0.001f), $"Kamera {kamera.Pos.y}, Basis {basis}");
        Feld<Engine>(f, "_engine").Stop();
    }

    // 9. Das Repaint-Fenster haengt sich ohne Verbindung an OMSI (Engine.AttachOnlyAsync).
    [Fact]
    public void Repaints_ohne_Verbindung_haengen_an_OMSI()
    {
        using var f = Verbunden();
        var engine = Feld<Engine>(f, "_engine");
        engine.Stop();
        Assert.False(engine.OmsiAttached);
        f.RepaintOeffnen();
        Assert.True(Pumpen(() => engine.OmsiAttached), engine.Problem);
        Assert.False(engine.Running);
        engine.Stop();
    }

    // 3. Die Abschlussmeldung oeffnet einmal: ist sie bei OMSI im Hintergrund versteckt, macht der
    // naechste Takt sie nicht neu auf.
    [Fact]
    public void Abschlussmeldung_oeffnet_einmal()
    {
        using var f = new MainForm();
        f.CreateControl();
        Rufe(f, "DienstFertigFuehren", Kopf(1, false));
        Rufe(f, "DienstFertigFuehren", Kopf(4, true));
        var meldung = Feld<DienstFertigForm>(f, "_dienstFertig");
        Assert.True(meldung.Visible);
        var frist = Feld<DateTime>(f, "_xpBis");
        meldung.Visible = false;   // OMSI nicht vorn
        Rufe(f, "DienstFertigFuehren", Kopf(4, true));
        Assert.False(meldung.Visible);
        Assert.Equal(frist, Feld<DateTime>(f, "_xpBis"));
        meldung.Dispose();
    }

    // 4. War das Postfach beim ersten Blick leer, ist die erste Nachricht danach neu und wird gezeigt.
    [Fact]
    public void Erste_Funknachricht_nach_leerem_Postfach_wird_gezeigt()
    {
        using var f = new MainForm();
        f.CreateControl();
        var funk = new FunkClient("http://127.0.0.1:9", "Ich");
        Setze(f, "_funkClient", funk);
        Rufe(f, "MeldungFuehren");
        Assert.Null(Feld<MeldungForm?>(f, "_meldung"));
        funk.Postfach.Add(new FunkClient.Nachricht(1, "Leitstelle", "Bitte melden", DateTime.Now));
        Rufe(f, "MeldungFuehren");
        Assert.NotNull(Feld<MeldungForm?>(f, "_meldung"));
        Feld<MeldungForm>(f, "_meldung").Dispose();
    }

    // 5. In der Groesse, die das Fenster sich gibt, liegt alles Gezeigte ganz in seinem Eltern,
    // keine Karte verdeckt eine andere oder die Fusszeile, die Bestenliste steht, und ein langer
    // Hinweis (auch der im Anmeldefenster) bekommt die Hoehe seines Texts.
    [Fact]
    public void Alles_Gezeigte_liegt_frei_und_ganz_im_Fenster()
    {
        using var f = new MainForm();
        f.CreateControl();
        f.KennzahlenSetzen(1234, 3, 8, 198962, 10, 3, 61000, 12000, 66, 0.5);
        var sichtbar = typeof(Control).GetField("is_visible", BindingFlags.Instance | BindingFlags.NonPublic)!;
        bool Gezeigt(Control c) => (bool)sichtbar.GetValue(c)!;
        void Pruefe(Control eltern)
        {
            var kinder = eltern.Controls.Cast<Control>().Where(Gezeigt).ToList();
            foreach (var c in kinder)
            {
                Assert.True(eltern.ClientRectangle.Contains(c.Bounds), $"{c.GetType().Name} '{c.Text}' {c.Bounds} ragt aus {eltern.GetType().Name} '{eltern.Text}' {eltern.ClientRectangle}");
                Pruefe(c);
            }
        }
        Pruefe(f);
        var oben = f.Controls.Cast<Control>().Where(c => Gezeigt(c) && (c is Card || c.Text.StartsWith("jalbero.example"))).ToList();
        Assert.Equal(6, oben.Count);   // Verbindung, Bestenliste, Freunde, Mitspieler, Kennzahlen, Fusszeile
        foreach (var a in oben)
            foreach (var b in oben.Where(b => b != a))
                Assert.False(a.Bounds.IntersectsWith(b.Bounds), $"{a.Text} {a.Bounds} liegt auf {b.Text} {b.Bounds}");

        using var anmeldung = new LoginForm();
        foreach (var (zeile, saetze) in new[] { (Feld<Label>(f, "_problem"), 6), (Feld<Label>(anmeldung, "_status"), 2) })
        {
            zeile.Text = string.Join(" ", Enumerable.Repeat("Ein langer Hinweis, der nicht in eine Zeile passt.", saetze));
            var noetig = TextRenderer.MeasureText(zeile.Text, zeile.Font, new Size(zeile.Width, 0), TextFormatFlags.WordBreak).Height;
            Assert.True(zeile.Height >= noetig && zeile.Parent!.ClientRectangle.Contains(zeile.Bounds), $"{zeile.Bounds}, noetig {noetig}");
        }
    }

    // Waehrend der Bus eines Mitspielers ins Spiel gesetzt wird, sagt das Fenster wessen; danach nicht mehr.
    [Fact]
    public void Bau_eines_Mitspielerbusses_steht_im_Fenster()
    {
        using var f = Verbunden();
        var engine = Feld<Engine>(f, "_engine");
        var bruecke = Feld<Bridge>(engine, "_bridge");
        Setze(bruecke, "_tourScanning", true);   // der Bau wartet bis zu 2 s, bis das Lesen ruht
        // Busse, die fruehere Sitzungen im Spiel abgestellt haben, stuenden sonst bereit: dann wird nichts gebaut.
        var vorrat = (System.Collections.IList)typeof(Bridge).GetField("_freeAvatars", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
        lock (vorrat) vorrat.Clear();
        using var er = new System.Net.Sockets.UdpClient();
        var bus = new BusState { PlayerId = 0x2002, Name = "Er", KeyHash = BusState.KeyHashOf(Task.Run(Konto).GetAwaiter().GetResult().MpKey),
            BusPath = Bridge.DefaultBus, MapName = "", X = 10f, Z = 20f, QW = 1f }.ToBytes();
        bool Melden(Func<bool> bis) => Pumpen(() => { er.Send(bus, bus.Length, "127.0.0.1", _udpPort); return bis(); });
        var hinweis = string.Format(Loc.T("{0} wird gerade platziert – Bild kurz eingefroren"), "Er");
        Assert.True(Melden(() => engine.BautGerade == "Er"), engine.SpawnState);
        Rufe(f, "RefreshStatus");
        Assert.Equal(hinweis, Feld<Label>(f, "_problem").Text);
        Assert.True(Melden(() => engine.AvatarsReady == 1 && engine.BautGerade == ""), engine.SpawnState);
        Rufe(f, "RefreshStatus");
        Assert.NotEqual(hinweis, Feld<Label>(f, "_problem").Text);
        engine.Stop();
    }

    // Die Livekarte oeffnet, wohin man sie zuletzt an der Kopfzeile gezogen hat.
    [Fact]
    public void Livekarte_oeffnet_wo_sie_hingezogen_wurde()
    {
        static LivekarteForm Karte() => new(() => new(), () => "", null, null, null, null);
        using (var karte = Karte())
        {
            karte.Location = new Point(100, 100);
            karte.Show();
            Rufe(karte, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 20, 10, 0));
            Rufe(karte, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 70, 60, 0));
            Rufe(karte, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 70, 60, 0));
            Assert.Equal(new Point(150, 150), karte.Location);
        }
        using var wieder = Karte();
        Assert.Equal(new Point(150, 150), wieder.Location);
    }

    // Der Sprachumschalter der Anmeldung zeigt vor DE und EN die Flagge (Rot der deutschen, Blau der britischen).
    [Fact]
    public void Sprachumschalter_zeigt_die_Flaggen()
    {
        using var anmeldung = new LoginForm();
        foreach (var (name, farbe) in new[] { ("_langDe", Color.FromArgb(0xDD, 0, 0)), ("_langEn", Color.FromArgb(0x01, 0x21, 0x69)) })
        {
            var knopf = Feld<GlyphButton>(anmeldung, name);
            using var bild = new Bitmap(knopf.Width, knopf.Height);
            knopf.DrawToBitmap(bild, new Rectangle(Point.Empty, knopf.Size));
            Assert.Contains(Enumerable.Range(0, bild.Width * bild.Height).Select(i => bild.GetPixel(i % bild.Width, i / bild.Width)),
                p => Math.Abs(p.R - farbe.R) + Math.Abs(p.G - farbe.G) + Math.Abs(p.B - farbe.B) < 24);
        }
    }

    // 8. Von Hand bearbeitet: eine Zahl und ein Komma am Ende werden gelesen; eine Datei, die sich
    // nicht lesen laesst, ueberschreibt das Speichern nicht.
    [Fact]
    public void Einstellungen_lesen_jede_Art_und_ueberschreiben_keine_kaputte_Datei()
    {
        File.WriteAllText(Settings.Datei, "{ \"backend\": \"http://127.0.0.1:5080\", \"playerid\": 4711, \"wasserzeichen\": 0, }");
        Assert.Equal("http://127.0.0.1:5080", Settings.Get("backend", ""));
        Assert.Equal("4711", Settings.Get("playerid", ""));
        Settings.Save(new() { ["joinkey"] = "abc" });
        Assert.Equal("0", Settings.Get("wasserzeichen", "1"));
        Assert.Equal("abc", Settings.Get("joinkey", ""));

        const string kaputt = "{ \"backend\": \"http://127.0.0.1:5080\" \"joinkey\": 1 ";
        File.WriteAllText(Settings.Datei, kaputt);
        Settings.Save(new() { ["joinkey"] = "neu" });
        Assert.Equal(kaputt, File.ReadAllText(Settings.Datei));
    }
}
