using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DorviVex.Launcher.Views;

/// <summary>
/// Die Verabredungen in einem eigenen Fenster: oben eine Titelzeile zum Ziehen mit einem Knopf zum Schliessen, darunter die Seite mit der Liste.
/// Es ist hoechstens ein solches Fenster offen.
/// </summary>
public partial class VerabredungenFenster : Window
{
    /// <summary>Es gibt hoechstens einmal die Verabredungen.</summary>
    private static VerabredungenFenster? _offen;

    /// <summary>
    /// Private so windows only come from Zeigen, which keeps the single-window rule.
    /// </summary>
    private VerabredungenFenster() => InitializeComponent();

    /// <summary>Fuer die Probe.</summary>
    internal static VerabredungenFenster FuerProbe() => new();

    /// <summary>Zeigt die Verabredungen; steht ein Fenster schon offen, kommt es nach vorn.</summary>
    public static void Zeigen(Window? besitzer)
    {
        // While a window is open, a second call only brings it to the front and ignores the new
        // owner.
        if (_offen != null)
        {
            _offen.Activate();
            return;
        }
        var fenster = new VerabredungenFenster();
        // A brand-new window can never equal the owner, so this only guards against a null owner.
        if (besitzer != null && !ReferenceEquals(besitzer, fenster))
            fenster.Owner = besitzer;
        _offen = fenster;
        // Clearing the field on close lets the next call create a fresh window.
        fenster.Closed += (_, _) => _offen = null;
        fenster.Show();
    }

    /// <summary>Mit der linken Maustaste an der Titelzeile wird das Fenster gezogen.</summary>
    private void Ziehen(object sender, MouseButtonEventArgs e)
    {
        // DragMove only works while the left button is down, so other buttons are filtered out.
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    /// <summary>Schliessen-Knopf.</summary>
    private void Schliessen(object sender, RoutedEventArgs e) => Close();
}

/// <summary>
/// Die Verabredungen als Seite: die Ansicht allein, ohne Rundherum, mit Platz fuer mehr Eintraege.
/// </summary>
public partial class VerabredungenSeite : UserControl
{
    public VerabredungenSeite()
    {
        InitializeComponent();
        // The separate window has room to scroll, so it shows up to 20 instead of the default 5.
        Ansicht.Hoechstens = 20;  // hier ist Platz fuer mehr als in der Leiste
    }

    /// <summary>Zeigt mitgegebene Verabredungen zur Probe.</summary>
    internal void ProbeTermine(List<Services.TerminClient.Termin> termine) => Ansicht.ProbeTermine(termine);
}
