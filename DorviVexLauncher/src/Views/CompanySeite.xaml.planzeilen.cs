/*
 * Declares private immutable row records nested in CompanySeite that carry preformatted strings, a
 * brush and visibility values for display rows.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorviVex.Launcher.Views;

public partial class CompanySeite : UserControl
{
    private sealed partial record StapelFahrt;

    private sealed record StapelZeile(int Nr, string Zeit, string Linie, string Weg, string Unten);

    /// <summary>
    /// WerFarbe and the two Visibility fields are stored as ready WPF values rather than as flags.
    /// </summary>
    private sealed record PlanZeile(
        string Schluessel, string Tag, string Wer, Brush WerFarbe,
        string Unten, string Dauer, Visibility Zuweisen, Visibility Weg);
}
