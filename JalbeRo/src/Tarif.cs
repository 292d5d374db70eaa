/*
 * Holds the tickets with their prices in cents and their shares, and derives a weighted mean
 * price, a trip price and display lines from them. MittelCent and CentFuer compute the same
 * weighted sum. CentFuer multiplies by the passenger count before rounding.
 */
namespace JalbeRo;

using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// Fahrkartenpreise an einer Stelle. Nur hier ändert man sie.
/// </summary>
internal static class Tarif
{
    internal readonly record struct Posten(string Name, int Cent, double Anteil);

    public static readonly Posten[] Preise =
    {
        new("Einzelticket Erwachsen", 320, 0.6),
        new("Kurzstrecke", 180, 0.2),
        new("Einzelticket Kind", 170, 0.15),
        new("Tagesticket", 930, 0.05),
    };

    /// <summary>Gewogener Mittelpreis. Rundet kaufmännisch.</summary>
    public static int MittelCent()
    {
        // With the listed prices, 192 + 36 + 25.5 + 46.5 gives 300 over a weight of 1.0, so the
        // result is 300.
        double summe = 0, gewicht = 0;
        foreach (var t in Preise)
        {
            if (t.Anteil <= 0) continue;
            summe += t.Cent * t.Anteil;
            gewicht += t.Anteil;
        }
        return gewicht <= 0 ? 0 : (int)Math.Round(summe / gewicht, MidpointRounding.AwayFromZero);
    }

    /// <summary>Preis einer Fahrt: Mittelpreis mal Fahrgaeste. Rundet kaufmännisch.</summary>
    public static long CentFuer(int fahrgaeste)
    {
        // Zero or negative passengers cost nothing. For example, 3 passengers at the mean of 300
        // cost 900.
        if (fahrgaeste <= 0) return 0;
        double summe = 0, gewicht = 0;
        foreach (var t in Preise)
        {
            if (t.Anteil <= 0) continue;
            summe += t.Cent * t.Anteil;
            gewicht += t.Anteil;
        }
        return gewicht <= 0 ? 0 : (long)Math.Round(fahrgaeste * (summe / gewicht), MidpointRounding.AwayFromZero);
    }

    public static List<string> Liste()
    {
        var l = new List<string>();
        foreach (var t in Preise)
            l.Add(t.Name + ": " + (t.Cent / 100.0).ToString("0.00", CultureInfo.InvariantCulture) + " €");
        return l;
    }
}
