using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DorviVex.Launcher.Services;

namespace DorviVex.Launcher.Views;

// Die Meldungsfenster des Launchers. Alle aus einem gemeinsamen Gerüst:
//   - Meldung = Titel + Text + Knöpfe «Ja»/«Nein» = DialogResult true/false.
//   - Wahl    = dazu bis zu 3 Auswahlklappen, Rückgabe die gewählten Elemente.

public partial class MeldungsFenster : Window
{
    /// <summary>
    /// Every public entry point builds the window through this constructor; Hinweis passes ja =
    /// null for the single-button layout, the question helpers always pass a label so both buttons
    /// stay visible.
    /// </summary>
    private MeldungsFenster(string titel, string text, string? ja, string? nein)
    {
        InitializeComponent();
        TxtTitel.Text = titel;
        TxtText.Text = text;
        if (ja is null)
        {
            // Sonderfall «Verstanden»: nur ein Knopf, und der ist Standardknopf.
            // Das ist der Standardknopf des Hinweisfensters: Enter schließt es.
            KnopfJa.Visibility = Visibility.Collapsed;
            // The one visible button is KnopfNein, so Hinweis ends with DialogResult false or with
            // the window closed; Hinweis ignores the result.
            KnopfNein.Content = Sprache.T(nein ?? "Verstanden");
            KnopfNein.Style = (Style)FindResource("AccentButton");
            KnopfNein.Margin = new Thickness(0);
            // KnopfNein also keeps IsCancel from the XAML, so in this layout Enter and Escape both
            // close the window through the same button.
            KnopfNein.IsDefault = true;
        }
        else
        {
            KnopfJa.Content = Sprache.T(ja);
            KnopfNein.Content = Sprache.T(nein ?? "Nein");
        }
    }

    // Ja/Nein-Frage; true = Knopf «Ja».
    public static bool Frage(Window? besitzer, string titel, string text, string? ja = null, string? nein = null)
    {
        var fenster = new MeldungsFenster(titel, text, ja ?? "Ja", nein);
        Besitzen(fenster, besitzer);
        return fenster.ShowDialog() == true;
    }

    // Dieselbe Frage mit einer Klappliste: Beschriftung + Elemente aus dem Aufrufer.
    // Rückgabe: Knopf «Ja» und das gewählte Element.
    public static (bool ja, object? gewaehlt) FrageMitWahl(Window? besitzer, string titel, string text, string beschriftung,
        System.Collections.IList elemente, object? vorgabe, string? ja = null, string? nein = null)
    {
        var fenster = new MeldungsFenster(titel, text, ja ?? "Ja", nein);
        if (elemente is not null && elemente.Count > 0)
        {
            fenster.TxtWahl1.Text = beschriftung;
            fenster.Wahl1.ItemsSource = elemente;
            // If vorgabe is not among elemente, the ComboBox leaves SelectedItem null, and the
            // next line then falls back to the first entry.
            fenster.Wahl1.SelectedItem = vorgabe ?? elemente[0];
            if (fenster.Wahl1.SelectedItem is null) fenster.Wahl1.SelectedIndex = 0;
            fenster.WahlFeld1.Visibility = Visibility.Visible;
        }
        Besitzen(fenster, besitzer);
        // The selected item is returned even when the answer is «Nein»; callers must check the
        // bool before using it. With an empty or null list it is null.
        return (fenster.ShowDialog() == true, fenster.Wahl1.SelectedItem);
    }

    // Mit Wahl (Klappellisten): je Feld Beschriftung + Elemente + Vorauswahl; unbenutzte Felder
    // bleiben verborgen. Rückgabe: die drei gewählten Elemente, null wenn nicht bestätigt.
    public static object?[]? Wahl(Window? besitzer, string titel, string text,
        (string beschriftung, System.Collections.IList elemente, object? vorgabe)[] felder,
        string? ja = null, string? nein = null)
    {
        var fenster = new MeldungsFenster(titel, text, ja ?? "Ja", nein);
        var reihen = new[]
        {
            (fenster.WahlFeld1, fenster.TxtWahl1, fenster.Wahl1),
            (fenster.WahlFeld2, fenster.TxtWahl2, fenster.Wahl2),
            (fenster.WahlFeld3, fenster.TxtWahl3, fenster.Wahl3),
        };
        // At most three fields are used; extra entries in felder are ignored, and fewer than three
        // leave the remaining rows hidden.
        for (int i = 0; i < reihen.Length && i < felder.Length; i++)
        {
            var (feld, txt, klapp) = reihen[i];
            // A field with a null or empty list stays hidden, and its slot in the result is null
            // even when the dialog is confirmed.
            if (felder[i].elemente is null || felder[i].elemente.Count == 0) continue;
            txt.Text = felder[i].beschriftung;
            klapp.ItemsSource = felder[i].elemente;
            // Die Vorgabe belegt sich selbst - sonst zeigt die Klapp sich leer.
            klapp.SelectedItem = felder[i].vorgabe ?? felder[i].elemente[0];
            if (klapp.SelectedItem is null) klapp.SelectedIndex = 0;
            feld.Visibility = Visibility.Visible;
        }
        Besitzen(fenster, besitzer);
        if (fenster.ShowDialog() != true) return null;
        // The result always has three slots in row order, so index i matches felder[i] regardless
        // of which rows were shown.
        return new object?[] { fenster.Wahl1.SelectedItem, fenster.Wahl2.SelectedItem, fenster.Wahl3.SelectedItem };
    }

