using System.Globalization;

namespace JalbeRo;

/// <summary>
/// Die Fahrscheindatei einer Karte. Die global.cfg der Karte nennt sie nach "[ticketpack]" in
/// der nächsten Zeile, relativ zum OMSI-Ordner; darf ab einem Tag gelten, steht der in der Zeile
/// danach (jjjj-mm-tt). In der Datei folgen auf jedes "[ticket]" Name, Preis und Anteil.
/// </summary>
internal static class Ticketpack
{
    /// <summary>
    /// Die am Tag gültige Fahrscheindatei: unter mehreren die mit dem spätesten Beginn, der nicht
    /// nach dem Tag liegt (ohne Beginn: immer gültig). Leer, wenn keine da ist.
    /// </summary>
    public static string DateiFuer(string omsiOrdner, string kartenOrdner, DateTime tag)
    {
        string[] z;
        try { z = HalteDatei.Zeilen(Path.Combine(kartenOrdner, "global.cfg")); }
        catch { return ""; }
        string datei = "";
        var bester = DateTime.MinValue;
        for (int i = 0; i + 1 < z.Length; i++)
        {
            if (!z[i].Equals("[ticketpack]", StringComparison.OrdinalIgnoreCase)) continue;
            var ab = DateTime.MinValue;
            if (i + 2 < z.Length && DateTime.TryParseExact(z[i + 2], "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var beginn))
                ab = beginn;
            // Bei gleichem Beginn gilt der spätere Eintrag.
            if (ab > tag.Date || ab < bester) continue;
            var pfad = Path.Combine(omsiOrdner, z[i + 1]);
            if (!File.Exists(pfad)) continue;
            datei = pfad;
            bester = ab;
        }
        return datei;
    }

    /// <summary>
    /// Die Fahrscheine der Datei in ihrer Reihenfolge, die die Nummern im Spiel sind. Ein
    /// unlesbarer Preis oder Anteil zählt als 0, damit die Nummern der folgenden stimmen.
    /// </summary>
    public static List<Fahrschein> Lesen(string datei)
    {
        var scheine = new List<Fahrschein>();
        string[] z;
        try { z = HalteDatei.Zeilen(datei); }
        catch { return scheine; }
        for (int i = 0; i + 1 < z.Length; i++)
        {
            if (!z[i].Equals("[ticket]", StringComparison.OrdinalIgnoreCase)) continue;
            scheine.Add(new Fahrschein(z[i + 1], Zahl(z, i + 2), Zahl(z, i + 3)));
            i += 3;
        }
        return scheine;
    }

    /// <summary>Nach Anteil gewogener Mittelpreis in Euro; ohne positiven Anteil 0.</summary>
    public static float Mittelpreis(List<Fahrschein> scheine)
    {
        double summe = 0, gewicht = 0;
        foreach (var f in scheine)
        {
            if (f.Wahrscheinlichkeit <= 0) continue;
            summe += f.Preis * (double)f.Wahrscheinlichkeit;
            gewicht += f.Wahrscheinlichkeit;
        }
        return gewicht > 0 ? (float)(summe / gewicht) : 0f;
    }

    // Dezimalkomma wie Dezimalpunkt.
    private static float Zahl(string[] z, int i)
        => i < z.Length && float.TryParse(z[i].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
            ? v : 0f;
}
