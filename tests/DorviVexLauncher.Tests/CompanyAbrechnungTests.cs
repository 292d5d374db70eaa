/*
 * Checks that the company page's weekly statement and history calls hit the expected paths and map
 * the JSON replies, including parts a reply leaves out. Each test sets _antwort on the shared
 * local-server base, calls a static CompanyClient method, then inspects the recorded _pfad and the
 * parsed result.
 */
using DorviVex.Launcher.Services;

namespace DorviVexLauncher.Tests;

/// <summary>Abrechnung und Chronik der Company-Seite gegen einen Server auf 127.0.0.1.</summary>
public class CompanyAbrechnungTests : LokalerServer
{
    [Fact]
    public async Task AbrechnungBringtWochenMitPostenUndHoehepunkten()
    {
        _antwort = (200, """[{"kw":50,"von":"2026-12-07","bis":"2026-12-13","fahrten":12,"meter":84000,"xp":610,"puenktlich":9,"posten":[{"art":"Fahrteinnahmen","cent":48000,"text":"480,00 €","anzahl":12},{"art":"Löhne","cent":-12000,"text":"","anzahl":12}],"hoehepunkte":[{"zeit":"2026-12-09T18:00:00","text":"Erster Nachtdienst","art":"gut"}]},{"kw":49,"von":"2026-11-30","bis":"2026-12-06","fahrten":8,"meter":51000,"xp":400,"puenktlich":8}]""");

        var wochen = await CompanyClient.AbrechnungAsync();

        // The + in the key k+1 arrives percent-encoded as %2B in the query.
        Assert.Equal("/company/abrechnung?key=k%2B1", _pfad);
        Assert.Equal(new long[] { 50, 49 }, wochen!.Select(w => w.Kw));
        // The two items add up to 48000 − 12000 = 36000 cents; the empty text of the wage item
        // plays no part in the sum.
        Assert.Equal(36000, wochen[0].Posten!.Sum(p => p.Cent));
        Assert.Equal("gut", Assert.Single(wochen[0].Hoehepunkte!).Art);
        // Week 49 sends no posten key, so the list stays null rather than empty.
        Assert.Null(wochen[1].Posten);
    }

    [Fact]
    public async Task ChronikBringtEintraegeUndMeilensteine()
    {
        _antwort = (200, """{"eintraege":[{"zeit":"2026-12-01T09:00:00","text":"Betrieb gegründet"}],"meilensteine":[{"titel":"Der Anfang","erreicht":"2026-12-01"},{"titel":"100 Fahrten"}]}""");

        var chronik = await CompanyClient.ChronikAsync();

        Assert.Equal("/company/chronik?key=k%2B1", _pfad);
        Assert.Equal("Betrieb gegründet", Assert.Single(chronik!.Eintraege!).Text);
        // A milestone without erreicht comes back as an empty string, not null.
        Assert.Equal(new[] { "2026-12-01", "" }, chronik.Meilensteine!.Select(m => m.Erreicht));
    }
}
