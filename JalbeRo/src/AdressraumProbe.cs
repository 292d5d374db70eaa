/*
 * Runs a console self-test of Adressraum and Engine.SpeicherStufe and returns 0 if every check
 * passed, otherwise 1. It first feeds hand-built region lists to Adressraum.Rechnen, then writes
 * small PE files to a temp folder for LargeAddressAware, then checks expected storage stages, and
 * only at the end walks its own process with Adressraum.Messen.
 */
using System.Diagnostics;

namespace JalbeRo;

/// <summary>
/// Selbsttest fuer <see cref="Adressraum"/> und die Speicherstufen, ohne Fenster.
/// Erst die reine Rechnung, dann eine echte Messung am eigenen Prozess.
/// </summary>
public static class AdressraumProbe
{
    public static int Laufen()
    {
        int schlecht = 0;
        // Counts failures through the captured schlecht. Equals compares boxed values, so expected
        // and actual must have the same type: a long result needs an expected value like 800L,
        // because a plain int 800 would count as a failure.
        void soll(string was, object ist, object soll)
        {
            bool ok = Equals(ist, soll);
            if (!ok) schlecht++;
            Console.WriteLine($"  {(ok ? "ok    " : "FEHLER")}  {was,-56} erwartet {soll,-8} ist {ist}");
        }

        Console.WriteLine("Adressraum - Selbsttest");
        Console.WriteLine("Omsi.exe ist 32-bittig ohne LARGE_ADDRESS_AWARE: bei 2048 MB ist Schluss.");
        Console.WriteLine();

        // Die Rechnung
        Console.WriteLine("Die Rechnung");
        var stuecke = new List<Adressraum.Stueck>
        {
            new(0,            100ul << 20, false),    // belegt
            new(100ul << 20,  200ul << 20, true),     // frei
            new(314_572_800,  734_003_200, false),    // belegt
            new(1_048_576_000, 50ul << 20, true),    // kleine Luecke
        };
        // Adds up to 100 + 700 = 800 MB used (the third piece is 734,003,200 bytes = 700 MB) and
        // 200 + 50 = 250 MB free, with 200 MB as the largest free piece.
        var s = Adressraum.Rechnen(stuecke);
        soll("belegt zaehlt zusammen", s.BelegtMb, 800L);
        soll("frei auch", s.FreiMb, 250L);
        soll("und das groesste freie Stueck ist das erste", s.GroesstesStueckMb, 200L);

        // The extra pieces start at or above GrenzeBytes, so Rechnen skips them. The expected
        // totals stay at 800 and 250, whatever limit GrenzeBytes holds when this runs.
        var hoch = new List<Adressraum.Stueck>(stuecke)
        {
            new(Adressraum.GrenzeBytes, 500ul << 20, false),              // liegt hoeher
            new(Adressraum.GrenzeBytes + (900ul << 20), 300ul << 20, true),
        };
        var zwei = Adressraum.Rechnen(hoch);
        soll("Bereiche ueber 2 GB zaehlen nicht mit", zwei.BelegtMb, 800L);
        soll("auch nicht als freier Platz", zwei.FreiMb, 250L);

        var ueber = new List<Adressraum.Stueck>
        {
            new(Adressraum.GrenzeBytes - (100ul << 20), 400ul << 20, true),
        };
        // The piece starts 100 MB below the limit and is 400 MB long. Rechnen cuts it off at the
        // limit, so only 100 MB count as free.
        var ab = Adressraum.Rechnen(ueber);
        soll("ein ueberlappendes Stueck wird abgeschnitten", ab.FreiMb, 100L);

        var nah = new List<Adressraum.Stueck>
        {
            new(0,                   2000ul << 20, false),
            new(2000ul << 20, 48ul << 20, true),          // 48 MB am Stueck
            new(Adressraum.GrenzeBytes, 1ul << 30, true),  // weitere Luecke
        };
        // With a 2 GB limit, the piece at 2000 MB ends exactly at 2048 MB and is the largest free
        // piece at 48 MB. The piece at GrenzeBytes is skipped here, but with the 4 GB limit on the
        // next line it counts as 1024 MB.
        var bildend = Adressraum.Rechnen(nah, 2147483648UL);      // an der 2-GB-Grenze
        var mit4   = Adressraum.Rechnen(nah, 4294967296UL);        // mit dem Patch

        soll("an der 2-GB-Grenze sieht es voll aus", bildend.GroesstesStueckMb, 48L);
        soll("mit dem Patch liegt darueber ein Gigabyte", mit4.GroesstesStueckMb, 1024L);
        soll("und genau daran haengt das Bauen", Engine.SpeicherStufe(2000L, bildend.GroesstesStueckMb, 0L) >= 2, true);
        soll("mit dem Patch darf gebaut werden", Engine.SpeicherStufe(2000L, mit4.GroesstesStueckMb, 4096L), 0);

        // die Flagge selbst
        var tmp = Path.Combine(Path.GetTempPath(), "bmp-pe-" + Guid.NewGuid().ToString("N")[..8]);
        try
        {
            Directory.CreateDirectory(tmp);
            var mit = Path.Combine(tmp, "mit.exe");
            var ohne = Path.Combine(tmp, "ohne.exe");
            SchreibePe(mit, merkmale: 0x0122);       // EXECUTABLE_IMAGE + LARGE_ADDRESS_AWARE + 32BIT_MACHINE
            SchreibePe(ohne, merkmale: 0x0102);
            soll("die Flagge wird gefunden", Adressraum.LargeAddressAware(mit), true);
            soll("und ihr Fehlen auch", Adressraum.LargeAddressAware(ohne), false);
            // The seven-byte text file is shorter than 64 bytes, so LargeAddressAware returns
            // false at the length check without reading a header.
            File.WriteAllText(Path.Combine(tmp, "kaputt.exe"), "kein PE");
            soll("und etwas anderes ist keine Exe", Adressraum.LargeAddressAware(Path.Combine(tmp, "kaputt.exe")), false);
        }
        finally
        {
            // A failed delete of the temp folder is ignored and does not count as a failed check.
            try { Directory.Delete(tmp, true); } catch { }
        }

        // die Schwellen der Speicherstufen
        Console.WriteLine();
        Console.WriteLine("Die Schwellen");
        soll("800 MB belegt, 900 MB am Stueck frei",         Engine.SpeicherStufe(800, 900, 0L), 0);
        soll("1850 MB belegt",                              Engine.SpeicherStufe(1850, 150, 0L), 1);
        soll("700 MB frei, aber nur 100 MB am Stueck",      Engine.SpeicherStufe(1300, 100, 0L), 1);
        soll("nur noch 40 MB am Stueck - das reicht fuer keinen Bus", Engine.SpeicherStufe(1300, 40, 0L), 2);
        soll("der Raum ist voll",                            Engine.SpeicherStufe(2048, 200, 0L), 2);
        soll("Holgers Lage (1991 MB, 9 MB am Stueck): kein Bau",  Engine.SpeicherStufe(1991, 9, 0L) >= 2, true);
        soll("gesunde Lage (900 MB, 600 MB am Stueck): gebaut wird",   Engine.SpeicherStufe(900, 600, 0L) >= 2, false);
        soll("63 MB am Stueck: kein Bau",   Engine.SpeicherStufe(1200, 63, 0L) >= 2, true);
        soll("128 MB am Stueck: gebaut wird", Engine.SpeicherStufe(1200, 128, 0L) >= 2, false);
        soll("Holgers letzter Stand: 1977 MB, 4 MB am Stueck",    Engine.SpeicherStufe(1977, 4, 0L), 3);
        soll("genau an der kritischen Grenze (16 MB) noch nicht",  Engine.SpeicherStufe(1900, 16, 0L), 2);
        soll("einen Hauch darunter (15 MB) schon",            Engine.SpeicherStufe(1900, 15, 0L), 3);
        soll("ohne Messung entscheidet allein die Summe",            Engine.SpeicherStufe(800, -1, 0L), 0);
        soll("ohne Messung, aber Summe hoch",            Engine.SpeicherStufe(1900, -1, 0L), 1);

        // Erst die Rechnung, dann die Windows-Abfrage am eigenen Prozess.
        Console.WriteLine();
        Console.WriteLine("Und jetzt wirklich messen (der eigene Prozess)");
        var mein = System.Diagnostics.Process.GetCurrentProcess();
        var hier = Adressraum.Messen(mein);
        // A walk that returns Stand.Keiner counts as one failure directly, and the two range
        // checks below are then skipped.
        if (!hier.Gemessen) { schlecht++; Console.WriteLine("  FEHLER  der Rundgang lieferte nichts - Windows-Aufruf pruefen"); }
        else
        {
            // belegt und frei zusammen ergeben die Grenze, wenn der Rundgang bei Adresse 0 beginnt
            soll("belegt und frei ergeben zusammen die Grenze (+-2)",    Math.Abs(hier.BelegtMb + hier.FreiMb - Adressraum.GrenzeMb) <= 2, true);
            // Holds because Rechnen adds every free piece to frei, and the largest piece is one of
            // them.
            soll("das groesste freie Stueck passt in den freien Raum", hier.GroesstesStueckMb <= hier.FreiMb, true);
            Console.WriteLine($"  Gemessen: {hier.BelegtMb} MB belegt, {hier.FreiMb} MB frei, " +
                              $"groesstes Stueck {hier.GroesstesStueckMb} MB " + $"({(IntPtr.Size == 8 ? "64" : "32")}-bittiger Prozess)");
        }

        Console.WriteLine();
        Console.WriteLine(schlecht == 0 ? "ALLES BESTANDEN" : $"DURCHGEFALLEN: {schlecht} Faelle stimmen nicht.");
        return schlecht != 0 ? 1 : 0;
    }

