/*
 * Hosts a web page in a WinForms WebView2 control placed in the page's host element, starts it
 * once the page is loaded, and disposes it on unload. StartenAsync prepares a per-user profile
 * folder, initializes the control and navigates to the page. Any failure is logged, the status and
 * explanatory texts are swapped, and the page is opened in the system browser through Extern,
 * which the browser button also calls.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DorviVex.Launcher.Services;

using FontFamily = System.Windows.Media.FontFamily;

namespace DorviVex.Launcher.Views;

/// <summary>
///     Die Leitstelle als eingebettete Webseite (WebView2); ohne Runtime wird sie im Browser geoeffnet.
/// </summary>
public partial class LeitstelleSeite
{
    const string Adresse = "https://leitstelle.example/leitstelle.php";

    readonly Microsoft.Web.WebView2.WinForms.WebView2 _web = new();

    public LeitstelleSeite()
    {
        InitializeComponent();
        TxtFunk.Text = Sprache.T("Solange diese Seite offen ist und JalbeRo läuft, hört die Leitstelle den Funk: Ein Leitstellenruf eines Fahrers geht an die Disponenten dieser Karte und an sonst niemanden. Gesprochen wird mit derselben Sprechtaste wie im Bus – hier auch ohne laufendes OMSI, und solange du im Dienst bist, ist es eine Durchsage an alle Fahrer deiner Karte. Den offenen Funk hörst du, wenn du selbst in der Nähe fährst: Er reicht einen Kilometer weit.");
        _web.Dock = System.Windows.Forms.DockStyle.Fill;
        Gastgeber.Child = _web;
        Loaded += async (_, _) => await StartenAsync();
        Unloaded += (_, _) =>
        {
            // The control is disposed on every unload, so MainWindow builds a new page for each
            // visit.
            try { _web.Dispose(); } catch { }
        };
    }

    async Task StartenAsync()
    {
        try
        {
            // Keeps the WebView2 user data in a fixed per-user folder under the roaming
            // application data; CreateDirectory does nothing if the folder already exists.
            var profil = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "JalbeRo", "webview");
            Directory.CreateDirectory(profil);
            var umgebung = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, profil);
            // CoreWebView2 stays null until this completes, so the settings, the event hook and
            // the navigation below must come after it.
            await _web.EnsureCoreWebView2Async(umgebung);
            _web.CoreWebView2.Settings.IsStatusBarEnabled = false;
            // target=_blank in derselben Ansicht oeffnen
            _web.CoreWebView2.NewWindowRequested += (_, e) => { e.Handled = true; try { _web.CoreWebView2.Navigate(e.Uri); } catch { } };
            _web.Source = new Uri(Adresse);
            TxtStand.Text = Sprache.T("Eingebettet – dieselbe Anmeldung wie im Client");
        }
        catch (Exception e)
        {
            Protokoll.Schreiben("Leitstelle einbetten: " + e.Message);
            TxtStand.Text = Sprache.T("Eingebettete Ansicht nicht möglich – im Browser geöffnet");
            TxtFunk.Text = Sprache.T("Die eingebettete Ansicht braucht die kostenlose WebView2-Runtime von Microsoft. Im Browser funktioniert die Leitstelle wie gewohnt – nur der Funk erreicht sie dort nicht, denn dafür muss sie im Launcher sitzen.");
            Extern();
        }
    }

    void NeuLaden(object sender, RoutedEventArgs e)
    {
        // Before initialization succeeds, CoreWebView2 is null and the click does nothing; errors
        // from a disposed control are swallowed.
        try { _web.CoreWebView2?.Reload(); } catch { }
    }

    void ImBrowser(object sender, RoutedEventArgs e) => Extern();

    static void Extern()
    {
        // UseShellExecute lets the shell open the address in the default browser; failures are
        // only logged.
        try { Process.Start(new ProcessStartInfo(Adresse) { UseShellExecute = true }); }
        catch (Exception ex) { Protokoll.Schreiben("Leitstelle extern oeffnen: " + ex.Message); }
    }
}
