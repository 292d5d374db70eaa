/*
 * Sealed records holding ready-to-show values for the company page's rows (texts, brushes, grid
 * lengths, Visibility flags), compared by value.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorviVex.Launcher.Views;

public partial class CompanySeite : UserControl
{
    /// <summary>
    /// A text with its own background, border and text brushes; several row records embed one.
    /// </summary>
    public sealed record Plakette(string Text, Brush Grund, Brush Rand, Brush Schrift);
    /// <summary>
    /// Voll and Leer are GridLength values, so one bar can be split between two grid columns.
    /// </summary>
    public sealed record Balken(string Label, string Wert, GridLength Voll, GridLength Leer, Brush Farbe);
    public sealed partial record MitgliedZeile(string Initialen, string Name, string Unten, Plakette Plakette, List<string> Rollen, int RolleIndex, Visibility KnoepfeSichtbar);
    public sealed record BewerbungZeile(string Name, string Unten, string Text, Visibility TextSichtbar);
    public sealed record EinladungZeile(long Betrieb, string Name, string Unten);
    public sealed record OffeneEinladungZeile(string Name, string Unten, Plakette Plakette);
    public sealed record FremdZeile(long Id, string Kuerzel, string Name, string Unten, string Leute, Plakette Plakette, string Cta, bool CtaAn);
}
