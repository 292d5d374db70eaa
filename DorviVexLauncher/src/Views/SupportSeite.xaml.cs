/*
 * Lists bug reports fetched through BugClient, filters them by status and shows the chosen
 * report's details, attachments and conversation. Data flows LadenAsync → Zeigen → ZeigenIntern,
 * which replaces the cached list, applies the filter, updates the counts and reselects a report by
 * id; the selection handler Gewaehlt then fills the detail pane through Detail. Changes raised by
 * the conversation reload with the still flag, so Detail does not reopen it. Log and attachment
 * handlers download into a temp folder, then open the file with the shell or copy it to a path
 * chosen in a save dialog, reporting errors in the hint text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DorviVex.Launcher.Services;
using static DorviVex.Launcher.Services.BugClient;
using Microsoft.Win32;

namespace DorviVex.Launcher.Views;

public partial class SupportSeite : UserControl
{
    /// <summary>
    /// Last unfiltered list from the server; a filter change redraws from it without fetching
    /// again.
    /// </summary>
    List<Meldung> _alle = new();

    /// <summary>
    /// Wird aus dem Live-Gespräch heraus neu gezeichnet: die Liste der Meldungen passt
    /// (Status, Zahl der Beiträge), die Meldung darf aber nicht ein zweites Mal geholt
    /// werden. Während das Gespräch hier gebraucht wird, steht diese Schranke oben.
    /// </summary>
    bool _stillWaehlen;

    public SupportSeite()
    {
        InitializeComponent();
        // Fetches again on every Loaded, which WPF may raise more than once when the control
        // re-enters the visual tree.
        Loaded += async (_, _) => await LadenAsync();
        // Passes the changed report's id so it stays selected; still: true stops Detail from
        // calling Gespraech.ZeigenAsync again for the same report.
        Gespraech.Geaendert += async (id, _) => await LadenAsync(id, still: true);
    }

    async Task LadenAsync(long waehlen = 0, bool still = false)
    {
        TxtZahl.Text = Sprache.T("wird geholt ...");
        var (liste, fehler) = await BugClient.AlleAsync();
        // A null list means failure: the count line shows the error and the previous list stays on
        // screen.
        if (liste == null) { TxtZahl.Text = fehler; return; }
        Zeigen(liste, waehlen, still);
    }

    internal void Zeigen(List<Meldung> liste, long waehlen = 0, bool still = false)
    {
        // The flag is up only while ZeigenIntern runs synchronously, so selection handlers fired
        // inside it see it; finally lowers it even if drawing throws.
        _stillWaehlen = still;
        try { ZeigenIntern(liste, waehlen); }
        finally { _stillWaehlen = false; }
    }

    void ZeigenIntern(List<Meldung> liste, long waehlen)
    {
        _alle = liste;
        var filter = (FilterStatus.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        // "offen" keeps everything not "geloest", so "neu" and "in_bearbeitung" both pass; any
        // other tag must match the status exactly.
        var sicht = filter switch
        {
            "" => _alle,                       // alles
            "offen" => _alle.Where(m => m.Status != "geloest").ToList(),
            _ => _alle.Where(m => m.Status == filter).ToList()
        };
        Liste.ItemsSource = sicht;

        var neu = _alle.Count(m => m.Status == "neu");
        var lauf = _alle.Count(m => m.Status == "in_bearbeitung");
        var erl = _alle.Count(m => m.Status == "geloest");
        // Counts cover the whole list, not the filtered view: 3 "neu" and 2 "in_bearbeitung" give
        // "5 offen · 3 neu · 2 in Bearbeitung". Other statuses are not counted.
        TxtZahl.Text = Sprache.T("{0} offen · {1} neu · {2} in Bearbeitung · {3} im Archiv",
            neu + lauf, neu, lauf, erl);

        // An id of 0, or one the filter hides, finds nothing; Detail is then called directly so
        // the pane also clears when the selection was already empty.
        var gew = sicht.FirstOrDefault(m => m.Id == waehlen);
        Liste.SelectedItem = gew;
        if (gew == null) Detail(null);
    }

    void FilterGeaendert(object s, SelectionChangedEventArgs e)
    {
        // Guards against the combo box firing before Liste exists.
        if (Liste == null) return;
        Zeigen(_alle, (Liste.SelectedItem as Meldung)?.Id ?? 0);
    }

    async void Aktualisieren(object s, RoutedEventArgs e)
        => await LadenAsync((Liste.SelectedItem as Meldung)?.Id ?? 0);

    void Gewaehlt(object s, SelectionChangedEventArgs e)
        => Detail(Liste.SelectedItem as Meldung);

    void Detail(Meldung? m)
    {
        TxtNichts.Visibility = m == null ? Visibility.Visible : Visibility.Collapsed;
        Details.Visibility = m == null ? Visibility.Collapsed : Visibility.Visible;
        TxtHinweis.Text = "";
        if (m == null) return;

        // Gespräch zuerst: es leert sich und zeigt das Warten, bis der älteste Beitrag
        // da ist — danach landet nur das Passende darunter (Meldungsnummer mitgegeben).
        if (!_stillWaehlen) _ = Gespraech.ZeigenAsync(m);

        TxtTitel.Text = m.Kopf;
        TxtVon.Text = m.Unterzeile;
        TxtBeschreibung.Text = m.Beschreibung;
        TxtLog.Text = $"{m.LogName} · {m.Groesse}";
        // Copies the report id into each attachment so its buttons can name saved files; missing
        // attachments give an empty list.
        ListeAnhaenge.ItemsSource = (m.Anhaenge ?? new List<Anhang>()).Select(a => a with { MeldungId = m.Id }).ToList();

        // Selects the item whose Tag equals the status; if none matches, the previous choice
        // stays.
        foreach (ComboBoxItem it in WahlStatus.Items)
        {
            if (it.Tag as string == m.Status) WahlStatus.SelectedItem = it;
        }
        TxtBearbeitet.Text = m.Bearbeiter.Length > 0 ? Sprache.T("zuletzt: {0}", m.Bearbeiter) : "";
    }

    async void StatusSetzen(object s, RoutedEventArgs e)
    {
        if (Liste.SelectedItem is not Meldung m) return;
        var status = (WahlStatus.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        // Sends nothing when no status is chosen or it equals the current one.
        if (status.Length == 0 || status == m.Status) return;

        var (liste, fehler) = await BugClient.StatusAsync(m.Id, status);
        if (liste == null) { TxtHinweis.Text = fehler; return; }
        // The server answers with the full list; redrawing keeps this report selected and, without
        // the still flag, reopens its conversation.
        Zeigen(liste, m.Id);
        TxtHinweis.Text = Sprache.T("Status gesetzt: {0}.", BugClient.StatusAnzeige(status));
    }

    async void LogOeffnen(object s, RoutedEventArgs e)
    {
        if (Liste.SelectedItem is not Meldung m) return;
        TxtHinweis.Text = Sprache.T("Protokoll wird geholt …");
        var (pfad, fehler) = await BugClient.LogHolenAsync(m, Path.Combine(Path.GetTempPath(), "JalbeRo-Support"));
        // An empty path marks a failed download.
        if (pfad.Length == 0) { TxtHinweis.Text = fehler; return; }
        try
        {
            // UseShellExecute opens the file with its associated program.
            Process.Start(new ProcessStartInfo(pfad) { UseShellExecute = true });
            TxtHinweis.Text = "";
        }
        catch (Exception ex) { TxtHinweis.Text = ex.Message; }
    }

    async void AnhangOeffnen(object s, RoutedEventArgs e)
    {
        if ((s as FrameworkElement)?.Tag is not Anhang a) return;
        TxtHinweis.Text = Sprache.T("Protokoll wird geholt …");
        var (pfad, fehler) = await BugClient.AnhangHolenAsync(a, Path.Combine(Path.GetTempPath(), "JalbeRo-Support"));
        if (pfad.Length == 0) { TxtHinweis.Text = fehler; return; }
        try
        {
            Process.Start(new ProcessStartInfo(pfad) { UseShellExecute = true });
            TxtHinweis.Text = "";
        }
        catch (Exception ex) { TxtHinweis.Text = ex.Message; }
    }

    async void AnhangSpeichern(object s, RoutedEventArgs e)
    {
        if ((s as FrameworkElement)?.Tag is not Anhang a) return;
        var dlg = new SaveFileDialog
        {
            Title = Sprache.T("Speichern …"),
            FileName = $"meldung-{a.MeldungId}_" + (a.Name.Length > 0 ? a.Name : a.Art + ".txt"),
            Filter = Sprache.T("Textdateien") + " (*.txt;*.log)|*.txt;*.log|" + Sprache.T("Alle Dateien") + " (*.*)|*.*"
        };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;

        // Downloads only after the dialog is confirmed; the copy overwrites an existing target.
        var (pfad, fehler) = await BugClient.AnhangHolenAsync(a, Path.Combine(Path.GetTempPath(), "JalbeRo-Support"));
        if (pfad.Length == 0) { TxtHinweis.Text = fehler; return; }
        try
        {
            File.Copy(pfad, dlg.FileName, true);
            TxtHinweis.Text = Sprache.T("Gespeichert.");
        }
        catch (Exception ex) { TxtHinweis.Text = ex.Message; }
    }

    async void LogSpeichern(object s, RoutedEventArgs e)
    {
        if (Liste.SelectedItem is not Meldung m) return;
        var dlg = new SaveFileDialog
        {
            Title = Sprache.T("Protokoll speichern"),
            FileName = $"meldung-{m.Id}_" + (m.LogName.Length > 0 ? m.LogName : "log.txt"),
            Filter = Sprache.T("Protokolle") + " (*.log;*.txt)|*.log;*.txt|" + Sprache.T("Alle Dateien") + " (*.*)|*.*"
        };
        if (dlg.ShowDialog(Window.GetWindow(this)) != true) return;

        var (pfad, fehler) = await BugClient.LogHolenAsync(m, Path.Combine(Path.GetTempPath(), "JalbeRo-Support"));
        if (pfad.Length == 0) { TxtHinweis.Text = fehler; return; }
        try
        {
            File.Copy(pfad, dlg.FileName, true);
            TxtHinweis.Text = Sprache.T("Gespeichert.");
        }
        catch (Exception ex) { TxtHinweis.Text = ex.Message; }
    }
}
