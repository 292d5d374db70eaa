/*
 * Shows the news posts from the shared Zustand, with the pinned or newest post as a lead with
 * image and the rest as a list; clicking opens the post in BeitragsFenster. Fuellen redraws
 * everything on any property change of Zustand. The handler follows the page's Loaded and Unloaded
 * events, so a removed page stops listening.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using DorviVex.Launcher.Models;
using DorviVex.Launcher.Services;

namespace DorviVex.Launcher.Views;

/// <summary>
/// Die Startseite: der neueste (oder angeheftete) Beitrag als Aufmacher mit Bild, darunter die
/// weiteren Beiträge als Karten. Füllt sich neu, sobald der Zustand neue Beiträge meldet.
/// </summary>
public partial class StartSeite : UserControl
{
    private readonly Zustand _z = Zustand.Aktuell;
    private Post? _aufmacher;

    public StartSeite()
    {
        InitializeComponent();
        _z.PropertyChanged += Geaendert;
        Unloaded += (_, _) => _z.PropertyChanged -= Geaendert;
        // Removing before adding keeps exactly one subscription, since the constructor already
        // subscribed and Loaded can follow an Unloaded.
        Loaded += (_, _) => { _z.PropertyChanged -= Geaendert; _z.PropertyChanged += Geaendert; Fuellen(); };
        Fuellen();
    }

    /// <summary>
    /// Dispatcher.Invoke runs the refill on the UI thread, because the change may be raised on
    /// another thread; any property name triggers it.
    /// </summary>
    private void Geaendert(object? s, System.ComponentModel.PropertyChangedEventArgs e) => Dispatcher.Invoke(Fuellen);

    private void Fuellen()
    {
        // Pinned posts sort first, then newest first; the first post becomes the lead and only the
        // rest go to the list.
        var alle = _z.Beitraege.OrderByDescending(p => p.Angeheftet).ThenByDescending(p => p.Datum).ToList();
        _aufmacher = alle.FirstOrDefault();
        Aufmacher.Visibility = _aufmacher == null ? Visibility.Collapsed : Visibility.Visible;
        TxtLeer.Visibility = _aufmacher == null ? Visibility.Visible : Visibility.Collapsed;
        Liste.ItemsSource = alle.Skip(1).ToList();
        if (_aufmacher == null) return;
        TxtAufmacherProjekt.Text = _aufmacher.Projekt;
        TxtAufmacherTitel.Text = _aufmacher.Titel;
        TxtAufmacherTeaser.Text = _aufmacher.Teaser;
        BildAufmacher.Source = Bild(_aufmacher.BildUrl);
        BildAufmacher.Visibility = BildAufmacher.Source == null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Ein Pfad oder eine Adresse; ohne Angabe oder unlesbar gibt es kein Bild.</summary>
    private static BitmapImage? Bild(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        // RelativeOrAbsolute accepts both file paths and web addresses; a failure logs only the
        // exception type and hides the image.
        try { return new BitmapImage(new Uri(url, UriKind.RelativeOrAbsolute)); }
        catch (Exception ex) { Protokoll.Schreiben("Startseite: Bild nicht geladen (" + ex.GetType().Name + ")."); return null; }
    }

    private void AufmacherGeklickt(object s, MouseButtonEventArgs e)
    {
        if (_aufmacher != null) BeitragsFenster.Zeigen(_aufmacher, this);
    }

    private void BeitragGeklickt(object s, MouseButtonEventArgs e)
    {
        if (s is FrameworkElement el && el.DataContext is Post p) BeitragsFenster.Zeigen(p, this);
    }
}
