namespace JalbeRo;

/// <summary>
/// Fahrtrouten (.ttr) eines Fahrplans: je Datei eine Kette von Gleisstücken, benannt nach der
/// Datei ohne Endung. Nach jedem "[trackentry]" folgen die Kennung des Objekts oder Splines und
/// die Nummer seines Pfads. Die Stelle in der Kette ist die Eintragsnummer, auf die die Halte
/// einer Fahrt (trackEntry) zeigen.
/// </summary>
internal sealed class Ttr
{
    public struct Kette
    {
        public string Name;
        public List<(uint objekt, int pfad)> Stuecke;
    }

    public List<Kette> Ketten { get; } = new();

    /// <summary>Anzahl der Dateien, die eine Kette ergaben.</summary>
    public int Zahl => Ketten.Count;

    /// <summary>Alle Einträge über alle Ketten.</summary>
    public int Eintraege { get; private set; }

    /// <summary>
    /// Liest die Dateien der Reihe nach; fehlende oder unlesbare werden übersprungen. Null, wenn
    /// keine Datei einen lesbaren Eintrag hatte.
    /// </summary>
    public static Ttr? Laden(IEnumerable<string> dateien)
    {
        var ttr = new Ttr();
        foreach (var datei in dateien)
        {
            string[] z;
            try { z = HalteDatei.Zeilen(datei); }
            catch { continue; }
            var stuecke = new List<(uint objekt, int pfad)>();
            for (int i = 0; i < z.Length; i++)
            {
                if (!z[i].Equals("[trackentry]", StringComparison.OrdinalIgnoreCase)) continue;
                // Ein unlesbarer Eintrag bleibt als Lücke (0, -1) stehen, damit die Nummern der
                // folgenden Einträge zu den trackEntry-Werten der Halte passen.
                if (i + 2 < z.Length && uint.TryParse(z[i + 1], out var objekt) && int.TryParse(z[i + 2], out var pfad))
                    stuecke.Add((objekt, pfad));
                else
                    stuecke.Add((0, -1));
                i += 2;
            }
            // Eine Datei ohne einen lesbaren Eintrag ergibt keine Kette.
            if (!stuecke.Any(s => s.pfad >= 0)) continue;
            ttr.Ketten.Add(new Kette { Name = Path.GetFileNameWithoutExtension(datei), Stuecke = stuecke });
            ttr.Eintraege += stuecke.Count;
        }
        return ttr.Ketten.Count > 0 ? ttr : null;
    }
}
