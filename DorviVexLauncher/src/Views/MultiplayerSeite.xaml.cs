using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using H = DorviVex.Launcher.Services.Protokoll;
using Sprache = DorviVex.Launcher.Services.Sprache;
using CompanyClient = DorviVex.Launcher.Services.CompanyClient;

using System.Windows.Forms.Integration;
using JalbeRo;

namespace DorviVex.Launcher.Views
{
    /// <summary>
    /// Die Multiplayer-Seite des Launchers.
    ///
    /// Die eigentliche Arbeit am Multiplayer steckt in JalbeRo. Diese Seite
    /// baut dessen Hauptfenster in sich selbst ein oder zeigt es auf Wunsch als
    /// eigenes Fenster.
    /// </summary>
    public partial class MultiplayerSeite : UserControl
    {
        /// <summary>Die eine geteilte Instanz des Clients; wird bei Bedarf angelegt.</summary>
        private static MainForm? _client;

        /// <summary>Das eingebaute Programm neben dem Launcher. Null heisst:
        /// eingebettet, sonst das einzelne Fenster. Nie doppelt.</summary>
        private static Window? _eigenesFenster;

        /// <summary>Die Anmeldung wurde abgebrochen; solange niemand angemeldet ist,
        /// bleibt der Hinweis zum Anmelden sichtbar.</summary>
        private static bool _abgebrochen;

        /// <summary>Nach dem Spielstart automatisch den Einzelspieler anstossen.</summary>
        public static void NachDemStartEinzel()
        {
            try
            {
                // The client is created on first use, so this also works before the page has ever
                // been shown.
                _client ??= ClientAnlegen();
                _client.AutomatischEinzel(15);
            }
            catch (Exception ex) { H.Fehler("Singleplayer starten", ex); }
        }

        /// <summary>Nach dem Spielstart automatisch mit dem Mehrspieler-Server verbinden.</summary>
        public static void NachDemStartVerbinden()
        {
            try
            {
                // The client is created on first use, so this also works before the page has ever
                // been shown.
                _client ??= ClientAnlegen();
                _client.AutomatischVerbinden(15);
            }
            catch (Exception ex) { H.Fehler("automatisch verbinden", ex); }
        }

        public MultiplayerSeite()
        {
            InitializeComponent();
            TxtVersion.Text = Sprache.T("Version {0}", JalbeRo.Updater.CurrentVersion);
            KnopfRaum.Content = Sprache.T("Privater Raum");
            Loaded += (_, _) =>
            {
                // Die Seite bleibt im Hauptfenster und kommt je Besuch wieder: hier (nicht einmal im
                // Konstruktor) anmelden, weil Unloaded abmeldet.
                _gezeigt = this;
                Loc.Changed -= SpracheGewechselt;
                Loc.Changed += SpracheGewechselt;
                Hosting.KontoGeklaert -= KontoGeklaert;
                Hosting.KontoGeklaert += KontoGeklaert;
                KontoZeigen();
                Einbetten();
                // The values are loaded once right away on Loaded; the timer only refreshes them
                // later.
                EigenesLadenAsync();
                Auffrischer(true);
            };
            Unloaded += (_, _) =>
            {
                // The timer is stopped, not discarded; on the next Loaded it resumes with whatever
                // interval it last had.
                Auffrischer(false);
                if (_gezeigt == this) _gezeigt = null;
                Loc.Changed -= SpracheGewechselt;
                Hosting.KontoGeklaert -= KontoGeklaert;
                if (_client != null) _client.LoginAbgebrochen -= LoginWeggeklickt;
                // Only the page that currently holds the client clears its host, so unloading an
                // older page does not take the client away from the current one.
                if (_haelter == this)
                {
                    Gastgeber.Child = null;
                    _haelter = null;
                }
            };
        }

