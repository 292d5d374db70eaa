/*
 * Writes a text report that checks Bridge.DienstWeg against four fixed combinations of AI avatar
 * and driver timetable. Each row shows the expected and actual result, mismatches are counted, and
 * the report ends with a pass or fail line. Only the AI case where the driver has a timetable
 * expects Setzen.
 */
using System.IO;
using System.Text;
namespace JalbeRo;

// Selbsttest der Fahrplan-Regel
public static class DienstProbe
{
    public static void Laufen(string datei)
    {
        var aus = new StringBuilder();
        aus.AppendLine("Fahrplan-Regel - Selbsttest");
        aus.AppendLine();
        // The column widths match the row format in pruefe.
        aus.AppendLine($"{"Avatar",-24}{"Fahrer hat Fahrplan",22}  {"erwartet",10}  {"tatsaechlich",12}  Urteil");
        int schlecht = 0;

        // The local function captures aus and schlecht, so every mismatch raises the count used
        // for the final line.
        void pruefe(string was, bool istKi, bool fp, Bridge.Dienst soll)
        {
            var ist = Bridge.DienstWeg(istKi, fp);
            bool ok = ist == soll;
            if (!ok) schlecht++;
            aus.AppendLine($"{was,-24}{(fp ? "ja" : "nein"),22}  {soll,10}  {ist,12}  {(ok ? "ok" : "FEHLER")}");
        }

        // Der Regelfall: ein fahrbarer Avatar bekommt nie einen Fahrplan
        pruefe("fahrbar (Regelfall)", false, true,  Bridge.Dienst.Loeschen);
        pruefe("fahrbar (Regelfall)", false, false, Bridge.Dienst.Loeschen);
        // Die eine Ausnahme - KI-Avatar, wenn der Fahrer einen Fahrplan hat
        pruefe("KI (sparbetrieb=1)",  true,  true,  Bridge.Dienst.Setzen);
        // … ohne Fahrplan bleibt es beim Loeschen
        pruefe("KI (sparbetrieb=1)",  true,  false, Bridge.Dienst.Loeschen);

        aus.AppendLine();
        aus.AppendLine(schlecht == 0
            ? "Bestanden: Ein fahrbarer Avatar bekommt unter keinen Umstaenden einen Fahrplan."
            : $"DURCHGEFALLEN: {schlecht} Faelle stimmen nicht.");

        // Any exception while writing is discarded, so a failed write leaves no report and no
        // error.
        try { File.WriteAllText(datei, aus.ToString()); } catch { }
    }
}
