/*
 * Settings page with three jobs. It manages a shared folder of depot files ("Hof" files) across
 * the installed buses. It holds game and graphics switches that are written to Settings as soon as
 * they change. It also lets the player choose which maps and vehicles are shown. Startup flags
 * such as _lenkLaden and _hofLaden stop event handlers from saving or acting while the code itself
 * sets the controls. Heavy work runs on the thread pool through HofArbeit and Ausfuehren, and both
 * of them refresh the view afterwards. The map and vehicle rows are Zeile objects, and their
 * change events keep vehicle locks and counters up to date.
 */
using System;
using System.Collections.Generic;
using DorviVex.Launcher.Services;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using JalbeRo;
using Microsoft.Win32;
using static DorviVex.Launcher.Services.Hoefe;
using static DorviVex.Launcher.Services.HofsammlungDienst;
using static DorviVex.Launcher.Services.OpenOmsiStart;
using static DorviVex.Launcher.Services.Sprache;

namespace DorviVex.Launcher.Views;

/// <summary>
/// Oberflaeche fuer Mitspieler: Karten ein- und ausblenden, dazu die
/// Abspiel-Schalter aus OMSI fuer den Mehrspielerbetrieb.
/// Die Arbeit passiert in Services/Ausblenden.cs - hier bleibt nur das Bild.
/// </summary>
public partial class OptionenSeite : UserControl
{
    /// <summary>
    /// Rows for maps. Fuellen rebuilds this list, and it is bound directly as the ItemsSource of
    /// ListeKarten.
    /// </summary>
    private readonly List<Zeile> _karten = new();
    /// <summary>
    /// Rows for buses and AI vehicles, kept apart from maps so that map changes can relock only
    /// these rows.
    /// </summary>
    private readonly List<Zeile> _busse = new();
    /// <summary>
    /// True while a read or apply job runs (set by Sperren); Zaehlen then leaves the progress text
    /// in TxtHinweis alone.
    /// </summary>
    private bool _laeuft;
    /// <summary>
    /// Game folder found by the last NeuLesenAsync; empty means none was found, and Ausfuehren then
    /// does nothing.
    /// </summary>
    private string _omsi = "";
    /// <summary>
    /// Height reserved for the lists when the minimum page height is computed, whatever their
    /// actual content.
    /// </summary>
    private const double ListenMindesthoehe = 360;

    /// <summary>
    /// Recomputes the minimum height whenever the top area changes size, since its ActualHeight
    /// feeds the sum.
    /// </summary>
    private void ObenGroesse(object s, SizeChangedEventArgs e) => MindesthoeheSetzen();

    /// <summary>
    /// Die Mindesthoehe des Rahmens berechnet sich aus dem tatsaechlichen
    /// Inhalt, betraegt aber mindestens 900.
    /// </summary>
    private void MindesthoeheSetzen()
    {
        // Example: margins 20+20, title 40+10, top area 300+12, lists 360+12, button row 40 gives
        // 814, which is raised to 900. A top area of 500 gives 1014, which is kept.
        double hoehe = Seiteninhalt.Margin.Top + Seiteninhalt.Margin.Bottom
                     + TxtTitel.ActualHeight + TxtTitel.Margin.Bottom
                     + Obenteil.ActualHeight + Obenteil.Margin.Bottom
                     + ListenMindesthoehe + 12
                     + Knopfreihe.ActualHeight;

        // Ceiling keeps the value whole, so small fractional layout jitter cannot change it.
        double angemessen = Math.Max(900, Math.Ceiling(hoehe));
        // The assignment is skipped unless the value moves by more than half a pixel, so a layout
        // pass that raises SizeChanged again does not keep setting MinHeight.
        if (Math.Abs(Seitenrahmen.MinHeight - angemessen) > 0.5)
            Seitenrahmen.MinHeight = angemessen;
    }
    /// <summary>
    /// Refreshes the graphics card every two seconds, because BildHelfer.DarfJetzt and its state
    /// can change while the page stays open.
    /// </summary>
    private readonly DispatcherTimer _bildUhr = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// True while the constructor and SpielGewaehlt fill controls, so the change handlers they
    /// trigger do not save values back to Settings.
    /// </summary>
    private bool _lenkLaden = true;

