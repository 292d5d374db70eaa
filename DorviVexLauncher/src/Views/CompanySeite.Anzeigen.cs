/*
 * Fills the goal, accounting, balance and chronicle tabs from server data. Each loader awaits one
 * CompanyClient call and passes the result to a Zeigen method, which treats null as not available
 * and an empty list as nothing yet. _abrechnung keeps the accounting weeks with the running one
 * first. AbrechnungZeigen shows that week and compares it with the week before, then resets the
 * balance to the newest closed week. BilanzZeigen pages through the closed weeks with
 * _bilanzSeite, so it depends on AbrechnungZeigen having filled the list.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DorviVex.Launcher.Services;
using static DorviVex.Launcher.Services.CompanyClient;

namespace DorviVex.Launcher.Views;

// Ziele, Abrechnung und Chronik: was die Reiter aus Tagesziel, Stand, Abrechnung und Chronik zeigen.
public partial class CompanySeite
{
    // Die Wochen der Abrechnung, die laufende zuerst; die Bilanz blättert durch die abgeschlossenen.
    private List<AbrechnungsWoche> _abrechnung = new();
    /// <summary>
    /// Index into the closed weeks, 0 being the newest; only BilanzZeigen sets it, after clamping.
    /// </summary>
    private int _bilanzSeite;

    // Zu den Zielen der Stufe das Tagesziel, die Ziele des Betriebs und, fehlt es noch, das Profil für die Karriere.
    private async Task TageszielLadenAsync()
    {
        // The company goals come from the state already loaded, before the network call.
        if (_stand?.Betrieb is { } b) BetriebZieleZeigen(b);
        TageszielZeigen(await CompanyClient.TagesZielAsync());
        // The profile is fetched only while _profil is still null; later loads reuse it.
        if (_profil is null && await CompanyClient.ProfilAsync() is { } p)
        {
            _profil = p;
            KarriereZeigen(p);
        }
    }

    private void TageszielZeigen(TagesZielStand z)
    {
        var ziel = z?.Ziel;
        // A null state means the call failed; a state without Ziel means there is no goal today.
        // There is only one goal, so the header reads 0 or 1 of 1.
        TxtTagesZahl.Text = z is null ? Sprache.T("Das Tagesziel ist gerade nicht abrufbar.")
            : ziel is null ? Sprache.T("Heute gibt es kein Tagesziel.")
            : Sprache.T("TAGESZIELE · {0} von {1} geschafft", ziel.Geschafft ? 1 : 0, 1);
        ListeTagesziele.ItemsSource = ziel is null ? null : new List<ZielZeile>
        {
            ZielZeileZu(Servertexte.T(ziel.Titel), Servertexte.T(ziel.Text), Sprache.T("{0} von {1} {2}", ziel.Ist, ziel.Soll, Servertexte.T(ziel.Einheit)),
                ziel.Fortschritt, ziel.Geschafft, ziel.Geschafft ? Sprache.T("geschafft") : Sprache.T("offen"), ziel.Cent > 0 ? Geld(ziel.Cent) : "")
        };
        // Die Tage der Serie als Marken, wie das Zielfenster sie zeigt.
        long tage = z?.Serie?.Tage ?? 0;
        // The singular applies only to exactly 1; 0 uses the plural.
        TxtMarkenZahl.Text = Sprache.T("SERIE · {0} {1}", tage, tage == 1 ? Sprache.T("Tag am Stück") : Sprache.T("Tage am Stück"));
        ListeMarken.ItemsSource = KetteAnzeige(z?.Kette).Select(k => new MarkenTag(k.Kurz, k.Da ? "✓" : "",
            B(k.Da ? "Accent" : "CoGrauGrund"), B(k.Heute ? "Accent" : "CoGrauRand"), k.Da ? Brushes.White : B("FgMuted"))).ToList();
    }

    // Die Ziele des Betriebs: heute alle Dienste gefahren, in der Woche der Zufriedenheitsbonus.
    private void BetriebZieleZeigen(Betrieb b)
    {
        // Falls back to today's local date as yyyy-MM-dd when the server sends no Heute; duties
        // are matched by comparing that text with their Tag.
        string heute = string.IsNullOrEmpty(b.Heute) ? DateTime.Today.ToString("yyyy-MM-dd") : b.Heute;
        var dienste = (b.Auftraege ?? new()).Where(a => a.Tag == heute).ToList();
        int gefahren = dienste.Count(a => a.Status == "gefahren");
        // Progress is whole percent: 3 of 4 duties gives 75. With no duties it is 0 and stays
        // open.
        ListeBetriebTag.ItemsSource = new List<ZielZeile>
        {
            ZielZeileZu(Sprache.T("Dienste heute"), Sprache.T("Jeder eingeteilte Dienst des Tages ist gefahren."), Sprache.T("{0} von {1}", gefahren, dienste.Count),
                dienste.Count > 0 ? gefahren * 100 / dienste.Count : 0, dienste.Count > 0 && gefahren == dienste.Count,
                dienste.Count > 0 && gefahren == dienste.Count ? Sprache.T("geschafft") : Sprache.T("offen"), "")
        };
        TxtAuftragRest.Text = Sprache.T("{0} Dienste heute noch offen", dienste.Count - gefahren);
        // BonusGrenze > 0 also guards the division in the row below.
        bool bonus = b.BonusGrenze > 0;
        // Zufrieden -1 means no value: it shows "–" and counts as 0 progress. Example: 72 against
        // a limit of 80 gives 72 * 100 / 80 = 90. With no rides the state reads "noch offen".
        ListeBetriebWoche.ItemsSource = !bonus ? null : new List<ZielZeile>
        {
            ZielZeileZu(Sprache.T("FAHRGASTZUFRIEDENHEIT"), Sprache.T("Diese Woche {0}", string.IsNullOrEmpty(b.BonusWocheText) ? Geld(b.BonusWocheCent) : b.BonusWocheText),
                Sprache.T("{0} von {1}", b.Zufrieden < 0 ? "–" : b.Zufrieden + " %", b.BonusGrenze + " %"),
                Math.Max(0, b.Zufrieden) * 100 / b.BonusGrenze, b.BonusReicht,
                b.ZufriedenFahrten == 0 ? Sprache.T("noch offen") : b.BonusReicht ? Sprache.T("läuft") : Sprache.T("fehlt noch"), "+" + b.BonusProzent + " %")
        };
        TxtAuftrag.Text = !bonus ? "" : Sprache.T("Ab einer Fahrgastzufriedenheit von {0} % überweist dir die Stadt am Sonntag um 23:59 Uhr eine Sonderzahlung von {1} % auf alle Fahreinnahmen der Woche.",
            b.BonusGrenze, b.BonusProzent);
    }

    private static ZielZeile ZielZeileZu(string titel, string text, string wert, long prozent, bool geschafft, string zustand, string praemie)
    {
        // Clamped to 0..100 and split into two star widths summing to 1, e.g. 75 → 0.75 filled and
        // 0.25 empty; values above 100 fill the bar.
        double anteil = Math.Max(0, Math.Min(100, prozent)) / 100d;
        string farbe = geschafft ? "CoGruen" : "CoGrau";
        return new(titel, text, wert, zustand, B(farbe + "Grund"), B(farbe + "Rand"), B(farbe),
            new GridLength(anteil, GridUnitType.Star), new GridLength(1 - anteil, GridUnitType.Star), B(geschafft ? "CoGruen" : "Accent"),
            praemie, Zeigen(praemie.Length > 0));
    }

    private async Task AbrechnungLadenAsync() => AbrechnungZeigen(await CompanyClient.AbrechnungAsync());

    private void AbrechnungZeigen(List<AbrechnungsWoche> wochen)
    {
        // A null list is stored as empty, but the text below still checks wochen to tell
        // unavailable from none.
        _abrechnung = wochen ?? new();
        var jetzt = _abrechnung.FirstOrDefault();
        TxtAbrechnungKopf.Text = jetzt is null ? Sprache.T("ABRECHNUNG") : Sprache.T("ABRECHNUNG · KW {0}", jetzt.Kw);
        TxtAbrechnungZeit.Text = wochen is null ? Sprache.T("Die Abrechnung ist gerade nicht abrufbar.")
            : jetzt is null ? Sprache.T("Noch keine Woche abgerechnet.") : Sprache.T("{0} – {1} · läuft noch", Datum(jetzt.Von), Datum(jetzt.Bis));
        WocheZeigen(jetzt, ListeLeistung, ListePosten, TxtErgebnis);
        var hoehepunkte = jetzt?.Hoehepunkte ?? new();
        ListeHoehepunkte.ItemsSource = hoehepunkte.Select(ChronikZeileZu).ToList();
        TxtKeineHoehepunkte.Text = Sprache.T("Keine Höhepunkte.");
        TxtKeineHoehepunkte.Visibility = Zeigen(hoehepunkte.Count == 0);
        // Die laufende Woche gegen die vorige.
        var vorher = _abrechnung.Skip(1).FirstOrDefault();
        // Zip pairs the same key figures of the previous and current week. The difference gets a
        // sign and the current week's format, and shows green when it is equal or higher.
        ListeVergleich.ItemsSource = jetzt is null || vorher is null ? null : Kennwerte(vorher, true).Zip(Kennwerte(jetzt, true), (v, j) =>
            new VergleichZeile(j.Label, v.Form(v.Zahl), j.Form(j.Zahl), (j.Zahl >= v.Zahl ? "+ " : "− ") + j.Form(Math.Abs(j.Zahl - v.Zahl)),
                B(j.Zahl >= v.Zahl ? "CoGruen" : "CoRot"))).ToList();
        // Every fresh load jumps the balance back to the newest closed week.
        BilanzZeigen(0);
    }

    // Die abgeschlossenen Wochen; Seite 0 ist die jüngste, höhere Seiten sind älter.
    private void BilanzZeigen(int seite)
    {
        // Skip(1) drops the running week.
        var alte = _abrechnung.Skip(1).ToList();
        // With no closed weeks Min gives -1 and Max lifts it to 0; ElementAtOrDefault then yields
        // null.
        _bilanzSeite = Math.Max(0, Math.Min(seite, alte.Count - 1));
        var w = alte.ElementAtOrDefault(_bilanzSeite);
        TxtBilanzKopf.Text = Sprache.T("BILANZ");
        TxtBilanzZeit.Text = w is null ? "–" : Sprache.T("KW {0} · {1} – {2}", w.Kw, Datum(w.Von), Datum(w.Bis));
        WocheZeigen(w, ListeBilanzLeistung, ListeBilanzPosten, TxtBilanzErgebnis);
        TxtBilanzUnten.Text = w is null ? Sprache.T("Noch keine Woche abgeschlossen.") : Sprache.T("Woche {0} von {1}", _bilanzSeite + 1, alte.Count);
        // Vor goes to older weeks, Zurueck back to newer ones.
        KnopfBilanzVor.IsEnabled = _bilanzSeite < alte.Count - 1;
        KnopfBilanzZurueck.IsEnabled = _bilanzSeite > 0;
    }

    // Leistung und Posten einer Woche; das Ergebnis ist die Summe der Posten.
    private void WocheZeigen(AbrechnungsWoche w, ItemsControl leistung, ItemsControl posten, TextBlock ergebnis)
    {
        leistung.ItemsSource = w is null ? null : Kennwerte(w).Select(k => new AbrechnungZeile(k.Label, k.Form(k.Zahl), Tinte())).ToList();
        var teile = w?.Posten ?? new();
        posten.ItemsSource = teile.Select(t => new AbrechnungZeile(t.Anzahl > 0 ? $"{Servertexte.T(t.Art)} ({t.Anzahl})" : Servertexte.T(t.Art),
            string.IsNullOrEmpty(t.Text) ? Geld(t.Cent) : t.Text, B(t.Cent >= 0 ? "CoGruen" : "CoRot"))).ToList();
        // The result is the sum of all item cents; a negative sum shows as "− " plus the absolute
        // amount, e.g. -1250 → "− " + Geld(1250).
        long summe = teile.Sum(t => t.Cent);
        ergebnis.Text = w is null ? "" : Sprache.T("Ergebnis {0}", (summe >= 0 ? "+ " : "− ") + Geld(Math.Abs(summe)));
        ergebnis.Foreground = B(summe >= 0 ? "CoGruen" : "CoRot");
    }

    // Was eine Woche gefahren hat; zum Vergleich kommt das Ergebnis dazu.
    private static List<(string Label, long Zahl, Func<long, string> Form)> Kennwerte(AbrechnungsWoche w, bool mitErgebnis = false)
    {
        // Metres become whole kilometres by integer division (1,999 m → 1). Punctuality is whole
        // percent of rides, 0 with no rides.
        var werte = new List<(string Label, long Zahl, Func<long, string> Form)>
        {
            (Sprache.T("FAHRTEN"), w.Fahrten, n => n.ToString("N0")),
            (Sprache.T("KILOMETER"), w.Meter / 1000, n => n.ToString("N0")),
            (Sprache.T("XP"), w.Xp, n => n.ToString("N0")),
            (Sprache.T("PÜNKTLICH"), w.Fahrten > 0 ? w.Puenktlich * 100 / w.Fahrten : 0, n => n + " %"),
        };
        // Only the comparison adds the result, as the sum of the week's items.
        if (mitErgebnis) werte.Add((Sprache.T("ERGEBNIS"), (w.Posten ?? new()).Sum(t => t.Cent), Geld));
        return werte;
    }

    private async Task ChronikLadenAsync() => ChronikZeigen(await CompanyClient.ChronikAsync());

    // Was in diesem Monat geschah, die Meilensteine, darunter alles Frühere.
    private void ChronikZeigen(Chronik c)
    {
        var eintraege = c?.Eintraege ?? new();
        // An entry counts as this month when Datum's text for it ends with today's ".MM.yyyy";
        // entries without a time are compared as empty text.
        string monat = DateTime.Today.ToString(".MM.yyyy");
        bool ImMonat(ChronikEintrag e) => Datum(e.Zeit ?? "").EndsWith(monat);
        var diesen = eintraege.Where(ImMonat).ToList();
        // The month name follows the current culture and is upper-cased.
        TxtMonatKopf.Text = DateTime.Today.ToString("MMMM yyyy").ToUpper();
        TxtMonatStand.Text = Sprache.T("{0} Ereignisse in diesem Monat", diesen.Count);
        ListeMonat.ItemsSource = diesen.Select(ChronikZeileZu).ToList();
        ListeChronik.ItemsSource = eintraege.Where(e => !ImMonat(e)).Select(ChronikZeileZu).ToList();
        var steine = c?.Meilensteine ?? new();
        // A milestone counts as reached when Erreicht is non-empty.
        TxtMeilenZahl.Text = Sprache.T("MEILENSTEINE · {0} von {1}", steine.Count(m => !string.IsNullOrEmpty(m.Erreicht)), steine.Count);
        ListeMeilensteine.ItemsSource = steine.Select(m => string.IsNullOrEmpty(m.Erreicht)
            ? new ChronikZeile(Sprache.T("offen"), Servertexte.T(m.Titel), B("CoGrau"))
            : new ChronikZeile(Datum(m.Erreicht), Servertexte.T(m.Titel), B("CoGruen"))).ToList();
        // A null chronicle gives the unavailable text; the line is visible only while there are no
        // entries.
        TxtKeineChronik.Text = c is null ? Sprache.T("Die Chronik ist gerade nicht abrufbar.") : Sprache.T("Noch keine Chronik.");
        TxtKeineChronik.Visibility = Zeigen(eintraege.Count == 0);
    }

    private static ChronikZeile ChronikZeileZu(ChronikEintrag e) =>
        new(Datum(e.Zeit ?? ""), Servertexte.T(e.Text), B(e.Art switch { "gut" => "CoGruen", "schlecht" => "CoRot", _ => "FgMuted" }));
}
