/*
 * Runs an end-to-end check of traffic-light and road-traffic syncing against a simulator that is
 * already running with a map loaded. A Bridge is attached and its light groups are read. They are
 * split into packets by VerkehrsPaket, parsed back, written into the simulator and reread for
 * comparison. Road vehicles near the own bus are then read, packed and parsed the same way. Every
 * check appends an ok or FEHL line to one report through the local ASSERT, which also counts
 * failures, and the report ends up in the given file and on the console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace JalbeRo;

/// <summary>
/// Prueft den Ampel- und Verkehrsabgleich an einem LAUFENDEN OMSI, der die Karte schon geladen hat:
/// Ampeln lesen, verpacken, auspacken, zurueckschreiben und gegenpruefen, dann den Strassenverkehr
/// in Reichweite lesen und ebenso verpacken.
/// </summary>
public static class VerkehrOmsiProbe
{
    /// <summary>Schreibt das Ergebnis in die angegebene Datei und auf die Konsole.</summary>
    public static async Task Laufen(string datei)
    {
        var aus = new StringBuilder();
        int fehler = 0;
        aus.AppendLine("Verkehrsabgleich am laufenden OMSI");
        aus.AppendLine();

        // Player id stamped into every packet; the parsers' id output is discarded, so the round
        // trip does not depend on its value.
        const uint eigene = 4660;
        var bruecke = new Bridge(@"Vehicles\MAN_NL_NG\MAN_EN92_main.bus");
        // If attaching throws, the report goes to the file only, not to the console, and no check
        // runs.
        try { await bruecke.AttachAsync(); }
        catch (Exception ex)
        {
            aus.AppendLine("OMSI nicht erreichbar: " + ex.Message);
            aus.AppendLine("Der Test braucht ein laufendes OMSI mit geladener Karte.");
            File.WriteAllText(datei, aus.ToString(), Encoding.UTF8);
            return;
        }
        // Etwas Zeit lassen, bis die Werte bereitstehen.
        await Task.Delay(1500);

        // ---------- 1. die Ampeln lesen ----------
        var mein = bruecke.AmpelStandLesen();
        aus.AppendLine($"Gelesen: {mein.Count} Ampelgruppen");
        ASSERT(mein.Count > 0, "die Karte liefert ueberhaupt Ampelgruppen");

        int mitPhasen = 0, mitZeit = 0;
        foreach (var g in mein)
        {
            if (g.Phasen.Length > 0) mitPhasen++;
            if (g.Zeit > 0f) mitZeit++;
        }
        ASSERT(mitPhasen > 0, $"{mitPhasen} Gruppen haben Ampeln mit Phasenwerten");
        ASSERT(mitZeit > 0, $"{mitZeit} Gruppen haben einen laufenden Zeitzaehler");
        foreach (var g in mein.Take(3))
            aus.AppendLine($"        ({g.Gx}|{g.Gy}) Gruppe {g.Gruppe}: t={g.Zeit:F2} laeuft={g.Laeuft} " +
                $"Ampeln={g.Phasen.Length}" + (g.Phasen.Length > 0 ? $" erste Phase={g.Phasen[0]:F1}" : ""));

        // ---------- 2. durch die Leitung ----------
        var pakete = VerkehrsPaket.PackAmpelnGeteilt(eigene, mein);
        int wiegen = 0;
        foreach (var p in pakete) wiegen += p.Length;
        aus.AppendLine($"Verpackt: {pakete.Count} Paket(e), zusammen {wiegen} Bytes");
        ASSERT(pakete.Count > 0, "es entsteht mindestens ein Paket");
        bool alleKlein = true;
        foreach (var p in pakete) if (p.Length > VerkehrsPaket.MaxPaketBytes) alleKlein = false;
        ASSERT(alleKlein, $"kein Paket ueber {VerkehrsPaket.MaxPaketBytes} Bytes (sonst zerlegt es das Netz)");

        // Packets that fail to parse are skipped, so a bad packet shows up only as a lower count
        // in the next check, which compares counts, not contents.
        var angekommen = new List<AmpelStand>();
        foreach (var p in pakete)
            if (VerkehrsPaket.TryParseAmpeln(p, out _, out var gr)) angekommen.AddRange(gr);
        ASSERT(angekommen.Count == mein.Count, $"ausgepackt kommen {angekommen.Count} von {mein.Count} Gruppen wieder");

        // ---------- 3. schreiben ----------
        int vorher = bruecke.AmpelnGeschrieben;
        bruecke.AmpelStandSchreiben(angekommen);
        int geschrieben = bruecke.AmpelnGeschrieben - vorher;
        aus.AppendLine($"Geschrieben: {geschrieben} Gruppen, uebergangen {bruecke.AmpelnUebergangen}");
        ASSERT(geschrieben == angekommen.Count, "jede empfangene Gruppe wurde auch geschrieben");
        ASSERT(bruecke.AmpelFrame != 0, $"OMSIs Bildnummer abgelesen: {bruecke.AmpelFrame}");

        // Wie viele Gruppen haben mindestens eine angeforderte Ampel?
        int mitAnf = 0;
        // A group counts once as soon as any of its request values is above zero; the result is
        // only reported, not checked.
        foreach (var g in mein)
            foreach (var a in g.Anforderungen)
                if (a > 0f) { mitAnf++; break; }
        aus.AppendLine($"        {mitAnf} von {mein.Count} Gruppen haben angeforderte Ampeln");

        // Gegenprobe: steht nach dem Schreiben wirklich das Geschriebene da?
        var nachher = bruecke.AmpelStandLesen();
        // A reread group matches when its tile, group number and time equal those of some written
        // group, with the time allowed to differ by under 0.6.
        int gleich = 0;
        foreach (var n in nachher)
            foreach (var a in angekommen)
                if (a.Gx == n.Gx && a.Gy == n.Gy && a.Gruppe == n.Gruppe && Math.Abs(a.Zeit - n.Zeit) < 0.6f) { gleich++; break; }
        // One unmatched group is tolerated: 39 matches out of 40 reread groups still pass.
        ASSERT(gleich >= nachher.Count - 1, $"{gleich} von {nachher.Count} Gruppen stehen danach wie geschrieben");

        // ---------- 4. Strassenverkehr ----------
        // Mittelpunkt fuer die Entfernungsgrenze ist der eigene Bus, sofern sein Ort bekannt ist.
        var mitte = new List<(double X, double Z)>();
        var ort = bruecke.ReadLocal();
        // The position counts as unknown when the read is null or when both tile numbers and X are
        // zero; Z is not looked at.
        if (ort != null && (ort.Value.Gx != 0 || ort.Value.Gy != 0 || ort.Value.X != 0f))
        {
            // World coordinates are the tile index times 300 plus the position inside the tile:
            // tile 2/-1 with X 10 and Z 50 gives 610/-250.
            double wx = ort.Value.Gx * 300.0 + ort.Value.X, wz = ort.Value.Gy * 300.0 + ort.Value.Z;
            mitte.Add((wx, wz));
            aus.AppendLine($"Eigener Ort: Kachel {ort.Value.Gx}/{ort.Value.Gy}, Welt {wx:F0}/{wz:F0}");
        }
        else
        {
            mitte.Add((0, 0)); // ohne Bus irgendwo — dann ohne Entfernungsgrenze
            aus.AppendLine("Eigener Ort unbekannt - es wird ohne Entfernungsgrenze geprueft.");
        }

        var (mx, mz) = mitte[0];
        // A centre of exactly 0/0 selects 1e9, effectively no limit, and any other centre selects
        // 1500; a known position that lands exactly on 0/0 is handled like an unknown one.
        double reichweite = (mx == 0 && mz == 0) ? 1e9 : 1500;

        // Der Strassenverkehr ist nicht immer sofort da — darum bis zu drei Sekunden hinhoeren.
        var autos = new List<KiAuto>();
        // At most 30 reads with 100 ms after each empty one, about three seconds in all; the first
        // non-empty result ends the loop.
        for (int i = 0; i < 30 && autos.Count == 0; i++)
        {
            autos = bruecke.KiAutosLesen(mitte, reichweite);
            if (autos.Count == 0) await Task.Delay(100);
        }

        aus.AppendLine();
        aus.AppendLine("Bridge meldet: " + (bruecke.VerkehrDiag.Length > 0 ? bruecke.VerkehrDiag : "(nichts)"));
        aus.AppendLine($"Strassenfahrzeuge in der Welt: {bruecke.KiAutosInWelt}");

        aus.AppendLine($"KI-Fahrzeuge in Reichweite: {autos.Count}");
        // An empty result is reported but not counted as a failure.
        aus.AppendLine(autos.Count > 0 ? "   ok   Strassenverkehr gefunden"
                                       : "   --   kein Strassenverkehr in Reichweite (Zuege und Linienbusse zaehlen nicht)");

        bool keinZug = true;
        // Case-insensitive substring test on each file path; a hit on any of the three markers
        // fails the check below.
        foreach (var a in autos)
            if (a.Datei.IndexOf("BR440", StringComparison.OrdinalIgnoreCase) >= 0 ||
                a.Datei.IndexOf("Moewe", StringComparison.OrdinalIgnoreCase) >= 0 ||
                a.Datei.IndexOf("_KI\\", StringComparison.OrdinalIgnoreCase) >= 0) // Mappbus-Linien
                keinZug = false;
        ASSERT(keinZug, "kein Zug, keine Moewe, kein Linienbus in der Liste");

        foreach (var a in autos.Take(3))
            aus.AppendLine($"        {a.Datei} ({a.Gx}|{a.Gy}) {a.X:F1}/{a.Z:F1} v={a.Tempo:F1}");

        // KI-Paket ebenso
        var kpakete = VerkehrsPaket.PackAutosGeteilt(eigene, autos);
        int kwiegen = 0;
        foreach (var p in kpakete) kwiegen += p.Length;
        aus.AppendLine($"Verpackt: {kpakete.Count} Paket(e), zusammen {kwiegen} Bytes");
        bool alleKiKlein = true;
        foreach (var p in kpakete) if (p.Length > VerkehrsPaket.MaxPaketBytes) alleKiKlein = false;
        ASSERT(alleKiKlein, $"kein KI-Paket ueber {VerkehrsPaket.MaxPaketBytes} Bytes");

        int kangekommen = 0;
        foreach (var p in kpakete)
            if (VerkehrsPaket.TryParseAutos(p, out _, out var ks)) kangekommen += ks.Count;
        // As with the lights, only the number of parsed vehicles is compared with the number read.
        ASSERT(kangekommen == autos.Count, $"ausgepackt kommen {kangekommen} von {autos.Count} Fahrzeugen wieder");

        aus.AppendLine();
        // The report goes to the file and, unlike on the early exit, also to the console.
        aus.AppendLine(fehler == 0 ? "ALLES BESTANDEN" : $"{fehler} FEHLER");
        File.WriteAllText(datei, aus.ToString(), Encoding.UTF8);
        Console.WriteLine(aus.ToString());
        return;

        // Appends the result line and raises the failure counter shared with the enclosing method;
        // it is declared after the return but usable throughout the method.
        void ASSERT(bool ok, string was)
        {
            aus.AppendLine((ok ? "   ok   " : "   FEHL ") + was);
            if (!ok) fehler++;
        }
    }
}
