/*
 * Event handlers for the company page. They assign a duty row's open trips to a staff member,
 * reload the vehicle view when the map system changes, and buy new or used vehicles under the
 * entered car number. Each handler reads its input from the clicked element's Tag and asks for a
 * choice or confirmation through MeldungsFenster. It then calls CompanyClient, refreshes through
 * LadenAsync or NachAsync and reports through Melden. The handlers share page state such as
 * _stand, _dispoLeute, _dispoB, _extraKarte and FeldWagenNr.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DorviVex.Launcher.Services;
using static DorviVex.Launcher.Services.Busse;
using CompanyClient = DorviVex.Launcher.Services.CompanyClient;

namespace DorviVex.Launcher.Views;

public partial class CompanySeite : UserControl
{
    // Die offenen Fahrten eines Dienstplans (Tag und Fahrer) einem Mitarbeiter zuweisen; das Tag des Schalters ist "Datum|Fahrer".
    private async void Zuweisen(object sender, RoutedEventArgs e)
    {
        // The Tag must split into exactly two parts; a Tag with a second '|' gives three parts and
        // the click is ignored.
        var tag = ((sender as FrameworkElement)?.Tag as string)?.Split('|');
        if (tag == null || tag.Length != 2)
            return;
        string tag2 = tag[0], fahrer = tag[1];
        // Without a loaded state or company this list is empty, so no trip matches and the handler
        // returns below.
        List<CompanyClient.Auftrag> alle = _stand?.Betrieb?.Auftraege ?? new List<CompanyClient.Auftrag>();
        // Substring(0, 10) takes the day from the start of Tag; a Tag shorter than ten
        // characters throws here, so every order is expected to carry at least a full date. Only
        // the row's own trips are taken: its driver (matched ignoring case) and not yet driven.
        List<CompanyClient.Auftrag> offen = alle.Where(a => a.Tag.Substring(0, 10) == tag2
            && string.Equals(a.Fahrer, fahrer, StringComparison.OrdinalIgnoreCase) && a.Status != "gefahren").ToList();
        if (offen.Count == 0)
            return;
        // Erst die Mitglieder, dann die KI-Mitarbeiter, jeweils nach Namen sortiert.
        List<string> mitarbeiter = _dispoLeute.Select(m => m.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .Concat((_dispoB?.Ki ?? new List<CompanyClient.KiMitarbeiter>()).Select(k => k.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
            .ToList();
        if (mitarbeiter.Count == 0)
        {
            Melden(Sprache.T("Im Betrieb ist niemand, dem der Dienst zugewiesen werden kann."), false);
            return;
        }
        int v = offen.Min(a => Spanne(a).Item1), en = offen.Max(a => Spanne(a).Item2);
        // The row's own driver is preselected if found by name ignoring case, otherwise the first
        // entry, which exists because an empty list has already returned.
        object vorschlag = mitarbeiter.FirstOrDefault(n => string.Equals(n, fahrer, StringComparison.OrdinalIgnoreCase)) ?? mitarbeiter[0];
        var wahl = MeldungsFenster.Wahl(Window.GetWindow(this), Sprache.T("Zuweisen"),
            Sprache.T("Wer fährt {0} am {1}?", Zahlwort(offen.Count, Sprache.T("Fahrt"), Sprache.T("Fahrten")), Datum(tag2)),
            new[] { (Sprache.T("Mitarbeiter"), (System.Collections.IList)mitarbeiter, vorschlag) })?[0];
        // Cancelling the dialog or getting back anything other than a string ends the handler
        // without changes.
        if (!(wahl is string wer))
            return;
        int gelungen = 0;
        string fehler = "";
        // Trips are assigned one after another, each keeping its own vehicle. A failure does not
        // stop the loop, and only the last error text is kept for the message.
        foreach (CompanyClient.Auftrag a in offen)
        {
            CompanyClient.Antwort ant = await CompanyClient.AuftragZuweisenAsync(a.Id, wer, a.Fahrzeug);
            if (ant.Ok)
                gelungen++;
            else
                fehler = ant.Fehler;
        }
        // The reload comes before the message, so the page shows the new state even after a
        // partial failure.
        await LadenAsync();
        // With three open trips and two successes, the second message reports two assigned, 1
        // still open and the last error.
        if (gelungen == offen.Count)
            Melden(Sprache.T("{0} zugewiesen: {1}.", wer, Zahlwort(gelungen, Sprache.T("Fahrt"), Sprache.T("Fahrten"))), true);
        else
            Melden(Sprache.T("{0} zugewiesen, {1} blieben offen: {2}",
                Zahlwort(gelungen, Sprache.T("Fahrt"), Sprache.T("Fahrten")), offen.Count - gelungen, fehler), false);
    }

    // Auf dem Reiter Fahrer laedt eine neue Wahl des Kartensystems das Fahrzeug neu.
    private async void ExtraKarteGewechselt(object sender, SelectionChangedEventArgs e)
    {
        // Selection changes while the control is loading, or away from the driver tab, trigger no
        // reload.
        if (!IsLoaded || ReiterFahrer?.IsChecked != true)
            return;
        // Choosing the map system that is already loaded does nothing.
        if (FeldExtraKarte.SelectedItem is ComboBoxItem z && z.Tag is string k && k == _extraKarte)
            return;
        await ExtraLadenAsync();
    }

    // Ein neues Fahrzeug unter der eingetragenen Wagennummer kaufen.
    private async void BusKaufen(object sender, RoutedEventArgs e)
    {
        if (!(sender is FrameworkElement fe) || !(fe.Tag is Bus bus))
            return;
        // The number must parse as a positive integer after trimming, so "0", "-3" or "12a" show
        // the hint and abort.
        if (!int.TryParse(FeldWagenNr.Text.Trim(), out int nummer) || nummer <= 0)
        {
            Melden(Sprache.T("Trag zuerst eine Wagennummer ein."), false);
            return;
        }
        string buchstabe = "";
        if (!MeldungsFenster.Frage(Window.GetWindow(this), "JalbeRo: Company",
                Sprache.T("{0} als Wagen {1} auf {2} kaufen?", bus.Anzeige, nummer, KarteKlar(buchstabe))))
            return;
        // The final flag tells the server whether the bus lists any Anhaenger entries.
        var antwort = await CompanyClient.FahrzeugAsync(buchstabe, nummer, bus.Ordner, "", bus.Datei,
            bus.Anhaenger.Length > 0);
        // The number is cleared only on success, so after a failure it stays in the field for
        // another attempt.
        if (antwort.Ok)
            FeldWagenNr.Clear();
        await NachAsync(antwort, ReiterFuhrpark);
    }

    // Gebrauchtkauf: Preis, Rabatt, Laufleistung, Zustand und Schaeden des Angebots werden zur Bestaetigung gezeigt.
    private async void GebrauchtKaufen(object sender, RoutedEventArgs e)
    {
        if (!(sender is FrameworkElement fe) || !(fe.Tag is GebrauchtZeile z))
            return;
        if (!int.TryParse(FeldWagenNr.Text.Trim(), out int nummer) || nummer <= 0)
        {
            Melden(Sprache.T("Trag zuerst eine Wagennummer ein."), false);
            return;
        }
        string buchstabe = "";
        if (!MeldungsFenster.Frage(Window.GetWindow(this), "JalbeRo: Company",
                Sprache.T("{0} gebraucht als Wagen {1} auf {2} kaufen?", z.Bus.Anzeige, nummer, KarteKlar(buchstabe)) +
                "\n\n" + Sprache.T("Preis {0} (−{1} %), {2} km, Zustand {3} %.", Geld(z.Cent), z.Angebot.RabattProzent,
                    (z.Angebot.Meter / 1000).ToString("N0"), z.Angebot.Zustand) + "\n" + z.Schaeden))
            return;
        // The call matches the new-bus purchase, except it is marked as used and passes the
        // offer's Tag to pick that specific offer.
        var antwort = await CompanyClient.FahrzeugAsync(buchstabe, nummer, z.Bus.Ordner, "", z.Bus.Datei,
            z.Bus.Anhaenger.Length > 0, gebraucht: true, angebot: z.Tag);
        if (antwort.Ok)
            FeldWagenNr.Clear();
        await NachAsync(antwort, ReiterFuhrpark);
    }
}
