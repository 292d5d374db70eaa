using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DorviVex.Launcher.Services;

public static partial class CompanyClient
{
    public sealed partial record Betrieb;

    /// <summary>Ein KI-Disponent.</summary>
    /// <param name="Name">Der Name.</param>
    /// <param name="MaxMin">Die Höchstzeit in Minuten.</param>
    /// <param name="RuheMin">Die Ruhezeit in Minuten.</param>
    /// <param name="Woche">Die verplanten Tage.</param>
    public sealed record KiMitarbeiter(
        [property: JsonPropertyName("name")] string Name = "",
        [property: JsonPropertyName("status")] string Status = "",
        [property: JsonPropertyName("maxMin")] long MaxMin = 600,
        [property: JsonPropertyName("ruheMin")] long RuheMin = 720,
        [property: JsonPropertyName("woche")] List<KiTag> Woche = null);

    /// <summary>Was ein Tag verplant: welchen, wie viele Minuten und wie viele
    /// noch an der Grenze.</summary>
    public sealed record KiTag(
        [property: JsonPropertyName("tag")] string Tag = "",
        [property: JsonPropertyName("verplantMin")] long VerplantMin = 0,
        [property: JsonPropertyName("nochMin")] long NochMin = 0,
        [property: JsonPropertyName("ruheBis")] string RuheBis = "");

    /// <summary>Was das Zeichen vom Einreichen her weiß.</summary>
    public sealed record LogoStand(
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("eingereicht")] string Eingereicht,
        [property: JsonPropertyName("entschieden")] string Entschieden);

    /// <summary>Eine Police: was sie deckt und was sie kostet.</summary>
    public sealed record Police(
        [property: JsonPropertyName("art")] string Art,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("deckung")] string Deckung,
        [property: JsonPropertyName("cent")] long Cent,
        [property: JsonPropertyName("text")] string Text,
        [property: JsonPropertyName("sb")] long Sb,
        [property: JsonPropertyName("sbText")] string SbText,
        [property: JsonPropertyName("laeuft")] bool Laeuft,
        [property: JsonPropertyName("jeText")] string JeText = "",
        [property: JsonPropertyName("einheit")] string Einheit = "",
        [property: JsonPropertyName("anzahl")] long Anzahl = 0);

    /// <summary>Ein Schaden der Vergangenheit.</summary>
    public sealed partial record Schadensfall(
        [property: JsonPropertyName("zeit")] string Zeit,
        [property: JsonPropertyName("wagen")] long Wagen,
        [property: JsonPropertyName("text")] string Text,
        [property: JsonPropertyName("cent")] long Cent,
        [property: JsonPropertyName("centText")] string CentText);
}
