/*
 * Defines a fixed-layout binary packet for one bus and converts it in both directions. ToBytes
 * writes every field into a new 985-byte buffer at fixed offsets. TryParse reads a buffer back and
 * accepts any length from the 704-byte base upward, provided the magic value matches. Fields
 * beyond the base form a chain of extensions. Each SizeWith constant is both the total length of a
 * packet that carries that extension and the offset where the next extension starts, so TryParse
 * tests the length before each extension and otherwise falls back to defaults. Static helpers turn
 * version text and build stamps into integers and back, and hash a key string.
 */
using System;
using System.Reflection;
using System.Text;

namespace JalbeRo;

/// <summary>Binärpaket eines Busses mit fester Binärform; neuere Felder liegen am Ende,
/// ältere, kürzere Pakete bleiben gültig (fehlende Felder mit Vorgabewerten).</summary>
public struct BusState
{
    /// <summary>
    /// PlayerId and the other base fields up to WagenNr occupy fixed offsets 4 to 703, and every
    /// accepted packet contains them.
    /// </summary>
    public uint PlayerId;
    public string Name;
    public uint KeyHash;
    public float X, Y, Z;
    public float AbsX, AbsZ;
    public int TzMin;
    public string RaumCode;
    public string Betrieb;
    /// <summary>
    /// TzGueltig and the other ...Gueltig flags are set only by TryParse. Each is true when the
    /// packet was long enough to contain its extension, which lets a reader tell a transmitted zero
    /// from an absent field; ToBytes never reads them.
    /// </summary>
    public bool TzGueltig;
    public float QX, QY, QZ, QW;
    public float Speed;
    public int Kachel;
    public int Gx, Gy;
    public float BlinkerL, BlinkerR;
    public float Brake, Headlight, Interior;
    public float Abbl, Fern, Stand, Eng, Inj;
    public float Door0, Door1, Door2, Door3, Door4, Door5, Door6, Door7;
    public bool VorfallLaeuft;
    public int Ruppig, Krach;
    public float SeitePeak;
    public int TempoVerstoesse;
    public float TempoHoechst;
    public bool TempoGueltig;
    public bool ZuFuss;
    /// <summary>
    /// The foot values are stored in the order X, Z, Y starting at SizeWithTempo, and the first
    /// slot doubles as the ZuFuss marker.
    /// </summary>
    public float FussX, FussY, FussZ, FussKurs, FussTempo, FussGang;
    public string Fahrplan;
    public bool FahrstilGueltig, Tuer8Gueltig;
    public uint Flags;
    public float TX, TY, TZ, TQX, TQY, TQZ, TQW; public int TKachel;
    public string Matrix;
    public string Repaint;
    public string MatrixLinie, MatrixTerm1, MatrixTerm2;
    public float MatTermIdx, MatLinieComplex, MatLinieSuffix, MatIbisRoute, MatPlusRoute;
    public bool PlusRouteGueltig;
    public float FarbSchema;
    /// <summary>
    /// Holds VariantCount floats at offsets 384 to 407; TryParse always allocates a fresh array of
    /// exactly that length.
    /// </summary>
    public float[] VarVals;
    public string RepaintFile;
    public int MyHof;
    public string HofName;
    public float Lichthupe;
    public float BrakePedal;
    public float ReverseOut;
    public string Kurs;
    public int DelaySec;
    public string BusPath;
    public int TGx, TGy;
    public float ArtAlpha, ArtBeta;
    public string MapName;
    public int WagenNr;
    public int SchedLine;
    public int SchedTour;
    public int SchedTourEntry;
    public int SchedTrip;
    public int SchedStartDay;
    public float TagSek;
    public int Fassung;
    public float ArtAlphaPitch, ArtBetaPitch;
    public int Bau;
    public float Lenk;
    public bool LenkGueltig;
    public long SendMs;        // Sendezeit je Paket
    /// <summary>
    /// Bits combined in Flags, which is stored as a uint at offset 108; FlagKiAuto further down
    /// adds bit 16.
    /// </summary>
    public const uint FlagTrailer = 1, FlagHorn = 2, FlagRollband = 4, FlagInnenlicht = 8;

