namespace DorviVex.Launcher.Services;

/// <summary>
/// Die Übersetzungen der Oberfläche für <see cref="Sprache.T(string)"/>: je deutschem Satz eine
/// Reihe en, fr, es, pt. Nicht dieselbe Tabelle wie Servertexte.Genau (die Antworten des Servers).
/// Ein Satz ohne Eintrag bleibt deutsch; eingetragen ist noch keiner.
/// </summary>
public static class SpracheTexte
{
    public static readonly Dictionary<string, string[]> Woerter = new();
}
