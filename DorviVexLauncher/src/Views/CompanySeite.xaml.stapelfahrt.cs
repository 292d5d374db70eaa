/*
 * Declares immutable positional records that the partial CompanySeite control uses as row data.
 * Most of them hold preformatted strings together with WPF brushes, so each row's text and colors
 * are fixed when it is built.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DorviVex.Launcher.Services;

namespace DorviVex.Launcher.Views;

public partial class CompanySeite : UserControl
{
    /// <summary>
    /// Grund, PlakGrund, PlakRand and PlakTinte are four separate brushes, so each row sets those
    /// colors independently.
    /// </summary>
    private sealed record HofWagenZeile(
        long Nummer,
        string Titel,
        string Unten,
        string Platz,
        Brush Grund,
        Brush PlakGrund,
        Brush PlakRand,
        Brush PlakTinte);

    private sealed record ChronikZeile(
        string Tag,
        string Text,
        Brush Farbe);

    private sealed record AbrechnungZeile(
        string Label,
        string Wert,
        Brush Farbe);

    /// <summary>
    /// Vorher, Jetzt and Delta are strings, so any arithmetic and formatting must happen before the
    /// row is created.
    /// </summary>
    private sealed record VergleichZeile(
        string Label,
        string Vorher,
        string Jetzt,
        string Delta,
        Brush Farbe);

    /// <summary>
    /// This record is public, unlike the others. KnopfSichtbar and ZurueckSichtbar are per-row
    /// Visibility values, so each row decides on its own whether those controls are shown.
    /// </summary>
    public sealed record AngebotZeile(
        long Id,
        long Wagen,
        string Titel,
        string Unten,
        string Knopf,
        Visibility KnopfSichtbar,
        Visibility ZurueckSichtbar);

    private sealed partial record StapelFahrt(
        int Nr,
        string Tag,
        string Karte,
        string Linie,
        string Umlauf,
        string Ttl,
        string Von,
        string Bis,
        long Xp,
        string Fahrer,
        long Wagen,
        string Fahrt,
        string Start,
        string Ziel,
        string Chrono = "",
        string Einstieg = "");
}
