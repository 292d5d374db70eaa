using System.Collections.Concurrent;
using System.Globalization;
using System.IO;

namespace JalbeRo;

/// <summary>
/// Gelenkbus: Position des gezogenen Wagens am Bus, gerechnet aus den Kupplungspunkten
/// der Karosserie und den Gelenkwinkeln <see cref="OpenOmsiStand.GelenkA"/> und
/// <see cref="OpenOmsiStand.GelenkB"/>.
/// </summary>
public static class OpenOmsiGelenk
{
    /// <summary>
    /// Caches null results too, so a bus without a rear car or with a bad file is never read again
    /// until restart.
    /// </summary>
    static readonly ConcurrentDictionary<string, (double[] hinten, double[] vorn)?> _kupplung = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Kupplungspunkte hinten/vorn (Busachse, m): [coupling_back] der Karosserie und
    /// [coupling_front] des über [couple_back] angehängten Hinterwagens. Ohne Hinterwagen
    /// oder bei Fehlern null.</summary>
    public static (double[] hinten, double[] vorn)? Kupplung(string omsiDir, string busRel) =>
        _kupplung.GetOrAdd(busRel ?? "", rel =>
        {
            try
            {
                // busRel is used as given; callers normalize separators and leading backslashes.
                var busDatei = Path.Combine(omsiDir, rel.Replace('/', '\\'));
                if (!File.Exists(busDatei)) return null;
                var busZeilen = File.ReadAllLines(busDatei, System.Text.Encoding.Latin1);
                var hinten = Wert(busZeilen, "[couple_back]", 0);
                // A second value "true" in [couple_back] excludes the coupling, handled like no
                // rear car.
                if (hinten.Length == 0 || Wert(busZeilen, "[couple_back]", 1).Equals("true", StringComparison.OrdinalIgnoreCase))
                    return null;
                var hintenDatei = Path.Combine(Path.GetDirectoryName(busDatei) ?? "", hinten.Replace('/', '\\'));
                if (!File.Exists(hintenDatei)) return null;
                var hintenZeilen = File.ReadAllLines(hintenDatei, System.Text.Encoding.Latin1);
                // Missing or unreadable points fall back to 4 m behind the bus and 4 m ahead of
                // the rear car, 0.3 m high.
                return (Punkt(busZeilen, "[coupling_back]") ?? [0, -4.0, 0.3],
                        Punkt(hintenZeilen, "[coupling_front]") ?? [0, 4.0, 0.3]);
            }
            catch { return null; }
        });

    /// <summary>Lage des Hinterwagens: der Kupplungspunkt des Busses in Weltkoordinaten, davon
    /// abgezogen der gedrehte Kupplungspunkt des Wagens (Kurs − alpha, Nick − beta).</summary>
    public static (double x, double y, double z, double heading, double nick, double roll)
        Hinterwagen(double x, double y, double z, double kurs, double nick, double roll,
                    double alpha, double beta, double[] hinten, double[] vorn)
    {
        // Rear car rotated by the joint angle; roll is taken over from the bus unchanged.
        var ha = kurs - alpha;                 // Kurs des Wagens: um den Gelenkwinkel gedreht
        var hn = nick - beta;
        var niveau = Drehen(hinten, kurs, nick, roll);
        var cx = x + niveau.dx;                     // Kupplungspunkt des Busses in Weltkoordinaten
        var cy = y + niveau.dy;
        var cz = z + niveau.dz;
        var kopplung = Drehen(vorn, ha, hn, roll);  // Kupplungspunkt des Wagens, gedreht
        // Heading normalized to 0–360, e.g. -15 becomes 345; pitch is left as is.
        return (cx - kopplung.dx, cy - kopplung.dy, cz - kopplung.dz, ((ha % 360) + 360) % 360, hn, roll);
    }

