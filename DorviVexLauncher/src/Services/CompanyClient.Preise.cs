/*
 * Declares records nested in CompanyClient that map JSON objects to C# values: booking entries, a
 * price table and an application entry, plus an empty part of the Werkstatt record. Each
 * positional parameter carries a JsonPropertyName attribute, so System.Text.Json reads and writes
 * the lowercase keys shown instead of the C# names. When these records are deserialized, they are
 * built through their constructors.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorviVex.Launcher.Services;

public static partial class CompanyClient
{
    public sealed partial record Werkstatt
    {
    }

    /// <summary>
    /// Cent holds a whole number of cents as a long. Datum, Von and Bis default to empty strings,
    /// so an object lacking those keys still deserializes, with those properties set to "" instead
    /// of null.
    /// </summary>
    public sealed record Buchung(
        [property: JsonPropertyName("zeit")] string Zeit,
        [property: JsonPropertyName("art")] string Art,
        [property: JsonPropertyName("cent")] long Cent,
        [property: JsonPropertyName("grund")] string Grund,
        [property: JsonPropertyName("username")] string Username,
        [property: JsonPropertyName("karte")] string Karte,
        [property: JsonPropertyName("umlauf")] string Umlauf,
        [property: JsonPropertyName("linie")] string Linie,
        [property: JsonPropertyName("datum")] string Datum = "",
        [property: JsonPropertyName("von")] string Von = "",
        [property: JsonPropertyName("bis")] string Bis = "");

    /// <summary>
    /// All amounts are long integers. Every parameter except Gebiet, Hof and Fahrzeug has a
    /// default, which is used when its key is missing from the JSON. For example, VerkaufProzent
    /// becomes 50, AlterProzent 1 and AlterMax 50, while every other defaulted field falls back to
    /// 0.
    /// </summary>
    public sealed record Preise(
        [property: JsonPropertyName("gebiet")] long Gebiet,
        [property: JsonPropertyName("hof")] long Hof,
        [property: JsonPropertyName("fahrzeug")] long Fahrzeug,
        [property: JsonPropertyName("fahrzeugGelenk")] long FahrzeugGelenk = 0,
        [property: JsonPropertyName("gebrauchteJeTag")] long GebrauchteJeTag = 0,
        [property: JsonPropertyName("inspektion")] long Inspektion = 0,
        [property: JsonPropertyName("dieselCent")] long DieselCent = 0,
        [property: JsonPropertyName("tanken")] long Tanken = 0,
        [property: JsonPropertyName("waschen")] long Waschen = 0,
        [property: JsonPropertyName("reparatur")] long Reparatur = 0,
        [property: JsonPropertyName("verkaufProzent")] long VerkaufProzent = 50,
        [property: JsonPropertyName("alterProzent")] long AlterProzent = 1,
        [property: JsonPropertyName("alterMax")] long AlterMax = 50,
        [property: JsonPropertyName("gebietZusatz")] long GebietZusatz = 0,
        [property: JsonPropertyName("gebietZusatzErstes")] long GebietZusatzErstes = 0,
        [property: JsonPropertyName("gebietZusatzWeitere")] long GebietZusatzWeitere = 0);

    public sealed partial record Bewerbung(
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("wunsch")] string Wunsch,
        [property: JsonPropertyName("text")] string Text,
        [property: JsonPropertyName("zeit")] string Zeit,
        [property: JsonPropertyName("xp")] long Xp,
        [property: JsonPropertyName("fahrten")] long Fahrten,
        [property: JsonPropertyName("stufe")] long Stufe,
        [property: JsonPropertyName("titel")] string Titel = "");
}
