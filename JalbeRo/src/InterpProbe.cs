using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace JalbeRo;

/// <summary>
/// Prueft die Bewegungsglaettung ohne Fernspiel. Drei Maße: Weg je Bild am
/// Sollweg gemessen (100 % waere gleichmaessig), wie viele Bilder als Steher
/// gezeichnet wuerden, und als Sprung ueber 3x Sollweg, und wie weit das
/// Gezeichnete hoechstens von der wahren Stelle weg liegt. 50 Hz Pakete,
/// 60 Hz Bildtakt, Puffer 120 ms, 50 km/h.
/// </summary>
public static class InterpProbe
{
    // 50 km/h
    const float V0 = 13.9f;
    /// <summary>
    /// Playback runs this far behind the newest send time; gaps longer than this cannot be bridged
    /// by interpolation alone.
    /// </summary>
    const int PufferMs = 120;
    const long Dauer = 4000L;
    /// <summary>
    /// Packet gaps start 1.5 s into each run and last for the loch duration.
    /// </summary>
    const long LochAb = 1500L;

    /// <summary>
    /// Gesammelte Zeilen; Laufen schreibt sie am Ende in die Datei.
    /// </summary>
    private static readonly StringBuilder _aus = new();
    static void Zeile(string t)
    {
        _aus.AppendLine(t);
    }

    public static void Laufen(string datei)
    {
        Zeile("Bewegungsglaettung - Selbsttest");
        Zeile("Pakete 50 Hz, gezeichnet 60 Hz, Puffer 120 ms, Ausgangstempo 50 km/h.");
        Zeile("");
        Zeile($"{"Fall",-34}{"Tempo je Bild",18}  {"Steher",6} {"Spruenge",8}  {"Fehler max",10}");
        foreach (var b in new[] { Bahn.Gerade, Bahn.Kurve, Bahn.Bremsung, Bahn.Nothalt })
        {
            foreach (var loch in new[] { 0, 400, 1200 })
                Fall(b, loch);
            Zeile("");
        }
        Zeile("Tempo: Weg je Bild am Sollweg gemessen - 100 % waere vollkommen gleichmaessig.");
        Zeile($"Steher: Bilder unter 25 % Tempo. Spruenge: Bilder ueber 300 %.");
        Zeile("Fehler: groesster Abstand zwischen gezeichneter und wahrer Stelle, in Metern.");
        try
        {
            // Write errors are swallowed, so a self-test run always finishes without an exception.
            File.WriteAllText(datei, _aus.ToString());
        }
        catch
        {
        }
    }

    enum Bahn { Gerade, Kurve, Bremsung, Nothalt }

    // Wahre Bewegung: (x, z) in Metern und Geschwindigkeit in m/s, je nach Bahn
    static (double x, double z, double v) Wahr(Bahn bahn, long ms)
    {
        double s = ms / 1000.0;
        switch (bahn)
        {
            case Bahn.Kurve:
            {
                // konstant 20 Grad/s: Radius und Winkel stimmen fuer Kreisbewegung
                const double w = 20 * Math.PI / 180;
                // v = r·ω, so r = 13.9 / 0.349 ≈ 39.8 m, which keeps the path speed equal to V0.
                double r = V0 / w;
                return (r * Math.Sin(w * s), r * (1 - Math.Cos(w * s)), V0);
            }
            case Bahn.Bremsung:
            {
                // erst geradeaus, dann 3 m/s2 bis zum Stand; danach steht der Bus
                const double vb = 3.0, vor = 1.7;
                if (s <= vor) return (V0 * s, 0, V0);
                // t is capped at the stopping time V0 / 3 ≈ 4.6 s; after that the position stays
                // fixed and the speed is 0.
                double t = Math.Min(s - vor, V0 / vb);
                double v = V0 - vb * t;
                return (V0 * vor + V0 * t - 0.5 * vb * t * t, 0, v);
            }
            case Bahn.Nothalt:
            {
                // Vollbremsung 8 m/s2: weit kuerzer als der Puffer
                const double vb = 8.0, vor = 1.5;
                if (s <= vor) return (V0 * s, 0, V0);
                // Stops within 13.9 / 8 ≈ 1.74 s, starting at 1.5 s, which lies inside the gap
                // window from 1.5 s to 1.5 s plus loch.
                double t = Math.Min(s - vor, V0 / vb);
                double v = V0 - vb * t;
                return (V0 * vor + V0 * t - 0.5 * vb * t * t, 0, v);
            }
            default:
                return (V0 * s, 0, V0);
        }
    }

