/*
 * Draws the weekly dispatch plan as a WPF grid: one header row of seven days starting
 * `_dispoVersatz` days from today, then one row per entry from `DispoZeilen`, with a cell for each
 * day. `WochenRasterZeigen` filters the loaded orders to those seven days and collects the ids of
 * vehicle conflicts. It then builds each cell through `WochenZelle` and finishes by refilling the
 * legend in `LegendeZeigen`. Clicking a day header switches to the day timeline, and clicking a
 * cell passes that day and person to `WochenplanGewaehlt`. `StrahlStueck` and `StrahlSpanne` place
 * a time span on that timeline as a fraction of a 1440-minute day starting at `StrahlAb`.
 */
using System.Windows;
using System.Windows.Controls;
using DorviVex.Launcher.Services;
using static DorviVex.Launcher.Services.CompanyClient;

namespace DorviVex.Launcher.Views;

public partial class CompanySeite
{
    // Die Woche als Raster: Mitarbeiter als Zeilen, die 7 Tage als Spalten.
    private void WochenRasterZeigen()
    {
        // The offset is added before the seven days are taken, so an offset of -7 shows last week.
        var tage = Enumerable.Range(0, 7).Select(i => DateTime.Today.AddDays(_dispoVersatz + i)).ToList();
        var tagText = tage.Select(t => t.ToString("yyyy-MM-dd")).ToList();
        // Orders match by their `Tag` string, so it must use the same yyyy-MM-dd format as
        // `tagText`.
        var auftraege = _dispoAuftraege.Where(a => tagText.Contains(a.Tag)).ToList();
        // Both orders of every conflicting pair go into one id set, so each cell can test its own
        // orders with a single lookup.
        var konflikt = new HashSet<long>(WagenKonflikte(auftraege).SelectMany(k => new[] { k.a.Id, k.b.Id }));
        // The flag is true when some unassigned order has not been driven yet.
        var zeilen = DispoZeilen(auftraege.Any(a => a.Fahrer.Length == 0 && a.Status != "gefahren"));

        TxtDispoZeitraum.Text = $"{tage[0]:ddd dd.MM.} – {tage[6]:ddd dd.MM.}";
        // The count leaves out the unnamed row, and the service count leaves out orders already
        // marked as driven.
        TxtWochenplanInfo.Text = Sprache.T("{0} Mitarbeiter · {1} Dienste in diesen 7 Tagen", zeilen.Count(z => z.Name.Length > 0), auftraege.Count(a => a.Status != "gefahren"));

        var raster = GridWochenplan;
        // The whole grid is rebuilt on each call, so rows, columns and children from the previous
        // week must be removed first.
        raster.Children.Clear();
        raster.RowDefinitions.Clear();
        raster.ColumnDefinitions.Clear();
        raster.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });   // Spalte der Mitarbeiter
        foreach (var _ in tage) raster.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 104 });
        raster.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });            // Kopfzeile mit den Tagen

        // Kopfzeile: die 7 Tage.
        for (var i = 0; i < tage.Count; i++)
        {
            var heute = tage[i].Date == DateTime.Today;
            // The day is copied into a local because the `for` variable `i` is shared across
            // iterations; a handler using `tage[i]` would read index 7 after the loop ends.
            var tagKopf = tage[i];
            var kachel = new Border
            {
                Child = new TextBlock
                {
                    Text = tage[i].ToString("ddd dd.MM.", System.Globalization.CultureInfo.CurrentCulture),
                    FontSize = 12, Foreground = heute ? Tinte() : Farbe("FgMuted"),
                    FontWeight = heute ? FontWeights.Bold : FontWeights.SemiBold
                },
                BorderBrush = Farbe("Accent"), BorderThickness = new Thickness(0, 0, 0, heute ? 2 : 0),
                Padding = new Thickness(4, 0, 4, 4), Margin = new Thickness(2, 0, 2, 6),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = System.Windows.Media.Brushes.Transparent,
                ToolTip = Sprache.T("Diesen Tag als Zeitstrahl zeigen")
            };
            kachel.MouseLeftButtonUp += (_, _) =>
            {
                // For example, clicking the third header while the offset is 0 sets it to 2, so
                // the day view opens on that date.
                _dispoVersatz = (tagKopf.Date - DateTime.Today).Days;
                DispoAnsichtTag.IsChecked = true;
                DispoNeuZeichnen();
            };
            Grid.SetColumn(kachel, i + 1);
            raster.Children.Add(kachel);
        }

        // Je Mitarbeiter eine Zeile.
        for (var z = 0; z < zeilen.Count; z++)
        {
            // Row index z + 1 is used below, because row 0 holds the day headers.
            raster.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var (name, ki) = zeilen[z];

            // Name und Tagesgrenze.
            var kopf = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 8, 2) };
            var namePanel = new TextBlock
            {
                Text = name.Length == 0 ? Sprache.T("Noch offen") : name, FontSize = 13,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = name.Length == 0 ? Farbe("CoGelb") : Tinte(),
                FontWeight = name.Length == 0 ? FontWeights.SemiBold : FontWeights.Normal
            };
            // Only named rows are looked up, so the unnamed row never shows the install warning.
            if (name.Length > 0 && _installFehlt.TryGetValue(name, out var fehltIn))
            {
                namePanel.Inlines.Add(new System.Windows.Documents.Run(" ⚠") { Foreground = Farbe("CoGelb") });
                kopf.ToolTip = Sprache.T("Nicht installiert: {0}", string.Join(", ", fehltIn));
            }
            kopf.Children.Add(namePanel);
            // The integer division truncates, so 570 minutes shows as 9 h.
            if (ki is not null) kopf.Children.Add(new TextBlock { Text = Sprache.T("KI · max. {0} h/Tag", ki.MaxMin / 60), FontSize = 10, Foreground = Farbe("FgMuted") });
            Grid.SetRow(kopf, z + 1);
            raster.Children.Add(kopf);

            // Die 7 Tage dieses Mitarbeiters.
            for (var i = 0; i < tage.Count; i++)
            {
                // For the unnamed row, `name` is empty, so it collects the orders whose `Fahrer`
                // is empty.
                var dienste = auftraege.Where(a => a.Tag == tagText[i] && string.Equals(a.Fahrer, name, StringComparison.OrdinalIgnoreCase)).OrderBy(a => Spanne(a).von).ToList();
                var gewaehlt = name.Length > 0 && _wahlTag == tage[i].Date && string.Equals(_wahlFahrer, name, StringComparison.OrdinalIgnoreCase);
                var tag = tage[i];
                // `tag` and `wer` are per-iteration copies so that each click handler keeps its
                // own day and name.
                var wer = name;
                // `kt` is null when there is no `ki`, when `ki.Woche` is null, or when that week
                // has no entry for the day.
                var zelle = WochenZelle(dienste, ki, ki is null ? null : ki.Woche?.FirstOrDefault(x => x.Tag == tagText[i]), konflikt, name.Length == 0, gewaehlt);
                zelle.Cursor = System.Windows.Input.Cursors.Hand;
                zelle.ToolTip = name.Length > 0
                    ? Sprache.T("Dienst für {0} am {1} anlegen", wer, tag.ToString("ddd dd.MM.", System.Globalization.CultureInfo.CurrentCulture))
                    : Sprache.T("Offene Fahrten am {0}", tag.ToString("ddd dd.MM.", System.Globalization.CultureInfo.CurrentCulture));
                zelle.MouseLeftButtonUp += (_, _) => WochenplanGewaehlt(tag, wer);
                Grid.SetRow(zelle, z + 1);
                Grid.SetColumn(zelle, i + 1);
                raster.Children.Add(zelle);
            }
        }
        LegendeZeigen();
    }

    // Eine Zelle: wie viele Dienste, ihr Zustand.
    private Border WochenZelle(List<Auftrag> dienste, KiMitarbeiter? ki, KiTag? kt, HashSet<long> konflikt, bool offen, bool gewaehlt)
    {
        var inhalt = new StackPanel();
        if (dienste.Count == 0)
        {
            // The "being planned" hint appears only in an empty cell that is currently selected.
            inhalt.Children.Add(new TextBlock { Text = gewaehlt ? "+ " + Sprache.T("wird geplant") : Sprache.T("frei"), FontSize = 11, Foreground = gewaehlt ? Farbe("Blue") : Farbe("FgFaint") });
        }
        foreach (var a in dienste.Take(3))
        {
            inhalt.Children.Add(new TextBlock
            {
                Text = (a.Status == "gefahren" ? "✓ " : "") + a.Von + "–" + a.Bis + (a.Linie.Length > 0 ? " · " + a.Linie : ""),
                FontSize = 11, Foreground = offen ? Farbe("CoGelb") : Tinte(), TextTrimming = TextTrimming.CharacterEllipsis
            });
        }
        // At most three services are listed, so five services give three lines plus "+2 weitere".
        if (dienste.Count > 3) inhalt.Children.Add(new TextBlock { Text = Sprache.T("+{0} weitere", dienste.Count - 3), FontSize = 10, Foreground = Farbe("FgMuted") });

        // Wagen doppelt.
        var doppelt = dienste.FirstOrDefault(a => konflikt.Contains(a.Id));
        // Only the first conflicting service in the cell names its vehicle, even when several
        // conflict.
        if (doppelt is not null)
            inhalt.Children.Add(new TextBlock { Text = "⚠ " + Sprache.T("{0} doppelt", doppelt.Fahrzeug), FontSize = 10, Foreground = Farbe("CoGelb"), TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = Sprache.T("Wagen doppelt") });

        if (ki is not null && kt is not null)
        {
            // Remaining time is shown as h:mm, so 135 minutes becomes "2:15". Zero or negative
            // time shows the daily maximum instead.
            var rest = kt.NochMin <= 0 ? Sprache.T("voll ({0} h)", ki.MaxMin / 60) : Sprache.T("noch {0} h", (kt.NochMin / 60) + ":" + (kt.NochMin % 60).ToString("00"));
            if (kt.RuheBis.Length > 0) rest += " · " + Sprache.T("Ruhe bis {0}", kt.RuheBis);
            inhalt.Children.Add(new TextBlock { Text = rest, FontSize = 10, Foreground = kt.NochMin <= 0 ? Farbe("CoRot") : Farbe("CoGruen"), Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap });
        }

        var hatDienst = dienste.Count > 0;
        var hatKonflikt = dienste.Any(a => konflikt.Contains(a.Id));
        return new Border
        {
            Child = inhalt,
            Padding = new Thickness(6, 4, 6, 4), Margin = new Thickness(2),
            CornerRadius = new CornerRadius(4),
            Background = gewaehlt ? Farbe("Sunken") : offen && hatDienst ? Farbe("CoGelbGrund") : hatDienst ? Farbe("CoGruenGrund") : Farbe("Sunken"),
            BorderBrush = gewaehlt ? Farbe("Blue") : hatKonflikt ? Farbe("CoGelb") : offen && hatDienst ? Farbe("CoGelbRand") : hatDienst ? Farbe("CoGruenRand") : Farbe("LineSoft"),
            BorderThickness = new Thickness(gewaehlt || hatKonflikt ? 2 : 1)
        };
    }

    private void LegendeZeigen()
    {
        // Without the legend panel, there is nothing to fill.
        if (WochenplanLegende is null) return;
        WochenplanLegende.Children.Clear();
        void swatch(string kachelHex, string randHex, double dick, string text)
        {
            // A separator dot goes before every swatch except the first, using the panel's child
            // count.
            if (WochenplanLegende.Children.Count > 0) WochenplanLegende.Children.Add(new TextBlock { Text = "·", FontSize = 11, Foreground = Farbe("FgFaint"), Margin = new Thickness(8, 0, 8, 0) });
            WochenplanLegende.Children.Add(new Border { Width = 12, Height = 12, CornerRadius = new CornerRadius(3), Background = Farbe(kachelHex), BorderBrush = Farbe(randHex), BorderThickness = new Thickness(dick) });
            WochenplanLegende.Children.Add(new TextBlock { Text = text, FontSize = 11, Foreground = Farbe("FgMuted"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) });
        }
        // The swatch colours repeat the cell colour rules of `WochenZelle`, so they must change
        // together.
        swatch("CoGruenGrund", "CoGruenRand", 1, Sprache.T("geplant"));
        swatch("CoGelbGrund", "CoGelbRand", 1, Sprache.T("offen"));
        swatch("CoGruenGrund", "CoGelb", 2, Sprache.T("Wagen doppelt"));
        swatch("Sunken", "Blue", 2, Sprache.T("wird gerade geplant"));
        // The hint is appended after the last swatch without a separator dot.
        WochenplanLegende.Children.Add(new TextBlock { Text = Sprache.T("Klick auf eine Zelle: Tag und Mitarbeiter in die Planung. Klick auf einen Tag: Zeitstrahl."), FontSize = 11, Foreground = Farbe("FgMuted"), Margin = new Thickness(0, 0, 0, 4) });
    }

    // Der Zeitstrahl beginnt am Betriebstag um 3 Uhr: so liegt ein Nachtdienst als Stück hinter der Mitternachtslinie, nicht oben am Rand.
    private static Grid StrahlStueck(int a, int b, UIElement inhalt)
    {
        // `links` is the offset of the start from `StrahlAb`, as a fraction of one day. For a
        // start of 180 and a=480, it is 300/1440 ≈ 0.208.
        var links = Math.Clamp((a - StrahlAb) / 1440.0, 0, 1);
        // Minimum width 0.004 of a day (about 6 minutes) keeps a zero-length or reversed span
        // visible; the upper bound 1 - links stops the piece running past the right edge and
        // takes precedence over the minimum there.
        var breite = Math.Clamp((b - a) / 1440.0, Math.Min(0.004, 1 - links), 1 - links);
        var g = new Grid();
        // The two gap columns keep a small positive star weight even when the piece touches an
        // edge.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.0001, links), GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(breite, GridUnitType.Star) });
        // Together, the three star columns add up to about 1, so they split the row in proportion
        // to the day.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(0.0001, 1 - links - breite), GridUnitType.Star) });
        Grid.SetColumn(inhalt, 1);
        g.Children.Add(inhalt);
        return g;
    }

    private static (int links, int rechts) StrahlSpanne(Auftrag a)
    {
        var (von, bis) = Spanne(a);
        // A start before `StrahlAb` belongs to the end of the operating day, so both ends move by
        // 1440. For example, 60–240 becomes 1500–1680, and `StrahlStueck` then cuts that piece at
        // the right edge.
        return von >= StrahlAb ? (von, bis) : (von + 1440, bis + 1440);
    }
}
