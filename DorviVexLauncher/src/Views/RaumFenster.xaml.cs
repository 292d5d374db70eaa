/*
 * A WPF dialog for the user's own multiplayer room: it shows the connection state, opens, joins or
 * leaves a room, invites friends and accepts invitations. Room and friend state sit in two fields
 * that HolenAsync refills from the server when the window loads and every ten seconds, and that
 * the click handlers may replace directly from a server reply. Every change ends in Zeichnen,
 * which rebuilds all visible text and both lists from those fields. The _beschaeftigt flag keeps
 * fetches from overlapping. Accepting an invitation joins by its code and then starts the
 * inviter's map through the ride-along window.
 */
namespace DorviVex.Launcher.Views;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DorviVex.Launcher.Services;
using static MultiplayerSeite;
using static JalbeRo.Backend;

/// <summary>
/// der eigene Raum: einen Raum aufmachen, mit Code beitreten oder verlassen, Freunde
/// einladen und Einladungen annehmen. Wer eine Einladung annimmt, fährt gleich mit –
/// dieselbe Karte im selben Raum.
/// </summary>
public partial class RaumFenster : Window
{
    // ---------- Ansicht ----------

    private readonly DispatcherTimer _uhr;
    private RaumStand _raum = RaumStand.Leer;
    private FreundeStand _freunde = FreundeStand.Leer;
    private bool _beschaeftigt;

    /// <summary>
    /// With probe set, the constructor only builds and draws the connection block, so _uhr stays
    /// null and nothing is fetched. Otherwise it fetches once on Loaded and then every ten seconds,
    /// and the timer stops when the window closes.
    /// </summary>
    private RaumFenster(bool probe)
    {
        InitializeComponent();
        VerbindungZeichnen();
        if (probe) return;

        Loaded += async (_, _) => await HolenAsync();
        _uhr = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _uhr.Tick += async (_, _) => await HolenAsync();
        _uhr.Start();
        Closed += (_, _) => _uhr.Stop();
    }

    /// <summary>Fenster ohne den Holer zum Prüfen.</summary>
    internal static RaumFenster FuerProbe(RaumStand raum, FreundeStand freunde)
    {
        // Injects the given states and draws them without any server call, so the layout can be
        // checked in isolation.
        var f = new RaumFenster(probe: true);
        f._raum = raum; f._freunde = freunde;
        f.Zeichnen();
        return f;
    }

    public static void Zeigen(Window besitzer)
    {
        var f = new RaumFenster(false);
        // An owner is set only when one is passed in, and the window then opens modally.
        if (besitzer != null && !ReferenceEquals(besitzer, f)) f.Owner = besitzer;
        f.ShowDialog();
    }

    // ---------- Bausteine ----------

    /// <summary>Der Schlüssel des angemeldeten Benutzers – leer, solange man nicht eingeloggt ist.</summary>
    private static string Schluessel => JalbeRo.Hosting.Schluessel ?? "";

