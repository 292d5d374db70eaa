using System.Windows;

namespace DorviVex.Launcher.Services;

/// <summary>
/// Die Farben im Launcher. Ein Schalter tauscht das erste Woerterbuch der Anwendung zwischen
/// FarbenDunkel.xaml und FarbenHell.xaml aus und merkt sich die Wahl in den Einstellungen.
/// </summary>
public static class Farben
{
    public static bool Hell { get; private set; }

    public static event Action? Gewechselt;

    public static void Anwenden()
    {
        bool hell = JalbeRo.Settings.Get("launcher_hell", "0") == "1";
        Setzen(hell);
    }

    public static void Umschalten()
    {
        Setzen(!Hell);
    }

    /// <summary>
    /// Order matters: the dictionary is swapped before the choice is saved and subscribers are
    /// told, so handlers of Gewechselt already see the new brushes.
    /// </summary>
    public static void Setzen(bool hell)
    {
        Hell = hell;
        var ressourcen = Application.Current?.Resources;
        // Without an application or a first merged dictionary, only the property changes; nothing
        // is saved and no event fires.
        if (ressourcen == null || ressourcen.MergedDictionaries.Count == 0) return;

        ressourcen.MergedDictionaries[0] = new ResourceDictionary
        {
            Source = new Uri(hell ? "FarbenHell.xaml" : "FarbenDunkel.xaml", UriKind.Relative)
        };

        JalbeRo.Settings.Save(new Dictionary<string, string>
        {
            ["launcher_hell"] = hell ? "1" : "0"
        });

        // A failure in the external theme call must not stop the event below from firing.
        try { JalbeRo.Th.Setzen(hell); } catch { }
        Gewechselt?.Invoke();
    }
}
