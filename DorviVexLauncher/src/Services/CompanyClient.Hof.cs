/*
 * Declares the JSON shapes for an admin summary and for a yard (Hof) with its levels (Stufen) and
 * bays (Buchten), all nested in the static partial class CompanyClient. Each property is bound to
 * an explicit JSON key through JsonPropertyName, so System.Text.Json matches those keys rather
 * than the C# names. HofBucht, HofStufe and Hof give every constructor parameter a default, and
 * System.Text.Json uses those defaults when a key is absent, so a missing "stufe" becomes 1 and a
 * missing "hoechste" becomes 4.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorviVex.Launcher.Services;

public static partial class CompanyClient
{
    public sealed partial record AdminBetrieb;

    /// <summary>
    /// No parameter here has a default, so a missing key deserializes to false, 0 or a null
    /// Betriebe list, and callers must allow for null.
    /// </summary>
    public sealed record AdminStand(
        [property: JsonPropertyName("ok")] bool Ok,
        [property: JsonPropertyName("betriebe")] List<AdminBetrieb> Betriebe,
        [property: JsonPropertyName("mitglieder")] long Mitglieder,
        [property: JsonPropertyName("fahrzeuge")] long Fahrzeuge);

    // Ein Hof nach dem Standsystem (Stufen/Buchten).
    public sealed record HofBucht(
        [property: JsonPropertyName("nr")] long Nr = 0,
        [property: JsonPropertyName("gelenk")] bool Gelenk = false,
        [property: JsonPropertyName("stufe")] int Stufe = 1,
        [property: JsonPropertyName("x")] double X = 0,
        [property: JsonPropertyName("z")] double Z = 0,
        [property: JsonPropertyName("gier")] double Gier = 0,
        [property: JsonPropertyName("laenge")] double Laenge = 0,
        [property: JsonPropertyName("breite")] double Breite = 0);

    /// <summary>
    /// Nr starts at 1, like Hof.Stufe. Cent and PreisText are separate fields, and nothing here
    /// derives one from the other. Gebaut and Aktiv are independent flags that both default to
    /// false.
    /// </summary>
    public sealed record HofStufe(
        [property: JsonPropertyName("nr")] int Nr = 1,
        [property: JsonPropertyName("plaetze")] long Plaetze = 0,
        [property: JsonPropertyName("ausstattung")] string Ausstattung = "",
        [property: JsonPropertyName("notiz")] string Notiz = "",
        [property: JsonPropertyName("cent")] long Cent = 0,
        [property: JsonPropertyName("preisText")] string PreisText = "",
        [property: JsonPropertyName("gebaut")] bool Gebaut = false,
        [property: JsonPropertyName("aktiv")] bool Aktiv = false);

    public sealed partial record Hof(
        [property: JsonPropertyName("da")] bool Da = false,
        [property: JsonPropertyName("stufe")] int Stufe = 1,
        [property: JsonPropertyName("plaetze")] long Plaetze = 0,
        [property: JsonPropertyName("ausstattung")] string Ausstattung = "",
        [property: JsonPropertyName("notiz")] string Notiz = "",
        [property: JsonPropertyName("hoechste")] int Hoechste = 4,
        [property: JsonPropertyName("wagen")] long Wagen = 0,
        [property: JsonPropertyName("belegt")] long Belegt = 0,
        [property: JsonPropertyName("ohnePlatz")] long OhnePlatz = 0,
        [property: JsonPropertyName("ausbauStufe")] int AusbauStufe = 0,
        [property: JsonPropertyName("ausbauPlaetze")] long AusbauPlaetze = 0,
        [property: JsonPropertyName("ausbauPreis")] long AusbauPreis = 0,
        [property: JsonPropertyName("ausbauPreisText")] string AusbauPreisText = "");
}
