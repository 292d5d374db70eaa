using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DorviVex.Launcher.Services;

public static partial class CompanyClient
{
    /// <summary>Ein fremder Betrieb.</summary>
    public sealed record Fremder(
        [property: JsonPropertyName("id")] long Id,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("kuerzel")] string Kuerzel,
        [property: JsonPropertyName("inhaber")] string Inhaber,
        [property: JsonPropertyName("beschreibung")] string Beschreibung,
        [property: JsonPropertyName("werbend")] bool Werbend,
        [property: JsonPropertyName("mitglieder")] long Mitglieder,
        [property: JsonPropertyName("fahrzeuge")] long Fahrzeuge,
        [property: JsonPropertyName("karten")] string Karten,
        [property: JsonPropertyName("beworben")] bool Beworben);

    /// <summary>Die fremden Betriebe samt Erfolgskennzeichen.</summary>
    public sealed record FremdeListe(
        [property: JsonPropertyName("ok")] bool Ok,
        [property: JsonPropertyName("betriebe")] List<Fremder> Betriebe);

    /// <summary>
    /// Ein Betrieb in der Admin-Sicht, mit den offenen Anträgen zu Umbenennung,
    /// Beschreibung und Logo.
    /// </summary>
    public sealed partial record AdminBetrieb(
        [property: JsonPropertyName("id")] long Id,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("kuerzel")] string Kuerzel,
        [property: JsonPropertyName("inhaber")] string Inhaber,
        [property: JsonPropertyName("gestellt")] string Gestellt,
        [property: JsonPropertyName("karte")] string Karte,
        [property: JsonPropertyName("beschreibung")] string Beschreibung,
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("grund")] string Grund,
        [property: JsonPropertyName("mitglieder")] long Mitglieder,
        [property: JsonPropertyName("fahrzeuge")] long Fahrzeuge,
        [property: JsonPropertyName("gebiete")] long Gebiete,
        [property: JsonPropertyName("kasseCent")] long KasseCent,
        [property: JsonPropertyName("neuerName")] string NeuerName = "",
        [property: JsonPropertyName("neuesKuerzel")] string NeuesKuerzel = "",
        [property: JsonPropertyName("umbenennungGestellt")] string UmbenennungGestellt = "",
        [property: JsonPropertyName("neueBeschreibung")] string NeueBeschreibung = "",
        [property: JsonPropertyName("beschreibungGestellt")] string BeschreibungGestellt = "",
        [property: JsonPropertyName("logoStatus")] string LogoStatus = "",
        [property: JsonPropertyName("logoEingereicht")] string LogoEingereicht = "");
}
