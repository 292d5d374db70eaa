/*
 * Runs the launcher's background jobs without windows: sending the trip-log folder, the presence
 * ping, and answering a request file from the company yard. The constructor points XDG_CONFIG_HOME
 * at a fresh temp folder. Dispose runs base.Dispose first, then restores the variable and deletes
 * the folder.
 */
using System.Text.Json;
using System.Windows.Threading;
using DorviVex.Launcher.Services;

namespace DorviVexLauncher.Tests;

/// <summary>Was der Launcher beim Start im Hintergrund laufen lässt, soweit es ohne WPF-Fenster läuft: die Post der
/// Fahrtenmappe, die Präsenz und die Antwort auf eine Anfrage des Firmenhofs. Einstellungen und Mappe liegen in
/// einem eigenen Ordner, der Server antwortet von 127.0.0.1.</summary>
public class HintergrundTests : LokalerServer
{
    private readonly string _ordner = Path.Combine(Path.GetTempPath(), "hintergrund-test-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Field initializers run before the constructor body overwrites the variable, so this keeps
    /// the earlier value, null included, for Dispose to put back.
    /// </summary>
    private readonly string? _konfigVorher = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public HintergrundTests() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _ordner);

    public override void Dispose()
    {
        base.Dispose();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _konfigVorher);
        // Failures while deleting are swallowed so cleanup cannot fail the run.
        try { Directory.Delete(_ordner, true); } catch { }
    }

    [Fact]
    public async Task MappenpostSchicktDieFahrtenbuecherUndHeftetSieAb()
    {
        Directory.CreateDirectory(Mappe.Ordner());
        var datei = Path.Combine(Mappe.Ordner(), "fahrtenbuch-2026-06-29.jsonl");
        // The blank middle line must be dropped: two lines go out, not three.
        File.WriteAllText(datei, "{\"art\":\"an\"}\n\n{\"art\":\"ab\"}\n");

        Assert.Equal(2, await Mappenpost.SendenAsync());

        Assert.Equal("/fahrtenbuch/offline", _pfad);
        var post = JsonDocument.Parse(_anfrage).RootElement;
        Assert.Equal("k+1", post.GetProperty("key").GetString());
        // Each line travels unchanged as a JSON string inside the zeilen array.
        Assert.Equal(new[] { "{\"art\":\"an\"}", "{\"art\":\"ab\"}" }, post.GetProperty("zeilen").EnumerateArray().Select(z => z.GetString()));
        // After sending, the file is kept under a .gesendet suffix and the folder reads as empty.
        Assert.True(File.Exists(datei + ".gesendet"));
        Assert.True(Mappe.Lesen().Leer);
    }

    [Fact]
    public async Task PraesenzMeldetDasGeraetUndNenntDieOffenen()
    {
        _antwort = (200, """{"offen":3}""");

        Assert.Equal("Im Launcher: 3 gerade online", Praesenz.Satz(await Praesenz.MeldenAsync()));

        Assert.Equal("/launcher/da", _pfad);
        // The device id sent must equal the one stored in settings under launcher_geraet.
        Assert.Equal(JalbeRo.Settings.Get("launcher_geraet", "-"), JsonDocument.Parse(_anfrage).RootElement.GetProperty("geraet").GetString());
    }

    [Fact]
    public void FirmenhofDienstBeantwortetDieAnfrageDatei()
    {
        // The reply is a file copied next to the test binaries under Daten.
        _antwort = (200, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Daten", "firmenhof-stand.json")));
        Directory.CreateDirectory(FirmenhofDienst.Ordner);
        File.WriteAllText(Path.Combine(FirmenhofDienst.Ordner, "firmenhof-dienst.json"), """{"anfrage":"a1","auftrag":8}""");
        var antwort = Path.Combine(FirmenhofDienst.Ordner, "firmenhof-dienst-antwort.json");

        FirmenhofDienst.Starten();
        // Die Uhr des Dienstes tickt nur, solange dieser Thread seinen Dispatcher laufen lässt
        var rahmen = new DispatcherFrame();
        var bis = DateTime.UtcNow.AddSeconds(20);
        var warten = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        // The frame keeps running while no answer file exists and the 20-second limit is not
        // reached; Continue false makes PushFrame return.
        warten.Tick += (_, _) => rahmen.Continue = !File.Exists(antwort) && DateTime.UtcNow < bis;
        warten.Start();
        // PushFrame blocks this thread while pumping its dispatcher, which is what lets the
        // service's timer fire.
        Dispatcher.PushFrame(rahmen);
        warten.Stop();

        var wurzel = JsonDocument.Parse(File.ReadAllText(antwort)).RootElement;
        Assert.Equal("a1", wurzel.GetProperty("anfrage").GetString());
        // For this request the service answers ok false with the given text, echoes the request id
        // and deletes the request file.
        Assert.False(wurzel.GetProperty("ok").GetBoolean());
        Assert.Equal("Diesen Dienst gibt es nicht mehr.", wurzel.GetProperty("text").GetString());
        Assert.False(File.Exists(Path.Combine(FirmenhofDienst.Ordner, "firmenhof-dienst.json")));
    }
}
