/*
 * Runs the live map probe with console output captured, and opens the repaint window without a
 * connection. The Prozessweit collection keeps these tests from running in parallel with others.
 */
using System.Drawing;
using System.Windows.Forms;
using JalbeRo;

namespace JalbeRo.Tests;

/// <summary>
/// Die Karte setzt Roadmaps Schalter, den Exit-Code und die Konsole des Prozesses um, darum
/// laeuft sie fuer sich allein.
/// </summary>
[CollectionDefinition("Prozessweit", DisableParallelization = true)]
public class Prozessweit { }

/// <summary>Die Livekarte (--karte-probe) und das Repaint-Fenster.</summary>
[Collection("Prozessweit")]
public class KarteTests
{
    [Fact]
    public void KarteProbe_legt_die_Aufnahmen_ab_und_das_Ziehen_stimmt()
    {
        var ordner = Path.Combine(Path.GetTempPath(), "jalbero-test-" + Guid.NewGuid().ToString("N"));
        var aus = new StringWriter();
        var alt = Console.Out;
        Console.SetOut(aus);
        // ExitCode is reset first so that a nonzero value afterwards can only come from the probe;
        // Console.Out is restored in finally.
        Environment.ExitCode = 0;
        try { KarteProbe.Laufen(ordner); }
        finally { Console.SetOut(alt); }
        string bericht = aus.ToString();

        Assert.Equal(0, Environment.ExitCode);
        Assert.DoesNotContain("FEHLER", bericht);
        // Exactly five drag checks must report that the point stays under the pointer.
        Assert.Equal(5, bericht.Split('\n').Count(z => z.StartsWith("ok") && z.Contains("Punkt bleibt unter dem Zeiger")));
        Assert.Equal(18, Directory.GetFiles(ordner, "karte_*.png").Length);
        using var kopf = new Bitmap(Path.Combine(ordner, "karte_kopf.png"));
        Assert.Equal(760, kopf.Width);
    }

    [Fact]
    public void Repaint_ohne_Verbindung_zeigt_keine_Liste_und_fordert_nichts_an()
    {
        // Ohne laufende Verbindung hat die Engine keine Bridge: keine Repaints, kein aktives Schema.
        using var engine = new Engine();
        using var f = new RepaintForm(engine);
        int eintraege = -1;
        string vorher = "", nachher = "";
        f.Shown += (_, _) =>
        {
            eintraege = f.Controls.OfType<ListBox>().Single().Items.Count;
            var hinweis = f.Controls.OfType<Label>().Single();
            vorher = hinweis.Text;
            // Clicking Lackieren with nothing selected only swaps the hint text; CurrentRepaintFs
            // staying -1 shows that no repaint was requested.
            f.Controls.OfType<Button>().Single(b => b.Text == "Lackieren").PerformClick();
            nachher = hinweis.Text;
            f.Close();
        };
        f.ShowDialog();
        Assert.Equal(0, eintraege);
        Assert.Equal("Keine Repaints gefunden - erst mit OMSI verbinden.", vorher);
        Assert.Equal("Bitte ein Repaint aus der Liste auswählen.", nachher);
        Assert.Equal(-1, engine.CurrentRepaintFs);
    }
}
