/*
 * Defines the JSON shapes for a business and its yard, mapped with System.Text.Json, where each
 * JSON property name is given explicitly and not taken from the C# name. Hof gets two lists that
 * start empty. Betrieb is a positional record, so deserialization fills it through its
 * constructor, and `[property: ...]` puts each name attribute on the generated property. The
 * optional parameters supply values for keys the JSON leaves out. For example, a payload without
 * "lohnProzent" yields LohnProzent 25, and one without "zufrieden" yields -1. Both records are
 * immutable after construction, so a change needs a `with` copy.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorviVex.Launcher.Services;

public static partial class CompanyClient
{
    public sealed partial record Hof
    {
        /// <summary>
        /// Starting with an empty list means a payload without "stufen" still leaves a list that
        /// can be enumerated. An explicit JSON null replaces it with null, because System.Text.Json
        /// then calls the init setter.
        /// </summary>
        [JsonPropertyName("stufen")] public List<HofStufe> Stufen { get; init; } = [];
        /// <summary>
        /// Same rule as Stufen: a missing "buchten" key keeps the empty list, but "buchten": null
        /// sets it to null.
        /// </summary>
        [JsonPropertyName("buchten")] public List<HofBucht> Buchten { get; init; } = [];
    }

public sealed partial record Betrieb(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("kuerzel")] string Kuerzel,
    [property: JsonPropertyName("inhaber")] string Inhaber,
    [property: JsonPropertyName("gegruendet")] string Gegruendet,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("karte")] string Karte,
    [property: JsonPropertyName("beschreibung")] string Beschreibung,
    [property: JsonPropertyName("grund")] string Grund,
    [property: JsonPropertyName("entschieden")] string Entschieden,
    [property: JsonPropertyName("mitglieder")] List<Mitglied> Mitglieder,
    [property: JsonPropertyName("einladungen")] List<Einladung> Einladungen,
    [property: JsonPropertyName("fahrzeuge")] long Fahrzeuge,
    [property: JsonPropertyName("kasseCent")] long KasseCent,
    [property: JsonPropertyName("gebiete")] List<Gebiet> Gebiete,
    [property: JsonPropertyName("wagen")] List<Wagen> Wagen,
    [property: JsonPropertyName("buchungen")] List<Buchung> Buchungen,
    [property: JsonPropertyName("bewerbungen")] List<Bewerbung> Bewerbungen,
    [property: JsonPropertyName("auftraege")] List<Auftrag> Auftraege,
    [property: JsonPropertyName("meldungen")] List<Meldung> Meldungen,
    [property: JsonPropertyName("kredite")] List<Kredit> Kredite,
    [property: JsonPropertyName("punktLinien")] List<PunktLinie> PunktLinien,
    [property: JsonPropertyName("punktProzent")] long PunktProzent,
    [property: JsonPropertyName("punktFahrten")] long PunktFahrten,
    [property: JsonPropertyName("werbend")] bool Werbend,
    [property: JsonPropertyName("preise")] Preise Preise,
    [property: JsonPropertyName("umbenennung")] Umbenennung Umbenennung = null,
    [property: JsonPropertyName("zufrieden")] long Zufrieden = -1,
    [property: JsonPropertyName("zufriedenPunkt")] long ZufriedenPunkt = -1,
    [property: JsonPropertyName("zufriedenVerhalten")] long ZufriedenVerhalten = -1,
    [property: JsonPropertyName("zufriedenFahrten")] long ZufriedenFahrten = 0,
    [property: JsonPropertyName("bonusGrenze")] long BonusGrenze = 0,
    [property: JsonPropertyName("bonusProzent")] long BonusProzent = 0,
    [property: JsonPropertyName("bonusWocheCent")] long BonusWocheCent = 0,
    [property: JsonPropertyName("bonusWocheText")] string BonusWocheText = "",
    [property: JsonPropertyName("bonusReicht")] bool BonusReicht = false,
    [property: JsonPropertyName("bewerbungOffen")] bool BewerbungOffen = false,
    [property: JsonPropertyName("diensteOffen")] bool DiensteOffen = false,
    [property: JsonPropertyName("lohnProzent")] long LohnProzent = 25,
    [property: JsonPropertyName("lohnMin")] long LohnMin = 10,
    [property: JsonPropertyName("lohnMax")] long LohnMax = 60);
}