    /// <summary>
    /// Byte capacities of the fixed string fields. Put copies at most capacity minus one byte, so
    /// these fields keep a terminating zero, and Str stops at the first zero or at the capacity.
    /// </summary>
    public const int NameBytes = 32, MatrixBytes = 32, RepaintBytes = 48, MatrixLinieBytes = 16, MatrixTermBytes = 40;
    public const int VariantCount = 6;
    public const int RepaintFileBytes = 48, HofNameBytes = 40, KursBytes = 24, BusPathBytes = 80, MapNameBytes = 64;
    /// <summary>
    /// Length of the base packet; the last base field, WagenNr, occupies bytes 700 to 703. TryParse
    /// rejects anything shorter.
    /// </summary>
    public const int Size = 704;
    public const int SizeWithTime = Size + 8;                              // plus SendMs (i64)
    /// <summary>
    /// Each SizeWith constant is the packet length including its extension and also the offset of
    /// the next extension. For example, TagSek is read at SizeWithSched (732) and requires a length
    /// of at least SizeWithZeit (736).
    /// </summary>
    public const int SizeWithSched = SizeWithTime + 4 * 5;                 // plus 5 Fahrplanfelder (i32)
    public const int SizeWithZeit = SizeWithSched + 4;                     // plus TagSek
    public const int SizeWithFassung = SizeWithZeit + 4;                   // plus Fassung
    public const int SizeWithGelenk = SizeWithFassung + 8;                 // plus ArtAlphaPitch/ArtBetaPitch
    public const int SizeWithBau = SizeWithGelenk + 4;                     // plus Bau
    public const int SizeWithLenk = SizeWithBau + 4;                       // plus Lenk
    public const int SizeWithPlusRoute = SizeWithLenk + 4;                 // plus MatPlusRoute

    public int Datum;
    public int HaltIndex;
    public int HaltIDCode;
    public bool HaltGueltig;
    public int HalteGesamt;
    public float HaltWeitM;
    /// <summary>
    /// The chain resumes at SizeWithPlusRoute (760): stop fields at 760 to 767, KarteSek at 768,
    /// Datum at 772, AbsX/AbsZ at 776 to 783, TzMin at 784, RaumCode at 788 to 795 and Betrieb at
    /// 796 to 859.
    /// </summary>
    public const int SizeWithHalt = SizeWithPlusRoute + 8;                 // plus HaltIndex/HaltIDCode
    public int KiFarbe;
    public float KarteSek;
    public const int SizeWithKarte = SizeWithHalt + 4;                     // plus KarteSek
    public const int SizeWithDatum = SizeWithKarte + 4;                    // plus Datum
    public const int SizeWithAbs = SizeWithDatum + 8;                      // plus AbsX/AbsZ
    public const int SizeWithTz = SizeWithAbs + 4;                         // plus TzMin
    public const int RaumCodeBytes = 8;
    public const int SizeWithRaum = SizeWithTz + RaumCodeBytes;            // plus RaumCode
    public const int BetriebBytes = 64;
    public const int SizeWithBetrieb = SizeWithRaum + BetriebBytes;        // plus Betrieb
    /// <summary>
    /// After Betrieb comes one flag byte at 860, then Door6/Door7 at 861, driving style at 869,
    /// speed values at 881, foot values at 889, Fahrplan at 913, HalteGesamt at 977 and HaltWeitM
    /// at 981, ending at 985.
    /// </summary>
    public const int SizeWithMerkmal = SizeWithBetrieb + 1;                // plus Merkmal-Byte
    public const int SizeWithTuer8 = SizeWithMerkmal + 2 * 4;              // plus Door6/Door7
    public const int SizeWithFahrstil = SizeWithTuer8 + 12;                // plus Ruppig/Krach/SeitePeak
    public const int SizeWithTempo = SizeWithFahrstil + 8;                 // plus TempoVerstoesse/TempoHoechst
    public const int SizeWithFuss = SizeWithTempo + 6 * 4;                 // plus 6 Fussgaenger-Werte
    public const int FahrplanBytes = 64;
    public const int SizeWithFahrplan = SizeWithFuss + FahrplanBytes;      // plus Fahrplan
    public const int SizeWithHalte = SizeWithFahrplan + 4;                 // plus HalteGesamt
    public const int SizeWithHaltWeit = SizeWithHalte + 4;                 // plus HaltWeitM
    /// <summary>
    /// Bits of the flag byte at SizeWithBetrieb. TryParse maps them to Leitstelle, VorfallLaeuft,
    /// OpenOmsi and NeoOmsi, and ToBytes rebuilds the byte from those four booleans.
    /// </summary>
    public const byte MerkmalLeitstelle = 1, MerkmalVorfall = 2, MerkmalOpenOmsi = 4, MerkmalNeoOmsi = 8;
    public bool Leitstelle, OpenOmsi, NeoOmsi;
    public const uint FlagKiAuto = 16;

