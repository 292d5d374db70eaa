using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DorviVex.Launcher.Services;
using static DorviVex.Launcher.Services.TerminClient;

namespace DorviVex.Launcher.Views;

/// <summary>
/// Die Verabredungen: anstehende Termine mit Zeit, Tag, Titel, Karte, wer schon dabei ist und wieviele mitspielen koennen. Man traegt sich mit einem
/// Knopf ein oder wieder aus, sagt eigene Termine ab oder faehrt auf einer hier vorhandenen Karte mit. Ohne Konto bleibt der Kasten verborgen.
/// </summary>
public partial class VerabredungenAnsicht : UserControl
{
    /// <summary>Wieviele Verabredungen hoechstens gezeigt werden.</summary>
    public int Hoechstens { get; set; } = 5;

    /// <summary>
    /// Snapshot of the list last shown; replaced wholesale from Terminwache or by ProbeTermine,
    /// never edited in place.
    /// </summary>
    private List<Termin> _termine = [];

    public VerabredungenAnsicht()
    {
        InitializeComponent();
        Terminwache.Geaendert += TermineUebernehmen;
        // Terminwache is static, so without unsubscribing an unloaded view would stay reachable
        // and keep being redrawn.
        Unloaded += (_, _) => Terminwache.Geaendert -= TermineUebernehmen;
        Loaded += (_, _) =>
        {
            // Draws whatever Terminwache already holds so the box is not empty while the refresh
            // below is still running.
            Terminwache.Geaendert -= TermineUebernehmen;
            Terminwache.Geaendert += TermineUebernehmen;
            TermineUebernehmen();             // gemerkt, noch bevor das Netz fertig ist
            _ = Terminwache.AuffrischenAsync(); // den Stand nehmen, in dem das Fenster offen ist
        };
    }

    private static Brush Farbe(string name) => Application.Current.TryFindResource(name) as Brush ?? Brushes.Gray;

    private void TermineUebernehmen()
    {
        _termine = Terminwache.Termine;
        TermineZeigen(Terminwache.Lage);
    }

    private void TermineZeigen(Lage lage)
    {
        // Solange die Ansicht noch nicht aufgebaut ist, gibt es den Kasten noch nicht
        if (KastenTermine == null)
            return;
        // Without an account, or with lage ZuAlt, the whole box is hidden rather than showing an
        // empty list.
        if (lage == Lage.OhneKonto || lage == Lage.ZuAlt)
        {
            KastenTermine.Visibility = Visibility.Collapsed;
            return;
        }
        KastenTermine.Visibility = Visibility.Visible;

        var zeilen = new List<TerminZeile>();
        // Sorted by local time before cutting to Hoechstens, so the earliest meetups are the ones
        // kept; with Hoechstens at 5 and 8 meetups, the 3 latest are dropped.
        foreach (var x in _termine.OrderBy(x => x.Ortszeit).Take(Hoechstens))
        {
            var wann = x.Ortszeit;
            var tag = x.Heute ? Sprache.T("Heute")
                            : wann.Date == DateTime.Today.AddDays(1) ? Sprache.T("Morgen")
                            : wann.ToString("ddd, dd.MM.");
            var leute = x.Anzahl == 0 ? Sprache.T("noch niemand")
                      : x.Plaetze > 0 ? Sprache.T("{0} von {1} · {2}", x.Anzahl, x.Plaetze, Namen(x))
                      : Sprache.T("{0} dabei · {1}", x.Anzahl, Namen(x));
            // Joins map and note with a dot only when both are present; with one empty the other
            // stands alone, with both empty the line is empty.
            var wo = x.Karte.Length > 0 && x.Notiz.Length > 0 ? $"{x.Karte} · {x.Notiz}" : x.Karte.Length > 0 ? x.Karte : x.Notiz;
            // Order matters: own meetups always offer cancelling, even when full, and a joined
            // user can always leave a full meetup.
            var knopf = x.Meiner ? Sprache.T("Absagen") : x.IchDabei ? Sprache.T("Doch nicht") : x.Voll ? Sprache.T("Voll") : Sprache.T("Ich bin dabei");
            var marke = x.Laeuft ? Sprache.T("läuft") : x.IchDabei ? Sprache.T("du bist dabei") : "";
            var kannMit = x.Karte.Length > 0 && KarteDa(x.Karte);

            zeilen.Add(new TerminZeile(x.Id,
                wann.ToString("HH:mm"),
                tag, x.Titel, wo, leute, marke, knopf,
                KnopfGeht: !x.Voll || x.Meiner || x.IchDabei,
                KnopfDa: Visibility.Visible,
                Rand: x.Laeuft || x.Heute ? Farbe("Accent") : Farbe("CoGrauRand"),
                Tinte: x.IchDabei || x.Meiner ? Farbe("Accent") : Farbe("Fg"),
                Meiner: x.Meiner,
                IchDabei: x.IchDabei,
                StartDa: kannMit ? Visibility.Visible : Visibility.Collapsed,
                Karte: x.Karte,
                Wann: wann));
        }
        ListeTermine.ItemsSource = zeilen;
        TxtTermineLeer.Visibility = zeilen.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // The header counts all meetups, not just the ones shown, so it may say more than the list
        // holds.
        var heute = _termine.Count(x => x.Heute);
        TxtTermineNote.Text = heute > 0
            ? (heute == 1 ? Sprache.T("heute eine") : Sprache.T("heute {0}", heute))
            : (_termine.Count > 0 ? Sprache.T("{0} kommen", _termine.Count) : "");
    }

