/*
 * Fills the company page's tabs from server data: a Betrieb for master data, rights, logo,
 * advertising, policies and the yard, a Werkstatt, a Profil with its Kasse, the Ziele state and
 * the used-vehicle market. Owner rights come from a case-insensitive match of Inhaber against
 * _stand.Nutzer and always need zugang as well. Each display call rebuilds its ItemsSource lists,
 * and fields shared across calls carry state: _stammFuellt, _logoStand, _hof, _profil, _kasse and
 * the _antrittUhr timer. The logo image loads in the background and is applied only while
 * _logoStand still matches, and the duty countdown ticks once a second until it reaches zero.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using DorviVex.Launcher.Services;
using static DorviVex.Launcher.Services.CompanyClient;

namespace DorviVex.Launcher.Views;

// Die Reiter, die ihre Daten aus dem Stand, dem Profil, der Werkstatt oder den Zielen bekommen.
public partial class CompanySeite
{
    private static Style Stil(string name) => (Style)Application.Current.Resources[name];

    // Das Recht "verwaltung" des Angemeldeten, wie BetriebZeigen es rechnet.
    private bool DarfVerwaltung(Betrieb b, bool zugang)
    {
        // With no _stand the user name is empty, no member matches, and the role falls back to
        // "fahrer".
        string ich = _stand?.Nutzer ?? "";
        string rolle = b.Mitglieder?.FirstOrDefault(m => m.Name == ich)?.Rolle ?? "fahrer";
        bool inhaber = string.Equals(b.Inhaber, ich, StringComparison.OrdinalIgnoreCase);
        // The last argument is the default Recht gets for this right, true for the owner or a
        // dispo; whatever Recht returns, a false zugang makes the result false.
        return Recht(b, rolle, inhaber, "verwaltung", inhaber || rolle == "dispo") && zugang;
    }

    private void StammZeigen(Betrieb b, List<Gebiet> gebiete, List<Mitglied> mitglieder, bool zugang)
    {
        // Owner controls on this tab require both the name match and zugang.
        bool inhaber = string.Equals(b.Inhaber, _stand?.Nutzer ?? "", StringComparison.OrdinalIgnoreCase) && zugang;
        // Die Felder nur beim ersten Mal, sonst überschreibt das Auffrischen, was gerade getippt wird.
        if (!_stammFuellt)
        {
            FeldStammName.Text = b.Name;
            FeldStammKuerzel.Text = b.Kuerzel;
            FeldLohn.Text = b.LohnProzent.ToString();
            _stammFuellt = true;
        }
        // The seat list is built from the gebiete; FindIndex gives -1 when b.Karte is not among
        // them, and then nothing is selected.
        Fuellen(FeldStammSitz, gebiete.Select(g => new Karten.Karte(g.Karte, KarteKlar(g.Karte))).ToList());
        FeldStammSitz.DisplayMemberPath = nameof(Karten.Karte.Anzeige);
        // The selection is set only when ItemsSource holds a List of Karten.Karte.
        if (FeldStammSitz.ItemsSource is List<Karten.Karte> sitze)
            FeldStammSitz.SelectedIndex = sitze.FindIndex(k => string.Equals(k.Ordner, b.Karte, StringComparison.OrdinalIgnoreCase));
        // Name, abbreviation and save are editable only by the owner and only while no rename
        // waits in Umbenennung.
        FeldStammName.IsEnabled = FeldStammKuerzel.IsEnabled = KnopfStammSpeichern.IsEnabled = inhaber && b.Umbenennung is null;
        TxtStammHinweis.Text = b.Umbenennung is { } umb
            ? Sprache.T("Umbenennung in „{0} · {1}“ wartet auf den Admin.", umb.Kuerzel, umb.Name) : "";
        SchalterWerbend.IsChecked = b.Werbend;
        SchalterBewerbung.IsChecked = b.BewerbungOffen;
        SchalterDienste.IsChecked = b.DiensteOffen;
        SchalterWerbend.IsEnabled = SchalterBewerbung.IsEnabled = SchalterDienste.IsEnabled = FeldLohn.IsEnabled = KnopfLohn.IsEnabled = inhaber;
        TxtLohnUnten.Text = Sprache.T("{0} % jeder Fahrteinnahme gehen als Lohn an den Fahrer · erlaubt {1} bis {2} %", b.LohnProzent, b.LohnMin, b.LohnMax);
        KnopfAufloesen.Visibility = KnopfUebergeben.Visibility = FeldNeuerChef.Visibility = Zeigen(inhaber);
        // The current owner is left out of the handover candidates.
        FeldNeuerChef.ItemsSource = mitglieder.Where(m => !string.Equals(m.Name, b.Inhaber, StringComparison.OrdinalIgnoreCase)).Select(m => m.Name).ToList();

        // Je Rolle ihre Rechte; steht die Rolle nicht in den Rechten, gelten die Standards wie in BetriebZeigen.
        var rechte = new[] { "verwalten", "dienste", "fuhrpark", "ausbau", "verwaltung", "reparieren", "waschen", "tanken" };
        // Each role becomes one row with a checkbox for each of the eight rights.
        ListeRechte.ItemsSource = Rollen.Select(rolle =>
        {
            // A role marked Fest has its row locked even for the owner; no Rechte entry for the
            // role counts as not fixed.
            bool fest = b.Rechte?.FirstOrDefault(r => string.Equals(r.Rolle, rolle, StringComparison.OrdinalIgnoreCase))?.Fest == true;
            var haken = rechte.Select(r => new RechtHaken(rolle, r, r,
                Recht(b, rolle, false, r, rolle == "dispo" || (rolle == "werkstatt" && r is "reparieren" or "waschen" or "tanken")),
                inhaber && !fest)).ToList();
            // With werkstatt on its defaults the summary reads "3 von 8 Rechten".
            return new RechtZeile(rolle, RolleName(rolle), Sprache.T("{0} von {1} Rechten", haken.Count(h => h.An), haken.Count), inhaber && !fest, haken);
        }).ToList();
        LogoZeigen(b, inhaber);
    }

    private void LogoZeigen(Betrieb b, bool inhaber)
    {
        string status = b.Logo?.Status ?? "";
        // An empty Kuerzel falls back to initials built from the name.
        TxtLogoMarke.Text = b.Kuerzel.Length > 0 ? b.Kuerzel : Initialen(b.Name);
        // Any status other than "frei", "wartet" or empty counts as rejected; with no logo the
        // size limit is given in whole MB, so a LogoMax of 2097152 shows 2.
        TxtLogoNotiz.Text = status switch
        {
            "frei" => Sprache.T("Freigegeben am {0}.", Datum(b.Logo!.Entschieden)),
            "wartet" => Sprache.T("Eingereicht am {0}, wartet auf den Admin.", Datum(b.Logo!.Eingereicht)),
            "" => Sprache.T("PNG, höchstens {0} MB; der Admin gibt es frei.", LogoMax / 1024 / 1024),
            _ => Sprache.T("Das Logo wurde abgelehnt.")
        };
        KnopfLogoWaehlen.Visibility = Zeigen(inhaber);
        // The remove button needs a status of some kind, rejected included.
        KnopfLogoWeg.Visibility = Zeigen(inhaber && status.Length > 0);
        // Ein Bild gibt es nur zu einem eingereichten Logo; geholt wird es, wenn sich sein Stand ändert.
        string stand = status is "frei" or "wartet" ? b.Id + "/" + status + "/" + b.Logo!.Eingereicht : "";
        if (stand == _logoStand) return;
        _logoStand = stand;
        if (stand.Length == 0) { LogoBildSetzen(null); return; }
        // The load runs without being awaited; LogoLadenAsync applies its own result.
        _ = LogoLadenAsync(b.Id, stand);
    }

    private async Task LogoLadenAsync(long id, string stand)
    {
        var bytes = await CompanyClient.LogoBildAsync(id);
        // Ein neuerer Stand hat inzwischen sein eigenes Bild bestellt.
        if (stand == _logoStand) LogoBildSetzen(AusBytes(bytes));
    }

    internal void ProbeLogo(byte[] png) => LogoBildSetzen(AusBytes(png));

    private void LogoBildSetzen(ImageSource bild)
    {
        BildLogo.Source = bild;
        // The error box is hidden on every set, whether or not an image came back.
        FlaecheSchach.Fill = Schachbrett();
        FlaecheSchach.Visibility = BildLogo.Visibility = Zeigen(bild != null);
        TxtLogoMarke.Visibility = Zeigen(bild == null);
        TxtKeinLogo.Visibility = Zeigen(bild == null);
        KastenLogoFehler.Visibility = Visibility.Collapsed;
    }

    private void WerbungZeigen(Betrieb b, bool zugang)
    {
        var werbung = b.Werbung ?? new();
        // Booking and ending campaigns uses the same administration right as the policies.
        bool darf = DarfVerwaltung(b, zugang);
        ListeWerbeZahlen.ItemsSource = new List<Kennzahl>
        {
            new("+" + b.WerbungProzent + " %", Sprache.T("WERBEWIRKUNG"), Sprache.T("höchstens +{0} %", b.WerbungMax)),
            new(Geld(b.WerbungCent), Sprache.T("WERBUNG JE WOCHE"), Sprache.T("{0} Kampagnen laufen", werbung.Count(w => w.Laeuft))),
        };
        TxtWerbeKopf.Text = Sprache.T("KAMPAGNEN · {0}", werbung.Count);
        // The button text and style follow Laeuft, an accent style to book and a plain one to end,
        // and darf enables it.
        ListeWerbung.ItemsSource = werbung.Select(w => new WerbeZeile(w.Art, w.Name,
            Sprache.T("{0} · {1} je Woche · {2}", w.Umfang, Geld(w.Cent), w.Text), "+" + w.Prozent + " %",
            w.Laeuft ? Ok(Sprache.T("läuft")) : Aus(Sprache.T("aus")),
            w.Laeuft ? Sprache.T("Beenden") : Sprache.T("Buchen"), Stil(w.Laeuft ? "CoKnopf" : "CoKnopfAkzent"), darf)).ToList();
    }

    private void PolicenZeigen(Betrieb b, bool zugang)
    {
        var policen = b.Policen ?? new();
        var faelle = b.Schadensfaelle ?? new();
        bool darf = DarfVerwaltung(b, zugang);
        TxtPolicenKopf.Text = Sprache.T("POLICEN · {0} laufen · {1} je Woche", policen.Count(p => p.Laeuft), Geld(b.PolicenCent));
        ListePolicen.ItemsSource = policen.Select(p => new PoliceZeile(p.Art, p.Name,
            Sprache.T("{0} · {1}{2}", p.Deckung, p.Text, p.JeText.Length > 0 ? " · " + p.JeText : ""),
            p.SbText.Length > 0 ? p.SbText : Geld(p.Sb),
            p.Laeuft ? Ok(Sprache.T("versichert")) : Aus(Sprache.T("ohne")),
            p.Laeuft ? Sprache.T("Kündigen") : Sprache.T("Abschließen"), Stil(p.Laeuft ? "CoKnopf" : "CoKnopfAkzent"), darf)).ToList();
        ListeSchadensfaelle.ItemsSource = faelle.Select(f => new FallZeile(Datum(f.Zeit), Sprache.T("Wagen {0} · {1}", f.Wagen, f.Text),
            f.CentText.Length > 0 ? f.CentText : Geld(f.Cent), B(f.Cent >= 0 ? "CoGruen" : "CoRot"),
            f.Status == "bezahlt" ? Ok(Sprache.T("bezahlt")) : Warn(f.Status))).ToList();
        TxtKeineFaelle.Text = Sprache.T("Noch kein Schadensfall.");
        TxtKeineFaelle.Visibility = Zeigen(faelle.Count == 0);
    }

    private void HofZeigen(Betrieb b, bool darfAusbau)
    {
        // _hofBetrieb and _hof keep the last shown data; _hof stays null when there is no yard,
        // while the local h is a new Hof so the fields below can be read.
        _hofBetrieb = b;
        _hof = b.Hof;
        var h = b.Hof ?? new Hof();
        TxtHofKopf.Text = h.Da ? Sprache.T("BETRIEBSHOF · Stufe {0} von {1} · {2} Plätze", h.Stufe, h.Hoechste, h.Plaetze)
            : Sprache.T("Noch kein Betriebshof");
        ListeHofStufen.ItemsSource = (h.Stufen ?? new()).Select(s => new HofStufeZeile(Sprache.T("Stufe {0}", s.Nr),
            Sprache.T("{0} Plätze", s.Plaetze), s.Notiz,
            s.Aktiv ? Sprache.T("aktiv") : s.Gebaut ? Sprache.T("gebaut") : s.PreisText,
            B(s.Aktiv ? "CoGruenGrund" : "CoGrauGrund"), B(s.Aktiv ? "CoGruenRand" : "CoGrauRand"), B(s.Aktiv ? "CoGruen" : "CoGrau"))).ToList();
        TxtHofAusstattung.Text = h.Ausstattung;
        KnopfHofAnlegen.Visibility = Zeigen(darfAusbau && !h.Da);
        // Expanding needs an existing yard and a next level above zero.
        KnopfHofAusbauen.Visibility = Zeigen(darfAusbau && h.Da && h.AusbauStufe > 0);
        KnopfHofAusbauen.Content = Sprache.T("Auf Stufe {0} ausbauen · +{1} Plätze · {2}", h.AusbauStufe, h.AusbauPlaetze, h.AusbauPreisText);
        // The map folder goes with the button in its Tag.
        KnopfHofAusbauen.Tag = b.Karte;
        TxtHofOhnePlatz.Text = Sprache.T("{0} Fahrzeuge ohne Stellplatz", h.OhnePlatz);
        TxtHofOhnePlatz.Visibility = Zeigen(h.OhnePlatz > 0);
        // Only vehicles on the yard's own map are listed, matched case-insensitively.
        var wagen = (b.Wagen ?? new()).Where(w => string.Equals(w.Karte, b.Karte, StringComparison.OrdinalIgnoreCase)).ToList();
        ListeHofWagen.ItemsSource = wagen.Select(w => new HofWagenZeile(w.Nummer, Sprache.T("Wagen {0} · {1}", w.Nummer, BusName(w.Busordner, w.Busdatei)),
            w.HofLage, w.Stellplatz > 0 ? Sprache.T("Platz {0}", w.Stellplatz) : Sprache.T("ohne Platz"),
            B(w.Stellplatz > 0 ? "CoGruenGrund" : "CoGrauGrund"), B(w.Stellplatz > 0 ? "CoGruenGrund" : "CoGelbGrund"),
            B(w.Stellplatz > 0 ? "CoGruenRand" : "CoGelbRand"), B(w.Stellplatz > 0 ? "CoGruen" : "CoGelb"))).ToList();
        TxtHofHinweis.Text = h.Notiz;
        TxtHofBelegt.Text = h.Da ? Sprache.T("{0} von {1} Plätzen belegt", h.Belegt, h.Plaetze) : "";
        HofPlanZeigen(h);
    }

    // Das Bild des Hofs, auf der Draufsicht dazu die Stellplätze des Servers.
    private void HofPlanZeigen(Hof h)
    {
        // Only the Rectangles are removed, so the yard image stays and the bays are redrawn on
        // every call.
        foreach (var alt in HofFlaeche.Children.OfType<Rectangle>().ToList()) HofFlaeche.Children.Remove(alt);
        // A level with a real top view uses its own picture, aspect ratio and server bay
        // positions; otherwise the drawn plan is used.
        bool echt = Hofplan.HatDraufsicht(h.Stufe);
        string datei = System.IO.Path.Combine(AppContext.BaseDirectory, echt ? Hofplan.BildEcht(h.Stufe) : Hofplan.Bild(h.Stufe));
        // Without a yard or without the picture file the source is null and the whole surface is
        // hidden.
        BildHof.Source = h.Da && File.Exists(datei) ? new BitmapImage(new Uri(datei)) : null;
        HofFlaeche.Visibility = Zeigen(BildHof.Source != null);
        // Die Leinwand ist 1000 Einheiten breit (Hofplan.AufLeinwand), ihre Höhe folgt dem Seitenverhältnis des Bildes.
        HofFlaeche.Width = BildHof.Width = 1000;
        // An aspect ratio of 0.6 gives a canvas 600 units high.
        HofFlaeche.Height = BildHof.Height = 1000 * (echt ? Hofplan.SeitenverhaeltnisEcht(h.Stufe) : Hofplan.Seitenverhaeltnis(h.Stufe));
        void Platz(long nr, double links, double oben, double breite, double laenge)
        {
            var feld = new Rectangle { Width = breite, Height = laenge, Stroke = B("Accent"), StrokeThickness = 1, ToolTip = Sprache.T("Platz {0}", nr) };
            Canvas.SetLeft(feld, links);
            Canvas.SetTop(feld, oben);
            HofFlaeche.Children.Add(feld);
        }
        // The bays from the server go through AufLeinwand to get canvas coordinates.
        if (echt && h.Da)
            foreach (var bucht in h.Buchten ?? new())
            {
                var (links, oben, breite, laenge) = Hofplan.AufLeinwand(h.Stufe, bucht.X, bucht.Z, bucht.Breite, bucht.Laenge);
                Platz(bucht.Nr, links, oben, breite, laenge);
            }
        // Der gezeichnete Plan: die Buchten in Metern, Null oben links; die Blöcke liegen mittig um 50 m,
        // der Plan ist also 100 m breit, zehn Leinwand-Einheiten je Meter.
        else if (h.Da)
            foreach (var bucht in Hofplan.Buchten(h.Stufe, h.Plaetze))
                Platz(bucht.Nr, bucht.X * 10, bucht.Y * 10, bucht.W * 10, bucht.H * 10);
        // The hint counts the server bays for a real view, names the level for a drawn plan, and
        // stays empty without a yard.
        TxtHofPlanHinweis.Text = !h.Da ? "" : echt ? Sprache.T("Draufsicht mit {0} Stellplätzen", (h.Buchten ?? new()).Count)
            : Sprache.T("Plan der Stufe {0}", h.Stufe);
    }

    private void WerkstattZeigen(Werkstatt w)
    {
        // Only damages with an empty Fertig count as open, and the duration and the list are built
        // from them.
        var offen = (w.Schaeden ?? new()).Where(s => s.Fertig.Length == 0).ToList();
        TxtWerkstattKopf.Text = Sprache.T("WERKSTATT · {0} offen · {1} in Arbeit", w.Offen, w.InArbeit);
        ListeWerkstattZahlen.ItemsSource = new List<Kennzahl>
        {
            new(w.Offen.ToString(), Sprache.T("OFFEN"), Sprache.T("gemeldet, nicht angenommen")),
            new(w.InArbeit.ToString(), Sprache.T("IN ARBEIT"), Sprache.T("angenommen")),
            new(w.HeuteFertig.ToString(), Sprache.T("HEUTE FERTIG"), ""),
            new(w.OffeneKostenText.Length > 0 ? w.OffeneKostenText : Geld(w.OffeneKosten), Sprache.T("OFFENE KOSTEN"), ""),
        };
        long minuten = offen.Sum(s => s.DauerMin);
        // 135 open minutes read as 2 hours 15 minutes.
        TxtWerkstattDauern.Text = minuten > 0 ? Sprache.T("Zusammen etwa {0} Stunden {1} Minuten Arbeit.", minuten / 60, minuten % 60) : "";
        ListeSchaeden.ItemsSource = offen.Select(s =>
        {
            // The urgency picks a colour base; "Grund" and "Rand" are appended to it for fill and
            // border.
            string farbe = s.Dringlichkeit switch { "hoch" => "CoOrange", "mittel" => "CoGelb", _ => "CoGrau" };
            // A non-empty Begonnen means the job was accepted, and the button then finishes it
            // instead of accepting it.
            bool angenommen = s.Begonnen.Length > 0;
            return new SchadenZeile(s.Id, Sprache.T("Wagen {0}", s.Wagen), s.Art,
                Sprache.T("{0} · gemeldet von {1} · {2}", s.Dringlichkeit, s.Melder, DatumZeit(s.Gemeldet)), s.Text,
                s.DauerMin > 0 ? Sprache.T("{0} min", s.DauerMin) : "", s.KostenText.Length > 0 ? s.KostenText : Geld(s.Kosten),
                angenommen ? Sprache.T("in Arbeit bei {0}", s.Bearbeiter) : Sprache.T("offen"),
                B(farbe + "Grund"), B(farbe + "Rand"), B(farbe),
                angenommen ? Sprache.T("Fertig") : Sprache.T("Annehmen"), Zeigen(w.DarfArbeiten));
        }).ToList();
        TxtKeineSchaeden.Visibility = Zeigen(offen.Count == 0);

        // Das Meldeformular: die Wagen des Betriebs, die Dringlichkeiten und die schon gemeldeten Arten.
        long vorher = (FeldSchadenWagen.SelectedItem as ComboBoxItem)?.Tag is long n ? n : 0;
        // The chosen vehicle number was saved just before, so the selection survives the rebuild;
        // with nothing chosen it is 0 and normally matches no item.
        FeldSchadenWagen.ItemsSource = (_stand?.Betrieb?.Wagen ?? new()).Select(x => new ComboBoxItem
        {
            Content = Sprache.T("Wagen {0} · {1}", x.Nummer, BusName(x.Busordner, x.Busdatei)), Tag = x.Nummer
        }).ToList();
        // The cast holds because ItemsSource was just assigned a List of ComboBoxItem.
        FeldSchadenWagen.SelectedIndex = ((List<ComboBoxItem>)FeldSchadenWagen.ItemsSource).FindIndex(i => (long)i.Tag == vorher);
        // Urgencies are filled only once, so a refresh keeps the user's choice.
        if (FeldSchadenDringlich.Items.Count == 0)
        {
            FeldSchadenDringlich.ItemsSource = Dringlichkeiten().Select(d => new ComboBoxItem { Content = d.Text, Tag = d.Datei }).ToList();
            FeldSchadenDringlich.SelectedIndex = 0;
        }
        FeldSchadenArt.IsEditable = true;
        // The damage kinds already reported are offered, without duplicates ignoring case, and the
        // box stays editable for new kinds.
        FeldSchadenArt.ItemsSource = (w.Schaeden ?? new()).Select(s => s.Art).Where(a => a.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    // Der Dienst, den der Fahrer bis zu einer Frist antreten muss, mit der Uhr bis dahin.
    private void AntrittZeigen(Betrieb b, string ich)
    {
        // This picks the user's duty with a start deadline that has not started and was not
        // driven; the earliest comes first by ordinal string order of AntrittBis.
        var a = (b.Auftraege ?? new()).Where(x => x.AntrittBis.Length > 0 && x.Gestartet.Length == 0 && x.Status != "gefahren"
                && string.Equals(x.Fahrer, ich, StringComparison.OrdinalIgnoreCase))
            .OrderBy(x => x.AntrittBis, StringComparer.Ordinal).FirstOrDefault();
        // The timer stops before anything else, so a duty that is gone stops ticking.
        _antrittUhr?.Stop();
        // A time without an offset is read as UTC and then shown in local time; an unparsable time
        // hides the band as if there were no duty.
        if (a is null || !DateTime.TryParse(a.AntrittBis, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var bis))
        {
            _antrittDienst = 0;
            BandAntritt.Visibility = Visibility.Collapsed;
            return;
        }
        _antrittDienst = a.Id;
        _antrittBis = bis.ToLocalTime();
        TxtAntrittWas.Text = Sprache.T("Linie {0} · Umlauf {1} · {2}", a.Linie.Length > 0 ? a.Linie : "–", a.Umlauf, KarteKlar(a.Karte));
        TxtAntrittWann.Text = Sprache.T("Antreten bis {0} Uhr", _antrittBis.ToString("HH:mm"));
        KnopfAntrittLaden.Tag = a.Id;
        // Abgeben lässt sich nur eine Extraschicht, und die trägt einen Zuschlag.
        KnopfAntrittAbgeben.Visibility = Zeigen(a.Zuschlag > 0);
        BandAntritt.Visibility = Visibility.Visible;
        // The timer and its handler are created once and reused on later calls.
        if (_antrittUhr is null)
        {
            _antrittUhr = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _antrittUhr.Tick += (_, _) => AntrittUhrStellen();
        }
        // The clock is set at once, so the first value does not wait a second for the tick.
        AntrittUhrStellen();
        _antrittUhr.Start();
    }

    private void AntrittUhrStellen()
    {
        var rest = _antrittBis - DateTime.Now;
        // At the deadline the clock stops at zero and does not count into negative time.
        if (rest <= TimeSpan.Zero) { rest = TimeSpan.Zero; _antrittUhr?.Stop(); }
        // From one hour on it reads like "1:05:09", below that like "04:30".
        TxtAntrittUhr.Text = rest.ToString(rest.TotalHours >= 1 ? @"h\:mm\:ss" : @"mm\:ss");
        // Under five minutes left the clock turns red.
        TxtAntrittUhr.Foreground = B(rest.TotalMinutes < 5 ? "CoRot" : "Accent");
    }

    // Die Startsituation eines Diensts bleibt nur liegen, solange einer deiner Dienste offen ist.
    private void SituationAufraeumen(List<Auftrag> auftraege)
    {
        string ich = _stand?.Nutzer ?? "";
        // Any duty of the user that is not yet driven keeps the start situation in place.
        if (auftraege.Any(a => a.Status != "gefahren" && string.Equals(a.Fahrer, ich, StringComparison.OrdinalIgnoreCase))) return;
        OmsiStart.Aufraeumen();
    }

    private void MeineDiensteZeigen(List<(Auftrag, DienstZeile)> paare, string ich, long lohnJeXp)
    {
        var meine = paare.Where(p => string.Equals(p.Item1.Fahrer, ich, StringComparison.OrdinalIgnoreCase)).ToList();
        TxtMeineDiensteZahl.Text = Sprache.T("MEINE DIENSTE · {0}", meine.Count);
        ListeMeineDienste.ItemsSource = meine.Select(p => p.Item2).ToList();
        TxtKeineMeineDienste.Text = Sprache.T("Dir ist gerade kein Dienst eingeteilt.");
        TxtKeineMeineDienste.Visibility = Zeigen(meine.Count == 0);
        ListeDienstSumme.ItemsSource = meine.Select(p => new VerdienstZeile(
            Sprache.T("{0} · Linie {1}", Datum(p.Item1.Tag), p.Item1.Linie.Length > 0 ? p.Item1.Linie : "–"),
            p.Item1.Xp + " XP", lohnJeXp > 0 ? Geld(p.Item1.Xp * lohnJeXp) : "")).ToList();
        long xp = meine.Sum(p => p.Item1.Xp);
        TxtDienstSumme.Text = lohnJeXp > 0 ? Sprache.T("Zusammen {0} XP · etwa {1}", xp, Geld(xp * lohnJeXp)) : Sprache.T("Zusammen {0} XP", xp);
        TxtDienstSummeNotiz.Text = lohnJeXp > 0 ? Sprache.T("bei {0} je XP", Geld(lohnJeXp)) : Sprache.T("Der Lohn je XP ist noch nicht bekannt.");
    }

    private async Task MeineFahrtenLadenAsync()
    {
        // Profile and cash book are fetched one after the other; a null Kasse keeps the earlier
        // _kasse, and a null profile shows a message and leaves the lists as they were.
        var p = await CompanyClient.ProfilAsync();
        var k = await CompanyClient.KasseAsync();
        if (k != null) _kasse = k;
        if (p == null)
        {
            TxtKeineMeineFahrten.Text = Sprache.T("Deine Fahrten sind gerade nicht abrufbar.");
            TxtKeineMeineFahrten.Visibility = Visibility.Visible;
            return;
        }
        MeineFahrtenZeigen(p, _kasse);
    }

    private void MeineFahrtenZeigen(Profil p, Kasse k)
    {
        _profil = p;
        // With no Kasse the rate is 0, and every money column below stays empty.
        long lohnJeXp = k?.LohnJeXp ?? 0;
        ListeFahrerZahlen.ItemsSource = new List<Kennzahl>
        {
            new(p.Xp.ToString("N0"), Sprache.T("XP"), Sprache.T("{0} diese Woche", p.XpWoche)),
            new(p.Fahrten.ToString("N0"), Sprache.T("FAHRTEN"), Sprache.T("{0} diese Woche", p.FahrtenWoche)),
            new((p.Meter / 1000).ToString("N0"), Sprache.T("KILOMETER"), Sprache.T("{0} diese Woche", (p.MeterWoche / 1000).ToString("N0"))),
            new(p.Fahrten > 0 ? p.Puenktlich * 100 / p.Fahrten + " %" : "–", Sprache.T("PÜNKTLICH"), Sprache.T("{0} Fahrten", p.Puenktlich)),
        };
        var buchungen = k?.Buchungen ?? new();
        ListeVerdienst.ItemsSource = buchungen.Select(x => new VerdienstZeile(DatumZeit(x.Zeit).Replace('\n', ' '),
            (x.Cent >= 0 ? "+ " : "− ") + Geld(Math.Abs(x.Cent)), x.Grund)).ToList();
        // A server-supplied WocheText is preferred over the formatted WocheCent.
        TxtVerdienstSumme.Text = k is null ? "" : Sprache.T("Diese Woche {0}", k.WocheText.Length > 0 ? k.WocheText : Geld(k.WocheCent));
        TxtKeinVerdienst.Text = Sprache.T("Noch kein Lohn gebucht.");
        TxtKeinVerdienst.Visibility = Zeigen(buchungen.Count == 0);
        var linien = (p.Linien ?? new()).OrderByDescending(l => l.Xp).Take(5).ToList();
        // The best of the top five lines sets the scale, with a floor of 1 against division by
        // zero; a line with 300 XP against a best of 600 gets a bar 100 wide.
        long meist = Math.Max(1, linien.Select(l => l.Xp).DefaultIfEmpty(0).Max());
        ListeTopLinien.ItemsSource = linien.Select(l => new TopLinieZeile(l.Linie,
            Sprache.T("{0} Fahrten · {1} % pünktlich", l.Fahrten, l.Prozent), l.Xp + " XP", 200d * l.Xp / meist)).ToList();
        TxtKeineTopLinien.Text = Sprache.T("Noch keine Linie gefahren.");
        TxtKeineTopLinien.Visibility = Zeigen(linien.Count == 0);
        var fahrten = p.Letzte ?? new();
        ListeMeineFahrten.ItemsSource = fahrten.Select(f => new FahrtZeile(Datum(f.Datum), f.Linie.Length > 0 ? f.Linie : "–",
            Sprache.T("{0} · {1} – {2}{3}", KarteKlar(f.Karte), f.Von, f.Bis, f.Umlauf.Length > 0 ? Sprache.T(" · Umlauf {0}", f.Umlauf) : ""),
            f.Xp + " XP", lohnJeXp > 0 ? Geld(f.Xp * lohnJeXp) : "",
            f.Puenktlich ? Ok(Sprache.T("pünktlich")) : Aus(Sprache.T("nicht pünktlich")), f.Grund, Zeigen(f.Grund.Length > 0))).ToList();
        TxtKeineMeineFahrten.Text = Sprache.T("Noch keine Fahrt gebucht.");
        TxtKeineMeineFahrten.Visibility = Zeigen(fahrten.Count == 0);
        KarriereZeigen(p);
    }

    // Die Karriere des Fahrers aus seinem Profil: XP, Stufe und der Balken bis zur nächsten.
    private void KarriereZeigen(Profil p)
    {
        // A null profile shows dashes and empty texts.
        TxtKarrierePunkte.Text = p is null ? "–" : Sprache.T("{0} XP", p.Xp.ToString("N0"));
        TxtKarriereRang.Text = p is null ? "" : Sprache.T("Stufe {0}", p.Stufe);
        TxtKarriereNaechst.Text = p is null ? "" : Sprache.T("noch {0} XP bis zur nächsten Stufe", p.BisZurNaechsten);
        double anteil = p?.StufeAnteil ?? 0;
        // The two star widths split the bar by StufeAnteil; 0.3 gives 3 parts filled to 7 empty.
        SpalteKarriereVoll.Width = new GridLength(anteil, GridUnitType.Star);
        SpalteKarriereLeer.Width = new GridLength(1 - anteil, GridUnitType.Star);
        ListeKarriere.ItemsSource = (p?.Letzte ?? new()).Select(f => new LevelPunktZeile("+" + f.Xp + " XP",
            Sprache.T("Linie {0}", f.Linie) + (string.IsNullOrEmpty(f.Grund) ? "" : " · " + f.Grund), Datum(f.Datum), B("Accent"), B("FgMuted"))).ToList();
    }

    private void ZieleZeigen(Ziele.Stand stand, Ziele.Lage lage)
    {
        // The career block is redrawn from the last profile whenever the goals change.
        KarriereZeigen(_profil);
        TxtZieleHinweis.Text = lage switch
        {
            Ziele.Lage.OhneKonto => Sprache.T("Für die Ziele brauchst du ein Konto."),
            Ziele.Lage.ZuAlt => Sprache.T("Der Server kennt die Ziele noch nicht."),
            Ziele.Lage.KeineAntwort => Sprache.T("Die Ziele sind gerade nicht abrufbar."),
            _ => ""
        };
        TxtZieleHinweis.Visibility = Zeigen(TxtZieleHinweis.Text.Length > 0);
        var s = stand?.Stufe;
        var n = stand?.Naechste;
        TxtStufePunkte.Text = s is null ? "–" : Sprache.T("Stufe {0}", s.Stufe);
        TxtStufeName.Text = s?.Name ?? "";
        TxtStufeNaechst.Text = s is null ? "" : n is null ? Sprache.T("Höchste Stufe erreicht") : Sprache.T("Nächste: Stufe {0} · {1}", n.Stufe, n.Name);
        // Der Balken steht auf der Leiter: erreichte Stufen gegen die nächste.
        long erreicht = s?.Stufe ?? 0;
        SpalteStufeVoll.Width = new GridLength(erreicht, GridUnitType.Star);
        // Reached levels fill the bar against the gap to the next, at least 1: level 3 of 4 gives
        // 3 to 1; at the top level the empty part is 0, and with no level it is 1 against 0.
        SpalteStufeLeer.Width = new GridLength(n is null ? (s is null ? 1 : 0) : Math.Max(1, n.Stufe - erreicht), GridUnitType.Star);
        TxtStufeFrei.Text = s?.Freischaltungen is { } f ? Sprache.T("Deine Stufe erlaubt {0} Fahrtgebiete.", f.Gebiete) : "";
        TxtStufeNeu.Text = n?.Freischaltungen is { } g ? Sprache.T("Stufe {0} erlaubt {1} Fahrtgebiete.", n.Stufe, g.Gebiete) : "";
        // At most two rows appear, the reached level and the next one; a missing level is dropped.
        ListeStufen.ItemsSource = new[] { s, n }.Where(x => x != null).Select(x => new LeiterZeile(x.Name, Sprache.T("Stufe {0}", x.Stufe),
            x == s ? Sprache.T("erreicht") : Sprache.T("als Nächstes"), B(x == s ? "CoGruenGrund" : "CoGrauGrund"),
            B(x == s ? "CoGruen" : "CoGrau"), x == s ? FontWeights.SemiBold : FontWeights.Normal)).ToList();
        // Bedingungen und Verlauf der Stufen nennt der Server nicht.
        PanelStufeFehlt.Visibility = PanelStufeVerlauf.Visibility = Visibility.Collapsed;
    }

    // Der Gebrauchtmarkt: was Betriebe anbieten; die eigenen Angebote lassen sich zurückziehen.
    private async Task MarktLadenAsync()
    {
        var m = await CompanyClient.MarktAsync();
        var angebote = m?.Angebote ?? new();
        // Buying is offered only on other companies' offers and withdrawing only on the user's
        // own, and both need _darfVerwalten.
        ListeGebraucht.ItemsSource = angebote.Select(a => new AngebotZeile(a.Id, a.Wagen, BusName(a.Busordner, a.Typ),
            Sprache.T("{0} · Wagen {1} · {2} km · Zustand {3} % · seit {4}", a.BetriebName, a.Wagen, (a.Meter / 1000).ToString("N0"), a.Zustand, Datum(a.Seit)),
            Sprache.T("Kaufen · {0}", Geld(a.Cent)), Zeigen(!a.Eigener && _darfVerwalten), Zeigen(a.Eigener && _darfVerwalten))).ToList();
        // A null market shows that it cannot be reached, while an empty one says nobody is
        // offering anything.
        TxtGebrauchtLeer.Text = m is null ? Sprache.T("Der Gebrauchtmarkt ist gerade nicht abrufbar.") : Sprache.T("Gerade bietet niemand ein Fahrzeug an.");
        TxtGebrauchtLeer.Visibility = Zeigen(angebote.Count == 0);
    }
}
