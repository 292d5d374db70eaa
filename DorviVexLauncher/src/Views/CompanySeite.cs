/*
 * Holds the status, lookup and display helpers for the company page. Small badge functions turn
 * orders and wagons into one-word states. A lookup chain maps a wagon's bus folder and file onto
 * installed buses, falling back to twin paths from Bridge and then to a replacement of the same
 * articulated or solo type. The chosen wagon is written to a JSON file for the client. Form,
 * market and workshop methods fill controls from a Betrieb or a loaded Werkstatt, and the market
 * also builds the day's used-vehicle offers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using JalbeRo;
using DorviVex.Launcher.Services;
using static DorviVex.Launcher.Services.Busse;
using static DorviVex.Launcher.Services.CompanyClient;
using static DorviVex.Launcher.Services.Karten;
using DorviVex.Launcher.Views;

namespace DorviVex.Launcher.Views;

public partial class CompanySeite
{
    private static Plakette DienstHeute(List<Auftrag> heute, string name)
    {
        // Only the first order whose driver matches the name, ignoring case, decides the badge;
        // later orders for the same driver are ignored.
        var einer = heute.FirstOrDefault(x => string.Equals(x.Fahrer, name, StringComparison.OrdinalIgnoreCase));
        if (einer == null) return Aus(Sprache.T("frei"));
        // Any status other than "gefahren" counts as currently on duty.
        return einer.Status == "gefahren" ? Ok(Sprache.T("gefahren")) : Live(Sprache.T("im Dienst"));
    }

    /// <summary>Ein Wagen mit Restzeit in werkstatt_bis ist NICHT einsatzfaehig, egal was der Zustand sagt.</summary>
    private static bool InWerkstatt(Wagen w)
    {
        // An unparseable or empty date counts as not in the workshop, and so does a date already
        // in the past after conversion to UTC.
        return DateTime.TryParse(w.WerkstattBis, out var bis) && bis.ToUniversalTime() > DateTime.UtcNow;
    }

    /// <summary>
    /// A wagon counts as in use as soon as Einsatz is non-empty.
    /// </summary>
    private static bool ImEinsatz(Wagen w) => w.Einsatz.Length > 0;

    /// <summary>
    /// A null HofLage is treated as empty, and the suffix check is case-sensitive.
    /// </summary>
    private static bool AmWerkstattPlatz(Wagen w) =>
        (w.HofLage ?? "").EndsWith(";werkstatt", StringComparison.Ordinal);

    /// <summary>Was auf diesem Wagen gerade los ist, in einem Wort.</summary>
    private static Plakette WagenPlakette(Wagen w)
    {
        // The checks run in priority order and the first match wins: an active assignment beats
        // the workshop, and both beat the condition checks. For example, Zustand 30 with Tank 50
        // gives "Pflege nötig", while Zustand 20 gives "abgestellt" whatever the tank level.
        if (ImEinsatz(w)) return Live(Sprache.T("im Einsatz"));
        if (InWerkstatt(w)) return Warn(Sprache.T("Werkstatt"));
        if (w.Zustand < 25) return Aus(Sprache.T("abgestellt"));
        if (w.Zustand < 35 || w.Tank < 10) return Warn(Sprache.T("Pflege nötig"));
        if (w.InspektionFaellig) return Warn(Sprache.T("Inspektion fällig"));
        return Ok(Sprache.T("einsatzbereit"));
    }

    private void DienstFormularEinstellen(bool eigener, Betrieb b)
    {
        // The company's own day is parsed strictly as yyyy-MM-dd; a missing or malformed value
        // falls back to the local date.
        var heute = DateTime.TryParseExact(b.Heute ?? "", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)
            ? d : DateTime.Today;
        // Own shifts offer only that one day. Planned shifts offer 14 days starting from the local
        // date, each labelled with a German weekday and date.
        var tage = (eigener ? new[] { heute } : Enumerable.Range(0, 14).Select(i => DateTime.Today.AddDays(i))).Select(d => new Diensttag(d,
            d.ToString("ddd, dd.MM.yyyy", System.Globalization.CultureInfo.GetCultureInfo("de-DE")))).ToList();
        // Nur bauen, wenn sich der Inhalt aendert.
        if (FeldTag.ItemsSource is not IEnumerable<Diensttag> vorher
            || !vorher.Select(x => x.Datum.Date).SequenceEqual(tage.Select(x => x.Datum.Date)))
        {
            // The previously selected date is kept so that the same day is selected again after
            // the list is rebuilt. If that day is no longer offered, FindIndex returns -1 and
            // Math.Max turns it into index 0.
            var tagVorher = (FeldTag.SelectedItem as Diensttag)?.Datum.Date;
            FeldTag.ItemsSource = tage;
            FeldTag.SelectedIndex = Math.Max(0, tagVorher is { } tv ? tage.FindIndex(x => x.Datum.Date == tv) : -1);
        }
        // Day and driver are fixed for an own shift, so both pickers are disabled in that mode.
        FeldTag.IsEnabled = !eigener;
        FeldDienstFahrer.IsEnabled = !eigener;
        TxtDienstAnlegenKopf.Text = eigener ? Sprache.T("EIGENEN DIENST ANLEGEN · HEUTE") : Sprache.T("DIENST PLANEN");
        KnopfPlanSpeichern.Content = eigener ? Sprache.T("Eigenen Dienst speichern") : Sprache.T("Dienst speichern");
        // If the company reports no positive percentage, the hint shows 10 %.
        TxtDienstEigen.Text = eigener
            ? Sprache.T("Für dich selbst und nur für heute ({0}). Dienste, die die Disposition für dich plant, bringen dem Betrieb {1} % mehr Betriebspunkte.", heute.ToString("ddd, dd.MM.", System.Globalization.CultureInfo.GetCultureInfo("de-DE")),
                b.DisponiertProzent > 0 ? b.DisponiertProzent : 10)
            : "";
        TxtDienstEigen.Visibility = eigener ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// An assigned order shows "heute" only when its Tag string equals today's local date in
    /// yyyy-MM-dd form. Every status that is not listed shows as "offen".
    /// </summary>
    private static Plakette DienstPlakette(Auftrag a) => a.Status switch
    {
        "gefahren" => Ok(Sprache.T("gefahren")),
        "zugewiesen" when a.Tag == DateTime.Today.ToString("yyyy-MM-dd") => Live(Sprache.T("heute")),
        "zugewiesen" => Aus(Sprache.T("geplant")),
        _ => Warn(Sprache.T("offen")),
    };

    internal static string KarteKlar(string ordner)
    {
        // Returns the map's display name, or the folder name itself when the map is unknown or its
        // display name is empty.
        var k = Karten.Liste().FirstOrDefault(x => string.Equals(x.Ordner, ordner, StringComparison.OrdinalIgnoreCase));
        return k == null || k.Anzeige.Length == 0 ? ordner : k.Anzeige;
    }

    private static string BusName(string ordner, string datei = "")
    {
        // Without a file name, BusVon skips the file match and returns the first bus in the
        // folder.
        var b = BusVon(ordner, datei);
        return b == null ? ordner : b.Anzeige;
    }

    internal static List<Bus> BusseImOrdner(string ordner)
    {
        // An empty folder name yields an empty list without any lookup.
        if (ordner.Length == 0) return [];
        var alle = Busse.Liste();
        var eigene = alle.Where(b => string.Equals(b.Ordner, ordner, StringComparison.OrdinalIgnoreCase)).ToList();
        if (eigene.Count > 0) return eigene;
        // When no installed bus uses the folder, each twin path is tried in turn. Only the
        // second-to-last path segment, the folder, is compared, and the first folder that has
        // buses wins.
        foreach (var pfad in Bridge.Zwillingspfade("vehicles\\" + ordner + "\\x.bus"))
        {
            var teile = pfad.Split('\\');
            if (teile.Length < 3) continue;
            var andere = teile[teile.Length - 2];
            var passend = alle.Where(b => string.Equals(b.Ordner, andere, StringComparison.OrdinalIgnoreCase)).ToList();
            if (passend.Count > 0) return passend;
        }
        // Reached only when nothing matched, so this is the empty list.
        return eigene;
    }

    internal static Bus? BusVon(string ordner, string datei)
    {
        var alle = Busse.Liste();
        // Lookup order: exact folder and file, then the same file under each twin path, then any
        // bus in the original folder.
        if (datei.Length > 0)
        {
            var auftrag = alle.FirstOrDefault(x =>
                string.Equals(x.Ordner, ordner, StringComparison.OrdinalIgnoreCase)
                && string.Equals(x.Datei, datei, StringComparison.OrdinalIgnoreCase));
            if (auftrag != null) return auftrag;
            foreach (var pfad in Bridge.Zwillingspfade("vehicles\\" + ordner + "\\" + datei))
            {
                var t = pfad.Split('\\');
                if (t.Length < 3) continue;
                var gefunden = alle.FirstOrDefault(x =>
                    string.Equals(x.Ordner, t[t.Length - 2], StringComparison.OrdinalIgnoreCase)
                    && string.Equals(x.Datei, t[t.Length - 1], StringComparison.OrdinalIgnoreCase));
                if (gefunden != null) return gefunden;
            }
        }
        return alle.FirstOrDefault(b => string.Equals(b.Ordner, ordner, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Was im Dienst gestartet wird: der Wagen selbst, oder wenn OMSI ihn nicht kennt ein
    /// gleichartiger.</summary>
    internal static WagenBusse BusseFuerWagen(Wagen wagen)
    {
        // A null wagon yields an empty result that is not marked as a replacement.
        if (wagen == null) return new WagenBusse([], false);
        var eigener = wagen.Busdatei.Length > 0
            ? BusVon(wagen.Busordner, wagen.Busdatei)
            : null;
        // A known file pins the wagon to that single bus. Otherwise every bus in its folder, or in
        // a twin folder, is offered.
        var busse = eigener != null ? new List<Bus> { eigener } : BusseImOrdner(wagen.Busordner);
        if (busse.Count > 0) return new WagenBusse(busse, false);
        var ersatz = Busse.Ersatz(wagen.Gelenk);
        Protokoll.Schreiben($"Dienst laden: Wagen {wagen.Nummer} ({wagen.Busordner}\\{wagen.Busdatei}) ist nicht installiert - "
            + (ersatz != null ? $"Ersatz {ersatz.Ordner}\\{ersatz.Datei}" : $"kein {(wagen.Gelenk ? "Gelenkbus" : "Solobus")} als Ersatz installiert"));
        return ersatz != null ? new WagenBusse([ersatz], true) : new WagenBusse([], false);
    }

    /// <summary>Wagen und Tankstand fuer den Client im Benutzerordner ablegen.</summary>
    internal static void DienstwagenAblegen(Wagen wagen, Bus bus, string umlauf)
    {
        try
        {
            // The file goes under the user's roaming AppData in JalbeRo, and each write
            // replaces the previous shift wagon. The time is stored in UTC round-trip ("o")
            // format.
            var pfad = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "JalbeRo", "dienst-wagen.json");
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(pfad)!);
            System.IO.File.WriteAllText(pfad, System.Text.Json.JsonSerializer.Serialize(
                new { wagennummer = wagen.Nummer, ordner = bus.Ordner, datei = bus.Datei, meter = wagen.Meter,
                      tank = wagen.Tank, sauber = wagen.Sauber, umlauf, gesetzt = DateTime.UtcNow.ToString("o") }));
        }
        catch (Exception ex)
        {
            // Write failures are only logged, so loading the shift continues without the file.
            Protokoll.Schreiben("Dienst laden: Wagen fuer den Client nicht abgelegt - " + ex.Message);
        }
    }

    internal static string ErsatzHinweis(Wagen wagen, Bus ersatz) =>
        Sprache.T("Wagen {0} ({1}) ist in OMSI nicht installiert – du fährst den Dienst mit {2}.", wagen.Nummer, wagen.Busordner, ersatz.Anzeige);

    internal static string KeinErsatzText(Wagen wagen) => wagen.Gelenk
        ? Sprache.T("Wagen {0} ({1}) ist in OMSI nicht installiert, und es ist auch kein anderer Gelenkbus installiert, der einspringen könnte. Installiere den Bus oder lass dir einen anderen Wagen einteilen.",
            wagen.Nummer, wagen.Busordner)
        : Sprache.T("Wagen {0} ({1}) ist in OMSI nicht installiert, und es ist auch kein anderer Solobus installiert, der einspringen könnte. Installiere den Bus oder lass dir einen anderen Wagen einteilen.",
            wagen.Nummer, wagen.Busordner);

    /// <summary>Der Markt verkauft, was in OMSI installiert ist.</summary>
    private void MarktZeigen(Betrieb b)
    {
        // A company without areas gets an empty map list.
        var gebiete = b.Gebiete ?? [];
        var gebietKarten = new HashSet<string>(gebiete.Select(g => g.Karte), StringComparer.OrdinalIgnoreCase);
        Fuellen(FeldWagenKarte, Karten.Liste().Where(k => gebietKarten.Contains(k.Ordner)).ToList());
        var hersteller = FeldHersteller.SelectedItem as string ?? "";
        var busse = Busse.Liste();
        // An empty manufacturer selection shows all installed buses.
        var schnitt = busse.Where(b => hersteller.Length == 0
            || string.Equals(b.Hersteller, hersteller, StringComparison.OrdinalIgnoreCase)).ToList();
        ListeMarkt.ItemsSource = schnitt.Select(b => MarktZeileZu(b)).ToList();
        // Used-vehicle offers appear only for the owner, only if buses are installed and only if
        // the daily count is positive. The panel is hidden in every other case.
        if (string.Equals(b.Inhaber, _stand?.Nutzer ?? "", StringComparison.OrdinalIgnoreCase) && busse.Count > 0 && (b.Preise?.GebrauchteJeTag ?? 0) > 0)
        {
            var tag = Gebrauchtwagen.Tag(DateTime.UtcNow);
            // All installed buses are ordered by a ranking keyed on company id, day and bus, and
            // the first three become today's offers.
            var heute = busse.OrderBy(g => Gebrauchtwagen.Reihung(b.Id, tag, g.Ordner, g.Datei)).Take(3).ToList();
            ListeTagesangebote.ItemsSource = heute.Select(g => GebrauchtZeileZu(b, tag, g)).ToList();
            PanelGebraucht.Visibility = Visibility.Visible;
        }
        else PanelGebraucht.Visibility = Visibility.Collapsed;
        // The count compares the filtered buses with all installed buses, while the button always
        // shows the full total.
        TxtMarktZahl.Text = Sprache.T("{0} von {1} installierten Bussen", schnitt.Count, busse.Count);
        KnopfMarkt.Content = Sprache.T("Fahrzeuge kaufen · {0} installierte Busse", busse.Count);
    }

    private void SchadenFormularUmschalten(object sender, RoutedEventArgs e)
    {
        // An unset (null) check state hides the form, just like an unchecked one.
        KoerperSchadenMelden.Visibility = KnopfSchadenMelden.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The first value of each pair is the stored urgency key and the second is the translated
    /// label shown to the user.
    /// </summary>
    private static (string Datei, string Text)[] Dringlichkeiten() =>
    [
        ("gering", Sprache.T("gering · kann warten")),
        ("mittel", Sprache.T("mittel · beim nächsten Hofaufenthalt")),
        ("hoch", Sprache.T("hoch · Fahrzeug stilllegen")),
    ];

    private async Task WerkstattLadenAsync()
    {
        Werkstatt? w = await CompanyClient.WerkstattAsync();
        // If no workshop data arrives, the current view is left unchanged.
        if (w == null) return;
        WerkstattZeigen(w);
    }
}
