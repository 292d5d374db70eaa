/*
 * Runs launcher start-up steps without windows: the update check, the page wish left by the
 * client, the desktop shortcut, silent login and reading subscriber details. The constructor
 * points the config and desktop folders into a fresh temp folder. Dispose puts back both variables
 * and the two Basis addresses the tests overwrite, then removes the folder.
 */
using System.Text.Json;
using DorviVex.Launcher;
using DorviVex.Launcher.Services;

// Konto, Server-Adressen und Einstellungsordner sind prozessweit: die Testklassen laufen nacheinander.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorviVexLauncher.Tests;

/// <summary>Was MainWindow und App beim Start anstoßen, soweit es ohne WPF läuft: Update-Prüfung,
/// Seitenwunsch des Clients, Verknüpfung, stille Anmeldung und Patreon-Angaben. Einstellungen und
/// Schreibtisch liegen in einem eigenen Ordner, die Server antworten von 127.0.0.1.</summary>
public class StartTests : LokalerServer
{
    private readonly string _ordner = Path.Combine(Path.GetTempPath(), "start-test-" + Guid.NewGuid().ToString("N"));
    private readonly string? _konfigVorher = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string? _schreibtischVorher = Environment.GetEnvironmentVariable("XDG_DESKTOP_DIR");
    /// <summary>
    /// The Basis addresses are static, so their previous values are kept here and written back in
    /// Dispose.
    /// </summary>
    private readonly string _updateVorher = LauncherUpdater.Basis;
    private readonly string _patreonVorher = PatreonAnmeldung.Basis;

    public StartTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_ordner, "config"));
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.Combine(_ordner, "Schreibtisch"));
    }

    public override void Dispose()
    {
        base.Dispose();
        LauncherUpdater.Basis = _updateVorher;
        PatreonAnmeldung.Basis = _patreonVorher;
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _konfigVorher);
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", _schreibtischVorher);
        try { Directory.Delete(_ordner, true); } catch { }
    }

    [Fact]
    public async Task UpdatePruefungFragtDenGewaehltenKanalNurWennEingestellt()
    {
        LauncherUpdater.Kanal = "test";
        _antwort = (200, """{"version":"99.0.0","notes":"neu"}""");

        // With UpdatePruefen false no request is made at all and null comes back.
        var aus = await LauncherUpdater.BeimStartAsync(new DorviVex.Launcher.Models.Einstellungen { UpdateBasis = _adresse, UpdatePruefen = false });
        Assert.Null(aus);
        Assert.Empty(_anfragen);

        // Checking is the default; the channel set above travels as kanal, and the key parameter
        // goes out empty.
        var info = await LauncherUpdater.BeimStartAsync(new DorviVex.Launcher.Models.Einstellungen { UpdateBasis = _adresse });
        Assert.Equal("99.0.0", info!.version);
        Assert.Equal("/launcher/version?key=&kanal=test", Assert.Single(_anfragen));

        // A reply naming the running version means no update, so null.
        _antwort = (200, $$"""{"version":"{{LauncherUpdater.AktuelleFassung}}"}""");
        Assert.Null(await LauncherUpdater.BeimStartAsync(new DorviVex.Launcher.Models.Einstellungen { UpdateBasis = _adresse }));
    }

    [Fact]
    public void SeitenwunschDesClientsGiltEinmal()
    {
        JalbeRo.Settings.Save(new Dictionary<string, string> { ["launcher_seite_wunsch"] = "mp" });

        // SeitenwunschNehmen hands out the stored wish and clears it, so the second call yields an
        // empty string.
        Assert.Equal("mp", Zustand.SeitenwunschNehmen());
        Assert.Equal("", Zustand.SeitenwunschNehmen());
    }

    [Fact]
    public void VerknuepfungMerktSichDenRechner()
    {
        var schreibtisch = Environment.GetEnvironmentVariable("XDG_DESKTOP_DIR")!;
        Directory.CreateDirectory(schreibtisch);
        // A shortcut the user already has must keep its content.
        File.WriteAllText(Path.Combine(schreibtisch, "JalbeRo.lnk"), "vom Benutzer");

        // Verknuepfung ist internal; Mono scheitert an InternalsVisibleTo des WPF-Programms, daher über Reflexion
        typeof(Zustand).Assembly.GetType("DorviVex.Launcher.Services.Verknuepfung")!.GetMethod("EinmalAnlegen")!.Invoke(null, null);

        var gemerkt = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(JalbeRo.Settings.Datei))!;
        // Exactly one settings key starting with lnk_ is set to 1, and the existing file is left
        // as it was.
        Assert.Equal("1", Assert.Single(gemerkt, p => p.Key.StartsWith("lnk_")).Value);
        Assert.Equal("vom Benutzer", File.ReadAllText(Path.Combine(schreibtisch, "JalbeRo.lnk")));
    }

    [Fact]
    public async Task StilleAnmeldungMeldetDasKontoDemLauncher()
    {
        // Clears any account left by earlier tests so the login really has to take place.
        JalbeRo.Hosting.KontoGesetzt("");
        JalbeRo.Settings.Save(new Dictionary<string, string>
            { ["remember"] = "1", ["accountuser"] = "Anton", ["passenc"] = JalbeRo.Secret.Protect("geheim1") });
        _antwort = (200, """{"username":"Anton","mpkey":"k-anton","email":"","zugang":"free"}""");
        var gemeldet = 0;
        void Melden() => gemeldet++;
        // The handler is removed in finally so it cannot count events from later tests.
        JalbeRo.Hosting.Angemeldet += Melden;
        try
        {
            Assert.True(await JalbeRo.Hosting.StilleAnmeldungAsync());
        }
        finally { JalbeRo.Hosting.Angemeldet -= Melden; }

        // One /login request, one Angemeldet event, and the returned mpkey becomes the key seen by
        // Hosting and CompanyClient alike.
        Assert.Equal("/login", Assert.Single(_anfragen));
        Assert.Equal(1, gemeldet);
        Assert.Equal("k-anton", JalbeRo.Hosting.Schluessel);
        Assert.True(CompanyClient.Angemeldet);
    }

    [Fact]
    public async Task PatreonAngabenKommenZurGemerktenSitzung()
    {
        PatreonAnmeldung.Basis = _adresse;
        _antwort = (200, """{"name":"Anton","unterstuetzer":true,"stufe":2}""");

        var konto = await PatreonAnmeldung.AngabenLesenAsync(new DorviVex.Launcher.Models.PatreonKonto { Sitzung = "s 1" });

        // The session id is URL-encoded, so its space travels as %20.
        Assert.Equal("/patreon-status.php?sitzung=s%201", Assert.Single(_anfragen));
        Assert.Equal("Anton", konto!.Name);
        Assert.Equal(2, konto.Stufe);
        // Without a session no request is made and null comes back; the request count stays at
        // one.
        Assert.Null(await PatreonAnmeldung.AngabenLesenAsync(new DorviVex.Launcher.Models.PatreonKonto()));
        Assert.Single(_anfragen);
    }
}