    /// <summary>
    /// Handlers can fire during InitializeComponent before later named elements exist, which is why
    /// the handlers check their controls for null.
    /// </summary>
    public OptionenSeite()
    {
        InitializeComponent();
        // Runs once layout has produced real ActualHeight values; before that the sum would use
        // zeros.
        Loaded += (_, _) => MindesthoeheSetzen();
        ChkUhrSync.IsChecked     = Settings.Get("uhr_sync", "1") == "1";
        ChkVerkehrSync.IsChecked = Settings.Get("verkehr_sync", "1") == "1";
        ChkUhrEcht.IsChecked     = Settings.Get("uhr_echt", "0") == "1";
        ChkSparbetrieb.IsChecked = Settings.Get("sparbetrieb", "0") == "1";
        ChkLenkKamera.IsChecked = Settings.Get("lenkkamera", "0") == "1";
        // Stored values are clamped: "200" becomes 150, "10" becomes 25, and anything that is not
        // a number gives 100.
        SliderLenkKamera.Value  = int.TryParse(Settings.Get("lenkkamera_staerke", "100"), out int l)
                                        ? Math.Clamp(l, 25, 150) : 100;
        ChkBild.IsChecked      = Settings.Get("bild_an", "0") == "1";
        // These three default to on and are off only for an exact "0", whereas bild_an needs an
        // exact "1".
        ChkBildFarbe.IsChecked = Settings.Get("bild_farbe", "1") != "0";
        ChkBildLeuchten.IsChecked = Settings.Get("bild_leuchten", "1") != "0";
        ChkBildSmaa.IsChecked  = Settings.Get("bild_smaa", "1") != "0";
        SliderBildSchaerfe.Value = int.TryParse(Settings.Get("bild_schaerfe", "35"), out int bs)
                                         ? Math.Clamp(bs, 0, 100) : 35;
        // Neo wins over Gewaehlt: index 2 if Neo, else 1 if Gewaehlt, else 0.
        WahlSpiel.SelectedIndex = OpenOmsiStart.Neo ? 2 : OpenOmsiStart.Gewaehlt ? 1 : 0;
        TxtOpenOmsi.Text = Settings.Get(OpenOmsiStart.ExeSchluessel, "");
        // From here on, user changes are saved; the display helpers below run once to match the
        // loaded values.
        _lenkLaden = false;
        OpenOmsiZeigen();
        LenkKameraZeigen();
        BildSichtbarkeit();
        BildZeigen();

        _bildUhr.Tick += (_, _) => { BildSichtbarkeit(); BildZustandZeigen(); };
        Loaded += async (_, _) =>
        {
            // Clears the cached check for the graphics wrapper, so each visit to the page looks at
            // the files again.
            _grafikhuelle = null;
            _bildUhr.Start();
            HofStandZeigen();
            // Map and vehicle reading starts only after the depot status is shown, so the depot
            // card is usable at once.
            await NeuLesenAsync();
        };
        Unloaded += (_, _) => _bildUhr.Stop();
    }

    // --- Hofdateien (Einsammeln/Verteilen) ---
    // Die Arbeit macht JalbeRo.Hofsammlung; hier bleibt nur das Bild.

    private bool _hofLaden;
    /// <summary>
    /// Whether the user has opened the per-file depot list; HofStandZeigen keeps it hidden while no
    /// files are collected.
    /// </summary>
    private bool _hofListeOffen;

