// ReSharper disable InvokeAsExtensionMethod

using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using DorviVex.Launcher.Services;
using Button = System.Windows.Controls.Button;
using Border = System.Windows.Controls.Border;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using Orientation = System.Windows.Controls.Orientation;
using RadioButton = System.Windows.Controls.RadioButton;
using UserControl = System.Windows.Controls.UserControl;
using TextBox = System.Windows.Controls.TextBox;
using CompanyClient = DorviVex.Launcher.Services.CompanyClient;


namespace DorviVex.Launcher.Views
{
    public partial class CompanySeite : UserControl

    {
        /// <summary>Die möglichen Rollen eines Mitglieds.</summary>
        static readonly string[] Rollen = { "fahrer", "dispo", "leitstelle", "werkstatt" };


        // Die einzelnen Rechte, die ein Mitglied haben kann.
        internal static readonly string[] AlleRechte =
        {
            "verwalten", "dienste", "reparieren", "waschen", "tanken", "ausbau",
            "einrichten", "fuhrpark", "verwaltung", "aushang"
        };


        /// <summary>
        /// Fixed list of damage categories, kept in this order.
        /// </summary>
        static readonly string[] SchadensArten = { "Bremsen", "Türen", "Motor", "Getriebe", "Lenkung", "Beleuchtung",
            "Matrix / Anzeige", "Klimaanlage / Heizung", "Reifen", "Karosserie", "Sonstiges" };

        /// <summary>
        /// Each entry pairs a display label with the wagon value to sort by and a direction flag.
        /// Ascending and descending variants reuse the same selector and differ only in the flag,
        /// while wagon number is offered ascending only.
        /// </summary>
        static readonly (string Bezeichnung, Func<CompanyClient.Wagen, long> Wert, bool Aufsteigend)[] Sortierungen =
        {
            ("Wagennummer", w => w.Nummer, true),
            ("Zustand aufsteigend", w => w.Zustand, true),
            ("Zustand absteigend", w => w.Zustand, false),
            ("Tank aufsteigend", w => w.Tank, true),
            ("Tank absteigend", w => w.Tank, false),
            ("Sauberkeit aufsteigend", w => w.Sauber, true),
            ("Sauberkeit absteigend", w => w.Sauber, false)
        };


        /// <summary>
        /// Pads the label to 18 characters so values line up in a monospaced column; a label of 18
        /// or more characters is left as is and the value follows directly. Example: "Tank" gets 14
        /// trailing spaces before the value.
        /// </summary>
        internal static string Feld(string label, string wert) => label.PadRight(18) + wert;

        /// <summary>
        /// Case-insensitive match of the right against the member's list; an empty list yields
        /// false. The rights are passed by ref but only read.
        /// </summary>
        static bool HatRecht(string recht, ref MitgliedsRechte rechte) => rechte.hat.Any(y => string.Equals(y, recht, StringComparison.OrdinalIgnoreCase));

        internal static string AusschreibungText(CompanyClient.Ausschreibung x)
        {
            // Maps the status to a localized one-line summary. Any status other than the four
            // listed, including null, falls through to the withdrawn text.
            var wie = x.Status switch
            {
                "offen" => Sprache.T("+{0} % Fahrgeld · bewerben bis {1} · {2} Bewerbungen", x.Zuschlag, Datum(x.Frist), x.Bewerbungen),
                "vergeben" => Sprache.T("+{0} % Fahrgeld · vergeben an {1} · Saison bis {2}", x.Zuschlag, x.GewinnerName, Datum(x.SaisonBis)),
                "abgeschlossen" => Sprache.T("Saison beendet · gewonnen hatte {0}", x.GewinnerName),
                "leer" => Sprache.T("ohne Bewerber beendet"),
                _ => Sprache.T("zurückgezogen")
            };
            // Free text is appended with a separator only when it is non-empty.
            return wie + (x.Text.Length > 0 ? " · " + x.Text : "");
        }


        /// <summary>
        /// A missing applicant list gives an empty string rather than failing. Each applicant
        /// appears as name and rating.
        /// </summary>
        internal static string BewerberText(CompanyClient.Ausschreibung x) =>
            string.Join("  ·  ", (x.Bewerber ?? new()).Select(b => $"{b.Name} {b.Bewertung}"));


        /// <summary>
        /// Open postings get a warning badge and awarded ones an ok badge. All others get an off
        /// badge whose label follows the same fallback as the summary, so an unknown status also
        /// reads as withdrawn.
        /// </summary>
        internal static Plakette AusschreibungPlakette(CompanyClient.Ausschreibung x) => x.Status switch
        {
            "offen" => Warn(Sprache.T("offen")),
            "vergeben" => Ok(Sprache.T("läuft")),
            _ => Aus(Sprache.T(x.Status == "abgeschlossen" ? "beendet" : x.Status == "leer" ? "leer" : "zurückgezogen"))
        };


        /// <summary>
        /// The main-line suffix is added only when the flag is set.
        /// </summary>
        internal static string AusschreibungTitel(CompanyClient.Ausschreibung x) =>
            Sprache.T("Linie {0} · {1}", x.Linie, x.Karte) + (x.Hauptlinie ? " · " + Sprache.T("Hauptlinie") : "");


        /// <summary>
        /// Collapsed whenever this is not a group; otherwise the toggle decides through Sicht.
        /// </summary>
        internal static Visibility GruppenSicht(bool gruppe, ToggleButton r) => !gruppe ? Visibility.Collapsed : Sicht(r);


        /// <summary>
        /// Builds one legend row: a 12×12 rounded swatch, with fill and border colours looked up by
        /// Farbe, followed by muted text. Rows are appended in call order, so the order of calls is
        /// the order shown.
        /// </summary>
        void LegendenEintrag(string grund, string rand, double dicke, string text)
        {
            var zeile = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 16, 4) };
            zeile.Children.Add(new Border
            {
                Width = 12, Height = 12, CornerRadius = new CornerRadius(3),
                Background = Farbe(grund), BorderBrush = Farbe(rand), BorderThickness = new Thickness(dicke),
                Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center
            });
            zeile.Children.Add(new TextBlock { Text = text, FontSize = 11, Foreground = Farbe("FgMuted"), VerticalAlignment = VerticalAlignment.Center });
            WochenplanLegende.Children.Add(zeile);
        }


        /// <summary>
        /// Immutable row data; as records, instances with equal fields compare equal.
        /// </summary>
        sealed record PostZeile(string Id, string Betreff, string Meta, string Vorschau);
        sealed record PlanFahrt(string Zeit, string Linie, string Weg, string Unten, string Wagen);
    }
}
