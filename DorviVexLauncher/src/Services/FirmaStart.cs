/*
 * Gets the separate company program onto this machine and starts it. It uses a locally found
 * executable if there is one; otherwise it downloads the package from the backend. AblaufAsync
 * checks the login key, locates or fetches the executable and launches it. ProgrammHolenAsync
 * compares the server's version with the installed version.txt. It first tries a block-wise sync
 * (BloeckeHolenAsync) and otherwise falls back to a resumable, SHA-256-checked zip download. All
 * state is static, so a running process, an in-flight start and the current progress sink are
 * shared across every view that calls StartenAsync.
 */
namespace DorviVex.Launcher.Services;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

/// <summary>
/// Startet das Business-Programm unter "Firmenhof". Die Programmdateien liegen
/// als Paket auf dem Server; beim ersten Start und nach jeder Programmpflege
/// laedt der Launcher den Inhalt, eine Fassungsnummer entscheidet.
/// </summary>
public static class FirmaStart
{
    /// <summary>
    /// Settings key under which a remembered executable path is stored; EigeneExe reads it first.
    /// </summary>
    public const string KeyExe = "company_exe";

    /// <summary>Standard-Serveradresse; weicht der Dienst davon ab, bekommt das Programm ihn mit.</summary>
    private const string Vorgabe = "https://login.example";

    /// <summary>
    /// Process started by the last successful run; Laeuft, NachVorn and AblaufAsync use it to
    /// detect an already open program.
    /// </summary>
    private static Process? _laeuft;
    /// <summary>
    /// Task of the start sequence currently in progress; StartenAsync hands it back to further
    /// callers while it is unfinished.
    /// </summary>
    private static Task<(bool ok, string meldung)>? _lauf;

    /// <summary>Meldung an die Obfläche: Text und Anteil (-1 für nicht festliegend).</summary>
    private static IProgress<(string text, double anteil)>? _anzeige;

    /// <summary>Abweichender Ordner, um ohne Oberflaeche zu proben.</summary>
    internal static string? ProbeOrdner;

    /// <summary>
    /// Win32 call used by NachVorn to give the program's main window focus.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    /// <summary>
    /// Install root under the local application data folder, unless Probe has set ProbeOrdner;
    /// every derived path (Programm, version.txt, list, blocks, zip) hangs off this.
    /// </summary>
    private static string Ordner => ProbeOrdner ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JalbeRo", "Firmenhof");

    /// <summary>Ohne Oberflaeche: Blöcke von einer Serveradresse holen, prüfen und ab in den Ordner.</summary>
    internal static int Probe(string basis, string key, string ordner)
    {
        // Setting ProbeOrdner redirects every derived path for the rest of the process, not only
        // for this call.
        ProbeOrdner = ordner;
        Directory.CreateDirectory(ordner);
        var bericht = Path.Combine(ordner, "bericht.txt");
        try
        {
            // Runs on a thread-pool thread, so the awaits inside need no context from the caller
            // while this thread blocks on the result.
            var ok = Task.Run(() => BloeckeHolenAsync(basis, key)).GetAwaiter().GetResult();
            // The report text is only filled in by BloeckeHolenAsync once it has accepted a list;
            // if it returned false before that point, the text stays at its previous value
            // (initially empty).
            File.WriteAllText(bericht, (ok ? "ok " : "keine-liste ") + _bericht);
            // Exit codes: 0 for a completed block sync, 2 when the server offers no usable list, 1
            // when an exception occurred.
            return ok ? 0 : 2;
        }
        catch (Exception e)
        {
            File.WriteAllText(bericht, "fehler " + e.Message);
            return 1;
        }
    }

    private static string ProgrammOrdner => Path.Combine(Ordner, "Programm");
    private static string VersionDatei => Path.Combine(Ordner, "version.txt");