    /// <summary>Dreht einen Punkt im Koordinatensystem des Busses um Roll, Nick und Kurs (Grad).</summary>
    public static (double dx, double dy, double dz) Drehen(double[] p, double kurs, double nick, double roll)
    {
        var r = roll * Math.PI / 180;
        var n = nick * Math.PI / 180;
        // Negated so positive heading turns the point the way OMSI does.
        var k = -kurs * Math.PI / 180;            // OMSI dreht gegen den Zeigersinn
        // Roll zuerst, dann Nick, die Kurs-Drehung zuletzt
        var ax = p[0] * Math.Cos(r) + p[2] * Math.Sin(r);
        // Roll turns about the length axis (Y), so Y stays.
        var ay = p[1];
        var az = -p[0] * Math.Sin(r) + p[2] * Math.Cos(r);
        var bx = ax;
        var by = ay * Math.Cos(n) - az * Math.Sin(n);
        var bz = ay * Math.Sin(n) + az * Math.Cos(n);
        return (bx * Math.Cos(k) - by * Math.Sin(k), bx * Math.Sin(k) + by * Math.Cos(k), bz);
    }

    /// <summary>Die Hinterwagen-Position in den Kopffeldern des Busses legen. Braucht
    /// Gelenkwinkel, Welt-Position, Kachel und die Kupplungspunkte; fehlt einer, bleibt es
    /// beim Solobus.</summary>
    public static void Eintragen(ref BusState s, OpenOmsiStand st, string omsiDir)
    {
        // A missing second joint angle, pitch or roll counts as 0; the others are required.
        if (double.IsNaN(st.GelenkA) || double.IsNaN(st.WeltX) || double.IsNaN(st.WeltY)
            || double.IsNaN(st.Hoehe) || double.IsNaN(st.Kurs)
            || !st.KachelBekannt || omsiDir.Length == 0) return;
        // A bus without a readable rear car leaves the state unchanged, so the flag below stays
        // clear.
        if (Kupplung(omsiDir, Buspfad(st.Datei)) is not { } kupplung) return;
        var (hinten, vorn) = kupplung;
        var nick = double.IsNaN(st.Nick) ? 0 : st.Nick;
        var roll = double.IsNaN(st.Roll) ? 0 : st.Roll;
        var w = Hinterwagen(st.WeltX, st.WeltY, st.Hoehe,
                            st.Kurs, nick, roll,
                            st.GelenkA, double.IsNaN(st.GelenkB) ? 0 : st.GelenkB, hinten, vorn);
        var (qx, qy, qz, qw) = OpenOmsiLanFormat.QuaternionAus(w.heading, w.nick, w.roll);
        // Same world-to-local shift as for the pedestrian: Y to Z, height to Y.
        s.TX = (float)(st.LokalX + (w.x - st.WeltX));
        s.TZ = (float)(st.LokalY + (w.y - st.WeltY));
        s.TY = (float)w.z;
        s.TQX = qx; s.TQY = qy; s.TQZ = qz; s.TQW = qw;
        s.TGx = st.KachelX; s.TGy = st.KachelY;
        // Bit 0 tells the receiver the T fields are valid.
        s.Flags |= 0x1;   // Gelenkwagen vorhanden
    }

    /// <summary>
    /// Strips a leading backslash, like the converter's Buspfad, so the path stays relative to
    /// the game folder.
    /// </summary>
    static string Buspfad(string datei) => (datei ?? "").Trim().Replace('/', '\\').TrimStart('\\');

    // Wert Nr. k im Block [kopf]; der nächste [..]-Kopf schließt den Block ab.
    internal static string Wert(string[] z, string kopf, int k)
    {
        // Only the first matching header is used.
        for (var i = 0; i < z.Length; i++)
            if (z[i].Trim().Equals(kopf, StringComparison.OrdinalIgnoreCase))
            {
                var n = 0;
                for (var j = i + 1; j < z.Length; j++)
                {
                    var t = z[j].Trim();
                    if (t.StartsWith('[')) break;            // Ende des Blocks erreicht
                    if (t.Length == 0) continue;
                    // Blank lines do not count; k=0 is the first non-blank line of the block.
                    if (n++ == k) return t;
                }
                return "";
            }
        return "";
    }

    static double[]? Punkt(string[] z, string kopf)
    {
        var p = new double[3];
        for (var i = 0; i < 3; i++)
            if (!double.TryParse(Wert(z, kopf, i), NumberStyles.Float, CultureInfo.InvariantCulture, out p[i]))
                return null;
        return p;
    }
}
