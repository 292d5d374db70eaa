namespace DorviVex.Launcher.Services;

using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using JalbeRo;

/// <summary>
/// A finished extension: <b>Bremen North 2027</b>, handed out to the people who support the project.
///
/// The launcher does not decide who may have it. It asks the server, hands over the people's
/// sign-in, gets either the download or a refusal, and puts it into OMSI on their computer.
///
/// <b>Installation.</b> The extension is a package of ready files that go right over the top of
/// the installed map. The launcher downloads it into a temporary folder and then copies the
/// files into OMSI.
/// </summary>
public static class Erweiterung
{
    /// <summary>
    /// The 30-minute timeout covers the whole package download, because the same client streams the
    /// full archive through it.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>The status as the server sees this moment: is it allowed, is it already there, how many bytes.</summary>
    public record Auskunft(bool erlaubt, bool vorhanden, long groesse, string stand,
        string aenderungen = "");

    /// <summary>The request to the extension server. The hosting key goes along only over https
    /// and only to our own server.</summary>
    static HttpRequestMessage Anfrage(string adresse)
    {
        var anfrage = new HttpRequestMessage(HttpMethod.Get, adresse);
        var schluessel = Hosting.Schluessel ?? "";
        var basis = PatreonAnmeldung.Basis.TrimEnd('/') + "/";
        // The key goes out only when it is set, the address is https and it begins with the server
        // base followed by a slash, so a similar-looking host never receives it.
        if (schluessel.Length > 0
            && adresse.StartsWith("https://", System.StringComparison.OrdinalIgnoreCase)
            && adresse.StartsWith(basis, System.StringComparison.OrdinalIgnoreCase))
            anfrage.Headers.TryAddWithoutValidation("Authorization", "JalbeRo " + schluessel);
        return anfrage;
    }

    /// <summary>What the server reports for this session. <c>null</c> when it cannot be reached.</summary>
    public static async Task<Auskunft?> AuskunftAsync(string sitzung, CancellationToken ct = default)
    {
        try
        {
            var adresse = PatreonAnmeldung.Basis.TrimEnd('/') + "/bremen-nord-info.php"
                + (sitzung.Length > 0 ? "?sitzung=" + Uri.EscapeDataString(sitzung) : "");
            using var antwort = await Http.SendAsync(Anfrage(adresse), ct);
            antwort.EnsureSuccessStatusCode();
            // A body that does not parse as the record throws and also ends up as null, the same
            // as an unreachable server.
            return await antwort.Content.ReadFromJsonAsync<Auskunft>(cancellationToken: ct);
        }
        catch (Exception ex)
        {
            Protokoll.Fehler("Bremen-Nord: Auskunft", ex);
            return null;
        }
    }

    /// <summary>
    /// Gets the package and puts it into OMSI. Returns <c>null</c> when all is well, otherwise
    /// the reason for the people who have to understand it.
    ///
    /// First the package is downloaded completely into a temporary folder, so a download that
    /// fails halfway leaves the installation untouched.
    /// </summary>
    public static async Task<string?> HolenUndEinbauenAsync(string sitzung,
        IProgress<(string Wo, int Prozent)> fortschritt, CancellationToken ct = default)
    {
        string omsi;
        try { omsi = PluginInstaller.FindOmsiDir(); }
        catch (Exception ex)
        {
            Protokoll.Fehler("Bremen-Nord: OMSI-Ordner suchen", ex);
            return Sprache.T("Der OMSI-2-Ordner wurde nicht gefunden.");
        }
        // An empty or vanished path is handled like a failed search, so nothing is ever extracted
        // relative to the working folder.
        if (string.IsNullOrWhiteSpace(omsi) || !Directory.Exists(omsi))
            return Sprache.T("Der OMSI-2-Ordner wurde nicht gefunden.");

        var wurzel = Path.Combine(Path.GetTempPath(), "DorviVex_BremenNord");
        var paket = Path.Combine(wurzel, "BremenNord2027.zip");
        try
        {
            // Leftovers from an earlier run that was stopped are removed first, so the zip is
            // always written fresh.
            if (Directory.Exists(wurzel)) Directory.Delete(wurzel, true);
            Directory.CreateDirectory(wurzel);

            var adresse = PatreonAnmeldung.Basis.TrimEnd('/') + "/bremen-nord.php"
                + (sitzung.Length > 0 ? "?sitzung=" + Uri.EscapeDataString(sitzung) : "");
            using (var antwort = await Http.SendAsync(Anfrage(adresse),
                HttpCompletionOption.ResponseHeadersRead, ct))
            {
                // A 403 is the server's refusal and gets its own message; every other failure
                // status throws below.
                if (antwort.StatusCode == HttpStatusCode.Forbidden)
                    return Sprache.T("Diese Erweiterung gibt es nur für Unterstützer. Bitte oben rechts mit Patreon anmelden.");
                antwort.EnsureSuccessStatusCode();
                long? gesamt = antwort.Content.Headers.ContentLength;

                using var quelle = await antwort.Content.ReadAsStreamAsync(ct);
                using var ziel = File.Create(paket);
                var puffer = new byte[81920];
                long gelesen = 0;
                int n;
                while ((n = await quelle.ReadAsync(puffer, ct)) > 0)
                {
                    await ziel.WriteAsync(puffer.AsMemory(0, n), ct);
                    gelesen += n;
                    // Without a positive Content-Length the percentage is -1, meaning unknown.
                    // Example: 40 MB read of 160 MB gives 25.
                    fortschritt.Report(("laden", gesamt is > 0 ? (int)(gelesen * 100 / gesamt.Value) : -1));
                }
            }

            fortschritt.Report(("einbauen", -1));
            // Extraction starts only after the download stream is closed, so a download that
            // breaks off never touches OMSI.
            using (var arch = ZipFile.OpenRead(paket))
            {
                int entpackt = 0;
                foreach (var e in arch.Entries)
                {
                    ct.ThrowIfCancellationRequested();
                    if (e.Name.Length == 0) continue;                 // directory entries
                    // No path tricks: the target stays inside OMSI.
                    var voll = Path.GetFullPath(Path.Combine(omsi, e.FullName));
                    // The separator is appended so that a sibling folder such as "OMSI 2 Backup"
                    // does not pass as lying inside "OMSI 2".
                    if (!voll.StartsWith(Path.TrimEndingDirectorySeparator(Path.GetFullPath(omsi)) + Path.DirectorySeparatorChar, System.StringComparison.OrdinalIgnoreCase))
                    {
                        Protokoll.Schreiben("Bremen-Nord: Eintrag uebersprungen (Pfad fuehrt hinaus): " + e.FullName);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(voll)!);
                    e.ExtractToFile(voll, true);
                    entpackt++;
                    // Progress goes out every 25 files. Skipped entries still count in the total,
                    // so the bar may end below 100.
                    if (entpackt % 25 == 0)
                        fortschritt.Report(("einbauen", (int)(entpackt * 100L / Math.Max(1, arch.Entries.Count))));
                }
            }
            Protokoll.Schreiben("Bremen-Nord 2027 eingebaut nach " + omsi);
            return null;
        }
        catch (OperationCanceledException) { return "Abgebrochen."; }
        catch (Exception ex)
        {
            Protokoll.Fehler("Bremen-Nord einbauen", ex);
            return "Der Einbau ist fehlgeschlagen:\n\n" + ex.Message;
        }
        finally
        {
            // The temporary folder is removed on every path, including refusal and abort, and an
            // error while deleting is swallowed so it cannot hide the real result.
            try { if (Directory.Exists(wurzel)) Directory.Delete(wurzel, true); } catch { }
        }
    }

}
