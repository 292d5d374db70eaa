using JalbeRo;

namespace JalbeRo.Tests;

/// <summary>Die Regeln der Freundeszeile: wer online gilt und welcher Satz unter dem Namen steht.</summary>
public class FreundZeileTests
{
    [Theory]
    [InlineData("multi", false, true)]
    [InlineData("launcher", false, true)]
    [InlineData(" Offline ", false, false)]
    [InlineData("", false, false)]
    [InlineData("", true, true)]
    public void IstOnline(string status, bool imRaum, bool online)
        => Assert.Equal(online, FreundZeile.IstOnline(status, imRaum));

    [Theory]
    [InlineData("multi", false, "Grundorf", "im Multiplayer", " · Grundorf")]
    [InlineData("single", false, "", "im Singleplayer", "")]
    [InlineData("irgendwas", false, "", "im Spiel", "")]
    [InlineData("", true, "", "fährt in einem privaten Raum", "")]
    [InlineData("offline", false, "Grundorf", "offline", "")]
    public void StatusSatz(string status, bool imRaum, string karte, string satz, string rest)
        => Assert.Equal(Loc.T(satz) + rest, FreundZeile.StatusSatz(status, imRaum, karte));
}
