/*
 * Reads and writes the simulator's memory through OmsiHook to switch road traffic density off and
 * on, and to search pointer chains for known values. Small helpers parse and format floats in the
 * invariant culture and test whether a 32-bit value looks like an aligned pointer in the game or
 * heap range. EigenenVerkehr keeps the original densities in _dichteVorher between an off call and
 * the next on call, so an on call only has an effect after an off call. FremdverkehrAn first sets
 * the visibility byte of the vehicles listed in _gedaempft, then turns own traffic back on.
 */
using System;
using System.Globalization;        // CultureInfo.InvariantCulture

namespace JalbeRo;

using System.Buffers.Binary;
using System.Diagnostics.Eventing.Reader;
using System.Drawing.Imaging;
using System.Linq;
using OmsiHook;

public sealed partial class Bridge
{
    // Kopfangaben für die Fahreranzeige
    public readonly partial record struct Kopfangaben(string Umlauf, string Linie, string Ziel, int VerspaetungSek, string NaechsterHalt,
                       string HaltZeit, string HaltWeit, string Uhrzeit, string TempInnen, string TempAussen,
                       int PaxNun, int PaxMax, int HaltIndex, int HalteGesamt,
                       bool Steht = false, bool Haltewunsch = false, bool TuerOffen = false,
                       string HofName = "", string BusPfad = "", float TempoKmh = 0f,
                       float HaltWeitM = -1f, string LinieSchild = "", string ZielSchild = "");

    // Zahl im invarianten Format lesen, -1 wenn nicht lesbar
    internal static float ZahlF(string w)
    {
        // Any text that is not an invariant-culture float, null included, yields -1, so a real -1
        // cannot be told apart from a failed parse.
        if (!float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) return -1f;
        return f;
    }

    // Zahl mit einer Nachkommastelle, "-" wenn nicht vorhanden
    internal static string TextF(float? v)
    {
        // For example, 12.345f becomes "12.3", and null becomes "-".
        if (v.HasValue) return v.Value.ToString("0.0", CultureInfo.InvariantCulture);
        return "-";
    }

    // plausibler, ausgerichteter Zeiger im Adressraum des Spiels
    internal static bool IstZeiger(uint p)
    {
        // Accepts only 4-byte-aligned values from 0x400000 up to below 0x7F000000; 0x401002 fails
        // the alignment test.
        return p >= 0x400000u && p < 0x7F000000u && (p & 3u) == 0u;
    }

    // Zeiger hinter obj+ptrOff zwei Ebenen tief nach den gesuchten Werten absuchen
    private static void ZeigerSuche(string label, object obj, int ptrOff, ref ZeigerScan ctx)
    {
        var mem = GetAddrMem(obj);
        if (mem == null) return;
        // The pointer is read as a signed int and cast to uint for the log and the range check.
        int ptr = ReadInt(mem.Value.dst, mem.Value.off + ptrOff);
        ctx.sb.Append(label).Append("+0x").Append(ptrOff.ToString("X")).Append(" -> 0x").Append(((uint)ptr).ToString("X")).Append('\n');
        if (!IstZeiger((uint)ptr)) return;
        // The first level walks 2048 bytes in 4-byte steps, which is 512 dwords.
        for (int o1 = 0; o1 < 2048; o1 += 4)
        {
            uint v1 = (uint)ReadInt(mem.Value.dst, ptr + o1);
            foreach (var t in ctx.targets)
            {
                // Targets whose value is 0 are never reported.
                if (t.Item2 != 0u && v1 == t.Item2)
                    ctx.sb.Append("   L1 +0x").Append(o1.ToString("X")).Append(" == ").Append(t.Item1).Append('\n');
            }
            // Only values that pass IstZeiger are followed to the second level, which checks 128
            // dwords (512 bytes) behind each pointer.
            if (!IstZeiger(v1)) continue;
            for (int o2 = 0; o2 < 512; o2 += 4)
            {
                uint v2 = (uint)ReadInt(mem.Value.dst, (int)v1 + o2);
                foreach (var t in ctx.targets)
                {
                    if (t.Item2 != 0u && v2 == t.Item2)
                        ctx.sb.Append("   L2 [+0x").Append(o1.ToString("X")).Append("]+0x").Append(o2.ToString("X")).Append(" == ").Append(t.Item1).Append('\n');
                }
            }
        }
    }

