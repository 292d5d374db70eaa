/*
 * Declares immutable record types nested in CompanySeite, each holding the values for one list
 * row, mostly preformatted strings alongside the model objects they describe.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using DorviVex.Launcher.Models;
using DorviVex.Launcher.Services;
using static DorviVex.Launcher.Services.Busse;
using static DorviVex.Launcher.Services.Gebrauchtwagen;

namespace DorviVex.Launcher.Views;

public partial class CompanySeite : System.Windows.Controls.UserControl
{
    public sealed partial record MarktZeile(Bus Bus, string Name, string Unten, string Plaetze, string Cta);
    /// <summary>
    /// Besides its display strings, each row keeps its Angebot and two amounts as whole cents in
    /// long fields.
    /// </summary>
    public sealed record GebrauchtZeile(Bus Bus, string Name, string Unten, string Schaeden, string Plaetze, string Cta, Angebot Angebot, string Tag, long Cent, long ReparaturCent);
    /// <summary>
    /// The last three visibilities default to Collapsed, so a caller that omits them gets those
    /// elements hidden and taking no layout space.
    /// </summary>
    public sealed record DienstZeile(
        long Id, string Linie, string Titel, string Unten, string XpText, string Fahrer,
        Plakette Plakette, string LadenText, bool LadenAn, Style LadenStil, Visibility LoeschenSichtbar,
        Visibility AnnehmenSichtbar = Visibility.Collapsed, Visibility AblehnenSichtbar = Visibility.Collapsed, Visibility PlusSichtbar = Visibility.Collapsed);
    /// <summary>
    /// Unlike the other rows with an Id, this row has no Id field.
    /// </summary>
    public sealed record HeuteZeile(string Linie, string Zeit, string Fahrer, Plakette Plakette);
    public sealed partial record OffenerDienstZeile(long Id, string Linie, string Titel, string Unten);
}
