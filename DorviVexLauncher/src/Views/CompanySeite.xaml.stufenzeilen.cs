/*
 * Declares four private, immutable row records nested in CompanySeite, each combining preformatted
 * text fields with WPF brushes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Farbe = System.Windows.Media.Color;

namespace DorviVex.Launcher.Views;

public partial class CompanySeite : UserControl
{
    /// <summary>
    /// Unlike the other rows, this one also carries a FontWeight next to its background and ink
    /// brushes.
    /// </summary>
    private sealed record LeiterZeile(
        string Name,
        string Ab,
        string Zustand,
        System.Windows.Media.Brush Grund,
        System.Windows.Media.Brush Tinte,
        System.Windows.FontWeight Stark);
    /// <summary>
    /// Two brushes are kept so that Zustand can be colored independently of the other text.
    /// </summary>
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
    /// <summary>
    /// This is the only row that also carries a Rand brush.
    /// </summary>
    private sealed record HofStufeZeile(
        string Titel,
        string Plaetze,
        string Notiz,
        string Zustand,
        System.Windows.Media.Brush Grund,
        System.Windows.Media.Brush Rand,
        System.Windows.Media.Brush Tinte);
}