    /// <summary>
    /// Wo liegt das Programm auf diesem Rechner: gemerkter Pfad aus den
    /// Einstellungen oder der Entwicklungsordner (dann ohne Hochladen pruefbar).
    /// </summary>
    public static string EigeneExe()
    {
        // A remembered path only wins if the file still exists there; otherwise the fixed
        // candidate locations are tried in order.
        var gemerkt = JalbeRo.Settings.Get(KeyExe, "");
        if (gemerkt.Length > 0 && File.Exists(gemerkt))
        {
            return gemerkt;
        }

        // Any failure while building or probing the candidate paths counts as "no local program",
        // which makes AblaufAsync download it.
        try
        {
            string[] suche =
            [
                Path.Combine(@"H:\Claude-Projekte\Omsi-Unity", "Build", "Firma", "JalbeRoFirma.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "OMSI Unity", "Build", "Firma", "JalbeRoFirma.exe"),
            ];
            foreach (var datei in suche)
            {
                if (File.Exists(datei))
                {
                    return datei;
                }
            }

            return "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Only checks that a login key and the setting "betrieb" are non-empty; it does not contact
    /// the server.
    /// </summary>
    public static bool Moeglich() =>
        JalbeRo.Hosting.Schluessel.Length > 0 &&
        JalbeRo.Settings.Get("betrieb", "").Length > 0;

    /// <summary>
    /// Ansicht für die Programmwahl: Der Hof startet, sobald die Ansicht
    /// geladen ist. Fehlschlag klappt das Programm-Fenster auf.
    /// </summary>
    public static FrameworkElement Ansicht(Action fensterOeffnen)
    {
        var text = new TextBlock
        {
            Text = Sprache.T("Der Firmenhof wird vorbereitet …"),
            Foreground = Brushes.Gray,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 520,
        };
        var balken = new ProgressBar
        {
            Height = 6,
            Width = 420,
            Minimum = 0,
            Maximum = 1,
            Margin = new Thickness(0, 12, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Visibility = Visibility.Collapsed,
        };

        var fensterKnopf = new Button
        {
            Content = Sprache.T("Company-Fenster öffnen"),
            Margin = new Thickness(0, 16, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        fensterKnopf.SetResourceReference(FrameworkElement.StyleProperty, "CoKnopf");
        fensterKnopf.Click += (_, _) => fensterOeffnen();

        var hinweis = new TextBlock
        {
            Text = Sprache.T("Mit gedrückter Umschalttaste öffnet ein Klick auf Company gleich das Company-Fenster."),
            Foreground = Brushes.Gray,
            FontSize = 11,
            Margin = new Thickness(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 520,
        };

        var feld = new StackPanel
        {
            Margin = new Thickness(28),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
        };
        feld.Children.Add(text);
        feld.Children.Add(balken);
        feld.Children.Add(fensterKnopf);
        feld.Children.Add(hinweis);

        // Start, sobald das Feld steht - nur beim ersten Laden.
        var gestartet = false;
        // Loaded can fire again whenever the panel re-enters the visual tree, so the flag keeps
        // the start to the first load of this view.
        feld.Loaded += async (_, _) =>
        {
            if (gestartet)
            {
                return;
            }

            gestartet = true;
            // The Progress instance is created on the UI thread inside the handler, so its
            // callback runs there and may touch the TextBlock and bar. A negative share hides the
            // bar for steps without a known fraction.
            IProgress<(string text, double anteil)> anzeige = new Progress<(string text, double anteil)>(x =>
            {
                text.Text = x.text;
                balken.Visibility = x.anteil >= 0 ? Visibility.Visible : Visibility.Collapsed;
                if (x.anteil >= 0)
                {
                    balken.Value = x.anteil;
                }
            });

            // On return the final message replaces any progress text; a failed start opens the
            // program window through the caller's callback instead of leaving only the message.
            var (ok, meldung) = await StartenAsync(anzeige);
            text.Text = meldung;
            balken.Visibility = Visibility.Collapsed;
            if (!ok)
            {
                fensterOeffnen();
            }
        };

        return feld;
    }

    /// <summary>
    /// True only while a started process exists and has not exited; a process that was never
    /// started or has ended reads as false.
    /// </summary>
    public static bool Laeuft => _laeuft is { HasExited: false };

    /// <summary>Bringt ein schon offenes Programm-Fenster nach vorn (fuer einen zweiten Anstoss).</summary>
    public static void NachVorn()
    {
        try
        {
            // A process without a main window yet has a zero handle and is left alone.
            if (_laeuft is { HasExited: false } && _laeuft.MainWindowHandle != IntPtr.Zero)
            {
                // Win32 restore command, so a minimised window is shown again before it is brought
                // to the foreground.
                const int restore = 9;
                ShowWindow(_laeuft.MainWindowHandle, restore);
                SetForegroundWindow(_laeuft.MainWindowHandle);
            }
        }
        catch (Exception e)
        {
            Protokoll.Fehler("Firmenhof nach vorn", e);
        }
    }

    /// <summary>
    /// Startet den Firmenhof und meldet dabei laufend, was geschieht.
    /// </summary>
    public static Task<(bool ok, string meldung)> StartenAsync(
        IProgress<(string text, double anteil)>? anzeige, long abstellen = 0)
    {
        // The sink is replaced even when joining a running sequence, so its further messages go to
        // the most recent caller's view, not the earlier one.
        _anzeige = anzeige;

        // Zweiter Anstoß währenddessen hängt am laufenden Ablauf, statt ihn
        // doppelt zu durchlaufen.
        if (_lauf is { IsCompleted: false })
        {
            // A caller joining this way gets the same result, and its own abstellen value is not
            // used.
            return _lauf;
        }

        _lauf = AblaufAsync(abstellen);
        return _lauf;
    }

    private static void Melden(string text, double anteil = -1) =>
        _anzeige?.Report((text, anteil));

    /// <summary>
    /// Order of checks: no key means failure, and a process still running counts as success without
    /// a second launch. A local executable skips the download; otherwise ProgrammHolenAsync
    /// provides one, where an empty result means nothing is published on the server.
    /// </summary>
    private static async Task<(bool ok, string meldung)> AblaufAsync(long abstellen = 0)
    {
        var key = JalbeRo.Hosting.Schluessel;
        if (key.Length == 0)
        {
            return (false, Sprache.T("Nicht angemeldet - ohne Schlüssel kein Firmenhof."));
        }

        if (_laeuft is { HasExited: false })
        {
            return (true, Sprache.T("Der Firmenhof läuft bereits."));
        }

        var exe = EigeneExe();
        if (exe.Length == 0)
        {
            try
            {
                // Download errors, including checksum and disk-space exceptions from below, end
                // here and become a failure message rather than propagating to the view.
                exe = await ProgrammHolenAsync(key);
            }
            catch (Exception e)
            {
                Protokoll.Fehler("Firmenhof laden", e);
                return (false, Sprache.T("Der Firmenhof konnte nicht geladen werden: {0}", e.Message));
            }

            if (exe.Length == 0)
            {
                return (false, Sprache.T("Der Firmenhof liegt noch nicht auf dem Server."));
            }
        }

        try
        {
            // UseShellExecute must be false for ArgumentList and Environment to be passed to the
            // new process; the working directory is the executable's own folder.
            var info = new ProcessStartInfo(exe)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
            };
            info.ArgumentList.Add("-company");
            // The extra pair is only added for a positive number, formatted invariantly, so 1234
            // is passed as "1234" whatever the UI culture.
            if (abstellen > 0)
            {
                info.ArgumentList.Add("-abstellen");
                info.ArgumentList.Add(abstellen.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }

            // Weicht der Dienst von der Vorgabe ab, bekommt ihn das Programm mit.
            var backend = JalbeRo.Backend.BaseUrl;
            // Comparison ignores case, so a backend URL differing from the default only in letter
            // case is not passed on.
            if (!string.Equals(backend, Vorgabe, StringComparison.OrdinalIgnoreCase))
            {
                info.ArgumentList.Add("-backend");
                info.ArgumentList.Add(backend);
            }

            // The key is handed over as an environment variable of the child process rather than
            // as a command-line argument.
            info.Environment["JALBERO_MPKEY"] = key;
            _laeuft = Process.Start(info);
            Protokoll.Schreiben("Firmenhof gestartet: " + exe);
            return (true, Sprache.T("JalbeRo: Company startet den Firmenhof …"));
        }
        catch (Exception e)
        {
            Protokoll.Fehler("Firmenhof starten", e);
            return (false, Sprache.T("Starten fehlgeschlagen: {0}", e.Message));
        }
    }

    /// <summary>
    /// One shared client for all requests. Its timeout is disabled, so a long package or block
    /// download is not cut off by the client's default timeout.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

    /// <summary>
    /// Shape of the version response; the lowercase names match the JSON property names, since
    /// System.Text.Json matches names case-sensitively by default.
    /// </summary>
    private sealed record Stand(string version, long groesse, string sha256);

    /// <summary>
    /// Fragt ab, ob das Paket neu ist, laedt es und richtet es ein. Liefert den
    /// Weg zum Programm oder leer, wenn kein Paket auf dem Server liegt.
    /// Das Paket wird per SHA-256 geprueft.
    /// </summary>
    private static async Task<string> ProgrammHolenAsync(string key)
    {
        var basis = JalbeRo.Backend.BaseUrl;
        var exe = Path.Combine(ProgrammOrdner, "JalbeRoFirma.exe");
        // An empty string when version.txt is missing, which never equals a server version and so
        // forces an update.
        var installiert = File.Exists(VersionDatei) ? File.ReadAllText(VersionDatei).Trim() : "";

        Melden(Sprache.T("Firmenhof: Fassung wird geprüft …"));
        Stand? stand = null;
        try
        {
            // A 404 with no installed program means nothing is published, signalled by an empty
            // path. Any other failure leaves stand null and is handled below.
            using var anfrage = await Http.GetAsync(basis + "/company/firmenhof/programm/stand?key=" + Uri.EscapeDataString(key));
            if (anfrage.IsSuccessStatusCode)
            {
                stand = JsonSerializer.Deserialize<Stand>(await anfrage.Content.ReadAsStringAsync());
            }
            else if (anfrage.StatusCode == System.Net.HttpStatusCode.NotFound && !File.Exists(exe))
            {
                return "";
            }
        }
        catch (Exception e)
        {
            Protokoll.Fehler("Firmenhof-Stand", e);
        }

        // Without a server answer an existing installation is still started, whatever its version;
        // only a missing executable makes this fatal.
        if (stand == null)
        {
            // Unsicher: was da liegt, die uebrigen Starts bleiben moeglich.
            if (!File.Exists(exe))
            {
                throw new InvalidOperationException(Sprache.T("Dienst nicht erreichbar"));
            }

            return exe;
        }

        // Up to date only when the version string matches exactly and the executable is present; a
        // deleted executable triggers a reinstall even at the same version.
        if (stand.version == installiert && File.Exists(exe))
        {
            return exe;
        }

        Directory.CreateDirectory(Ordner);

        // Vorrang: Blockweiser Abgleich - nur neu laden, was sich geändert hat.
        // Ältere Server können das noch nicht, also vorher probieren.
        if (await BloeckeHolenAsync(basis, key))
        {
            return exe;
        }

        // Platzprüfung: Download + Entpacken + Tausch sind ein gutes 2,5-Faches.
        var frei = new DriveInfo(Path.GetPathRoot(Ordner) ?? "C:\\").AvailableFreeSpace;
        if (frei < stand.groesse * 5 / 2)
        {
            throw new IOException(Sprache.T("Zu wenig Platz auf dem Laufwerk: {0} GB frei, gebraucht etwa {1} GB.",
                frei / 1_000_000_000, stand.groesse * 5 / 2 / 1_000_000_000));
        }

        // The version is part of the file name after Sicher replaces characters not allowed in
        // file names.
        var zip = Path.Combine(Ordner, "JalbeRoFirma-" + Sicher(stand.version) + ".zip");
        var teil = zip + ".teil";

        // Alte ZIP-Reste anderer Fassungen raeumen.
        foreach (var alt in Directory.GetFiles(Ordner, "JalbeRoFirma-*.zip*"))
        {
            // Prefix test keeps both this version's zip and its ".teil" partial file, and deletes
            // zips and partials of every other version.
            if (!alt.StartsWith(zip, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(alt);
            }
        }

        // Ein abgebrochener Download liegt als Teilstück - liegt schon die volle
        // Datei, wird nicht erneut geladen; der Rest wird angehängt.
        if (!File.Exists(zip))
        {
            // Resume state is the length of the partial file. A partial larger than the announced
            // size cannot belong to this package and is discarded. One of exactly the announced
            // size skips the request and goes straight to the checksum.
            var da = File.Exists(teil) ? new FileInfo(teil).Length : 0L;
            if (da > stand.groesse)
            {
                File.Delete(teil);
                da = 0;
            }

            if (da < stand.groesse)
            {
                using var anfrage = new HttpRequestMessage(
                    HttpMethod.Get,
                    basis + "/company/firmenhof/programm?key=" + Uri.EscapeDataString(key));
                if (da > 0)
                {
                    // Open-ended range starting at the bytes already on disk, e.g. 300,000,000
                    // bytes present requests from byte 300,000,000 to the end.
                    anfrage.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(da, null);
                }

                using var antwort = await Http.SendAsync(anfrage, HttpCompletionOption.ResponseHeadersRead);
                antwort.EnsureSuccessStatusCode();
                // A server answering 200 instead of 206 sends the whole file, so the partial is
                // overwritten via FileMode.Create instead of appended.
                if (da > 0 && antwort.StatusCode != System.Net.HttpStatusCode.PartialContent)
                {
                    da = 0;   // nimmt das Teilstück nicht an - von vorn
                }

                using var quelle = await antwort.Content.ReadAsStreamAsync();
                using var ziel = new FileStream(
                    teil, da > 0 ? FileMode.Append : FileMode.Create,
                    FileAccess.Write, FileShare.None, 1024 * 1024);

                byte[] puffer = new byte[1024 * 1024];
                // The displayed total includes bytes from earlier attempts, but the rate below
                // only counts bytes of this attempt.
                var gelesen = da;
                var uhr = System.Diagnostics.Stopwatch.StartNew();
                var seitStart = 0L;
                double letzte = 0;
                int n;
                while ((n = await quelle.ReadAsync(puffer)) > 0)
                {
                    await ziel.WriteAsync(puffer.AsMemory(0, n));
                    gelesen += n;
                    seitStart += n;
                    // Progress is reported at most about every 0.4 seconds. The rate divides by at
                    // least 0.5 s, so 40 MB after 0.2 s shows 80 MB/s rather than 200.
                    if (uhr.Elapsed.TotalSeconds - letzte >= 0.4)
                    {
                        letzte = uhr.Elapsed.TotalSeconds;
                        var mbs = seitStart / 1e6 / Math.Max(0.5, uhr.Elapsed.TotalSeconds);
                        Melden(Sprache.T("Firmenhof wird geladen: {0:N0} von {1:N0} MB ({2:N1} MB/s)",
                            gelesen / 1000000, stand.groesse / 1000000, mbs), (double)gelesen / stand.groesse);
                    }
                }
            }

            Melden(Sprache.T("Firmenhof: Download wird geprüft …"), 1);

            string pruef;
            using (var roh = File.OpenRead(teil))
            {
                // The hash covers the whole partial file, including bytes resumed from an earlier
                // attempt.
                var hash = await System.Security.Cryptography.SHA256.HashDataAsync(roh);
                pruef = Convert.ToHexString(hash).ToLowerInvariant();
            }

            if (!string.Equals(pruef, stand.sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(teil);   // beschaedigter Rest darf nicht ziehen
                throw new IOException(Sprache.T("Der Download ist beschädigt (Prüfsumme) - beim nächsten Klick wird neu geladen."));
            }

            // Only a file whose hash matched becomes the .zip, so an existing zip on a later run
            // is taken as already verified.
            File.Move(teil, zip, true);   // erst vollständig geladen wird zur Zip
        }

        Melden(Sprache.T("Firmenhof wird entpackt …"));
        // Extraction goes into a scratch folder; the running Programm folder is only replaced
        // after the package proved to contain the executable.
        var neu = Path.Combine(Ordner, "Neu");
        if (Directory.Exists(neu))
        {
            Directory.Delete(neu, true);
        }

        await Task.Run(() => System.IO.Compression.ZipFile.ExtractToDirectory(zip, neu));
        if (!File.Exists(Path.Combine(neu, "JalbeRoFirma.exe")))
        {
            throw new IOException(Sprache.T("Im Paket fehlt JalbeRoFirma.exe."));
        }

        if (Directory.Exists(ProgrammOrdner))
        {
            Directory.Delete(ProgrammOrdner, true);
        }

        Directory.Move(neu, ProgrammOrdner);
        // The block list describes the previous layout; removing it keeps the next block sync from
        // looking for blocks in files that the zip install replaced.
        File.Delete(ListeDatei);
        File.WriteAllText(VersionDatei, stand.version);
        // The zip is removed only after version.txt is written, so a failure before that leaves it
        // for the next attempt without downloading again.
        File.Delete(zip);
        Protokoll.Schreiben("Firmenhof installiert: Fassung " + stand.version);
        return exe;
    }

    // ---------- blockweiser Abgleich ----------
    //
    // Die Programmdateien sind in Bloecke geteilt; geladen wird nur, was sich
    // geändert hat.

    private static string _bericht = "";

    /// <summary>
    /// From its use: h is compared with the lowercase SHA-256 hex of the unpacked block and names
    /// its file, n is the block's byte length within the file, z is summed as the packed download
    /// size.
    /// </summary>
    private sealed record Block(string h, long n, long z);
    /// <summary>
    /// From its use: p is a path relative to the program folder, n the expected file length, b the
    /// blocks in file order whose n values give their offsets.
    /// </summary>
    private sealed record Eintrag(string p, long n, Block[] b);
    /// <summary>
    /// The list is also saved as liste.json after a successful sync and read back on the next run
    /// to find reusable blocks; block sets the read buffer size.
    /// </summary>
    private sealed record Liste(string version, long block, Eintrag[] dateien);

    private static string ListeDatei => Path.Combine(Ordner, "liste.json");
    private static string BlockOrdner => Path.Combine(Ordner, "Bloecke");

    /// <summary>
    /// Blockweise holen. Liefert false, wenn der Server keine Liste kennt oder
    /// die Liste das Programm nicht enthaelt.
    /// </summary>
    private static async Task<bool> BloeckeHolenAsync(string basis, string key)
    {
        Liste liste;
        var k = Uri.EscapeDataString(key);
        using (var anfrage = await Http.GetAsync(basis + "/company/firmenhof/programm/liste?key=" + k))
        {
            if (!anfrage.IsSuccessStatusCode)
            {
                return false;   // Server ohne Unterscheidung - ganz laden
            }

            var json = await anfrage.Content.ReadAsStringAsync();
            liste = JsonSerializer.Deserialize<Liste>(json)!;
        }

        // A list without the main executable is rejected, so the caller falls back to the zip
        // download.
        if (liste?.dateien == null || liste.dateien.Length == 0 ||
            Array.Find(liste.dateien, d => d.p == "JalbeRoFirma.exe") == null)
        {
            return false;
        }

        // Dateiwege und Blocknamen der Liste muessen in ihrem Ordner bleiben.
        foreach (var datei in liste.dateien)
        {
            // Innen throws on any path or block hash that resolves outside its folder, which
            // aborts the whole sync before a file is touched.
            Innen(ProgrammOrdner, datei.p);
            foreach (var block in datei.b)
            {
                Innen(BlockOrdner, block.h);
            }
        }

        // Vorherige Liste: wo die Bloecke im bisher installierten Programm liegen.
        var vorher = new Dictionary<string, (string pfad, long versatz)>();
        // Maps each block hash to the file and offset where it lay in the previous installation;
        // with blocks of 4, 4 and 2 MB the offsets are 0, 4 and 8 MB. The first occurrence of a
        // duplicate hash wins.
        try
        {
            if (File.Exists(ListeDatei))
            {
                var alt = JsonSerializer.Deserialize<Liste>(File.ReadAllText(ListeDatei));
                if (alt?.dateien != null)
                {
                    foreach (var datei in alt.dateien)
                    {
                        long versatz = 0;
                        foreach (var block in datei.b)
                        {
                            vorher.TryAdd(block.h, (Path.Combine(ProgrammOrdner, datei.p), versatz));
                            versatz += block.n;
                        }
                    }
                }
            }
        }
        catch
        {
            /* kein vorheriger Stand - dann holen */
        }

        var gesamt = 0L;
        foreach (var d in liste.dateien)
        {
            gesamt += d.n;
        }

        var geprueft = 0L;
        double letzte = 0;
        var uhr = System.Diagnostics.Stopwatch.StartNew();
        var gleich = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var fehlend = new Dictionary<string, Block>();
        var quelle = new Dictionary<string, (string pfad, long versatz)>();
        // The buffer must hold the largest single block; reads below use block.n as length into
        // it.
        var puffer = new byte[liste.block > 0 ? liste.block : 8 * 1024 * 1024];

        await Task.Run(() =>
        {
            foreach (var datei in liste.dateien)
            {
                var ziel = Path.Combine(ProgrammOrdner, datei.p);
                using var roh = File.Exists(ziel)
                    ? new FileStream(ziel, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024)
                    : null;
                // Unveraendert nur, wenn die Groesse stimmt und jeder Block passt.
                var gleich_ = roh != null && roh.Length == datei.n;
                long versatz = 0;
                foreach (var block in datei.b)
                {
                    var da = false;
                    // A file too short for this block's range cannot contain it; the block then
                    // counts as not present here.
                    if (roh != null && roh.Length >= versatz + block.n)
                    {
                        roh.Position = versatz;
                        roh.ReadExactly(puffer, 0, (int)block.n);
                        if (Hex(System.Security.Cryptography.SHA256.HashData(
                                puffer.AsSpan(0, (int)block.n))) == block.h)
                        {
                            da = true;
                            // Matching blocks are remembered with their current file and offset,
                            // so identical blocks elsewhere in the new layout can be copied from
                            // here.
                            quelle.TryAdd(block.h, (ziel, versatz));
                        }
                    }

                    if (!da)
                    {
                        gleich_ = false;
                    }

                    // A block needs no source if it was found earlier in this scan or if a
                    // verified file from an interrupted run already lies in the block folder.
                    if (!da && !quelle.ContainsKey(block.h) &&
                        !File.Exists(Path.Combine(BlockOrdner, block.h)))
                    {
                        // Erst aus dem bisherigen Programm nehmen, sonst vom Server holen.
                        if (vorher.TryGetValue(block.h, out var vp) && File.Exists(vp.pfad))
                        {
                            // Previous-layout sources are not hashed here; they are checked when
                            // the file is assembled.
                            quelle.TryAdd(block.h, vp);
                        }
                        else
                        {
                            fehlend.TryAdd(block.h, block);
                        }
                    }

                    versatz += block.n;
                    geprueft += block.n;
                    if (uhr.Elapsed.TotalSeconds - letzte >= 0.3)
                    {
                        letzte = uhr.Elapsed.TotalSeconds;
                        Melden(Sprache.T("Firmenhof: vorhandene Dateien werden geprüft ({0:N0} von {1:N0} MB) …",
                            geprueft / 1000000, gesamt / 1000000), (double)geprueft / Math.Max(1, gesamt));
                    }
                }

                if (gleich_)
                {
                    gleich.Add(datei.p);
                }
            }
        });

        var zuLaden = 0L;
        foreach (var d in liste.dateien)
        {
            if (!gleich.Contains(d.p))
            {
                zuLaden += d.n;
            }
        }

        // Geladen wird nur, was nicht schon herumliegt.
        var laden = 0L;
        foreach (var b in fehlend.Values)
        {
            laden += b.z;
        }

        var frei = new DriveInfo(Path.GetPathRoot(Ordner) ?? "C:\\").AvailableFreeSpace;
        // Space for rewritten files plus three times the packed downloads plus a 200,000,000-byte
        // margin. For example, 1,000,000,000 to rewrite and 100,000,000 packed need 1,500,000,000
        // bytes free. The message rounds up by adding 1 GB: (1e9 + 3e8) / 1e9 + 1 = 2.
        if (frei < zuLaden + laden * 3 + 200_000_000)
        {
            throw new IOException(Sprache.T("Zu wenig Platz auf dem Laufwerk: {0} GB frei, gebraucht etwa {1} GB.",
                frei / 1_000_000_000, (zuLaden + laden * 3) / 1_000_000_000 + 1));
        }

        _bericht = $"Firmenhof {liste.version}: {gleich.Count} von {liste.dateien.Length} Dateien unveraendert, {fehlend.Count} Bloecke zu laden ({laden} Bytes gepackt)";
        Protokoll.Schreiben(_bericht);
        Directory.CreateDirectory(BlockOrdner);

        // Holen: hoechstens drei Bloecke gleichzeitig.
        long geladen = 0;
        uhr.Restart();
        letzte = 0;
        // A failing or corrupt block ends the sync with an exception, but blocks already written
        // stay in the block folder and are skipped on the next run.
        await Parallel.ForEachAsync(fehlend.Values, new ParallelOptions { MaxDegreeOfParallelism = 3 }, async (block, ct) =>
        {
            var ziel = Path.Combine(BlockOrdner, block.h);

            using var antwort = await Http.GetAsync(
                basis + "/company/firmenhof/programm/block?h=" + block.h + "&key=" + k);
            antwort.EnsureSuccessStatusCode();

            // Bloecke liegen gepackt auf dem Server.
            using var entpackt = new System.IO.Compression.GZipStream(
                await antwort.Content.ReadAsStreamAsync(ct), System.IO.Compression.CompressionMode.Decompress);

            using var heim = new MemoryStream();
            await entpackt.CopyToAsync(heim, ct);
            var fertig = heim.ToArray();
            if (Hex(System.Security.Cryptography.SHA256.HashData(fertig)) != block.h)
            {
                throw new IOException(Sprache.T("Block beschädigt (Prüfsumme) - beim nächsten Klick wird neu geladen."));
            }

            // The file is written only after its hash matched, so anything in the block folder is
            // a verified block.
            await File.WriteAllBytesAsync(ziel, fertig, ct);

            geladen += block.z;
            if (uhr.Elapsed.TotalSeconds - letzte >= 0.4)
            {
                letzte = uhr.Elapsed.TotalSeconds;
                var mbs = geladen / 1e6 / Math.Max(0.5, uhr.Elapsed.TotalSeconds);
                Melden(Sprache.T("Firmenhof wird geladen: {0:N0} von {1:N0} MB ({2:N1} MB/s)",
                    geladen / 1000000, laden / 1000000, mbs), (double)geladen / Math.Max(1, laden));
            }
        });

        Melden(Sprache.T("Firmenhof wird zusammengesetzt …"));
        var neu = Path.Combine(Ordner, "Neu");
        if (Directory.Exists(neu))
        {
            Directory.Delete(neu, true);
        }

        // Order matters: changed files are built first because their sources may be files in the
        // current Programm folder. Unchanged files are moved out after that, and only then is the
        // old folder deleted and Neu moved into its place.
        await Task.Run(() =>
        {
            foreach (var datei in liste.dateien)
            {
                if (gleich.Contains(datei.p))
                {
                    continue;   // wird unten verschoben
                }

                var ziel = Path.Combine(neu, datei.p);
                Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
                using var aus = new FileStream(ziel, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 1024);
                foreach (var block in datei.b)
                {
                    var kantig = Path.Combine(BlockOrdner, block.h);
                    // Erst aus dem geladenen Block, sonst aus dem bisherigen Programm.
                    int n = (int)block.n;
                    // A downloaded block file is preferred; otherwise the copy found in the
                    // current or previous installation is read at its recorded offset.
                    if (File.Exists(kantig))
                    {
                        using var blk = File.OpenRead(kantig);
                        blk.ReadExactly(puffer, 0, n);
                    }
                    else if (quelle.TryGetValue(block.h, out var q))
                    {
                        using var rohq = new FileStream(q.pfad, FileMode.Open, FileAccess.Read, FileShare.Read);
                        rohq.Position = q.versatz;
                        rohq.ReadExactly(puffer, 0, n);
                    }
                    else
                    {
                        throw new IOException(Sprache.T("Block fehlt: {0}", block.h));
                    }

                    // Jeden Block vor dem Schreiben pruefen.
                    if (Hex(System.Security.Cryptography.SHA256.HashData(puffer.AsSpan(0, n))) != block.h)
                    {
                        throw new IOException(Sprache.T("Block beschädigt (Prüfsumme) - beim nächsten Klick wird neu geladen."));
                    }

                    aus.Write(puffer, 0, n);
                }
            }

            // Unveränderte Dateien nicht neu schreiben - nur verschieben.
            foreach (var p in gleich)
            {
                var ziel = Path.Combine(neu, p);
                Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
                File.Move(Path.Combine(ProgrammOrdner, p), ziel);
            }

            if (Directory.Exists(ProgrammOrdner))
            {
                Directory.Delete(ProgrammOrdner, true);
            }

            Directory.Move(neu, ProgrammOrdner);
        });

        // The saved list becomes the previous layout for the next run; version.txt is written
        // after the folder swap, so an interrupted sync leaves the old version recorded and is
        // retried.
        File.WriteAllText(ListeDatei, JsonSerializer.Serialize(liste));
        File.WriteAllText(VersionDatei, liste.version);
        try { Directory.Delete(BlockOrdner, true); } catch { /* Reste raeumt der naechste Lauf */ }
        Protokoll.Schreiben("Firmenhof installiert (Bloecke): Fassung " + liste.version);
        return true;
    }

    /// <summary>
    /// Produces lowercase hex, and block hashes are compared with ordinal equality, so the list's
    /// hashes must be lowercase to match.
    /// </summary>
    private static string Hex(ReadOnlySpan<byte> b) => Convert.ToHexString(b).ToLowerInvariant();

    /// <summary>
    /// Resolves a relative part under a base folder and throws when the result leaves it; a null
    /// part is treated as empty.
    /// </summary>
    private static string Innen(string basis, string teil)
    {
        var wurzel = Path.GetFullPath(basis);
        // The trailing separator makes the prefix test exact: with base "C:\x\Programm", the path
        // "C:\x\Programm2\a" does not start with "C:\x\Programm\" and is rejected.
        if (!wurzel.EndsWith(Path.DirectorySeparatorChar))
        {
            wurzel += Path.DirectorySeparatorChar;
        }

        var voll = Path.GetFullPath(Path.Combine(wurzel, teil ?? ""));
        if (!voll.StartsWith(wurzel, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException(Sprache.T("Ungültiger Pfad in der Liste: {0}", teil ?? ""));
        }

        return voll;
    }

    /// <summary>
    /// Replaces every character not allowed in file names with '_', e.g. "1/2" becomes "1_2", so
    /// the version can be part of the zip name.
    /// </summary>
    private static string Sicher(string s)
    {
        foreach (var zeichen in Path.GetInvalidFileNameChars())
        {
            s = s.Replace(zeichen, '_');
        }

        return s;
    }
}
