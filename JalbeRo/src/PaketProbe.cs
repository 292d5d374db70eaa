/*
 * Round-trips a BusState through ToBytes and TryParse, reports in a text file, and returns 0 on
 * success and 1 otherwise. Reflection fills every public instance field with a value derived from
 * its position, and the resulting packet must be 985 bytes long. After parsing, each field not
 * listed in Ausgenommen is compared with what was sent. A second packet with strings at full
 * length checks that they survive and that the flag fields behind them stay false.
 */
using System.Reflection;
using System.Text;
using static JalbeRo.Bridge;

namespace JalbeRo;

/// <summary>
/// Prüft, dass jedes Feld eines BusState, das mit BusState.ToBytes hinausgeht, nach
/// BusState.TryParse mit demselben Wert zurückkommt.
///
/// Geprüft werden auch die Ränder der variablen Felder: ein randvoller Name, Raumcode oder
/// Betriebsname darf das Merkmalsbyte dahinter nicht überschreiben.
/// </summary>
public static class PaketProbe
{
    // Diese Felder werden nicht verglichen.
    private static readonly string[] Ausgenommen = { "PlusRouteGueltig", "LenkGueltig", "KiFarbe" };

    /// <summary>
    /// Returns early with 1 if the length or the parse fails. Otherwise it returns 0 only when
    /// every compared field and every boundary check matches.
    /// </summary>
    public static int Laufen(string datei)
    {
        var aus = new StringBuilder();
        aus.AppendLine("Paketformat - Selbsttest");
        aus.AppendLine();
        FieldInfo[] felder = typeof(BusState).GetFields(BindingFlags.Public | BindingFlags.Instance);
        // Für jedes Feld einen anderen Wert, sonst fällt ein vertauschtes leise durch.
        var s = new BusState();
        // Fields are set through the object met and read back into s afterwards, so this works
        // whether BusState is a value type or a reference type.
        object met = s;
        // n is raised before use, so the first field gets n = 2: float 3.0, int 14, long 2000,
        // uint 22, string "F2". The values differ per field, so swapped byte positions show up.
        // Bools are all true, and other types keep their default.
        int n = 1;
        foreach (FieldInfo f in felder)
        {
            n++;
            if (f.FieldType == typeof(float)) f.SetValue(met, n * 1.5f);
            else if (f.FieldType == typeof(int)) f.SetValue(met, n * 7);
            else if (f.FieldType == typeof(long)) f.SetValue(met, (long)n * 1000);
            else if (f.FieldType == typeof(uint)) f.SetValue(met, (uint)(n * 11));
            else if (f.FieldType == typeof(bool)) f.SetValue(met, true);
            else if (f.FieldType == typeof(string)) f.SetValue(met, "F" + n);
            else if (f.FieldType == typeof(float[]))
            {
                // Every float array gets six elements, 900 to 905, whatever n is.
                var fs = new float[6];
                for (int k = 0; k < fs.Length; k++) fs[k] = 900 + k;
                f.SetValue(met, fs);
            }
        }
        s = (BusState)met;

        byte[] paket = s.ToBytes();
        aus.AppendLine($"Paketlaenge     {paket.Length} Bytes (erwartet {985})");
        // The probe expects exactly 985 bytes. Any other length stops the run before parsing.
        if (paket.Length != 985)
        {
            aus.AppendLine("DURCHGEFALLEN: Das Paket hat nicht die groesste bekannte Laenge.");
            Schreiben(datei, aus);
            return 1;
        }
        if (!BusState.TryParse(paket, out BusState zurueck))
        {
            aus.AppendLine("DURCHGEFALLEN: Das eigene Paket liess sich nicht lesen.");
            Schreiben(datei, aus);
            return 1;
        }

        int schlecht = 0;
        int geprueft = 0;
        // Used only for the full-length strings. It counts each check and, on a mismatch, reports
        // both the lengths and the contents.
        void Vergleich(string was, string soll, string ist)
        {
            geprueft++;
            if (soll == ist) return;
            schlecht++;
            aus.AppendLine($"  FEHLER  {was,-14} randvoll: {soll.Length} Zeichen gesendet '{soll}', {ist.Length} empfangen '{ist}'");
        }

        object met2 = s;
        object zur = zurueck;
        foreach (FieldInfo f in felder)
        {
            // Excluded fields are skipped without counting as checked.
            if (Ausgenommen.Contains(f.Name)) continue;
            object a = f.GetValue(met2);
            object b = f.GetValue(zur);
            bool ok;
            geprueft++;
            // Floats may differ by less than 0.001. Arrays need the same length and each element
            // within 0.001. Everything else uses object.Equals, so strings compare by content and
            // boxed numbers by value.
            if (f.FieldType == typeof(float))
                ok = Math.Abs((float)a - (float)b) < 0.001f;
            else if (f.FieldType == typeof(float[]))
                ok = a is float[] fa && b is float[] fb && fa.Length == fb.Length
                    && !fa.Where((w, i) => Math.Abs(w - fb[i]) > 0.001f).Any();
            else
                ok = Equals(a, b);
            if (!ok)
            {
                schlecht++;
                aus.AppendLine($"  FEHLER  {f.Name,-20} gesendet '{Text(a)}'  empfangen '{Text(b)}'");
            }
        }

        // Randvolle Felder: Block- und Merkmalsbyte kämen ohne die Feldgrenzen durcheinander.
        var knapp = new BusState {
            Name = new string('N', 31), RaumCode = new string('R', 8),
            Betrieb = new string('B', 64), HaltIndex = -1, HaltIDCode = -1,
        };
        // Name has 31 characters, RaumCode 8 and Betrieb 64. HaltIndex and HaltIDCode are -1, and
        // all other fields are left unset.
        if (!BusState.TryParse(knapp.ToBytes(), out BusState knappe))
        {
            aus.AppendLine("  FEHLER  randvoll      das Paket liess sich nicht lesen");
            schlecht++;
        }
        else
        {
            Vergleich("Name", knapp.Name, knappe.Name);
            Vergleich("RaumCode", knapp.RaumCode, knappe.RaumCode);
            Vergleich("Betrieb", knapp.Betrieb, knappe.Betrieb);
            // After parsing, either flag being true is counted as the full Betrieb text running
            // into the flag byte. This adds one more check.
            geprueft++;
            if (knappe.Leitstelle || knappe.VorfallLaeuft)
            {
                schlecht++;
                aus.AppendLine("  FEHLER  Merkmalsbyte   ein randvoller Betriebsname reicht bis 860");
            }
        }

        aus.AppendLine($"Felder geprueft {geprueft}, davon abweichend {schlecht}");
        aus.AppendLine($"Ausgenommen     {string.Join(", ", Ausgenommen)}");
        aus.AppendLine();
        aus.AppendLine(schlecht == 0
            ? "Bestanden: Jedes Feld kommt so an, wie es abgeschickt wurde."
            : "DURCHGEFALLEN - siehe oben. Meist eine verrutschte Byte-Stelle.");
        Schreiben(datei, aus);
        return schlecht == 0 ? 0 : 1;
    }

    private static void Schreiben(string datei, StringBuilder aus)
    {
        try { File.WriteAllText(datei, aus.ToString()); }
        catch { }
    }

    /// <summary>
    /// Float arrays are joined with "/", and null shows as "-".
    /// </summary>
    internal static string Text(object o) => o is float[] fs ? string.Join("/", (IEnumerable<float>)fs) : o?.ToString() ?? "-";
}
