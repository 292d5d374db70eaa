/*
 * Wires real FunkClient and OverlayForm pairs the way MainForm does and drives them by simulated
 * clicks against a test game server. Because client state changes arrive asynchronously, each test
 * polls with Warten and then calls SetFunk. That pushes the client's current state into the
 * overlay before its texts are compared. Dispose stops every client and the server, then restores
 * the WinForms context setting.
 */
using System.Diagnostics;
using System.Drawing;
using System.Net.Http;
using System.Net.Http.Json;
using JalbeRo;
using static JalbeRo.Tests.Testhilfe;

namespace JalbeRo.Tests;

/// <summary>Das Funk-Overlay, wie das Hauptfenster es an den FunkClient anschliesst, mit zwei
/// Fahrern am Stand-in-Spielserver: Anruf, Nachricht an eine Linie, Quittung und Unfallmeldung;
/// dazu seine Profilansicht.</summary>
[Collection("Sprache und Konto")]
public sealed class FunkOverlayTests : IDisposable
{
    readonly Spielserver.Server _server = SpielserverStarten().server;
    /// <summary>
    /// Every client made by Fahrer is collected here so that Dispose can stop its polling.
    /// </summary>
    readonly List<FunkClient> _funk = new();
    readonly bool _autoInstall = System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall;

    // Ohne Nachrichtenschleife darf das Overlay den Test nicht auf den WinForms-Kontext setzen,
    // sonst kaeme kein await mehr zurueck.
    public FunkOverlayTests() => System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = false;

    public void Dispose()
    {
        foreach (var f in _funk) f.Stop();
        _server.Dispose();
        System.Windows.Forms.WindowsFormsSynchronizationContext.AutoInstall = _autoInstall;
    }

    static Point Mitte(Rectangle r) => new(r.X + r.Width / 2, r.Y + r.Height / 2);
    /// <summary>
    /// This is the centre of the Halb(..., false) part of the call button; the call test uses it to
    /// place, accept and end a call.
    /// </summary>
    static readonly Point Links = Mitte(OverlayForm.Halb(OverlayForm.RRufKnopf, false));

    static async Task Warten(Func<bool> bis) => Assert.True(await Testhilfe.Warten(bis), "Zeit abgelaufen");

    /// <summary>Ein angemeldeter Fahrer: sein FunkClient laeuft, das Overlay haengt daran wie im
    /// Hauptfenster. Fertig, wenn die erste Abfrage beim Server war (sie meldet immer etwas Neues).</summary>
    async Task<(FunkClient f, OverlayForm o)> Fahrer(string name, bool anmelden = true)
    {
        // Without registration the key is empty, which lets a second client reuse a name, as after
        // a restart.
        var key = anmelden ? (await Backend.RegisterAsync(name, "geheim123", name + "@example.org")).acc!.MpKey : "";
        var f = new FunkClient(Backend.BaseUrl, name, key);
        var o = new OverlayForm();
        MainForm.FunkAnschliessen(o, () => f);
        _funk.Add(f);
        bool gemeldet = false;
        // Changed is hooked before Start, so the notice from the first poll cannot be missed.
        f.Changed += () => gemeldet = true;
        f.Start();
        await Warten(() => gemeldet);
        o.SetFunk(f);
        return (f, o);
    }

    /// <summary>Setzt "disponent" an den Leitstellenplatz des Stand-ins.</summary>
    async Task<FunkClient> Disponent()
    {
        var (f, _) = await Fahrer("disponent");
        // The server command puts this client on the control-centre seat; the broadcasts and the
        // second accident report below happen only after that.
        _server.Befehl("leitstelle disponent");
        return f;
    }

