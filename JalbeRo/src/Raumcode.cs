namespace JalbeRo;

/// <summary>Raumcode: auf das erlaubte Alphabet und höchstens acht Zeichen bereinigt und in den
/// Einstellungen gemerkt.</summary>
internal static class Raumcode
{
    /// <summary>Der aktuelle Raumcode, beim Start aus den Einstellungen gelesen. Leer heißt:
    /// keiner gesetzt.</summary>
    internal static string Aktuell { get; private set; } = Lesen();

    private static string Lesen()
    {
        // Settings errors yield an empty code instead of failing during static initialisation.
        try { return Saeubern(Settings.Get("raumcode", "")); }
        catch { return ""; }
    }

    internal static event Action Geaendert;

    internal static string Saeubern(string roh)
    {
        if (roh == null) return "";
        var sb = new System.Text.StringBuilder(Laenge);
        // Characters outside the alphabet are dropped, not replaced; the result is cut at eight
        // kept characters, so "ab-c 1" becomes "ABC".
        string u = roh.Trim().ToUpperInvariant();
        for (int i = 0; i < u.Length && sb.Length < Laenge; i++)
        {
            char c = u[i];
            if (Alphabet.IndexOf(c) >= 0) sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// 0, 1, I, L and O are not in the alphabet, so they are dropped too.
    /// </summary>
    private const string Alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
    internal const int Laenge = 8;

    /// <summary>Übernimmt einen Raumcode, merkt ihn und meldet die Änderung.</summary>
    internal static void Setzen(string code) => Setzen(code, merken: true);

    internal static void Setzen(string code, bool merken)
    {
        string neu = Saeubern(code);
        // An unchanged cleaned code neither saves nor raises Geaendert.
        if (neu == Aktuell) return;
        Aktuell = neu;
        if (merken)
            try { Settings.Save(new Dictionary<string, string> { ["raumcode"] = neu }); }
            catch { }
        // Handler exceptions are swallowed, so one failing subscriber does not abort the change.
        try { Geaendert?.Invoke(); } catch { }
    }
}
