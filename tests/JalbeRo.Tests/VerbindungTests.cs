using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using JalbeRo;
using static JalbeRo.Tests.Testhilfe;

namespace JalbeRo.Tests;

/// <summary>Verbinden wie das Programm: Engine haengt sich an das Ersatzspiel (stubs/OmsiHook) und spricht
/// ueber ServerLink mit dem Relay, auf das die Serverliste des Stand-in-Spielservers zeigt.</summary>
[Collection("OMSI laeuft")]
public sealed class VerbindungTests : IDisposable
{
    readonly Spielserver.Server _server;
    // Der Client sucht OMSI ueber den Prozessnamen: ein schlafender Prozess namens Omsi steht fuer das Spiel.
    readonly Process _spiel = OmsiStarten();
    readonly int _udpPort;

    public VerbindungTests()
    {
        (_server, _udpPort) = SpielserverStarten();
    }

    public void Dispose()
    {
        _spiel.Kill();
        _spiel.WaitForExit();
        _server.Dispose();
    }

    static async Task<IPEndPoint> Relay()
    {
        var eintrag = Assert.Single((await Backend.GetServersAsync())!);
        return new IPEndPoint(IPAddress.Parse(eintrag.Host), eintrag.Port);
    }

    // Die Schluesselpruefung waehrend der Verbindung: das Relay weist einen unbekannten Schluessel
    // mit "OMPX" ab, Engine zeigt den Grund, den das Hauptfenster in seine Problemzeile setzt.
    [Fact]
    public async Task Unbekannter_Schluessel_wird_vom_Relay_abgewiesen()
    {
        using var engine = new Engine();
        Assert.True(await engine.StartAsync(await Relay(), Bridge.DefaultBus, "Ich", 0x1003, "0123456789abcdef0123456789abcdef"));
        Assert.True(await Warten(() => engine.Abgewiesen.Length > 0), engine.Problem);
        Assert.Equal("Schlüssel unbekannt.", engine.Abgewiesen);
        engine.Stop();
    }

    // Endet der Einzelspieler, meldet die Fahrtenmappe den Bus mit dem letzten Stand ab und schreibt nicht mehr mit.
    [Fact]
    public async Task Einzelspieler_endet_mit_der_Abmeldung_in_der_Fahrtenmappe()
    {
        var ordner = Path.GetDirectoryName(NeueDatei("mappe"))!;
        Fahrtenmappe.FuerProbeUmlenken(ordner);
        using var hook = new OmsiHook.OmsiHook();
        await hook.AttachToOMSI(false);
        hook.Globals.Map.Filename = @"maps\Testkarte\global.cfg";
        try
        {
            using var engine = new Engine();
            Assert.True(await engine.EinzelStartAsync(Bridge.DefaultBus, "Ich", 0x1004, "0123456789abcdef0123456789abcdef"), engine.Problem);
            Assert.True(await Warten(() => engine.Local?.MapName == "Testkarte"), engine.Problem);
            engine.Stop();
            var ab = System.Text.Json.JsonDocument.Parse(Directory.GetFiles(ordner, "fahrtenbuch-*.jsonl").SelectMany(File.ReadAllLines).Last()).RootElement;
            Assert.Equal(("ab", "Ich", "Testkarte"), (ab.GetProperty("art").GetString(), ab.GetProperty("name").GetString(), ab.GetProperty("map").GetString()));
            Assert.False(Fahrtenmappe.Laeuft);
        }
        finally { Fahrtenmappe.FuerProbeUmlenken(""); hook.Globals.Map.Filename = ""; }
    }

    // Sitzt der Fahrer beim Start schon in einer Fahrt, ist der erste Eintrag trotzdem die Anmeldung.
    [Fact]
    public void Fahrtenmappe_beginnt_mit_der_Anmeldung_auch_mitten_in_der_Fahrt()
    {
        var ordner = Path.GetDirectoryName(NeueDatei("mappe-an"))!;
        Fahrtenmappe.FuerProbeUmlenken(ordner);
        try
        {
            Fahrtenmappe.Start(0x1004, "Ich");
            Fahrtenmappe.Takt(new BusState { MapName = "Testkarte", SchedLine = 2, SchedTour = 5, SchedTourEntry = 1, SchedTrip = 3, SchedStartDay = 0 });
            Fahrtenmappe.Ende(null);
            var erste = System.Text.Json.JsonDocument.Parse(Directory.GetFiles(ordner, "fahrtenbuch-*.jsonl").SelectMany(File.ReadAllLines).First()).RootElement;
            Assert.Equal(("an", 2), (erste.GetProperty("art").GetString(), erste.GetProperty("linieIdx").GetInt32()));
        }
        finally { Fahrtenmappe.FuerProbeUmlenken(""); }
    }

    // Das Hauptfenster holt beim Anlegen die Serverliste und fragt danach jeden Server nach Spielern und Ping.
    // Sein await kehrt wie unter Application.Run auf den Fensterthread zurueck. Monos WindowsFormsSynchronizationContext
    // stellt ueber ein prozessweites Steuerelement zu, das dem Thread gehoert, der ihn zuerst nutzte; der Testlauf wechselt
    // die Threads, darum bringt der Test einen eigenen Kontext auf seinem Thread mit (und Steuerelemente ersetzen ihn nicht).
    sealed class Fensterkontext(Control bote) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? zustand) => bote.BeginInvoke(d, zustand);
    }

    [Fact]
    public void Serverliste_fuellt_die_Serverwahl()
    {
        var kontext = SynchronizationContext.Current;
        WindowsFormsSynchronizationContext.AutoInstall = false;
        using var bote = new Control();
        bote.CreateControl();
        SynchronizationContext.SetSynchronizationContext(new Fensterkontext(bote));
        try
        {
            using var f = new MainForm();
            f.CreateControl();
            var server = Alle(f).OfType<ComboBox>().Single();
            for (var uhr = Stopwatch.StartNew(); uhr.ElapsedMilliseconds < 10000 && !((string?)server.SelectedItem ?? "").Contains(" ms"); Thread.Sleep(20))
                Application.DoEvents();
            var eintrag = (string)Assert.Single(server.Items.Cast<object>());
            Assert.StartsWith($"Spielserver 127.0.0.1  (127.0.0.1:{_udpPort})  · " + string.Format(Loc.T("online · {0} Spieler"), 0), eintrag);
            Assert.Equal(0, server.SelectedIndex);
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(kontext);
            WindowsFormsSynchronizationContext.AutoInstall = true;
        }
    }

    static IEnumerable<Control> Alle(Control c) => c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(Alle(k)));
}
