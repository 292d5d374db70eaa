/*
 * Defines the records that the company service's account data is read into from JSON, with each
 * property mapped to a lowercase key. A Kasse holds a list of SpielerBuchung entries and,
 * optionally, a list of WochenTeil entries. MeineFahrt describes one trip in the same JSON style.
 * Antwort gets a deconstructor so its three result fields can be unpacked in one statement.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace DorviVex.Launcher.Services;

public static partial class CompanyClient
{
    public sealed partial record Antwort
    {
        /// <summary>
        /// The order of the out parameters sets the tuple order, so `var (ok, fehler, keinZugang) =
        /// antwort;` depends on it and breaks if the parameters are reordered.
        /// </summary>
        public void Deconstruct(out bool Ok, out string Fehler, out bool KeinZugang)
        {
            Ok = this.Ok;
            Fehler = this.Fehler;
            KeinZugang = this.KeinZugang;
        }
    }
    /// <summary>
    /// Amounts are signed whole numbers, so a booking of -250 lowers the total by 250.
    /// </summary>
    public sealed record SpielerBuchung(
        [property: JsonPropertyName("zeit")]   string Zeit,
        [property: JsonPropertyName("art")]    string Art,   // "lohn" oder "buchung"
        [property: JsonPropertyName("cent")]   long   Cent,  // gut (+) / soll (-)
        [property: JsonPropertyName("grund")]  string Grund);
    /// <summary>
    /// The trailing parameters have defaults, so JSON without the week or business keys still
    /// deserializes. Woche is then null, so callers must check it before looping.
    /// </summary>
    public sealed record Kasse(
        [property: JsonPropertyName("nutzer")]      string Nutzer,
        [property: JsonPropertyName("kasseCent")]   long KasseCent,
        [property: JsonPropertyName("lohnJeXp")]    long LohnJeXp,
        [property: JsonPropertyName("lohnProzent")] long LohnProzent,
        [property: JsonPropertyName("buchungen")]   List<SpielerBuchung> Buchungen,
        [property: JsonPropertyName("woche")]       List<WochenTeil>? Woche = null,
        [property: JsonPropertyName("wocheCent")]   long WocheCent = 0,
        [property: JsonPropertyName("wocheText")]   string WocheText = "",
        [property: JsonPropertyName("betrieb")]     long Betrieb = 0,
        [property: JsonPropertyName("betriebName")] string BetriebName = "",
        [property: JsonPropertyName("betriebKasse")] long BetriebKasse = 0);

    /// <summary>
    /// Anzahl is a count that goes with each weekly amount.
    /// </summary>
    public sealed record WochenTeil(
        [property: JsonPropertyName("art")]    string Art,
        [property: JsonPropertyName("cent")]   long Cent,
        [property: JsonPropertyName("text")]   string Text,
        [property: JsonPropertyName("anzahl")] long Anzahl);
    public sealed partial record MeineFahrt(
        [property: JsonPropertyName("datum")]     string Datum,
        [property: JsonPropertyName("karte")]     string Karte,
        [property: JsonPropertyName("bus")]       string Bus,
        [property: JsonPropertyName("linie")]     string Linie,
        [property: JsonPropertyName("ziel")]      string Ziel,
        [property: JsonPropertyName("meter")]     long Meter,
        [property: JsonPropertyName("sekunden")]  long Sekunden,
        [property: JsonPropertyName("xp")]        long Xp,
        [property: JsonPropertyName("grund")]     string Grund,
        [property: JsonPropertyName("von")]       string Von,
        [property: JsonPropertyName("bis")]       string Bis,
        [property: JsonPropertyName("umlauf")]     string Umlauf = "",
        [property: JsonPropertyName("puenktlich")] bool Puenktlich = false);
}
