/*
 * Runs the support probe and the bug-report client against the local server. The tests cover
 * filing a report with a log file, reading a thread, turning server failures into text and
 * downloading an attachment. Each test gets its own temp folder, created in the constructor and
 * deleted after the base fixture is disposed.
 */
using DorviVex.Launcher.Services;

namespace DorviVexLauncher.Tests;

/// <summary>--support-probe und BugClient gegen einen Server auf 127.0.0.1.</summary>
public class SupportTests : LokalerServer
{
    private readonly string _ordner = Path.Combine(Path.GetTempPath(), "support-test-" + Guid.NewGuid().ToString("N"));

    public SupportTests() => Directory.CreateDirectory(_ordner);

    public override void Dispose()
    {
        base.Dispose();
        Directory.Delete(_ordner, true);
    }

    [Fact]
    public void SupportProbe() => Assert.Equal(0, DorviVex.Launcher.Services.SupportProbe.Laufen(Path.Combine(_ordner, "probe")));

    [Fact]
    public async Task MeldenSchicktDateienUndLiestDieEigenenMeldungen()
    {
        var log = Path.Combine(_ordner, "2025-01-02_10-00-00_Anton.log");
        File.WriteAllText(log, "Protokollzeile");
        _antwort = (200, """{"meldungen":[{"id":7,"titel":"Bus weg","status":"in_bearbeitung","ungelesen":1,"anhaenge":[{"name":"logfile.txt","art":"omsilog"}]}]}""");

        // Only the log path is given; the two further strings stay empty.
        var (liste, fehler) = await BugClient.MeldenAsync("Bus weg", "verschwindet", log, "", "", default);

        Assert.Equal("", fehler);
        Assert.Equal("/bug/melden", _pfad);
        Assert.Contains("k+1", _anfrage);
        Assert.Contains("Protokollzeile", _anfrage);
        // The log's content and the key go out, but no part named absturz.
        Assert.DoesNotContain("name=absturz", _anfrage);
        var m = Assert.Single(liste!);
        // Kopf joins # and the id with the title; status in_bearbeitung does not count as closed.
        Assert.Equal("#7 Bus weg", m.Kopf);
        Assert.False(m.Geschlossen);
        Assert.Equal("omsilog", Assert.Single(m.Anhaenge).Art);
    }

    [Fact]
    public async Task VerlaufBringtStatusUndAntworten()
    {
        _antwort = (200, """{"status":"geloest","antworten":[{"von":"Support","text":"behoben"}]}""");

        var (antworten, status, _) = await BugClient.VerlaufAsync(7);

        // The key is percent-encoded in the query and the id follows as a plain number.
        Assert.Equal("/bug/verlauf?key=k%2B1&id=7", _pfad);
        Assert.Equal("geloest", status);
        Assert.Contains("behoben", Assert.Single(antworten!).ToString());
    }

    [Fact]
    public async Task FehlerDesServersWerdenZuText()
    {
        _antwort = (403, """{"error":"Kein Zugriff"}""");
        // An error status with a JSON error field yields that text and a null list.
        var (liste, fehler) = await BugClient.AlleAsync();
        Assert.Null(liste);
        Assert.Equal("Kein Zugriff", fehler);

        // A 500 with a body that is not JSON gives an empty status and the generic translated
        // message.
        _antwort = (500, "kaputt");
        var (_, status, hinweis) = await BugClient.VerlaufAsync(7);
        Assert.Equal("", status);
        Assert.Equal(Sprache.T("Das hat gerade nicht geklappt."), hinweis);

        // Pointing the base address at port 1 on loopback makes the download fail with the
        // no-answer message and an empty path.
        JalbeRo.Backend.BaseUrl = "http://127.0.0.1:1";
        var (pfad, weg) = await BugClient.LogHolenAsync(new BugClient.Meldung { Id = 7 }, _ordner);
        Assert.Equal("", pfad);
        Assert.Equal(Sprache.T("Der Server antwortet nicht."), weg);
    }

    [Fact]
    public async Task AnhangLandetMitMeldungsnummerImOrdner()
    {
        _antwort = (200, "OMSI-Log");
        // with sets the report id on a copy; the download uses it in the query and in the file
        // name meldung-7_logfile.txt.
        var anhang = new BugClient.Anhang("logfile.txt", "omsilog") with { MeldungId = 7 };

        var (pfad, _) = await BugClient.AnhangHolenAsync(anhang, _ordner);

        Assert.Equal("/bug/anhang?key=k%2B1&id=7&art=omsilog", _pfad);
        Assert.Equal(Path.Combine(_ordner, "meldung-7_logfile.txt"), pfad);
        Assert.Equal("OMSI-Log", File.ReadAllText(pfad));
    }
}
