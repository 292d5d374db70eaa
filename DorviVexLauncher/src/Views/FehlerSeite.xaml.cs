/*
 * Bug-report page that gathers a title, a description, a required session log and an optional
 * crash report and OMSI logfile, then sends them with BugClient.MeldenAsync. Each Setzen method
 * stores the path, or "" if the file is missing, and updates the labels beside it. Pruefen then
 * decides whether Send is enabled from the text fields, the log and crash-report size limits and
 * the _sendet flag. The lower part lists the user's own reports: it reloads on every Loaded and
 * whenever Gespraech reports a change. _stillWaehlen keeps programmatic list updates from opening
 * the conversation.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DorviVex.Launcher.Services;
using Microsoft.Win32;

namespace DorviVex.Launcher.Views
{
    public partial class FehlerSeite : UserControl
    {
        /// <summary>
        /// Path of the session log to send, or "" when none is chosen; Send stays disabled while it
        /// is empty.
        /// </summary>
        string _log = "";
        string _absturz = "";
        string _omsiLog = "";
        /// <summary>
        /// True while a send is running, so Pruefen keeps the button disabled and a second click
        /// cannot start another send.
        /// </summary>
        bool _sendet;
        /// <summary>
        /// Set once attachments have been suggested, or set directly by ProbeAnhaenge, so Loaded
        /// does not search again.
        /// </summary>
        bool _vorgeschlagen;
        /// <summary>
        /// True while Zeigen replaces the list and its selection; MeineGewaehlt ignores selection
        /// changes during that time.
        /// </summary>
        bool _stillWaehlen;

        public FehlerSeite()
        {
            InitializeComponent();
            LogSetzen(BugClient.NeuestesLog());
            AbsturzSetzen("");
            OmsiLogSetzen("");
            // Die Anhänge einmal vorschlagen, sobald die Seite da ist; die eigenen Meldungen bei jedem Laden holen.
            Loaded += async (_, _) =>
            {
                if (!_vorgeschlagen)
                {
                    _vorgeschlagen = true;
                    // Die Suche läuft im Hintergrund, damit die Seite nicht einfriert.
                    var (absturz, omsiLog) = await System.Threading.Tasks.Task.Run(() =>
                        (BugClient.NeuesterAbsturz(), BugClient.OmsiLogfile()));
                    // The background search can finish after the user has already picked a file,
                    // so it only fills a slot that is still empty.
                    if (_absturz.Length == 0) { AbsturzSetzen(absturz); }
                    if (_omsiLog.Length == 0) { OmsiLogSetzen(omsiLog); }
                }
                await MeineLadenAsync();
            };
            // Änderungen im Gespräch spiegelt die Liste der eigenen Meldungen wider.
            Gespraech.Geaendert += async (id, _) => await MeineLadenAsync(id);
        }

        void LogSetzen(string pfad)
        {
            _log = pfad;
            // An empty or vanished path resets _log to "", which also makes Pruefen reject
            // sending.
            if (pfad.Length == 0 || !File.Exists(pfad))
            {
                _log = "";
                TxtLog.Text = Sprache.T("Kein Protokoll gewählt.");
                TxtLogHinweis.Text = Sprache.T("Die Sitzungsprotokolle liegen unter {0}.", BugClient.LogOrdner);
            }
            else
            {
                var info = new FileInfo(pfad);
                TxtLog.Text = info.Name;
                TxtLogHinweis.Text = Sprache.T("Zuletzt geschrieben {0}, {1} kB.",
                    info.LastWriteTime.ToString("dd.MM.yyyy HH:mm"), Math.Max(1, info.Length / 1024));
                // 15 MB is 15,728,640 bytes. This only adds a warning; Pruefen is what blocks
                // sending above that size.
                if (info.Length > 15L * 1024 * 1024)
                {
                    TxtLogHinweis.Text += " " + Sprache.T("Das Protokoll ist zu groß (höchstens 15 MB).");
                }
            }
            // Re-evaluates the Send button because the log's validity may have just changed.
            Pruefen(this, new RoutedEventArgs());
        }

        void AbsturzSetzen(string pfad)
        {
            _absturz = pfad.Length > 0 && File.Exists(pfad) ? pfad : "";
            if (_absturz.Length == 0)
            {
                TxtAbsturz.Text = Sprache.T("Nicht angehängt.");
                TxtAbsturzHinweis.Text = Sprache.T("Die Absturzberichte liegen neben den Sitzungsprotokollen, das OMSI-Logfile im OMSI-Ordner.");
            }
            else
            {
                var info = new FileInfo(_absturz);
                TxtAbsturz.Text = info.Name;
                TxtAbsturzHinweis.Text = Sprache.T("Zuletzt geschrieben {0}, {1} kB.",
                    info.LastWriteTime.ToString("dd.MM.yyyy HH:mm"), Math.Max(1, info.Length / 1024));
                if (info.Length > 1024 * 1024)
                {
                    TxtAbsturzHinweis.Text += " " + Sprache.T("Der Absturzbericht ist zu groß (höchstens 1 MB).");
                }
            }
            // Pruefen rechecks the crash report's 1 MB limit (1,048,576 bytes).
            Pruefen(this, new RoutedEventArgs());
        }

        void OmsiLogSetzen(string pfad)
        {
            _omsiLog = pfad.Length > 0 && File.Exists(pfad) ? pfad : "";
            if (_omsiLog.Length == 0)
            {
                TxtOmsiLog.Text = Sprache.T("Nicht angehängt.");
                TxtOmsiLogHinweis.Text = "";
                // There is no Pruefen call on this path or at the end, because the OMSI logfile
                // plays no part in enabling Send.
                return;
            }
            var info = new FileInfo(_omsiLog);
            TxtOmsiLog.Text = info.FullName;
            TxtOmsiLogHinweis.Text = Sprache.T("Zuletzt geschrieben {0}, {1} kB.",
                info.LastWriteTime.ToString("dd.MM.yyyy HH:mm"), Math.Max(1, info.Length / 1024));
            // Above 10 MB this page only shows a note; nothing here blocks sending.
            if (info.Length > 10L * 1024 * 1024)
            {
                TxtOmsiLogHinweis.Text += " " + Sprache.T("Größer als 10 MB – es wird gekürzt: Anfang und Ende gehen mit.");
            }
        }

        void AbsturzWaehlen(object s, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = Sprache.T("Absturzbericht wählen"),
                Filter = Sprache.T("Textdateien") + " (*.txt;*.log)|*.txt;*.log|" + Sprache.T("Alle Dateien") + " (*.*)|*.*",
                InitialDirectory = Directory.Exists(BugClient.LogOrdner) ? BugClient.LogOrdner : ""
            };
            if (dialog.ShowDialog(Window.GetWindow(this)) == true) { AbsturzSetzen(dialog.FileName); }
        }

        void OmsiLogWaehlen(object s, RoutedEventArgs e)
        {
            // Opens the dialog in the folder of the currently attached OMSI logfile.
            // GetDirectoryName can return null, for example for a root path, which falls back to
            // "".
            var start = _omsiLog.Length > 0 ? Path.GetDirectoryName(_omsiLog) ?? "" : "";
            var dialog = new OpenFileDialog
            {
                Title = Sprache.T("OMSI-Logfile wählen"),
                Filter = Sprache.T("Textdateien") + " (*.txt;*.log)|*.txt;*.log|" + Sprache.T("Alle Dateien") + " (*.*)|*.*",
                InitialDirectory = start.Length > 0 && Directory.Exists(start) ? start : ""
            };
            if (dialog.ShowDialog(Window.GetWindow(this)) == true) { OmsiLogSetzen(dialog.FileName); }
        }

        /// <summary>
        /// Removing goes through AbsturzSetzen with "", so the labels and the Send button update
        /// the same way as when the file is missing.
        /// </summary>
        void AbsturzEntfernen(object s, RoutedEventArgs e) => AbsturzSetzen("");

        void OmsiLogEntfernen(object s, RoutedEventArgs e) => OmsiLogSetzen("");

        void Pruefen(object s, RoutedEventArgs e)
        {
            // Returns early while any of these controls is still null, so calls made before they
            // exist do nothing.
            if (KnopfSenden == null || TxtTitel == null || TxtBeschreibung == null) { return; }
            var logOk = _log.Length > 0 && File.Exists(_log) && new FileInfo(_log).Length <= 15L * 1024 * 1024;
            // Der Absturzbericht ist freiwillig; wenn er angehängt ist, darf er höchstens 1 MB groß sein.
            var absturzOk = _absturz.Length == 0
                || (File.Exists(_absturz) && new FileInfo(_absturz).Length <= 1024 * 1024);
            KnopfSenden.IsEnabled = !_sendet
                && TxtTitel.Text.Trim().Length > 0
                && TxtBeschreibung.Text.Trim().Length > 0
                && logOk
                && absturzOk;
        }

        /// <summary>
        /// Sets both optional attachments directly and marks suggestions as done, so a later Loaded
        /// will not overwrite them.
        /// </summary>
        internal void ProbeAnhaenge(string absturz, string omsiLog)
        {
            AbsturzSetzen(absturz);
            OmsiLogSetzen(omsiLog);
            _vorgeschlagen = true;
        }

        internal (string Absturz, string OmsiLog) ProbeAnhaengeIst => (_absturz, _omsiLog);

        void LogWaehlen(object s, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = Sprache.T("Protokoll wählen"),
                Filter = Sprache.T("Protokolle") + " (*.log;*.txt)|*.log;*.txt|" + Sprache.T("Alle Dateien") + " (*.*)|*.*",
                InitialDirectory = Directory.Exists(BugClient.LogOrdner) ? BugClient.LogOrdner : ""
            };
            if (dialog.ShowDialog(Window.GetWindow(this)) == true) { LogSetzen(dialog.FileName); }
        }

        async void Senden(object s, RoutedEventArgs e)
        {
            // Disables Send before awaiting, so the request cannot be submitted twice.
            _sendet = true;
            Pruefen(this, e);
            TxtStatus.Text = Sprache.T("Wird gesendet …");

            var (meldungen, fehler) = await BugClient.MeldenAsync(TxtTitel.Text.Trim(), TxtBeschreibung.Text.Trim(),
                _log, _absturz, _omsiLog, default);
            _sendet = false;
            // A null list means the send failed: the error text is shown, the inputs are kept and
            // the button becomes usable again.
            if (meldungen == null)
            {
                TxtStatus.Text = fehler;
                Pruefen(this, e);
                return;
            }

            TxtStatus.Text = Sprache.T("Danke! Die Meldung ist beim Support angekommen.");
            // Only the title and description are cleared on success; the chosen attachments stay
            // as they are.
            TxtTitel.Text = "";
            TxtBeschreibung.Text = "";
            Zeigen(meldungen);
        }

        async System.Threading.Tasks.Task MeineLadenAsync(long waehlen = 0)
        {
            // Errors are ignored here; on failure the list already shown stays unchanged.
            var (meldungen, _) = await BugClient.MeineAsync(default);
            if (meldungen != null) { Zeigen(meldungen, waehlen); }
        }

        internal void Zeigen(System.Collections.Generic.List<BugClient.Meldung> liste, long waehlen = 0)
        {
            // Replacing ItemsSource and SelectedItem raises SelectionChanged. The flag keeps
            // MeineGewaehlt from calling Detail, and with it Gespraech.ZeigenAsync, during that
            // time.
            _stillWaehlen = true;
            ListeMeine.ItemsSource = liste;
            // With waehlen = 42 and a report with Id 42 in the list, that report is selected and
            // only its header is refreshed. With 0 or no match, Detail(null) shows the placeholder
            // instead.
            var gewaehlt = waehlen > 0 ? liste.Find(m => m.Id == waehlen) : null;
            ListeMeine.SelectedItem = gewaehlt;
            _stillWaehlen = false;
            if (gewaehlt == null) { Detail(null); }
            else { DetailKopf(gewaehlt); }
            TxtMeineLeer.Visibility = liste.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            MeineBereich.Visibility = liste.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        async void MeineGewaehlt(object s, SelectionChangedEventArgs e)
        {
            if (_stillWaehlen) { return; }
            await Detail(ListeMeine.SelectedItem as BugClient.Meldung);
        }

        /// <summary>
        /// Null shows the "nothing selected" text. Otherwise the header is filled first and then
        /// the conversation is loaded for that report.
        /// </summary>
        async System.Threading.Tasks.Task Detail(BugClient.Meldung m)
        {
            TxtMeineNichts.Visibility = m == null ? Visibility.Visible : Visibility.Collapsed;
            MeineDetails.Visibility = m == null ? Visibility.Collapsed : Visibility.Visible;
            if (m == null) { return; }
            DetailKopf(m);
            await Gespraech.ZeigenAsync(m);
        }

        /// <summary>
        /// Sets the visibilities itself so Zeigen can show a report's header without going through
        /// Detail.
        /// </summary>
        void DetailKopf(BugClient.Meldung m)
        {
            TxtMeineNichts.Visibility = Visibility.Collapsed;
            MeineDetails.Visibility = Visibility.Visible;
            TxtMeineTitel.Text = m.Kopf;
            TxtMeineStatus.Text = m.StatusText + " · " + m.Wann;
            TxtMeineBeschreibung.Text = m.Beschreibung;
        }
    }
}
