namespace DorviVex.Launcher.Services;

/// <summary>Gepinnte Lieblingsbusse — das Sternchen hängt einen Bus in der
/// Auswahl oben dran.
/// <para>Gehalten als Dateinamen in einer Live-Einstellung, getrennt nach ›|‹,
/// in der Reihenfolge des Pinnens.</para></summary>
public static class Lieblingsbusse
{
    private const string Schluessel = "single_lieblingsbusse";

    /// <summary>Der eindeutige Name eines Busses.</summary>
    public static string Name(Busse.Bus b) => b.Ordner + "/" + b.Datei;

    /// <summary>
    /// Empty or missing settings give an empty list. Pieces that are only whitespace, as in "a|
    /// |b", are dropped.
    /// </summary>
    private static List<string> Lesen() => JalbeRo.Settings
        .Get(Schluessel, "")
        .Split('|', StringSplitOptions.RemoveEmptyEntries)
        .Select(s => s.Trim())
        .Where(s => s.Length > 0)
        .ToList();

    private static void Schreiben(IEnumerable<string> namen) =>
        JalbeRo.Settings.Save(new Dictionary<string, string> { [Schluessel] = string.Join("|", namen) });

    /// <summary>Liegt der Bus gerade als Lieblingsbus gepinnt?</summary>
    public static bool Ist(Busse.Bus b) =>
        b is not null && Lesen().Any(n => string.Equals(n, Name(b), StringComparison.OrdinalIgnoreCase));

    /// <summary>Schaltet das Sternchen um — gepinnt landet der Bus am Ende der
    /// Reihe, entpinnt fällt er wieder in die alphabetische Ordnung der Liste.</summary>
    public static bool Umschalten(Busse.Bus b)
    {
        if (b is null) return false;
        var namen = Lesen();
        string name = Name(b);
        // Comparison ignores case, so "X/y" and "x/Y" count as the same pin. If a name appears
        // twice, only its first copy is removed.
        int stelle = namen.FindIndex(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
        if (stelle >= 0) namen.RemoveAt(stelle);
        else namen.Add(name);
        Schreiben(namen);
        // A return of false means the bus was unpinned. A null bus also returns false and leaves
        // the settings untouched.
        return stelle < 0; // true = jetzt gepinnt
    }

    /// <summary>Die Busse in der Ordnung, die das Fenster zeigt: gepinnt als
    /// erstes (in der Reihenfolge des Pinnens), der Rest alphabetisch.</summary>
    public static List<Busse.Bus> Sortiert(IEnumerable<Busse.Bus> busse)
    {
        // The list is read once per call and not once per bus. Unpinned buses get int.MaxValue, so
        // they sort after every pinned position.
        var reihe = Lesen();
        return busse
            .OrderBy(b =>
            {
                int stelle = reihe.FindIndex(n => string.Equals(n, Name(b), StringComparison.OrdinalIgnoreCase));
                return stelle >= 0 ? stelle : int.MaxValue;
            })
            .ThenBy(b => b.Hersteller, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(b => b.Typ, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>Eintrag mit ★ davor, wenn er Lieblingsbus ist.</summary>
    public static string Beschriftung(Busse.Bus b) => (Ist(b) ? "★ " : "") + b.Anzeige;
}
