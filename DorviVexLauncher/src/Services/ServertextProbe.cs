using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using JalbeRo;

namespace DorviVex.Launcher.Services
{
    /// <summary>
    /// Hält die Liste <see cref="Servertexte"/> an das fest, was der Dienst zurückgibt.
    ///
    /// Der Dienst schickt seine Meldungen auf Deutsch. Wer einen Satz im Dienst ändert, sieht hier,
    /// ob die Übersetzung mitzieht.
    ///
    /// Der Probelauf prüft zuerst die Übersetzung einiger fester Sätze und liest dann den Quelltext
    /// des Dienstes, um jeden dort zugewiesenen Fehlertext gegen <see cref="Servertexte"/> zu halten.
    /// </summary>
    internal static class ServertextProbe
    {
        // Vorgabe ist der Weg vom Ausgabeordner dieses Programms zum Quelltext des Dienstes.
        private const string Vorgabe = @"..\..\..\..\..\Backend\AccountApi\Program.cs";

        private const string Str = @"""(?:[^""\\]|\\.)*""";

        internal static int Laufen(string programm = "")
        {
            int schlecht = 0;

            void Pruefe(bool ok, string was)
            {
                if (!ok) schlecht++;
                Console.WriteLine((ok ? "  ok      " : "  FEHLER  ") + was);
            }

            // The current language is saved so the finally block can restore it even if a check
            // throws.
            string sprache = Loc.Lang;
            try
            {
                // The fixed checks expect English output, so English is forced for this block
                // only.
                Loc.NurJetzt("en");
                Pruefe(Servertexte.T("Konto nicht gefunden.") == "Account not found.",
                       "ein fester Satz wird übersetzt");
                Pruefe(Servertexte.T("Wagen 2260 steht noch in der Werkstatt.") == "Vehicle 2260 is still in the workshop.",
                       "ein zusammengesetzter Satz auch (" + Servertexte.T("Wagen 2260 steht noch in der Werkstatt.") + ")");
                Pruefe(Servertexte.T("Wagen 1408 steht auf Bremen-Nord, die Fahrt geht auf Spandau.") == "Vehicle 1408 is on Bremen-Nord, but the trip runs on Spandau.",
                       "auch einer mit drei Fangstellen");
                Pruefe(Servertexte.T("Bremer Straßenbahn Nord") == "Bremer Straßenbahn Nord",
                       "was nicht im Wörterbuch steht, geht unverändert durch");
                // An empty input must come back empty, not be looked up or altered.
                Pruefe(Servertexte.T("") == "", "und Leeres bleibt leer");
                Loc.NurJetzt("de");
                Pruefe(Servertexte.T("Konto nicht gefunden.") == "Konto nicht gefunden.",
                       "auf Deutsch wird nichts angefasst");
            }
            finally
            {
                Loc.NurJetzt(sprache);
            }

            // An empty argument selects the default path relative to this program's output folder.
            string zielweg = programm.Length > 0
                ? programm
                : Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, Vorgabe));

            Console.WriteLine();
            // Without the service source only the fixed checks decide the result; a missing file
            // is not itself a failure.
            if (!File.Exists(zielweg))
            {
                Console.WriteLine("  (kein Dienst-Quelltext unter " + zielweg + " - nur die Rechnung geprüft)");
                Console.WriteLine();
                Console.WriteLine(schlecht == 0 ? "ALLES BESTANDEN" : (schlecht + " FEHLER"));
                return schlecht == 0 ? 0 : 1;
            }

            var fehlende = new List<string>();
            int insgesamt = 0;
            foreach (string satz in Saetze(File.ReadAllText(zielweg)))
            {
                // Counts distinct sentences, so the printed total excludes duplicates.
                insgesamt++;
                if (!Servertexte.Kennt(satz)) fehlende.Add(satz);
            }
            Console.WriteLine("  " + insgesamt + " Sätze schickt der Dienst, " + (insgesamt - fehlende.Count) + " kennt der Launcher.");
            // Sorted so the list of untranslated sentences is stable between runs.
            foreach (string satz in fehlende.OrderBy(s => s))
                Console.WriteLine("          ohne Übersetzung: " + satz);
            Pruefe(fehlende.Count == 0,
                   fehlende.Count == 0
                       ? "jeder Satz des Dienstes ist übersetzt"
                       : (fehlende.Count + " Sätze des Dienstes bleiben deutsch"));

