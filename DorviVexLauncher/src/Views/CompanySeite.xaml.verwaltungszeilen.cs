using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorviVex.Launcher.Views;

public partial class CompanySeite : UserControl
{
    /// <summary>Eine Verdienstzeile: Bezeichnung, Wert und eine Notiz.</summary>

    /// <summary>Eine Versicherungszeile: Art, Name, Unterzeile, Selbstbehalt,
    /// Plakette, Knopftext und -stil, und ob sie änderbar ist.</summary>
    public sealed record PoliceZeile(string Art, string Name, string Unten,
        string Selbst, Plakette Plakette, string Knopf, Style Stil, bool Aenderbar);

    /// <summary>Ein Fall: Datum, Text, Betrag, Farbe und Plakette.</summary>
    public sealed record FallZeile(string Datum, string Text, string Betrag, Brush Farbe,
        Plakette Plakette);

    /// <summary>Eine Kampagne: Art, Name, Unterzeile, Wirkung, Plakette,
    /// Knopftext und -stil, und ob sie änderbar ist.</summary>
    public sealed record WerbeZeile(string Art, string Name, string Unten, string Wirkung,
        Plakette Plakette, string Knopf, Style Stil, bool Aenderbar);

    /// <summary>Ein Rechte-Häkchen einer Rolle: Recht, Name, ob es gesetzt ist
    /// und ob es sich ändern lässt.</summary>
    public sealed record RechtHaken(string Rolle, string Recht, string Name,
        bool An, bool Aenderbar);

    /// <summary>Eine Rechte-Zeile pro Rolle: Stand oben, die Häkchen darunter.</summary>
    public sealed record RechtZeile(string Rolle, string Titel, string Unten,
        bool Aenderbar, List<RechtHaken> Haken);
}
