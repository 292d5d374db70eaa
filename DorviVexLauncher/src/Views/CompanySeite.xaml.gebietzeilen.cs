/*
 * Declares immutable records nested in CompanySeite that hold display-ready text, WPF brushes and
 * Visibility values for bindings to use directly.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorviVex.Launcher.Views;

public partial class CompanySeite : UserControl
{
    public sealed record Faktum(string Label, string Wert);

    public sealed record Diensttag(DateTime Datum, string Anzeige)
    {
        /// <summary>
        /// Returning Anzeige makes controls that fall back to ToString, such as a ComboBox without
        /// an item template, show the prepared text.
        /// </summary>
        public override string ToString() => Anzeige;
    }

    public sealed record Schritt(string Nummer, string Titel, string Text);

    /// <summary>
    /// The hint defaults to empty and Collapsed, so a figure built from three values shows no hint.
    /// </summary>
    public sealed record Kennzahl(
        string Wert,
        string Label,
        string Sub,
        string Hinweis = "",
        Visibility HinweisSichtbar = Visibility.Collapsed);

    /// <summary>
    /// Colours and button visibility arrive precomputed; nothing here links Knopf to KnopfSichtbar.
    /// </summary>
    public sealed record SchadenZeile(
        long Id,
        string Wagen,
        string Art,
        string Meta,
        string Beschreibung,
        string Dauer,
        string Kosten,
        string Lage,
        Brush Grund,
        Brush Rand,
        Brush Vorne,
        string Knopf,
        Visibility KnopfSichtbar);

    public sealed partial record GebietZeile(
        string Ordner,
        string Titel,
        string Karte,
        string Unten,
        Plakette Plakette,
        string HofKnopf,
        Visibility HofKnopfSichtbar,
        Visibility PlaetzeSichtbar = Visibility.Collapsed,
        string PlaetzeText = "",
        double PlaetzeBreite = 0d,
        Brush PlaetzeFarbe = null,
        string AusbauNotiz = "",
        string AusbauKnopf = "",
        Visibility AusbauSichtbar = Visibility.Collapsed);
}