    static void Fall(Bahn bahn, int loch)
    {
        const uint SpielerId = 1;
        var slot = new RemoteSlot();
        // gesendete, unabhaengige Uhr: Zeit 0 liegt weit genug weg, damit der
        // Puffer gefuellt ist, ehe Messung beginnt
        const long t0 = 100_000;

        var tempi = new List<double>();
        var wahrAbw = new List<double>();

        long sende = t0;      // naechste Absendezeit
        long schau = t0 + PufferMs; // naechste Messzeit
        double px = double.NaN, pz = double.NaN;
        long ende = t0 + Dauer;

        // The simulation steps in 1 ms, so the 20 ms send rhythm and the 16 ms frame rhythm stay
        // exact.
        for (long t = t0; t <= ende; t++)
        {
            long relt = t - t0;

            if (t >= sende)
            {
                // Packets are dropped only inside the gap window, and sende keeps advancing so the
                // gap is missing from the stream.
                if (!(loch > 0 && relt > LochAb && relt <= LochAb + loch))
                {
                    var (x, z, v) = Wahr(bahn, relt);
                    slot.Add(new BusState { PlayerId = SpielerId, SendMs = t,
                        X = (float)x, Z = (float)z, QW = 1f, Speed = (float)(v * 3.6)}, t);
                }
                sende += 20;
            }

            if (t >= schau)
            {
                // Samples at t - PufferMs, the same playback delay the client uses; the first
                // sample is taken once a full buffer has elapsed.
                if (slot.SampleAt(t - PufferMs, out var s, glaetten: true))
                {
                    if (!double.IsNaN(px))
                    {
                        double dx = s.X - px, dz = s.Z - pz;
                        tempi.Add(Math.Sqrt(dx * dx + dz * dz));
                    }
                    px = s.X; pz = s.Z;

                    // wahre Stelle zum gezeichneten Zeitpunkt, zum Vergleich
                    var (wx, wz, _) = Wahr(bahn, (t - PufferMs) - t0);
                    wahrAbw.Add(Math.Sqrt((s.X - wx) * (s.X - wx) + (s.Z - wz) * (s.Z - wz)));
                }
                schau += 16;
            }
        }

        if (tempi.Count == 0) { Zeile($"{Name(bahn, loch),-34} keine Bilder"); return; }

        // Target step per frame: 13.9 m/s × 16 ms ≈ 0.222 m, which is 100 %; braking lowers the
        // real step, so stalls are expected there.
        double soll = V0 * 16 / 1000.0;
        double mn = double.MaxValue, mx = 0, stan = 0, spru = 0;
        foreach (double d in tempi)
        {
            double rel = d / soll;
            if (rel < mn) mn = rel;
            if (rel > mx) mx = rel;
            if (rel < 0.25) stan++;
            if (rel > 3.0) spru++;
        }
        double glitchAbw = 0;
        foreach (double d in wahrAbw) if (d > glitchAbw) glitchAbw = d;

        Zeile($"{Name(bahn, loch),-34}{mn * 100,7:F0}% bis {mx * 100,4:F0}%  " +
              $"{stan,6} {spru,8}  {glitchAbw,8:F1} m");
    }

    static string Name(Bahn b, int loch)
    {
        string n = b switch { Bahn.Gerade => "gerade", Bahn.Kurve => "Kurve 20 Grad/s",
                              Bahn.Bremsung => "Vollbremsung", _ => "Nothalt im Loch" };
        return n + (loch == 0 ? ", ohne Loch" : $", {loch} ms Loch");
    }
}