            Console.WriteLine();
            Console.WriteLine(schlecht == 0 ? "ALLES BESTANDEN" : (schlecht + " FEHLER"));
            return schlecht == 0 ? 0 : 1;
        }

        /// <summary>
        /// Die Sätze, die der Dienst zurückgibt, aus dem Quelltext gelesen: überall, wo auf <c>error</c>
        /// ein <c>=</c> folgt, wird der zugewiesene Ausdruck gelesen. Teile mit weniger als drei Zeichen
        /// zählen nicht.
        /// </summary>
        private static IEnumerable<string> Saetze(string q)
        {
            // A set, so a sentence assigned in several places is counted and reported once.
            var fertig = new HashSet<string>();

            for (int a = q.IndexOf("error", StringComparison.Ordinal); a >= 0; a = q.IndexOf("error", a + 5, StringComparison.Ordinal))
            {
                int b = a + 5;
                while (b < q.Length && char.IsWhiteSpace(q[b])) b++;
                // Only "error" followed, after optional whitespace, by "=" counts; "error" inside
                // longer identifiers is also found but skipped unless an assignment follows.
                if (b >= q.Length || q[b] != '=') continue;
                foreach (string teil in Ausdruck(q, b + 1))
                    if (teil.Length >= 3) fertig.Add(teil);
            }

            return fertig;
        }

        /// <summary>
        /// Die Teile eines Ausdrucks, in dem die Sätze Literale sind und alles dazwischen Verweise: ein Satz
        /// aus mehreren Teilen wird mit <c>X</c> an den Stellen der Verweise zusammengesetzt
        /// (<c>X steht auf X, die Fahrt geht auf X.</c>). Gelesen wird bis zum nächsten <c>,</c>, <c>}</c>
        /// oder <c>;</c> auf derselben Stufe; <c>?</c> und <c>:</c> schließen einen Teil ab.
        /// </summary>
        private static List<string> Ausdruck(string q, int i)
        {
            var fertig = new List<string>();
            var teil = new StringBuilder();
            int klammern = 0;
            bool etwas = false;
            bool luecke = false;

            void Abschliessen()
            {
                // A reference after the last literal still counts, so "Wagen " + nr yields "Wagen
                // X".
                if (luecke && etwas) teil.Append('X');
                if (etwas) fertig.Add(teil.ToString().Trim());
                teil.Clear();
                etwas = false;
                luecke = false;
            }

            while (i < q.Length)
            {
                char c = q[i];

                if (c == '"')
                {
                    int z = i + 1;
                    while (z < q.Length && q[z] != '"') z += q[z] == '\\' ? 2 : 1;
                    // Literals inside brackets are call or index arguments, not part of the
                    // sentence, so they are skipped.
                    if (klammern == 0)
                    {
                        // A reference seen since the previous literal becomes X before this one,
                        // e.g. "Wagen X steht auf X".
                        if (luecke) { teil.Append('X'); luecke = false; }
                        teil.Append(Entschaerfen(q[(i + 1)..Math.Min(z, q.Length)]));
                        etwas = true;
                    }
                    i = z + 1;
                }
                else if (c == '(' || c == '[') { klammern++; i++; }
                else if (c == ')' || c == ']')
                {
                    // An unmatched closing bracket means the assignment sat inside a call's
                    // argument list, so the expression ends here.
                    if (klammern == 0) break;
                    klammern--;
                    i++;
                    // A bracketed group such as a call result is a runtime value, so it leaves a
                    // gap like an identifier.
                    luecke = true;
                }
                else if (klammern == 0 && (c == ',' || c == '}' || c == ';')) break;
                else if (klammern == 0 && (c == '?' || c == ':')) { Abschliessen(); i++; }
                else
                {
                    // Ein Bezeichner ist ein Verweis auf einen Wert, der erst zur Laufzeit feststeht.
                    // Darum merkt er sich nur die Lücke, die beim nächsten Literal oder am Ende des
                    // Teils als X eingesetzt wird.
                    if (klammern == 0 && !char.IsWhiteSpace(c) && c != '+' && c != '$') luecke = true;
                    i++;
                }
            }

            Abschliessen();
            return fertig;
        }

        /// <summary>
        /// Turns C# escape sequences back into the characters the service actually sends, so the
        /// text matches the dictionary keys.
        /// </summary>
        private static string Entschaerfen(string roh) =>
            Regex.Replace(roh, @"\\u([0-9a-fA-F]{4})",
                          m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString())
                 .Replace(@"\""", "\"")
                 .Replace(@"\n", "\n")
                 .Replace(@"\\", "\\");
    }
}
