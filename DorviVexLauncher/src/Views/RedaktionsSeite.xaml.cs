/*
 * Editor view for posts, backed by the server. The constructor fills the project choices and shows
 * either the work area or a lock notice, depending on the edit right. It then loads the post list
 * and the feed choices and shows an empty form. Anzeigen writes a post into the controls, and
 * AusFormular builds a new post from _aktuell plus the control values. Each action sends data
 * through _z.Client, then calls _z.AktualisierenAsync and refills the list and the feed from the
 * shared state. Results and errors go to TxtHinweis, and only the confirmation prompts open
 * dialogs.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using DorviVex.Launcher.Models;
using DorviVex.Launcher.Services;

namespace DorviVex.Launcher.Views;

/// <summary>
/// Redaktions-Ansicht: Beiträge anlegen, bearbeiten, löschen - alles gegen den Server.
/// </summary>
public partial class RedaktionsSeite : UserControl
{
    private readonly Zustand _z = Zustand.Aktuell;
    /// <summary>
    /// Base for AusFormular: fields the form does not show, such as Id, come from here into each
    /// post that is built.
    /// </summary>
    private Post _aktuell = new();

    public RedaktionsSeite()
    {
        InitializeComponent();

        foreach (var name in Projekte.Namen) CmbProjekt.Items.Add(name);

        // Nur mit Redaktionsrecht wird freigeschaltet - sonst Sperr-Hinweis.
        var freigegeben = _z.DarfRedigieren;
        Arbeitsbereich.Visibility = freigegeben ? Visibility.Visible : Visibility.Collapsed;
        Sperre.Visibility         = freigegeben ? Visibility.Collapsed : Visibility.Visible;

        ListeFuellen();
        FeedFuellen();
        Anzeigen(new Post());

        // Any property change on the shared state refills the feed box, which moves the feed
        // selection back to the first entry.
        _z.PropertyChanged += (_, _) => FeedFuellen();
    }

    private void FeedFuellen()
    {
        // Returns without work while CmbFeed is not yet set.
        if (CmbFeed is null) return;
        var neu = _z.FeedNeu.ToList();
        CmbFeed.ItemsSource = neu;
        // An empty feed clears the selection and disables the box, so AusPatreon then finds no
        // selected Post and shows its hint.
        CmbFeed.SelectedIndex = neu.Count > 0 ? 0 : -1;
        CmbFeed.IsEnabled = neu.Count > 0;
    }

    private void ListeFuellen()
    {
        // Replacing ItemsSource drops the selection, so the Id is kept and looked up again in
        // _z.Alle; if that Id is gone, FirstOrDefault gives null and nothing is selected.
        var vorher = (Liste.SelectedItem as Post)?.Id;
        Liste.ItemsSource = _z.Alle.ToList();
        if (vorher is not null)
            Liste.SelectedItem = _z.Alle.FirstOrDefault(p => p.Id == vorher);
    }

    // ------------------------------------------------ Formular ---

    private void Anzeigen(Post p)
    {
        _aktuell = p;
        // Only "patreon" selects index 1; every other channel value shows index 0.
        CmbKanal.SelectedIndex   = p.Kanal == "patreon" ? 1 : 0;
        CmbProjekt.Text          = p.Projekt;
        DatumFeld.SelectedDate   = p.Datum;
        TxtTitel.Text            = p.Titel;
        TxtTeaser.Text           = p.Teaser;
        TxtText.Text             = p.Text;
        // One point per line; AusFormular splits them back apart.
        TxtPunkte.Text           = string.Join(Environment.NewLine, p.Punkte);
        TxtBild.Text             = p.BildUrl;
        TxtLink.Text             = p.LinkUrl;
        TxtLinkText.Text         = p.LinkText;
        ChkNeu.IsChecked         = p.Neu;
        ChkPin.IsChecked         = p.Angeheftet;
        ChkEntwurf.IsChecked     = p.Entwurf;
    }

    private Post AusFormular()
    {
        var p = _aktuell.Kopie();
        // The channel is the text of the chosen ComboBoxItem; with nothing chosen it becomes
        // "news".
        p.Kanal    = (CmbKanal.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "news";
        p.Projekt  = string.IsNullOrWhiteSpace(CmbProjekt.Text) ? "DorviVex" : CmbProjekt.Text.Trim();
        p.Datum    = DatumFeld.SelectedDate ?? DateTime.Today;
        p.Titel    = TxtTitel.Text.Trim();
        p.Teaser   = TxtTeaser.Text.Trim();
        p.Text     = TxtText.Text.Trim();
        // Example: "- Erstens\r\n* Zweitens\r\n\r\n" splits at \n, Trim drops the \r, TrimStart
        // drops leading dashes, stars and spaces, and empty lines fall away, giving ["Erstens",
        // "Zweitens"].
        p.Punkte   = TxtPunkte.Text.Split('\n').Select(z => z.Trim().TrimStart('-', '*', ' '))
                              .Where(z => z.Length > 0).ToList();
        p.BildUrl  = TxtBild.Text.Trim();
        p.LinkUrl  = TxtLink.Text.Trim();
        p.LinkText = TxtLinkText.Text.Trim();
        // Comparing with true turns an unchecked or indeterminate (null) box into false.
        p.Neu      = ChkNeu.IsChecked    == true;
        p.Angeheftet = ChkPin.IsChecked  == true;
        p.Entwurf  = ChkEntwurf.IsChecked == true;
        return p;
    }

    // ------------------------------------------------ Aktionen ---

    private void AuswahlGeaendert(object s, SelectionChangedEventArgs e)
    {
        // Only a Post selection loads the form. Clearing the selection leaves the form as it is,
        // which NeuerBeitrag and AusPatreon rely on.
        if (Liste.SelectedItem is Post p) Anzeigen(p.Kopie());
    }

    private void NeuerBeitrag(object s, RoutedEventArgs e)
    {
        // Clearing the selection first keeps Loeschen from acting on the post that was selected
        // before.
        Liste.SelectedItem = null;
        Anzeigen(new Post());
        TxtTitel.Focus();
    }

    /// <summary>Den ausgewählten Patreon-Eintrag ins Formular holen und von dort anpassen.</summary>
    private void AusPatreon(object s, RoutedEventArgs e)
    {
        if (CmbFeed.SelectedItem is not Post p)
        {
            TxtHinweis.Text = Sprache.T(_z.Feed.Eingerichtet
                ? "Keine neuen Patreon-Beiträge."
                : "Erst den Patreon-RSS-Link in den Einstellungen eintragen.");
            return;
        }
        Liste.SelectedItem = null;
        Anzeigen(p.Kopie());
        TxtHinweis.Text = Sprache.T("Aus Patreon geladen - anpassen und veröffentlichen.");
    }

    /// <summary>Alle bisher nicht übernommenen Patreon-Beiträge ohne Umweg veröffentlichen.</summary>
    private async void AllePatreonUebernehmen(object s, RoutedEventArgs e)
    {
        // The snapshot fixes the set of posts and the count shown, even after the refresh changes
        // the feed.
        var neu = _z.FeedNeu.ToList();
        if (neu.Count == 0)
        {
            TxtHinweis.Text = Sprache.T("Keine neuen Patreon-Beiträge.");
            return;
        }
        if (!MeldungsFenster.Frage(Window.GetWindow(this),
            Sprache.T("Aus Patreon übernehmen"),
            Sprache.T("{0} Patreon-Beiträge unverändert veröffentlichen?", neu.Count),
            Sprache.T("Veröffentlichen"), Sprache.T("Abbrechen"))) return;

        var fehler = 0;
        foreach (var p in neu)
        {
            // A failed save is only counted; the loop goes on with the next post.
            try { await _z.Client.SpeichernAsync(p); }
            catch { fehler++; }
        }
        try { await _z.AktualisierenAsync(); }
        catch (Exception ex) { TxtHinweis.Text = "Fehler: " + ex.Message; return; }
        ListeFuellen();
        FeedFuellen();
        // Example: 5 posts with 2 failures shows "3 übernommen, 2 fehlgeschlagen."
        TxtHinweis.Text = fehler == 0
            ? $"{neu.Count} Beiträge übernommen."
            : $"{neu.Count - fehler} übernommen, {fehler} fehlgeschlagen.";
    }

    private async void Veroeffentlichen(object s, RoutedEventArgs e)
    {
        var p = AusFormular();
        if (string.IsNullOrWhiteSpace(p.Titel))
        {
            TxtHinweis.Text = Sprache.T("Ohne Titel geht es nicht.");
            return;
        }
        TxtHinweis.Text = Sprache.T("Wird übertragen ...");
        try
        {
            await _z.Client.SpeichernAsync(p);
            // _aktuell takes the saved data only after the save succeeds, so later edits build on
            // what the server accepted.
            _aktuell = p;
            await _z.AktualisierenAsync();
            ListeFuellen();
            FeedFuellen();
            TxtHinweis.Text = Sprache.T(p.Entwurf ? "Als Entwurf gespeichert." : "Veröffentlicht.");
        }
        catch (Exception ex) { TxtHinweis.Text = "Fehler: " + ex.Message; }
    }

    /// <summary>
    /// Opens a modal preview of the current form without saving anything.
    /// </summary>
    private void Vorschau(object s, RoutedEventArgs e)
        => new BeitragsFenster(AusFormular()) { Owner = Application.Current.MainWindow }.ShowDialog();

    private async void Loeschen(object s, RoutedEventArgs e)
    {
        // Deletion targets the list selection, not the form contents.
        if (Liste.SelectedItem is not Post p)
        {
            TxtHinweis.Text = Sprache.T("Erst einen Beitrag auswählen.");
            return;
        }
        if (!MeldungsFenster.Frage(Window.GetWindow(this), Sprache.T("Beitrag löschen"),
            Sprache.T("\"{0}\" wirklich vom Server löschen?", p.Titel),
            Sprache.T("Löschen"), Sprache.T("Abbrechen"))) return;
        try
        {
            await _z.Client.LoeschenAsync(p.Id);
            await _z.AktualisierenAsync();
            ListeFuellen();
            Anzeigen(new Post());
            TxtHinweis.Text = Sprache.T("Gelöscht.");
        }
        catch (Exception ex) { TxtHinweis.Text = "Fehler: " + ex.Message; }
    }

    private async void BildHochladen(object s, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog { Filter = "Bilder|*.jpg;*.jpeg;*.png;*.webp" };
        if (dlg.ShowDialog() != true) return;
        TxtHinweis.Text = Sprache.T("Bild wird hochgeladen ...");
        try
        {
            // The string returned by the upload goes into the image field, which AusFormular reads
            // as BildUrl. It reaches the server only with the next Veroeffentlichen.
            TxtBild.Text = await _z.Client.BildHochladenAsync(dlg.FileName);
            TxtHinweis.Text = Sprache.T("Bild hochgeladen.");
        }
        catch (Exception ex) { TxtHinweis.Text = "Fehler: " + ex.Message; }
    }

    /// <summary>
    /// Does nothing if the main window is not a MainWindow.
    /// </summary>
    private void ZuEinstellungen(object s, RoutedEventArgs e)
        => (Application.Current.MainWindow as MainWindow)?.Wechseln("einstellungen");
}
