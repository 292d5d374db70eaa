using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Farbe = System.Windows.Media.Color;

namespace DorviVex.Launcher.Views;

public partial class CompanySeite : UserControl
{
    /// <summary>
    /// One choice button as shown on the page; Waehlbar carries whether it can be picked, separate
    /// from the Zustand text, so both must be set together.
    /// </summary>
    private sealed record WahlKnopf(
        string Schluessel,
        string Titel,
        string Unten,
        string Stand,
        string Zustand,
        System.Windows.Media.Brush Rand,
        System.Windows.Media.Brush Tinte,
        bool Waehlbar);
    /// <summary>
    /// Row records are immutable and compare by value, brushes included by reference, so a changed
    /// row must be replaced, not edited.
    /// </summary>
    private sealed record LeiterZeile(
        string Name,
        string Ab,
        string Zustand,
        System.Windows.Media.Brush Grund,
        System.Windows.Media.Brush Tinte,
        System.Windows.FontWeight Stark);
    private sealed record LevelBedingungZeile(
        string Was,
        string Stand,
        string Zustand,
        System.Windows.Media.Brush Tinte,
        System.Windows.Media.Brush ZustandTinte);
    private sealed record LevelPunktZeile(
        string Plus,
        string Text,
        string Wann,
        System.Windows.Media.Brush Tinte,
        System.Windows.Media.Brush TextTinte);
    private sealed record HofStufeZeile(
        string Titel,
        string Plaetze,
        string Notiz,
        string Zustand,
        System.Windows.Media.Brush Grund,
        System.Windows.Media.Brush Rand,
        System.Windows.Media.Brush Tinte);
    /// <summary>
    /// Nummer is the only numeric field here; every other shown value arrives preformatted as text
    /// or brush.
    /// </summary>
    private sealed record HofWagenZeile(
        long Nummer,
        string Titel,
        string Unten,
        string Platz,
        System.Windows.Media.Brush Grund,
        System.Windows.Media.Brush PlakGrund,
        System.Windows.Media.Brush PlakRand,
        System.Windows.Media.Brush PlakTinte);
}