    /// <summary>
    /// Eine Datei, die wie eine Exe beginnt: DOS-Kopf, "PE" an 0x80, Maschine i386
    /// und die gewuenschten Characteristics. Reicht fuer <see cref="Adressraum.LargeAddressAware"/>.
    /// </summary>
    internal static void SchreibePe(string weg, ushort merkmale)
    {
        // 256 bytes covers the 64-byte minimum and the reader's bound nt + 24 = 152. e_lfanew =
        // 128 puts the signature at 0x80, and the zero bytes after "PE" complete the value
        // 0x00004550. The machine field is at 0x84 = 0x80 + 4, and the Characteristics are at 0x96
        // = 0x80 + 4 + 18, the offset LargeAddressAware reads. With 0x0122 the 0x0020 bit is set,
        // and with 0x0102 it is not.
        var kopf = new byte[256];
        kopf[0] = 0x4D; kopf[1] = 0x5A;                 // "MZ"
        BitConverter.GetBytes(128).CopyTo(kopf, 60);    // e_lfanew
        kopf[0x80] = 0x50; kopf[0x81] = 0x45;           // "PE" bei 0x80
        BitConverter.GetBytes((ushort)0x014C).CopyTo(kopf, 0x84);
        BitConverter.GetBytes(merkmale).CopyTo(kopf, 0x96);
        File.WriteAllBytes(weg, kopf);
    }
}
