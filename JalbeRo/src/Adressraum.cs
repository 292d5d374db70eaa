using System.Diagnostics;
using System.Runtime.InteropServices;

namespace JalbeRo;

/// <summary>
/// Wie voll der 32-Bit-Adressraum eines Prozesses ist.
///
/// Omsi.exe ist 32-bittig. Ohne das Flag IMAGE_FILE_LARGE_ADDRESS_AWARE im PE-Kopf
/// stehen ihr 2 GB Adressraum zu, mit dem Flag 4 GB.
///
/// Diese Klasse liest das Flag aus der Exe, misst die Seiten des Prozesses und rechnet
/// aus, wie viel belegt, wie viel frei und wie gross das groesste freie Stueck ist.
/// </summary>
public static class Adressraum
{
    public const long GrenzeMbVorgabe = 2048L;

    public readonly record struct Stueck(ulong Anfang, ulong Groesse, bool Frei);

    public readonly record struct Stand(long BelegtMb, long FreiMb, long GroesstesStueckMb, bool Gemessen)
    {
        public static readonly Stand Keiner = new(0, 0, 0, false);
    }

    /// <summary>
    /// Reine Rechnung ueber eine Liste von Bereichen, ohne Windows-Aufruf.
    /// Stuecke ab <paramref name="grenze"/> oder mit der Groesse 0 zaehlen nicht,
    /// ein Stueck, das ueber die Grenze reicht, wird dort abgeschnitten.
    /// </summary>
    public static Stand Rechnen(IEnumerable<Stueck> stuecke) => Rechnen(stuecke, GrenzeBytes);
    public static Stand Rechnen(IEnumerable<Stueck> stuecke, ulong grenze)
    {
        ulong belegt = 0, frei = 0, groesstes = 0;
        foreach (var (anfang, groesse, istFrei) in stuecke)
        {
            // Pieces starting at or above the limit, or with size zero, are ignored entirely.
            if (anfang >= grenze || groesse == 0) continue;
            var ende = anfang + groesse;
            // A piece crossing the limit is clipped. A free piece starting 100 MB below a 2 GB
            // limit with 400 MB size counts as 100 MB.
            if (ende > grenze) ende = grenze;
            var rest = ende - anfang;
            if (istFrei)
            {
                frei += rest;
                if (rest > groesstes) groesstes = rest;
            }
            else
            {
                belegt += rest;
            }
        }
        // Each value is truncated to whole MB separately, so belegt + frei can fall short of the
        // limit by up to 2 MB.
        return new Stand((long)(belegt / (1024 * 1024)), (long)(frei / (1024 * 1024)),
                         (long)(groesstes / (1024 * 1024)), true);
    }

    /// <summary>
    /// Fragt den Prozess nach seinen Seiten und rechnet sie zusammen.
    /// </summary>
    public static Stand Messen(Process? p)
    {
        if (p == null) return Stand.Keiner;
        // The limit is set before the walk, because both the loop bound and Rechnen read
        // GrenzeBytes.
        GrenzeSetzen(p);

        var griff = OpenProcess(PROCESS_QUERY_INFORMATION, false, p.Id);
        if (griff == IntPtr.Zero) return Stand.Keiner;
        try
        {
            var stuecke = new List<Stueck>(4096);
            ulong adresse = 0;
            // The walk stops at the limit or after 200000 regions, whichever comes first.
            for (int i = 0; i < 200_000 && adresse < GrenzeBytes; i++)
            {
                if (!Abfragen(griff, adresse, out var anfang, out var groesse, out var zustand)) break;
                if (groesse == 0) break;
                stuecke.Add(new Stueck(anfang, groesse, zustand == MEM_FREE));
                var weiter = anfang + groesse;
                // A region that does not advance the address ends the walk instead of looping.
                if (weiter <= adresse) break;   // kein Fortschritt – nicht endlos drehen
                adresse = weiter;
            }
            return stuecke.Count == 0 ? Stand.Keiner : Rechnen(stuecke);
        }
        catch
        {
            return Stand.Keiner;
        }
        finally
        {
            // The handle is closed on every path, including early returns and exceptions.
            CloseHandle(griff);
        }
    }

    /// <summary>
    /// Die Grenze des zuletzt gemessenen Prozesses: 2 GB, mit LARGE_ADDRESS_AWARE 4 GB.
    /// <see cref="GrenzeBytes"/> gilt fuer die Rechnung, <see cref="GrenzeMb"/> fuer die Anzeige.
    /// </summary>
    public static ulong GrenzeBytes { get; private set; } = 2ul << 30;
    public static long GrenzeMb { get; private set; } = 2048;
    public static bool GrosseAdressen { get; private set; }
    private static string _gemessenePfad = "";

