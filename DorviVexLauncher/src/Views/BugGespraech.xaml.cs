/*
 * Shows the reply thread of one bug report and sends new replies. ZeigenAsync clears the view,
 * fetches the thread through BugClient.VerlaufAsync and hands it to Setzen; Antworten posts
 * through BugClient.AntwortenAsync and also ends in Setzen. _id marks the report on screen, and an
 * async result is only applied to the view if _id still matches after the await. Geaendert passes
 * id and status to the host once a thread was read or answered.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using DorviVex.Launcher.Services;

namespace DorviVex.Launcher.Views
{
    /// <summary>
    /// Gespraech zu einer Bugmeldung: Antworten lesen und antworten.
    /// </summary>
    public partial class BugGespraech : UserControl
    {
        /// <summary>
        /// Report on screen; 0 means none, and replying requires a value above 0.
        /// </summary>
        private long _id;
        private bool _geschlossen;
        /// <summary>
        /// True while a reply is in flight, to keep the send button disabled.
        /// </summary>
        private bool _sendet;

        /// <summary>Meldet Id und Status, nachdem der Verlauf gelesen oder beantwortet wurde.</summary>
        public event System.Action<long, string> Geaendert;

        public BugGespraech()
        {
            InitializeComponent();
        }

        /// <summary>Holt den Verlauf der Meldung und zeigt ihn an.</summary>
        public async Task ZeigenAsync(BugClient.Meldung m)
        {
            // A null report leaves _id at 0, so the reply box stays disabled.
            _id = m?.Id ?? 0;
            TxtHinweis.Text = "";
            if (m == null) { Setzen(new List<BugClient.Antwort>(), false); return; }
            // Grundstellung zeigen, bis der Server antwortet.
            Setzen(new List<BugClient.Antwort>(), m.Geschlossen);
            TxtLeer.Text = Sprache.T("wird geholt ...");

            long fuer = m.Id;
            var (abgerufen, status, hinweis) = await BugClient.VerlaufAsync(m.Id);
            // Another report was opened during the await, so this result is dropped.
            if (fuer != _id) return;
            // On failure the hint text replaces the empty-list text and the cleared view stays.
            if (abgerufen == null) { TxtLeer.Text = hinweis; return; }

            // An empty status keeps the report's own closed flag; otherwise only "geloest" counts
            // as closed.
            Setzen(abgerufen, status.Length > 0 ? status == "geloest" : m.Geschlossen);
            // The host is told only when there were unread replies.
            if (m.Ungelesen > 0) Geaendert?.Invoke(m.Id, status);
        }

        /// <summary>Zeigt einen Verlauf - auch fuer die Probelaeufe.</summary>
        internal void Setzen(List<BugClient.Antwort> antworten, bool geschlossen, long id = -1)
        {
            // The default -1 keeps the current _id; test runs can pass their own id.
            if (id >= 0) _id = id;
            _geschlossen = geschlossen;
            ListeAntworten.ItemsSource = antworten;
            TxtLeer.Text = Sprache.T("Noch keine Antworten.");
            TxtLeer.Visibility = antworten.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            TxtAntwort.IsEnabled = !geschlossen && _id > 0;
            if (geschlossen && _id > 0)
                TxtHinweis.Text = Sprache.T("Diese Meldung ist geschlossen. Tritt der Fehler wieder auf, melde ihn bitte neu.");
            // Recomputes the send button after _geschlossen changed.
            AntwortGeaendert(this, new RoutedEventArgs());
            Rolle.ScrollToEnd();
        }

        private void AntwortGeaendert(object s, RoutedEventArgs e)
        {
            // Returns early while either control is still null.
            if (KnopfAntworten == null || TxtAntwort == null) return;
            // Sending needs no send in flight, an open report, a real id and non-blank text.
            KnopfAntworten.IsEnabled = !_sendet && !_geschlossen && _id > 0
                                       && TxtAntwort.Text.Trim().Length > 0;
        }

        private async void Antworten(object s, RoutedEventArgs e)
        {
            long id = _id;
            _sendet = true;
            AntwortGeaendert(this, e);
            TxtHinweis.Text = Sprache.T("Wird gesendet …");
            var (antworten, status, fehler) = await BugClient.AntwortenAsync(id, TxtAntwort.Text.Trim());
            // Cleared before every branch so the button can be enabled again.
            _sendet = false;
            // Another report is shown now: only report the result, leave the view as it is.
            if (id != _id)
            {
                AntwortGeaendert(this, e);
                // The host still learns of a successful reply to the earlier report.
                if (antworten != null) Geaendert?.Invoke(id, status);
                return;
            }
            // On failure the typed text stays so it can be sent again.
            if (antworten == null)
            {
                TxtHinweis.Text = fehler;
                AntwortGeaendert(this, e);
                return;
            }
            TxtAntwort.Text = "";
            Setzen(antworten, status == "geloest");
            TxtHinweis.Text = Sprache.T("Gesendet.");
            Geaendert?.Invoke(id, status);
        }

        /// <summary>
        /// These members read and drive the view for test runs.
        /// </summary>
        internal bool ProbeKannSchreiben => TxtAntwort.IsEnabled;
        internal int ProbeZahl => (ListeAntworten.ItemsSource as List<BugClient.Antwort>)?.Count ?? 0;
        internal void ProbeTippen(string text) => TxtAntwort.Text = text;
        internal bool ProbeKnopf => KnopfAntworten.IsEnabled;
    }
}
