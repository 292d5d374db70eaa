/*
 * Feeds a full company state reply and then a market reply through the shared local server. It
 * checks that the yard bays, role rights, damage cases and offers all survive parsing. _antwort is
 * swapped between the two calls, so each call reads whichever reply is set at that moment.
 */
using DorviVex.Launcher.Services;

namespace DorviVexLauncher.Tests;

/// <summary>Die Antworten zu Betrieb und Markt gegen einen Server auf 127.0.0.1, so wie die Company-Seite sie liest.</summary>
public class CompanyStandTests : LokalerServer
{
    [Fact]
    public async Task StandUndMarktKommenGanzAn()
    {
        _antwort = (200, """{"ok":true,"nutzer":"Anton","betrieb":{"id":4,"name":"Talbus","hof":{"da":true,"buchten":[{"nr":1},{"nr":2,"gelenk":true}]},"rechte":[{"rolle":"inhaber","rechte":["kasse"],"fest":true},{"rolle":"fahrer","rechte":[],"fest":false}],"schadensfaelle":[{"zeit":"2026-09-11T09:12:00","wagen":2260,"text":"Scheibe","cent":-15000,"centText":"− 150,00 €","status":"offen"}]}}""");
        var b = (await CompanyClient.StandAsync())!.Betrieb;

        // Bay 1 has no gelenk flag and bay 2 has one; both must still parse.
        Assert.Equal(new long[] { 1, 2 }, b.Hof!.Buchten.Select(x => x.Nr));
        Assert.Equal(new[] { "inhaber", "fahrer" }, b.Rechte!.Select(r => r.Rolle));
        Assert.Equal("offen", b.Schadensfaelle![0].Status);

        _antwort = (200, """{"meinBetrieb":4,"angebote":[{"id":9,"betrieb":5,"betriebName":"Nordwestbus","wagen":1042,"cent":250000,"zustand":80}]}""");
        Assert.Equal(250000, Assert.Single((await CompanyClient.MarktAsync())!.Angebote).Cent);
    }
}
