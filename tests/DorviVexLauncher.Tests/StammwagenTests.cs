/*
 * Marks car 17 as a regular car through CompanyClient and checks the POST path and a body carrying
 * the key, the car number and zuweisen true. No _antwort is set here, yet the call must report ok.
 */
using System.Text.Json;
using DorviVex.Launcher.Services;

namespace DorviVexLauncher.Tests;

/// <summary>Der Stammwagen-Knopf einer Fuhrpark-Zeile: sein Aufruf gegen einen Server auf 127.0.0.1.</summary>
public class StammwagenTests : LokalerServer
{
    [Fact]
    public async Task SetzenSchicktWagenUndSchluessel()
    {
        var (ok, fehler) = await CompanyClient.StammwagenAsync(17, true);

        // fehler serves as the failure message if ok is false.
        Assert.True(ok, fehler);
        Assert.Equal("/company/wagen/stamm", _pfad);
        var inhalt = JsonDocument.Parse(_anfrage).RootElement;
        Assert.Equal("k+1", inhalt.GetProperty("key").GetString());
        Assert.Equal(17, inhalt.GetProperty("wagen").GetInt64());
        Assert.True(inhalt.GetProperty("zuweisen").GetBoolean());
    }
}
