/*
 * Loads parts of the company page through CompanyClient and turns the results into lists, texts
 * and visibilities. The loaders await the client and pass the result to a display method; most of
 * them return early on null, so the last shown content stays. The Probe methods call the same
 * display methods with given data and skip the network. The two paging methods clamp the requested
 * page against the current counts and store it in _meldungSeite or _buchungSeite, so later paging
 * starts from the page that is actually shown.
 */
using System.Windows;
using DorviVex.Launcher.Services;

namespace DorviVex.Launcher.Views;

// Was die Seite nachlädt, und die Listen, die daraus werden.
public partial class CompanySeite
{
    private async Task CodeLadenAsync()
    {
        string code = await CompanyClient.CodeAsync();
        // A null or empty code shows a placeholder text, and the button next to it is disabled.
        TxtCode.Text = string.IsNullOrEmpty(code) ? Sprache.T("kein Code") : code;
        BtnCodeAus.IsEnabled = !string.IsNullOrEmpty(code);
    }

    private async Task ExtraLadenAsync()
    {
        // _extraKarte chooses what is asked for, and the answer goes straight to ExtraZeigen.
        var e = await CompanyClient.ExtraAsync(_extraKarte);
        ExtraZeigen(e);
    }

    private async Task FahrverhaltenLadenAsync()
    {
        var v = await CompanyClient.FahrverhaltenAsync();
        // Null means no answer, and the behaviour card keeps its last rows.
        if (v == null) return;
        VerhaltenZeigen(v);
    }

    internal void ProbeVerhalten(CompanyClient.Verhalten v) => VerhaltenZeigen(v);

    private void VerhaltenZeigen(CompanyClient.Verhalten v)
    {
        var fahrer = v.Fahrer ?? new();
        // The grade shows only when Benotet is above zero, otherwise a dash; a Note of 3.46 prints
        // as "3.5".
        Zeilen(ListeVerhaltenFahrer, fahrer.Select(f => new VerdienstZeile(f.Name,
            f.Benotet > 0 ? f.Note.ToString("0.0") : "–",
            Sprache.T("{0} Fahrten · {1} zu früh · {2} ausgelassen · {3} × zu schnell", f.Fahrten, f.Verfrueht, f.Ausgelassen, f.Tempo))).ToList());
        Zeilen(ListeVerhaltenHalte, (v.Halte ?? new()).Select(h => new VerdienstZeile(h.Halt,
            Sprache.T("{0} Abfahrten", h.Abfahrten),
            Sprache.T("{0} · {1} zu früh · {2} zu spät", KarteKlar(h.Karte), h.Frueh, h.Spaet))).ToList());
        TxtVerhaltenUnten.Text = Sprache.T("Letzte {0} Tage · Bußgelder {1}", v.Tage, Geld(v.BussgeldCent));
        // Only the driver count decides whether the card shows, so stop rows alone do not make it
        // visible.
        KarteVerhalten.Visibility = fahrer.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task FahrerstatistikLadenAsync()
    {
        var s = await CompanyClient.FahrerstatistikAsync();
        if (s == null) return;
        StatistikZeigen(s);
    }

    internal void ProbeStatistik(CompanyClient.Fahrerstatistik s) => StatistikZeigen(s);

    private void StatistikZeigen(CompanyClient.Fahrerstatistik s)
    {
        var fahrer = s.Fahrer ?? new();
        // Drivers are sorted by Touren, most first; former members get an extra note after the
        // money.
        Zeilen(ListeStatistik, fahrer.OrderByDescending(f => f.Touren).Select(f => new VerdienstZeile(f.Name,
            Sprache.T("{0} Touren", f.Touren),
            Sprache.T("{0} im Dienst · {1}{2}", f.ImDienst, Geld(f.Cent), f.Mitglied ? "" : Sprache.T(" · kein Mitglied mehr")))).ToList());
        // Alle decides whether the list is labelled as every driver of the company or as only the
        // user's own tours.
        TxtStatistikUnten.Text = s.Alle ? Sprache.T("Alle Fahrer des Betriebs") : Sprache.T("Nur deine Touren");
        KarteStatistik.Visibility = fahrer.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // Zeilen in einer Liste ohne Vorlage: Name und Wert fett, die Notiz darunter.
    private static void Zeilen(System.Windows.Controls.StackPanel liste, List<VerdienstZeile> zeilen)
    {
        // The panel is emptied first so that a refresh replaces the rows instead of appending to
        // them.
        liste.Children.Clear();
        foreach (var z in zeilen)
        {
            liste.Children.Add(new System.Windows.Controls.TextBlock { Text = z.Label + " · " + z.Wert, FontWeight = FontWeights.SemiBold, Foreground = Tinte() });
            liste.Children.Add(new System.Windows.Controls.TextBlock { Text = z.Notiz, Foreground = Farbe("FgMuted"), Margin = new Thickness(0, 0, 0, 6) });
        }
    }

    private void MeldungenZeigen(int seite)
    {
        // This is ceiling division with at least one page: no messages gives 1 page, and 10
        // messages at 4 per page give (10+3)/4 = 3.
        int seiten = Math.Max(1, (_meldungen.Count + MeldungenJeSeite - 1) / MeldungenJeSeite);
        // The page is clamped into range, so -1 becomes 0 and a request for page 5 of 3 becomes 2.
        _meldungSeite = Math.Max(0, Math.Min(seite, seiten - 1));
        ListeMeldungen.ItemsSource = _meldungen.Skip(_meldungSeite * MeldungenJeSeite).Take(MeldungenJeSeite)
            .Select(m => new MeldungZeile(DatumZeit(m.Zeit), m.Text)).ToList();
        TxtKeineMeldung.Visibility = _meldungen.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        MeldungBlaettern.Visibility = seiten > 1 ? Visibility.Visible : Visibility.Collapsed;
        TxtMeldungSeite.Text = Sprache.T("Seite {0} von {1}", _meldungSeite + 1, seiten);
        KnopfMeldungZurueck.IsEnabled = _meldungSeite > 0;
        KnopfMeldungWeiter.IsEnabled = _meldungSeite < seiten - 1;
    }

    private void BuchungenZeigen(int seite)
    {
        // A Cent of zero counts as income.
        var ein = _buchungen.Where(z => z.Cent >= 0).ToList();
        var aus = _buchungen.Where(z => z.Cent < 0).ToList();
        // The page count follows the longer column, and both columns share one index; with 7
        // incomes, 2 expenses and 5 per page, the second page shows 2 incomes and an empty expense
        // list.
        int seiten = Math.Max(1, (Math.Max(ein.Count, aus.Count) + BuchungenJeSeite - 1) / BuchungenJeSeite);
        _buchungSeite = Math.Max(0, Math.Min(seite, seiten - 1));
        ListeEinnahmen.ItemsSource = ein.Skip(_buchungSeite * BuchungenJeSeite).Take(BuchungenJeSeite).ToList();
        ListeAusgaben.ItemsSource = aus.Skip(_buchungSeite * BuchungenJeSeite).Take(BuchungenJeSeite).ToList();
        // The totals come from _einnahmenGesamt and _ausgabenGesamt and are not summed from
        // _buchungen.
        TxtEinnahmen.Text = Sprache.T("Einnahmen · gesamt {0}", Geld(_einnahmenGesamt));
        TxtAusgaben.Text = Sprache.T("Ausgaben · gesamt {0}", Geld(_ausgabenGesamt));
        TxtKeineEinnahmen.Visibility = ein.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        TxtKeineAusgaben.Visibility = aus.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}
