/*
 * Removes every order of one day and one driver from the shared company's roster unless its status
 * is "gefahren". Each order is deleted separately through the company client, then the page
 * reloads and reports success or a partial result.
 */
using System.Windows;
using System.Windows.Controls;
using DorviVex.Launcher.Services;

namespace DorviVex.Launcher.Views;

/// <summary>
/// Betriebsseite: das gemeinsame Fuhrunternehmen der Freunde mit Mitgliedern, Personalkosten, Gebietslizenzen und Inventar.
/// </summary>
public partial class CompanySeite : UserControl
{
    private async void AuftraegeLeeren(object sender, RoutedEventArgs e)
    {
        // The button's Tag must hold "day|driver"; a missing or malformed Tag ends the handler
        // silently.
        if ((sender as FrameworkElement)?.Tag is not string wert) return;
        var teile = wert.Split('|');
        if (teile.Length != 2) return;
        var tag = teile[0]; var fahrer = teile[1];
        // The driver name is compared case-insensitively, while the day must match exactly.
        var ids = (_stand?.Betrieb?.Auftraege ?? []).Where(a => a.Tag == tag && string.Equals(a.Fahrer, fahrer, StringComparison.OrdinalIgnoreCase) && a.Status != "gefahren").ToList();
        if (ids.Count == 0) return;
        var geloescht = 0; var letzte = "";
        foreach (var a in ids)
        {
            var ant = await CompanyClient.AuftragLoeschenAsync(a.Id);
            // A failed deletion does not stop the loop; only the last error text is kept for the
            // message.
            if (ant.Ok) geloescht++; else letzte = ant.Fehler;
        }
        // Reloading before reporting makes the page show any orders that remained.
        await LadenAsync();
        Melden(geloescht == ids.Count
            ? Sprache.T("Dienstplan entfernt: {0}.", Zahlwort(geloescht, Sprache.T("Fahrt"), Sprache.T("Fahrten")))
            : Sprache.T("{0} entfernt, {1} blieben stehen: {2}", Zahlwort(geloescht, Sprache.T("Fahrt"), Sprache.T("Fahrten")), ids.Count - geloescht, letzte), geloescht == ids.Count);
    }
}