    private static void GrenzeSetzen(Process p)
    {
        var pfad = "";
        try { pfad = p.MainModule?.FileName ?? ""; } catch { /* Pfad nicht lesbar */ }
        // An unreadable path keeps the previous limit. The same path is not parsed again.
        if (pfad.Length == 0 || pfad == _gemessenePfad) return;
        _gemessenePfad = pfad;

        var gross = false;
        try { gross = LargeAddressAware(pfad); } catch { /* Datei nicht lesbar: 2 GB annehmen */ }
        GrosseAdressen = gross;
        GrenzeBytes = gross ? 4ul << 30 : 2ul << 30;
        GrenzeMb = gross ? 4096 : 2048;
    }

    /// <summary>
    /// Liest das Flag IMAGE_FILE_LARGE_ADDRESS_AWARE (0x0020) aus den Characteristics
    /// des COFF-Kopfs. Eine Datei ohne gueltigen PE-Kopf gilt als ohne Flag.
    /// </summary>
    internal static bool LargeAddressAware(string exeWeg)
    {
        using var fs = File.OpenRead(exeWeg);
        using var le = new BinaryReader(fs);   // little-endian (lesend)
        // A file shorter than 64 bytes cannot hold e_lfanew at offset 60.
        if (fs.Length < 64) return false;
        fs.Position = 60;                        // IMAGE_DOS_HEADER.e_lfanew
        int nt = le.ReadInt32();
        // nt + 24 must fit in the file: 4 signature bytes plus the 20-byte COFF header.
        if (nt <= 0 || nt + 24 > fs.Length) return false;
        fs.Position = nt;
        if (le.ReadUInt32() != 0x00004550) return false;    // "PE\0\0", little-endian
        // Characteristics sit at nt + 22.
        fs.Position = nt + 4 + 18; // Signatur, dann Characteristics an Stelle 18 des COFF-Kopfs
        return (le.ReadUInt16() & 0x0020) != 0;
    }

    // --- Windows ------------------------------------------------------------------

    // MEMORY_BASIC_INFORMATION in zwei Groessen: MbiKlein fuer einen 32-Bit-Aufrufer,
    // MbiGross fuer einen 64-Bit-Aufrufer.
    [StructLayout(LayoutKind.Sequential)] private struct MbiKlein
    {
        public uint BaseAddress, AllocationBase, AllocationProtect, RegionSize, State, Protect, Type;
    }
    [StructLayout(LayoutKind.Sequential)] private struct MbiGross
    {
        public ulong BaseAddress, AllocationBase;
        public uint AllocationProtect;
        /// <summary>
        /// The padding puts RegionSize on an 8-byte boundary, so the struct layout matches the
        /// 64-bit MEMORY_BASIC_INFORMATION.
        /// </summary>
        public uint Fuellung1;               // Ausrichtung vor dem 8-Byte-Wert
        public ulong RegionSize;
        public uint State, Protect, Type;
        public uint Fuellung2;
    }

    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "VirtualQueryEx")]
    private static extern IntPtr VirtualQueryEx32(IntPtr h, IntPtr adresse, ref MbiKlein m, IntPtr laenge);
    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "VirtualQueryEx")]
    private static extern IntPtr VirtualQueryEx64(IntPtr h, IntPtr adresse, ref MbiGross m, IntPtr laenge);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint zugriff, bool erben, int id);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr h);

    private const uint MEM_FREE = 0x10000;
    private const uint PROCESS_QUERY_INFORMATION = 0x0400;

    private static bool Abfragen(IntPtr griff, ulong adresse, out ulong anfang, out ulong groesse, out uint zustand)
    {
        // The layout follows this process's own pointer size, not the target's.
        if (IntPtr.Size == 8)
        {
            var m = new MbiGross();
            if (VirtualQueryEx64(griff, (IntPtr)adresse, ref m, (IntPtr)Marshal.SizeOf<MbiGross>()) == IntPtr.Zero)
            { anfang = groesse = zustand = 0; return false; }
            anfang = m.BaseAddress;
            groesse = m.RegionSize;
            zustand = m.State;
        }
        else
        {
            var m = new MbiKlein();
            // A 32-bit caller can only pass 32-bit addresses, so the address is truncated to uint.
            if (VirtualQueryEx32(griff, (IntPtr)(uint)adresse, ref m, (IntPtr)Marshal.SizeOf<MbiKlein>()) == IntPtr.Zero)
            { anfang = groesse = zustand = 0; return false; }
            anfang = m.BaseAddress;
            groesse = m.RegionSize;
            zustand = m.State;
        }
        return true;
    }
}
