/*
 * Tests the Hofdatei sync and the plugin copy against a fresh temp copy of the fictional OMSI
 * folder shipped with the test output. Each test builds its own copy with OmsiKopie, points
 * JALBERO_OMSI_DIR at it only for the call under test, then checks the returned report or the
 * files left in the copy.
 */
using JalbeRo;

namespace JalbeRo.Tests;

/// <summary>Der Hofdatei-Abgleich und die Plugin-Kopie beim Einrichten, an einem ausgedachten OMSI-Ordner.</summary>
[Collection("Prozessweit")]
public class HofAbgleichTests
{
    static string OmsiKopie()
    {
        var quelle = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Daten", "omsi");
        var ziel = Path.Combine(Path.GetTempPath(), "jalbero-test-" + Guid.NewGuid().ToString("N"));
        foreach (var datei in Directory.GetFiles(quelle, "*", SearchOption.AllDirectories))
        {
            // Substring drops the source prefix plus its separator, so ".../omsi/Hofdateien/x"
            // lands at "<ziel>/Hofdateien/x".
            var neu = Path.Combine(ziel, datei.Substring(quelle.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(neu)!);
            File.Copy(datei, neu);
        }
        return ziel;
    }

    static string Abgleichen(string omsi)
    {
        // Cleared in finally so a throwing Ausfuehren cannot leave the variable pointing at this
        // copy for later tests.
        Environment.SetEnvironmentVariable("JALBERO_OMSI_DIR", omsi);
        try { HofAbgleich.Ausfuehren(); }
        finally { Environment.SetEnvironmentVariable("JALBERO_OMSI_DIR", null); }
        return HofAbgleich.Bericht;
    }

    [Fact]
    public void Ausfuehren_gleicht_die_Busse_ab_und_berichtet()
    {
        var omsi = OmsiKopie();
        Assert.Equal("Hofdateien: alles aktuell (1 Dateien in 1 Bussen)", Abgleichen(omsi));
        Assert.Contains("BusA|linie.hof|", File.ReadAllText(Path.Combine(omsi, "Hofdateien", "_verteilt.txt")));
    }

    [Fact]
    public void Ohne_Sammelordner_gibt_es_nichts_abzugleichen()
    {
        var omsi = OmsiKopie();
        // Without the collection folder the sync reports an empty string and does not create the
        // folder.
        Directory.Delete(Path.Combine(omsi, "Hofdateien"), true);
        Assert.Equal("", Abgleichen(omsi));
        Assert.False(Directory.Exists(Path.Combine(omsi, "Hofdateien")));
    }

    // Ein neueres Plugin gleicher Groesse ersetzt das alte; danach ist es aktuell.
    [Fact]
    public void Ein_neues_Plugin_gleicher_Groesse_wird_kopiert()
    {
        var omsi = OmsiKopie();
        var plugins = Path.Combine(AppContext.BaseDirectory, "plugins");
        Directory.CreateDirectory(plugins);
        Directory.CreateDirectory(Path.Combine(omsi, "plugins"));
        // "neu" and "alt" are both three characters long, so the two files have the same size.
        File.WriteAllText(Path.Combine(plugins, "JalbeRo.opl"), "neu");
        File.WriteAllText(Path.Combine(omsi, "plugins", "JalbeRo.opl"), "alt");
        Environment.SetEnvironmentVariable("JALBERO_OMSI_DIR", omsi);
        try
        {
            Assert.Equal("installiert", PluginInstaller.EnsureInstalled());
            // A second call reporting "aktuell" shows the first call left the installed file
            // matching the source.
            Assert.Equal("aktuell", PluginInstaller.EnsureInstalled());
        }
        finally
        {
            Environment.SetEnvironmentVariable("JALBERO_OMSI_DIR", null);
            // The plugins folder under the shared base directory is removed so later tests do not
            // find it.
            Directory.Delete(plugins, true);
        }
        Assert.Equal("neu", File.ReadAllText(Path.Combine(omsi, "plugins", "JalbeRo.opl")));
    }
}
