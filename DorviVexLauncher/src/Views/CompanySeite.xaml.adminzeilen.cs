/*
 * Declares immutable records nested in the page class that carry preformatted text, Visibility
 * flags, brushes and images for rows to bind to, plus one record pairing a list of buses with a
 * flag.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DorviVex.Launcher.Services;
using static DorviVex.Launcher.Services.Busse;

namespace DorviVex.Launcher.Views;

public partial class CompanySeite
{
    /// <summary>
    /// Only BalkenBreite is numeric; the other values arrive as finished strings.
    /// </summary>
    public sealed record TopLinieZeile(string Linie, string Meta, string Xp, double BalkenBreite);
    public sealed record FahrtZeile(string Datum, string Linie, string Dienst, string Xp,
        string Verdienst, Plakette Plakette, string Rechnung, Visibility RechnungSichtbar);
    public sealed record AdminLogoZeile(long Id, string Name, string Unten, Plakette Plakette,
        Visibility OffenSichtbar, Brush Schach, ImageSource Bild);
    /// <summary>
    /// The last two visibilities default to Collapsed, so callers that omit them get those elements
    /// hidden.
    /// </summary>
    public sealed record AdminZeile(long Id, string Kuerzel, string Name, string Unten,
        string Notiz, Visibility NotizSichtbar, Plakette Plakette, Visibility OffenSichtbar,
        Visibility SperrSichtbar, string SperrText,
        Visibility UmbenennSichtbar = Visibility.Collapsed,
        Visibility BeschreibungSichtbar = Visibility.Collapsed);
    /// <summary>
    /// Record equality compares Busse by list reference, not by content.
    /// </summary>
    internal sealed record WagenBusse(System.Collections.Generic.List<DorviVex.Launcher.Services.Busse.Bus> Busse, bool Ersatz);
}
