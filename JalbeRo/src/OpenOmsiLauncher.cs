using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalbeRo;

/// <summary>
/// openOMSI-Start fuer JalbeRo: liegt openomsi-launcher-app.exe im Spielordner, wird der Launcher gestartet,
/// sonst openomsi.exe. Vorher setzt JalbeRo den Fahrtwahl-Merker des Launchers auf "host", damit openOMSI
/// eine LAN-Sitzung hostet; spaeter wird der vorige Wert wiederhergestellt, sofern der Merker noch auf "host" steht.
/// </summary>
public static class OpenOmsiLauncher
{
    /// <summary>
    /// Der Launcher laeuft schon: nicht nochmal starten.
    /// </summary>
    public const string SchonOffen = "SCHON_OFFEN";

    /// <summary>Weg zur Fahrtwahl-Datei des Launchers.</summary>
    public static string DutyDatei => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                                    ".openomsi", "launcher-duty.json");

    /// <summary>Der Launcher im Spielordner, oder "" wenn keiner da ist.</summary>
    public static string LauncherNeben(string spielOrdner)
    {
        if (string.IsNullOrEmpty(spielOrdner)) return "";
        var kandidat = Path.Combine(spielOrdner, "openomsi-launcher-app.exe");
        return File.Exists(kandidat) ? kandidat : "";
    }

    public static bool LauncherLaeuft()
    {
        try
        {
            var prozesse = Process.GetProcessesByName("openomsi-launcher-app");
            var da = prozesse.Length > 0;
            // The process objects are disposed right away rather than left to the finalizer.
            foreach (var p in prozesse) p.Dispose(); // GetProcessesByName lebt sonst bis zum Finalizer (Handle-Leak)
            return da;
        }
        catch { return false; }
    }

    /// <summary>
    /// Fahrtwahl-Merker schreiben. Der vorige Wert kommt zurueck ("off" wenn keiner gesetzt war; null = Datei
    /// unlesbar - dann wird nichts geschrieben). Geschrieben wird ueber eine *.neu-Datei und Umbenennen.
    /// </summary>
    internal static string? LanModusSetzen(string datei, string modus)
    {
        JsonObject objekt;
        if (File.Exists(datei))
        {
            // Unparseable JSON or a non-object root returns null so that a launcher file that
            // cannot be read is never overwritten.
            try { objekt = JsonNode.Parse(File.ReadAllText(datei, Encoding.UTF8)) as JsonObject ?? throw new JsonException(); }
            catch { return null; }
        }
        else objekt = new JsonObject();
        // A missing or non-string lan_mode is reported as "off".
        var vorher = (objekt["lan_mode"] as JsonValue)?.TryGetValue<string>(out var v) == true && v != null ? v : "off";
        objekt["lan_mode"] = modus;
        Directory.CreateDirectory(Path.GetDirectoryName(datei)!);
        var neu = datei + ".neu";
        // Written to a side file first and then moved over the original, so a crash never leaves a
        // half-written JSON.
        File.WriteAllText(neu, objekt.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
        File.Move(neu, datei, overwrite: true);
        return vorher;
    }

    /// <summary>Startet den Launcher bzw. openomsi.exe - gibt "" bei Erfolg, <see cref="SchonOffen"/> oder einen Fehlertext zurueck.</summary>
    public static string Oeffnen(Action<string> log)
    {
        var exe = Settings.Get("openomsi_exe", "").Trim().Trim('"');
        var spiel = string.IsNullOrWhiteSpace(exe) ? "" : Path.GetDirectoryName(exe) ?? "";
        var launcher = LauncherNeben(spiel);
        var start = launcher.Length > 0 ? launcher : Path.Combine(spiel, "openomsi.exe");
        if (spiel.Length == 0 || !File.Exists(start))
            return "openomsi.exe nicht gefunden – in den Optionen des Launchers unter „Spiel“ eintragen.";
        // With the launcher already open nothing is started and the setting stays as it was.
        if (LauncherLaeuft())
            return SchonOffen;
        string? vorher = null;
        try
        {
            vorher = LanModusSetzen(DutyDatei, "host");
        }
        catch (Exception e) { log("openOMSI-Launcher: Fahrtwahl nicht beschreibbar - " + e.Message); }
        try
        {
            var info = new ProcessStartInfo(start)
            {
                UseShellExecute = false,
                WorkingDirectory = spiel
            };
            // Passed to the started process so that it can tell it was started from here.
            info.Environment["OMSI_NO_BRIDGE"] = "1";
            Process.Start(info)?.Dispose();
        }
        catch (Exception e)
        {
            // If the start fails, the setting is restored at once, unless it was unreadable or was
            // already "host" before.
            if (vorher is not null and not "host")
                try { LanModusSetzen(DutyDatei, vorher); } catch { }
            return "openOMSI ließ sich nicht starten: " + e.Message;
        }
        log("openOMSI-Launcher geoeffnet: " + start + (vorher is null ? " (Fahrtwahl unlesbar - Mehrspieler bitte dort auf Host stellen)" : $" - Mehrspieler auf Host gestellt (vorher '{vorher}')"));
        // The background reset runs only when there was an earlier value other than "host".
        if (vorher is not null and not "host") Zuruecksetzen(vorher);
        return "";
    }

    // Warten, bis openOMSI laeuft (dann noch 15 s) oder der Launcher weg ist, hoechstens 30 Minuten -
    // dann den Merker zurueckstellen, falls er noch auf "host" steht.
    private static void Zuruecksetzen(string vorher) => _ = Task.Run(async () =>
    {
        // Fallback stop: even if neither openOMSI nor the end of the launcher is detected, the
        // reset happens after 30 minutes.
        var ende = DateTime.UtcNow.AddMinutes(30); // der frueher ist, gewinnt
        await Task.Delay(5000);
        while (DateTime.UtcNow < ende)
        {
            // After openOMSI is detected running, the 15 s wait allows time before the setting is
            // reverted.
            if (OpenOmsiQuelle.Laeuft(false)) { await Task.Delay(15000); break; }   // die Sitzung steht
            if (!LauncherLaeuft()) break;
            await Task.Delay(2000);
        }
        try
        {
            // Reverts only if the setting is still "host"; a value the user has changed since then
            // is kept.
            if (File.Exists(DutyDatei) && JsonNode.Parse(File.ReadAllText(DutyDatei, Encoding.UTF8)) is JsonObject o
                && (o["lan_mode"] as JsonValue)?.TryGetValue<string>(out var aktuell) == true && aktuell == "host")
                LanModusSetzen(DutyDatei, vorher);
        }
        catch { }
    });
}