    /// <summary>Stehen die Spiele dieser Karte ueberhaupt hier?</summary>
    private static bool KarteDa(string ordner) => Hiesige(ordner).Length > 0;

    /// <summary>Der eigene Ordner zur Karte aus der Verabredung - die gleiche Zuordnung wie beim Starten.</summary>
    private static string Hiesige(string ordner)
    {
        // Any failure in the mapping counts as "map not here", which hides the ride-along button
        // instead of throwing from a redraw.
        try { return Karten.Entsprechung(ordner); } catch { return ""; }
    }

    private static string Namen(Termin x)
    {
        var liste = x.Dabei ?? [];
        // Shows at most three names; with 5 people the text is the first three plus " +2".
        return liste.Count <= 3
            ? string.Join(", ", liste)
            : string.Join(", ", liste.Take(3)) + Sprache.T(" +{0}", liste.Count - 3);
    }

    private async void NeueVerabredung(object s, RoutedEventArgs e)
    {
        if (VerabredungFenster.Zeigen(Window.GetWindow(this)))
            await Terminwache.AuffrischenAsync();
    }

    private async void MitfahrenGeklickt(object s, RoutedEventArgs e)
    {
        // The row's data context carries the meetup; clicks from elsewhere are ignored.
        if ((s as FrameworkElement)?.DataContext is not TerminZeile x)
            return;
        var ordner = Hiesige(x.Karte);
        if (ordner.Length == 0)
            return;
        // Declining the ride-along dialog leaves the meetup registration untouched.
        if (!MitfahrenFenster.Zeigen(Window.GetWindow(this), ordner, x.Wann, x.Titel))
            return;

        // Wer noch nicht eingetragen ist, kommt nach dem Mitfahren dazu; wer die Verabredung angelegt hat, ist schon von allein dabei.
        if (!x.IchDabei && !x.Meiner)
            if ((await TerminClient.DabeiAsync(x.Id, true)).Item1 is { } alle)
                Terminwache.Uebernehmen(alle);
    }

    private async void TerminGeklickt(object s, RoutedEventArgs e)
    {
        if ((s as FrameworkElement)?.DataContext is not TerminZeile x)
            return;

        if (x.Meiner && !MeldungsFenster.Frage(Window.GetWindow(this), Sprache.T("Verabredung"), Sprache.T("„{0}“ absagen? Alle Eingetragenen sehen sie danach nicht mehr.", x.Titel), Sprache.T("Absagen"), Sprache.T("Abbrechen")))
            return;

        var (alle, hinweis) = x.Meiner
            ? await TerminClient.AbsagenAsync(x.Id)
            : await TerminClient.DabeiAsync(x.Id, !x.IchDabei);
        // A null list means the server refused; the hint is shown and a fresh state is fetched,
        // since the local one may be outdated.
        if (alle == null)
        {
            MeldungsFenster.Hinweis(Window.GetWindow(this), Sprache.T("Verabredung"), hinweis, null);
            await Terminwache.AuffrischenAsync();   // den aktuellen Stand holen
            return;
        }
        // On success the returned full list replaces the local state, which redraws every
        // subscribed view.
        Terminwache.Uebernehmen(alle);
    }

    /// <summary>Zeigt mitgegebene Verabredungen zur Probe.</summary>
    internal void ProbeTermine(List<Termin> termine)
    {
        _termine = termine;
        TermineZeigen(Lage.Da);
    }

    // Eine Zeile der Liste; als record heisst gleicher Inhalt gleich.
    public sealed record TerminZeile(
        long Id,
        string Zeit, string Tag, string Titel, string Wo, string Leute,
        string Marke, string Knopf, bool KnopfGeht, Visibility KnopfDa,
        Brush Rand, Brush Tinte, bool Meiner, bool IchDabei, Visibility StartDa, string Karte, DateTime Wann);
}
