/*
 * Measures how busy the OMSI process keeps the processor and the graphics card, and turns each
 * result into one log line with a verdict. Messen stores the previous snapshot of process and
 * per-thread CPU time in fields and compares each call against it, so it must be called repeatedly
 * for the same process, more than half a second apart. The GPU part opens one PDH query on the
 * first call and reads it on later calls; Dispose closes it. Zeile formats the numbers, Urteil
 * picks the verdict, and Probe runs a console self-test that returns 0 when every check passes.
 */
using System.Runtime.InteropServices;

namespace JalbeRo;

// Wird OMSI vom Prozessor oder von der Grafikkarte ausgebremst? Das unterscheidet sich entscheidend für die Behebung.
public sealed class Leistungsmessung : IDisposable {
    /// <summary>
    /// Thread id to CPU time from the previous Messen call.
    /// </summary>
    readonly Dictionary<int, TimeSpan> _faeden = new();
    TimeSpan _gesamt;
    /// <summary>
    /// MinValue means no earlier snapshot exists, so the first Messen call returns null.
    /// </summary>
    DateTime _stand = DateTime.MinValue;
    int _pid;
    /// <summary>
    /// PDH query and counter handles; Dispose closes only the query, which owns the counter.
    /// </summary>
    nint _abfrage;
    nint _zaehler;
    bool _grafikVersucht, _grafikGeht;
    /// <summary>
    /// PdhFmtDouble requests values as double; PdhMoreData is the status the size query returns
    /// when a buffer is needed.
    /// </summary>
    const uint PdhFmtDouble = 0x00000200, PdhMoreData = 0x800007D2;

    // Die Fehlerursache wird gespeichert, damit im Protokoll steht, WARUM die Grafikzahl ausblieb.
    public string GrafikFehler { get; private set; } = "";

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    static extern uint PdhOpenQueryW(string? quelle, nint benutzer, out nint abfrage);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    static extern uint PdhAddEnglishCounterW(nint abfrage, string pfad, nint benutzer, out nint zaehler);
    [DllImport("pdh.dll")]
    static extern uint PdhCollectQueryData(nint abfrage);
    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    static extern uint PdhGetFormattedCounterArrayW(nint zaehler, uint format, ref uint groesse, out uint anzahl, nint puffer);
    [DllImport("pdh.dll")]
    static extern uint PdhCloseQuery(nint abfrage);

    /// <summary>
    /// Returns null when the process cannot be read or no usable earlier snapshot exists. Example:
    /// 1.5 s more process CPU time over 2 s gives 75 % of one core, so values above 100 mean
    /// several busy cores.
    /// </summary>
    public string? Messen(System.Diagnostics.Process omsi) {
        var jetzt = DateTime.UtcNow;
        var faeden = new Dictionary<int, TimeSpan>();
        TimeSpan gesamt;
        try {
            omsi.Refresh();
            gesamt = omsi.TotalProcessorTime;
            foreach (System.Diagnostics.ProcessThread t in omsi.Threads) {
                try { faeden[t.Id] = t.TotalProcessorTime; } catch { }
            }
        } catch {
            return null;
        }
        double? grafikGesamt = null, grafikOmsi = null;
        GrafikLesen(omsi.Id, out grafikGesamt, out grafikOmsi);
        string? zeile = null;
        // A different process id means another OMSI instance, so the stored times must not be
        // subtracted.
        var gleiches = _pid == omsi.Id && _stand != DateTime.MinValue;
        var sekunden = (jetzt - _stand).TotalSeconds;
        // Unter einer halben Sekunde wird nichts gemeldet, sonst würden aus einem Messrest unsinnige Prozentzahlen.
        if (gleiches && sekunden > 0.5) {
            var prozessor = (gesamt - _gesamt).TotalSeconds / sekunden * 100.0;
            double staerkster = 0;
            foreach (var (id, zeit) in faeden) {
                // A thread seen for the first time counts all its CPU time in this interval.
                var zuvor = _faeden.TryGetValue(id, out var z) ? z : TimeSpan.Zero;
                staerkster = Math.Max(staerkster, (zeit - zuvor).TotalSeconds / sekunden * 100.0);
            }
            zeile = Zeile(prozessor, staerkster, Environment.ProcessorCount, grafikGesamt, grafikOmsi);
        }
        // The snapshot is replaced even when no line was produced, so the next interval starts
        // from here.
        _pid = omsi.Id; _stand = jetzt; _gesamt = gesamt; _faeden.Clear();
        foreach (var e in faeden) _faeden[e.Key] = e.Value;
        return zeile;
    }

    internal static string Zeile(double prozessor, double staerkster, int kerne,
                                 double? grafikGesamt, double? grafikOmsi) {
        var grafik = grafikGesamt is { } g ? $"Grafikkarte 3D {g:F0} % (davon OMSI {grafikOmsi ?? 0:F0} %)" : "Grafikkarte: nicht messbar";
        return $"Leistung OMSI: Prozessor {prozessor:F0} % eines Kerns ({kerne} Kerne), staerkster Faden {staerkster:F0} % | {grafik} | {Urteil(staerkster, grafikGesamt)}";
    }

    /// <summary>
    /// Order matters: a GPU at 90 % or more wins first, and a saturated thread only counts as the
    /// limit while the GPU is below 75 % or unknown. Example: Urteil(90, 80) matches no rule and
    /// gives gemischt.
    /// </summary>
    internal static string Urteil(double staerkster, double? grafik) {
        if (grafik is { } g && g >= 90) return "Grafikkarte ist die Grenze";
        if (staerkster >= 85 && !(grafik is { } g2 && g2 >= 75)) return "OMSI wartet auf den Prozessor - Aufloesung kostet hier nichts";
        if (grafik is { } g3 && g3 < 50 && staerkster < 85) return "weder Prozessor noch Grafikkarte am Anschlag (Bildratenbremse oder Sync?)";
        return "gemischt";
    }

