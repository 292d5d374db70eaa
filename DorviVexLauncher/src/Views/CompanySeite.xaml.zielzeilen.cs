using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static DorviVex.Launcher.Services.Busse;

namespace DorviVex.Launcher.Views;

public partial class CompanySeite : UserControl
{
    // Gibt Busse und Ersatz-Hinweis gemeinsam zurück.

    // Eine Zeile der Auswahl.
    public sealed record AusZeile(
        long Id, string Titel, string Unten, string Bewerber,
        Visibility BewerberSichtbar, Plakette Plakette, string Knopf, Visibility KnopfSichtbar);

    // Eine Zielzeile mit Fortschritt und Prämie.
    private sealed record ZielZeile(
        string Titel, string Text, string Wert, string Zustand, Brush Grund,
        Brush Rand, Brush Tinte, GridLength Voll, GridLength Leer, Brush Farbe,
        string Praemie, Visibility PraemieSicht);

    // Farben und Kurzform einer Markenzeile.
    private sealed record MarkenTag(string Kurz, string Zeichen, Brush Grund, Brush Rand, Brush Tinte);

    // Ein wählbarer Knopf mit Stand und Zustand.
    private sealed record WahlKnopf(string Schluessel, string Titel, string Unten, string Stand,
        string Zustand, Brush Rand, Brush Tinte, bool Waehlbar);
}