        /// <summary>Haengt den Client in diese Seite, sofern er nicht gerade im
        /// eigenen Fenster steckt.</summary>
        private void Einbetten()
        {
            // While the separate window exists, the client belongs to it and the page stays empty.
            if (_eigenesFenster != null) return;
            try
            {
                _client ??= ClientAnlegen();
                // Removing the handler before adding it keeps a single subscription when Loaded
                // fires again after the page was unloaded and shown once more.
                _client.LoginAbgebrochen -= LoginWeggeklickt;
                _client.LoginAbgebrochen += LoginWeggeklickt;
                if (_haelter != null && _haelter != this)
                {
                    // A WinForms control can sit in only one host, so the previous page loses its
                    // handler and gives up the client before this page takes it.
                    if (_client != null) _client.LoginAbgebrochen -= _haelter.LoginWeggeklickt;
                    _haelter.Gastgeber.Child = null;
                }
                Gastgeber.Child = _client;
                _haelter = this;
                // The sign-in hint shows only after a cancelled login and only while nobody is
                // signed in.
                AnmeldeHinweis.Visibility = _abgebrochen && !_client!.IstAngemeldet ? Visibility.Visible : Visibility.Collapsed;
                _client!.Show();
            }
            catch (Exception ex)
            {
                TxtFehler.Text = Sprache.T("JalbeRo konnte nicht geladen werden: {0}", ex.Message);
                TxtFehler.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// The flag is static, so another page instance still shows the hint after the login was
        /// cancelled here.
        /// </summary>
        private void LoginWeggeklickt()
        {
            _abgebrochen = true;
            AnmeldeHinweis.Visibility = Visibility.Visible;
        }

        private void AnmeldenGeklickt(object? s, RoutedEventArgs e)
        {
            // Resetting the flag hides the hint on every page until the next cancelled login.
            _abgebrochen = false;
            AnmeldeHinweis.Visibility = Visibility.Collapsed;
            _client?.AnmeldungNachholen();
        }

        /// <summary>Das angemeldete Spielkonto im Kopf, daneben Abmelden; ohne Konto keins von beiden.</summary>
        private void KontoZeigen()
        {
            TxtKonto.Text = Hosting.AngemeldetAls;
            KnopfAbmelden.Content = Sprache.T("Abmelden");
            KnopfAbmelden.Visibility = Hosting.AngemeldetAls.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void KontoGeklaert() => Dispatcher.InvokeAsync(KontoZeigen);

        /// <summary>Die gemerkte Anmeldung vergessen; der Client laesst das Konto los und bietet die Anmeldung wieder an.</summary>
        private void AbmeldenGeklickt(object? s, RoutedEventArgs e) => Hosting.Abmelden();

        private static MainForm ClientAnlegen()
        {
            // TopLevel must be false for the form to be placed inside a WindowsFormsHost as a
            // child control.
            var c = new MainForm { TopLevel = false, FormBorderStyle = System.Windows.Forms.FormBorderStyle.None };
            c.Dock = System.Windows.Forms.DockStyle.Fill;
            c.MinimumSize = new System.Drawing.Size(0, 0);
            c.AutoScroll = true;  // passt die Karte nicht vollstaendig (zu wenig Hoehe), Scrollbalken statt abgeschnittene Buttons
            // The scroll area takes the form's design size, so a short host shows scroll bars
            // rather than growing the parent window.
            c.AutoScrollMinSize = MainForm.EntwurfsGroesse;   // Scrollbereich = natuerliche Groesse; Eltern wird NIE vergroessert (Fenster waechst nicht ueber den Bildschirm)
            return c;
        }

        /// <summary>
        /// Das gleiche Programm als eigenes Fenster; nur eines davon gleichzeitig.
        ///
        /// Es ist dasselbe Fenster, nur umgehaengt: Der Client wird nicht noch einmal
        /// angelegt und nicht noch einmal angemeldet.
        ///
        /// Ein Fenster kann nicht zugleich in einer zweiten Huelle stecken; die Seite
        /// bekommt den Client zurueck, sobald das eigene Fenster zugeht.
        /// </summary>
        private void EigenesFenster(object? s, RoutedEventArgs e)
        {
            // Only one separate window is ever open; a second click brings the existing one to the
            // front.
            if (_eigenesFenster != null)
            {
                _eigenesFenster.Activate();
                return;
            }
            // The client must leave the embedding page's host before the new WindowsFormsHost can
            // take it as its child.
            if (_haelter != null) _haelter.Gastgeber.Child = null;
            _haelter = null;
            _client ??= ClientAnlegen();

            var host = new WindowsFormsHost { Child = _client };
            var fenster = new Window { Title = "JalbeRo" };
            fenster.Width = 800;
            fenster.Height = 760;
            fenster.Content = host;
            // With the main window as owner, the separate window stays above it and closes along
            // with it.
            fenster.Owner = Application.Current.MainWindow;
            _eigenesFenster = fenster;
            _eigenesFenster.Closed += (_, _) =>
            {
                // Releasing the child here lets Einbetten attach the same client to the page again
                // without it still being held by the closed window's host.
                host.Child = null;
                _eigenesFenster = null;
                // The page shown now takes the client back, even when it is not the one that
                // opened the window; with no page shown, the next Loaded event embeds it.
                _gezeigt?.Einbetten();
            };
            _eigenesFenster.Show();
            _client.Show();
        }

        /// <summary>Schliesst den Client beim Beenden des Launchers.</summary>
        public static void Beenden()
        {
            try
            {
                _client?.Close();
            }
            catch
            {
                // Beim Beenden ist ein Fehler beim Schliessen belanglos.
            }
            // Setting the field to null means the next access creates a fresh client rather than
            // reusing the closed one.
            _client = null;
        }

        /// <summary>Der Client gehoert gerade dieser Seite. Wer darueber weiterblaettert
        /// und eine andere Seite mit eigenem Client anlegt, legt ihr den Gastgeber leer.</summary>
        private static DorviVex.Launcher.Views.MultiplayerSeite? _haelter;

        /// <summary>Die Seite, die gerade geladen ist.</summary>
        private static MultiplayerSeite? _gezeigt;

        // === Kennzahlen in den Kopf ============================================

        private DispatcherTimer? _auffrischen;

        /// <summary>Erst nach drei Sekunden, danach jede Minute die Kennzahlen neu holen,
        /// solange die Seite sichtbar und jemand angemeldet ist.</summary>
        private void Auffrischer(bool an)
        {
            if (!an)
            {
                _auffrischen?.Stop();
                return;
            }
            if (_auffrischen == null)
            {
                _auffrischen = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
                _auffrischen.Tick += (_, _) =>
                {
                    // A skipped tick leaves the interval as it is, so before the first successful
                    // load the check repeats every three seconds.
                    if (!IsVisible || !CompanyClient.Angemeldet) return;
                    // The first load happens three seconds after start; after that the interval is
                    // one minute, for example ticks at 3 s, 63 s, 123 s.
                    _auffrischen!.Interval = TimeSpan.FromSeconds(60);
                    EigenesLadenAsync();
                };
            }
            _auffrischen.Start();
        }

        /// <summary>
        /// Holt Xp, Niveau, Fahrten und Kasse ein und schreibt sie in den Kopf vom
        /// Client.
        /// </summary>
        private async void EigenesLadenAsync()
        {
            var profil = await CompanyClient.ProfilAsync(default);
            // The cash balance is only requested when a profile came back; without a profile it
            // stays null.
            var kasse = profil == null ? null : await CompanyClient.KasseAsync(default);
            EigenesZeigen(profil, kasse);
        }

        /// <summary>Zuletzt gezeigtes Profil, damit eine Umschaltung der Sprache die
        /// Werte neu zeigen kann, ohne auf den naechsten Durchgang zu warten.</summary>
        private CompanyClient.Profil? _letztesProfil;
        private CompanyClient.Kasse? _letzteKasse;

        private void SpracheGewechselt()
        {
            try
            {
                TxtVersion.Text = Sprache.T("Version {0}", JalbeRo.Updater.CurrentVersion);
                KnopfRaum.Content = Sprache.T("Privater Raum");
                KontoZeigen();
                // The values are shown again right away in the new language instead of waiting up
                // to a minute for the next tick.
                if (_letztesProfil != null) EigenesZeigen(_letztesProfil, _letzteKasse);
            }
            catch
            {
                // Ein Sprachwechsel darf die Seite nicht stoeren.
            }
        }

        internal void EigenesZeigen(CompanyClient.Profil? p, CompanyClient.Kasse? kasse)
        {
            // Both values are stored even when they are null, so a language switch shows the
            // latest state rather than older numbers.
            _letztesProfil = p;
            _letzteKasse = kasse;
            // Without a profile or a client there is nothing to pass on; the stored values are
            // still kept for the next call.
            if (p == null || _client == null) return;
            try
            {
                _client.KennzahlenSetzen(p.Xp, p.Stufe, p.Fahrten,
                    kasse?.KasseCent, p.XpWoche, p.FahrtenWoche, p.Meter, p.MeterWoche,
                    p.BisZurNaechsten, p.StufeAnteil);
            }
            catch (Exception ex) { H.Fehler("Kennzahlen weiterreichen", ex); }
        }
        private static string Zahl(long n) => n.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
        // === Die eingebetteten Knoepfe ==========================================

        private void LogGeklickt(object? s, RoutedEventArgs e)
        {
            try
            {
                _client?.LogOeffnen();
            }
            catch (Exception ex) { H.Fehler("Log oeffnen", ex); }
        }

        private void LackGeklickt(object? s, RoutedEventArgs e)
        {
            try
            {
                (_client ??= ClientAnlegen()).RepaintOeffnen();
            }
            catch (Exception ex) { H.Fehler("Repaint oeffnen", ex); }
        }

        /// <summary>Der geteilte Client; wird angelegt, falls es ihn noch nicht gibt.</summary>
        internal static MainForm Client => _client ??= ClientAnlegen();

        /// <summary>Den privaten Raum von JalbeRo oeffnen.</summary>
        internal void PrivatenRaumOeffnen()
        {
            try
            {
                (_client ??= ClientAnlegen()).RaumOeffnen();
            }
            catch (Exception ex) { H.Fehler("Privaten Raum oeffnen", ex); }
        }

        /// <summary>Der eigene Raum im Fenster des Launchers: aufmachen, beitreten, Freunde einladen.</summary>
        private void RaumGeklickt(object? s, RoutedEventArgs e) => RaumFenster.Zeigen(Window.GetWindow(this));

        private void Website(object? s, RoutedEventArgs e)
            => DorviVex.Launcher.Services.SpielStarter.ImBrowserOeffnen("https://multiplayer.example");
        private void LiveKarte(object? s, RoutedEventArgs e)
            => DorviVex.Launcher.Services.SpielStarter.ImBrowserOeffnen("https://multiplayer.example/dashboard.php");
        private void Discord(object? s, RoutedEventArgs e)
            => DorviVex.Launcher.Services.SpielStarter.ImBrowserOeffnen("https://multiplayer.example/discord");
        internal const string Hilfeseite = "https://multiplayer.example/hilfe.php";
        private void Hilfe(object? s, RoutedEventArgs e)
            => DorviVex.Launcher.Services.SpielStarter.ImBrowserOeffnen(Hilfeseite);
    }
}
