/*
 * Fills the four warning tiles of the dispatch overview from the loaded orders in _dispoAuftraege
 * and the missing-content map _installFehlt, and colours each tile yellow when it should warn.
 * KachelnZeigen covers today's staffing, unassigned trips in the next seven days, vehicle double
 * bookings found by WagenKonflikte, and content gaps. InstallPruefenAsync builds _installFehlt by
 * querying CompanyClient.InhalteAsync once per map and chrono pair, then calls DispoNeuZeichnen.
 * KachelnZeigen dereferences _dispoAuftraege with !, so the orders must be loaded before it runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DorviVex.Launcher.Services;
using static DorviVex.Launcher.Services.CompanyClient;

namespace DorviVex.Launcher.Views
{
    /// <summary>
    /// CompanySeite — Dispo-Übersicht. Die Kacheln oben sind Warnlampen:
    /// wer heute fährt, welche Fahrten noch offen sind, welche Wagen doppelt
    /// verplant sind und wem Inhalte für seine Dienste fehlen.
    /// </summary>
    public partial class CompanySeite
    {
        /// <summary>
        /// Groups orders that have a vehicle number above zero and are not "gefahren" by day and
        /// vehicle, then sorts each group by the first element of Spanne. A pair conflicts when the
        /// later one starts before the earlier one ends, for example 09:30 against 08:00–10:00.
        /// Pairs with the same driver, compared case-insensitively, are not reported, and two empty
        /// drivers count as the same.
        /// </summary>
        private static List<(Auftrag a, Auftrag b)> WagenKonflikte(IEnumerable<Auftrag> dienste)
        {
            var konflikte = new List<(Auftrag, Auftrag)>();
            foreach (var gruppe in dienste.Where(a => a.Fahrzeug > 0 && a.Status != "gefahren")
                                          .GroupBy(a => (a.Tag, a.Fahrzeug)))
            {
                var d = gruppe.OrderBy(a => Spanne(a).Item1).ToList();
                for (int i = 0; i < d.Count; i++)
                    for (int j = i + 1; j < d.Count; j++)
                        if (Spanne(d[j]).Item1 < Spanne(d[i]).Item2
                            && !string.Equals(d[i].Fahrer, d[j].Fahrer, StringComparison.OrdinalIgnoreCase))
                            konflikte.Add((d[i], d[j]));
            }
            return konflikte;
        }

        private static string TagKurz(string tag)
        {
            // Only an exact invariant yyyy-MM-dd string is reformatted, as short weekday plus day
            // and month in the current culture; anything else comes back unchanged.
            if (!DateTime.TryParseExact(tag, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var datum))
                return tag;
            return datum.ToString("ddd dd.MM.", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// An empty driver name is shown as the translated "offen".
        /// </summary>
        private string WerText(string fahrer) => fahrer.Length > 0 ? fahrer : Sprache.T("offen");

        private void KachelnZeigen()
        {
            // Leaves every tile untouched while TxtKachelDienst is null.
            if (TxtKachelDienst == null) return;
            // --- Heute: wer fährt, wer nicht ---
            string heute = DateTime.Today.ToString("yyyy-MM-dd");
            // Driver names are the first elements of the DispoZeilen(false) rows.
            var fahrer = DispoZeilen(false).Select(z => z.Item1).ToList();
            var heuteDienste = _dispoAuftraege!.Where(a => a.Tag == heute && a.Fahrer.Length > 0).ToList();
            var imDienst = fahrer.Where(n => heuteDienste.Any(a => string.Equals(a.Fahrer, n, StringComparison.OrdinalIgnoreCase))).ToList();
            // Drivers with no order today; the tile shows at most three of them, then an ellipsis.
            var frei = fahrer.Where(n => !imDienst.Contains(n, StringComparer.OrdinalIgnoreCase)).ToList();
            TxtKachelDienst.Text = Sprache.T("{0} von {1}", imDienst.Count, fahrer.Count);
            TxtKachelDienstUnten.Text = frei.Count == 0 ? Sprache.T("alle eingeplant") : Sprache.T("frei: {0}", string.Join(", ", frei.Take(3)) + (frei.Count > 3 ? " …" : ""));
            Kachel(KachelDienst, TxtKachelDienst, false);
            // --- Offen: Fahrten ohne Fahrer in den nächsten sieben Tagen ---
            var bereich = Enumerable.Range(0, 7).Select(i => DateTime.Today.AddDays(i).ToString("yyyy-MM-dd")).ToHashSet();
            // Keeps unassigned, not yet driven orders from today through the sixth day after it.
            // Sorting by Tag with ordinal comparison is chronological because the days are ISO
            // strings.
            var offen = _dispoAuftraege.Where(a => a.Fahrer.Length == 0 && a.Status != "gefahren" && bereich.Contains(a.Tag))
                                       .OrderBy(a => a.Tag, StringComparer.Ordinal).ThenBy(a => Spanne(a).Item1).ToList();
            TxtKachelOffen.Text = offen.Count == 0 ? Sprache.T("keine") : Zahlwort(offen.Count, Sprache.T("Fahrt"), Sprache.T("Fahrten"));
            // Names the first two open trips, each as short day, start and, when present, line.
            TxtKachelOffenUnten.Text = offen.Count == 0 ? Sprache.T("alles besetzt") : string.Join(", ", offen.Take(2).Select(a => TagKurz(a.Tag) + " " + a.Von + (a.Linie.Length > 0 ? " · " + a.Linie : ""))) + (offen.Count > 2 ? " …" : "");
            Kachel(KachelOffen, TxtKachelOffenKopf, offen.Count > 0);
            // --- Wagenkonflikt: derselbe Wagen zeitgleich bei zwei Fahrern ---
            var konflikte = WagenKonflikte(_dispoAuftraege.Where(a => bereich.Contains(a.Tag)));
            // Shows the first conflict's vehicle and the number of further ones, for example three
            // conflicts on vehicle 12 give "Wagen 12 +2".
            TxtKachelKonflikt.Text = konflikte.Count == 0 ? Sprache.T("keine") : Sprache.T("Wagen {0}", konflikte[0].Item1.Fahrzeug) + (konflikte.Count > 1 ? " +" + (konflikte.Count - 1) : "");
            TxtKachelKonfliktUnten.Text = konflikte.Count == 0 ? Sprache.T("in den nächsten 7 Tagen") : Sprache.T("{0} und {1}, {2} ab {3}", WerText(konflikte[0].Item1.Fahrer), WerText(konflikte[0].Item2.Fahrer), TagKurz(konflikte[0].Item1.Tag), konflikte[0].Item2.Von);
            Kachel(KachelKonflikt, TxtKachelKonfliktKopf, konflikte.Count > 0);
            // --- Install: wem fehlen Karten oder Stände? ---
            TxtKachelInstall.Text = _installFehlt.Count == 0 ? Sprache.T("alles da") : Zahlwort(_installFehlt.Count, Sprache.T("Mitarbeiter"), Sprache.T("Mitarbeiter"));
            // Lists the first two people, each with only their first missing item.
            TxtKachelInstallUnten.Text = _installFehlt.Count == 0 ? Sprache.T("Karten und Stände der geplanten Dienste")
                : string.Join("; ", _installFehlt.Take(2).Select(kv => Sprache.T("{0} fehlt {1}", kv.Key, kv.Value[0])));
            Kachel(KachelInstall, TxtKachelInstallKopf, _installFehlt.Count > 0);
        }

        /// <summary>
        /// A warning tile gets the yellow brushes. Otherwise ClearValue removes the local
        /// foreground, so an earlier yellow head does not stay.
        /// </summary>
        private void Kachel(Border rahmen, TextBlock kopf, bool warnen)
        {
            rahmen.Background = Farbe(warnen ? "CoGelbGrund" : "Card");
            rahmen.BorderBrush = Farbe(warnen ? "CoGelbRand" : "Line");
            if (warnen) kopf.Foreground = Farbe("CoGelb");
            else kopf.ClearValue(TextBlock.ForegroundProperty);
        }

        /// <summary>
        /// Prüft für die kommenden Dienste der menschlichen Fahrer, ob ihnen
        /// Karte oder Stand fehlen. Je Karte und Stand ein Aufruf, höchstens
        /// zwölf.
        /// </summary>
        private async Task InstallPruefenAsync(Betrieb b, List<Auftrag> auftraege)
        {
            // Names of the company's Ki drivers, matched case-insensitively; a null Ki list counts
            // as empty. Their orders are skipped.
            var ki = new HashSet<string>((b.Ki ?? new()).Select(k => k.Name), StringComparer.OrdinalIgnoreCase);
            string heute = DateTime.Today.ToString("yyyy-MM-dd");
            // Tag is compared ordinally with today's ISO string, so today and later days pass.
            var dienste = auftraege.Where(a => a.Fahrer.Length > 0 && !ki.Contains(a.Fahrer)
                                            && a.Status != "gefahren" && string.CompareOrdinal(a.Tag, heute) >= 0).ToList();
            // Ohne Änderung am angeforderten Stand keine neue Probe.
            var stand = string.Join(";", dienste.Select(a => a.Fahrer + "|" + a.Karte + "|" + a.Chrono).Distinct().OrderBy(x => x));
            // The sorted, distinct driver|map|chrono list is the fingerprint of the requested
            // content. If it is unchanged since the last run, there are no new calls.
            if (stand == _installStand) return;
            _installStand = stand;
            var fehlt = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            // Null chrono is treated as "". Only the first twelve distinct pairs are probed, so
            // pairs beyond that are never checked.
            foreach (var (karte, chrono) in dienste.Select(a => (a.Karte, a.Chrono ?? "")).Distinct().Take(12).ToList())
            {
                InhaltStand? inhalt;
                // When a call throws, the fingerprint is cleared so the next run probes again. The
                // previous _installFehlt is kept.
                try { inhalt = await CompanyClient.InhalteAsync(karte, chrono); }
                catch { _installStand = ""; return; }
                if (inhalt?.Fahrer == null) continue;
                foreach (var fa in inhalt.Fahrer)
                {
                    // Only the states "karte" and "chrono" count as missing.
                    if (fa.Stand is not ("karte" or "chrono")) continue;
                    // Nur Fahrer, die diese Karte in diesem Stand auch fahren sollen.
                    if (!dienste.Any(d => string.Equals(d.Fahrer, fa.Name, StringComparison.OrdinalIgnoreCase)
                                       && d.Karte == karte && (d.Chrono ?? "") == chrono)) continue;
                    if (!fehlt.TryGetValue(fa.Name, out var i)) fehlt[fa.Name] = i = new List<string>();
                    // A missing map is shown through KarteKlar and a missing chrono in quotes.
                    // Duplicates are not added twice.
                    string ding = fa.Stand == "karte" ? KarteKlar(karte) : "„" + chrono + "“";
                    if (!i.Contains(ding)) i.Add(ding);
                }
            }
            // The map is replaced only after every probe has finished without an exception.
            _installFehlt = fehlt;
            DispoNeuZeichnen();
        }
    }
}