    /// <summary>
    /// TryParse rejects any buffer whose first four bytes, read as a uint, differ from this value.
    /// </summary>
    private const uint Magic = 0x344D504F;

    /// <summary>
    /// Packs the first three dot-separated parts as major·1,000,000 + minor·1,000 + patch, so
    /// "1.2.3" gives 1,002,003. Null or empty text, fewer than three parts, a non-numeric or
    /// negative part, or a minor or patch above 999 all give 0; parts after the third are ignored.
    /// </summary>
    public static int FassungZahl(string v)
    {
        if (string.IsNullOrEmpty(v)) return 0;
        var p = v.Split('.');
        if (p.Length < 3
            || !int.TryParse(p[0], out int maj) || !int.TryParse(p[1], out int min) || !int.TryParse(p[2], out int pat)
            || maj < 0 || min < 0 || pat < 0 || min > 999 || pat > 999)
            return 0;
        return maj * 1_000_000 + min * 1_000 + pat;
    }

    /// <summary>
    /// Reads the entry assembly's informational version and takes the text after the first '+',
    /// keeping at most eight characters, which it parses as hexadecimal; "1.0.0+0a1b2c3d9f" gives
    /// 0x0a1b2c3d. A missing attribute, no '+', nothing after it, or non-hex text yields 0. The
    /// uint is cast to int, so stamps from 0x80000000 upward become negative.
    /// </summary>
    public static int BauZahl()
    {
        try
        {
            string v = System.Reflection.Assembly.GetEntryAssembly()
                ?.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
            int pl = v.IndexOf('+');
            if (pl < 0 || pl + 1 >= v.Length) return 0;
            string z = v[(pl + 1)..];
            if (z.Length > 8) z = z[..8];
            return (int)Convert.ToUInt32(z, 16);
        }
        catch { return 0; }
    }

    /// <summary>
    /// Reinterprets the int as a uint so that negative stamps print correctly: 0x0a1b2c3d becomes
    /// "0a1b2c3d", and 0 shows "-".
    /// </summary>
    public static string BauText(int z) => z == 0 ? "-" : ((uint)z).ToString("x8");

    /// <summary>
    /// Reverses FassungZahl, so 1,002,003 gives "1.2.3"; zero or negative values show "?".
    /// </summary>
    public static string FassungText(int z) =>
        z > 0 ? $"{z / 1_000_000}.{(z / 1000) % 1000}.{z % 1000}" : "?";

    // FNV-1a
    public static uint KeyHashOf(string key)
    {
        // A null key is hashed as empty, so null and "" both return this start value. Each UTF-8
        // byte is XORed in and then multiplied, wrapping modulo 2^32.
        uint h = 2166136261u;
        foreach (byte b in Encoding.UTF8.GetBytes(key ?? ""))
        {
            h ^= b;
            h *= 16777619u;
        }
        return h;
    }

