using System;
using System.Windows;
using DorviVex.Launcher.Models;
using DorviVex.Launcher.Services;

namespace DorviVex.Launcher.Views
{
    public partial class BeitragsFenster : Window
    {
        /// <summary>
        /// Kept for the link button, which opens this post's LinkUrl.
        /// </summary>
        private readonly Post _post;

        /// <summary>Eigenes Fenster, damit ein Beitrag auch außerhalb des Rahmens gelesen wird.</summary>
        public BeitragsFenster(Post post)
        {
            InitializeComponent();
            _post = post;
            DataContext = post;
            Title = post.Titel;
        }

        /// <summary>
        /// Opens the post modally and returns only after its window is closed. Any error is logged
        /// and shown as a notice instead of being thrown.
        /// </summary>
        public static void Zeigen(Post post, DependencyObject herkunft)
        {
            try
            {
                Protokoll.Schreiben("Beitrag oeffnen: " + post.Titel);
                var fenster = new BeitragsFenster(post);

                // Als Dialog muss das Fenster einen laufenden Besitzer haben. Ist
                // dieser gerade nicht mehr einsatzfaehig (schliesst, ist ausgeblendet
                // oder noch gar nicht geladen), wird der Beitrag mittig auf dem
                // Bildschirm geoeffnet.
                var besitzer = GetWindow(herkunft);
                if (besitzer != null && besitzer.IsLoaded && besitzer.IsVisible
                    && besitzer.WindowState != WindowState.Minimized)
                {
                    // With an owner the dialog stays in front of the launcher and is minimised
                    // with it.
                    fenster.Owner = besitzer;
                }
                else
                {
                    Protokoll.Schreiben("Kein taugliches Besitzerfenster - Beitrag wird mittig auf dem Bildschirm geoeffnet.");
                    fenster.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                }

                // Blocks until the dialog closes, so the next log line marks the close.
                fenster.ShowDialog();
                Protokoll.Schreiben("Beitrag geschlossen: " + post.Titel);
            }
            catch (Exception ex)
            {
                Protokoll.Fehler("Beitrag oeffnen", ex);
                MeldungsFenster.Hinweis(Window.GetWindow(herkunft), Sprache.T("Beitrag"),
                    Sprache.T("Der Beitrag konnte nicht geöffnet werden.") + "\n\n" + ex.Message);
            }
        }

        private void LinkOeffnen(object s, RoutedEventArgs e) => SpielStarter.ImBrowserOeffnen(_post.LinkUrl);
        private void Zu(object s, RoutedEventArgs e) => Close();
    }
}
