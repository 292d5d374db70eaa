using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorviVex.Launcher.Services;

public static partial class CompanyClient
{
    /// <summary>Ein Schadensauftrag der Werkstatt.</summary>
    public sealed partial record Schaden;

    /// <summary>Eine Extraschicht mit ihren Fahrten und ihrem Lohn.</summary>
    public sealed record ExtraSchicht(
        [property: JsonPropertyName("id")] long Id,
        [property: JsonPropertyName("linie")] string Linie,
        [property: JsonPropertyName("umlauf")] string Umlauf,
        [property: JsonPropertyName("ttl")] string Ttl,
        [property: JsonPropertyName("von")] string Von,
        [property: JsonPropertyName("bis")] string Bis,
        [property: JsonPropertyName("start")] string Start,
        [property: JsonPropertyName("ziel")] string Ziel,
        [property: JsonPropertyName("xp")] long Xp,
        [property: JsonPropertyName("zuschlag")] long Zuschlag,
        [property: JsonPropertyName("karte")] string Karte,
        [property: JsonPropertyName("tag")] string Tag,
        [property: JsonPropertyName("dauerMin")] long DauerMin,
        [property: JsonPropertyName("dauerText")] string DauerText,
        [property: JsonPropertyName("lohnCent")] long LohnCent,
        [property: JsonPropertyName("lohnText")] string LohnText,
        [property: JsonPropertyName("genommen")] bool Genommen,
        [property: JsonPropertyName("fahrer")] string Fahrer,
        [property: JsonPropertyName("meins")] bool Meins,
        [property: JsonPropertyName("fahrt")] string Fahrt = "");

    /// <summary>Was die Extraschichten gerade sagen.</summary>
    public sealed record ExtraStand(
        [property: JsonPropertyName("karte")] string Karte,
        [property: JsonPropertyName("tag")] string Tag,
        [property: JsonPropertyName("jeTag")] long JeTag,
        [property: JsonPropertyName("frei")] long Frei,
        [property: JsonPropertyName("schichten")] List<ExtraSchicht> Schichten,
        [property: JsonPropertyName("haelt")] string Haelt = "");

    /// <summary>
    /// Die Werkstatt: alle Schäden, wie viele offen, in Arbeit und heute
    /// fertig sind, und was die offenen kosten.
    /// </summary>
    public sealed partial record Werkstatt(
        [property: JsonPropertyName("schaeden")] List<Schaden> Schaeden,
        [property: JsonPropertyName("offen")] long Offen,
        [property: JsonPropertyName("inArbeit")] long InArbeit,
        [property: JsonPropertyName("heuteFertig")] long HeuteFertig,
        [property: JsonPropertyName("offeneKosten")] long OffeneKosten,
        [property: JsonPropertyName("offeneKostenText")] string OffeneKostenText,
        [property: JsonPropertyName("darfArbeiten")] bool DarfArbeiten);
}
