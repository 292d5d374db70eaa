/*
 * Fills and shows the review panel for a company whose founding request is still waiting for an
 * admin: a heading from short name and full name, an explanatory text, a list of label/value
 * facts, and a withdraw button.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using DorviVex.Launcher.Services;
using static DorviVex.Launcher.Services.CompanyClient;
using T = DorviVex.Launcher.Services.Sprache;

namespace DorviVex.Launcher.Views
{
    public partial class CompanySeite
    {
        // ---------------------------------------------------------------
        // PRÜFUNG (Antrag vor Admin)
        // ---------------------------------------------------------------
        private void AntragZeigen(Betrieb b)
        {
            TxtPruefName.Text = b.Kuerzel + " — " + b.Name;
            TxtPruefText.Text = T.T("Der Gründungsantrag liegt beim Admin-Team. Nach der Genehmigung wird der Betrieb aktiviert, das Startkapital gutgeschrieben und die Betriebsübersicht freigeschaltet.");
            // A new list is assigned on every call, so facts from an earlier company never linger;
            // an empty first map shows a dash.
            ListePruefFakten.ItemsSource = new List<Faktum>
            {
                new Faktum(T.T("UNTERNEHMEN"), b.Name + " (" + b.Kuerzel + ")"),
                new Faktum(T.T("ANTRAG GESTELLT"), Datum(b.Gegruendet)),
                new Faktum(T.T("ERSTES GEBIET"), b.Karte.Length > 0 ? b.Karte : "–"),
                new Faktum(T.T("STATUS"), T.T("wartet auf Admin")),
            };
            // Withdrawing is offered only to the owner, compared case-insensitively with the
            // current user; with no state loaded, an empty name is compared.
            KnopfZurueckziehen.Visibility = string.Equals(b.Inhaber, _stand?.Nutzer ?? "", StringComparison.OrdinalIgnoreCase)
                ? Visibility.Visible : Visibility.Collapsed;
            AbschnittPruefung.Visibility = Visibility.Visible;
        }
    }
}