    /// <summary>So schreibt die Leitstelle (Weboberflaeche) eine Nachricht an einen Fahrer oder eine Linie.</summary>
    static async Task Leitstelle(string an, string text)
    {
        using var http = new HttpClient();
        (await http.PostAsJsonAsync(Backend.BaseUrl + "/funk/broadcast", new { from = "disponent", text, an })).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task Anruf_angenommen_beide_sehen_Gespraech_und_Ende()
    {
        var (anna, annaO) = await Fahrer("anna");
        var (bernd, berndO) = await Fahrer("bernd");
        annaO.SetSpieler(new[] { "bernd" }, new string[0]);
        // x 40, five pixels below the top of RSpieler, lies in the first player row, which selects
        // the only listed player.
        annaO.Klick(new Point(40, OverlayForm.RSpieler.Y + 5));
        Assert.Equal(string.Format(Loc.T("{0} ausgewählt"), "bernd"), annaO.Status);
        annaO.Klick(Links);
        // The caller's left button starts the call and puts the callee in ringing; the callee's
        // left button then accepts it.
        await Warten(() => bernd.State == "ringing");
        berndO.SetFunk(bernd);
        Assert.Equal(string.Format(Loc.T("{0} funkt dich an"), "anna"), berndO.RufText());

        berndO.Klick(Links);
        await Warten(() => anna.State == "active" && bernd.State == "active");
        annaO.SetFunk(anna);
        berndO.SetFunk(bernd);
        Assert.Equal(string.Format(Loc.T("Funk mit {0}"), "bernd"), annaO.RufText());
        Assert.Equal(string.Format(Loc.T("Funk mit {0}"), "anna"), berndO.RufText());
        Assert.Equal(("Auflegen", ""), berndO.RufKnoepfe());

        // Hanging up returns both clients to idle, and both overlays then report the end.
        annaO.Klick(Links);
        await Warten(() => anna.State == "idle" && bernd.State == "idle");
        annaO.SetFunk(anna);
        berndO.SetFunk(bernd);
        Assert.Equal(Loc.T("Funkspruch beendet"), annaO.Status);
        Assert.Equal(Loc.T("Funkspruch beendet"), berndO.Status);
    }

    [Fact]
    public async Task Nachricht_an_eine_Linie_erreicht_nur_deren_Fahrer()
    {
        var (anna, annaO) = await Fahrer("anna");
        var (bernd, _) = await Fahrer("bernd");
        await Disponent();
        // wie das Hauptfenster sie aus dem Spiel setzt
        anna.MeineLinie = "12";
        bernd.MeineLinie = "7";
        await Leitstelle("Linie: 12", "Umleitung: bitte der ausgeschilderten Strecke folgen, Haltestellen entfallen.");
        await Leitstelle("", "An alle");
        // The line-12 driver gets two messages (the line message and the one for everyone), while
        // the line-7 driver gets only the one for everyone.
        await Warten(() => anna.Postfach.Count == 2 && bernd.Postfach.Count == 1);
        Assert.Equal("An alle", bernd.Postfach[0].Text);
        annaO.SetFunk(anna);
        Assert.Contains(Loc.Satz("Umleitung: bitte der ausgeschilderten Strecke folgen, Haltestellen entfallen."), annaO.PostfachZeilen());
    }

    [Fact]
    public async Task Quittung_geht_an_den_Server()
    {
        var (anna, annaO) = await Fahrer("anna");
        await Disponent();
        await Leitstelle("anna", "Bitte Fahrzeugzustand prüfen und Kurs im Launcher bestätigen.");
        // A message to one named driver sets QuittungLaeuft; the acknowledge button is clicked
        // only after that.
        await Warten(() => anna.QuittungLaeuft);
        annaO.SetFunk(anna);
        annaO.Klick(Mitte(OverlayForm.Halb(OverlayForm.RQuKnopf, false)));
        await Warten(() => annaO.Status == Loc.T("Quittung gesendet: Verstanden"));

        // nach einem Neustart kommt das Postfach neu vom Server, mit seiner Quittung
        var (neu, neuO) = await Fahrer("anna", anmelden: false);
        await Warten(() => neu.Postfach.Count == 1);
        neuO.SetFunk(neu);
        Assert.Contains(Loc.T("Verstanden - Nachricht bestätigt."), neuO.PostfachZeilen());
        Assert.False(neu.QuittungLaeuft);
    }

    [Fact]
    public async Task Unfallmeldung_geht_an_die_Leitstelle()
    {
        var (anna, annaO) = await Fahrer("anna");
        var unfall = Mitte(OverlayForm.Halb(OverlayForm.RLsKnopf, true));
        annaO.Klick(unfall);
        // With nobody on the control-centre seat, the report is refused and only the status text
        // changes.
        await Warten(() => annaO.Status == Loc.T("Leitstelle nicht besetzt – keine Meldung möglich"));

        var leitstelle = await Disponent();
        annaO.Klick(unfall);
        // The same click after the dispatcher takes the seat reaches the dispatcher's client as an
        // accident call from this driver.
        await Warten(() => leitstelle.LsCallFrom == "anna" && leitstelle.LsCallUnfall);
        annaO.SetFunk(anna);
        Assert.Equal(Loc.T("Unfall gemeldet — Leitstelle informiert"), annaO.RufText());
    }

    // Ein gebuchtes Profil kennt der Stand-in nicht (seine Konten sind frei): der eigene Listener
    // des Tests antwortet auf /profil mit zwoelf Fahrten.
    [Fact]
    public async Task Profil_zeigt_Kennzahlen_und_die_letzten_zehn_Fahrten()
    {
        // Binding port 0 lets the system pick a free port, which is released again and handed to
        // HttpListener.
        var frei = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        frei.Start();
        var port = ((System.Net.IPEndPoint)frei.LocalEndpoint).Port;
        frei.Stop();
        using var http = new System.Net.HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{port}/");
        http.Start();
        Backend.BaseUrl = $"http://127.0.0.1:{port}";
        _ = Task.Run(async () =>
        {
            // Only one request is answered: the one the profile click sends to Backend.BaseUrl.
            var k = await http.GetContextAsync();
            var fahrt = new { datum = DateTime.Today.ToString("yyyy-MM-dd"), karte = "HB_2027", bus = "MB_O530", linie = "12", ziel = "Bf Vegesack", meter = 6636, sekunden = 796, xp = 26, grund = "" };
            // gebucht is true only when the query carries the key that ProfilAnschliessen
            // supplies.
            var json = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { username = "anna", gebucht = k.Request.QueryString["key"] == "schluessel",
                xp = 1200, stufe = 3, xpJeStufe = 500, fahrten = 40, meter = 265440, puenktlich = 30, sekunden = 31840, letzte = Enumerable.Repeat(fahrt, 12), xpStufeBis = 1500 });
            k.Response.ContentType = "application/json";
            k.Response.OutputStream.Write(json, 0, json.Length);
            k.Response.Close();
        });
        using var o = new OverlayForm();
        MainForm.ProfilAnschliessen(o, () => "schluessel");
        o.SetSpieler(new[] { "bernd" }, new string[0]);
        var spieler = new Point(40, OverlayForm.RSpieler.Y + 5);

        o.Klick(Mitte(OverlayForm.RProfil));
        // Worked numbers: 30 of 40 rides on time give 75 %, and 265440 m show as 265.4. 31840 s
        // make 8 h 50 min, and 1500 minus 1200 XP leaves 300 to level 4. Only ten of the twelve
        // rides are kept, and today's date shows as Heute with line and destination.
        await Warten(() => o.Fahrten.Length == 10);
        Assert.Equal(new OverlayForm.Fahrt(Loc.T("Heute"), "12 · Bf Vegesack"), o.Fahrten[0]);
        Assert.Equal(new[] { "40", 265.4.ToString("N1"), "8:50 h", "75 %", "300" }, o.ProfilZahlen().Select(z => z.Wert));
        Assert.Equal(string.Format(Loc.T("XP bis {0}"), Loc.T("Stufe") + " 4"), o.ProfilZahlen()[4].Name);
        // While the profile is shown, a click on the player row selects nothing; after a second
        // click on the profile button, the same click selects the player.
        o.Klick(spieler);
        Assert.Equal("", o.Status);

        o.Klick(Mitte(OverlayForm.RProfil));
        o.Klick(spieler);
        Assert.Equal(string.Format(Loc.T("{0} ausgewählt"), "bernd"), o.Status);
    }
}
