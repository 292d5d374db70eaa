using System.Windows;
using DorviVex.Launcher.Services;

namespace DorviVex.Launcher.Views;

// Die Mitgliederzeile, wie BetriebZeigen sie baut.
public partial class CompanySeite
{
    public sealed partial record MitgliedZeile
    {
        // Name, Rolle als Text, woher das Mitglied kommt; ob seine Rolle sich ändern und es sich
        // entlassen lässt; der Austritt steht nur in der eigenen Zeile.
        public MitgliedZeile(string name, string rolle, string trigger, bool kannRolle, bool kannEntlassen, Visibility austreten)
            : this(CompanySeite.Initialen(name), name, trigger, rolle == RolleName("inhaber") ? Ok(rolle) : Aus(rolle),
                CompanySeite.Rollen.Select(RolleName).ToList(), Math.Max(0, CompanySeite.Rollen.Select(RolleName).ToList().IndexOf(rolle)), Zeigen(kannRolle))
        {
            EntlassenSichtbar = Zeigen(kannEntlassen);
            AustretenSichtbar = austreten;
        }

        public Visibility EntlassenSichtbar { get; init; } = Visibility.Collapsed;
        public Visibility AustretenSichtbar { get; init; } = Visibility.Collapsed;
        public Plakette Dienst { get; init; }
    }

    // Woher das Mitglied kommt, wie der Server es nennt, in der Sprache des Spielers.
    private static string TriggerVon(string definition) => Servertexte.T(definition ?? "") ?? "";
}
