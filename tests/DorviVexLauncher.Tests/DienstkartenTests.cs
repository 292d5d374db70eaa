using DorviVex.Launcher.Services;

namespace DorviVexLauncher.Tests;

/// <summary>Einen Dienst plant die Disposition nur auf Karten mit Fahrplänen (Karte.IstFahrtdatei).
/// Der OMSI-Ordner kommt aus der Umgebung, darum läuft die Klasse allein.</summary>
[CollectionDefinition("OMSI-Ordner", DisableParallelization = true)]
[Collection("OMSI-Ordner")]
public class DienstkartenTests
{
    [Fact]
    public void NurKartenMitFahrplaenenSindFahrtdateien()
    {
        var omsi = Path.Combine(Path.GetTempPath(), "jalbero-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(omsi, "maps", "Mit", "TTData"));
        File.WriteAllText(Path.Combine(omsi, "maps", "Mit", "TTData", "Linie 1.ttl"), "");
        Directory.CreateDirectory(Path.Combine(omsi, "maps", "Leer", "TTData"));
        Directory.CreateDirectory(Path.Combine(omsi, "maps", "Ohne"));
        Environment.SetEnvironmentVariable("JALBERO_OMSI_DIR", omsi);
        try
        {
            Assert.True(new Karten.Karte("Mit", "").IstFahrtdatei);
            Assert.False(new Karten.Karte("Leer", "").IstFahrtdatei);
            Assert.False(new Karten.Karte("Ohne", "").IstFahrtdatei);
        }
        finally { Environment.SetEnvironmentVariable("JALBERO_OMSI_DIR", null); }
    }

    // Ein Umlauf, der kurz vor 3 Uhr beginnt, steht am rechten Ende der Leiste und bekommt dort keinen zu langen Balken.
    [Fact]
    public void UmlaufKurzVorDreiUhrPasstAufDieLeiste()
    {
        var umlauf = new Fahrplaene.Umlauf("7", "12", "02:58", "04:10", 3, 90, []);
        Assert.InRange(umlauf.BalkenVor + umlauf.BalkenLang + umlauf.BalkenNach, 0.999, 1.001);
    }
}