    // Die GPU-Zähler gibt es je Prozess und Motoreinheit.
    void GrafikLesen(int omsiPid, out double? gesamt, out double? omsi) {
        gesamt = omsi = null;
        // The first call only opens the query and takes a baseline sample, because utilization
        // needs two samples; it returns no numbers.
        if (!_grafikVersucht) {
            _grafikVersucht = true;
            var r = PdhOpenQueryW(null, nint.Zero, out _abfrage);
            // The English counter path works under any display language; the wildcard matches
            // every 3D engine instance of every process.
            if (r == 0) r = PdhAddEnglishCounterW(_abfrage, @"\GPU Engine(*engtype_3D)\Utilization Percentage", nint.Zero, out _zaehler);
            if (r == 0) r = PdhCollectQueryData(_abfrage);
            _grafikGeht = r == 0;
            if (!_grafikGeht) GrafikFehler = $"PDH 0x{r:X8}";
            return;
        }
        if (!_grafikGeht) return;
        if (PdhCollectQueryData(_abfrage) != 0) return;
        uint groesse = 0, anzahl = 0;
        // A call without buffer learns the required size; any status other than PdhMoreData, or a
        // zero size, ends this round without numbers.
        if (PdhGetFormattedCounterArrayW(_zaehler, PdhFmtDouble, ref groesse, out anzahl, nint.Zero) != PdhMoreData || groesse == 0) return;
        var puffer = Marshal.AllocHGlobal((int)groesse);
        try {
            if (PdhGetFormattedCounterArrayW(_zaehler, PdhFmtDouble, ref groesse, out anzahl, puffer) != 0) return;
            double g = 0, o = 0;
            // Instance names begin with pid_ and the process id, so this prefix selects OMSI's
            // engines.
            var omsiKennung = $"pid_{omsiPid}_";
            for (var i = 0; i < (int)anzahl; i++) {
                // Each 24-byte item is read as the name pointer at offset 0, status at 8 and the
                // double value at 16.
                var zeiger = puffer + i * 24;
                var name = Marshal.PtrToStringUni(Marshal.ReadIntPtr(zeiger)) ?? "";
                var status = (uint)Marshal.ReadInt32(zeiger + 8);
                // Status 0 and 1 are the valid-data and new-data states.
                if (status != 0 && status != 1) continue; // ungültig/nicht gesammelt meldet irreführende Werte
                var wert = BitConverter.Int64BitsToDouble(Marshal.ReadInt64(zeiger + 16));
                g += wert;
                if (name.StartsWith(omsiKennung, StringComparison.OrdinalIgnoreCase)) o += wert;
            }
            // Sums over many engines and processes can exceed 100, hence the cap.
            gesamt = Math.Min(g, 100);
            omsi = Math.Min(o, 100);
        } finally { Marshal.FreeHGlobal(puffer); }
    }

    public void Dispose() {
        if (_abfrage != nint.Zero) { PdhCloseQuery(_abfrage); _abfrage = nint.Zero; }
    }

    /// <summary>
    /// Keeps one background thread at full load, expects the second measurement to show its
    /// strongest thread between 85 and 105 %, checks the verdict rules with fixed inputs, and
    /// returns 0 only when every check passes.
    /// </summary>
    public static int Probe() {
        var ok = 0;
        var alle = 0;
        void Pruefen(string name, bool gut, string info = "") {
            alle++;
            if (gut) ok++;
            Console.WriteLine($"  [{(gut ? " OK " : "FEHL")}] {name}{(info.Length > 0 ? " - " + info : "")}");
        }
        Console.WriteLine("Leistungsmessung");
        using var lm = new Leistungsmessung();
        using var aktuell = System.Diagnostics.Process.GetCurrentProcess();
        bool laufen = true;
        var faden = new Thread(() => { double x = 0; while (Volatile.Read(ref laufen)) x += Math.Sqrt(x + 1); }) { IsBackground = true };
        faden.Start();
        Thread.Sleep(300);
        Pruefen("erster Aufruf ohne Zeile", lm.Messen(aktuell) == null);
        Thread.Sleep(2000);
        var zeile = lm.Messen(aktuell);
        Volatile.Write(ref laufen, false);
        Console.WriteLine("    | " + zeile);
        var staerkster = System.Text.RegularExpressions.Regex.Match(zeile ?? "", @"staerkster Faden (\d+) %");
        var zahl = staerkster.Success ? int.Parse(staerkster.Groups[1].Value) : -1;
        Pruefen("Rechenfaden erkannt (staerkster Faden 85 bis 105 %)", zahl >= 85 && zahl <= 105, zahl + " %");
        Pruefen("Grafikkarte messbar", zeile?.Contains("Grafikkarte 3D") == true, lm.GrafikFehler);
        Pruefen("Urteil Prozessor", Urteil(98, 40).StartsWith("OMSI wartet auf den Prozessor"));
        Pruefen("Urteil Grafikkarte", Urteil(60, 97) == "Grafikkarte ist die Grenze");
        Pruefen("Urteil gebremst", Urteil(40, 30).StartsWith("weder Prozessor"));
        Pruefen("Urteil ohne Grafikzahl", Urteil(95, null).StartsWith("OMSI wartet"));
        Console.WriteLine($"Leistungsmessung: {ok} von {alle} bestanden");
        return (ok == alle ? 0 : 1);
    }
}
