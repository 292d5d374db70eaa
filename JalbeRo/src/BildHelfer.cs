using System.Diagnostics;

namespace JalbeRo;

/// <summary>
/// Startet, überwacht und beendet den Bildverbesserer JalbeRo-Bild.exe neben OMSI. Der Helfer
/// liegt beim Programm, bekommt die OMSI-Prozessnummer und den Pfad seiner Anweisungsdatei
/// (bild.ini, die bild_*-Schalter) und liest die Schalter dort selbst; er endet von allein,
/// wenn OMSI zugeht oder bild_an=0 wird. Nur freigegebene Konten bekommen ihn.
/// </summary>
public static class BildHelfer
{
    public const string ExeName = "JalbeRo-Bild.exe";

    /// <summary>Konten mit Freigabe für die Bildverbesserung (Schreibweise egal).</summary>
    private static readonly HashSet<string> Freigegeben =
        new(StringComparer.OrdinalIgnoreCase) { "FahrerAlpha", "FahrerBeta99" };

    /// <summary>Die Schalter aus dem Launcher, mit dessen Vorgaben.</summary>
    private static readonly (string Schluessel, string Vorgabe)[] Schalter =
    {
        ("bild_an", "0"), ("bild_farbe", "1"), ("bild_leuchten", "1"), ("bild_smaa", "1"), ("bild_schaerfe", "35"),
    };

    // Für Selbsttests: anderer Helfer, eigene Anweisungsdatei, eigenes Protokoll, eigenes OMSI.
    public static string? ExePfadProbe, EinstellungenProbe;
    public static Action<string>? LauncherLog;
    public static Func<int>? OmsiProbe;
    public static TimeSpan PauseNachEnde = TimeSpan.FromSeconds(5);
    public static TimeSpan PauseNachFehler = TimeSpan.FromSeconds(60);

    private static readonly object _sperre = new();
    private static Process? _helfer;
    private static bool _vonUns;
    private static DateTime _nichtVor = DateTime.MinValue;
    private static string? _fehler;
    private static Action<string>? _sitzung;

