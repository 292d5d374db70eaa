using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DorviVex.Launcher.Services;

namespace DorviVex.Launcher.Views;

// Kleine Helfer, die die Teile der Seite gemeinsam rufen.
public partial class CompanySeite
{
    private static Brush Farbe(string name) => (Brush)Application.Current.Resources[name];

    private static Brush Tinte() => Farbe("Fg");

    private static Visibility Sicht(ToggleButton r) => r.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;

    // Die Zeile unter der Seite: grün für Erfolg, rot für Fehler; leer blendet sie aus.
    private void Melden(string text, bool ok = true)
    {
        TxtMeldung.Text = text;
        TxtMeldung.Foreground = Farbe(ok ? "Green" : "CoRot");
        TxtMeldung.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // Nach einer Anfrage: Fehler melden, sonst neu laden und auf den Reiter zurück.
    private async Task NachAsync(CompanyClient.Antwort a, ToggleButton reiter = null)
    {
        if (!a.Ok)
        {
            Melden(a.KeinZugang ? Sprache.T("Für Company brauchst du die Erweiterung JalbeRo: Company.") : a.Fehler, ok: false);
            return;
        }
        await LadenAsync();
        if (reiter is null) return;
        GruppeZu(reiter).IsChecked = true;
        reiter.IsChecked = true;
    }

    // Die Nummer, die ein Knopf in seinem Tag trägt.
    private static long Nummer(object sender) => (sender as FrameworkElement)?.Tag switch
    {
        long l => l,
        int i => i,
        string s when long.TryParse(s, out var n) => n,
        _ => 0
    };

    // Die Abschnitte der Seite, jede Phase zeigt danach nur ihre.
    private void Alles(Visibility v)
    {
        foreach (var teil in new FrameworkElement[] { KartaKeinKonto, KarteZugang, KarteEinladungen, AbschnittGruendung,
                     AbschnittPruefung, AbschnittBetrieb, AbschnittAdmin, AbschnittPostfach, KartePlan })
            teil.Visibility = v;
    }

    // Die Gruppe, in deren Leiste der Reiter steht; die Unterreiter des Fahrers gehören zum Dienst.
    private ToggleButton GruppeZu(ToggleButton reiter) =>
        LeisteBetrieb.Children.Contains(reiter) ? GruppeBetrieb
        : LeisteAuswertung.Children.Contains(reiter) ? GruppeAuswertung
        : LeisteVerwaltung.Children.Contains(reiter) ? GruppeVerwaltung
        : GruppeDienst;

    // Hat die Rolle das Recht? Der Inhaber immer; steht die Rolle nicht in den Rechten des
    // Betriebs, gilt der Standard.
    private static bool Recht(CompanyClient.Betrieb b, string rolle, bool inhaber, string recht, bool standard)
    {
        if (inhaber) return true;
        var eintrag = b.Rechte?.FirstOrDefault(r => string.Equals(r.Rolle, rolle, StringComparison.OrdinalIgnoreCase));
        return eintrag is null ? standard : eintrag.Rechte.Contains(recht, StringComparer.OrdinalIgnoreCase);
    }

    private void GefahreneUmschalten(object sender, RoutedEventArgs e) => ListeGefahren.Visibility = Sicht(KnopfGefahren);

    // Ein Hinweis unter dem Tagesplan, orange beim Warnen.
    private void Hinweis(string titel, string text, bool warnen)
    {
        var inhalt = new StackPanel();
        inhalt.Children.Add(new TextBlock { Text = titel, FontWeight = FontWeights.SemiBold, Foreground = Farbe(warnen ? "CoOrange" : "CoGruen") });
        inhalt.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Foreground = Farbe("FgMuted") });
        TagesplanHinweise.Children.Add(new Border
        {
            Child = inhalt, Padding = new Thickness(10, 8, 10, 8), Margin = new Thickness(0, 0, 8, 8), CornerRadius = new CornerRadius(6),
            Background = Farbe(warnen ? "CoOrangeGrund" : "CoGruenGrund"), BorderBrush = Farbe(warnen ? "CoOrangeRand" : "CoGruenRand"),
            BorderThickness = new Thickness(1)
        });
    }

    private static ImageSource AusBytes(byte[] bytes)
    {
        if (bytes is null || bytes.Length == 0) return null;
        var bild = new BitmapImage();
        bild.BeginInit();
        bild.CacheOption = BitmapCacheOption.OnLoad;
        bild.StreamSource = new MemoryStream(bytes);
        bild.EndInit();
        bild.Freeze();
        return bild;
    }

    // Das Schachbrett hinter Logos mit Transparenz, einmal gebaut.
    private static Brush Schachbrett()
    {
        if (_schach != null) return _schach;
        var felder = new GeometryGroup();
        felder.Children.Add(new RectangleGeometry(new Rect(0, 0, 8, 8)));
        felder.Children.Add(new RectangleGeometry(new Rect(8, 8, 8, 8)));
        var zeichnung = new DrawingGroup();
        zeichnung.Children.Add(new GeometryDrawing(Brushes.White, null, new RectangleGeometry(new Rect(0, 0, 16, 16))));
        zeichnung.Children.Add(new GeometryDrawing(Brushes.LightGray, null, felder));
        var pinsel = new DrawingBrush(zeichnung) { TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 16, 16), ViewportUnits = BrushMappingMode.Absolute };
        pinsel.Freeze();
        return _schach = pinsel;
    }
}
