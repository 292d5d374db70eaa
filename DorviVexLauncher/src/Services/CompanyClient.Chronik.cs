using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DorviVex.Launcher.Services;

public static partial class CompanyClient
{
    /// <summary>Die Chronik des Betriebs: was geschah, das Neueste zuerst, und seine Meilensteine.</summary>
    public static Task<Chronik?> ChronikAsync(System.Threading.CancellationToken ct = default) =>
        HolenAsync<Chronik>("/company/chronik?key=" + System.Uri.EscapeDataString(Schluessel), "Chronik", ct);

    public sealed record Chronik(
        [property: JsonPropertyName("eintraege")] List<ChronikEintrag>? Eintraege = null,
        [property: JsonPropertyName("meilensteine")] List<Meilenstein>? Meilensteine = null);

    /// <summary>Ein Ereignis; Art "gut" oder "schlecht" färbt es, alles andere bleibt neutral.</summary>
    public sealed record ChronikEintrag(
        [property: JsonPropertyName("zeit")] string Zeit,
        [property: JsonPropertyName("text")] string Text,
        [property: JsonPropertyName("art")] string Art = "");

    /// <summary>Ein Meilenstein; Erreicht ist leer, solange er offen ist.</summary>
    public sealed record Meilenstein(
        [property: JsonPropertyName("titel")] string Titel,
        [property: JsonPropertyName("erreicht")] string Erreicht = "");
}
