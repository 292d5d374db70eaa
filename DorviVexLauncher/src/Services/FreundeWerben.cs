/*
 * Sends a key as JSON to two backend endpoints for the referral campaign: one reads the current
 * status, and the other registers a referrer after the fact. Both methods share one static
 * HttpClient and build the address from an optional base URL or the backend default. Each returns
 * null when no key is available, when the status code is not successful, or when an exception is
 * thrown. Only exceptions are logged. GrundText turns the reason string of a rejected Nachtrag
 * into a translated message.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace DorviVex.Launcher.Services
{
    /// <summary>
    /// Die Freunde-werben-Aktion: Auskunft über den eigenen Stand und Nachtragen eines Werbers.
    /// Fehler beim Abruf landen im Protokoll, die Aufrufe liefern dann null.
    /// </summary>
    public static class FreundeWerben
    {
        /// <summary>Antwort auf "/werbung".</summary>
        public sealed record Auskunft(
            bool aktiv,
            string? von,
            string? bis,
            string? code,
            string? link,
            int lose,
            int gueltig,
            int offen,
            int ungueltig,
            int max,
            int karenzTage,
            int nachtragTage,
            string? werber,
            bool nachtragbar);

        /// <summary>Antwort auf "/werbung/nachtragen": "grund" ∈ keine-aktion, kein-kauf, ausserhalb, zu-spaet, schon-gemeldet, werber-unbekannt, selbst.</summary>
        public sealed record Nachtrag(bool ok, string? grund, string? werber, Auskunft? auskunft);

        // Eigene HttpClient-Instanz mit 15 Sekunden Zeitlimit.
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>Fragt den aktuellen Stand der Aktion für den Schlüssel ab.</summary>
        public static async Task<Auskunft?> AuskunftAsync(string? basis = null, string? key = null)
        {
            // An explicit key takes precedence over the hosting key, and a missing key becomes "",
            // so the length check below also covers null.
            key ??= JalbeRo.Hosting.Schluessel ?? "";
            // No request is sent without a key, and the caller gets the same null as on a failed
            // request.
            if (key.Length == 0) return null;
            var adresse = (basis ?? JalbeRo.Backend.BaseUrl) + "/werbung";
            try
            {
                using var antwort = await Http.PostAsync(adresse, JsonContent.Create(new { key }));
                // A non-success status returns null without a log entry.
                if (!antwort.IsSuccessStatusCode) return null;
                // Malformed JSON throws here and is caught below.
                return await antwort.Content.ReadFromJsonAsync<Auskunft>();
            }
            catch (Exception ex)
            {
                // This also catches the cancellation thrown when the 15-second timeout expires.
                Protokoll.Fehler("Freunde werben: Auskunft", ex);
                return null;
            }
        }

        /// <summary>Trägt den Werber (Werbecode oder Kontoname) nachträglich ein.</summary>
        public static async Task<Nachtrag?> NachtragenAsync(string werber, string? basis = null, string? key = null)
        {
            key ??= JalbeRo.Hosting.Schluessel ?? "";
            if (key.Length == 0) return null;
            var adresse = (basis ?? JalbeRo.Backend.BaseUrl) + "/werbung/nachtragen";
            try
            {
                // The body carries both key and werber, with werber sent unchanged.
                using var antwort = await Http.PostAsync(adresse, JsonContent.Create(new { key, werber }));
                if (!antwort.IsSuccessStatusCode) return null;
                return await antwort.Content.ReadFromJsonAsync<Nachtrag>();
            }
            catch (Exception ex)
            {
                Protokoll.Fehler("Freunde werben: Nachtragen", ex);
                return null;
            }
        }

        /// <summary>
        /// Any reason not listed, including an empty string, falls through to the generic retry
        /// message.
        /// </summary>
        public static string GrundText(string grund) => grund switch
        {
            "keine-aktion" => Sprache.T("Die Aktion läuft gerade nicht."),
            "kein-kauf" => Sprache.T("Für dieses Konto ist kein Kauf im Aktionszeitraum verzeichnet."),
            "ausserhalb" => Sprache.T("Der Kauf lag außerhalb des Aktionszeitraums."),
            "zu-spaet" => Sprache.T("Der Werber kann nur innerhalb von 7 Tagen nach dem Kauf nachgetragen werden."),
            "schon-gemeldet" => Sprache.T("Für dieses Konto ist bereits ein Werber eingetragen."),
            "werber-unbekannt" => Sprache.T("Diesen Werbecode oder Kontonamen gibt es nicht."),
            "selbst" => Sprache.T("Sich selbst werben geht nicht."),
            _ => Sprache.T("Das hat nicht geklappt. Bitte später noch einmal versuchen.")
        };
    }
}