    // Probebild: die Meldung «Neue Fassung» mit ihrer Ja/Nein-Frage und ihrer Klappliste
    // als PNG speichern, ohne das Fenster zu zeigen. Bei einem Fehler landet er neben dem Bild.
    internal static int Probebild(string pfad)
    {
        try
        {
            var fenster = new MeldungsFenster(Sprache.T("Bremen-Nord 2027: neue Fassung verfügbar"),
                Sprache.T("Auf dem Server liegt eine neuere Fassung der Erweiterung, als du zuletzt geholt hast.") + "\n\n" +
                Sprache.T("Das ist neu:") + "\nNeue Haltestelle Vegesack Bahnhof\nFahrplan Linie 90 ueberarbeitet\n\n" +
                Sprache.T("Umfang des Pakets: {0} MB.", "44") + "\n\n" +
                Sprache.T("Unter Download holst du sie dir – sie wird direkt in OMSI 2 eingebaut."),
                Sprache.T("Zum Download"), Sprache.T("Später"));
            fenster.TxtWahl1.Text = Sprache.T("Diese Meldung ausschalten");
            var einheiten = new System.Collections.Generic.List<string> { Sprache.T("nicht ausschalten"), Sprache.T("für {0} Tage", 30) };
            fenster.Wahl1.ItemsSource = einheiten;
            fenster.Wahl1.SelectedIndex = 1;
            fenster.WahlFeld1.Visibility = Visibility.Visible;

            // Inhalt aus dem Fenster lösen und auf dem Hintergrund ausmessen
            var inhalt = (UIElement)fenster.Content;
            // The content must be detached first, because an element can have only one logical
            // parent and cannot become the Border's child while the window still holds it.
            fenster.Content = null;
            var padding = new Border { Background = (Brush)Application.Current.Resources["Bg"], Child = inhalt, Width = fenster.Width };
            // Width is fixed at 540 and height is unbounded, so the measured height matches what
            // SizeToContent="Height" would give; the grid margin of 24 is included.
            padding.Measure(new Size(fenster.Width, double.PositiveInfinity));
            padding.Arrange(new Rect(0, 0, fenster.Width, padding.DesiredSize.Height));
            padding.UpdateLayout();

            // At 96 DPI one device-independent unit is one pixel, so the image is 540 pixels wide
            // and its height is rounded up so the last row of content is not cut off.
            var bild = new System.Windows.Media.Imaging.RenderTargetBitmap((int)fenster.Width,
                (int)System.Math.Ceiling(padding.DesiredSize.Height), 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bild.Render(padding);
            var kodierer = new System.Windows.Media.Imaging.PngBitmapEncoder();
            kodierer.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bild));
            using (var strom = System.IO.File.Create(pfad)) kodierer.Save(strom);
            return 0;
        }
        catch (System.Exception fehler) { System.IO.File.WriteAllText(pfad + ".fehler.txt", fehler.ToString()); return 1; }
    }

    // Reine Meldung mit einem Knopf (Vorgabe «Verstanden»).
    public static void Hinweis(Window? besitzer, string titel, string text, string? knopf = null)
    {
        var fenster = new MeldungsFenster(titel, text, null, knopf);
        Besitzen(fenster, besitzer);
        fenster.ShowDialog();
    }

    private static void Besitzen(Window fenster, Window? besitzer)
    {
        // Aufrufer ohne eigenes Fenster nehmen das Hauptfenster als Eigentümer; ist es nicht
        // sichtbar oder minimiert, erscheint die Meldung in der Bildschirmmitte.
        besitzer ??= Application.Current?.MainWindow;
        // An owner that is not loaded, hidden or minimized cannot host CenterOwner placement, so
        // the dialog is centred on screen instead.
        if (besitzer is not null && besitzer.IsLoaded && besitzer.IsVisible && besitzer.WindowState != WindowState.Minimized)
            fenster.Owner = besitzer;
        else
            fenster.WindowStartupLocation = WindowStartupLocation.CenterScreen;
    }

    /// <summary>
    /// DragMove is allowed only while the left button is down; the handler is attached only to
    /// MouseLeftButtonDown, which meets this condition.
    /// </summary>
    private void Ziehen(object s, MouseButtonEventArgs e) => DragMove();
    /// <summary>
    /// Setting DialogResult closes the modal window and becomes the return value of ShowDialog.
    /// </summary>
    private void JaGeklickt(object s, RoutedEventArgs e) => DialogResult = true;
    private void NeinGeklickt(object s, RoutedEventArgs e) => DialogResult = false;
}
