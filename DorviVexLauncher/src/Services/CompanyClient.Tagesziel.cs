using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorviVex.Launcher.Services;

public static partial class CompanyClient
{
    /// <summary>
    /// AusBewerber carries no JsonPropertyName attributes, so its JSON keys depend on the
    /// serializer options where it is read, unlike the pinned lowercase keys of the other records.
    /// </summary>
    /// <summary>
    /// The attribute names must match the server's keys exactly. If a key is missing, that
    /// parameter keeps its default (null, 0 or false), so Titel or Text can be null.
    /// </summary>
    public sealed record TagesZiel(
        [property: JsonPropertyName("schluessel")] string Schluessel,
        [property: JsonPropertyName("titel")] string Titel,
        [property: JsonPropertyName("text")] string Text,
        [property: JsonPropertyName("ist")] long Ist,
        [property: JsonPropertyName("soll")] long Soll,
        [property: JsonPropertyName("einheit")] string Einheit,
        [property: JsonPropertyName("fortschritt")] int Fortschritt,
        [property: JsonPropertyName("geschafft")] bool Geschafft,
        [property: JsonPropertyName("cent")] long Cent);
    public sealed record TagesSerie(
        [property: JsonPropertyName("tage")] long Tage,
        [property: JsonPropertyName("naechsteTage")] long NaechsteTage,
        [property: JsonPropertyName("naechsterTitel")] string NaechsterTitel,
        [property: JsonPropertyName("naechsteCent")] long NaechsteCent,
        [property: JsonPropertyName("naechsteXp")] long NaechsteXp,
        [property: JsonPropertyName("offen")] long Offen);
    public sealed record TagesKette(
        [property: JsonPropertyName("tag")] string Tag,
        [property: JsonPropertyName("kurz")] string Kurz,
        [property: JsonPropertyName("da")] bool Da,
        [property: JsonPropertyName("heute")] bool Heute);
    /// <summary>
    /// Groups the goal, streak and week chain into one response. Kette may be null if its key is
    /// absent.
    /// </summary>
    public sealed record TagesZielStand(
        [property: JsonPropertyName("tag")] string Tag,
        [property: JsonPropertyName("ziel")] TagesZiel Ziel,
        [property: JsonPropertyName("serie")] TagesSerie Serie,
        [property: JsonPropertyName("kette")] List<TagesKette> Kette,
        [property: JsonPropertyName("kasseCent")] long KasseCent);
    public sealed partial record AusBewerber(string Name, long Bewertung, long Zufrieden, long Flotte, long Fahrten);
}
