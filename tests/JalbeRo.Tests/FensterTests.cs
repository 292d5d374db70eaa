/*
 * Exercises the client's windows without a user. Probe methods draw the overlay and the sale image
 * to files, and the tests check those files' size and pixels. Dialogs are opened with ShowDialog
 * while a Shown handler clicks their buttons, so each modal loop ends on its own. Values seen
 * inside a handler go into locals and are asserted after the dialog returns.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using JalbeRo;

using static JalbeRo.Tests.Testhilfe;

namespace JalbeRo.Tests;

/// <summary>Die Fenster ueber OMSI und die Dialoge des Clients (Overlay, Meldung, Fahrschein, Update, Serverliste).</summary>
public class FensterTests
{
    [Fact]
    public void OverlayProbe_legt_die_drei_Lagen_als_Bild_ab()
    {
        var datei = NeueDatei("overlay.png");
        OverlayForm.Probe(datei);
        using var bild = new Bitmap(datei);
        using var f = new OverlayForm();
        // The probe stacks the three layers vertically, so the image is one form wide and three
        // forms high.
        Assert.Equal(new Size(f.Width, 3 * f.Height), bild.Size);
    }

    [Fact]
    public void FunkschalterProbe_alle_Faelle_stimmen() => Assert.Equal(0, OverlayForm.SchalterProbe());

    [Fact]
    public void MeldungProbe_alle_Faelle_stimmen() => Assert.Equal(0, MeldungForm.Probe());

    // --verkauf-bild, wie Main es ausfuehrt: der verkaufte Schein auf der dunklen Seite, links sein
    // Name in heller Schrift, rechts der Preis in Akzentrot.
    [Fact]
    public void Verkaufsbild_zeigt_den_Schein_auf_der_dunklen_Seite()
    {
        var datei = NeueDatei("verkauf.png");
        var exe = Path.Combine(AppContext.BaseDirectory, "JalbeRo.exe");
        // A separate mono process draws the sale image as Main does for --verkauf-bild, given the
        // ticket name, the price value and the dark scheme.
        using (var lauf = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" --verkauf-bild \"{datei}\" Monatskarte 5490 dunkel") { UseShellExecute = false })!)
            Assert.True(lauf.WaitForExit(60000) && lauf.ExitCode == 0);
        using var bild = new Bitmap(datei);
        // Counts the pixels that pass the colour test in columns von to bis-1, from row 30 down to
        // the bottom edge.
        int Zaehlen(int von, int bis, Func<Color, bool> passt) =>
            Enumerable.Range(von, bis - von).Sum(x => Enumerable.Range(30, bild.Height - 30).Count(y => passt(bild.GetPixel(x, y))));

        // The centre pixel six rows above the bottom edge must be exactly the dark page
        // background.
        Assert.Equal(ColorTranslator.FromHtml("#1c1d20").ToArgb(), bild.GetPixel(bild.Width / 2, bild.Height - 6).ToArgb());
        Assert.True(Zaehlen(0, bild.Width / 2, c => c.R > 200 && c.G > 200 && c.B > 200) > 100, "kein Name");
        Assert.True(Zaehlen(bild.Width / 2, bild.Width, c => c.R > 180 && c.G < 120 && c.B < 100) > 100, "kein Preis");
    }

    static List<ServerEntry> Server() => new()
    {
        new ServerEntry { Name = "Hamburg", Host = "127.0.0.1", Port = 4000 },
        new ServerEntry { Name = "Bremen", Host = "127.0.0.1", Port = 4001 },
    };

    /// <summary>
    /// Single throws unless exactly one control of type T matches, so a renamed or duplicated
    /// button fails the test.
    /// </summary>
    static T Steuerelement<T>(Form f, Func<T, bool> passt) where T : Control =>
        f.Controls.OfType<T>().Single(passt);

    [Fact]
    public void Serverliste_tritt_dem_gewaehlten_Server_bei()
    {
        var server = Server();
        ServerEntry? gewaehlt = null;
        using var f = new ServerBrowserForm(server, e => gewaehlt = e);
        f.Shown += (_, _) =>
        {
            // Selecting index 1 before clicking Beitreten must hand the second entry to the
            // callback and hide the form.
            Steuerelement<ListBox>(f, _ => true).SelectedIndex = 1;
            Steuerelement<Button>(f, b => b.Text == "Beitreten").PerformClick();
        };
        f.ShowDialog();
        Assert.Same(server[1], gewaehlt);
        Assert.False(f.Visible);
    }

    [Fact]
    public void Serverliste_ohne_Auswahl_tritt_nicht_bei_und_bleibt_offen()
    {
        int beigetreten = 0;
        using var f = new ServerBrowserForm(Server(), _ => beigetreten++);
        string hinweis = "";
        f.Shown += (_, _) =>
        {
            // With nothing selected, the click must leave the callback uncalled and show the hint
            // label. The handler closes the form itself, otherwise ShowDialog would never return.
            Steuerelement<Button>(f, b => b.Text == "Beitreten").PerformClick();
            hinweis = Steuerelement<Label>(f, _ => true).Text;
            f.Close();
        };
        f.ShowDialog();
        Assert.Equal(0, beigetreten);
        Assert.Equal("Bitte einen Server aus der Liste auswählen.", hinweis);
    }

    [Fact]
    public void Update_abgelehnt_schliesst_mit_Cancel()
    {
        using var f = new UpdateForm(new Updater.Info("9.9.9", "Neue Haltestellenansagen"), "schluessel");
        f.Shown += (_, _) => Steuerelement<Button>(f, b => b.Text == "Nein").PerformClick();
        Assert.Equal(DialogResult.Cancel, f.ShowDialog());
    }
}