    private void HofListeUmschalten(object s, RoutedEventArgs e)
    {
        _hofListeOffen = !_hofListeOffen;
        TeilHofListe.Visibility = _hofListeOffen ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Reads the collection state and fills the depot card. It is called on load, after every
    /// HofArbeit and after the folder is opened.
    /// </summary>
    internal void HofStandZeigen()
    {
        // Setting ChkHofAuto and the list items below raises their handlers; the flag makes
        // HofAutoGeaendert and HofUeberallGeklickt ignore those events.
        _hofLaden = true;
        try
        {
            ChkHofAuto.IsChecked = Hofsammlung.AutomatischAn;
            string omsi = HofsammlungDienst.Omsi();
            // With no game folder the whole card is disabled, and finally still clears _hofLaden
            // on this early return.
            if (omsi.Length == 0)
            {
                TxtHofStand.Text = T("OMSI wurde nicht gefunden.");
                KarteHoefe.IsEnabled = false;
                return;
            }
            Hofsammlung.Stand stand = Hofsammlung.StandLesen(omsi);
            TxtHofStand.Text = !stand.Da
                ? T("Noch keine Sammlung. „Einsammeln“ legt den Ordner an und übernimmt die Hofdateien deiner Busse.")
                : T("{0} Hofdateien in der Sammlung · {1} Verknüpfungen in {2} Bussen",
                    stand.Sammeldateien, stand.Verteilt, stand.Busse);
            KnopfHofVerteilen.IsEnabled = stand.Da;
            KnopfHofZurueck.IsEnabled = stand.Da;
            // One row per collected file; Ueberall is read per file at this point, so each refresh
            // queries every file again.
            ListeHoefe.ItemsSource = stand.Dateien.Select(d => new HofZeile
            {
                Datei = d,
                Ueberall = Hofsammlung.UeberallAn(omsi, d)
            }).ToList();
            // The toggle button appears only when at least one file is collected, and the list
            // needs both that and the user's toggle.
            KnopfHofListe.Visibility = stand.Sammeldateien > 0
                ? Visibility.Visible : Visibility.Collapsed;
            TeilHofListe.Visibility = stand.Sammeldateien > 0 && _hofListeOffen
                ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            // Any failure while reading is shown in the status line instead of being thrown to the
            // UI.
            TxtHofStand.Text = ex.Message;
        }
        finally { _hofLaden = false; }
    }

    /// <summary>
    /// Row model for the depot list. HofUeberallGeklickt expects the checkbox Tag of each row to
    /// carry Datei.
    /// </summary>
    public sealed class HofZeile
    {
        public string Datei { get; init; } = "";
        public bool Ueberall { get; init; }
    }

    /// <summary>
    /// Runs arbeit on the thread pool with the card disabled. On an exception it logs, shows the
    /// message and returns null, so callers treat null as failure. Both paths re-enable the card
    /// and refresh the status.
    /// </summary>
    private async Task<T?> HofArbeit<T>(Func<T> arbeit) where T : class
    {
        KarteHoefe.IsEnabled = false;
        try { return await Task.Run(arbeit); }
        catch (Exception ex)
        {
            Protokoll.Fehler("Hofdateien", ex);
            TxtHofErgebnis.Text = ex.Message;
            return null;
        }
        finally
        {
            KarteHoefe.IsEnabled = true;
            HofStandZeigen();
        }
    }

    /// <summary>
    /// Returns true when the game is not running; otherwise it shows a notice and returns false, so
    /// callers just return.
    /// </summary>
    private bool HofOmsiFrei()
    {
        if (!HofsammlungDienst.OmsiLaeuft()) return true;
        MeldungsFenster.Hinweis(Window.GetWindow(this), T("Hofdateien"),
            T("OMSI läuft gerade. Bitte erst OMSI beenden – während der Fahrt werden keine Hofdateien geändert."));
        return false;
    }

    private async void HofEinsammeln(object s, RoutedEventArgs e)
    {
        string omsi = HofsammlungDienst.Omsi();
        if (omsi.Length == 0 || !HofOmsiFrei()) return;

        // The result of this first call supplies only the counts for the empty check and the
        // question; nothing is reported as collected from it.
        var plan = await HofArbeit(() => Hofsammlung.Einsammeln(omsi, false, false));
        if (plan is null) return;
        // Nothing new to collect: a notice is shown and the second call never runs.
        if (plan.Dateien == 0)
        {
            MeldungsFenster.Hinweis(Window.GetWindow(this), T("Hofdateien"),
                T("In deinen Bussen liegen keine Hofdateien, die noch nicht in der Sammlung sind."));
            return;
        }

        string frage = T("{0} Hofdateien aus {1} Bussen kommen in die Sammlung. {2} Kopien sind inhaltsgleich und "
                       + "werden verknüpft, {3} abweichende Fassungen bleiben in ihrem Bus. Ersetzte Dateien werden vorher gesichert.",
                       plan.Dateien, plan.Busse, plan.Gleich, plan.EigeneFassungen);
        bool angleichen = false;
        // A choice dialog appears only when some differing versions could be aligned; otherwise a
        // plain yes/no question is asked.
        if (plan.Abweichend > 0)
        {
            string[] wahl = [T("bleiben in ihrem Bus (empfohlen)"), T("auf die vollständigste Fassung angleichen")];
            object[]? ant = MeldungsFenster.Wahl(Window.GetWindow(this), T("Hofdateien einsammeln"),
                frage + " " + T("{0} der abweichenden Fassungen haben dasselbe Format und ließen sich angleichen – dabei gehen Anpassungen einzelner Busse verloren.", plan.Abweichend),
                [(T("Abweichende Fassungen"), wahl, wahl[0])], T("Einsammeln"), T("Abbrechen"));
            if (ant is null) return;
            // Keeping the default option leaves angleichen false; only picking the second option
            // turns it on. Cancelling returns null and stops.
            angleichen = Equals(ant[0], wahl[1]);
        }
        else if (!MeldungsFenster.Frage(Window.GetWindow(this), T("Hofdateien einsammeln"),
                     frage, T("Einsammeln"), T("Abbrechen")))
            return;

        // The confirmed run passes true and the user's alignment choice; its counts, not the
        // plan's, go to the log.
        var fertig = await HofArbeit(() => Hofsammlung.Einsammeln(omsi, true, angleichen));
        if (fertig is null) return;
        Hoefe.Vergessen();
        Protokoll.Schreiben($"Hofdateien eingesammelt: {fertig.Dateien} Dateien, {fertig.Ersetzen} angeglichen, {fertig.EigeneFassungen} eigene Fassungen");
        TxtHofErgebnis.Text = T("Eingesammelt. Was mit jeder Datei geschah, steht in „_bericht.txt“ im Ordner.");
    }

    /// <summary>
    /// Redistributes the collection on demand, blocked while the game runs. The result text is
    /// shown for success and for failure alike.
    /// </summary>
    private async void HofVerteilen(object s, RoutedEventArgs e)
    {
        if (!HofOmsiFrei()) return;
        Hofsammlung.Ergebnis? erg = await HofArbeit(() => HofsammlungDienst.Verteilen(false));
        TxtHofErgebnis.Text = HofsammlungDienst.Text(erg);
    }

    private void HofOrdnerOeffnen(object s, RoutedEventArgs e)
    {
        string omsi = HofsammlungDienst.Omsi();
        if (omsi.Length == 0) return;
        try
        {
            string ordner = Hofsammlung.Ordner(omsi);
            // Created first, so the explorer opens even before anything has been collected; the
            // refresh afterwards picks up the new folder.
            Directory.CreateDirectory(ordner);
            // The path is quoted so folders with spaces open as one argument.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{ordner}\"") { UseShellExecute = true });
            HofStandZeigen();
        }
        catch (Exception ex) { TxtHofErgebnis.Text = ex.Message; }
    }

    private async void HofZuruecksetzen(object s, RoutedEventArgs e)
    {
        string omsi = HofsammlungDienst.Omsi();
        if (omsi.Length == 0 || !HofOmsiFrei()) return;
        if (!MeldungsFenster.Frage(Window.GetWindow(this), T("Hofdateien zurücksetzen"),
                T("Alle Verknüpfungen aus den Bussen entfernen und die gesicherten Originale zurücklegen? "
                  + "Die Sammlung selbst bleibt im Ordner, das automatische Verteilen wird ausgeschaltet.")))
            return;
        // Ausschalten, bevor der naechste Start alles wieder verteilt
        Settings.Save(new() { ["hof_verteilen"] = "0" });
        Hofsammlung.Ergebnis? r = await HofArbeit(() => Hofsammlung.Zuruecksetzen(omsi));
        // On failure HofArbeit already showed the message; the follow-up steps run only on
        // success.
        if (r is null) return;
        HofsammlungDienst.Nachher(r);
        Hoefe.Vergessen();
        // Example: Entfernt 12, Neu 3, Geaendert 0 gives only the first sentence; with Geaendert 2
        // the note about changed files is appended.
        TxtHofErgebnis.Text = T("Zurückgesetzt: {0} Verknüpfungen entfernt, {1} Originale zurückgelegt.", r.Entfernt, r.Neu) +
            (r.Geaendert > 0 ? " " + T("{0} im Bus geänderte Dateien bleiben liegen.", r.Geaendert) : "");
    }

    private void HofAutoGeaendert(object s, RoutedEventArgs e)
    {
        // Ignores the change that HofStandZeigen causes when it sets the checkbox from the stored
        // value.
        if (_hofLaden) return;
        Settings.Save(new() { ["hof_verteilen"] = ChkHofAuto.IsChecked == true ? "1" : "0" });
    }

    private async void HofUeberallGeklickt(object s, RoutedEventArgs e)
    {
        // Runs only for a real user click on a checkbox whose Tag is a file name.
        if (_hofLaden || s is not CheckBox c || c.Tag is not string datei) return;
        string omsi = HofsammlungDienst.Omsi();
        if (omsi.Length == 0) return;
        bool an = c.IsChecked == true;
        if (HofsammlungDienst.OmsiLaeuft())
        {
            // While the game runs, the checkbox is set back to its previous state, so the UI does
            // not show a setting that was never stored.
            c.IsChecked = !an;
            HofOmsiFrei();
            return;
        }
        // Stores the per-file flag synchronously, then redistributes on the thread pool so the
        // change takes effect in the buses.
        Hofsammlung.UeberallSetzen(omsi, datei, an);
        Hofsammlung.Ergebnis? erg = await HofArbeit(() => HofsammlungDienst.Verteilen(false));
        TxtHofErgebnis.Text = datei + ": " + HofsammlungDienst.Text(erg);
    }

    // --- Grafik-Bild ---

    private bool? _grafikhuelle;

    /// <summary>
    /// Shows the graphics card only when BildHelfer.DarfJetzt allows it. The driving card then
    /// spans 1 column, otherwise 3, so it fills the freed space.
    /// </summary>
    private void BildSichtbarkeit()
    {
        if (KarteGrafik is null || KarteFahren is null) return;
        bool fahrt = BildHelfer.DarfJetzt;
        KarteGrafik.Visibility = fahrt ? Visibility.Visible : Visibility.Collapsed;
        Grid.SetColumnSpan(KarteFahren, fahrt ? 1 : 3);
    }

    /// <summary>
    /// Updates the sharpness label and enables the sub-options only while the main checkbox is on.
    /// </summary>
    private void BildZeigen()
    {
        if (ChkBild is null || BildTeile is null || SliderBildSchaerfe is null || TxtBildSchaerfe is null) return;
        // A slider at 0 shows "off" text; 35.4 shows "35 %".
        TxtBildSchaerfe.Text = SliderBildSchaerfe.Value <= 0
            ? T("Aus.") : $"{SliderBildSchaerfe.Value:F0} %";
        BildTeile.IsEnabled = ChkBild.IsChecked == true;
        BildZustandZeigen();
    }

    /// <summary>
    /// Builds the status line. A NichtMoeglich message takes priority; otherwise the state is shown
    /// only while the feature is on.
    /// </summary>
    private void BildZustandZeigen()
    {
        if (TxtBildZustand is null || ChkBild is null) return;
        string nicht = BildHelfer.NichtMoeglich();
        string text = nicht != null ? T(nicht)
            : ChkBild.IsChecked == true ? T(BildHelfer.Zustand) : "";
        // The file check runs once per load and is then reused on every two-second tick.
        _grafikhuelle ??= GrafikhuelleDa();
        // The double-processing warning appears only when the wrapper is installed and both the
        // feature and its colour option are on.
        if (_grafikhuelle == true && ChkBild.IsChecked == true && ChkBildFarbe?.IsChecked == true)
            text += (text.Length > 0 ? " " : "")
                + T("Die OMSI-Grafikhülle ist installiert – zusammen rechnen beide Farbe und Belichtung doppelt. Dann hier „Farbe und Belichtung“ ausschalten.");
        TxtBildZustand.Text = text;
    }

    /// <summary>
    /// True only when the game folder is known and both files exist in it; any exception counts as
    /// not installed.
    /// </summary>
    private static bool GrafikhuelleDa()
    {
        try
        {
            string dir = PluginInstaller.FindOmsiDir();
            return dir.Length > 0
                && File.Exists(Path.Combine(dir, "OmsiGrafik.ini"))
                && File.Exists(Path.Combine(dir, "d3d9.dll"));
        }
        catch { return false; }
    }

    /// <summary>
    /// Updates the display first, even while loading; only then does the guard decide whether to
    /// save.
    /// </summary>
    private void BildGeaendert(object s, RoutedEventArgs e)
    {
        BildZeigen();
        if (_lenkLaden || ChkBild is null || ChkBildFarbe is null || ChkBildLeuchten is null
                       || ChkBildSmaa is null || SliderBildSchaerfe is null) return;
        // All five keys are written together, whichever control changed. The slider value is
        // truncated, so 35.9 is stored as "35".
        Settings.Save(new()
        {
            ["bild_an"]       = ChkBild.IsChecked == true ? "1" : "0",
            ["bild_farbe"]    = ChkBildFarbe.IsChecked == true ? "1" : "0",
            ["bild_leuchten"] = ChkBildLeuchten.IsChecked == true ? "1" : "0",
            ["bild_smaa"]     = ChkBildSmaa.IsChecked == true ? "1" : "0",
            ["bild_schaerfe"] = ((int)SliderBildSchaerfe.Value).ToString()
        });
    }

    /// <summary>
    /// The strength slider is enabled only while steering camera is on; its label always shows the
    /// whole-number percent.
    /// </summary>
    private void LenkKameraZeigen()
    {
        if (TxtLenkKamera is null || SliderLenkKamera is null || ChkLenkKamera is null) return;
        TxtLenkKamera.Text = $"{SliderLenkKamera.Value:F0} %";
        SliderLenkKamera.IsEnabled = ChkLenkKamera.IsChecked == true;
    }

    /// <summary>
    /// Writes all four game switches in one save, so a single handler serves every checkbox.
    /// </summary>
    private void SpielSchalterGeaendert(object s, RoutedEventArgs e)
    {
        if (_lenkLaden || ChkUhrSync is null || ChkVerkehrSync is null || ChkUhrEcht is null) return;
        Settings.Save(new()
        {
            ["uhr_sync"]     = ChkUhrSync.IsChecked == true ? "1" : "0",
            ["verkehr_sync"] = ChkVerkehrSync.IsChecked == true ? "1" : "0",
            ["uhr_echt"]     = ChkUhrEcht.IsChecked == true ? "1" : "0",
            ["sparbetrieb"]  = ChkSparbetrieb.IsChecked == true ? "1" : "0"
        });
    }

    private void SpielGewaehlt(object s, SelectionChangedEventArgs e)
    {
        // The Tag of the selected item is the value stored under "spiel".
        if (_lenkLaden || WahlSpiel?.SelectedItem is not ComboBoxItem item || item.Tag is not string wert) return;
        Settings.Save(new() { ["spiel"] = wert });
        if (TxtOpenOmsi is not null)
        {
            // The path is read back after the choice is saved. The flag stops
            // OpenOmsiPfadGeaendert from writing the box's contents straight back.
            _lenkLaden = true;
            TxtOpenOmsi.Text = Settings.Get(ExeSchluessel, "");
            _lenkLaden = false;
        }
        OpenOmsiZeigen();
    }

    private void OpenOmsiPfadGeaendert(object s, RoutedEventArgs e)
    {
        if (_lenkLaden || TxtOpenOmsi is null) return;
        // Outer spaces and quotes are removed, so a pasted quoted path is stored bare.
        Settings.Save(new() { [ExeSchluessel] = TxtOpenOmsi.Text.Trim().Trim('"') });
        OpenOmsiZeigen();
    }

    /// <summary>Laesst per Dialog zur neoomsi.exe oder openomsi.exe greifen.</summary>
    private void OpenOmsiSuchen(object s, RoutedEventArgs e)
    {
        // The filter uses the exe name as both label and pattern, so the dialog lists only that
        // exact file name.
        string exe = OpenOmsiStart.ExeName;
        var dlg = new OpenFileDialog
        {
            Title  = OpenOmsiStart.Neo ? T("Wo liegt neoomsi.exe?") : T("Wo liegt openomsi.exe?"),
            Filter = exe + "|" + exe,
            FileName = exe
        };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;
        TxtOpenOmsi.Text = dlg.FileName;
        // Reuses the path handler to save the picked file and refresh the status.
        OpenOmsiPfadGeaendert(s, e);
    }

    /// <summary>
    /// The whole section is hidden unless an alternative start is chosen. The hint text and the
    /// not-found message depend on Neo.
    /// </summary>
    private void OpenOmsiZeigen()
    {
        if (OpenOmsiTeil is null || TxtOpenOmsiZustand is null) return;
        bool an = OpenOmsiStart.Gewaehlt;
        OpenOmsiTeil.Visibility = an ? Visibility.Visible : Visibility.Collapsed;
        if (!an) return;
        if (TxtOpenOmsiHinweis is not null)
            TxtOpenOmsiHinweis.Text = OpenOmsiStart.Neo
                ? T("Singleplayer und Company starten dann neoOMSI statt OMSI 2. Verbunden siehst du die anderen "
                  + "Spieler in neoOMSI, und sie sehen dich. neoOMSI braucht die OMSI-2-Installation.")
                : T("Singleplayer und Company starten dann openOMSI statt OMSI 2. Verbunden bist du auf der "
                  + "Livekarte zu sehen, die Busse der anderen zeigt openOMSI aber nicht. openOMSI braucht die "
                  + "OMSI-2-Installation und mindestens Fassung 0.2.22.");
        // An empty result from ExeFinden means no executable was found, and the user is asked for
        // a path.
        string gefunden = OpenOmsiStart.ExeFinden();
        TxtOpenOmsiZustand.Text = gefunden.Length > 0 ? T("Gestartet wird: {0}", gefunden)
            : OpenOmsiStart.Neo ? T("neoomsi.exe nicht gefunden - bitte den Pfad eintragen.")
            : T("openomsi.exe nicht gefunden - bitte den Pfad eintragen.");
    }

    /// <summary>
    /// Label and slider update even during loading; saving is skipped until _lenkLaden is false.
    /// </summary>
    private void LenkKameraGeaendert(object s, RoutedEventArgs e)
    {
        LenkKameraZeigen();
        if (_lenkLaden || ChkLenkKamera is null || SliderLenkKamera is null) return;
        Settings.Save(new()
        {
            ["lenkkamera"]          = ChkLenkKamera.IsChecked == true ? "1" : "0",
            ["lenkkamera_staerke"]  = ((int)SliderLenkKamera.Value).ToString()
        });
    }

    // --- Laden ---

    private async Task NeuLesenAsync(string nachricht = "")
    {
        // Locks the apply buttons and marks the page busy until the fresh rows are in.
        Sperren(true);
        TxtHinweis.Text = T("Karten und Busse werden gelesen …");
        _omsi = PluginInstaller.FindOmsiDir();
        if (_omsi.Length == 0)
        {
            TxtHinweis.Text = T("OMSI wurde nicht gefunden.");
            return;
        }
        // Copied to a local, so the background read uses this value even if _omsi changes
        // meanwhile.
        string ordner = _omsi;
        List<Ausblenden.Eintrag> stand = await Task.Run(() => Ausblenden.Lesen(ordner));
        Fuellen(stand);
        Sperren(false);
        TxtHinweis.Text = nachricht;
    }

    /// <summary>
    /// Replaces all rows with the entries just read. War records the state on disk, so Zaehlen can
    /// detect unsaved changes.
    /// </summary>
    internal void Fuellen(List<Ausblenden.Eintrag> stand)
    {
        _karten.Clear();
        _busse.Clear();
        foreach (var d in stand)
        {
            // Sichtbar is set in the initializer, before any handler is attached, so building rows
            // raises no counting or relocking.
            var z = new Zeile
            {
                Art = d.Art, Schluessel = d.Schluessel, Anzeige = d.Anzeige,
                War = d.Sichtbar, Karten = d.Karten, Ersatz = d.Ersatz,
                Angehakt = AngehakteKarten, Sichtbar = d.Sichtbar
            };
            // Showing or hiding a map changes which buses are locked. Every bus that depends on
            // any map gets its hint and lock recomputed.
            if (d.Art == Ausblenden.Art.Karte)
            {
                z.PropertyChanged += (_, a) =>
                {
                    if (a.PropertyName != nameof(Zeile.Sichtbar)) return;
                    foreach (var bus in _busse)
                        if (bus.Karten.Count > 0) bus.SperreNeu();
                    Zaehlen();
                };
                _karten.Add(z);
            }
            else
            {
                // Vehicle rows only update the counters; they do not affect other rows.
                z.PropertyChanged += (_, a) =>
                {
                    if (a.PropertyName == nameof(Zeile.Sichtbar)) Zaehlen();
                };
                _busse.Add(z);
            }
        }
        // New collections get new default views, so the filters must be applied again to them.
        ListeKarten.ItemsSource = _karten;
        ListeBusse.ItemsSource = _busse;
        SucheGeaendert(this, new RoutedEventArgs());
        Zaehlen();
    }

    /// <summary>
    /// Read-only views of the row lists for code in the same assembly.
    /// </summary>
    internal IReadOnlyList<Zeile> ProbeKarten => _karten;
    internal IReadOnlyList<Zeile> ProbeBusse => _busse;

    /// <summary>
    /// Anzeigenamen der angegebenen Karten, die in der Oberflaeche gerade
    /// eingeblendet sind - nach dem Haken, nicht nach dem letzten Uebernehmen.
    /// </summary>
    private System.Collections.Generic.List<string> AngehakteKarten(
        System.Collections.Generic.IReadOnlyList<string> karten)
        => _karten.Where(k => k.Sichtbar && karten.Contains(k.Schluessel,
               System.StringComparer.OrdinalIgnoreCase))
                  .Select(k => k.Anzeige).ToList();

    /// <summary>
    /// Example: 5 maps with 3 checked shows "(3 of 5)". The unsaved hint appears when any row
    /// differs from War.
    /// </summary>
    private void Zaehlen()
    {
        TxtKartenKopf.Text = T("Karten ({0} von {1})", _karten.Count(z => z.Sichtbar), _karten.Count);
        TxtBusseKopf.Text  = T("Fahrzeuge ({0} von {1})", _busse.Count(z => z.Sichtbar), _busse.Count);
        // While a job runs (_laeuft), the progress or result text is left as is.
        if (!_laeuft && (_karten.Concat(_busse)).Any(z => z.Sichtbar != z.War))
            TxtHinweis.Text = T("Ungespeicherte Änderungen – bitte „Übernehmen“ klicken.");
    }

    /// <summary>
    /// Both apply buttons are disabled while a job runs, so no second write can start.
    /// </summary>
    private void Sperren(bool an)
    {
        _laeuft = an;
        KnopfUebernehmen.IsEnabled = KnopfAlle.IsEnabled = !an;
    }

    // --- Suche und Sammelschalter ---

    private void SucheGeaendert(object s, RoutedEventArgs e)
    {
        // Skipped while the lists do not yet exist during InitializeComponent.
        if (ListeKarten == null || ListeBusse == null) return;
        Filtern(ListeKarten, SucheKarten.Text, true);
        // The AI switch applies only to the vehicle list; maps always pass the AI condition.
        Filtern(ListeBusse, SucheBusse.Text, ChkKi.IsChecked == true);
    }

    private static void Filtern(ListBox liste, string suche, bool ki)
    {
        var ansicht = CollectionViewSource.GetDefaultView(liste.ItemsSource);
        if (ansicht == null) return;
        string s = (suche ?? "").Trim();
        // AI vehicles stay listed while they are visible even with the switch off. The text
        // matches either the display name or the key, ignoring case.
        ansicht.Filter = o => o is Zeile z
            && (ki || z.Art != Ausblenden.Art.KiFahrzeug || z.Sichtbar)
            && (s.Length == 0 || z.Anzeige.Contains(s, StringComparison.CurrentCultureIgnoreCase)
                              || z.Schluessel.Contains(s, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// Walks the filtered view, so only rows currently shown are changed. Rows that are not Frei,
    /// because a checked map needs them or they are a replacement bus, keep their state.
    /// </summary>
    private static void Alle(ListBox liste, bool an)
    {
        foreach (var o in CollectionViewSource.GetDefaultView(liste.ItemsSource))
            if (o is Zeile z && z.Frei) z.Sichtbar = an;
    }
    private void KartenAlleAn(object s, RoutedEventArgs e) => Alle(ListeKarten, true);
    private void KartenAlleAus(object s, RoutedEventArgs e) => Alle(ListeKarten, false);
    private void BusseAlleAn(object s, RoutedEventArgs e) => Alle(ListeBusse, true);
    private void BusseAlleAus(object s, RoutedEventArgs e) => Alle(ListeBusse, false);

    // --- Schreiben ---

    private async void Uebernehmen(object s, RoutedEventArgs e)
    {
        // The visible set comes from all rows, including those hidden by the search filter.
        List<string> sichtbar = _karten.Concat(_busse)
                                       .Where(z => z.Sichtbar).Select(z => z.Schluessel).ToList();
        string ordner = _omsi;
        await Ausfuehren(() => Ausblenden.Anwenden(ordner, sichtbar, true));
    }

    private async void AllesEinblenden(object s, RoutedEventArgs e)
    {
        string ordner = _omsi;
        await Ausfuehren(() => Ausblenden.AllesEinblenden(ordner));
    }

    /// <summary>
    /// Shared path for applying and for showing everything. It refuses to run without a folder or
    /// while the game runs, then writes on the thread pool.
    /// </summary>
    private async Task Ausfuehren(Func<Ausblenden.Ergebnis> tun)
    {
        if (_omsi.Length == 0) return;
        if (Ausblenden.OmsiLaeuft())
        {
            TxtHinweis.Text = T("OMSI läuft – bitte erst beenden.");
            return;
        }
        Sperren(true);
        TxtHinweis.Text = T("Wird übernommen …");
        Ausblenden.Ergebnis r = await Task.Run(tun);

        // The log gets every error, while the on-screen text below is shortened.
        Protokoll.Schreiben($"Ausblenden: {r.Ausgeblendet} aus, {r.Eingeblendet} ein, " +
                            $"{r.Mitgenommen.Count} mitgenommen, {r.Fehler.Count} Fehler" +
                            (r.Fehler.Count > 0 ? ": " + string.Join(" | ", r.Fehler) : ""));
        string txt = T("Fertig: {0} ausgeblendet, {1} wieder eingeblendet.", r.Ausgeblendet, r.Eingeblendet);
        // Example: 5 vehicles taken along show the first three names and " …"; errors show at most
        // two.
        if (r.Mitgenommen.Count > 0)
            txt += " " + T("Mit eingeblendet, weil eine Karte sie braucht: {0}.",
                string.Join(", ", r.Mitgenommen.Take(3)) + (r.Mitgenommen.Count > 3 ? " …" : ""));
        if (r.Fehler.Count > 0)
            txt += " " + T("Nicht geklappt: {0}", string.Join(" | ", r.Fehler.Take(2)) + (r.Fehler.Count > 2 ? " …" : ""));
        // Re-reading rebuilds the rows from disk, unlocks the buttons and shows the summary as the
        // message.
        await NeuLesenAsync(txt);
    }

    /// <summary>
    /// Row for one map or vehicle, bound to the lists. Map rows change the lock state of vehicle
    /// rows through Fuellen's handlers.
    /// </summary>
    public sealed class Zeile : INotifyPropertyChanged
    {
        /// <summary>
        /// Supplied by Fuellen; given this row's required maps, it returns the names of those
        /// currently checked.
        /// </summary>
        internal Func<IReadOnlyList<string>, List<string>>? Angehakt;
        private bool _sichtbar;

        public Ausblenden.Art Art { get; init; }
        public bool Ersatz { get; init; }
        public bool War { get; init; }
        public string Schluessel { get; init; } = "";
        public string Anzeige { get; init; } = "";
        public IReadOnlyList<string> Karten { get; init; } = Array.Empty<string>();

        /// <summary>
        /// Computed on every read: a replacement bus gets a fixed text; otherwise it lists the
        /// checked maps that need this row.
        /// </summary>
        public string Hinweis
        {
            get
            {
                if (Ersatz) return T("Ersatzbus von JalbeRo");
                List<string> karten = Angehakt?.Invoke(Karten) ?? new List<string>();
                if (karten.Count == 0) return "";
                // With three checked maps needing the row, the first two are named, followed by "
                // …".
                return T("gebraucht von {0}", string.Join(", ", karten.Take(2)) + (karten.Count > 2 ? " …" : ""));
            }
        }

        /// <summary>
        /// A row is free to toggle only when no hint applies; Alle and SperreNeu rely on this.
        /// </summary>
        public bool Frei => Hinweis.Length == 0;

        public bool Sichtbar
        {
            get => _sichtbar;
            set
            {
                // Raises the event only on a real change, so repeated sets do not recount or
                // relock.
                if (_sichtbar == value) return;
                _sichtbar = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Sichtbar)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Tells the bindings to re-read Hinweis and Frei, which have no backing field of their
        /// own.
        /// </summary>
        internal void SperreNeu()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Hinweis)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Frei)));
            // A vehicle still needed by a checked map is forced visible; for a bus row this raises
            // Sichtbar again, and the counters update.
            if (!Frei) Sichtbar = true;
        }
    }
}
