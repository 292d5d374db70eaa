/*
 * Shows the download tiles and drives their status checks, downloads and installs through the
 * service classes. Each Loaded event checks the extension, the editor and the referral campaign,
 * strictly one after another, and the results set the tile texts and buttons. A five-minute
 * dispatcher timer repeats only the editor check, and only while the control is visible and no
 * update pass is running. An editor click either starts the installed copy at once or runs an
 * update pass; the pass first asks a running editor to save and quit, with a cancel option, and
 * restarts it afterwards. An extension click refuses while a process named Omsi exists, then
 * downloads and installs with progress and reports the installed stand to the main window. The
 * fields below carry state between these checks and the click handlers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using DorviVex.Launcher.Services;

namespace DorviVex.Launcher.Views
{
    /// <summary>
    /// Der Downloadbereich: die OMSI-2-Erweiterung Bremen-Nord, der Editor,
    /// die Aktion „Freunde werben“, die Unterstützer-Links und das Werbebanner.
    /// </summary>
    public partial class DownloadSeite : UserControl
    {
        /// <summary>
        /// Lv1 and Lv2 are opened by the handlers of the same name at the end.
        /// </summary>
        private const string Lv1 = "https://unterstuetzer.example/downloads-lv1";
        private const string Lv2 = "https://unterstuetzer.example/downloads-lv2";
        private const string Ziel = "https://simshop.example";
        private const string Kauf = "https://simshop.example/kaufen.php";
        private const string BannerDatei = "Assets\\LeitSimBremen.png";
        /// <summary>
        /// Stand from the most recent extension check; empty when the server gave no answer. It is
        /// handed to the main window after a successful install.
        /// </summary>
        private string _nordStand = "";
        /// <summary>
        /// Server version of the editor; empty means unknown, and an installed editor then counts
        /// as current.
        /// </summary>
        private string _editorStand = "";
        /// <summary>
        /// Last referral info; the tile is only shown when this is non-null and carries a code.
        /// </summary>
        private FreundeWerben.Auskunft? _werbung;
        /// <summary>
        /// Non-null only while waiting for a running editor to save and quit; while it is set, the
        /// editor button acts as cancel.
        /// </summary>
        private CancellationTokenSource? _editorWarten;
        /// <summary>
        /// True for the whole update pass, so timer checks and further clicks stay out.
        /// </summary>
        private bool _editorLaeuft;

        public DownloadSeite()
        {
            InitializeComponent();
            BannerLaden();
            // Loaded can fire again when the control is put back into the visual tree, so the
            // checks then run again.
            Loaded += async (_, _) =>
            {
                await NordPruefenAsync();
                await EditorPruefenAsync();
                await WerbungPruefenAsync();
            };
            // Alle fünf Minuten nachsehen, ob es eine neue Editor-Fassung gibt –
            // wenn jemand hier offen stehen bleibt, soll er es mitbekommen.
            var uhr = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
            // While an update runs, this check would reset the button text and re-enable it in the
            // middle of the progress display, so it is skipped.
            uhr.Tick += async (_, _) =>
            {
                if (!_editorLaeuft && IsVisible) await EditorPruefenAsync();
            };
            // Nothing in this class stops the timer.
            uhr.Start();
        }

        private readonly Zustand _z = Zustand.Aktuell;

        private async Task NordPruefenAsync()
        {
            // Without an account an empty session string is sent.
            var a = await Erweiterung.AuskunftAsync(_z.Konto?.Sitzung ?? "");
            _nordStand = a?.stand ?? "";
            // null means no answer. The checks run in this order: reachable, then present, then
            // permitted; only after all three is the size shown.
            if (a == null)
            {
                TxtNord.Text = Sprache.T("Der DorviVex-Server ist gerade nicht erreichbar.");
                KnopfNord.Content = Sprache.T("Nicht erreichbar");
                KnopfNord.IsEnabled = false;
                return;
            }
            if (!a.vorhanden)
            {
                TxtNord.Text = Sprache.T("Sobald das Update steht, kommt der Download hierher.");
                KnopfNord.Content = Sprache.T("Noch nicht verfügbar");
                KnopfNord.IsEnabled = false;
                return;
            }
            if (!a.erlaubt)
            {
                TxtNord.Text = Sprache.T("Exklusiv für Unterstützer – oben rechts mit Patreon anmelden.");
                KnopfNord.Content = Sprache.T("Nur für Unterstützer");
                KnopfNord.IsEnabled = false;
                return;
            }
            // Bytes to MB, for example 157286400 / 1024 / 1024 = 150; N0 rounds to a whole number
            // using the current culture's separators.
            double mb = a.groesse / 1024.0 / 1024.0;
            TxtNord.Text = Sprache.T("Wird direkt nach OMSI 2 eingebaut ({0} MB).", $"{mb:N0}");
            KnopfNord.Content = Sprache.T("Herunterladen & einbauen");
            KnopfNord.Style = (Style)FindResource("AccentButton");
            KnopfNord.IsEnabled = true;
        }

        private async Task EditorPruefenAsync()
        {
            var a = await EditorStart.AuskunftAsync();
            // Both a failed request and a missing permission hide the tile.
            if (a == null || !a.darf)
            {
                // Nicht freigeschaltet – die Kachel verschwindet und die Zeile
                // rechnet neu, statt einen grauen Aufruf stehen zu lassen.
                KachelEditor.Visibility = Visibility.Collapsed;
                // The column count drops by one, so the remaining tiles share the row.
                Kacheln.Columns = 5;
                return;
            }
            KachelEditor.Visibility = Visibility.Visible;
            Kacheln.Columns = 6;

            // Reset first, so a failed parse leaves it empty, which means unknown.
            _editorStand = "";
            try
            {
                // The stand is JSON text with a string property named version. Bad JSON, a missing
                // property or a non-string value throws, and the empty catch leaves the version
                // empty.
                if (!string.IsNullOrEmpty(a.stand)) _editorStand = System.Text.Json.JsonDocument.Parse(a.stand).RootElement.GetProperty("version").GetString() ?? "";
            }
            catch { }
            EditorBeschriften();
        }

        private void EditorBeschriften()
        {
            // An editor counts as installed when a path to its executable is known.
            bool da = EditorStart.InstallierteExe.Length > 0;
            // Example: installed 1.2, server 1.3, so aktuell is false and the button reads
            // Aktualisieren. If the server version is empty, any installed copy counts as current.
            bool aktuell = da && (_editorStand.Length == 0 || _editorStand == EditorStart.InstallierteFassung);

            // Only when the server has no version and nothing is installed.
            if (_editorStand.Length == 0 && !da)
            {
                TxtEditor.Text = Sprache.T("Der Editor liegt noch nicht auf dem Server.");
                KnopfEditor.Content = Sprache.T("Noch nicht verfügbar");
                KnopfEditor.IsEnabled = false;
                return;
            }
            // Three cases: current, installed but older (with a note if the editor is running),
            // and not installed.
            TxtEditor.Text = aktuell
                ? Sprache.T("Installiert: Fassung {0}", EditorStart.InstallierteFassung)
                : da
                    ? Sprache.T("Neue Fassung {0} verfügbar", _editorStand) + (EditorStart.Laeuft ? " – " + Sprache.T("„Aktualisieren“ speichert die offene Karte im Editor, aktualisiert und startet ihn wieder.") : "")
                    : Sprache.T("Rund 3,5 GB, wird lokal installiert.");
            // These labels match the three paths EditorGeklickt takes.
            KnopfEditor.Content = aktuell ? Sprache.T("Editor starten") : (da ? Sprache.T("Aktualisieren") : Sprache.T("Herunterladen"));
            KnopfEditor.IsEnabled = true;
        }

        // --------------------------------------------------------------- werben
        private async Task WerbungPruefenAsync()
        {
            _werbung = await FreundeWerben.AuskunftAsync();
            // Hidden when there is no answer or no code, or when the campaign is over and has
            // neither valid nor pending referrals. Example: aktiv false, gueltig 0, offen 2 gives
            // 2, so the tile stays visible.
            if (_werbung == null || string.IsNullOrEmpty(_werbung.code) || (!_werbung.aktiv && _werbung.gueltig + _werbung.offen == 0))
            {
                KachelWerbung.Visibility = Visibility.Collapsed;
                return;
            }
            KachelWerbung.Visibility = Visibility.Visible;
            WerbungBeschriften();
        }

        private void WerbungBeschriften()
        {
            // Only called after the null check or after assigning a non-null answer.
            var w = _werbung!;
            TxtWerbungLink.Text = w.link ?? "";
            TxtWerbungCode.Text = Sprache.T("Code: {0}", w.code ?? "");
            TxtWerbungZeit.Text = Zeitraum(w.von, w.bis, w.aktiv);
            TxtWerbungLose.Text = Sprache.T("Deine Lose: {0} von höchstens {1} · {2} gültig · {3} noch in der 14-Tage-Frist · {4} entfallen", w.lose, w.max, w.gueltig, w.offen, w.ungueltig);
            if (!string.IsNullOrEmpty(w.werber)) TxtWerbungLose.Text += "   —   " + Sprache.T("Du wurdest geworben von {0}.", w.werber!);
            // The section for entering a referrer appears only when the server allows it.
            BereichNachtrag.Visibility = w.nachtragbar ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Both bounds are parsed with the invariant culture; values without an offset are taken as
        /// UTC and shown in local time. If either bound fails to parse, the result is an empty
        /// string.
        /// </summary>
        private static string Zeitraum(string? von, string? bis, bool aktiv)
        {
            if (!DateTimeOffset.TryParse(von, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var a)
                || !DateTimeOffset.TryParse(bis, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var e)) return "";
            string t = a.ToLocalTime().ToString("dd.MM.yyyy HH:mm") + " – " + e.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
            return aktiv ? t : Sprache.T("Aktion beendet: {0}", t);
        }

        private void WerbungKopierenGeklickt(object s, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_werbung?.link)) return;
            // Clipboard exceptions are swallowed, and the message below appears either way.
            try { Clipboard.SetText(_werbung.link); } catch { }
            WerbungMeldung(Sprache.T("Link kopiert. Gib ihn nur an Leute weiter, die ihn haben wollen, und sag dazu, dass du damit am Gewinnspiel teilnimmst."));
        }

        private async void WerbungNachtragenGeklickt(object s, RoutedEventArgs e)
        {
            string eingabe = TxtWerbungWerber.Text.Trim();
            if (eingabe.Length == 0) return;
            // The button is disabled during the request, so no second submission is sent.
            KnopfWerbungNachtragen.IsEnabled = false;
            var ergebnis = await FreundeWerben.NachtragenAsync(eingabe);
            KnopfWerbungNachtragen.IsEnabled = true;
            // null means no usable reply; GrundText(null) supplies the message for that case.
            if (ergebnis == null) { WerbungMeldung(FreundeWerben.GrundText(null)); return; }
            if (ergebnis.ok)
            {
                WerbungMeldung(Sprache.T("Danke! {0} ist als dein Werber eingetragen.", ergebnis.werber ?? eingabe));
                // If no fresh info comes back, the old labels stay.
                if (ergebnis.auskunft != null) { _werbung = ergebnis.auskunft; WerbungBeschriften(); }
            }
            else WerbungMeldung(FreundeWerben.GrundText(ergebnis.grund));
        }

        private void WerbungMeldung(string text)
        {
            TxtWerbungMeldung.Text = text;
            TxtWerbungMeldung.Visibility = Visibility.Visible;
        }

        private async void EditorGeklickt(object s, RoutedEventArgs e)
        {
            // Während des Abgleichs ist der Knopf „Abbrechen“.
            if (_editorWarten != null) { _editorWarten.Cancel(); return; }
            // During the download phase the button is disabled anyway; this also ignores any click
            // that still arrives.
            if (_editorLaeuft) return;

            // Was installiert ist, wird sofort geöffnet – prüfen, ob es neuer
            // geworden ist, dauert über die Leitung und braucht den Start nicht.
            if (EditorStart.InstallierteExe.Length > 0 && (_editorStand.Length == 0 || _editorStand == EditorStart.InstallierteFassung))
            {
                KnopfEditor.IsEnabled = false;
                // Returns an error text, or null on success.
                var f = await EditorStart.StartenAsync(false);
                KnopfEditor.IsEnabled = true;
                if (f != null) MeldungsFenster.Hinweis(Window.GetWindow(this), "JalbeRo: Editor", f);
                return;
            }

            // Set before the first await, so the timer and repeat clicks stay out from here on.
            _editorLaeuft = true;
            KnopfEditor.IsEnabled = false;
            BalkenEditor.Visibility = Visibility.Visible;
            // Progress created on the UI thread reports back on it. A negative value switches the
            // bar to indeterminate.
            var fortschritt = new Progress<(string Text, double Wert)>(m =>
            {
                TxtEditor.Text = m.Text;
                BalkenEditor.IsIndeterminate = m.Wert < 0;
                if (m.Wert >= 0) BalkenEditor.Value = m.Wert;
            });
            bool neuStarten = false;

            if (EditorStart.Laeuft)
            {
                // A fresh token per wait; clicking the button now cancels it.
                _editorWarten = new CancellationTokenSource();
                KnopfEditor.Content = Sprache.T("Abbrechen");
                KnopfEditor.IsEnabled = true;
                var (ok, fehler) = await EditorStart.SpeichernUndBeendenAsync(fortschritt, _editorWarten.Token);
                // Disposed and cleared before continuing, so a later click takes the normal path
                // instead of cancelling a finished token.
                _editorWarten.Dispose();
                _editorWarten = null;
                KnopfEditor.IsEnabled = false;
                KnopfEditor.Content = Sprache.T("Aktualisieren");
                // On failure or cancel the pass ends here: the flag is cleared, any error is
                // shown, and a new check restores the labels.
                if (!ok) { BalkenEditor.Visibility = Visibility.Collapsed; _editorLaeuft = false; if (fehler != null) MeldungsFenster.Hinweis(Window.GetWindow(this), "JalbeRo: Editor", fehler); await EditorPruefenAsync(); return; }
                // The editor was running, so it is started again after a successful update.
                neuStarten = true;
            }

            // Error text, or null on success.
            var f2 = await EditorStart.HolenAsync(fortschritt);
            BalkenEditor.Visibility = Visibility.Collapsed;
            _editorLaeuft = false;
            if (f2 != null) MeldungsFenster.Hinweis(Window.GetWindow(this), "JalbeRo: Editor", f2);
            else if (neuStarten)
            {
                // The true flag is used only for this restart after an update.
                var g = await EditorStart.StartenAsync(true);
                if (g != null) MeldungsFenster.Hinweis(Window.GetWindow(this), "JalbeRo: Editor", g);
            }
            // A new check relabels the tile with the now installed version.
            await EditorPruefenAsync();
        }

        /// <summary>
        /// Holt Bremen-Nord und baut es ein. OMSI 2 darf dabei nicht laufen
        /// (die Dateien würden hängenbleiben); nach dem Einbau merkt sich das
        /// Hauptfenster den eingebauten Stand.
        /// </summary>
        private async void NordGeklickt(object s, RoutedEventArgs e)
        {
            // Any process with this name, given without the .exe suffix, blocks the install.
            if (System.Diagnostics.Process.GetProcessesByName("Omsi").Length > 0)
            {
                MeldungsFenster.Hinweis(Window.GetWindow(this), Sprache.T("Bremen-Nord 2027"), Sprache.T("OMSI 2 läuft gerade. Bitte zuerst beenden – sonst lassen sich die Dateien nicht ersetzen."));
                return;
            }
            KnopfNord.IsEnabled = false;
            BalkenNord.Visibility = Visibility.Visible;
            var status = new Progress<(string Phase, int Prozent)>(m =>
            {
                // Phase laden shows the loading text; every other phase shows the install text.
                TxtNord.Text = Sprache.T(m.Phase == "laden" ? "Wird geladen ..." : "Wird eingebaut ...");
                BalkenNord.IsIndeterminate = m.Prozent < 0;
                if (m.Prozent >= 0) BalkenNord.Value = m.Prozent;
            });
            var fehler = await Erweiterung.HolenUndEinbauenAsync(_z.Konto?.Sitzung ?? "", status);
            BalkenNord.Visibility = Visibility.Collapsed;
            if (fehler == null)
            {
                TxtNord.Text = Sprache.T("Eingebaut. Viel Spaß in Bremen-Nord!");
                KnopfNord.Content = Sprache.T("Erneut einbauen");
                // Only reported when hosted in MainWindow, using the stand from the last check.
                if (Window.GetWindow(this) is MainWindow m) m.NordStandMerken(_nordStand);
            }
            else
            {
                MeldungsFenster.Hinweis(Window.GetWindow(this), Sprache.T("Bremen-Nord 2027"), fehler);
                TxtNord.Text = Sprache.T("Der Einbau hat nicht geklappt.");
            }
            // Re-enabled after both outcomes, so a retry is possible.
            KnopfNord.IsEnabled = true;
        }

        /// <summary>
        /// Das Werbebanner. Fehlt die Datei, bleibt der Bereich ausgeblendet
        /// statt einen Fehler zu zeigen.
        /// </summary>
        private void BannerLaden()
        {
            try
            {
                // Resolved against the application's base directory, not the working directory.
                var datei = System.IO.Path.Combine(AppContext.BaseDirectory, BannerDatei);
                if (!File.Exists(datei)) return;
                var bild = new BitmapImage();
                bild.BeginInit();
                // OnLoad reads the whole file at EndInit, so the file is not held open afterwards.
                bild.CacheOption = BitmapCacheOption.OnLoad;
                bild.UriSource = new Uri(datei);
                bild.EndInit();
                Banner.Source = bild;
                BannerBereich.Visibility = Visibility.Visible;
            }
            catch (Exception ex) { Protokoll.Fehler("Werbebild laden", ex); }
        }

        /// <summary>
        /// Each of these handlers opens its fixed address in the browser.
        /// </summary>
        private void Lv1Geklickt(object s, RoutedEventArgs e) => SpielStarter.ImBrowserOeffnen(Lv1);
        private void Lv2Geklickt(object s, RoutedEventArgs e) => SpielStarter.ImBrowserOeffnen(Lv2);
        private void BannerGeklickt(object s, MouseButtonEventArgs e) => SpielStarter.ImBrowserOeffnen(Ziel);
        private void KaufenGeklickt(object s, RoutedEventArgs e) => SpielStarter.ImBrowserOeffnen(Kauf);
    }
}