    public static bool TryParse(byte[] b, out BusState s)
    {
        // The local readers take absolute offsets into b; the length tests below keep every
        // extension offset inside the buffer.
        float F(int o) => BitConverter.ToSingle(b, o);
        int I(int o) => BitConverter.ToInt32(b, o);
        // A field filled completely without a zero yields all cap bytes as text.
        string Str(int o, int cap)
        {
            int n = 0;
            while (n < cap && b[o + n] != 0) n++;
            return Encoding.UTF8.GetString(b, o, n);
        }
        // s starts as default, so absent fields that are not set explicitly, such as AbsX/AbsZ and
        // the foot values, stay 0, and ZuFuss stays false.
        s = default;
        if (b.Length < Size || BitConverter.ToUInt32(b, 0) != Magic) return false;
        s.PlayerId = BitConverter.ToUInt32(b, 4);
        s.Name = Str(8, NameBytes);
        s.X = F(40); s.Y = F(44); s.Z = F(48);
        s.QX = F(52); s.QY = F(56); s.QZ = F(60); s.QW = F(64);
        s.Speed = F(68);
        s.Kachel = I(72);
        s.BlinkerL = F(76); s.BlinkerR = F(80); s.Brake = F(84);
        s.Headlight = F(88); s.Interior = F(92);
        s.Door0 = F(96); s.Door1 = F(100); s.Door2 = F(104);
        s.Flags = BitConverter.ToUInt32(b, 108);
        s.TX = F(112); s.TY = F(116); s.TZ = F(120);
        s.TQX = F(124); s.TQY = F(128); s.TQZ = F(132); s.TQW = F(136);
        s.TKachel = I(140);
        s.Matrix = Str(144, MatrixBytes);
        s.Repaint = Str(176, RepaintBytes);
        s.Gx = I(224); s.Gy = I(228);
        s.Abbl = F(232); s.Fern = F(236); s.Stand = F(240);
        s.Eng = F(244); s.Inj = F(248);
        s.Door3 = F(252); s.Door4 = F(256); s.Door5 = F(260);
        s.KeyHash = BitConverter.ToUInt32(b, 264);
        s.MatrixLinie = Str(268, MatrixLinieBytes); s.MatrixTerm1 = Str(284, MatrixTermBytes); s.MatrixTerm2 = Str(324, MatrixTermBytes);
        s.MatTermIdx = F(364); s.MatLinieComplex = F(368); s.MatLinieSuffix = F(372); s.MatIbisRoute = F(376);
        s.FarbSchema = F(380);
        s.VarVals = new float[VariantCount];
        for (int i = 0; i < VariantCount; i++) s.VarVals[i] = F(384 + i * 4);
        s.RepaintFile = Str(408, RepaintFileBytes);
        s.MyHof = I(456); s.HofName = Str(460, HofNameBytes);
        s.Lichthupe = F(500); s.BrakePedal = F(504); s.ReverseOut = F(508);
        s.Kurs = Str(512, KursBytes);
        s.DelaySec = I(536);
        s.BusPath = Str(540, BusPathBytes);
        s.TGx = I(620); s.TGy = I(624);
        s.ArtAlpha = F(628); s.ArtBeta = F(632);
        s.MapName = Str(636, MapNameBytes);
        s.WagenNr = I(700);
        // SendMs is a 64-bit value located directly after the base, at offset 704.
        s.SendMs = b.Length >= SizeWithTime ? BitConverter.ToInt64(b, Size) : 0;
        bool hatSched = b.Length >= SizeWithSched;
        // Absent schedule fields read as -1 rather than 0, and so do HaltIndex, HaltIDCode,
        // HalteGesamt and HaltWeitM below.
        s.SchedLine = hatSched ? I(Size + 8) : -1; s.SchedTour = hatSched ? I(Size + 12) : -1; s.SchedTourEntry = hatSched ? I(Size + 16) : -1; s.SchedTrip = hatSched ? I(Size + 20) : -1; s.SchedStartDay = hatSched ? I(Size + 24) : -1;
        s.TagSek = b.Length >= SizeWithZeit ? F(SizeWithSched) : 0;
        // AbsX/AbsZ sit at SizeWithDatum (776); when absent they keep 0, and no flag records that.
        if (b.Length >= SizeWithAbs) { s.AbsX = F(SizeWithDatum); s.AbsZ = F(SizeWithDatum + 4); }
        s.TzGueltig = b.Length >= SizeWithTz;
        s.TzMin = s.TzGueltig ? I(SizeWithAbs) : 0;
        s.RaumCode = b.Length >= SizeWithRaum ? Str(SizeWithTz, RaumCodeBytes) : "";
        s.Betrieb = b.Length >= SizeWithBetrieb ? Str(SizeWithRaum, BetriebBytes) : "";
        // Each bit of the flag byte is tested separately; a packet shorter than 861 bytes leaves
        // all four flags false.
        s.Leitstelle = b.Length >= SizeWithMerkmal && (b[SizeWithBetrieb] & MerkmalLeitstelle) != 0;
        s.VorfallLaeuft = b.Length >= SizeWithMerkmal && (b[SizeWithBetrieb] & MerkmalVorfall) != 0;
        s.OpenOmsi = b.Length >= SizeWithMerkmal && (b[SizeWithBetrieb] & MerkmalOpenOmsi) != 0;
        s.NeoOmsi = b.Length >= SizeWithMerkmal && (b[SizeWithBetrieb] & MerkmalNeoOmsi) != 0;
        s.Fassung = b.Length >= SizeWithFassung ? I(SizeWithZeit) : 0;
        bool hatGelenk = b.Length >= SizeWithGelenk;
        s.ArtAlphaPitch = hatGelenk ? F(SizeWithFassung) : 0;
        s.ArtBetaPitch = hatGelenk ? F(SizeWithFassung + 4) : 0;
        s.Bau = b.Length >= SizeWithBau ? I(SizeWithGelenk) : 0;
        s.LenkGueltig = b.Length >= SizeWithLenk;
        s.Lenk = s.LenkGueltig ? F(SizeWithBau) : 0;
        s.PlusRouteGueltig = b.Length >= SizeWithPlusRoute;
        s.MatPlusRoute = s.PlusRouteGueltig ? F(SizeWithLenk) : 0;
        s.HaltGueltig = b.Length >= SizeWithHalt;
        s.HaltIndex = s.HaltGueltig ? I(SizeWithPlusRoute) : -1;
        s.HaltIDCode = s.HaltGueltig ? I(SizeWithPlusRoute + 4) : -1;
        s.KarteSek = b.Length >= SizeWithKarte ? F(SizeWithHalt) : 0;
        s.Datum = b.Length >= SizeWithDatum ? I(SizeWithKarte) : 0;
        s.Tuer8Gueltig = b.Length >= SizeWithTuer8;
        s.Door6 = s.Tuer8Gueltig ? F(SizeWithMerkmal) : 0;
        s.Door7 = s.Tuer8Gueltig ? F(SizeWithMerkmal + 4) : 0;
        s.FahrstilGueltig = b.Length >= SizeWithFahrstil;
        s.Ruppig = s.FahrstilGueltig ? I(SizeWithTuer8) : 0;
        s.Krach = s.FahrstilGueltig ? I(SizeWithTuer8 + 4) : 0;
        s.SeitePeak = s.FahrstilGueltig ? F(SizeWithTuer8 + 8) : 0;
        s.TempoGueltig = b.Length >= SizeWithTempo;
        s.TempoVerstoesse = s.TempoGueltig ? I(SizeWithFahrstil) : 0;
        s.TempoHoechst = s.TempoGueltig ? F(SizeWithFahrstil + 4) : 0;
        // ToBytes writes NaN into the first foot slot when not on foot, so a finite value there
        // means on foot. A packet sent on foot with a non-finite FussX therefore arrives as not on
        // foot.
        s.ZuFuss = b.Length >= SizeWithFuss && float.IsFinite(F(SizeWithTempo));
        if (s.ZuFuss)
        {
            s.FussX = F(SizeWithTempo); s.FussZ = F(SizeWithTempo + 4); s.FussY = F(SizeWithTempo + 8);
            s.FussKurs = F(SizeWithTempo + 12); s.FussTempo = F(SizeWithTempo + 16); s.FussGang = F(SizeWithTempo + 20);
        }
        s.Fahrplan = b.Length >= SizeWithFahrplan ? Str(SizeWithFuss, FahrplanBytes) : "";
        s.HalteGesamt = b.Length >= SizeWithHalte ? I(SizeWithFahrplan) : -1;
        s.HaltWeitM = b.Length >= SizeWithHaltWeit ? F(SizeWithHalte) : -1;
        // True only means the magic value and base length matched; missing extensions show up
        // through the Gueltig flags and the defaults.
        return true;
    }

