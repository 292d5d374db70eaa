/*
 * Checks the update server for another launcher build and installs it by handing off to a batch
 * script that runs after this process exits. Server requests carry the join key from Settings, and
 * the version and update requests add the test channel when it is chosen; BeimStartAsync may first
 * replace Basis from the settings. LadenUndInstallierenAsync downloads and unpacks the package
 * into a timestamped temp folder, writes the script and starts it. On a later start,
 * EinspielenPruefen logs the exit codes that the script left behind.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Principal;
using JalbeRo;

namespace DorviVex.Launcher.Services;

/// <summary>
/// Prüft, ob ein neuerer Launcher vorliegt, und spielt ihn ein.
/// </summary>
public static class LauncherUpdater
{
    /// <summary>
    /// One client instance is shared by all requests of this class.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>Wurzel des Update-Servers.</summary>
    public static string Basis { get; set; } = "https://login.leitstelle.example";

    /// <summary>
    /// Set only when LadenUndInstallierenAsync fails, as exception type plus message; a later
    /// success does not reset it.
    /// </summary>
    public static string LetzterFehler { get; private set; } = "";

    public static string AktuelleFassung
    {
        get
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    public static string Schluessel => Settings.Get("joinkey", "");

    /// <summary>Kanal, den der Launcher vom Update-Server holt: leer waehlt die offizielle
    /// Fassung, "test" die Testfassung.</summary>
    public static string Kanal
    {
        // Any stored value other than "test" reads as the official channel, and the setter stores
        // only "test" or empty.
        get => Settings.Get("launcher_kanal", "") == "test" ? "test" : "";
        set => Settings.Save(new Dictionary<string, string>
            { ["launcher_kanal"] = value == "test" ? "test" : "" });
    }

    /// <summary>Laeuft der Launcher im Testkanal?</summary>
    public static bool ImTest => Kanal == "test";

    /// <summary>
    /// Deserialized from the version endpoint; version is later parsed with Version.TryParse in
    /// SollHolen.
    /// </summary>
    public record Info(string version, string notes);
    sealed record TestZugang(bool darf, string konto);

    /// <summary>
    /// Only the test channel adds a query suffix ("&amp;kanal=test"); the official channel adds
    /// nothing, so the server's default applies.
    /// </summary>
    static string KanalTeil(string kanal) => kanal == "test" ? "&kanal=test" : "";

    public static Task<Info?> NeuesteAsync() => NeuesteAsync(Kanal);

    /// <summary>Fragt einen Kanal ab (ohne Umzug).</summary>
    public static async Task<Info?> NeuesteAsync(string kanal)
    {
        try
        {
            // Any network, status or JSON failure ends as null, the same result as an empty answer
            // body.
            string url = Basis.TrimEnd('/') + "/launcher/version?key=" + Uri.EscapeDataString(Schluessel) + KanalTeil(kanal);
            return await Http.GetFromJsonAsync<Info>(url);
        }
        catch { return null; }
    }

    /// <summary>Prueft, ob der aktuelle Schluessel die Testfassung nutzen darf.</summary>
    public static async Task<bool> DarfTestenAsync()
    {
        try
        {
            string url = Basis.TrimEnd('/') + "/launcher/testzugang?key=" + Uri.EscapeDataString(Schluessel);
            var antwort = await Http.GetFromJsonAsync<TestZugang>(url);
            // A missing body or any failure counts as no access.
            return antwort?.darf ?? false;
        }
        catch { return false; }
    }

    /// <summary>Wie <see cref="DarfTestenAsync"/>, aber ohne die Antwort als "kein Zugang"
    /// zu missverstehen - ein nicht erreichbarer Server darf Kunden nicht aussperren.</summary>
    public static async Task<bool?> TestzugangAsync()
    {
        try
        {
            string url = Basis.TrimEnd('/') + "/launcher/testzugang?key=" + Uri.EscapeDataString(Schluessel);
            var antwort = await Http.GetFromJsonAsync<TestZugang>(url);
            // Null stands for "no answer"; true or false comes back only when the server actually
            // replied.
            return antwort?.darf;
        }
        catch { return null; }
    }

    /// <summary>Die Prüfung beim Start: vom eingestellten Update-Server, nur wenn "Beim Start nach
    /// Updates suchen" an ist, im gewählten Kanal. Zurück kommt die zu holende Fassung, sonst null.</summary>
    public static async Task<Info?> BeimStartAsync(DorviVex.Launcher.Models.Einstellungen e)
    {
        // An empty UpdateBasis keeps the current Basis, and the override happens even when update
        // checking is off.
        if (e.UpdateBasis.Length > 0) Basis = e.UpdateBasis;
        if (!e.UpdatePruefen) return null;
        var info = await NeuesteAsync(Kanal);
        // Example: running 1.4.2 with 1.4.1 offered returns the offer on the official channel as a
        // downgrade, but null on the test channel.
        return info != null && SollHolen(info.version, AktuelleFassung) ? info : null;
    }

    /// <summary>Ist die angebotene Fassung verschieden von der laufenden (vorwaerts wie rueckwaerts,
    /// im Testkanal nur vorwaerts)?</summary>
    public static bool SollHolen(string kanalFassung, string laufend)
    {
        if (!Version.TryParse(kanalFassung, out var fassung)) return false;
        if (!Version.TryParse(laufend, out var lauf)) return false;
        // Unparseable versions never trigger an update. The official channel follows the server in
        // both directions, and the test channel only moves forward.
        return ImTest ? fassung > lauf : fassung != lauf;
    }

    /// <summary>Ist <paramref name="neu"/> eine hoehere Versionsnummer als <paramref name="aktuell"/>?</summary>
    public static bool IstNeuer(string neu, string aktuell)
    {
        // Uses the same parse rules as SollHolen, but is always forward-only regardless of
        // channel.
        if (!Version.TryParse(neu, out var n)) return false;
        if (!Version.TryParse(aktuell, out var a)) return false;
        return n > a;
    }

    /// <summary>
    /// Laedt das Paket und spielt es so ein, dass der Launcher danach neu startet.
    /// Geladen wird ueber den Schluessel; fehlt der oder scheitert die Anfrage, greifen wir
    /// auf die offene Quelle zurueck.
    /// </summary>
    public static async Task<bool> LadenUndInstallierenAsync(string schluessel,
        IProgress<(string phase, int prozent)> fortschritt, CancellationToken ct = default)
    {
        string basis = Path.Combine(Path.GetTempPath(), "FenteRel_update");
        string wurzel = Path.Combine(basis, DateTime.UtcNow.ToString("yyyyMMdd_HHmmss"));
        string paket = Path.Combine(wurzel, "update.zip");
        string ablage = Path.Combine(wurzel, "neu");
        try
        {
            // Runs before the new attempt folder is created, so only folders of earlier attempts
            // are deleted.
            AlteVersucheAufraeumen(basis);   // Reste frueherer Updates raeumen
            Directory.CreateDirectory(wurzel);

            // Den Zugang nimmt der Launcher aus dem Schluessel
            string offen = Basis.TrimEnd('/') + "/launcher/download";
            // With a key, the keyed update endpoint in the current channel is tried first; without
            // a key, or when that endpoint answers with a non-success status, the open download
            // endpoint is used.
            string quelle = string.IsNullOrWhiteSpace(schluessel)
                ? offen
                : Basis.TrimEnd('/') + "/launcher/update?key=" + Uri.EscapeDataString(schluessel) + KanalTeil(Kanal);
            var antwort = await Http.GetAsync(quelle, HttpCompletionOption.ResponseHeadersRead, ct);
            // The fallback response is not checked here; PaketLadenAsync throws through
            // EnsureSuccessStatusCode if it failed too, and that lands in the outer catch.
            if (!antwort.IsSuccessStatusCode && !string.IsNullOrWhiteSpace(schluessel))
            {
                antwort.Dispose();                                   // sonst sammeln sich
                antwort = await Http.GetAsync(offen, HttpCompletionOption.ResponseHeadersRead, ct); // die Verbindungen
            }

            // Ein kurzer Aussetzer kann das Paket beschaedigen.
            // Noch einmal versuchen ist billiger als ein Kunde ohne fertigen Launcher.
            int versuch = 1;
            // At most two attempts: the filter versuch < 2 catches only the first
            // InvalidDataException, from a short download or a corrupt archive; a second one, or
            // any other exception, reaches the outer catch.
            while (true)
            {
                try
                {
                    await PaketLadenAsync(antwort, paket, fortschritt, ct);
                    PaketEntpacken(paket, ablage, fortschritt);
                    break;
                }
                catch (InvalidDataException ex) when (versuch < 2)
                {
                    // Beschaedigtes oder unvollstaendiges Paket: nach kurzer Pause neu holen.
                    Protokoll.Schreiben("Launcher-Update: Paket kam beschaedigt an (" + ex.Message + ") - lade es noch einmal.");
                    fortschritt.Report(("download", 0));
                    await Task.Delay(5000, ct);
                    // The retry writes to fresh names (update2.zip, neu2) so files from the first
                    // attempt do not mix with the new ones.
                    paket = Path.Combine(wurzel, $"update{versuch + 1}.zip");
                    ablage = Path.Combine(wurzel, $"neu{versuch + 1}");
                    // A new response is needed because PaketLadenAsync disposed the previous one;
                    // the same fallback to the open endpoint applies.
                    antwort = await Http.GetAsync(quelle, HttpCompletionOption.ResponseHeadersRead, ct);
                    if (!antwort.IsSuccessStatusCode && !string.IsNullOrWhiteSpace(schluessel))
                    {
                        antwort.Dispose();
                        antwort = await Http.GetAsync(offen, HttpCompletionOption.ResponseHeadersRead, ct);
                    }
                }
                versuch++;
            }

            // Liegt der Inhalt in einem eigenen Ordner im Archiv, eine Ebene hochsteigen
            string quelleOrdner = ablage;
            // If the executable is not at the top and the archive holds exactly one folder and no
            // loose files, that folder becomes the copy source; otherwise ablage itself is used.
            string innen = Path.Combine(ablage, "FenteRel.exe");
            if (!File.Exists(innen))
            {
                var teile = Directory.GetDirectories(ablage);
                if (teile.Length == 1 && Directory.GetFiles(ablage).Length == 0) quelleOrdner = teile[0];
            }

            // The target is the running program's own folder, without a trailing separator,
            // because a backslash right before a closing quote would break the quoted robocopy
            // arguments.
            string zielOrdner = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            string exe = Path.Combine(zielOrdner, "FenteRel.exe");
            // The generated script keeps polling tasklist for this process ID, pausing about a
            // second via ping each round. It then force-ends JalbeRo-Bild.exe, copies with
            // robocopy and starts the executable again. In elevated mode it first runs
            // kopieren.cmd with RunAs and skips its own copy if kopiert.txt exists afterwards, so
            // a declined prompt falls through to the normal copy.
            string skript = Path.Combine(wurzel, "update_anwenden.cmd");
            // Laesst Windows im Programmordner ohne Administratorrechte keine neuen Dateien oder
            // Ordner anlegen, kopiert eine erhoehte Phase die Dateien.
            bool erhoeht = !OrdnerBeschreibbar(zielOrdner);
            if (erhoeht) Protokoll.Schreiben("Launcher-Update: " + zielOrdner + " laesst ohne Administratorrechte keine neuen Dateien oder Ordner zu - das Einspielen fragt nach Administratorrechten.");

            if (erhoeht)
            {
                string kopierskript = Path.Combine(wurzel, "kopieren.cmd");
                // kopieren.cmd records robocopy's exit code in kopiert.txt; the main script uses
                // whether that file exists to tell if the elevated copy ran.
                await File.WriteAllTextAsync(kopierskript, KopierSkript(quelleOrdner, zielOrdner, Path.Combine(wurzel, "kopiert.txt")), ct);
            }

            // Das Abloesungsskript, das nach dem Beenden des Launchers die Dateien einspielt
            await File.WriteAllTextAsync(skript, Skript(Environment.ProcessId, quelleOrdner, zielOrdner, exe, wurzel, erhoeht), ct);

            // Starts the script hidden and returns true at once; copying happens only after this
            // process exits, so true means the hand-off started, not that files were replaced.
            Process.Start(new ProcessStartInfo("cmd.exe", "/c \"" + skript + "\"")
            { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
            return true;
        }
        catch (Exception ex)
        {
            // Ursache merken und protokollieren
            LetzterFehler = ex.GetType().Name + ": " + (ex.Message ?? "").Trim();
            Protokoll.Fehler("Launcher-Update", ex);
            return false;
        }
    }

    /// <summary>Das Paket auf die Platte holen und dabei den Fortschritt melden.</summary>
    static async Task PaketLadenAsync(HttpResponseMessage antwort, string paket,
        IProgress<(string phase, int prozent)> fortschritt, CancellationToken ct)
    {
        // Takes ownership of the response and disposes it, so each response can be read only once.
        using (antwort)
        {
            // A non-success status throws HttpRequestException, which the caller's retry filter
            // does not catch.
            antwort.EnsureSuccessStatusCode();
            // Ist die Groesse unbekannt, wird -1 gemeldet.
            var gesamt = antwort.Content.Headers.ContentLength;
            long fertig = 0;
            using (var quelle = await antwort.Content.ReadAsStreamAsync(ct))
            using (var ziel = File.Create(paket))
            {
                var puffer = new byte[81920];
                int gelesen;
                while ((gelesen = await quelle.ReadAsync(puffer, ct)) > 0)
                {
                    await ziel.WriteAsync(puffer.AsMemory(0, gelesen), ct);
                    fertig += gelesen;
                    // Percent is computed in long before the cast, e.g. 40 MB of 80 MB reports 50.
                    fortschritt.Report(("download", gesamt is > 0 ? (int)(fertig * 100 / gesamt.Value) : -1));
                }
            }
            // Ein vorzeitiges Ende der Übertragung fiele ohne diese Prüfung erst beim Entpacken auf.
            if (gesamt is > 0 && fertig != gesamt.Value)
                throw new InvalidDataException($"Download unvollstaendig: {fertig} von {gesamt.Value} Bytes angekommen.");
        }
    }

    /// <summary>Das Paket in einen eigenen Ordner entpacken.</summary>
    static void PaketEntpacken(string paket, string ablage, IProgress<(string phase, int prozent)> fortschritt)
    {
        Directory.CreateDirectory(ablage);
        string wurzelAbsolut = Path.GetFullPath(ablage);   // Schutz: kein Eintrag verlaesst die Ablage
        using var archiv = ZipFile.OpenRead(paket);
        int gesamt = archiv.Entries.Count;
        int fertig = 0;
        foreach (var eintrag in archiv.Entries)
        {
            string ausgabe = Path.GetFullPath(Path.Combine(ablage, eintrag.FullName));
            // Entries whose resolved path lies outside the folder are skipped without failing the
            // update.
            if (!ausgabe.StartsWith(wurzelAbsolut, StringComparison.OrdinalIgnoreCase)) continue;
            // Entries ending in a slash or with an empty file name are directory entries.
            if (eintrag.FullName.EndsWith('/') || eintrag.Name.Length == 0)
                Directory.CreateDirectory(ausgabe);
            else
            {
                var verzeichnis = Path.GetDirectoryName(ausgabe);
                if (verzeichnis is not null) Directory.CreateDirectory(verzeichnis);
                // Windows haelt Dateien einer eben beendeten Instanz oft noch kurz fest -
                // daher ein paar Versuche mit einer kurzen Pause.
                MitGeduld(() => eintrag.ExtractToFile(ausgabe, overwrite: true));
            }
            fertig++;
            // Install progress counts entries, not bytes, e.g. entry 3 of 12 reports 25.
            fortschritt.Report(("install", gesamt > 0 ? fertig * 100 / gesamt : 100));
        }
    }

    /// <summary>Wiederholt <paramref name="tun"/> ein paar Mal, wenn Windows die Datei noch
    /// festhaelt - ein nachlaufender Programmteil einer eben geschlossenen Instanz bloeckt sonst
    /// das Einspielen.</summary>
    static void MitGeduld(Action tun)
    {
        // Makes up to five attempts: the first four IO or access failures are swallowed, with
        // waits of 150, 300, 450 and 600 ms; the fifth failure propagates, and any other exception
        // propagates at once.
        for (int n = 0; ; n++)
        {
            try { tun(); return; }
            catch (Exception ex) when ((ex is IOException or UnauthorizedAccessException) && n < 4)
            { Thread.Sleep(150 * (n + 1)); }
        }
    }

    /// <summary>Alte Download-/Ablageordner loeschen, auch die gescheiterter Versuche.</summary>
    static void AlteVersucheAufraeumen(string basis)
    {
        try
        {
            // If the base folder is missing it is only created, and nothing is deleted.
            if (!Directory.Exists(basis)) { Directory.CreateDirectory(basis); return; }
            foreach (var versuch in Directory.GetDirectories(basis))
                try
                {
                    // Attributes are reset first because recursive deletion fails on read-only
                    // files. Failures for single files or folders are ignored, so one locked
                    // folder does not stop the rest from being removed.
                    foreach (var f in Directory.EnumerateFiles(versuch, "*", SearchOption.AllDirectories))
                        try { File.SetAttributes(f, FileAttributes.Normal); } catch { }
                    Directory.Delete(versuch, recursive: true);
                }
                catch { }
            // Alter Stil: direkt unter %TEMP% (vor dem Aufteilen nach Zeitstempel)
            string alt = Path.Combine(Path.GetTempPath(), "DorviVex_update");
            if (Directory.Exists(alt)) try { Directory.Delete(alt, recursive: true); } catch { }
        }
        catch { }
    }

    /// <summary>Ob ein normaler, elevationsloser Prozess Ordner und Dateien unter
    /// <paramref name="ordner"/> anlegen darf. Geprueft wird direkt im Zielordner.</summary>
    internal static bool OrdnerBeschreibbar(string ordner)
    {
        // A random eight-character suffix keeps the probe from colliding with existing entries.
        string probe = Path.Combine(ordner, ".schreibprobe-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            Directory.CreateDirectory(probe);
            File.WriteAllText(Path.Combine(probe, "probe.txt"), "");
            // Auch eine Datei direkt im Zielordner muss sich anlegen lassen.
            File.WriteAllText(probe + ".txt", "");
            return true;
        }
        catch { return false; }
        finally
        {
            // Cleanup runs whether or not the probe succeeded, and ignores its own failures.
            try { if (Directory.Exists(probe)) Directory.Delete(probe, true); } catch { }
            try { if (File.Exists(probe + ".txt")) File.Delete(probe + ".txt"); } catch { }
        }
    }

    /// <summary>Das Skript, das mit Administratorrechten kopiert und das Ergebnis festhaelt.</summary>
    internal static string KopierSkript(string ablage, string ziel, string ergebnis) =>
        "@echo off\r\n" +
        $"robocopy \"{ablage}\" \"{ziel}\" /E /IS /IT /R:2 /W:1 >NUL\r\n" +
        ">\"" + ergebnis + "\" echo %ERRORLEVEL%\r\n";

    /// <summary>Das Skript, das nach dem Beenden des Launchers die Dateien einspielt.</summary>
    internal static string Skript(int pid, string ablage, string ziel, string exe, string wurzel, bool erhoeht) =>
        "@echo off\r\n" +
        ":warten\r\n" +
        $"tasklist /FI \"PID eq {pid}\" 2>NUL | find \"{pid}\" >NUL\r\n" +
        "if not errorlevel 1 ( ping -n 2 127.0.0.1 >NUL & goto warten )\r\n" +
        $"taskkill /IM JalbeRo-Bild.exe /F >NUL 2>&1\r\n" +
        (erhoeht
            ? "powershell -NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -Command \"try { Start-Process -FilePath '" +
              Path.Combine(wurzel, "kopieren.cmd").Replace("'", "''") +
              "' -Verb RunAs -Wait -WindowStyle Hidden } catch { }\"\r\n" +
              "if exist \"" + Path.Combine(wurzel, "kopiert.txt") + "\" goto starten\r\n"
            : "") +
        $"robocopy \"{ablage}\" \"{ziel}\" /E /IS /IT /R:2 /W:1 >NUL\r\n" +
        ">\"" + Path.Combine(wurzel, "robocopy.txt") + "\" echo %ERRORLEVEL%\r\n" +
        ":starten\r\n" +
        $"start \"\" \"{exe}\"\r\n";

    /// <summary>Beim Start prüfen, wie ein Einspielen ausging, und das Ergebnis protokollieren.</summary>
    /// <remarks>Ein robocopy-Ergebnis von 8 oder höher heisst: nicht alle Dateien wurden kopiert.
    /// Gelesene Ergebnisse werden in <c>.gelesen</c> umbenannt.</remarks>
    public static void EinspielenPruefen()
    {
        try
        {
            string basis = Path.Combine(Path.GetTempPath(), "FenteRel_update");
            if (!Directory.Exists(basis)) return;
            // Every attempt folder is checked for both result files, one per copy path.
            foreach (var ordner in Directory.GetDirectories(basis))
                foreach (string datei in new[] { "kopiert.txt", "robocopy.txt" })
                {
                    string pfad = Path.Combine(ordner, datei);
                    if (!File.Exists(pfad)) continue;
                    string ziffer = File.ReadAllText(pfad).Trim();
                    // kopiert.txt stammt vom Weg mit Administratorrechten, robocopy.txt vom normalen Weg.
                    bool mitErhoehung = datei == "kopiert.txt";
                    // robocopy codes below 8, e.g. 0 for nothing copied or 1 for files copied, are
                    // logged as installed; content that is not a number also goes into the success
                    // message unchanged.
                    if (int.TryParse(ziffer, out int code) && code >= 8)
                        Protokoll.Schreiben($"Launcher-Update: robocopy meldete Fehler (Code {code}{(mitErhoehung ? ", mit Administratorrechten" : "")}) - nicht alle Dateien wurden kopiert.");
                    else
                        Protokoll.Schreiben("Launcher-Update eingespielt (robocopy " + ziffer + (mitErhoehung ? ", mit Administratorrechten" : "") + ").");
                    // Renaming keeps the result from being logged again on the next start; if the
                    // rename fails, the same result is logged again next time.
                    try { File.Move(pfad, pfad + ".gelesen", true); } catch { }
                }
        }
        catch { /* bewusst still - Hinweis ist niemals blockierend */ }
    }

    /// <summary>Dateien, die zum Aufbau des Launchers gehören.</summary>
    public static readonly string[] Pflichtdateien = new[] { @"Assets\LeitSimBremen.png", @"Assets\Hintergrund\bremen-nacht-scharf.jpg", @"Assets\Hintergrund\bremen-nacht.jpg", @"Assets\Hof\bus-gelenk.png", @"Assets\Hof\bus-solo.png", @"Assets\Hof\hof_s1.jpg", @"Assets\Hof\hof_s2.jpg", @"Assets\Hof\hof_s3.jpg", @"Assets\Hof\hof_s4.jpg", @"Assets\Hof\stufe1.png", @"Assets\Hof\stufe2.png", @"Assets\Hof\stufe3.png", @"Assets\Hof\stufe4.png" };

    /// <summary>Prüfen, welche Pflichtdateien im Programmordner fehlen.</summary>
    /// <returns>Namen der fehlenden Dateien. Leer = alles da.</returns>
    public static List<string> FehlendeDateien(string? ordner = null)
    {
        // Paths are relative to the program folder unless another folder is passed; an empty
        // result means every required file is present.
        string basis = ordner ?? AppContext.BaseDirectory;
        var fehlt = new List<string>();
        foreach (var datei in Pflichtdateien)
            if (!File.Exists(Path.Combine(basis, datei))) fehlt.Add(datei);
        return fehlt;
    }
}
