/*
 * Lets the user pick a vehicle, repaint, Hof and entry point for a map, then starts OMSI 2 through
 * OmsiStart.Starten at a preset time. The constructor loads the bus list, reselects the bus
 * remembered for this map and fills the repaint, Hof and entry fields, each of which depends on
 * the current bus or map. Read errors in any list are logged and leave that list empty rather than
 * stopping the dialog. Only after a successful start are the chosen bus and entry saved per map,
 * so the next opening restores them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorviVex.Launcher.Services;

namespace DorviVex.Launcher.Views;

/// <summary>
/// Das Mitfahren-Fenster: Fahrzeug, Repaint, Hof und Einstieg wählen und OMSI 2
/// auf der Karte zur gewünschten Zeit starten.
/// </summary>
public partial class MitfahrenFenster : Window
{
    /// <summary>
    /// Fixed at construction; the map also keys both remembered settings.
    /// </summary>
    private readonly string _karte;
    private readonly DateTime _wann;
    /// <summary>
    /// Starts empty so the bus field still gets a list when Busse.Liste throws.
    /// </summary>
    private List<Busse.Bus> _busse = new();

    // Das im Feld gewählte Fahrzeug.
    private DorviVex.Launcher.Services.Busse.Bus? Bus =>
        FeldBus.SelectedItem as DorviVex.Launcher.Services.Busse.Bus;

    private MitfahrenFenster(string karte, DateTime wann, string titel)
    {
        InitializeComponent();
        _karte = karte; _wann = wann;

        TxtWas.Text = titel;
        TxtWann.Text = Sprache.T("OMSI 2 startet auf {0} und stellt die Uhr auf {1}.", Karten.Ersatz(karte),
            wann.ToString("dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("de-DE")));
        try { _busse = Busse.Liste(); }
        catch (Exception fehler) { Protokoll.Fehler("Mitfahren: Busse lesen", fehler); }
        FeldBus.ItemsSource = _busse;
        // The stored value has the form "Ordner|Datei", as written by Starten; any value that does
        // not split into exactly two parts is ignored.
        var merker = JalbeRo.Settings.Get(BusMerker(karte), "");
        if (merker.Length > 0)
        {
            var teile = merker.Split('|');
            if (teile.Length == 2) FeldBus.SelectedItem = _busse.FirstOrDefault(
                x => string.Equals(x.Ordner, teile[0], StringComparison.OrdinalIgnoreCase) && string.Equals(x.Datei, teile[1], StringComparison.OrdinalIgnoreCase));
        }
        // With no bus selected, the repaint list is filled here so it still holds its base-coat
        // entry.
        if (FeldBus.SelectedItem is null) RepaintsFuellen();
        // Without a bus, HoefeFuellen asks Hoefe.Liste for an empty folder name.
        HoefeFuellen();
        EinstiegeFuellen();
    }

    // Für das Probebild: das Fenster erzeugen, ohne es zu zeigen.
    internal static MitfahrenFenster FuerProbe(string karte, DateTime wann, string titel) => new(karte, wann, titel);

    // true = OMSI wurde gestartet.
    public static bool Zeigen(Window? besitzer, string karte, DateTime wann, string titel)
    {
        var fenster = new MitfahrenFenster(karte, wann, titel);
        // The owner is set only when one is given and it is not the dialog itself.
        if (besitzer is not null && !ReferenceEquals(besitzer, fenster)) fenster.Owner = besitzer;
        return fenster.ShowDialog() == true;
    }

    // Die Einstiege der Karte; ohne Einstiege bleibt das Feld verborgen.
    private void EinstiegeFuellen()
    {
        // Returns quietly while the field is null.
        if (FeldEinstieg is null) return;
        List<Einstiege.Einstieg> einstiege;
        try { einstiege = Einstiege.Liste(_karte); }
        catch (Exception fehler) { Protokoll.Fehler("Mitfahren: Einstiege lesen", fehler); einstiege = new(); }

        var hat = einstiege.Count > 0;
        FeldEinstieg.Visibility = hat ? Visibility.Visible : Visibility.Collapsed;
        if (TxtEinstiegLabel is not null)
            TxtEinstiegLabel.Visibility = hat ? Visibility.Visible : Visibility.Collapsed;
        // Clearing the source leaves no stale entries from a previous fill.
        if (!hat) { FeldEinstieg.ItemsSource = null; return; }

        FeldEinstieg.ItemsSource = einstiege;
        var merk = JalbeRo.Settings.Get(EinstiegMerker(_karte), "");
        if (merk.Length > 0) FeldEinstieg.SelectedItem =
            einstiege.FirstOrDefault(p => string.Equals(p.Name, merk, StringComparison.OrdinalIgnoreCase));
        // Ohne gemerkten Einstieg gewinnt der erste.
        if (FeldEinstieg.SelectedItem is null) FeldEinstieg.SelectedIndex = 0;
    }

    /// <summary>
    /// Keys are lowercased, so "Bremen" and "bremen" share "termin_einstieg_bremen".
    /// </summary>
    private static string EinstiegMerker(string karte) => "termin_einstieg_" + karte.ToLowerInvariant();

    private static string BusMerker(string karte) => "termin_bus_" + karte.ToLowerInvariant();

    private void Ziehen(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }
    private void Abbrechen(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// An empty text hides the error line; Starten calls this with "" first to clear an earlier
    /// message.
    /// </summary>
    private void Fehler(string text)
    {
        TxtFehler.Text = text;
        TxtFehler.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // Repaints und Höfe an das neue Fahrzeug anpassen
    private void BusGewechselt(object sender, SelectionChangedEventArgs e)
    {
        RepaintsFuellen();
        HoefeFuellen();
    }

    private void RepaintsFuellen()
    {
        if (FeldRepaint is null) return;
        // Index 0 is always the base coat, so in Starten a SelectedIndex above 0 means a real
        // repaint.
        var liste = new List<string> { Sprache.T("(Grundlack)") };
        if (Bus is { } namiBus)
        {
            try { liste.AddRange(Repaints.Liste(namiBus.Ordner, namiBus.Datei)); }
            catch (Exception fehler) { Protokoll.Fehler("Mitfahren: Repaints lesen", fehler); }
        }
        FeldRepaint.ItemsSource = liste;
        FeldRepaint.SelectedIndex = 0;
    }

    private void HoefeFuellen()
    {
        if (FeldHof is null) return;
        List<Hoefe.Hof> liste = new();
        try { liste = Hoefe.Liste(Bus?.Ordner ?? ""); }
        catch (Exception fehler) { Protokoll.Fehler("Mitfahren: Hoefe lesen", fehler); }
        FeldHof.ItemsSource = liste;
        // Prefers the Hof that Hoefe.PassendZu matches to the map's Ersatz name, otherwise the
        // first one.
        FeldHof.SelectedItem = Hoefe.PassendZu(liste, Karten.Ersatz(_karte));
        if (FeldHof.SelectedItem is null && liste.Count > 0) FeldHof.SelectedIndex = 0;
    }

    private void Starten(object sender, RoutedEventArgs e)
    {
        Fehler("");
        var ausgewaehlterBus = Bus;
        if (ausgewaehlterBus is null) { Fehler(Sprache.T("Bitte ein Fahrzeug wählen.")); return; }
        // Paths are relative, e.g. Ordner "A" and Datei "b.bus" give "vehicles\A\b.bus".
        var busDatei = $"vehicles\\{ausgewaehlterBus.Ordner}\\{ausgewaehlterBus.Datei}";
        // An empty string means the bus has no trailer.
        var anhaenger = ausgewaehlterBus.Anhaenger.Length > 0 ? $"vehicles\\{ausgewaehlterBus.Ordner}\\{ausgewaehlterBus.Anhaenger}" : "";
        var schema = 0;
        if (FeldRepaint.SelectedIndex > 0
            && FeldRepaint.SelectedItem is string repaint)
        {
            schema = Repaints.Nummer(ausgewaehlterBus.Ordner, ausgewaehlterBus.Datei, repaint);
            Protokoll.Schreiben($"Verabredung: Repaint \"{repaint}\" -> Colorscheme {schema}");
            // A negative number means the bus does not know the repaint; the start still goes
            // ahead with scheme 0.
            if (schema < 0)
            {
                schema = 0;
                Fehler(Sprache.T("Das Repaint „{0}“ kennt dieser Bus nicht - er startet im Standardlack.", repaint));
            }
        }
        var hof = (FeldHof.SelectedItem as Hoefe.Hof)?.Name ?? "";

        var anfahrt = FeldEinstieg?.SelectedItem as Einstiege.Einstieg;
        // Without a chosen entry, the map's first entry is used, or null if it has none.
        if (anfahrt is null)
        {
            // Ohne gewählten Einstieg den ersten der Karte nehmen.
            try { anfahrt = Einstiege.Liste(_karte).FirstOrDefault(); }
            catch (Exception fehler) { Protokoll.Fehler("Mitfahren: Einstiege lesen", fehler); }
        }
        var start = OmsiStart.Starten(_karte, _wann, anfahrt, busDatei, hof, schema, null,
            anhaenger, "", "");
        // On failure the window stays open and nothing is remembered.
        if (!start.Ok) { Fehler(Sprache.T("OMSI ließ sich nicht starten: {0}", start.Fehler!)); return; }

        // Bus und Einstieg je Karte merken.
        try
        {
            // The entry key is written only when an entry exists, so an earlier saved entry stays
            // otherwise.
            var merker = new Dictionary<string, string>
            {
                [BusMerker(_karte)] = $"{ausgewaehlterBus.Ordner}|{ausgewaehlterBus.Datei}"
            };
            if (anfahrt is not null) merker[EinstiegMerker(_karte)] = anfahrt.Name;
            JalbeRo.Settings.Save(merker);
        }
        catch (Exception fehler) { Protokoll.Fehler("Mitfahren: Bus merken", fehler); }

        // Closes the dialog, so Zeigen returns true.
        DialogResult = true;
    }
}