    /// <summary>
    /// These helpers write in host byte order, the same order BitConverter reads. TryWriteBytes
    /// returns false without writing when the span is too short, and that result is ignored, so
    /// every offset must fit in the buffer.
    /// </summary>
    private static void W32(int o, uint v, byte[] b) => BitConverter.TryWriteBytes(b.AsSpan(o), v);
    private static void WF(int o, float v, byte[] b) => BitConverter.TryWriteBytes(b.AsSpan(o), v);
    private static void WI(int o, int v, byte[] b) => BitConverter.TryWriteBytes(b.AsSpan(o), v);
    /// <summary>
    /// Copies the UTF-8 bytes, with null treated as empty, into an already zero-filled buffer,
    /// truncated to cap − 1 bytes. A 40-character ASCII Name therefore keeps only its first 31
    /// bytes.
    /// </summary>
    private static void Put(int o, string v, int cap, byte[] b)
    {
        byte[] s = Encoding.UTF8.GetBytes(v ?? "");
        Array.Copy(s, 0, b, o, Math.Min(s.Length, cap - 1));
    }

    /// <summary>
    /// Always builds the longest form of 985 bytes, so parsing the result sets every Gueltig flag
    /// to true. Each write targets its own absolute offset, and no two writes overlap, so the order
    /// of the statements does not change the output.
    /// </summary>
    public byte[] ToBytes()
    {
        byte[] b = new byte[SizeWithHaltWeit];
        W32(0, Magic, b);
        W32(4, PlayerId, b);
        Put(8, Name, NameBytes, b);
        WF(40, X, b); WF(44, Y, b); WF(48, Z, b);
        WF(52, QX, b); WF(56, QY, b); WF(60, QZ, b); WF(64, QW, b);
        WF(68, Speed, b);
        WI(72, Kachel, b);
        WF(76, BlinkerL, b); WF(80, BlinkerR, b); WF(84, Brake, b);
        WF(88, Headlight, b); WF(92, Interior, b);
        WF(96, Door0, b); WF(100, Door1, b); WF(104, Door2, b);
        W32(108, Flags, b);
        WF(112, TX, b); WF(116, TY, b); WF(120, TZ, b);
        WF(124, TQX, b); WF(128, TQY, b); WF(132, TQZ, b); WF(136, TQW, b);
        WI(140, TKachel, b);
        Put(144, Matrix, MatrixBytes, b);
        Put(176, Repaint, RepaintBytes, b);
        WI(224, Gx, b); WI(228, Gy, b);
        WF(232, Abbl, b); WF(236, Fern, b); WF(240, Stand, b);
        WF(244, Eng, b); WF(248, Inj, b);
        WF(252, Door3, b); WF(256, Door4, b); WF(260, Door5, b);
        W32(264, KeyHash, b);
        Put(268, MatrixLinie, MatrixLinieBytes, b); Put(284, MatrixTerm1, MatrixTermBytes, b); Put(324, MatrixTerm2, MatrixTermBytes, b);
        // MatPlusRoute, and the stop, map-time and date fields on the next line, are extension
        // fields written at their SizeWith offsets rather than at base offsets.
        WF(364, MatTermIdx, b); WF(368, MatLinieComplex, b); WF(372, MatLinieSuffix, b); WF(376, MatIbisRoute, b); WF(SizeWithLenk, MatPlusRoute, b);
        WI(SizeWithPlusRoute, HaltIndex, b); WI(SizeWithPlusRoute + 4, HaltIDCode, b); WF(SizeWithHalt, KarteSek, b); WI(SizeWithKarte, Datum, b);
        WF(380, FarbSchema, b);
        // A null or short VarVals is padded with 0, and entries beyond the sixth are dropped.
        for (int i = 0; i < VariantCount; i++) WF(384 + i * 4, VarVals != null && i < VarVals.Length ? VarVals[i] : 0, b);
        Put(408, RepaintFile, RepaintFileBytes, b);
        WI(456, MyHof, b);
        Put(460, HofName, HofNameBytes, b);
        WF(500, Lichthupe, b); WF(504, BrakePedal, b); WF(508, ReverseOut, b);
        Put(512, Kurs, KursBytes, b);
        WI(536, DelaySec, b);
        Put(540, BusPath, BusPathBytes, b);
        WI(620, TGx, b); WI(624, TGy, b);
        WF(628, ArtAlpha, b); WF(632, ArtBeta, b);
        Put(636, MapName, MapNameBytes, b);
        WI(700, WagenNr, b);
        BitConverter.TryWriteBytes(b.AsSpan(Size), SendMs);
        // SizeWithTime equals Size + 8, so SchedLine lands in the same slot that TryParse reads.
        WI(SizeWithTime, SchedLine, b); WI(Size + 12, SchedTour, b); WI(Size + 16, SchedTourEntry, b); WI(Size + 20, SchedTrip, b); WI(Size + 24, SchedStartDay, b);
        WF(SizeWithSched, TagSek, b);
        WF(SizeWithDatum, AbsX, b); WF(SizeWithDatum + 4, AbsZ, b);
        WI(SizeWithAbs, TzMin, b);
        // RaumCode and Betrieb get capacity plus one, so they may fill all 8 or 64 bytes with no
        // zero; Str still stops at the field capacity. Betrieb ends at 859, just before the flag
        // byte written next.
        Put(SizeWithTz, RaumCode, RaumCodeBytes + 1, b);
        Put(SizeWithRaum, Betrieb, BetriebBytes + 1, b);
        b[SizeWithBetrieb] = (byte)((Leitstelle ? MerkmalLeitstelle : 0) | (VorfallLaeuft ? MerkmalVorfall : 0)
            | (OpenOmsi ? MerkmalOpenOmsi : 0) | (NeoOmsi ? MerkmalNeoOmsi : 0));
        WI(SizeWithZeit, Fassung, b);
        WF(SizeWithFassung, ArtAlphaPitch, b);
        WF(SizeWithFassung + 4, ArtBetaPitch, b);
        WI(SizeWithGelenk, Bau, b);
        WF(SizeWithBau, Lenk, b);
        WF(SizeWithMerkmal, Door6, b); WF(SizeWithMerkmal + 4, Door7, b);
        WI(SizeWithTuer8, Ruppig, b); WI(SizeWithTuer8 + 4, Krach, b); WF(SizeWithTuer8 + 8, SeitePeak, b);
        WI(SizeWithFahrstil, TempoVerstoesse, b); WF(SizeWithFahrstil + 4, TempoHoechst, b);
        // NaN in the first foot slot marks not on foot; the remaining foot values are written
        // either way.
        WF(SizeWithTempo, ZuFuss ? FussX : float.NaN, b);
        WF(SizeWithTempo + 4, FussZ, b); WF(SizeWithTempo + 8, FussY, b); WF(SizeWithTempo + 12, FussKurs, b); WF(SizeWithTempo + 16, FussTempo, b); WF(SizeWithTempo + 20, FussGang, b);
        Put(SizeWithFuss, Fahrplan, FahrplanBytes, b);
        WI(SizeWithFahrplan, HalteGesamt, b);
        // HaltWeitM occupies bytes 981 to 984, the end of the 985-byte buffer.
        WF(SizeWithHalte, HaltWeitM, b);
        return b;
    }
}
