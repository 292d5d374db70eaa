using System.Windows;
using System.Windows.Input;
using DorviVex.Launcher.Services;

namespace DorviVex.Launcher.Views;

/// <summary>
/// Spaetfahrt anbieten – Datum, Uhrzeit, Karte, Plaetze, Notiz
/// Eingetragen wird ueber TerminClient.
/// </summary>
public partial class VerabredungFenster : Window
{
    /// <summary>Laeuft gerade eine Anfrage? Dann kein zweiter Klick.</summary>
    private bool _laeuft;

    /// <summary>
    /// Prueflauf: Fenster aufbauen, ohne anzuzeigen.
    /// </summary>
    internal static VerabredungFenster FuerProbe() => new();

    /// <summary>
    /// The constructor is private, so every instance comes from Zeigen or FuerProbe.
    /// </summary>
    private VerabredungFenster()
    {
        InitializeComponent();

        // Ab 18 Uhr wird der naechste Tag vorgeschlagen.
        var vorschlag = DateTime.Now.Hour >= 18 ? DateTime.Today.AddDays(1) : DateTime.Today;
        FeldDatum.SelectedDate = vorschlag;
        FeldUhr.Text = "19:00";
        FeldPlaetze.Text = "";

        // Die installierten Karten zur Auswahl; eine andere darf eingetippt werden.
        var karten = new List<Karten.Karte>();
        // A failing map listing only logs and leaves the list empty, so the window still opens and
        // the hint asks for a typed folder name.
        try { karten = Karten.Liste(); }
        catch (Exception ex) { Protokoll.Schreiben("Verabredung: Karten - " + ex.Message); }
        FeldKarte.ItemsSource = karten;
        TxtKartenHinweis.Text = karten.Count > 0
            ? Sprache.T("Aus deinen {0} installierten Karten – oder eine andere eintippen.", karten.Count)
            : Sprache.T("Keine Karten gefunden – trag den Ordnernamen ein.");
    }

    /// <summary>
    /// Besitzer setzen, wenn es einen gibt – sonst das Hauptfenster, sofern
    /// vorhanden.
    /// </summary>
    public static bool Zeigen(Window? besitzer)
    {
        var fenster = new VerabredungFenster();
        // The owner is never the window itself; without an owner it falls back to the main window,
        // and if there is none either it stays unowned.
        if (besitzer is not null && besitzer != fenster) { fenster.Owner = besitzer; }
        else if (Application.Current?.MainWindow is { } h && h != fenster) { fenster.Owner = h; }
        return fenster.ShowDialog() == true;
    }

    private void Ziehen(object _, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) { DragMove(); }
    }

    private void Abbrechen(object _, RoutedEventArgs e) => DialogResult = false;

    private void Fehler(string text)
    {
        TxtFehler.Text = text;
        TxtFehler.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Uhrzeit lesen – "19:00", "19" oder "1900".</summary>
    internal static TimeSpan? UhrzeitLesen(string? roh)
    {
        // Dots and commas count as separators, so "19.30" and "19,30" read as 19:30.
        var s = (roh ?? "").Trim().Replace('.', ':').Replace(',', ':');
        if (s.Length == 0) { return null; }

        // "19" und "1900" mitnehmen.
        if (!s.Contains(':'))
        {
            // Four digits split two and two: "1930" becomes "19:30"; one or two digits get ":00",
            // so "7" becomes "07:00" in effect.
            if (s.Length == 4 && s.All(char.IsDigit)) { s = s[..2] + ":" + s[2..]; }
            else if (s.All(char.IsDigit) && s.Length <= 2) { s += ":00"; }
        }
        var teile = s.Split(':');
        // Three digits such as "930" match neither rule, have no colon and end up here as
        // unreadable.
        if (teile.Length < 2) { return null; }
        if (!int.TryParse(teile[0], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var h)) { return null; }
        if (!int.TryParse(teile[1], System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var m)) { return null; }
        // Only 0–23 hours and 0–59 minutes pass; "24:00" and "19:60" return null.
        if (h < 0 || h > 23 || m < 0 || m > 59) { return null; }
        return new TimeSpan(h, m, 0);
    }

    private async void Ausschreiben(object _, RoutedEventArgs e)
    {
        // Guards against a second click while the request awaits; the button is also disabled.
        if (_laeuft) { return; }
        Fehler("");

        // Reihenfolge so, dass der Cursor da landet, wo es hakt.
        var titel = FeldTitel.Text.Trim();
        if (titel.Length == 0)
        {
            Fehler(Sprache.T("Ohne Titel geht es nicht."));
            FeldTitel.Focus();
            return;
        }

        if (FeldDatum.SelectedDate is not { } tag)
        {
            Fehler(Sprache.T("Wähle zuerst einen Tag."));
            return;
        }

        var uhr = UhrzeitLesen(FeldUhr.Text);
        if (uhr is null)
        {
            Fehler(Sprache.T("Die Uhrzeit lässt sich nicht lesen – zum Beispiel 19:00."));
            FeldUhr.Focus();
            return;
        }

        // Leer ist erlaubt, kaputt nicht: "zehn" ist kein Platz.
        long platz = 0;
        var rohPlatz = FeldPlaetze.Text.Trim();
        // An empty field leaves platz at 0; only non-empty text that is not a long is rejected.
        if (rohPlatz.Length > 0 && !long.TryParse(rohPlatz, out platz))
        {
            Fehler(Sprache.T("Die Platzzahl lässt sich nicht lesen."));
            FeldPlaetze.Focus();
            return;
        }

        _laeuft = true;
        KnopfAus.IsEnabled = false;
        var (liste, fehler) = await TerminClient.NeuAsync(
            (FeldKarte.Text ?? "").Trim(), tag.Date + uhr.Value, titel, FeldNotiz.Text.Trim(), platz);
        // Both are reset before the result is checked, so a failed request leaves the form
        // editable for another try.
        _laeuft = false;
        KnopfAus.IsEnabled = true;

        // Ohne Liste die Server-Meldung zeigen und den Entwurf stehen lassen.
        if (liste is null) { Fehler(fehler); return; }

        // Closing with true only after a list came back lets Zeigen report success.
        DialogResult = true;
    }
}
