using System.Reflection;
using System.Windows.Forms;
using JalbeRo;

using static JalbeRo.Tests.Testhilfe;

namespace JalbeRo.Tests;

/// <summary>Das Hauptfenster: die Selbsttests, die Main fuer seine Regeln startet, und das Fenster
/// selbst, wie der Launcher es mit Hosting.ImLauncher anlegt.</summary>
[Collection("Sprache und Konto")]
public class MainFormTests
{
    [Fact]
    public void OverlayRegelProbe_alle_Faelle_stimmen()
    {
        var datei = NeueDatei("overlay-regel.txt");
        OverlayRegelProbe.Laufen(datei);
        var text = File.ReadAllText(datei);
        Assert.Contains("Bestanden:", text);
        Assert.DoesNotContain("FEHL", text);
    }

    [Fact]
    public void FahrtenProbe_alle_Faelle_stimmen()
    {
        var datei = NeueDatei("fahrten.txt");
        FahrtenProbe.Laufen(datei);
        var text = File.ReadAllText(datei);
        Assert.Contains("Bestanden:", text);
        Assert.DoesNotContain("FEHLER", text);
    }

    // Unter Mono gibt es kein user32: beide Tasten gelten als belegt, F6/F7 kommen ueber die
    // zugestellte WM_HOTKEY-Nachricht trotzdem an.
    [Fact]
    public void TastenProbe_alle_Faelle_stimmen()
    {
        var aus = new StringWriter();
        var alt = Console.Out;
        Console.SetOut(aus);
        int code;
        try { code = MainForm.TastenProbe(); }
        finally { Console.SetOut(alt); }
        Assert.True(code == 0, aus.ToString());
    }

    static IEnumerable<Control> Alle(Control c) => c.Controls.Cast<Control>().SelectMany(k => new[] { k }.Concat(Alle(k)));

    // Verbinden ohne gewaehlten Server: das Fenster warnt mit seinem eigenen Satz. Die Warnung
    // ist modal; ein Takt in ihrer Schleife liest sie ab und schliesst sie.
    [Fact]
    public void Verbinden_ohne_Server_warnt()
    {
        var vorher = Hosting.ImLauncher;
        Hosting.ImLauncher = true;
        try
        {
            using var f = new MainForm();
            f.CreateControl();
            var server = Alle(f).OfType<ComboBox>().Single();
            server.Items.Clear();
            var gesehen = "";
            using var takt = new System.Windows.Forms.Timer { Interval = 100 };
            takt.Tick += (_, _) =>
            {
                foreach (Form w in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (w == f || w.GetType().Name != "MessageBoxForm") continue;
                    var feld = w.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                    gesehen = feld?.GetValue(w) as string ?? w.Text;
                    w.Close();
                }
            };
            takt.Start();
            f.VerbindungUmschalten();
            takt.Stop();
            Assert.Equal(Loc.T("Bitte einen Server aus der Liste auswählen."), gesehen);
        }
        finally { Hosting.ImLauncher = vorher; }
    }

    // Was der Launcher aus dem Profil hereinreicht, steht danach als Kennzahlen im Fenster.
    [Fact]
    public void Kennzahlen_vom_Launcher_stehen_im_Fenster()
    {
        using var f = new MainForm();
        f.KennzahlenSetzen(1234, 3, 8, 198962, 10, 3, 61000, 12000, 66, 0.5);
        var zahlen = Alle(f).OfType<Kennzahl>().ToList();
        Assert.Equal(4, zahlen.Count);
        Assert.Equal((1234L).ToString("N0"), zahlen[0].Wert);
        Assert.Equal((1989.62m).ToString("N2") + " €", zahlen[1].Wert);
        Assert.Equal("61 km", zahlen[3].Wert);
    }

    // Der Funk-Knopf wird bei jedem Stand neu beschriftet und bleibt dabei in der gewaehlten Sprache.
    [Fact]
    public void Funkknopf_steht_in_der_gewaehlten_Sprache()
    {
        var vorher = Loc.Lang;
        Loc.NurJetzt("en");
        try
        {
            using var f = new MainForm();
            // wie nach jedem Funk-Wechsel im Takt
            typeof(MainForm).GetMethod("UpdateFunkButton", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(f, null);
            var funk = (Control)typeof(MainForm).GetField("_funk", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(f)!;
            Assert.Equal("Radio", funk.Text);
        }
        finally { Loc.NurJetzt(vorher); }
    }

    // Ein Text, den das Programm nach dem ersten Uebersetzen setzt, folgt dem naechsten Sprachwechsel.
    [Fact]
    public void Spaeter_gesetzter_Text_folgt_dem_Sprachwechsel()
    {
        var vorher = Loc.Lang;
        try
        {
            using var knopf = new Button { Text = "Verbinden" };
            Loc.NurJetzt("en");
            Loc.Localize(knopf);
            knopf.Text = Loc.T("Trennen");
            Loc.NurJetzt("fr");
            Loc.Localize(knopf);
            Assert.Equal(Loc.T("Trennen"), knopf.Text);
        }
        finally { Loc.NurJetzt(vorher); }
    }
}
