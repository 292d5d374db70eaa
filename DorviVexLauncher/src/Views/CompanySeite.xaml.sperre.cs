/*
 * Toggles an admin block on a company: blocked ones are unblocked at once, others only after a
 * reason is given, and each result goes to NachAsync.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

using DorviVex.Launcher.Services;

namespace DorviVex.Launcher.Views;

public partial class CompanySeite : UserControl
{
    private async void AdminSperren(object sender, RoutedEventArgs e)
    {
        long id = Nummer(sender);
        // Without a loaded admin list an empty one is used, so the click does nothing.
        var ziel = (_admin?.Betriebe ?? new()).FirstOrDefault(x => x.Id == id);
        if (ziel is null) return;

        if (ziel.Status == "gesperrt")
        {
            var entsperrt = await CompanyClient.AdminEntscheidAsync(id, "entsperren", "");
            await NachAsync(entsperrt);
            return;
        }

        var grund = Eingabe(Sprache.T("Warum wird {0} gesperrt?", ziel.Name), "");
        // A null reason stops here; any other reason, even an empty one, is sent.
        if (grund is null) return;
        var gesperrt = await CompanyClient.AdminEntscheidAsync(id, "sperren", grund);
        await NachAsync(gesperrt);
    }

    private void Hilfe(object s, RoutedEventArgs e) => SpielStarter.ImBrowserOeffnen("https://spielportal.example/hilfe.php");
}
