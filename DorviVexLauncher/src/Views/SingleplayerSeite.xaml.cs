/*
 * Builds the singleplayer page, where the player picks a map, a duty roster (Umlauf) from the
 * unlocked timetables, a trip, a vehicle and a depot, and starts the game through OmsiStart or
 * OpenOmsiStart. LadenAsync first fills the lists with every line counted as open. It then fetches
 * the skill-tree state, and BaumNachzug stores it and reports when UmlaeufeLesen must reread the
 * rosters. Selection changes cascade: the map combo rereads rosters and depots, the roster combo
 * fills the trips, and the bus combo refreshes the star and the depots. Rank, daily goal, profile
 * and fund replies only update text fields. The static _gefahren set hides shifts already started
 * from the extra-shift list for the rest of the process.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using DorviVex.Launcher.Services;

namespace DorviVex.Launcher.Views;

/// <summary>
/// Der Singleplayer-Reiter: Karte, Dienst (Umlauf) und Fahrt wählen, Fahrzeug und Betriebshof dazu,
/// und OMSI damit starten. Daneben die Extraschichten des Tages, der Skilltree (welche Karten und
/// Linien offen sind), Rang, Tagesziel und das Einzahlen in die Betriebskasse.
/// </summary>
public partial class SingleplayerSeite : UserControl
{
    /// <summary>
    /// _karten, _umlaeufe and _busse run parallel to the items of CmbKarte, CmbUmlauf and CmbBus,
    /// and a combo index is used directly as a list index, so each list must be replaced together
    /// with its combo's ItemsSource.
    /// </summary>
    private List<Karten.Karte> _karten = new();
    /// <summary>
    /// Ttl is the timetable file a roster came from (p.Datei in UmlaeufeLesen); it is passed on to
    /// Chrono and to Fahrtwahl when starting.
    /// </summary>
    private List<(string Ttl, Fahrplaene.Umlauf Umlauf)> _umlaeufe = new();
    private List<Busse.Bus> _busse = new();
    /// <summary>
    /// Null until the server state arrives; while it is null, OffeneLinien treats every timetable
    /// as open and the extra-shift filter keeps every map.
    /// </summary>
    private Freischaltungen.Stand? _freischaltung;
    private List<Karten.Karte> _baumKarten = new();
    /// <summary>
    /// Timetables per map folder, keyed case-insensitively; used to map a timetable file to its
    /// display name and to draw the tree.
    /// </summary>
    private Dictionary<string, List<Fahrplaene.Fahrplan>> _linien = new();
    /// <summary>Die offenen Karten beim letzten Nachzug; ändern sie sich, wird die Umlaufliste neu gelesen.</summary>
    private string _offenGelesen = "";
    private Rang.Stand? _rang;
    /// <summary>
    /// The player's own balance in cents, set from the fund reply in EinzahlenZeigen and passed on
    /// to PersoenlichZeigen.
    /// </summary>
    private long _kasse;
    private bool _angemeldet;

    /// <summary>Heute in dieser Sitzung begonnene Schichten (Fahrtenmappe.Schluessel).</summary>
    private static readonly HashSet<string> _gefahren = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Wörter eines Kartennamens, die nichts über den Ort sagen.</summary>
    private static readonly HashSet<string> _keinOrt = new(StringComparer.OrdinalIgnoreCase) { "PATREON" };

    public SingleplayerSeite()
    {
        InitializeComponent();
        // Loading runs each time the page enters the tree, and IsLoaded is already true then, so
        // the first map selection in Fuellen reaches KarteGewechselt.
        Loaded += async (_, _) => await LadenAsync();
    }

    // ---------------- Regeln ----------------

    private static string HofSchluessel(string karte, string busordner) => "single_hof_" + karte + "_" + busordner;

    /// <summary>Der zuletzt für diese Karte und diesen Bus gewählte Betriebshof, sonst leer.</summary>
    public static string HofGemerkt(string karte, string busordner) => JalbeRo.Settings.Get(HofSchluessel(karte, busordner), "");

    /// <summary>
    /// Saved under the key from HofSchluessel, so the choice is kept per map folder and bus folder;
    /// HofGemerkt reads it back with an empty default.
    /// </summary>
    public static void HofMerken(string karte, string busOrdner, string hof) =>
        JalbeRo.Settings.Save(new Dictionary<string, string> { [HofSchluessel(karte, busOrdner)] = hof });

    /// <summary>Ortswörter: nur Buchstaben, mindestens drei, ohne Zusätze wie PATREON.</summary>
    private static IEnumerable<string> Ortswoerter(string name) =>
        Regex.Split(name ?? "", @"[^\p{L}]+").Where(w => w.Length >= 3 && !_keinOrt.Contains(w));

    /// <summary>Ein Betriebshof passt zur Karte, wenn beide ein Ortswort teilen ("Bremen 2026" zu "HB_2027_Bremen-Nord").</summary>
    public static bool PasstZurKarte(string hofName, string karte)
    {
        // Ortswoerter splits on every run of non-letters, so digits, underscores and hyphens all
        // separate words: "HB_2027_Bremen-Nord" gives HB, Bremen and Nord, and HB drops out for
        // being shorter than three letters.
        var orte = new HashSet<string>(Ortswoerter(karte), StringComparer.OrdinalIgnoreCase);
        // Case is ignored on both sides; a depot name without a word of three or more letters
        // never matches.
        return Ortswoerter(hofName).Any(orte.Contains);
    }

    /// <summary>Ein Betrag aus dem Feld in Cent, -1 wenn er sich nicht lesen lässt. Der letzte Trenner
    /// entscheidet: ein oder zwei Ziffern dahinter sind Cent, drei sind Tausender.</summary>
    public static long BetragInCent(string text)
    {
        // Whitespace and euro signs are dropped first, so "1 234,50 €" is read as "1234,50".
        var t = new string((text ?? "").Where(c => !char.IsWhiteSpace(c) && c != '€').ToArray());
        // Empty input and any character other than digits, dot and comma give -1, so a minus sign
        // rejects negative amounts.
        if (t.Length == 0 || t.Any(c => !char.IsDigit(c) && c != '.' && c != ',')) return -1;
        // Only the last dot or comma is judged; all earlier ones are treated as thousands
        // separators and removed below.
        int trenner = t.LastIndexOfAny(new[] { '.', ',' });
        string euro = t, cent = "";
        // One or two digits after it are cents: "1.234,5" splits into euro "1.234" and cent "5",
        // which is padded to "50".
        if (trenner >= 0 && t.Length - trenner - 1 is 1 or 2)
        {
            euro = t.Substring(0, trenner);
            cent = t.Substring(trenner + 1).PadRight(2, '0');
        }
        else if (trenner >= 0 && t.Length - trenner - 1 != 3) return -1;
        euro = euro.Replace(".", "").Replace(",", "");
        // An empty euro part counts as zero, so ",5" gives 50 cents; a value too large for long
        // gives -1. Traced: "1.234,5" becomes 1234 * 100 + 50 = 123450.
        if (!long.TryParse(euro.Length == 0 ? "0" : euro, NumberStyles.None, CultureInfo.InvariantCulture, out var e)) return -1;
        return e * 100 + (cent.Length > 0 ? long.Parse(cent, CultureInfo.InvariantCulture) : 0);
    }

    /// <summary>Die Schichten ohne die schon gefahrenen; eine Schicht ohne Karte zählt zur gewählten.</summary>
    public static List<Extraschichten.Schicht> OhneGefahrene(List<Extraschichten.Schicht> schichten, string karte, HashSet<string> gefahren) =>
        schichten.Where(s => !gefahren.Contains(JalbeRo.Fahrtenmappe.Schluessel(s.Karte.Length > 0 ? s.Karte : karte, s.Umlauf, s.Eintrag))).ToList();

    /// <summary>Die Fahrpläne, die der Skilltree auf der Karte offen hat; ohne Stand alle.</summary>
    private List<string> OffeneLinien(string karte, List<string> dateien)
    {
        // Without skill-tree state nothing is filtered, and a copy is returned so the caller never
        // shares the input list.
        if (_freischaltung == null) return dateien.ToList();
        var plaene = _linien.TryGetValue(karte, out var l) ? l : new List<Fahrplaene.Fahrplan>();
        return dateien.Where(d =>
        {
            // A file counts as open if the tree opens it under its file name with underscores as
            // spaces ("Linie_12" becomes "Linie 12") or under the name its timetable carries; a
            // file missing from _linien falls back to the file name for both checks.
            string name = Path.GetFileNameWithoutExtension(d).Replace('_', ' ');
            string plan = plaene.FirstOrDefault(p => string.Equals(p.Datei, d, StringComparison.OrdinalIgnoreCase))?.Name ?? name;
            return _freischaltung.LinieOffen(karte, name) || _freischaltung.LinieOffen(karte, plan);
        }).ToList();
    }

    /// <summary>Merkt den Skilltree; true, wenn seither andere Karten offen sind und die Umlaufliste neu zu lesen ist.</summary>
    private bool BaumNachzug(Freischaltungen.Stand stand, List<Karten.Karte> karten, Dictionary<string, List<Fahrplaene.Fahrplan>> linien)
    {
        _freischaltung = stand;
        _baumKarten = karten;
        _linien = linien;
        // A fingerprint of the open maps and the open map/line pairs, each sorted
        // case-insensitively, so the same state in a different order gives the same string.
        string offen = string.Join("|", (stand.Karten ?? new()).OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
            + "#" + string.Join("|", (stand.Linien ?? new()).Select(x => x.Karte + "/" + x.Linie).OrderBy(k => k, StringComparer.OrdinalIgnoreCase));
        // A reread is requested only when the fingerprint changed and at least one map is open;
        // the fingerprint is stored either way, so a state with no open maps still becomes the
        // baseline for the next comparison.
        bool neu = offen != _offenGelesen && (stand.Karten ?? new()).Count > 0;
        _offenGelesen = offen;
        // The tree is redrawn on every call, even when the rosters need no reread.
        BaumZeigen();
        return neu;
    }

    /// <summary>Der Einsetzpunkt für die gewählte Fahrt des gewählten Dienstes: nach ihrer Starthaltestelle, sonst keiner.</summary>
    private Einstiege.Einstieg? Einstieg(List<Einstiege.Einstieg> punkte, string karte, int eintrag)
    {
        // The trips come from the currently selected roster, not from a parameter, so this relies
        // on CmbUmlauf and _umlaeufe matching; an out-of-range roster or trip gives no entry
        // point.
        if (CmbUmlauf.SelectedIndex < 0 || CmbUmlauf.SelectedIndex >= _umlaeufe.Count) return null;
        var fahrten = _umlaeufe[CmbUmlauf.SelectedIndex].Umlauf.Einzelfahrten;
        if (eintrag < 0 || eintrag >= fahrten.Count) return null;
        // The trip's start number and start name are handed to Einstiege.Vorschlag to choose among
        // punkte for this map.
        return Einstiege.Vorschlag(punkte, karte, fahrten[eintrag].StartNr, fahrten[eintrag].Start);
    }

    /// <summary>
    /// True only when a rank state exists with a next star and both Reicht and StufeReicht set; a
    /// null _rang gives false.
    /// </summary>
    private bool FortbildungMoeglich => _rang is { NaechsterStern: > 0, Reicht: true, StufeReicht: true };

    // ---------------- Laden und Füllen ----------------

    /// <summary>Liest Karten, Fahrzeuge, Skilltree, Rang und Tagesziel.</summary>
    private async Task LadenAsync()
    {
        // Any failure ends loading at that step and is only logged; whatever was already shown
        // stays.
        try
        {
            // Map and vehicle scans run off the UI thread, and the awaits return to it, so the
            // controls below are set on the dispatcher.
            var karten = await Task.Run(Karten.Liste);
            var busse = await Task.Run(Busse.Liste);
            // First fill: no rosters yet, the current balance and login state; selecting the first
            // map then reads rosters with every line counted as open.
            Fuellen(karten, new(), busse, _kasse, Freischaltungen.Angemeldet);
            var (stand, _) = await Freischaltungen.StandMitLageAsync();
            if (stand != null)
            {
                // Every map's timetables are read in one background pass, keyed case-insensitively
                // by map folder, for the tree and for OffeneLinien.
                var linien = await Task.Run(() => karten.ToDictionary(k => k.Ordner, k => Fahrplaene.Liste(k.Ordner), StringComparer.OrdinalIgnoreCase));
                // The rosters are reread, now filtered by the tree, only when BaumNachzug reports
                // a changed set of open maps or lines.
                if (BaumNachzug(stand, karten, linien)) UmlaeufeLesen();
            }
            var (rang, _) = await Rang.StandMitLageAsync();
            if (rang != null) RangZeigen(rang);
            if (await CompanyClient.TagesZielAsync() is { } ziel) ZielZeigen(ziel);
            // The fund block is shown only for a positive Betrieb number; its KasseCent becomes
            // _kasse, which the profile line below receives.
            if (await CompanyClient.KasseAsync() is { Betrieb: > 0 } kasse)
                EinzahlenZeigen((int)kasse.Betrieb, kasse.BetriebName, kasse.KasseCent, kasse.BetriebKasse);
            if (await CompanyClient.ProfilAsync() is { } profil) PersoenlichZeigen(profil, _kasse);
        }
        catch (Exception ex) { Protokoll.Fehler("Singleplayer laden", ex); }
    }

    private void Fuellen(List<Karten.Karte> karten, List<(string Ttl, Fahrplaene.Umlauf Umlauf)> umlaeufe, List<Busse.Bus> busse, long kasse, bool angemeldet)
    {
        _karten = karten;
        _busse = busse;
        _kasse = kasse;
        _angemeldet = angemeldet;
        UmlaeufeSetzen(umlaeufe);
        // Sorts favourites first and selects the first bus, which also updates the star.
        BusseZeigen(null);
        // Die Kartenwahl zuletzt: im geladenen Zustand liest sie die Umläufe der Karte.
        CmbKarte.ItemsSource = karten.Select(k => k.Anzeige).ToList();
        // With no maps nothing is selected and Karte stays empty, so UmlaeufeLesen and
        // StartGeklickt do nothing.
        if (karten.Count > 0) CmbKarte.SelectedIndex = 0;
    }

    /// <summary>
    /// The folder of the selected map, or empty when none is selected; all per-map lookups and the
    /// start use this folder, not the display text.
    /// </summary>
    private string Karte => CmbKarte.SelectedIndex >= 0 && CmbKarte.SelectedIndex < _karten.Count ? _karten[CmbKarte.SelectedIndex].Ordner : "";

    /// <summary>Die Umläufe der offenen Fahrpläne der gewählten Karte.</summary>
    private void UmlaeufeLesen()
    {
        string karte = Karte;
        if (karte.Length == 0) return;
        var plaene = Fahrplaene.Liste(karte);
        // Only files let through by OffeneLinien yield rosters, and each roster keeps its file
        // name as Ttl.
        var offen = new HashSet<string>(OffeneLinien(karte, plaene.Select(p => p.Datei).ToList()), StringComparer.OrdinalIgnoreCase);
        UmlaeufeSetzen(plaene.Where(p => offen.Contains(p.Datei))
            .SelectMany(p => Fahrplaene.Umlaeufe(karte, p.Datei, p.Chrono).Select(u => (p.Datei, u))).ToList());
        // Extra shifts draw on every map not known to be closed (all maps while _freischaltung is
        // null) and on all of that map's timetables, not only the open lines, for today's date.
        var schichten = Extraschichten.FuerMehrere(_karten.Where(k => _freischaltung?.KarteOffen(k.Ordner) != false)
            .Select(k => (k.Ordner, (IEnumerable<(string, Fahrplaene.Umlauf)>)Fahrplaene.Liste(k.Ordner)
                .SelectMany(p => Fahrplaene.Umlaeufe(k.Ordner, p.Datei, p.Chrono).Select(u => (p.Datei, u))).ToList())), DateTime.Today);
        // Shifts already started in this process are removed, and each remaining one is shown as
        // start–end, line, destination and map.
        ListeExtra.ItemsSource = OhneGefahrene(schichten, karte, _gefahren)
            .Select(s => s.Von + "–" + s.Bis + "  " + Sprache.T("Linie {0}", s.Linie) + "  " + s.Ziel + "  ·  " + s.Karte).ToList();
    }

    private void UmlaeufeSetzen(List<(string Ttl, Fahrplaene.Umlauf Umlauf)> umlaeufe)
    {
        _umlaeufe = umlaeufe;
        // Selecting the first roster fires UmlaufGewechselt, which fills the trip combo; an empty
        // list leaves no selection and no trips.
        CmbUmlauf.ItemsSource = umlaeufe.Select(u => u.Umlauf.ToString()).ToList();
        CmbUmlauf.SelectedIndex = umlaeufe.Count > 0 ? 0 : -1;
    }

    private void BusseZeigen(Busse.Bus? gewaehlt)
    {
        // Favourites are resorted on every call and _busse is replaced, so the combo index and
        // _busse stay aligned.
        _busse = Lieblingsbusse.Sortiert(_busse);
        CmbBus.ItemsSource = _busse.Select(Lieblingsbusse.Beschriftung).ToList();
        // A given bus is reselected at its new position, or at -1 (no selection) if it is not in
        // the list; without one, the first bus is chosen.
        CmbBus.SelectedIndex = gewaehlt != null ? _busse.IndexOf(gewaehlt) : _busse.Count > 0 ? 0 : -1;
        SternZeigen();
    }

    private Busse.Bus? Bus => CmbBus.SelectedIndex >= 0 && CmbBus.SelectedIndex < _busse.Count ? _busse[CmbBus.SelectedIndex] : null;

    private void SternZeigen() => KnopfStern.Content = Lieblingsbusse.Ist(Bus) ? "★" : "☆";

    private void HoefeZeigen()
    {
        var bus = Bus;
        string omsi;
        // If the game folder lookup throws, the empty path leads to an empty depot list.
        try { omsi = JalbeRo.PluginInstaller.FindOmsiDir(); } catch { omsi = ""; }
        // Depots are read from the selected bus's folder under Vehicles; with no bus or no game
        // folder there are none.
        var hoefe = bus == null || omsi.Length == 0 ? new List<string>() : JalbeRo.Hofdatei.ImBusordner(Path.Combine(omsi, "Vehicles", bus.Ordner)).Select(h => h.Name).ToList();
        CmbHof.ItemsSource = hoefe;
        string gemerkt = bus == null ? "" : HofGemerkt(Karte, bus.Ordner);
        var passend = hoefe.Where(h => PasstZurKarte(h, Karte)).ToList();
        // Choice order: the depot remembered for this map and bus, then the single depot sharing a
        // place word with the map, then the first depot. Two or more matches fall through to the
        // first, and an empty list selects nothing.
        CmbHof.SelectedItem = hoefe.Contains(gemerkt) ? gemerkt : passend.Count == 1 ? passend[0] : hoefe.FirstOrDefault();
    }

    private void BaumZeigen()
    {
        // Without server state, the empty state Freischaltungen.Leer is drawn.
        var s = _freischaltung ?? Freischaltungen.Leer;
        TxtBaumKopf.Text = Sprache.T("Stufe {0} · {1} von {2} Karten offen · nächster Platz ab Stufe {3}", s.Stufe, s.Benutzt, s.Plaetze, Freischaltungen.NaechsteStufe(s.Stufe));
        // One block per map: the map entry, then one indented entry per timetable of that map.
        ListeBaum.ItemsSource = _baumKarten.Select(k =>
        {
            var linien = _linien.TryGetValue(k.Ordner, out var l) ? l : new List<Fahrplaene.Fahrplan>();
            var block = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
            block.Children.Add(BaumEintrag(k.Anzeige, s.KarteOffen(k.Ordner), Freischaltungen.KarteFrei(s, k.Ordner), k.Ordner, ""));
            foreach (var p in linien)
                block.Children.Add(BaumEintrag(s.LinieOffen(k.Ordner, p.Name)
                    ? p.Name + "  " + Sprache.T("{0} Fahrten · +{1} %", s.FahrtenAuf(k.Ordner, p.Name), Freischaltungen.Bonus(s.FahrtenAuf(k.Ordner, p.Name), s.FahrtenJeLinie))
                    : p.Name, s.LinieOffen(k.Ordner, p.Name), Freischaltungen.LinieFrei(s, k.Ordner, p.Name), k.Ordner, p.Name));
            return block;
        }).ToList();
    }

    /// <summary>Ein Eintrag des Skilltrees (Karte, oder Linie mit Einzug): offen ✔, gesperrt 🔒;
    /// was sich freischalten lässt, ist ein Knopf ＋, der es beim Dienst freischaltet.</summary>
    private UIElement BaumEintrag(string text, bool offen, bool frei, string karte, string linie)
    {
        // Lines (non-empty linie) are indented 20 units under their map.
        var rand = new Thickness(linie.Length > 0 ? 20 : 0, 1, 0, 1);
        // Entries that cannot be unlocked right now are plain text, marked open or locked.
        if (!frei) return new TextBlock { Text = (offen ? "✔ " : "🔒 ") + text, Margin = rand };
        var knopf = new Button { Content = "＋ " + text, Margin = rand, Padding = new Thickness(6, 0, 6, 0), HorizontalAlignment = HorizontalAlignment.Left };
        knopf.Click += async (_, _) =>
        {
            // An empty linie unlocks the map itself.
            var (stand, fehler) = await Freischaltungen.SchaltenAsync(karte, linie);
            // The returned state is stored and redrawn with the kept maps and timetables, and the
            // rosters are reread only when the open maps or lines changed.
            if (stand != null && BaumNachzug(stand, _baumKarten, _linien)) UmlaeufeLesen();
            // Errors are appended below the header that BaumNachzug has just rewritten.
            if (fehler.Length > 0) TxtBaumKopf.Text += "\n" + fehler;
        };
        return knopf;
    }

    private void RangZeigen(Rang.Stand r)
    {
        _rang = r;
        // Filled stars for Sterne and hollow ones up to Hoechstens, both clamped at zero: Sterne 2
        // and Hoechstens 5 give ★★☆☆☆.
        TxtRang.Text = Servertexte.T(r.Name) + "  " + new string('★', (int)Math.Max(0, r.Sterne)) + new string('☆', (int)Math.Max(0, r.Hoechstens - r.Sterne));
        TxtRangNaechster.Text = r.NaechsterStern > 0
            ? Sprache.T("Nächster Rang: {0} für {1} (ab Stufe {2}) · Guthaben {3}", Servertexte.T(r.NaechsterName), r.NaechsterText, r.StufeNoetig, r.GuthabenText)
            : Sprache.T("Alle Sterne erreicht.");
        // The training button follows FortbildungMoeglich each time a rank arrives.
        KnopfFortbildung.IsEnabled = FortbildungMoeglich;
    }

    private void PersoenlichZeigen(CompanyClient.Profil p, long kasse)
    {
        _kasse = kasse;
        // Distances arrive in metres and are shown in kilometres with one decimal, so 12345
        // becomes 12.3 in the current culture's format.
        TxtPersoenlich.Text = Sprache.T("{0} · Stufe {1} · {2} XP", p.Username, p.Stufe, p.Xp) + "\n"
            + Sprache.T("{0} Fahrten · {1:N1} km · {2} pünktlich", p.Fahrten, p.Meter / 1000.0, p.Puenktlich) + "\n"
            + Sprache.T("Diese Woche: {0} XP · {1} Fahrten · {2:N1} km", p.XpWoche, p.FahrtenWoche, p.MeterWoche / 1000.0);
    }

    private void EinzahlenZeigen(int betriebId, string betrieb, long eigen, long kasseBetrieb)
    {
        _kasse = eigen;
        // Both amounts are held in cents and divided by 100 for display.
        TxtEinzahlen.Text = Sprache.T("In die Kasse von {0} (Nr. {1}, {2:N2} €) einzahlen; du hast {3:N2} €.", betrieb, betriebId, kasseBetrieb / 100.0, eigen / 100.0);
    }

    private void ZielZeigen(CompanyClient.TagesZielStand z)
    {
        // Kein Tagesziel ist ein gewöhnlicher Tag (wie im ZielFenster und im Client)
        if (z.Ziel is null)
        {
            TxtZielTitel.Text = Sprache.T("Heute gibt es kein Tagesziel.");
            TxtZielText.Text = TxtSerie.Text = "";
            BalkenZiel.Value = 0;
            ListeKette.ItemsSource = null;
            return;
        }
        TxtZielTitel.Text = Servertexte.T(z.Ziel.Titel) + (z.Ziel.Geschafft ? "  ✔" : "");
        TxtZielText.Text = Servertexte.T(z.Ziel.Text) + "  " + z.Ziel.Ist + " / " + z.Ziel.Soll + " " + Servertexte.T(z.Ziel.Einheit);
        BalkenZiel.Value = z.Ziel.Fortschritt;
        TxtSerie.Text = z.Serie is { } serie ? Sprache.T("Serie: {0} Tage · nächstes Ziel: {1}", serie.Tage, Servertexte.T(serie.NaechsterTitel)) : "";
        // Each chain day becomes a dot, filled when Da is set, with today's day in bold.
        ListeKette.ItemsSource = CompanyClient.KetteAnzeige(z.Kette).Select(k => new TextBlock
        {
            Text = (k.Da ? "● " : "○ ") + k.Kurz, Margin = new Thickness(0, 0, 10, 0), FontWeight = k.Heute ? FontWeights.Bold : FontWeights.Normal
        }).ToList();
    }

    private void Reiter(string reiter)
    {
        (reiter switch { "extra" => ReiterExtra, "skill" => ReiterSkill, "person" => ReiterPerson, _ => ReiterDienst }).IsChecked = true;
        // Visibility is refreshed directly after checking the tab, whether or not the Checked
        // event already did it.
        ReiterGewechselt(this, new RoutedEventArgs());
    }

    // ---------------- Ereignisse ----------------

    private void ReiterGewechselt(object sender, RoutedEventArgs e)
    {
        // Checked events can fire during InitializeComponent before the page panels exist; the
        // null check skips those calls.
        if (SeiteDienst == null) return;
        SeiteDienst.Visibility = ReiterDienst.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        SeiteExtra.Visibility = ReiterExtra.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        SeiteSkill.Visibility = ReiterSkill.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        SeitePerson.Visibility = ReiterPerson.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void KarteGewechselt(object sender, SelectionChangedEventArgs e)
    {
        // Changes before loading are ignored, because LadenAsync's first map selection does the
        // reading.
        if (!IsLoaded) return;
        UmlaeufeLesen();
        HoefeZeigen();
    }

    private void UmlaufGewechselt(object sender, SelectionChangedEventArgs e)
    {
        CmbFahrt.ItemsSource = CmbUmlauf.SelectedIndex >= 0 && CmbUmlauf.SelectedIndex < _umlaeufe.Count
            ? _umlaeufe[CmbUmlauf.SelectedIndex].Umlauf.Einzelfahrten.Select(f => f.ToString()).ToList() : null;
        // The first trip is preselected; StartGeklickt also turns no selection into trip 0.
        CmbFahrt.SelectedIndex = CmbFahrt.Items.Count > 0 ? 0 : -1;
    }

    private void BusGewechselt(object sender, SelectionChangedEventArgs e)
    {
        SternZeigen();
        // Depots depend on the bus, so they are refreshed, but only once the page is loaded.
        if (IsLoaded) HoefeZeigen();
    }

    private void SternGeklickt(object sender, RoutedEventArgs e)
    {
        var bus = Bus;
        if (bus == null) return;
        Lieblingsbusse.Umschalten(bus);
        // Toggling can move the bus in the sorted list, so passing it back reselects it at its new
        // position.
        BusseZeigen(bus);
    }

    private void StartGeklickt(object sender, RoutedEventArgs e)
    {
        string karte = Karte;
        if (karte.Length == 0) return;
        // Without a valid roster the tuple is default, so Umlauf and Ttl are null and the start
        // goes without a trip choice.
        var gewaehlt = CmbUmlauf.SelectedIndex >= 0 && CmbUmlauf.SelectedIndex < _umlaeufe.Count ? _umlaeufe[CmbUmlauf.SelectedIndex] : default;
        // -1 becomes 0, so the first trip is assumed.
        int eintrag = Math.Max(0, CmbFahrt.SelectedIndex);
        var fahrt = gewaehlt.Umlauf == null ? null : new OmsiStart.Fahrtwahl(gewaehlt.Ttl, gewaehlt.Umlauf.Name, eintrag, DateTime.Today);
        var bus = Bus;
        string hof = CmbHof.SelectedItem as string ?? "";
        // The depot is remembered before starting and only when both a bus and a depot are chosen,
        // so it is kept even if the start fails.
        if (bus != null && hof.Length > 0) HofMerken(karte, bus.Ordner, hof);
        // Today's date plus the current time of day is handed to Chrono.DatumFuerFahrplan together
        // with the map, timetable file and roster to get the start time.
        var wann = Chrono.DatumFuerFahrplan(DateTime.Today.Add(DateTime.Now.TimeOfDay), karte, gewaehlt.Ttl ?? "", gewaehlt.Umlauf?.Name ?? "");
        // The vehicle path is relative: vehicles, bus folder, bus file.
        string busDatei = bus == null ? "" : Path.Combine("vehicles", bus.Ordner, bus.Datei);
        var punkt = Einstieg(Einstiege.Liste(karte), karte, eintrag);
        // OpenOmsiStart is used when it is selected; only OmsiStart receives the bus's trailer.
        var ergebnis = OpenOmsiStart.Gewaehlt
            ? OpenOmsiStart.Starten(karte, wann, punkt, busDatei, hof, 0, fahrt)
            : OmsiStart.Starten(karte, wann, punkt, busDatei, hof, 0, fahrt, bus?.Anhaenger ?? "");
        // Only a successful start with a trip choice is recorded, under the same key OhneGefahrene
        // checks, so the shift leaves the extra list at the next UmlaeufeLesen.
        if (ergebnis.Ok && fahrt != null) _gefahren.Add(JalbeRo.Fahrtenmappe.Schluessel(karte, fahrt.Umlauf, eintrag));
        TxtMeldung.Text = ergebnis.Ok ? Sprache.T("OMSI startet …") : ergebnis.Fehler;
    }

    private async void FortbildungGeklickt(object sender, RoutedEventArgs e)
    {
        // Checked again so a click does nothing when the current rank state does not allow
        // training.
        if (!FortbildungMoeglich) return;
        var (stand, hinweis) = await Rang.FortbildenAsync();
        if (stand != null) RangZeigen(stand);
        // The hint is appended after RangZeigen has rewritten the text, so it stays visible.
        TxtRangNaechster.Text += hinweis.Length > 0 ? "\n" + hinweis : "";
    }

    private async void EinzahlenGeklickt(object sender, RoutedEventArgs e)
    {
        long cent = BetragInCent(FeldBetrag.Text);
        // -1 for unreadable input and 0 are both rejected before any request is made.
        if (cent <= 0) { TxtEinzahlen.Text = Sprache.T("Bitte einen Betrag eingeben."); return; }
        var antwort = await CompanyClient.EinzahlenAsync(cent);
        TxtEinzahlen.Text = antwort.Ok ? Sprache.T("{0:N2} € eingezahlt.", cent / 100.0) : antwort.Fehler;
        // The field is cleared only after a successful deposit, so a failed amount can be sent
        // again.
        if (antwort.Ok) FeldBetrag.Text = "";
    }

    // ---------------- Für die Proben ----------------

    internal bool ProbeFortbildungMoeglich => FortbildungMoeglich;
    /// <summary>
    /// The Probe members give tests access to private steps and call them unchanged.
    /// </summary>
    internal void ProbeRang(Rang.Stand stand) => RangZeigen(stand);
    internal void ProbeFuellen(List<Karten.Karte> karten, List<(string Ttl, Fahrplaene.Umlauf Umlauf)> umlaeufe, List<Busse.Bus> busse, long kasse, bool angemeldet) =>
        Fuellen(karten, umlaeufe, busse, kasse, angemeldet);
    internal Einstiege.Einstieg? ProbeEinstieg(List<Einstiege.Einstieg> punkte, string karte, int eintrag) => Einstieg(punkte, karte, eintrag);
    /// <summary>
    /// Casts each item to string, which holds because BusseZeigen fills the combo with captions.
    /// </summary>
    internal List<string> ProbeBusListe() => CmbBus.Items.Cast<string>().ToList();
    internal string ProbeSternZeichen() => (string)KnopfStern.Content;
    internal void ProbeBusWaehlen(int index) => CmbBus.SelectedIndex = index;
    internal void ProbeSternKlick() => SternGeklickt(this, new RoutedEventArgs());
    internal bool ProbeBaumNachzug(Freischaltungen.Stand stand, List<Karten.Karte> karten, Dictionary<string, List<Fahrplaene.Fahrplan>> linien) =>
        BaumNachzug(stand, karten, linien);
    internal void ProbeBaum(Freischaltungen.Stand stand, List<Karten.Karte> karten, Dictionary<string, List<Fahrplaene.Fahrplan>> linien) =>
        BaumNachzug(stand, karten, linien);
    internal List<string> ProbeOffeneLinien(string karte, List<string> dateien) => OffeneLinien(karte, dateien);
    internal List<string> ProbeOhneStand(string karte, List<string> dateien) => OffeneLinien(karte, dateien);
    internal void ProbePersoenlich(CompanyClient.Profil profil, long kasse) => PersoenlichZeigen(profil, kasse);
    internal void ProbeEinzahlen(int betriebId, string betrieb, long eigen, long kasseBetrieb) => EinzahlenZeigen(betriebId, betrieb, eigen, kasseBetrieb);
    internal void ProbeZiel(CompanyClient.TagesZielStand ziel) => ZielZeigen(ziel);
    internal void ProbeReiter(string reiter) => Reiter(reiter);
}
