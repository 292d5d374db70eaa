using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace JalbeRo;

/// <summary>Der in OpenOMSI gewählte Lack eines Busses und die Farbschemen dieses Busses.</summary>
public static class OpenOmsiLack
{
    /// <summary>
    /// Settings key holding "pid|bus|paint" as one string, so a remembered paint is tied to the
    /// simulator process that chose it.
    /// </summary>
    private const string Schluessel = "openomsi_lack";
    private static (DateTime Zeit, string Bus, string Lack) _gesehen = (DateTime.MinValue, "", "");
    private static readonly ConcurrentDictionary<string, List<Bridge.Farbschema>> _schemata =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Der Bus-Pfad mit Backslashes und ohne führenden Trenner.</summary>
    private static string Norm(string busRel) => (busRel ?? "").Trim().Replace('/', '\\').TrimStart('\\');

    /// <summary>Merkt sich den in OpenOMSI gewählten Lack zusammen mit der Prozess-Id und dem Bus.</summary>
    public static void Merken(int pid, string busRel, string name)
    {
        // Any '|' in the name is replaced with a space, because '|' separates the three stored
        // fields.
        Settings.Save(new Dictionary<string, string>
            { [Schluessel] = $"{pid.ToString(System.Globalization.CultureInfo.InvariantCulture)}|{Norm(busRel)}|{(name ?? "").Replace('|', ' ').Trim()}" });
        // Clears the five-second cache so the next lookup reads the new value instead of returning
        // an old result.
        _gesehen = (DateTime.MinValue, "", "");
    }

    /// <summary>Der gemerkte Lack für den angegebenen Bus —
    /// nur solange der gemerkte OpenOMSI-Prozess noch läuft.</summary>
    public static string Bekannt(string busRel)
    {
        var bus = Norm(busRel);
        if (bus.Length == 0) return "";
        // Kurzzeit-Zwischenspeicher, damit nicht bei jedem Aufruf der Prozess geprüft wird.
        if ((DateTime.UtcNow - _gesehen.Zeit).TotalSeconds < 5)
            return string.Equals(_gesehen.Bus, bus, StringComparison.OrdinalIgnoreCase) ? _gesehen.Lack : "";
        // Both stay empty unless the stored process is still running, so an old entry from an
        // earlier session gives "".
        var lack = ""; var daMit = "";
        try
        {
            // An entry with fewer than three fields, or a pid that is not positive, leaves the
            // paint empty.
            var v = Settings.Get(Schluessel, "").Split('|');
            if (v.Length >= 3 && int.TryParse(v[0], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var pid) && pid > 0)
            {
                // Throws if no process has this id; the empty catch then turns that into "no known
                // paint".
                using var p = Process.GetProcessById(pid);
                if (!p.HasExited && (p.ProcessName.Equals("openomsi", StringComparison.OrdinalIgnoreCase)
                    || p.ProcessName.Equals("neoomsi", StringComparison.OrdinalIgnoreCase)))
                { lack = v[2]; daMit = v[1]; }
            }
        }
        catch { }
        // The cache holds the stored bus and paint rather than the asked-for bus, so within five
        // seconds a lookup for any bus can still be answered.
        _gesehen = (DateTime.UtcNow, daMit, lack);
        return string.Equals(daMit, bus, StringComparison.OrdinalIgnoreCase) ? lack : "";
    }

    /// <summary>Die Farbschemen des Busses, je Bus einmal gelesen und zwischengespeichert.</summary>
    public static List<Bridge.Farbschema> Schemata(string omsiDir, string busRel) =>
        _schemata.GetOrAdd(Norm(busRel), rel =>
        {
            try
            {
                // A missing file or any read error gives an empty list, and that empty list is
                // cached too, so this bus is not read again.
                var voll = Path.Combine(omsiDir ?? "", rel);
                return File.Exists(voll) ? Bridge.FarbschemenLesen(Bridge.WerbungsOrdner(voll)) : [];
            }
            catch { return []; }
        });

    /// <summary>Trägt das Farbschema mit dem angegebenen Namen in den Zustand ein;
    /// false, wenn der Bus kein solches Schema mit Datei hat.</summary>
    public static bool Eintragen(ref BusState b, string omsiDir, string busRel, string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;
        var schemata = Schemata(omsiDir, busRel);
        // Names are compared after trimming and without regard to case.
        var i = schemata.FindIndex(f => f.Name.Trim().Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));
        if (i < 0 || schemata[i].Dateien.Count == 0) return false;
        b.RepaintFile = schemata[i].Dateien[0];
        // The scheme number counts from 1, so the first list entry becomes 1.
        b.FarbSchema = i + 1;
        return true;
    }

    /// <summary>Die von jedem Empfänger einzeln, aber bei jedem gleich gewählte Zufallsfarbe.</summary>
    public static string Zufall(IReadOnlyList<string> lacke, uint wer)
    {
        if (lacke.Count == 0) return "";
        // Multiplicative hashing with uint wraparound: the same id picks the same paint on every
        // receiver, for example wer = 1 gives h = 2654435761, and with 4 paints that is index 1.
        var h = wer * 2654435761u;
        return lacke[(int)(h % (uint)lacke.Count)];
    }

    /// <summary>Wie OpenOmsi einen Lack-Namen schreibt: Dateiname ohne Erweiterung, in Grossbuchstaben.</summary>
    public static string Stamm(string datei) =>
        Path.GetFileNameWithoutExtension((datei ?? "").Replace('\\', '/').Split('/').Last()).ToUpperInvariant();
}
