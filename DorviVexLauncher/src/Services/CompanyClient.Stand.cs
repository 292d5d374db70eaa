/*
 * Defines record types that System.Text.Json fills from the JSON fields named in each
 * JsonPropertyName attribute, nested in the static CompanyClient. Stand bundles a user name, two
 * permission flags, a Betrieb and its Einladungen list, and Schadensfall gains a Status field and
 * a six-part deconstruction.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace DorviVex.Launcher.Services;
public static partial class CompanyClient
{
public sealed partial record Schadensfall
{
    /// <summary>
    /// Status has no default, so it stays null when the JSON carries no "status" field.
    /// </summary>
    [JsonPropertyName("status")]
    public string Status { get; init; }

    /// <summary>
    /// Lets a caller write var (zeit, wagen, text, cent, centText, status) = fall; the out
    /// parameters follow this order, so adding a property means extending the list here.
    /// </summary>
    public void Deconstruct(out string Zeit, out long Wagen, out string Text, out long Cent, out string CentText, out string Status)
    {
        Zeit = this.Zeit;
        Wagen = this.Wagen;
        Text = this.Text;
        Cent = this.Cent;
        CentText = this.CentText;
        Status = this.Status;
    }
}
public sealed record Werbung(
    [property: JsonPropertyName("art")] string Art,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("umfang")] string Umfang,
    [property: JsonPropertyName("cent")] long Cent,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("prozent")] long Prozent,
    [property: JsonPropertyName("laeuft")] bool Laeuft);
/// <summary>
/// Rechte is null rather than empty when "rechte" is absent from the JSON.
/// </summary>
public sealed record RolleRecht(
    [property: JsonPropertyName("rolle")] string Rolle,
    [property: JsonPropertyName("rechte")] List<string> Rechte,
    [property: JsonPropertyName("fest")] bool Fest);
public sealed record BeschreibungNeu(
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("gestellt")] string Gestellt);
public sealed record Umbenennung(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("kuerzel")] string Kuerzel,
    [property: JsonPropertyName("gestellt")] string Gestellt);
public sealed record Stand(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("nutzer")] string Nutzer,
    [property: JsonPropertyName("darfAendern")] bool DarfAendern,
    [property: JsonPropertyName("darfAdmin")] bool DarfAdmin,
    [property: JsonPropertyName("betrieb")] Betrieb Betrieb,
    [property: JsonPropertyName("einladungen")] List<Einladung> Einladungen);
public sealed partial record Antwort(bool Ok, string Fehler = "", bool KeinZugang = false);
}
