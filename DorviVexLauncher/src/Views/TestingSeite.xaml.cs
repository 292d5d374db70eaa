using System.Windows;
using System.Windows.Controls;
using DorviVex.Launcher.Services;

namespace DorviVex.Launcher.Views;

/// <summary>
/// Der Kanal des Launchers: offizielle Fassung oder Testfassung. Wechseln darf nur, wessen
/// Schlüssel den Testzugang hat; zurück zur offiziellen Fassung geht immer. Die neue Fassung
/// holt der Updater beim nächsten Start.
/// </summary>
public partial class TestingSeite : UserControl
{
    public TestingSeite()
    {
        InitializeComponent();
        Zeigen();
        Loaded += async (_, _) =>
        {
            var darf = await LauncherUpdater.TestzugangAsync();
            TxtZugang.Text = Sprache.T(darf switch
            {
                true => "Dein Schlüssel hat den Testzugang.",
                false => "Dein Schlüssel hat keinen Testzugang.",
                null => "Der Update-Server ist gerade nicht erreichbar.",
            });
            KnopfTest.IsEnabled = darf == true && !LauncherUpdater.ImTest;
        };
    }

    private void Zeigen()
    {
        TxtKanal.Text = Sprache.T(LauncherUpdater.ImTest ? "Kanal: Testfassung" : "Kanal: offizielle Fassung")
            + " · " + LauncherUpdater.AktuelleFassung;
        KnopfOffiziell.IsEnabled = LauncherUpdater.ImTest;
    }

    private void TestWaehlen(object s, RoutedEventArgs e)
    {
        LauncherUpdater.Kanal = "test";
        KnopfTest.IsEnabled = false;
        Zeigen();
    }

    private void OffiziellWaehlen(object s, RoutedEventArgs e)
    {
        LauncherUpdater.Kanal = "";
        Zeigen();
    }
}
