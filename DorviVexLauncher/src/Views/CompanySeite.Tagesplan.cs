/*
 * Draws the dispatch day plan for one day: each row is a driver, or the unassigned row, and each
 * order is a bar placed on a timeline that runs from 03:00 to 03:00. TagesplanZeigen filters the
 * cached orders by date, finds vehicle conflicts and rebuilds GridTagesplan from scratch, then
 * passes the same orders, conflicts and rows to TageshinweiseZeigen for the hint cards below. The
 * "next departure" hint goes through NaechsteText, which caches the result of NaechsteFahrt per
 * card and per clock minute in _naechsteFuer and _naechsteText.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

using DorviVex.Launcher.Services;
using static DorviVex.Launcher.Services.CompanyClient;

namespace DorviVex.Launcher.Views
{
    public partial class CompanySeite : UserControl
    {
        private void TagesplanZeigen()
        {
            // The offset is clamped in place, so paging past a week back or about two weeks ahead
            // stops at the limit and the stored value stays in range.
            _dispoVersatz = Math.Clamp(_dispoVersatz, -7, 13);
            DateTime tag = DateTime.Today.AddDays(_dispoVersatz);
            string ts = tag.ToString("yyyy-MM-dd");
            TxtDispoZeitraum.Text = tag.ToString("dddd, dd.MM.", CultureInfo.CurrentCulture);

            List<Auftrag> dienste = _dispoAuftraege.Where(a => a.Tag == ts).ToList();

            // Orders that appear in any conflict pair go into konfId, which lets each bar later
            // check with one lookup whether it gets the warning border.
            List<(Auftrag, Auftrag)> konf = WagenKonflikte(dienste);
            HashSet<long> konfId = new(konf.SelectMany(k => new[] { k.Item1.Id, k.Item2.Id }));

            // The flag is true when at least one order has no driver and is not yet driven, which
            // is the case that calls for an unassigned row.
            List<(string, KiMitarbeiter?)> zeilen = DispoZeilen(dienste.Any(a => a.Fahrer.Length == 0 && a.Status != "gefahren"));
            TxtWochenplanInfo.Text = Sprache.T("{0} Dienste am {1} · Zeitstrahl 03–03 Uhr",
                dienste.Count(a => a.Status != "gefahren"), tag.ToString("ddd dd.MM.", CultureInfo.CurrentCulture));

            // 03:00 … 03:00 – morgens um drei fängt der Betriebstag an, nicht mitten in der Nacht.
            int jetzt = DateTime.Now.Hour * 60 + DateTime.Now.Minute;
            // Times before the start of the timeline belong to the end of the timeline. For
            // example, 01:30 is 90 minutes, which becomes 1530 and lands after the 23:00 label
            // instead of before 03:00.
            if (jetzt < StrahlAb) { jetzt += 1440; }
            bool heute = tag.Date == DateTime.Today
                      || (tag.Date == DateTime.Today.AddDays(-1) && DateTime.Now.Hour < 3);   // die letzten drei Stunden gehören noch zum Vortag

            // Rows, columns and children are all rebuilt on every call, so nothing from the
            // previously shown day survives.
            GridTagesplan.Children.Clear();
            GridTagesplan.RowDefinitions.Clear();
            GridTagesplan.ColumnDefinitions.Clear();
            // Column 0 holds the row names and column 1 the timeline. Row 0 is the time header, so
            // card rows start at index 1.
            GridTagesplan.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            GridTagesplan.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            GridTagesplan.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // Die Zeitkopfzeile: alle zwei Stunden ab 03 Uhr.
            UniformGrid kopf = new() { Columns = 12, Margin = new Thickness(0, 0, 0, 4) };
            for (int i = 0; i < 12; i++)
            {
                // Twelve labels of two hours each cover 24 hours: i=0 gives 03, i=10 gives 23 and
                // i=11 gives (3+22)%24 = 01.
                kopf.Children.Add(new TextBlock { Text = ((3 + i * 2) % 24).ToString("00"), FontSize = 11, Foreground = Farbe("FgMuted") });
            }
            Grid.SetColumn(kopf, 1);
            GridTagesplan.Children.Add(kopf);

            if (heute)
            {
                // Die Uhrzeit-Marke über dem Jetzt-Strahl.
                int r = jetzt - 90, g = jetzt + 90;
                // The label sits in a span from 90 minutes before now to 90 minutes after now and
                // is centred in it, so it lines up over the now line drawn in each card.
                Border naacht = new()
                {
                    Background = Farbe("Card"), Padding = new Thickness(4, 0, 4, 0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Child = new TextBlock { Text = Sprache.T("jetzt") + " " + DateTime.Now.ToString("HH:mm"),
                                            FontSize = 11, FontWeight = FontWeights.Bold, Foreground = Farbe("Accent") },
                };
                Grid strah = StrahlStueck(r, g, naacht);
                Grid.SetColumn(strah, 1);
                GridTagesplan.Children.Add(strah);
            }

            for (int i = 0; i < zeilen.Count; i++)     // 0: Noch offen · 1…n: die Besetzung
            {
                GridTagesplan.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                string wer = zeilen[i].Item1;
                // The second element is non-null for AI staff, and that is what adds the "(KI)"
                // suffix to the name.
                var (_, anderer) = zeilen[i];
                TextBlock kopfZ = new()
                {
                    Text = wer.Length == 0 ? Sprache.T("Noch offen") : anderer == null ? wer : Sprache.T("{0} (KI)", wer),
                    FontSize = 13, Foreground = wer.Length == 0 ? Farbe("CoGelb") : Tinte(),
                    VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(0, 3, 8, 3), FontWeight = wer.Length == 0 ? FontWeights.SemiBold : FontWeights.Normal,
                };
                // Row i+1 is used because grid row 0 is the time header.
                Grid.SetRow(kopfZ, i + 1); GridTagesplan.Children.Add(kopfZ);

                // Die Zeile ist gewählt, wenn Tag und Fahrer zur Auswahl im Wochenplan passen.
                bool aktZeile = wer.Length > 0 && _wahlTag.HasValue && _wahlTag.Value == tag.Date
                             && string.Equals(_wahlFahrer, wer, StringComparison.OrdinalIgnoreCase);

                // For the unassigned row, wer is empty, so this collects the orders with an empty
                // driver, including ones already driven.
                var meine = dienste.Where(a => string.Equals(a.Fahrer, wer, StringComparison.OrdinalIgnoreCase))
                                    .OrderBy(a => StrahlSpanne(a).links).ToList();

                // Gleichzeitige Fahrten kriegen je eine eigene Zeile.
                List<int> belegt = new();
                Dictionary<long, int> zeileFuer = new();
                foreach (var fahrt in meine)
                {
                    var sp = StrahlSpanne(fahrt);
                    int frei = belegt.FindIndex(x => x <= sp.links);
                    if (frei < 0) { belegt.Add(sp.rechts); frei = belegt.Count - 1; }
                    else belegt[frei] = sp.rechts;
                    zeileFuer[fahrt.Id] = frei;
                }
                // A row with no trips still keeps one lane, so an empty card keeps its height.
                int hoehe = Math.Max(1, belegt.Count);

                // Each extra lane adds 26 to a base of 34, so two lanes give a height of 60.
                Grid b = new() { Height = 34 + (hoehe - 1) * 26, Margin = new Thickness(0, 3, 0, 3), Background = Farbe("Sunken"), Cursor = Cursors.Hand };
                for (int z = 0; z < hoehe; z++) { b.RowDefinitions.Add(new RowDefinition()); }
                UniformGrid lin = new() { Columns = 12 };
                for (int s = 0; s < 12; s++)
                {
                    // Twelve cells line up with the twelve header labels, and the first cell gets
                    // no left border.
                    lin.Children.Add(new Border { BorderBrush = Farbe("LineSoft"), BorderThickness = new Thickness(s == 0 ? 0 : 1, 0, 0, 0) });
                }
                Grid.SetRowSpan(lin, hoehe);
                b.Children.Add(lin);

                foreach (Auftrag a in meine)
                {
                    // These are the left and right edges from StrahlSpanne, even though the local
                    // names say otherwise.
                    var (rechts, rechtsEnde) = StrahlSpanne(a);
                    bool gefahren = a.Status == "gefahren";
                    bool doppelt = konfId.Contains(a.Id);
                    bool nochOffen = wer.Length == 0;
                    // The fill and border show the state. Driven trips are muted, unassigned ones
                    // are yellow and assigned ones are green. A vehicle conflict takes priority on
                    // the border with a thicker yellow line.
                    Border balken = new() { Margin = new Thickness(1, hoehe > 1 ? 3 : 4, 1, hoehe > 1 ? 3 : 4), CornerRadius = new CornerRadius(4),
                        Padding = new Thickness(6, 0, 6, 0),
                        Background = Farbe(gefahren ? "Card" : nochOffen ? "CoGelbGrund" : "CoGruenGrund"),
                        BorderBrush = Farbe(doppelt ? "CoGelb" : gefahren ? "LineSoft" : nochOffen ? "CoGelbRand" : "CoGruenRand"),
                        BorderThickness = new Thickness(doppelt ? 2 : 1),
                        ToolTip = Sprache.T("Linie {0} · Umlauf {1} · {2}–{3}", a.Linie, a.Umlauf, a.Von, a.Bis)
                                  + (a.Fahrzeug > 0 ? " · " + Sprache.T("Wagen {0}", a.Fahrzeug) : "")
                                  + (doppelt ? " · " + Sprache.T("Wagen doppelt") : "") };
                    balken.Child = new TextBlock
                    {
                        Text = (gefahren ? "✓ " : "") + (a.Linie.Length > 0 ? a.Linie + " · " : "") + a.Von + "–" + a.Bis
                               + (a.Fahrzeug > 0 ? " · " + Sprache.T("Wagen {0}", a.Fahrzeug) : ""),
                        FontSize = 11, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                        Foreground = gefahren ? Farbe("FgMuted") : nochOffen ? Farbe("CoGelb") : Tinte(),
                    };
                    // Each bar is placed in the lane chosen during packing.
                    Grid staa = StrahlStueck(rechts, rechtsEnde, balken);
                    Grid.SetRow(staa, zeileFuer[a.Id]); b.Children.Add(staa);
                }
                if (meine.Count == 0)
                {
                    // The placeholder text shows "wird geplant" only on the row that matches the
                    // current week-plan selection.
                    b.Children.Add(new TextBlock { Text = aktZeile ? "+ " + Sprache.T("wird geplant") : Sprache.T("frei"),
                        FontSize = 11, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                        Foreground = aktZeile ? Farbe("Blue") : Farbe("FgFaint") });
                }

                if (heute)
                {
                    // von der obersten bis zur untersten Zeile – der Strahl durchquert die Karte
                    Grid jetztStrahl = StrahlStueck(jetzt, jetzt + 2,
                        new Border { Background = Farbe("Accent"), Width = 2, HorizontalAlignment = HorizontalAlignment.Left });
                    // The row span makes the now line cross every lane of the card, not just the
                    // first.
                    Grid.SetRowSpan(jetztStrahl, hoehe);
                    b.Children.Add(jetztStrahl);
                }

                Border rand = new() { Child = b, BorderBrush = Farbe(aktZeile ? "Blue" : "LineSoft"), BorderThickness = new Thickness(aktZeile ? 2 : 1), CornerRadius = new CornerRadius(4) };
                string werAuf = wer;
                // Clicking the card passes this row's day and driver to WochenplanGewaehlt. The
                // closure captures the row's driver copied into werAuf.
                rand.MouseLeftButtonUp += (_, _) => WochenplanGewaehlt(tag, werAuf);   // Karte klicken = diese Zeile einsetzen
                Grid.SetRow(rand, i + 1); Grid.SetColumn(rand, 1);
                GridTagesplan.Children.Add(rand);
            }

            // Hinweise unter den Karten: offene Fahrten (der Blick aufs Ganze – „wer hat gerade Zeit?“).
            TageshinweiseZeigen(tag, dienste, konf, zeilen, heute);
        }

        /// <summary>Die Hinweise unter den Karten: offene Fahrten, Wagenkonflikte, Nächste Abfahrt.</summary>
        private void TageshinweiseZeigen(DateTime tag, List<Auftrag> dienste, List<(Auftrag, Auftrag)> konf,
            List<(string, KiMitarbeiter?)> zeilen, bool heute)
        {
            // This returns early when the hint panel does not exist, so nothing is cleared or
            // built in that case.
            if (TagesplanHinweise == null) { return; }
            TagesplanHinweise.Children.Clear();
            // Open means no driver and not driven. Sorting by start makes the first three listed
            // the earliest ones.
            List<Auftrag> offen = dienste.Where(a => a.Fahrer.Length == 0 && a.Status != "gefahren").OrderBy(a => Spanne(a).von).ToList();
            if (offen.Count == 0)
            {
                Hinweis(Sprache.T("Keine offenen Fahrten"), Sprache.T("Alle Dienste dieses Tages sind besetzt."), false);
            }
            else
            {
                // The window runs from the earliest open start to the latest open end. A named
                // driver counts as free only if none of their orders, driven ones included,
                // overlaps that window. The overlap test is half-open, so a trip ending exactly at
                // v does not block.
                int v = offen.Min(a => Spanne(a).von), e = offen.Max(a => Spanne(a).bis);
                List<string> frei = zeilen.Where(z => z.Item1.Length > 0
                                                      && !dienste.Any(a => string.Equals(a.Fahrer, z.Item1, StringComparison.OrdinalIgnoreCase)
                                                                           && Spanne(a).von < e && v < Spanne(a).bis))
                                          .Select(z => z.Item2 != null ? Sprache.T("{0} (KI)", z.Item1) : z.Item1).ToList();
                // The hint lists at most three open trips and at most four free drivers.
                Hinweis(Sprache.T("{0} noch offen", Zahlwort(offen.Count, Sprache.T("Fahrt"), Sprache.T("Fahrten"))),
                        string.Join(", ", offen.Take(3).Select(a => a.Von + "–" + a.Bis + (a.Linie.Length > 0 ? " · " + a.Linie : ""))) + ". "
                        + (frei.Count > 0 ? Sprache.T("Frei in der Zeit: {0}", string.Join(", ", frei.Take(4))) : Sprache.T("Niemand ist in der ganzen Zeit frei.")),
                        true);
            }
            if (konf.Count == 0)
            {
                Hinweis(Sprache.T("Keine Wagen-Konflikte"), Sprache.T("Kein Wagen ist zweimal gleichzeitig verplant."), false);
            }
            else
            {
                // Only the first conflict is described in detail, and any further conflicts appear
                // as "(+n)" in the title.
                var (a, b) = konf[0];
                // The window is the overlap of the two clashing orders, the later start to the
                // earlier end. Any vehicle with an order in that window counts as used.
                int v = Math.Max(Spanne(a).von, Spanne(b).von), e = Math.Min(Spanne(a).bis, Spanne(b).bis);
                HashSet<long> benutzt = new(dienste.Where(x => x.Fahrzeug > 0 && Spanne(x).von < e && v < Spanne(x).bis).Select(x => x.Fahrzeug));
                // When _dispoB is null, the vehicle list is empty, so no free vehicle is offered.
                List<long> frei = (_dispoB?.Wagen ?? new()).Select(w => w.Nummer).Where(n => !benutzt.Contains(n)).Take(4).ToList();
                Hinweis(Sprache.T("Wagen {0} doppelt", a.Fahrzeug) + (konf.Count > 1 ? " (+" + (konf.Count - 1) + ")" : ""),
                        Sprache.T("{0} und {1}, ab {2}.", WerText(a.Fahrer), WerText(b.Fahrer), b.Von) + " "
                        + (frei.Count > 0 ? Sprache.T("Freie Wagen in der Zeit: {0}", string.Join(", ", frei)) : Sprache.T("Kein Wagen ist in der Zeit frei.")),
                        true);
            }
            string karte = Gewaehlt(FeldDienstKarte);
            // Die Nächste Abfahrt sucht ab JETZT – fürs Planen an einem anderen Tag taugt sie nicht.
            string erste = !heute ? Sprache.T("Nur für heute.") : karte.Length == 0 ? Sprache.T("Wähle rechts eine Karte.") : NaechsteText(karte);
            Hinweis(Sprache.T("Nächste Abfahrt ab jetzt"), erste + (heute && karte.Length > 0 ? " " + Sprache.T("„Echtzeit fahren“ übernimmt sie in die Planung.") : ""), false);
        }

        /// <summary>Erste Fahrt des Tages, die ab jetzt noch abgeht – (Plan, Umlauf, Fahrt, Minuten ab Mitternacht).</summary>
        private static (Fahrplaene.Fahrplan Plan, Fahrplaene.Umlauf Umlauf, Fahrplaene.Einzelfahrt Fahrt, int Min)? NaechsteFahrt(string karte, DateTime jetzt)
        {
            // Zwei Minuten zurück: eine eben abgefahrene Fahrt zählt noch mit.
            int jetztMin = jetzt.Hour * 60 + jetzt.Minute - 2;
            (Fahrplaene.Fahrplan Plan, Fahrplaene.Umlauf Umlauf, Fahrplaene.Einzelfahrt Fahrt, int Min)? besser = null;
            // All plans, circulations and trips for the date are scanned. Circulations that do not
            // run on that date are skipped.
            foreach (Fahrplaene.Fahrplan plan in Fahrplaene.Liste(karte, jetzt.Date))
            {
                foreach (Fahrplaene.Umlauf u in Fahrplaene.Umlaeufe(karte, plan.Datei, plan.Chrono))
                {
                    if (!u.FaehrtAm(jetzt.Date)) { continue; }
                    foreach (Fahrplaene.Einzelfahrt ef in u.Einzelfahrten)
                    {
                        int min = Minuten(ef.Von);
                        // Trips that start at or after 1440, or are marked Betriebsfahrt, are
                        // ignored, along with trips that began more than two minutes ago.
                        if (min < jetztMin || min >= 1440 || ef.Betriebsfahrt) { continue; }
                        // The strict less-than keeps the first trip found when two start in the
                        // same minute.
                        if (besser == null || min < besser.Value.Min) { besser = (plan, u, ef, min); }
                    }
                }
            }
            // This returns null if no trip qualifies.
            return besser;
        }

        /// <summary>Text für „Nächste Abfahrt“, je Karte und Minute zwischengespeichert.</summary>
        private string NaechsteText(string karte)
        {
            string schluessel = karte + "|" + DateTime.Now.ToString("yyyy-MM-dd HH:mm");   // nicht bei jedem Tick neu suchen
            // The same card within the same clock minute reuses the stored text, and a new minute
            // or a different card starts a new search.
            if (schluessel == _naechsteFuer) { return _naechsteText; }
            _naechsteFuer = schluessel;
            var gefunden = NaechsteFahrt(karte, DateTime.Now);
            // When the trip has no line of its own, the text falls back to the line of its
            // circulation. The start stop is added only when one is set.
            _naechsteText = gefunden == null
                ? Sprache.T("Heute fährt auf {0} nichts mehr.", KarteKlar(karte))
                : Sprache.T("{0} · Linie {1} · Umlauf {2}", gefunden.Value.Fahrt.Von,
                      gefunden.Value.Fahrt.Linie.Length > 0 ? gefunden.Value.Fahrt.Linie : gefunden.Value.Umlauf.Linie, gefunden.Value.Umlauf.Name)
                  + (gefunden.Value.Fahrt.Start.Length > 0 ? " " + Sprache.T("ab {0}", gefunden.Value.Fahrt.Start) : "") + ".";
            return _naechsteText;
        }
    }
}
