/*
 * Settings page that copies the shared state's settings into its fields, writes the edited values
 * back, and runs connection checks against the API client and the feed. Each button handler calls
 * Uebernehmen first, so a check always uses what is currently typed rather than what was last
 * applied. After a check, the shared state is refreshed with AktualisierenAsync.
 */
using System.Windows;
using System.Windows.Controls;
using DorviVex.Launcher.Services;

namespace DorviVex.Launcher.Views
{
    public partial class EinstellungenSeite : UserControl
    {
        readonly Zustand _z = Zustand.Aktuell;

        public EinstellungenSeite()
        {
            InitializeComponent();
            var e = _z.Einstellungen;
            TxtApi.Text = e.ApiBasis;
            TxtKey.Password = e.RedaktionsSchluessel;
            ChkFeedAuto.IsChecked = e.PatreonAutomatisch;
            TxtUpdateBasis.Text = e.UpdateBasis;
            ChkUpdate.IsChecked = e.UpdatePruefen;
            RedaktionZeigen();
        }

        /// <summary>
        /// The editorial button shows only while DarfRedigieren is true. It is evaluated again
        /// after each Uebernehmen so it follows the values just applied.
        /// </summary>
        void RedaktionZeigen()
        {
            KnopfRedaktion.Visibility = _z.DarfRedigieren ? Visibility.Visible : Visibility.Collapsed;
        }

        void Uebernehmen()
        {
            var e = _z.Einstellungen;
            e.ApiBasis = TxtApi.Text.Trim();
            e.RedaktionsSchluessel = TxtKey.Password.Trim();
            // IsChecked is a nullable bool, and an indeterminate (null) box counts as false.
            e.PatreonAutomatisch = ChkFeedAuto.IsChecked ?? false;
            e.UpdateBasis = TxtUpdateBasis.Text.Trim();
            e.UpdatePruefen = ChkUpdate.IsChecked ?? false;
            _z.EinstellungenUebernehmen(e);
            RedaktionZeigen();
        }

        void Speichern(object s, RoutedEventArgs e)
        {
            Uebernehmen();
            TxtHinweis.Text = Sprache.T("Gespeichert.");
        }

        async void Testen(object s, RoutedEventArgs e)
        {
            Uebernehmen();
            TxtHinweis.Text = Sprache.T("Teste ...");
            var (liste, fehler) = await _z.Client.HolenAsync();
            // The list is read only when no error came back.
            TxtHinweis.Text = fehler == null ? Sprache.T("Verbindung steht - {0} Beiträge.", liste.Count) : Sprache.T("Fehler: {0}", fehler);
            await _z.AktualisierenAsync();
        }

        async void FeedPruefen(object s, RoutedEventArgs e)
        {
            Uebernehmen();
            TxtFeedHinweis.Text = Sprache.T("Beiträge werden geholt ...");
            // Same pattern as Testen, but against the feed; the message names the feed by its
            // Bezeichnung.
            var (liste, fehler) = await _z.Feed.HolenAsync();
            TxtFeedHinweis.Text = fehler == null
                ? $"{liste.Count} Patreon-Beiträge über den {_z.Feed.Bezeichnung} geladen."
                : "Fehler: " + fehler;
            await _z.AktualisierenAsync();
        }

        void ZurRedaktion(object sender, RoutedEventArgs e)
        {
            (Application.Current.MainWindow as MainWindow)?.Wechseln("redaktion");
        }
    }
}