    // plausibler, ausgerichteter Heap-Zeiger
    internal static bool IstHeapZeiger(int v)
    {
        uint p = (uint)v;
        // The heap range is 0x8000000 up to below 0x40000000, again 4-byte aligned.
        return p >= 0x8000000u && p < 0x40000000u && (p & 3u) == 0u;
    }

    public void EigenenVerkehr(bool an)
    {
        try
        {
            var map = _hook.Globals.Map;
            if (map == null || map.IsNull) return;
            // Each record is 8 bytes with the density float at offset 4, so record i lies at cell
            // + i*8 + 4; for i = 3 that is cell + 28.
            var cam = GetAddrMem(map.Func_TrafficDensity_Road); // 8-Byte-Records
            if (cam == null) return;
            int cell = ReadInt(cam.Value.dst, cam.Value.off + 4);
            if (cell <= 0x10000) return;
            int n = ArrayLaenge(cam.Value.dst, cell);
            // Stops when the record count is not positive or exceeds HaltGroesse.
            if (n <= 0 || n > HaltGroesse) return;
            if (an)
            {
                // With no saved values there is nothing to restore, so an on call made before any
                // off call does nothing.
                if (_dichteVorher.Count == 0) return;
                // Restores only as many records as both the live array and the saved list hold.
                for (int i = 0; i < n && i < _dichteVorher.Count; i++)
                    WriteFloat(cam.Value.dst, cell + i * 8 + 4, _dichteVorher[i]);
                _dichteVorher.Clear();
                VerkehrDiag = $"Verkehr: eigener Strassenverkehr wieder an";
                return;
            }
            // The first off call saves every density. Later off calls keep that list but replace
            // entries whose value has risen above 0.0001 again, and count them in abgebaut.
            bool fertig = _dichteVorher.Count == 0;
            int abgebaut = 0;
            for (int i = 0; i < n; i++)
            {
                float d = ReadFloat(cam.Value.dst, cell + i * 8 + 4);
                if (fertig) _dichteVorher.Add(d);
                else if (i < _dichteVorher.Count && d > 0.0001f)
                {
                    _dichteVorher[i] = d;
                    abgebaut++;
                }
                // Zero is written only over densities above 0.0001, so records that are already
                // empty are not touched.
                if (d > 0.0001f) WriteFloat(cam.Value.dst, cell + i * 8 + 4, 0f);
            }
            if (fertig)
                VerkehrDiag = $"Verkehr: eigener Strassenverkehr aus ({n} Stuetzpunkt(e))";
            else if (abgebaut > 0)
                VerkehrDiag = $"Verkehr: Dichte war zurueckgestellt, wieder aus ({abgebaut})";
        }
        catch (Exception ex) { VerkehrDiag = "Verkehrsdichte: " + ex.Message; }
    }

    public void FremdverkehrAn()
    {
        // Each stored handle plus VehSichtbar addresses a byte that is set to 1. Failures are
        // swallowed, and the list is cleared either way.
        if (_gedaempft.Count > 0)
        {
            try
            {
                var busG = GetAddrMem(_hook.Globals);
                if (busG != null)
                    foreach (int h in _gedaempft)
                        WriteByte(busG.Value.dst, h + VehSichtbar, 1);
            }
            catch { }
            _gedaempft.Clear();
        }
        // Own road traffic is restored after the vehicles are made visible again.
        EigenenVerkehr(true);
    }
}
