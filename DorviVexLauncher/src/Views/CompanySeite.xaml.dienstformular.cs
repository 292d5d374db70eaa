/*
 * Handles a WPF page's company actions: selling a vehicle, changing its plate and repaint, and
 * filling the service-schedule pickers for map, timetable, run and entry stop. Vehicle actions
 * find the vehicle by number in the loaded state, ask the user through a modal window built in
 * code, then send the change to CompanyClient and pass the result to NachAsync with the fleet tab.
 * The schedule pickers cascade: a map change refills timetables and entry stops, and a timetable
 * change refills runs. The run list's day, occupancy and sort toggles are read from settings once
 * and saved whenever they change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using DorviVex.Launcher.Services;
using static DorviVex.Launcher.Services.CompanyClient;

namespace DorviVex.Launcher.Views;

public partial class CompanySeite : UserControl
{
    /// <summary>
    /// Does nothing if the vehicle number from the sender no longer matches a vehicle in the loaded
    /// state, or if the user declines.
    /// </summary>
    private async void Verkaufen(object sender, RoutedEventArgs e)
    {
        long nr = Nummer(sender);
        // A missing state, company or vehicle list becomes an empty list, so FirstOrDefault yields
        // null and the method returns quietly.
        var wagen = (_stand?.Betrieb?.Wagen ?? new List<Wagen>()).FirstOrDefault(x => x.Nummer == nr);
        if (wagen is null) return;
        // The residual value is computed here only for the confirmation text; the sell request
        // itself carries just the vehicle number.
        long wert = Restwert(_stand?.Betrieb?.Preise, wagen.Zustand, wagen.Meter, wagen.Kaufcent);
        if (!MeldungsFenster.Frage(Window.GetWindow(this), "JalbeRo: Company", Sprache.T("Wagen {0} ({1}) für {2} verkaufen? Das lässt sich nicht rückgängig machen.", nr, BusName(wagen.Busordner, wagen.Busdatei), Geld(wert)))) return;
        var ergebnis = await CompanyClient.VerkaufenAsync(nr);
        await NachAsync(ergebnis, ReiterFuhrpark);
    }

    private async void SchildAendern(object sender, RoutedEventArgs e)
    {
        long nr = Nummer(sender);
        var wagen = (_stand?.Betrieb?.Wagen ?? new List<Wagen>()).FirstOrDefault(x => x.Nummer == nr);
        if (wagen is null) return;
        // Looks up the repaint names available for this vehicle's bus folder and file, which
        // decides whether the dialog offers a drop-down or a free text field.
        var namen = Repaints.Liste(wagen.Busordner, wagen.Busdatei);
        var eingabe = SchildEingabe(nr, wagen, namen);
        // SchildEingabe returns null on cancel; the pattern also requires both strings to be
        // non-null before anything is sent.
        if (eingabe is not ({ } kz, { } rp)) return;
        var ergebnis = await CompanyClient.SchildAsync(nr, kz, rp);
        await NachAsync(ergebnis, ReiterFuhrpark);
    }

    /// <summary>Kennzeichen und Repaint werden gemeinsam geändert. null → abgebrochen.</summary>
    private (string, string)? SchildEingabe(long nr, Wagen w, List<string> namen)
    {
        string grund = Sprache.T("(Grundlack)");
        var inhalt = new StackPanel { Margin = new Thickness(20) };
        inhalt.Children.Add(new TextBlock
        {
            Text = Sprache.T("Wagen {0} · {1}", nr, BusName(w.Busordner, w.Busdatei)),
            Foreground = B("Fg"), FontSize = 13, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 4)
        });
        Bezeichnung(Sprache.T("Kennzeichen"));
        var feldKz = new TextBox { Text = w.Kennzeichen, Height = 30, VerticalContentAlignment = VerticalAlignment.Center, Background = B("Bg"), Foreground = B("Fg"), BorderBrush = B("Line"), Padding = new Thickness(8, 0, 8, 0), FontSize = 12 };
        inhalt.Children.Add(feldKz);
        // With repaints available the label also shows their count, worded by Zahlwort in singular
        // or plural.
        Bezeichnung(namen.Count > 0
            ? Sprache.T("Repaint · {0}", Zahlwort(namen.Count, Sprache.T("Repaint"), Sprache.T("Repaints")))
            : Sprache.T("Repaint"));
        // Exactly one of these two is created, depending on whether any repaint names exist.
        ComboBox? wahl = null;
        TextBox? freitext = null;
        if (namen.Count > 0)
        {
            var auswahl = new List<string> { grund };
            auswahl.AddRange(namen);
            // The current repaint is preselected only if it is non-empty and among the names; a
            // stored name missing from the list falls back to the base paint.
            wahl = new ComboBox { ItemsSource = auswahl, SelectedItem = w.Repaint.Length > 0 && namen.Contains(w.Repaint) ? w.Repaint : grund, Style = (Style)Application.Current.Resources["CoWahl"] };
            inhalt.Children.Add(wahl);
        }
        else
        {
            // With no known repaints the name is typed freely and sent as entered, apart from
            // trimming.
            freitext = new TextBox { Text = w.Repaint, Height = 30, VerticalContentAlignment = VerticalAlignment.Center, Background = B("Bg"), Foreground = B("Fg"), BorderBrush = B("Line"), Padding = new Thickness(8, 0, 8, 0), FontSize = 12 };
            inhalt.Children.Add(freitext);
            inhalt.Children.Add(new TextBlock { Text = Sprache.T("Zu diesem Bus liegen keine Repaints – der Name muss genau stimmen."), Foreground = B("FgMuted"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
        }
        var ok = new Button
        {
            Content = Sprache.T("Übernehmen"), Style = (Style)Application.Current.Resources["CoKnopfAkzent"],
            Margin = new Thickness(0, 18, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(16, 9, 16, 9)
        };
        inhalt.Children.Add(ok);
        var fenster = new Window
        {
            Title = "JalbeRo: Company", Content = inhalt, SizeToContent = SizeToContent.Height, Width = 420,
            ResizeMode = ResizeMode.NoResize, Background = B("Card"), WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = Window.GetWindow(this)
        };
        // Set only by the button or Enter, so closing the window another way counts as cancel.
        bool genommen = false;
        ok.Click += (_, _) => { genommen = true; fenster.Close(); };
        // Enter in the plate field accepts the dialog just like the button.
        feldKz.KeyDown += (_, k) => { if (k.Key == Key.Enter) { genommen = true; fenster.Close(); } };
        feldKz.Focus();
        feldKz.SelectAll();
        // ShowDialog blocks until the window is closed, so the fields are read only after the user
        // has finished.
        fenster.ShowDialog();
        if (!genommen) return null;
        // The base-paint placeholder and a missing selection both become an empty string; free
        // text is trimmed.
        string repaint = wahl is not null ? (wahl.SelectedItem as string == grund ? "" : wahl.SelectedItem as string ?? "")
                       : (freitext?.Text ?? "").Trim();
        return (feldKz.Text.Trim(), repaint);

        // Appends a caption at the current end of the panel, so where it is called decides where
        // the caption appears.
        void Bezeichnung(string text) =>
            inhalt.Children.Add(new TextBlock { Text = text, Foreground = B("FgMuted"), FontSize = 11, Margin = new Thickness(0, 12, 0, 4) });
    }

    /// <summary>Eine kleine Prompt-Eingabe – WPF bringt selbst keine mit. null → abgebrochen.</summary>
    private string? Eingabe(string frage, string vorgabe)
    {
        // Same modal pattern as SchildEingabe, but with a single field and no Enter shortcut; the
        // answer is trimmed, and null means the window was closed without the button.
        var feld = new TextBox
        {
            Text = vorgabe, Height = 30, VerticalContentAlignment = VerticalAlignment.Center,
            Background = B("Bg"), Foreground = B("Fg"), BorderBrush = B("Line"), Padding = new Thickness(8, 0, 8, 0), FontSize = 12
        };
        var ok = new Button
        {
            Content = Sprache.T("Übernehmen"), Style = (Style)Application.Current.Resources["CoKnopfAkzent"],
            Margin = new Thickness(0, 14, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(16, 9, 16, 9)
        };
        var inhalt = new StackPanel { Margin = new Thickness(20) };
        inhalt.Children.Add(new TextBlock { Text = frage, Foreground = B("FgMuted"), FontSize = 12, Margin = new Thickness(0, 0, 0, 6) });
        inhalt.Children.Add(feld);
        inhalt.Children.Add(ok);
        var fenster = new Window
        {
            Title = "JalbeRo: Company", Content = inhalt, SizeToContent = SizeToContent.Height, Width = 380,
            ResizeMode = ResizeMode.NoResize, Background = B("Card"), WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = Window.GetWindow(this)
        };
        bool genommen = false;
        ok.Click += (_, _) => { genommen = true; fenster.Close(); };
        feld.Focus();
        fenster.ShowDialog();
        return genommen ? feld.Text.Trim() : null;
    }

    // ===== Dienstfahrplan ==========================================================================

    private void DienstKarteGewechselt(object sender, SelectionChangedEventArgs e)
    {
        // The handler can run before these named fields are assigned, so it returns until both
        // exist.
        if (FeldFahrplan is null || FeldUmlauf is null) return;
        string karte = Gewaehlt(FeldDienstKarte);
        // Without a selected service day, today's date is used for the timetable list.
        DateTime tag = (FeldTag.SelectedItem as Diensttag)?.Datum ?? DateTime.Today;
        var bisher = FeldFahrplan.SelectedItem as Fahrplaene.Fahrplan;
        // Chronos je Karte nur einmal holen.
        if (_chronosFuer != karte)
        {
            _chronosJeFahrer.Clear();
            if (karte.Length > 0) _ = ChronosLadenAsync(karte);
        }
        // Only installed timetables for this map and day are offered.
        var liste = NurInstallierte(Fahrplaene.Liste(karte, tag));
        FeldFahrplan.ItemsSource = liste;
        // The previously selected timetable is kept if it is still in the new list; otherwise the
        // first entry is selected, or none if the list is empty.
        var gleich = bisher is null ? null : liste.FirstOrDefault(p => p == bisher);
        FeldFahrplan.SelectedIndex = gleich is not null ? liste.IndexOf(gleich) : liste.Count > 0 ? 0 : -1;
        // With no timetables the run list is emptied and the content area is redrawn.
        if (liste.Count == 0)
        {
            FeldUmlauf.ItemsSource = null;
            DienstInhaltZeigen();
        }
        else if (gleich is not null)
            UmlaeufeFuellen(null);
        EinstiegeFuellen(karte);
        DispoWahlAusFeldern();
    }

    /// <summary>Nur die Haltestellen der Karte.</summary>
    private void EinstiegeFuellen(string karte)
    {
        if (FeldDienstEinstieg is null) return;
        var bisher = FeldDienstEinstieg.SelectedItem as Einstiege.Einstieg;
        // Index 0 is the automatic-entry choice, so each stop sits one place higher than in liste.
        var ziele = new List<object> { Sprache.T("(automatisch an der ersten Haltestelle)") };
        var liste = Einstiege.Liste(karte);
        ziele.AddRange(liste);
        FeldDienstEinstieg.ItemsSource = ziele;
        // For example, if the previous stop is at index 2 of the new list, the picker selects 3; a
        // stop not found falls back to 0 (automatic).
        int i = bisher is null ? -1 : liste.IndexOf(bisher);
        FeldDienstEinstieg.SelectedIndex = i >= 0 ? i + 1 : 0;
        // The picker is disabled when the map has no stops, leaving only the automatic entry.
        FeldDienstEinstieg.IsEnabled = liste.Count > 0;
    }

    private void FahrplanGewechselt(object sender, SelectionChangedEventArgs e)
    {
        if (FeldUmlauf is null) return;
        Gewaehlt(FeldDienstKarte);
        DienstInhaltZeigen();
        // Without a selected timetable the run list is cleared.
        if (FeldFahrplan.SelectedItem is not Fahrplaene.Fahrplan)
            FeldUmlauf.ItemsSource = null;
        else
            UmlaeufeFuellen(null);
    }

    /// <summary>Die Umläufe des gewählten Fahrplans – gefiltert nach dem gewählten Tag, sofern der
    /// Schalter „nur fahrende Umläufe“ an ist.</summary>
    private void UmlaeufeFuellen(string? behalten)
    {
        if (FeldUmlauf is null || FeldFahrplan.SelectedItem is not Fahrplaene.Fahrplan fahrplan) return;
        // The stored toggle state is applied once, on the first fill; afterwards the toggle
        // handlers save each change.
        if (SchalterUmlaufTag is not null && !_umlaufTagGeladen)
        {
            _umlaufTagGeladen = true;
            SchalterUmlaufTag.IsChecked = JalbeRo.Settings.Get("dispo_umlauf_tag", "0") == "1";
        }
        string karte = Gewaehlt(FeldDienstKarte);
        var tag = (FeldTag.SelectedItem as Diensttag)?.Datum ?? DateTime.Today;
        // Without an explicit name the current run is kept, so a refill does not lose the user's
        // selection.
        behalten ??= (FeldUmlauf.SelectedItem as Fahrplaene.Umlauf)?.Name;
        if (DispoSortBeginn is not null && !_umlaufZeitGeladen)
        {
            _umlaufZeitGeladen = true;
            bool zeit = JalbeRo.Settings.Get("dispo_umlauf_zeit", "0") == "1";
            DispoSortBeginn.IsChecked = zeit;
            DispoSortNummer.IsChecked = !zeit;
            SchalterUmlaufBelegt.IsChecked = JalbeRo.Settings.Get("dispo_umlauf_belegt", "0") == "1";
        }
        var liste = Fahrplaene.Umlaeufe(karte, fahrplan.Datei, fahrplan.Chrono);
        // The day filter keeps runs operating on the chosen day, plus the kept run so it stays
        // selectable.
        var sichtbar = (SchalterUmlaufTag?.IsChecked ?? false)
            ? liste.Where(u => u.FaehrtAm(tag) || u.Name == behalten).ToList() : liste;
        if (SchalterUmlaufBelegt?.IsChecked ?? false)
        {
            // A run counts as occupied if an order exists for the same day (compared as
            // yyyy-MM-dd), map and timetable file.
            var belegt = new HashSet<string>(_dispoAuftraege
                .Where(a => a.Tag == tag.ToString("yyyy-MM-dd") && a.Karte == karte && a.Ttl == fahrplan.Datei)
                .Select(a => a.Umlauf));
            sichtbar = sichtbar.Where(u => !belegt.Contains(u.Name) || u.Name == behalten).ToList();
        }
        // Sorting by start time orders by Von in minutes, with ties broken by name ignoring case;
        // otherwise the order from Fahrplaene.Umlaeufe stays.
        if (DispoSortBeginn?.IsChecked ?? false)
            sichtbar = sichtbar.OrderBy(u => Fahrplaene.Umlauf.Minuten(u.Von)).ThenBy(u => u.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        FeldUmlauf.ItemsSource = sichtbar;
        // The kept run is selected again by name; failing that the first run is selected, or none
        // if the list is empty.
        int i = behalten is null ? -1 : sichtbar.FindIndex(u => u.Name == behalten);
        FeldUmlauf.SelectedIndex = i >= 0 ? i : sichtbar.Count > 0 ? 0 : -1;
        // The empty hint shows when the filters leave no runs.
        if (TxtUmlaufLeer is not null)
            TxtUmlaufLeer.Visibility = sichtbar.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UmlaufZeitUmgelegt(object sender, RoutedEventArgs e)
    {
        // Saves the sort choice as "1" or "0", then refills the list, keeping the current run.
        JalbeRo.Settings.Save(new Dictionary<string, string> { ["dispo_umlauf_zeit"] = DispoSortBeginn.IsChecked == true ? "1" : "0" });
        UmlaeufeFuellen(null);
    }

    private static int Minuten(string hhmm)
    {
        // For example "07:45" gives 7 * 60 + 45 = 465; null, text without a colon or non-numeric
        // parts give int.MaxValue.
        var teile = (hhmm ?? "").Split(':');
        return teile.Length >= 2 && int.TryParse(teile[0], out int h) && int.TryParse(teile[1], out int m) ? h * 60 + m : int.MaxValue;
    }

    /// <summary>Sucht die nächste Abfahrt ab jetzt über alle Fahrpläne und Umläufe der Karte und stellt sie ein.</summary>
    private void EchtzeitFahren(object sender, RoutedEventArgs e)
    {
        string karte = Gewaehlt(FeldDienstKarte);
        if (karte.Length == 0) { Melden(Sprache.T("Wähle zuerst eine Karte."), false); return; }
        DateTime jetzt = DateTime.Now;
        // If today is among the offered service days, today is selected; otherwise the current day
        // selection stays.
        var echteAnfahrt = (FeldTag.ItemsSource as IEnumerable<Diensttag>)?.FirstOrDefault(t => t.Datum.Date == jetzt.Date);
        if (echteAnfahrt is not null && (FeldTag.SelectedItem as Diensttag)?.Datum.Date != jetzt.Date)
            FeldTag.SelectedItem = echteAnfahrt;
        // NaechsteFahrt returns null when no trip departs later today; otherwise it returns the
        // timetable, run, trip and departure minute.
        var treffer = NaechsteFahrt(karte, jetzt);
        if (treffer is not (var fp, var u, var f, var minute))
        {
            Melden(Sprache.T("Auf {0} fährt heute ab {1} keine Fahrt mehr.", KarteKlar(karte), jetzt.ToString("HH:mm")), false);
            return;
        }
        // The found timetable is selected only if it is in the picker's current list.
        if (FeldFahrplan.ItemsSource is IEnumerable<Fahrplaene.Fahrplan> fps)
        {
            var passend = fps.FirstOrDefault(x => x == fp);
            if (passend is not null) FeldFahrplan.SelectedItem = passend;
        }
        // Passing the run name keeps it selected even if the day or occupancy filter would hide
        // it.
        UmlaeufeFuellen(u.Name);
        // Selects the single trip with the same departure time as the found one, if the list holds
        // it, and scrolls it into view.
        var erste = FeldEinzelfahrt.Items.OfType<Fahrplaene.Einzelfahrt>().FirstOrDefault(x => x.Von == f.Von);
        FeldEinzelfahrt.SelectedItems.Clear();
        if (erste is not null) { FeldEinzelfahrt.SelectedItems.Add(erste); FeldEinzelfahrt.ScrollIntoView(erste); }
        // For example, at 14:05 jetztMin is 845, so a departure at minute 860 is reported as 15
        // minutes away; Math.Max prevents a negative wait.
        int jetztMin = jetzt.Hour * 60 + jetzt.Minute;
        // The trip's own line is shown, or the run's line if the trip has none.
        Melden(Sprache.T("Nächste Abfahrt {0}: Linie {1}, Umlauf {2} – in {3} Minuten.",
            f.Von, f.Linie.Length > 0 ? f.Linie : u.Linie, u.Name, Math.Max(0, minute - jetztMin)), true);
    }

    private void UmlaufTagUmgelegt(object sender, RoutedEventArgs e)
    {
        // Saves the day filter as "1" or "0", then refills the list, keeping the current run.
        JalbeRo.Settings.Save(new Dictionary<string, string> { ["dispo_umlauf_tag"] = SchalterUmlaufTag.IsChecked == true ? "1" : "0" });
        UmlaeufeFuellen(null);
    }
}