    private void Ziehen(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    private void Schliessen(object sender, RoutedEventArgs e) => Close();

    private void Hinweis(string text)
    {
        TxtHinweis.Text = text;
        TxtHinweis.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private static Brush Farbe(string name) => (Brush)Application.Current.Resources[name];

    //
    // ---------- holen ----------
    //

    /// <summary>Raum und Freundeliste frisch vom Server holen und neu zeichnen.</summary>
    private async Task HolenAsync()
    {
        // A timer tick that arrives while a fetch is still running is dropped. A caller awaiting
        // this method then gets no redraw from this call.
        if (_beschaeftigt) return;

        var key = Schluessel;
        // When nobody is logged in, the current state is drawn with a login hint and no request is
        // sent.
        if (key.Length == 0)
        {
            Zeichnen();
            Hinweis(Sprache.T("Nicht angemeldet – im Reiter JalbeRo anmelden, dann geht es hier weiter."));
            return;
        }

        _beschaeftigt = true;
        try
        {
            // Both requests start before either is awaited, so they run concurrently.
            var raum = RaumAsync(key);
            var freunde = FreundeAsync(key);
            await Task.WhenAll(raum, freunde);
            // A null room reply counts as "not in a room", but a null friends reply keeps the
            // previous list. For example, if the room call returns null, the window switches back
            // to the open-a-room block while the old friends stay listed.
            _raum = raum.Result ?? RaumStand.Leer;
            _freunde = freunde.Result ?? _freunde;
        }
        catch (Exception e) { Protokoll.Fehler("Raumfenster: holen", e); }
        finally
        {
            _beschaeftigt = false;
        }

        // This runs after success and after a logged failure alike, so the window is redrawn even
        // when the fetch threw.
        Zeichnen();
    }

    //
    // ---------- zeichnen ----------
    //

    private void Zeichnen()
    {
        // A friend counts as online when already in a room, or when the trimmed status is
        // non-blank and not "offline" in any letter case. So " Offline " and a null status both
        // count as offline.
        bool Online(Freund g) => g.ImRaum ? true : (g.Status ?? "").Trim().Length > 0 && !string.Equals(g.Status?.Trim(), "offline", StringComparison.OrdinalIgnoreCase);

        VerbindungZeichnen();

        // Raum offen, oder erst noch einen aufmachen
        BlockAufmachen.Visibility = _raum.Drin ? Visibility.Collapsed : Visibility.Visible;
        BlockRaum.Visibility = _raum.Drin ? Visibility.Visible : Visibility.Collapsed;

        if (_raum.Drin)
        {
            TxtRaumName.Text = _raum.Name.Length > 0
                ? Sprache.T("{0} · Code {1}", _raum.Name, _raum.Code)
                : Sprache.T("Code {0}", _raum.Code);
            TxtRaumLeute.Text = _raum.Leute.Length is 0 ? Sprache.T("Noch niemand sonst da.") : Sprache.T("Dabei: {0}", string.Join(", ", _raum.Leute));
        }

        var liste = new List<RaumFreund>();
        // Descending on a bool puts online friends first. Within each group, friends are sorted by
        // name, ignoring case.
        foreach (var g in _freunde.Freunde.OrderByDescending(Online).ThenBy(static x=>x.Name, StringComparer.OrdinalIgnoreCase))
        {
            // wer gerade eine Karte fährt, sieht man auf einen Blick
            var was = g.Status switch
            {
                "multi" => g.Karte.Length > 0 ? Sprache.T("fährt auf {0}", Karten.Ersatz(g.Karte)) : Sprache.T("fährt im Mehrspieler"),
                "single" => Sprache.T("fährt allein"),
                "launcher" => Sprache.T("im Launcher"),
                _ => Sprache.T("offline"),
            };
            // The suffixes stack. An invited friend who is already in a room and riding alone gets
            // the room note and then the invite note appended after "fährt allein".
            if (g.ImRaum) was = Sprache.T("{0} · schon in einem Raum", was);
            if (g.Eingeladen) was = Sprache.T("{0} · eingeladen, wartet auf sein Ja", was);

            // The invite button is disabled for friends already in a room. The name colour uses an
            // exact, case-sensitive comparison with "offline".
            liste.Add(new RaumFreund(g.Name, was,
                g.Eingeladen ? Sprache.T("Nochmal einladen") : Sprache.T("Einladen"),
                KnopfGeht: !g.ImRaum,
                Tinte: (g.Status.Length > 0 && g.Status != "offline") ? Farbe("Accent") : Farbe("FgMuted")));
        }
        ListeFreunde.ItemsSource = liste;
        TxtKeineFreunde.Visibility = liste.Count is 0 ? Visibility.Visible : Visibility.Collapsed;

        // Invitations without a room name are shown as a private room. Code, Von and Karte are
        // carried along unchanged for joining and starting the ride.
        ListeEinladungen.ItemsSource = _freunde.Einladungen.Select(e => new RaumEinladung(
            e.Name.Length > 0 ? e.Name : Sprache.T("Privater Raum"),
            e.Karte.Length > 0 ? Sprache.T("Einladung von {0} · {1}", e.Von, Karten.Ersatz(e.Karte)) : Sprache.T("Einladung von {0}", e.Von),
            e.Code, e.Von, e.Karte)).ToList();
    }

    /// <summary>
    /// If reading the connection flag throws, the error is logged and the window shows itself as
    /// disconnected.
    /// </summary>
    private void VerbindungZeichnen()
    {
        bool an = false;
        try { an = Client.IstVerbunden; }
        catch (Exception e) { Protokoll.Fehler("Raumfenster: Verbindung lesen", e); }

        TxtVerbindung.Text = an ? Sprache.T("Verbunden") : Sprache.T("Nicht verbunden");
        TxtVerbindung.Foreground = an ? Farbe("Accent") : Farbe("Fg");
        TxtVerbindungWo.Text = an
            ? Sprache.T("Mitspieler werden gebaut, solange OMSI läuft.")
            : Sprache.T("Ohne Verbindung sieht niemand jemanden – auch im eigenen Raum nicht.");
        KnopfVerbinden.Content = an ? Sprache.T("Trennen") : Sprache.T("Verbinden");
    }

    //
    // ---------- Klicks ----------
    //

    private void VerbindenGeklickt(object s, RoutedEventArgs e)
    {
        try
        {
            // Only a toggle is requested here. The new state is read back later.
            Client.VerbindungUmschalten();
        }
        catch (Exception err) { Protokoll.Fehler("Raumfenster: verbinden", err); Hinweis(Sprache.T("Das Verbinden ließ sich nicht anstoßen.")); return; }

        // kurz darauf neu zeichnen, wenn die Verbindung umgeschaltet hat
        var so = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        // This one-shot timer stops itself on its first tick, so the connection block is redrawn
        // exactly once, two seconds after the toggle.
        so.Tick += (_, _) => { so.Stop(); VerbindungZeichnen(); };
        so.Start();
    }

    /// <summary>Einen neuen Raum mit dem angegebenen Namen aufmachen.</summary>
    /// <returns>Ob das Aufmachen klappte</returns>
    private async Task<bool> AufmachenAsync(string name)
    {
        // On any failure the method returns false and leaves _raum unchanged, with the hint
        // already set. That lets callers stop without showing messages of their own.
        var key = Schluessel;
        if (key.Length == 0) { Hinweis(Sprache.T("Nicht angemeldet.")); return false; }

        try
        {
            var raum = await RaumNeuAsync(key, name);
            if (raum is null || !raum.Drin)
            {
                Hinweis(Sprache.T("Der Raum ließ sich nicht aufmachen."));
                return false;
            }
            // The reply is stored before the refresh, so the room shows even if that refresh is
            // skipped while another fetch is running.
            _raum = raum;
        }
        catch (Exception e)
        {
            Protokoll.Fehler("Raumfenster: aufmachen", e);
            Hinweis(Sprache.T("Der Raum ließ sich nicht aufmachen."));
            return false;
        }

        await HolenAsync();
        return true;
    }

    private async void AufmachenGeklickt(object s, RoutedEventArgs e)
    {
        Hinweis("");
        // The name is trimmed but may be empty. It is passed on unchanged either way.
        await AufmachenAsync(FeldName.Text.Trim());
    }

    private async void VerlassenGeklickt(object s, RoutedEventArgs e)
    {
        Hinweis("");
        var key = Schluessel;
        // Without a login, leaving does nothing and shows no hint.
        if (key.Length == 0) return;
        // A failed leave is only logged. The following fetch shows whatever state the server
        // reports.
        try { await RaumVerlassenAsync(key); } catch (Exception ey) { Protokoll.Fehler("Raumfenster: verlassen", ey); }
        await HolenAsync();
    }

    private void CodeKopieren(object s, RoutedEventArgs e)
    {
        try
        {
            // A clipboard failure is logged but produces no hint.
            Clipboard.SetText(_raum.Code);
            Hinweis(Sprache.T("Code {0} liegt in der Zwischenablage.", _raum.Code));
        }
        catch (Exception err) { Protokoll.Fehler("Raumfenster: kopieren", err); }
    }

    /// <summary>"Einladen"-Knopf in der Freundeliste: Freund in diesen Raum einladen, Raum nur aufmachen wenn noch keiner offen ist</summary>
    private async void EinladenGeklickt(object s, RoutedEventArgs e)
    {
        Hinweis("");

        // The clicked button's DataContext is the RaumFreund row from the list, and its Name is
        // sent to the server.
        if (s is not FrameworkElement { DataContext: RaumFreund vormerken }) return;

        // ohne Raum erst aufmachen – den Namen direkt aus dem Formularfeld nehmen
        if (!_raum.Drin && !await AufmachenAsync(FeldName.Text.Trim())) return;

        var key = Schluessel;
        if (key.Length == 0) return;

        try
        {
            // The invite reply may carry a fresh friends state, which replaces the stored one
            // right away.
            var freunde = await RaumEinladenAsync(key, vormerken.Name);
            if (freunde is not null) _freunde = freunde;
            Hinweis(Sprache.T("{0} ist eingeladen – der Code geht erst mit seinem Ja mit.", vormerken.Name));
        }
        catch (Exception err)
        {
            Protokoll.Fehler("Raumfenster: einladen", err);
            Hinweis(Sprache.T("Die Einladung ging nicht raus."));
        }

        await HolenAsync();
    }

    /// <summary>"Annehmen"-Knopf in der Einladungsliste: mit dem Code der Einladung beitreten und gleich losfahren</summary>
    private async void EinladungGeklickt(object s, RoutedEventArgs e)
    {
        if (s is not FrameworkElement { DataContext: RaumEinladung x }) return;
        // The ride only starts after a successful join. A failed join has already set its hint.
        if (!await BeitretenAsync(x.Code)) return;
        Losfahren(x);
    }

    /// <summary>
    /// Die Fahrt zur angenommenen Einladung: dieselbe Karte im selben Raum, gestartet
    /// über das Mitfahrfenster.
    /// </summary>
    private void Losfahren(RaumEinladung x)
    {
        // An empty map means the inviter is not driving yet, so the user stays in the room without
        // starting anything.
        if (x.Karte.Length is 0)
        {
            Hinweis(Sprache.T("Du bist im Raum. {0} fährt noch nicht – sobald er unterwegs ist, steht hier seine Karte.", x.Von));
            return;
        }

        string dort;
        // The map is looked up on this machine. A thrown lookup is treated like a map that was not
        // found.
        try { dort = Karten.Entsprechung(x.Karte); }
        catch (Exception e)
        {
            Protokoll.Fehler("Raumfenster: Karte suchen", e);
            dort = "";
        }
        if (dort.Length == 0)
        {
            Hinweis(Sprache.T("Du bist im Raum – die Karte {0} liegt auf diesem Rechner aber nicht.", Karten.Ersatz(x.Karte)));
            return;
        }

        // The ride-along window gets the local map, the current time and the inviter as its
        // caption.
        try { MitfahrenFenster.Zeigen(this, dort, DateTime.Now, Sprache.T("Einladung von {0}", x.Von)); }
        catch (Exception e) { Protokoll.Fehler("Raumfenster: mitfahren", e); Hinweis(Sprache.T("Das Startfenster ließ sich nicht öffnen.")); }
    }

    private async void BeitretenGeklickt(object s, RoutedEventArgs e) => await BeitretenAsync(FeldCode.Text.Trim());

    /// <returns>Ob der Beitritt klappte</returns>
    private async Task<bool> BeitretenAsync(string code)
    {
        Hinweis("");
        // The hint is cleared first, so only the newest failure text stays visible.
        if (code.Length is 0) { Hinweis(Sprache.T("Ohne Code geht es nicht.")); return false; }
        var key = Schluessel;
        if (key.Length == 0) { Hinweis(Sprache.T("Nicht angemeldet.")); return false; }

        var drin = false;
        try
        {
            var raum = await RaumBeitretenAsync(key, code);
            if (raum is null || !raum.Drin) { Hinweis(Sprache.T("Mit diesem Code ließ sich kein Raum betreten.")); return false; }
            _raum = raum;
            // Only a successful join clears the code field. After a failure the typed code stays
            // for another try.
            FeldCode.Text = "";
            drin = true;
        }
        catch (Exception err) { Protokoll.Fehler("Raumfenster: beitreten", err); Hinweis(Sprache.T("Mit diesem Code ließ sich kein Raum betreten.")); }

        // A refresh follows success and failure alike. The result reflects the join, not the
        // refresh.
        await HolenAsync();
        return drin;
    }

    /// <summary>
    /// Ein Freund in der Liste: Name, was er gerade tut, und der Knopf dazu.
    /// </summary>
    public sealed record RaumFreund(string Name, string Was, string Knopf, bool KnopfGeht, Brush Tinte);

    /// <summary>
    /// Row of the invitation list: Name and Was are display text, while Code, Von and the raw Karte
    /// are what EinladungGeklickt and Losfahren need to join and start the ride.
    /// </summary>
    public sealed record RaumEinladung(string Name, string Was, string Code, string Von, string Karte);
}
