/*
 * Keeps a local copy of a map editor in step with a server-side file list, starts it, and asks
 * running copies to save and quit. HolenAsync checks each listed file block by block against the
 * installed copy with SHA-256. It downloads only the gzip blocks that are found nowhere, builds a
 * complete new folder beside the old one, swaps it in and then records the version. StartenAsync
 * fetches a pass, or reuses a cached unexpired one, and hands it with the key to the process
 * through environment variables. Because HolenAsync refuses to rebuild while an installed editor
 * runs, those processes must first exit, which SpeichernUndBeendenAsync requests through
 * per-process request files. All paths derive from Ordner, which ProbeOrdner redirects for the
 * synchronous Probe and BeendenProbe runs.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using JalbeRo;

namespace DorviVex.Launcher.Services;

/// <summary>
/// Karteneditor-Download und -Start.
///
/// Der Editor liegt als einzelne Dateien auf dem Server, jede in Bloecke mit Quersumme geschnitten. Beim Laden fragt der
/// Launcher den Server nach der Liste; weicht die installierte Fassung ab, wird nur geholt, was fehlt oder veraltet ist.
/// Die geladenen Bloecke landen in einem festen Ordner, der bis zum fertigen Satz bleibt - ein abgebrochener Vorgang macht
/// beim naechsten Mal dort weiter. Der neue Ordner wird daneben aufgebaut, erst dann weicht der alte.
/// </summary>
public static class EditorStart
{
    /// <summary>
    /// Serves twice: the list must contain an entry with exactly this path, and its name without
    /// extension is the process name Laufende searches for.
    /// </summary>
    private const string Exe = "JalbeRoKarteneditor.exe";

    // Probelauf braucht einen anderen Ordner als der laufende Editor, damit ihm nichts weggeraeumt wird
    internal static string? ProbeOrdner;

    /// <summary>
    /// Root of everything this class writes: program, blocks, version, pass and request files.
    /// Setting ProbeOrdner moves all of them at once for every later call in the process.
    /// </summary>
    private static string Ordner => ProbeOrdner
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalbeRo", "Karteneditor");

    /// <summary>
    /// Used only by ProzessPfad to read the executable path of another process.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint zugriff, bool erben, int pid);
    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(nint h, int flags, System.Text.StringBuilder name, ref int groesse);
    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint h);

    private static string ProgrammOrdner => Path.Combine(Ordner, "Programm");
    private static string VersionDatei => Path.Combine(Ordner, "version.txt");
    // Feste Ablage der geladenen Einzeldateien - wird erst geraeumt, wenn der Satz steht
    private static string BlockOrdner => Path.Combine(Ordner, "Bloecke");


    /// <summary>
    /// Empty string rather than null when absent; callers test Length == 0.
    /// </summary>
    public static string InstallierteExe =>
        File.Exists(Path.Combine(ProgrammOrdner, Exe)) ? Path.Combine(ProgrammOrdner, Exe) : "";

    /// <summary>
    /// version.txt is written only after a successful swap in HolenAsync, so it names the contents
    /// of Programm. It is trimmed for exact comparison with liste.version.
    /// </summary>
    public static string InstallierteFassung => File.Exists(VersionDatei) ? File.ReadAllText(VersionDatei).Trim() : "";

    /// <summary>
    /// One shared client for every request; the 10-minute limit applies to the list and to each
    /// block, while ScheinAsync imposes its own 10-second limit.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

    // Die Liste beschreibt den Editor als alle seine Dateien, jede mit Groesse und den Bloecken darin; jeder Block mit
    // Quersumme, Groesse und komprimierter Groesse.
    private sealed record Liste(string version, long block, Eintrag[] dateien);
    /// <summary>
    /// p is the path relative to the program folder, n the total size, and b the blocks in file
    /// order; their bytes in sequence form the file.
    /// </summary>
    private sealed record Eintrag(string p, long n, Block[] b);
    /// <summary>
    /// h is the SHA-256 of the uncompressed bytes. It also serves as the stored file name and the
    /// download parameter, and it only matches Hex output when given in lowercase. n is the
    /// uncompressed size; z is the compressed size, used for progress and the disk estimate.
    /// </summary>
    private sealed record Block(string h, long n, long z);

    /// <summary>
    /// Reply of the permission check; Probe continues only when darf is true.
    /// </summary>
    public sealed record Auskunft(bool darf, string stand);

    private sealed record ScheinAntwort(string schein, long bis);

    /// <summary>
    /// Every POST sends the key as the single JSON property mp_key.
    /// </summary>
    private static HttpContent Koerper(string key) => JsonContent.Create(new { mp_key = key });

    /// <summary>
    /// An empty key answers darf=false without any request. Any failure (network, non-success
    /// status, unreadable JSON) is logged and yields null, which Probe treats the same as
    /// darf=false.
    /// </summary>
    public static async Task<Auskunft?> AuskunftAsync(string? basis = null, string? key = null)
    {
        key ??= Hosting.Schluessel ?? "";
        if (key.Length == 0) return new Auskunft(false, "");
        try
        {
            using var r = await Http.PostAsync((basis ?? Backend.BaseUrl) + "/editor/darf",
                Koerper(key));
            r.EnsureSuccessStatusCode();
            return await r.Content.ReadFromJsonAsync<Auskunft>();
        }
        catch (Exception ex) { Protokoll.Fehler("Editor: Auskunft", ex); return null; }
    }

    /// <summary>null wenn der Editor da ist wie er soll, sonst die Meldung.</summary>
    public static async Task<string?> HolenAsync(IProgress<(string anzeige, double anteil)> anzeige, string? basis = null, string? key = null)
    {
        // Unlike AuskunftAsync, an empty key is still sent, and the server's answer decides.
        basis ??= Backend.BaseUrl; key ??= Hosting.Schluessel ?? "";
        try
        {
            Liste? liste;
            using (var r = await Http.PostAsync(basis + "/editor/liste", Koerper(key)))
            {
                // 403 and 404 get their own messages; any other failure status throws and ends in
                // the generic message of the outer catch.
                if (r.StatusCode == System.Net.HttpStatusCode.Forbidden)
                    return Sprache.T("Kein Zugriff auf den Editor.");
                if (r.StatusCode == System.Net.HttpStatusCode.NotFound)
                    return Sprache.T("Der Editor liegt noch nicht auf dem Server.");
                r.EnsureSuccessStatusCode();
                var roh = await r.Content.ReadAsStringAsync();
                liste = JsonSerializer.Deserialize<Liste>(roh);
            }
            // Without the exact Exe entry the rebuilt folder could not be started, so the run
            // stops before touching the disk.
            if (liste?.dateien == null || !Array.Exists(liste.dateien, d => d.p == Exe))
                return Sprache.T("Die Liste auf dem Server ist unvollständig.");
            // The early exit needs both a matching version and an existing exe. Other files are
            // not inspected in that case; a missing exe with a matching version forces the full
            // check.
            if (liste.version == InstallierteFassung && InstallierteExe.Length > 0) return null;

            // One buffer serves both hashing passes; its size comes from the list's block value,
            // with 8 MiB when that value is zero or negative. Each block of b.n bytes is read into
            // it, so every block must fit.
            var puffer = new byte[liste.block > 0 ? liste.block : 8 * 1024 * 1024];

            // Vor dem Laden: was auf der Platte schon passt, wird nicht geholt; unveraenderte Dateien bleiben liegen
            var gleich = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // quelle maps a block hash to the first place in the installed files where matching
            // bytes were found. fehlend holds blocks found neither there nor in BlockOrdner. Both
            // are keyed by hash, so a block repeated across files is fetched once.
            var quelle = new Dictionary<string, (string datei, long ab)>();
            var fehlend = new Dictionary<string, Block>();
            // gesamt is the progress denominator, the sum of listed file sizes; geprueft advances
            // by every block, including blocks lying past the end of a shorter existing file.
            long gesamt = 0, geprueft = 0;
            foreach (var d in liste.dateien) gesamt += d.n;
            Directory.CreateDirectory(BlockOrdner);

            // Hashing runs on one pool thread, so quelle, fehlend and gleich are filled
            // sequentially without locking.
            await Task.Run(() =>
            {
                foreach (var d in liste.dateien)
                {
                    var datei = Path.Combine(ProgrammOrdner, d.p);
                    using var fs = File.Exists(datei) ? new FileStream(datei, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024) : null;
                    // A file stays as is only if its length equals n and every block matches at
                    // its offset. For example, blocks of 4, 4 and 2 bytes are checked at offsets
                    // 0, 4 and 8 of a 10-byte file.
                    bool ganz = fs != null && fs.Length == d.n;
                    long ab = 0;
                    foreach (var b in d.b)
                    {
                        // A block can match only if the existing file reaches offset ab + b.n;
                        // only then is it read and hashed.
                        bool hit = fs != null && fs.Length >= ab + b.n;
                        if (hit)
                        {
                            fs!.Position = ab;
                            fs.ReadExactly(puffer, 0, (int)b.n);
                            // TryAdd keeps the first location when the same hash occurs in several
                            // places.
                            if (Hex(System.Security.Cryptography.SHA256.HashData(puffer.AsSpan(0, (int)b.n))) == b.h)
                                quelle.TryAdd(b.h, (datei, ab));
                            else hit = false;
                        }
                        if (!hit)
                        {
                            // One mismatch forces the whole file to be rebuilt, although its other
                            // blocks may still be copied from quelle.
                            ganz = false;
                            // Anything under a final hash name in BlockOrdner is trusted as
                            // complete, because downloads are verified and only then renamed to
                            // that name.
                            if (!File.Exists(Path.Combine(BlockOrdner, b.h))) fehlend.TryAdd(b.h, b);
                        }
                        ab += b.n; geprueft += b.n;
                    }
                    // Progress is reported per file; Math.Max avoids dividing by zero when all
                    // listed sizes are 0.
                    anzeige.Report((Sprache.T("Vorhandene Dateien werden geprüft …"), geprueft / (double)Math.Max(1, gesamt)));
                    if (ganz) gleich.Add(d.p);
                }
            });

            // Bloecke, die schon in einer Datei auf der Platte stehen, werden von dort genommen
            foreach (var h in quelle.Keys) fehlend.Remove(h);
            // Blocks found in existing files are no longer counted here; laden sums only the
            // compressed sizes still to be fetched.
            long laden = 0;
            foreach (var b in fehlend.Values) laden += b.z;     // gezaehlt wird die komprimierte Groesse

            long nimmt = 0;
            // Only rebuilt files need new space; unchanged files are moved later, not copied.
            foreach (var d in liste.dateien) if (!gleich.Contains(d.p)) nimmt += d.n;
            // Free space of the drive holding Ordner, falling back to the C: root when no root can
            // be determined.
            long frei = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Ordner)) ?? "C:\\").AvailableFreeSpace;
            // The requirement is rebuilt bytes plus twice the download plus a 200 MB margin. For
            // example, nimmt = 3 GB and laden = 1 GB need 5.2 GB. The message shows free space
            // truncated to whole GB and (3+2)+1 = 6 GB needed.
            if (frei < nimmt + laden * 2 + 200_000_000)
                return Sprache.T("Zu wenig Platz auf dem Laufwerk: {0} GB frei, gebraucht etwa {1} GB.", frei / 1_000_000_000, (nimmt + laden * 2) / 1_000_000_000 + 1);

            long geladen = 0;
            var uhr = Stopwatch.StartNew();
            // At most three downloads run at once. Any throw ends the loop and lands in the outer
            // catch, while blocks already stored stay in BlockOrdner for the next run.
            await Parallel.ForEachAsync(fehlend.Values, new ParallelOptions { MaxDegreeOfParallelism = 3 }, async (b, ct) =>
            {
                // The hash and the key travel as URL-escaped query parameters p and mp_key; the
                // status is checked as soon as the headers arrive.
                using var r = await Http.GetAsync(basis + "/assets/editor/block?" + string.Join('&',
                    ("p=" + Uri.EscapeDataString(b.h)), ("mp_key=" + Uri.EscapeDataString(key))), HttpCompletionOption.ResponseHeadersRead, ct);
                // Nur 200 zaehlt - ein leerer Koerper waere sonst ein falscher Block
                if (r.StatusCode != System.Net.HttpStatusCode.OK)
                    throw new HttpRequestException($"Block nicht erhalten: {(int)r.StatusCode}");
                // The whole decompressed block is kept in memory so its length and hash can be
                // checked before anything is written.
                using var entpackt = new MemoryStream();
                using (var gesammelt = new GZipStream(await r.Content.ReadAsStreamAsync(ct), CompressionMode.Decompress))
                    await gesammelt.CopyToAsync(entpackt, ct);
                // Length and hash are checked after GZip decompression, so a block with the wrong
                // size or content is never stored.
                if (entpackt.Length != b.n) throw new IOException(Sprache.T("Block {0}: {1} statt {2}", b.h, entpackt.Length, b.n));
                // The hash of the decompressed bytes must equal b.h, the same name the block is
                // stored under.
                if (Hex(System.Security.Cryptography.SHA256.HashData(entpackt.ToArray())) != b.h)
                    throw new IOException(Sprache.T("Block beschädigt (Prüfsumme)"));
                // Datei erst fertig schreiben, dann erst sichtbar unter dem festen Namen
                string tmp = Path.Combine(BlockOrdner, $"{b.h}.t{Random.Shared.Next():x}");
                await File.WriteAllBytesAsync(tmp, entpackt.ToArray(), ct);
                File.Move(tmp, Path.Combine(BlockOrdner, b.h));
                // Three downloads report concurrently, so the compressed byte total is added
                // atomically. The rate divides it by the elapsed seconds, with a minimum of 0.1 s;
                // 50 MB after 10 s shows 5.0 MB/s. The share is -1 when nothing was to be loaded.
                long stand = Interlocked.Add(ref geladen, b.z);
                anzeige.Report((Sprache.T("{0} von {1} – {2:0.0} MB/s", $"{stand / 1e6:0.0} MB", $"{laden / 1e6:0.0} MB", stand / 1e6 / Math.Max(0.1, uhr.Elapsed.TotalSeconds)), laden > 0 ? stand / (double)laden : -1));
            });

            // Programm is deleted and replaced next, so nothing may run from it; the check comes
            // after the download so the blocks fetched so far are kept.
            if (Laufende().Count > 0)
                return Sprache.T("Der Editor läuft noch. Bitte erst schließen, dann erneut aktualisieren.");

            // The share -1 is passed wherever no fraction is computed.
            anzeige.Report((Sprache.T("Editor wird zusammengesetzt …"), -1));

            // Neu is built next to Programm, and any leftover from a failed run is removed first.
            var neu = Path.Combine(Ordner, "Neu");
            await Task.Run(() =>
            {
                if (Directory.Exists(neu)) Directory.Delete(neu, true);
                // The trailing separator makes the prefix test reject a sibling such as Neu2 as
                // well as list paths that climb out with .. or are rooted elsewhere.
                var wurzel = Path.GetFullPath(neu) + Path.DirectorySeparatorChar;
                foreach (var d in liste.dateien)
                {
                    // Unchanged files are skipped here and moved over after all rebuilt files
                    // exist.
                    if (gleich.Contains(d.p)) continue;
                    var ziel = Path.Combine(neu, d.p);
                    if (!Path.GetFullPath(ziel).StartsWith(wurzel, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Ungültiger Pfad in der Liste: " + d.p);
                    Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
                    // FileMode.Create truncates, and the blocks are appended in list order.
                    using var fs = new FileStream(ziel, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024);
                    foreach (var b in d.b)
                    {
                        int n = (int)b.n;
                        var vom = Path.Combine(BlockOrdner, b.h);
                        // A downloaded block is preferred; otherwise the bytes are read from the
                        // old installed file at the recorded offset, which is still untouched at
                        // this point.
                        if (File.Exists(vom)) { using var br = File.OpenRead(vom); br.ReadExactly(puffer, 0, n); }
                        else if (quelle.TryGetValue(b.h, out var q))
                        {
                            using var br = new FileStream(q.datei, FileMode.Open, FileAccess.Read, FileShare.Read);
                            br.Position = q.ab; br.ReadExactly(puffer, 0, n);
                        }
                        else throw new IOException(Sprache.T("Block fehlt: {0}", b.h));
                        // The bytes are hashed again because the source may have changed since the
                        // check pass. On a mismatch the stored block file is removed, so the next
                        // run downloads it again.
                        if (Hex(System.Security.Cryptography.SHA256.HashData(puffer.AsSpan(0, n))) != b.h)
                        { try { File.Delete(vom); } catch { } throw new IOException(Sprache.T("Block beschädigt (Prüfsumme)")); }
                        fs.Write(puffer, 0, n);
                    }
                }
                // Erst wenn im Neu-Satz alles liegt, weicht der alte
                foreach (var p in gleich)
                {
                    // Moving starts only once every rebuilt file is complete; any earlier throw
                    // leaves Programm as it was.
                    var ziel = Path.Combine(neu, p); Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
                    File.Move(Path.Combine(ProgrammOrdner, p), ziel);
                }
                // Between this delete and the move no Programm folder exists, so InstallierteExe
                // is briefly empty.
                if (Directory.Exists(ProgrammOrdner)) Directory.Delete(ProgrammOrdner, true);
                Directory.Move(neu, ProgrammOrdner);
            });
            // The version is written after the swap, so a run that throws earlier keeps the old
            // version text and is retried.
            File.WriteAllText(VersionDatei, liste.version);
            // Blocks are cleared only after success; a failed delete is ignored.
            try { Directory.Delete(BlockOrdner, true); } catch { }
            Protokoll.Schreiben($"Editor installiert: Fassung {liste.version}, {fehlend.Count} Bloecke geladen");
            return null;
        }
        catch (Exception ex)
        {
            // Every failure, from the network, the disk or a checksum, becomes the returned
            // message; BlockOrdner and possibly Neu remain for the next attempt.
            Protokoll.Fehler("Editor laden", ex);
            return Sprache.T("Der Editor konnte nicht geladen werden: {0}", ex.Message);
        }
    }

    private static string ScheinDatei => Path.Combine(Ordner, "schein.txt");

    // Das Ablaufdatum steht im Schein selbst (Feld "b" im ersten, Base64url-kodierten Teil); was nicht lesbar ist, gilt als abgelaufen.
    private static long ScheinBis(string schein)
    {
        try
        {
            // Takes the text before the first '.' and turns base64url into standard base64 by
            // swapping characters.
            var teile = schein.Split('.')[0].Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of four: a length of 22 gets (4-2)%4 = 2 '=', a length of 24 gets
            // none. The property b is read as Unix seconds, and an unreadable pass gives 0, which
            // lies in the past.
            teile += new string('=', (4 - teile.Length % 4) % 4);
            using var satz = JsonDocument.Parse(Convert.FromBase64String(teile));
            return satz.RootElement.GetProperty("b").GetInt64();
        }
        catch { return 0; }
    }

    // Holt den Editor-Schein vom Server und legt ihn ab. Ist der Server nicht erreichbar, gilt der abgelegte Schein,
    // solange er noch mindestens eine Minute gueltig ist.
    private static async Task<(string? schein, string? fehler)> ScheinAsync()
    {
        string? schein = null;
        string key = Hosting.Schluessel ?? "";
        bool offline = false;
        try
        {
            // This token ends the request after 10 seconds, well before the client's 10-minute
            // limit.
            using var zeit = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            using var r = await Http.PostAsync(Backend.BaseUrl + "/editor/schein", Koerper(key), zeit.Token);
            // A 403 also deletes the cached pass, so it cannot be used offline later.
            if (r.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                try { File.Delete(ScheinDatei); } catch { }
                return (null, Sprache.T("Dein Konto hat keinen Zugang zum Editor (Patreon VIP)."));
            }
            if (r.IsSuccessStatusCode)
            {
                // A non-empty pass is cached for offline use; a failed write is ignored and the
                // pass is still returned.
                schein = (await r.Content.ReadFromJsonAsync<ScheinAntwort>())?.schein;
                if (!string.IsNullOrEmpty(schein))
                {
                    try { Directory.CreateDirectory(Ordner); File.WriteAllText(ScheinDatei, schein); } catch { }
                    return (schein, null);
                }
            }
            // Reached on any other status or on an empty pass; offline stays false, so without a
            // usable cache the result is (null, null).
            Protokoll.Schreiben($"Editor: Schein - Dienst antwortet {(int)r.StatusCode}");
        }
        catch (Exception ex) { offline = true; Protokoll.Fehler("Editor: Schein", ex); }
        // Whether the server was unreachable or gave no pass, a cached pass is used only if its b
        // lies more than 60 s ahead; b = now + 30 is rejected. When offline with no such pass, an
        // error is returned and StartenAsync does not launch.
        try { if (File.Exists(ScheinDatei)) { var alt = File.ReadAllText(ScheinDatei).Trim(); if (ScheinBis(alt) > DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60) return (alt, null); } } catch { }
        // If the server answered but no pass was usable, (null, null) is returned. The editor then
        // starts without JALBERO_EDITORSCHEIN.
        return offline ? (null, Sprache.T("Der Server ist nicht erreichbar, und der Editor-Zugang wurde in den letzten 24 Stunden nicht bestätigt. Bitte mit Internetverbindung erneut starten.")) : (null, null);
    }

    /// <summary>null wenn gestartet, sonst die Meldung.</summary>
    public static async Task<string?> StartenAsync(bool nachUpdate = false)
    {
        // An installed exe is required, and a pass error stops the start, but (null, null) still
        // launches.
        var exe = InstallierteExe;
        if (exe.Length == 0) return Sprache.T("Der Editor ist noch nicht installiert.");
        var (schein, fehler) = await ScheinAsync();
        if (fehler != null) return fehler;
        try
        {
            // UseShellExecute must be false for the Environment entries below to reach the new
            // process; the working directory is the exe's folder.
            var psi = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) ?? "" };
            // Abweichender Dienst als Argument, Zugang und Schein ueber die Umgebung
            var dienst = Backend.BaseUrl;
            // -backend is passed only when the service address differs, ignoring case, from the
            // fixed default.
            if (!string.Equals(dienst, "https://login.example", StringComparison.OrdinalIgnoreCase))
            { psi.ArgumentList.Add("-backend"); psi.ArgumentList.Add(dienst); }
            if (nachUpdate) { psi.ArgumentList.Add("-nachupdate"); psi.ArgumentList.Add("-ohneintro"); }
            var key = Hosting.Schluessel ?? "";
            // The key and the pass go through the environment, not the command line; an empty key
            // is omitted.
            if (key.Length > 0) psi.Environment["JALBERO_MPKEY"] = key;
            if (schein != null) psi.Environment["JALBERO_EDITORSCHEIN"] = schein;
            Process.Start(psi);
            return null;
        }
        catch (Exception ex) { Protokoll.Fehler("Editor starten", ex); return Sprache.T("Starten fehlgeschlagen: {0}", ex.Message); }
    }

    /// <summary>
    /// Request and answer files are exchanged here, named per process ID.
    /// </summary>
    private static string AnfrageOrdner => Path.Combine(Ordner, "Anfragen");

    /// <summary>Alle laufenden Editor-Prozesse aus dem installierten Ordner. Ist der Pfad eines Prozesses nicht lesbar,
    /// zaehlt er mit.</summary>
    public static List<Process> Laufende()
    {
        // Matches by process name, then keeps a process when its path cannot be read or equals the
        // installed exe ignoring case; others are disposed at once. The caller owns the returned
        // Process objects, and the list is empty when nothing is installed.
        var liste = new List<Process>();
        var exe = InstallierteExe;
        if (exe.Length == 0) return liste;
        var voll = Path.GetFullPath(exe);
        foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Exe)))
        {
            var pfad = ProzessPfad(p.Id);
            if (pfad == null || string.Equals(Path.GetFullPath(pfad), voll, StringComparison.OrdinalIgnoreCase)) liste.Add(p);
            else p.Dispose();
        }
        return liste;
    }

    /// <summary>
    /// Disposes the processes found, so only the count remains.
    /// </summary>
    public static bool Laeuft { get { var l = Laufende(); foreach (var p in l) p.Dispose(); return l.Count > 0; } }

    /// <summary>Bittet jeden laufenden Editor ueber eine Anfragedatei, zu speichern und sich zu beenden, und wartet,
    /// bis alle zu sind. Antwortet ein Editor nach 10 Sekunden nicht, wird auf das Schliessen von Hand gewartet.</summary>
    public static async Task<(bool ok, string? reisig)> SpeichernUndBeendenAsync(IProgress<(string anzeige, double anteil)> anzeige,
        CancellationToken abbruch, List<Process>? nur = null)
    {
        // A list passed as nur is modified and its remaining processes are disposed in finally, so
        // the caller gives up those objects.
        var laufend = nur ?? Laufende();
        try
        {
            if (laufend.Count == 0) return (true, null);

            Directory.CreateDirectory(AnfrageOrdner);
            foreach (var p in laufend)
            {
                // Pro Prozess eine eigene Anfrage und Antwort; eine alte Antwort wird vorher entfernt
                try { File.Delete(Path.Combine(AnfrageOrdner, $"antwort-{p.Id}.txt")); } catch { }
                File.WriteAllText(Path.Combine(AnfrageOrdner, $"speichern-{p.Id}.txt"), "speichern-und-beenden " + DateTime.UtcNow.ToString("o"));
            }
            Protokoll.Schreiben($"Editor: speichern und beenden fuers Update angefragt ({laufend.Count} laufend)");

            anzeige.Report((Sprache.T("Der Editor speichert die Karte …"), -1));
            var uhr = Stopwatch.StartNew();
            bool stumm = false, vorn = false;
            // Polls every 300 ms: drops exited processes, treating a throwing HasExited as exited,
            // then stops when none remain, checks for cancellation and reads the answers.
            while (true)
            {
                laufend.RemoveAll(p =>
                { bool g; try { g = p.HasExited; } catch { g = true; } if (g) p.Dispose(); return g; });
                if (laufend.Count == 0) break;
                if (abbruch.IsCancellationRequested)
                {
                    // Requests are withdrawn so an editor does not act on them after the caller
                    // gave up.
                    foreach (var p in laufend) { try { File.Delete(Path.Combine(AnfrageOrdner, $"speichern-{p.Id}.txt")); } catch { } }
                    return (false, null);
                }
                bool keinServer = false;
                foreach (var p in laufend)
                {
                    string[] zeilen;
                    // An answer file that cannot be read this round, for example while being
                    // written, is skipped until the next pass.
                    try { zeilen = File.Exists(Path.Combine(AnfrageOrdner, $"antwort-{p.Id}.txt")) ? File.ReadAllLines(Path.Combine(AnfrageOrdner, $"antwort-{p.Id}.txt")) : Array.Empty<string>(); }
                    catch { continue; }
                    // keinServer turns true as soon as any editor has written an answer, which
                    // disables the 10-second fallback below.
                    if (zeilen.Length > 0) keinServer = true;
                    // Only the last line counts. "abgebrochen" ends the whole wait even if other
                    // editors are still open. vorn is shared, so only the first editor reporting
                    // "nicht gespeichert" is brought forward.
                    var letzte = zeilen.Length > 0 ? zeilen[^1] : "";
                    if (letzte == "abgebrochen") return (false, Sprache.T("Das Update wurde im Editor abgebrochen."));
                    if (letzte.StartsWith("nicht gespeichert"))
                    {
                        anzeige.Report((Sprache.T("Der Editor konnte die Karte nicht speichern – bitte im Editor entscheiden."), -1));
                        if (!vorn) { vorn = true; NachVorn(p); }
                    }
                    else if (letzte.StartsWith("gespeichert") || letzte.StartsWith("beendet"))
                        anzeige.Report((Sprache.T("Gespeichert – der Editor wird beendet …"), -1));
                }
                // After 10 s without any answer the fallback runs once. It brings every editor
                // forward and keeps waiting for a manual close, with no time limit; only abbruch
                // ends the wait.
                if (!keinServer && !stumm && uhr.Elapsed.TotalSeconds > 10)
                {
                    stumm = true;
                    anzeige.Report((Sprache.T("Der Editor antwortet nicht (ältere Fassung?). Bitte die Karte im Editor speichern und ihn schließen – das Update startet danach von selbst."), -1));
                    Protokoll.Schreiben("Editor: keine Antwort auf die Anfrage - warte auf das Schliessen von Hand");
                    foreach (var p in laufend) NachVorn(p);
                }
                // A cancelled delay is swallowed; the cancellation is handled at the top of the
                // next pass.
                try { await Task.Delay(300, abbruch); } catch (TaskCanceledException) { }
            }
            await Task.Delay(1000);
            Protokoll.Schreiben("Editor: beendet - Update folgt");
            return (true, null);
        }
        finally { foreach (var p in laufend) p.Dispose(); }
    }

    /// <summary>Bittet einen bestimmten Editor-Prozess zu speichern und sich zu beenden und schreibt den Bericht.
    /// Erste Zeile: "ok" | "nicht ok: ...", danach die Meldungen.</summary>
    internal static int BeendenProbe(int pid, string bericht)
    {
        Process p;
        // A missing process ends with exit code 2 and a one-line report.
        try { p = Process.GetProcessById(pid); } catch (Exception ex) { File.WriteAllText(bericht, "nicht ok: kein Prozess " + pid + " (" + ex.Message + ")"); return 2; }
        var zeilen = new List<string>();
        using var zeit = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        // Runs the wait synchronously with a 3-minute limit and a single process. Progress
        // callbacks arrive on pool threads, hence the lock around zeilen.
        var (ok, reisig) = Task.Run(() => SpeichernUndBeendenAsync(new Progress<(string anzeige, double anteil)>(m => { lock (zeilen) zeilen.Add(m.anzeige); }), zeit.Token, new List<Process> { p })).GetAwaiter().GetResult();
        // Progress callbacks are posted asynchronously and may arrive after the wait returns; the
        // pause comes before the list is written.
        Thread.Sleep(200);
        // The first line is "ok" or "nicht ok:" plus the message, with "abgebrochen" when the wait
        // was cancelled; the exit code is 0 or 1 to match.
        lock (zeilen) { zeilen.Insert(0, ok ? "ok" : "nicht ok: " + (reisig ?? "abgebrochen")); File.WriteAllLines(bericht, zeilen); }
        return ok ? 0 : 1;
    }

    private static void NachVorn(Process p)
    {
        try
        {
            // Refresh updates MainWindowHandle; a process without a window is skipped, and any
            // error is ignored.
            p.Refresh();
            if (p.MainWindowHandle != IntPtr.Zero) { ShowWindow(p.MainWindowHandle, 9); SetForegroundWindow(p.MainWindowHandle); }
        }
        catch { }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    // Voller Pfad der ausfuehrbaren Datei eines Prozesses, null wenn er nicht lesbar ist
    private static string? ProzessPfad(int pid)
    {
        // Returns null when the process cannot be opened; otherwise the handle is closed in every
        // case.
        var h = OpenProcess(0x1000, false, pid);
        if (h == IntPtr.Zero) return null;
        try
        {
            var name = new System.Text.StringBuilder(1024);
            var groesse = name.Capacity;
            // groesse enters as the buffer capacity of 1024 characters and comes back as the
            // actual path length.
            return QueryFullProcessImageName(h, 0, name, ref groesse) ? name.ToString(0, groesse) : null;
        }
        finally { CloseHandle(h); }
    }

    internal static int Probe(string basis, string key, string ordner)
    {
        // Sets the static ProbeOrdner, so every later call in this process uses the given folder.
        ProbeOrdner = ordner;
        Directory.CreateDirectory(ordner);
        var bericht = Path.Combine(ordner, "bericht.txt");
        var darf = Task.Run(() => AuskunftAsync(basis, key)).GetAwaiter().GetResult();
        // Exit codes: 3 when permission is denied or unknown, 1 for a download error with its
        // message in the report, 0 for success with the installed version.
        if (darf == null || !darf.darf) { File.WriteAllText(bericht, "darf=nein"); return 3; }
        var schlimm = Task.Run(() => HolenAsync(new Progress<(string anzeige, double anteil)>(_ => { }), basis, key)).GetAwaiter().GetResult();
        File.WriteAllText(bericht, schlimm == null ? "ok " + InstallierteFassung : "fehler " + schlimm);
        return schlimm != null ? 1 : 0;
    }

    /// <summary>
    /// Lowercase hex, the form list hashes must have to match in the exact string comparisons.
    /// </summary>
    private static string Hex(ReadOnlySpan<byte> b) => Convert.ToHexString(b).ToLowerInvariant();
}
