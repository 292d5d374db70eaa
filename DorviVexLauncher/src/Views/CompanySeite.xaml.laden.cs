/*
 * Builds the launcher's company page and keeps it current. The constructor fills the pick lists.
 * Once the page is loaded, LadenAsync hides every section, fetches the state and cash data through
 * CompanyClient, and then shows exactly one view: mailbox, admin view, pending review, founding
 * form, running company or the access card. Which view it picks depends on the login, the toggle
 * flags, the company status and the change permission. A 30-second timer calls LadenAsync again,
 * but only when the input timestamps read by TipptGerade and StelltZusammen show the player is not
 * busy. The static helpers turn money, dates, names and percentages into the rows the lists bind
 * to.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using JalbeRo;
using DorviVex.Launcher.Services;

namespace DorviVex.Launcher.Views;

public partial class CompanySeite : UserControl
{
    /// <summary>
    /// Companies shown under the founding form. Each GruendenZeigenAsync call replaces this list,
    /// and FremdeZeigen turns it into rows.
    /// </summary>
    private List<CompanyClient.Fremder> _fremde = new();
    /// <summary>
    /// "2026-06-29" – der Fahrplan dieses Tages wird geholt. Leer: heute
    /// </summary>
    private string _planTag = "";
    /// <summary>
    /// UTC time of the last key or text input on the page. MinValue means there has been none, so
    /// TipptGerade sees no recent input.
    /// </summary>
    private DateTime _letzteEingabe = DateTime.MinValue;
    /// <summary>
    /// UTC time of the last mouse press inside the duty card. Both the 3-minute and the 15-minute
    /// hold in StelltZusammen are measured from this value.
    /// </summary>
    private DateTime _letzteDienstWahl = DateTime.MinValue;

    /// <summary>Letzter Dienst-Vorschlag: was der Sitz sein müsste</summary>
    private string _sitzVomDienst = "";
    /// <summary>Was die Auswahl-Tafel zuletzt geladen wurde (Online-Bild)</summary>
    private string _logoStand = "";
    private string _extraKarte = "";
    private readonly Dictionary<long, long> _extraWagen = new();
    /// <summary>
    /// Names are compared ignoring case, so two names that differ only in case count as one entry.
    /// </summary>
    private readonly HashSet<string> _zugeklappteHoefe = new(StringComparer.OrdinalIgnoreCase);
    private string _bilanzMonat = "";
    private DateTime _verhaltenZuletzt = DateTime.MinValue;
    private string _code = "";
    private List<BuchungZeile> _buchungen = new();
    private List<CompanyClient.Meldung> _meldungen = new();
    private long _einnahmenGesamt = -1;
    private long _ausgabenGesamt = -1;
    private Dictionary<string, string> _inhaltStand = new(StringComparer.OrdinalIgnoreCase);
    private string _inhaltFuer = "";
    private Dictionary<string, (bool gemeldet, HashSet<string> chronos)> _chronosJeFahrer = new(StringComparer.OrdinalIgnoreCase);
    private string _chronosFuer = "";
    private readonly List<StapelFahrt> _stapel = new();
    private List<CompanyClient.Auftrag> _dispoAuftraege = new();
    private List<CompanyClient.Mitglied> _dispoLeute = new();
    private Dictionary<string, List<string>> _installFehlt = new(StringComparer.OrdinalIgnoreCase);
    private string _installStand = "";
    private string _naechsteFuer = "";
    private string _naechsteText = "";
    private List<string> _wagenGrund = new();

    /// <summary>
    /// Fills every pick list before the page appears. The server load is left to the Loaded event,
    /// because it needs the page in the visual tree.
    /// </summary>
    public CompanySeite()
    {
        InitializeComponent();

        // Karten für Antrag
        FeldKarte.ItemsSource = Karten.Liste();
        // The count check means an empty map list leaves the field without a selection.
        if (FeldKarte.Items.Count > 0) FeldKarte.SelectedIndex = 0;

        FeldWunsch.ItemsSource = Rollen.Select(RolleName).ToList();
        FeldWunsch.SelectedIndex = 0;
        FeldEinladenRolle.ItemsSource = Rollen.Select(RolleName).ToList();
        FeldEinladenRolle.SelectedIndex = 0;

        FeldLaufzeit.ItemsSource = new List<string>
        {
            Sprache.T("12 Wochen · 4,5 %"), Sprache.T("24 Wochen · 5,9 %"), Sprache.T("52 Wochen · 7,4 %")
        };
        FeldLaufzeit.SelectedIndex = 0;

        // Offers 14 consecutive days, with today at index 0, each labelled with the German short
        // weekday and dd.MM.yyyy. The list is built once, when the page is constructed.
        FeldTag.ItemsSource = Enumerable.Range(0, 14)
            .Select(i => DateTime.Today.AddDays(i))
            .Select(d => new Diensttag(d,
                d.ToString("ddd, dd.MM.yyyy", System.Globalization.CultureInfo.GetCultureInfo("de-DE"))))
            .ToList();
        FeldTag.SelectedIndex = 0;

        // Busmodelle aus Busdriver
        var hersteller = Busse.Hersteller();
        FeldHersteller.ItemsSource = hersteller;
        if (hersteller.Count > 0) FeldHersteller.SelectedIndex = 0;

        // The timer starts only after the first load has finished. Unloaded stops it, and a later
        // Loaded event loads again and restarts it.
        Loaded += async (_, _) =>
        {
            await LadenAsync();
            Auffrischer(true);
        };
        Unloaded += (_, _) => Auffrischer(false);
    }

    /// <summary>
    /// Tippt oder baut der Spieler gerade an einem Feld? Dann springt die
    /// Seite nicht – sonst fliegt ihm die Auswahl unter den Fingern weg.
    /// </summary>
    private bool TipptGerade()
    {
        // A focused text box counts as typing straight away. Otherwise any key or text input
        // within three minutes counts: input 2 minutes ago still blocks a refresh, input 4 minutes
        // ago does not.
        if (Keyboard.FocusedElement is TextBoxBase) return true;
        return DateTime.UtcNow - _letzteEingabe < TimeSpan.FromMinutes(3);
    }

    /// <summary>
    /// Stellt der Spieler etwas zusammen? Das Aufklappen einer Liste ist
    /// kein Feld, in dem man tippt – trotzdem darf die Seite die Wahl
    /// nicht unter ihm wegziehen.
    /// </summary>
    private bool StelltZusammen()
    {
        // Only a drop-down that holds mouse capture, is open and lies inside this page counts. An
        // open list elsewhere in the window does not block a refresh.
        if (Mouse.Captured is ComboBox box && box.IsDropDownOpen
            && IsAncestorOf(box))
            return true;
        // Der gewählte Tag zählt als Eingabe, sonst fliegt der Dienst weg
        if (DateTime.UtcNow - _letzteDienstWahl < TimeSpan.FromMinutes(3))
            return true;
        // Ein gebildeter Verband steht zum Einstellen, bis er losgefahren
        // oder per Stopp-Viereck aufgelöst ist
        if (_stapel.Count > 0 && DateTime.UtcNow - _letzteDienstWahl
            < TimeSpan.FromMinutes(15))
            return true;
        return false;
    }

    /// <summary>
    /// Holt von selbst das aktuelle Spiegelbild. Steht die Seite offen
    /// und tippt der Spieler nicht, vergehen höchstens ein paar Sekunden,
    /// bis eine neu erteilte Berechtigung da ist – ohne sie zu verlassen
    /// und ohne extra auf Neu-Laden zu drücken.
    /// </summary>
    private void Auffrischer(bool an)
    {
        // Stopping keeps the timer and its handlers, so the next call with true only starts it
        // again.
        if (!an) { _auffrischen?.Stop(); return; }

        // The handlers are attached only on the first call. Because the timer object survives
        // later Loaded events, they are never attached twice.
        if (_auffrischen is null)
        {
            PreviewKeyDown += (_, _) => _letzteEingabe = DateTime.UtcNow;
            PreviewTextInput += (_, _) => _letzteEingabe = DateTime.UtcNow;
            // Der Spieler stellt einen Dienst zusammen – auch er holt sich
            // die Seite nicht unter den Füßen weg.
            KarteDienstAnlegen.PreviewMouseDown
                += (_, _) => _letzteDienstWahl = DateTime.UtcNow;
            _auffrischen = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            _auffrischen.Tick += async (_, _) =>
            {
                // Any one of these conditions skips the current tick: page hidden, a load already
                // running, logged out, admin view on, player typing, or player assembling. The
                // next attempt comes 30 seconds later.
                if (!IsVisible || _ladeGerade || !CompanyClient.Angemeldet) return;
                // Mit Adminrechten: holt er sich die Ansicht neu, klappen
                // alle Betriebe ein und seine Schalter-Stellung ist dahin.
                if (_adminAn) return;
                if (TipptGerade()) return;
                if (StelltZusammen()) return;
                await LadenAsync();
            };
        }
        _auffrischen.Start();
    }

    private static Brush B(string schluessel) => (Brush)Application.Current.Resources[schluessel];

    /// <summary>
    /// The four badge makers differ only in which three resource brushes they pass along with the
    /// text.
    /// </summary>
    private static Plakette Ok(string t) => new(t, B("CoGruenGrund"), B("CoGruenRand"), B("CoGruen"));

    private static Plakette Warn(string t) => new(t, B("CoGelbGrund"), B("CoGelbRand"), B("CoGelb"));

    private static Plakette Aus(string t) => new(t, B("CoGrauGrund"), B("CoGrauRand"), B("CoGrau"));

    private static Plakette Live(string t) => new(t, B("CoOrangeGrund"), B("CoOrangeRand"), B("CoOrange"));

    /// <summary>Restwert der Wagen plus Gebiete und Höfe</summary>
    private static long Betriebsvermoegen(CompanyClient.Betrieb b, List<CompanyClient.Wagen> wagen,
        List<CompanyClient.Gebiet> gebiete)
    {
        var preise = b.Preise;
        // Without a price table the value is 0, even if the company has vehicles and areas.
        if (preise is null) return 0;
        long summe = 0;
        foreach (var w in wagen)
            summe += Restwert(preise, w.Zustand, w.Meter, w.Kaufcent);
        // Each area adds the area price, plus the depot price if it has a depot. With prices 500
        // and 300, two areas where one has a depot add 1300 to the vehicle residuals.
        foreach (var g in gebiete)
        {
            summe += preise.Gebiet;
            if (g.Hof) summe += preise.Hof;
        }
        return summe;
    }

    private static Kennzahl ZufriedenKachel(CompanyClient.Betrieb b)
    {
        // A negative satisfaction value means no value yet and is shown as a dash. The same rule
        // applies to punctuality and driving below.
        string wert = b.Zufrieden < 0 ? "–" : b.Zufrieden + " %";
        string unter = b.ZufriedenFahrten == 0 ? Sprache.T("noch keine Fahrt")
            : b.WerbungProzent > 0 ? Sprache.T("Fahrverhalten, Pünktlichkeit und +{0} % Werbung", b.WerbungProzent)
            : Sprache.T("aus Fahrverhalten und Pünktlichkeit");
        // With no positive bonus threshold, the tile has no tooltip and the extra element is
        // collapsed.
        if (b.BonusGrenze <= 0)
            return new Kennzahl(wert, Sprache.T("FAHRGASTZUFRIEDENHEIT"), unter, "", Visibility.Collapsed);

        string tipp = Sprache.T("ZUFRIEDENHEITSBONUS · {0}",
                b.ZufriedenFahrten == 0 ? Sprache.T("noch offen")
                : b.BonusReicht ? Sprache.T("läuft") : Sprache.T("fehlt noch"))
            + "\n\n"
            + Feld(Sprache.T("Pünktlichkeit"), b.ZufriedenPunkt < 0 ? "–" : b.ZufriedenPunkt + " %") + "\n"
            + Feld(Sprache.T("Fahrverhalten"), b.ZufriedenVerhalten < 0 ? "–" : b.ZufriedenVerhalten + " %") + "\n"
            + (b.WerbungProzent > 0 ? Feld(Sprache.T("Werbung"), "+" + b.WerbungProzent + " %") + "\n" : "")
            + Feld(Sprache.T("Grenze"), b.BonusGrenze + " %") + "\n"
            + Feld(Sprache.T("Diese Woche"), b.BonusWocheText.Length > 0 ? b.BonusWocheText : Geld(b.BonusWocheCent))
            + "\n\n"
            + Sprache.T("Ab einer Fahrgastzufriedenheit von {0} % überweist dir die Stadt am Sonntag um 23:59 Uhr eine Sonderzahlung von {1} % auf alle Fahreinnahmen der Woche.",
                b.BonusGrenze, b.BonusProzent);
        // The gap is the threshold minus the current value: threshold 80 and current 72 give 8
        // points. It is added only when at least one trip counted and the bonus is not reached.
        if (!b.BonusReicht && b.ZufriedenFahrten > 0)
            tipp += "\n" + Sprache.T("Dafür fehlen dir noch {0} Prozentpunkte.", b.BonusGrenze - b.Zufrieden);
        return new Kennzahl(wert, Sprache.T("FAHRGASTZUFRIEDENHEIT"), unter, tipp, Visibility.Visible);
    }

    private static Balken Messer(string label, long prozent, string einheit = " %")
    {
        // Only the bar widths use the clamped share; the label and the colour use the raw value.
        // 130 fills the bar but reads "130 %". 55 splits 0.55 to 0.45 and takes the middle colour,
        // since it is at least 40 but below 70.
        double anteil = Math.Clamp(prozent, 0L, 100L) / 100d;
        return new Balken(label, prozent + einheit,
            new GridLength(anteil, GridUnitType.Star),
            new GridLength(1d - anteil, GridUnitType.Star),
            prozent >= 70 ? B("Green") : prozent >= 40 ? B("CoGelb") : B("CoRot"));
    }

    /// <summary>
    /// Converts cents to euros with German grouping, e.g. 123456 becomes "1.234,56 €".
    /// </summary>
    private static string Geld(long cent) =>
        (cent / 100d).ToString("N2", CultureInfo.GetCultureInfo("de-DE")) + " €";

    /// <summary>Reine Tage bleiben wie sie sind, Zeitpunkte kommen als UTC</summary>
    private static string Zeitpunkt(string s, string form)
    {
        // Empty or unparsable input comes back unchanged. Without a 'T' the value counts as a
        // plain date and is not shifted. With a 'T' it is read as UTC and shown in local time, so
        // 22:30 UTC at UTC+2 becomes 00:30 on the next day.
        if (s.Length == 0) return s;
        bool nurTag = !s.Contains('T');
        var stil = nurTag ? DateTimeStyles.None
            : DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal;
        if (!DateTime.TryParse(s, CultureInfo.InvariantCulture, stil, out var zeit)) return s;
        return (nurTag ? zeit : zeit.ToLocalTime()).ToString(form);
    }

    /// <summary>Der genaue Zeitpunkt, wenn er zum Tag passt, sonst der Tag</summary>
    private static DateTime Ordnungszeit(string tag, string zeitpunkt)
    {
        // default marks that no exact time could be read.
        DateTime genau = default;
        if (zeitpunkt.Length > 0 && DateTime.TryParse(zeitpunkt, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var z))
            genau = z.ToLocalTime();
        if (tag.Length == 0) return genau;
        if (!DateTime.TryParse(tag, CultureInfo.InvariantCulture, DateTimeStyles.None, out var t))
            return genau;
        // The exact time is used only if its local date equals the given day; otherwise the day at
        // midnight is returned. If the day is missing or unparsable, the exact time (or default)
        // is returned.
        return genau != default && genau.Date == t.Date ? genau : t;
    }

    private static string DatumEinerFahrt(string tag, string zeitpunkt)
    {
        var zeit = Ordnungszeit(tag, zeitpunkt);
        // default means neither value parsed, so Datum falls back to showing the raw day string.
        if (zeit == default) return Datum(tag);
        // Midnight counts as date-only, so an exact time of 00:00 also shows without a time line.
        return zeit.TimeOfDay == TimeSpan.Zero
            ? zeit.ToString("dd.MM.yyyy")
            : zeit.ToString("dd.MM.yyyy\nHH:mm");
    }

    private static string Datum(string s) => Zeitpunkt(s, "dd.MM.yyyy");

    private static string DatumZeit(string s) => Zeitpunkt(s, "dd.MM.yyyy\nHH:mm");

    private static string Uhrzeit(string s) => Zeitpunkt(s, "HH:mm");

    /// <summary>
    /// Any unknown role code, including an empty one, is shown as driver.
    /// </summary>
    private static string RolleName(string r) => r switch
    {
        "inhaber" => Sprache.T("Inhaber"),
        "dispo" => Sprache.T("Disponent"),
        "leitstelle" => Sprache.T("Leitstelle"),
        "werkstatt" => Sprache.T("Werkstatt"),
        _ => Sprache.T("Fahrer")
    };

    /// <summary>
    /// Only exactly 1 takes the singular word; 0 and every other number take the plural.
    /// </summary>
    private static string Zahlwort(long n, string eins, string viele) =>
        n + " " + (n == 1 ? eins : viele);

    private static string Initialen(string name)
    {
        // Keeps only letters, digits and spaces. "Blue-Sky 42" becomes "BlueSky 42" and then "B4".
        // A single word gives its first two characters, and a name with no usable characters gives
        // "?".
        string rein = new string(name.Where(c => char.IsLetterOrDigit(c) || c == ' ').ToArray());
        var teile = rein.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (teile.Length == 0) return "?";
        if (teile.Length == 1)
            return teile[0].Substring(0, Math.Min(2, teile[0].Length)).ToUpperInvariant();
        return string.Concat(teile[0][0], teile[1][0]).ToUpperInvariant();
    }

    /// <summary>
    /// Returns an empty folder when nothing is selected or the selected item is not a map.
    /// </summary>
    private static string Gewaehlt(ComboBox feld) =>
        feld.SelectedItem is Karten.Karte karte ? karte.Ordner : "";

    /// <summary>Setzt die Karten nur neu, wenn sich die Liste geändert hat; die Wahl bleibt</summary>
    private static void Fuellen(ComboBox feld, List<Karten.Karte> karten)
    {
        // Rebinding is skipped when the folder names match in the same order (ignoring case) and
        // the field has a selection or the list is empty. This avoids resetting the player's
        // choice on every reload.
        if (feld.ItemsSource is IEnumerable<Karten.Karte> bisher
            && bisher.Select(x => x.Ordner).SequenceEqual(karten.Select(x => x.Ordner),
                StringComparer.OrdinalIgnoreCase)
            && (feld.SelectedIndex >= 0 || karten.Count == 0))
            return;

        var alt = feld.SelectedItem as Karten.Karte;
        string vorher = alt is not null ? alt.Ordner : "";
        feld.ItemsSource = karten;
        // Restores the previous folder if it is still listed; otherwise it selects the first
        // entry, or -1 when the list is empty.
        int idx = karten.FindIndex(x => string.Equals(x.Ordner, vorher, StringComparison.OrdinalIgnoreCase));
        feld.SelectedIndex = idx >= 0 ? idx : karten.Count > 0 ? 0 : -1;
    }

    private async Task LadenAsync()
    {
        // Ausgeloggt: fremde Betriebsdaten gehören nicht ins Sichtfenster,
        // sonst sieht ein leerer Launcher die letzte Aufstellung des Vorgängers.
        if (_stand is null || !CompanyClient.Angemeldet) Alles(Visibility.Collapsed);
        if (!CompanyClient.Angemeldet)
        {
            KartaKeinKonto.Visibility = Visibility.Visible;
            PhasenZeigen(null);
            return;
        }

        // While this flag is set, timer ticks skip their reload. The finally block clears it even
        // if a request throws.
        _ladeGerade = true;
        // Was der Server an Briefen gespeichert hat, gehört ins Postfach –
        // auch wenn die Antwort unten noch nicht angekommen ist.
        Inhalte.MeldenAsync();
        List<CompanyClient.Einladung> einladungen;
        try
        {
            _stand = await CompanyClient.StandAsync();
            _kasse = await CompanyClient.KasseAsync();
        }
        finally { _ladeGerade = false; }
        // Hides everything again after the answer, so only the section chosen below stays visible.
        Alles(Visibility.Collapsed);
        // When there is no state, the page shows only the message and stays otherwise empty.
        if (_stand is null)
        {
            Melden(Sprache.T("Der Server ist gerade nicht erreichbar."), false);
            return;
        }

        PhaseAdmin.Visibility = _stand.DarfAdmin
            ? Visibility.Visible : Visibility.Collapsed;
        // Verliert jemand das Adminrecht, gilt die Ansicht mit ihm
        if (!_stand.DarfAdmin) _adminAn = false;

        // Einladungen gelten für jeden Spieler, auch ohne Betrieb –
        // sonst sieht ein Spieler nie, dass er zugelassen wurde.
        einladungen = _stand.Einladungen ?? new List<CompanyClient.Einladung>();
        if (einladungen.Count > 0)
        {
            ListeEinladungen.ItemsSource = einladungen.Select(e =>
                new EinladungZeile(e.Betrieb, e.Name,
                    Sprache.T("Eingeladen von {0} als {1}", e.Von, RolleName(e.Rolle)))).ToList();
            KarteEinladungen.Visibility = Visibility.Visible;
        }

        // The order of precedence is mailbox, then admin view, then the company; each branch
        // returns once its view is built.
        if (_postfachAn)
        {
            PostfachAufbauen();
            return;
        }

        // Admin-Ansicht hat Vorrang vor der eigenen Betriebslage
        if (_adminAn)
        {
            await AdminZeigenAsync();
            return;
        }

        if (_stand.Betrieb is { } betrieb)
        {
            // "beantragt" shows the review step. "abgelehnt" reopens the founding form prefilled
            // with the old entries. Any other status, including an unknown one, shows the company
            // view.
            switch (betrieb.Status)
            {
                case "beantragt":
                    PhasenZeigen("pruefung");
                    AntragZeigen(betrieb);
                    break;

                case "abgelehnt":
                    PhasenZeigen("gruendung");
                    await GruendenZeigenAsync(betrieb);
                    break;

                default:
                    PhasenZeigen("betrieb");
                    BetriebZeigen(betrieb);
                    break;
            }
            return;
        }

        // A player with no company and no change permission sees only the access card.
        if (!_stand.DarfAendern)
        {
            PhasenZeigen(null);
            KarteZugang.Visibility = Visibility.Visible;
            return;
        }

        PhasenZeigen("gruendung");
        await GruendenZeigenAsync(null);
    }

    private void PhasenZeigen(string phase)
    {
        // null unchecks all three phase buttons. The admin button follows _adminAn on its own.
        PhaseGruendung.IsChecked = phase == "gruendung";
        PhaseGenehmigung.IsChecked = phase == "pruefung";
        PhaseBetrieb.IsChecked = phase == "betrieb";
        PhaseAdmin.IsChecked = _adminAn;
    }

    private async Task GruendenZeigenAsync(CompanyClient.Betrieb abgelehnt)
    {
        // The form is built before the company list is fetched, so it is visible while the list is
        // still loading.
        GruendungAufbauen(abgelehnt);
        _fremde = await CompanyClient.BetriebeAsync();
        FremdeZeigen();
    }

    /// <summary>Antragsformular mit den vier Schritten darunter</summary>
    private void GruendungAufbauen(CompanyClient.Betrieb abgelehnt)
    {
        // null means a fresh application: the fields are left as they are, so anything typed
        // earlier stays.
        if (abgelehnt is not null)
        {
            TxtAbgelehnt.Text = abgelehnt.Grund.Length > 0
                ? Sprache.T("Der Antrag \"{0}\" wurde abgelehnt: {1}", abgelehnt.Name, abgelehnt.Grund)
                : Sprache.T("Der Antrag \"{0}\" wurde abgelehnt.", abgelehnt.Name);
            TxtAbgelehnt.Visibility = Visibility.Visible;
            FeldName.Text = abgelehnt.Name;
            FeldKuerzel.Text = abgelehnt.Kuerzel;
            // The map is matched by folder ignoring case. If the rejected map is no longer listed,
            // the current selection stays.
            var idx = Karten.Liste().FindIndex(x => string.Equals(x.Ordner, abgelehnt.Karte,
                System.StringComparison.OrdinalIgnoreCase));
            if (idx >= 0) FeldKarte.SelectedIndex = idx;
            FeldBeschreibung.Text = abgelehnt.Beschreibung;
        }

        ListeSchritte.ItemsSource = new List<Schritt>
        {
            new("1", Sprache.T("Antrag stellen"),
                Sprache.T("Name, Kürzel und erstes Fahrtgebiet angeben. Die Gründung kostet 10.000 € von deinem Konto. Der Antrag geht an das Admin-Team.")),
            new("2", Sprache.T("Prüfung durch Admin"), Sprache.T("Das Team prüft Name, Gebiet und Spielerkonto.")),
            new("3", Sprache.T("Aktivierung"),
                Sprache.T("Nach der Genehmigung wird der Betrieb aktiviert und die Betriebsübersicht freigeschaltet.")),
            new("4", Sprache.T("Aufbauen"),
                Sprache.T("Betriebshof anlegen, Fahrzeuge kaufen, Mitspieler einladen und Dienstpläne zuweisen."))
        };

        TxtStartkapital.Text = Sprache.T("Die Gründung kostet 10.000 € von deinem Konto – bei Ablehnung gibt es sie zurück. Nach der Genehmigung wird ein Startkapital gutgeschrieben. Fahrtgebiete und Fahrzeuge werden daraus beschafft, weitere Mittel über Kredit.");
        AbschnittGruendung.Visibility = Visibility.Visible;
    }

    /// <summary>Betriebe ohne Mitgliedschaft unter dem Antrag</summary>
    private void FremdeZeigen()
    {
        TxtBetriebeZahl.Text = Sprache.T("{0} aktive Betriebe", _fremde.Count);
        // The badge shows "applied" first, then "recruiting", then "closed". The last argument is
        // true when the player has applied (so they can withdraw) or when the company is
        // recruiting.
        ListeFremde.ItemsSource = _fremde.Select(f => new FremdZeile(
            f.Id,
            f.Kuerzel.Length > 0 ? f.Kuerzel : "–",
            f.Name,
            f.Beschreibung.Length > 0 ? f.Beschreibung
                : f.Karten.Length > 0 ? f.Karten : Sprache.T("noch ohne Fahrtgebiet"),
            Sprache.T("{0} Mitglieder · {1} Fahrzeuge", f.Mitglieder, f.Fahrzeuge),
            f.Beworben ? Warn(Sprache.T("beworben")) : f.Werbend ? Ok(Sprache.T("sucht Leute")) : Aus(Sprache.T("geschlossen")),
            f.Beworben ? Sprache.T("Zurückziehen") : Sprache.T("Bewerben"),
            f.Beworben || f.Werbend)).ToList();
    }
}