    public static string ExePfad =>
        ExePfadProbe ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ExeName);

    private static string Anweisungen =>
        EinstellungenProbe ?? Path.Combine(Path.GetDirectoryName(Settings.Datei)!, "bild.ini");

    public static bool Darf(string? user) => !string.IsNullOrEmpty(user) && Freigegeben.Contains(user!);

    public static bool DarfJetzt => Darf(Hosting.AngemeldetAls);

    /// <summary>Für die Anzeige im Launcher.</summary>
    public static string Zustand { get; private set; } = "Aus.";

    /// <summary>Warum es gar nicht geht; null, wenn es geht.</summary>
    public static string? NichtMoeglich() => File.Exists(ExePfad) ? null : "JalbeRo-Bild.exe fehlt.";

    /// <summary>Die Beendigungscodes des Helfers.</summary>
    public static string Bedeutung(int code) => code switch
    {
        0 => "regulär beendet",
        1 => "unerwarteter Fehler",
        2 => "falscher Aufruf",
        3 => "OMSI-Fenster nicht gefunden",
        4 => "Grafikkarte nicht unterstützt",
        5 => "Aufnahme nicht möglich",
        6 => "Anweisungsdatei nicht lesbar",
        7 => "Anzeige nicht möglich",
        8 => "läuft schon",
        _ => "unbekannt",
    };

    /// <summary>Das Sitzungsprotokoll, in das der Helfer mitschreibt; null meldet ab.</summary>
    public static void SitzungAnmelden(Action<string>? log)
    {
        lock (_sperre) _sitzung = log;
    }

    private static void Protokoll(string zeile)
    {
        LauncherLog?.Invoke(zeile);
        _sitzung?.Invoke(zeile);
    }

    /// <summary>
    /// Ein Takt: startet den Helfer, wenn er an ist, das Konto darf, OMSI läuft und keine
    /// Pause nach dem letzten Ende mehr gilt; beendet ihn, wenn das Konto wechselt.
    /// </summary>
    public static void Takt()
    {
        lock (_sperre)
        {
            if (EinstellungenProbe == null) Anweisen();
            bool an = Lesen(Anweisungen, "bild_an") == "1";
            bool darf = DarfJetzt;
            if (_helfer != null && !_helfer.HasExited)
            {
                // Bei bild_an=0 endet der Helfer selbst; das Konto kennt nur der Client.
                if (!darf) Anhalten();
                else { Zustand = an ? "Bildverbesserung läuft." : "Wird beendet."; return; }
            }
            int omsi = Omsi();
            if (NichtMoeglich() is { } nicht) Zustand = nicht;
            else if (!an || !darf) Zustand = "Aus.";
            else if (omsi == 0) Zustand = "Wartet auf OMSI.";
            else if (DateTime.UtcNow < _nichtVor) Zustand = _fehler ?? "Startet gleich neu.";
            else Starten(omsi);
        }
    }

    private static void Starten(int omsi)
    {
        try
        {
            var p = new Process
            {
                StartInfo = new ProcessStartInfo(ExePfad, $"--omsi {omsi} --einstellungen \"{Anweisungen}\"")
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true,
                    WorkingDirectory = Path.GetDirectoryName(ExePfad) ?? "",
                },
                EnableRaisingEvents = true,
            };
            p.OutputDataReceived += (_, e) => { if (e.Data != null) Protokoll("Bild: " + e.Data); };
            p.ErrorDataReceived += (_, e) => { if (e.Data != null) Protokoll("Bild: " + e.Data); };
            p.Exited += (_, _) => Geendet(p);
            _helfer = p;
            _vonUns = false;
            p.Start();
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            Zustand = "Bildverbesserung läuft.";
            Protokoll($"JalbeRo-Bild gestartet neben OMSI (PID {omsi})");
        }
        catch (Exception ex)
        {
            _helfer = null;
            _nichtVor = DateTime.UtcNow + PauseNachFehler;
            _fehler = Zustand = "Start fehlgeschlagen: " + ex.Message;
            Protokoll("JalbeRo-Bild nicht gestartet: " + ex.Message);
        }
    }

    private static void Geendet(Process p)
    {
        lock (_sperre)
        {
            if (!ReferenceEquals(p, _helfer)) return;
            int code;
            try { code = p.ExitCode; }
            catch { code = -1; }
            // Ended by us or by itself with 0 is a regular end; anything else waits longer.
            bool regulaer = _vonUns || code == 0;
            Protokoll(_vonUns ? "JalbeRo-Bild von uns beendet" : $"JalbeRo-Bild beendet, Code {code} ({Bedeutung(code)})");
            _nichtVor = DateTime.UtcNow + (regulaer ? PauseNachEnde : PauseNachFehler);
            _fehler = regulaer ? null : "Abgebrochen: " + Bedeutung(code) + ".";
            _helfer = null;
        }
    }

    private static void Anhalten()
    {
        _vonUns = true;
        try { _helfer?.Kill(); }
        catch { }
    }

    /// <summary>Beendet einen laufenden Helfer (Programmende).</summary>
    public static void Beenden()
    {
        Process? p;
        lock (_sperre)
        {
            p = _helfer;
            if (p == null) return;
            Anhalten();
        }
        try { p.WaitForExit(3000); }
        catch { }
    }

    private static int Omsi()
    {
        if (OmsiProbe != null) return OmsiProbe();
        try
        {
            var alle = Process.GetProcessesByName("Omsi");
            int id = alle.Length > 0 ? alle[0].Id : 0;
            foreach (var p in alle) p.Dispose();
            return id;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Schreibt die Schalter aus den Einstellungen in die Anweisungsdatei, wenn sie sich
    /// geändert haben – über bild.tmp, damit der Helfer nie eine halbe Datei liest.
    /// </summary>
    private static void Anweisen()
    {
        try
        {
            string inhalt = string.Concat(Schalter.Select(s => $"{s.Schluessel}={Settings.Get(s.Schluessel, s.Vorgabe)}\r\n"));
            string ziel = Anweisungen;
            if (File.Exists(ziel) && File.ReadAllText(ziel) == inhalt) return;
            string tmp = Path.Combine(Path.GetDirectoryName(ziel)!, "bild.tmp");
            Directory.CreateDirectory(Path.GetDirectoryName(ziel)!);
            File.WriteAllText(tmp, inhalt);
            File.Move(tmp, ziel, true);
        }
        catch { }
    }

    /// <summary>Ein Wert aus der Anweisungsdatei (schluessel=wert je Zeile); "" wenn er fehlt.</summary>
    private static string Lesen(string datei, string schluessel)
    {
        try
        {
            foreach (string zeile in File.ReadAllLines(datei))
            {
                int i = zeile.IndexOf('=');
                if (i > 0 && zeile.Substring(0, i).Trim() == schluessel) return zeile.Substring(i + 1).Trim();
            }
        }
        catch { }
        return "";
    }
}
