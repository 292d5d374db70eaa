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
        Assert.Equal(new Size(f.Width, 3 * f.Height), bild.Size);
    }

    [Fact]
    public void FunkschalterProbe_alle_Faelle_stimmen() => Assert.Equal(0, OverlayForm.SchalterProbe());

    [Fact]
    public void MeldungProbe_alle_Faelle_stimmen() => Assert.Equal(0, MeldungForm.Probe());

    [Fact]
    public void Verkaufsbild_wird_in_Fenstergroesse_geschrieben()
    {
        // Die Schritte von Main fuer --verkauf-bild out.png Monatskarte 5490 dunkel
        var datei = NeueDatei("verkauf.png");
        using (var f = new FahrscheinForm())
        {
            f.Palette(true);
            f.Setze("Monatskarte", 5490);
            f.CreateControl();
            using var bmp = new Bitmap(f.Width, f.Height);
            f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
            bmp.Save(datei, System.Drawing.Imaging.ImageFormat.Png);
            using var gelesen = new Bitmap(datei);
            Assert.Equal(f.Size, gelesen.Size);
        }
    }

    static List<ServerEntry> Server() => new()
    {
        new ServerEntry { Name = "Hamburg", Host = "127.0.0.1", Port = 4000 },
        new ServerEntry { Name = "Bremen", Host = "127.0.0.1", Port = 4001 },
    };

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
