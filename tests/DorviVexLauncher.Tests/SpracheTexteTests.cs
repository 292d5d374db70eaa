/*
 * Scans the launcher source with a small tokenizer, collects every string literal passed as the
 * first argument of Sprache.T, and checks each one. Every sentence needs a non-blank translation
 * in four languages whose numbered placeholders match the German. Saetze finds the source folder
 * relative to this file, tokenizes each file, finds T( calls and walks their first argument. The
 * test then switches the language, looks up every sentence and restores the language in finally.
 */
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using DorviVex.Launcher.Services;

namespace DorviVexLauncher.Tests;

/// <summary>Jeder Satz, den der Launcher als Literal an Sprache.T gibt, hat eine Reihe in SpracheTexte.</summary>
public class SpracheTexteTests
{
    /// <summary>Die Bausteine des Quelltexts: Kommentare, Literale (auch @"…" und $"…"), Namen, Zeichen.</summary>
    private static readonly Regex Zeichen = new(
        @"(?<leer>\s+)|(?<kom>//[^\n]*|/\*.*?\*/)|(?<lit>@""(?:[^""]|"""")*""|""(?:[^""\\\n]|\\.)*"")"
        + @"|(?<frei>\$@?""(?:[^""\\]|\\.|"""")*""|@\$""(?:[^""]|"""")*"")|(?<chr>'(?:[^'\\]|\\.)+')|(?<id>[\w.]+)|(?<op>==|!=|=>|.)",
        RegexOptions.Singleline);

    /// <summary>
    /// CallerFilePath fills hier with this file's path at compile time; two levels up from its
    /// folder lies the root holding DorviVexLauncher/src, whatever the working directory.
    /// </summary>
    private static string Quelle([CallerFilePath] string hier = "") =>
        Path.Combine(Path.GetDirectoryName(hier)!, "..", "..", "DorviVexLauncher", "src");

    /// <summary>
    /// A verbatim literal loses its @" prefix and closing quote, and doubled quotes become one; a
    /// normal literal loses its quotes and has escapes such as \n resolved by Regex.Unescape.
    /// </summary>
    private static string Wert(string lit) => lit[0] == '@'
        ? lit.Substring(2, lit.Length - 3).Replace("\"\"", "\"")
        : Regex.Unescape(lit.Substring(1, lit.Length - 2));

    /// <summary>
    /// Die Literale im ersten Argument jedes Aufrufs von Sprache.T (auch über einen Alias oder
    /// <c>using static</c>), mit "+" verbundene zusammengefügt; Vergleichswerte und Muster vor "=>" nicht.
    /// </summary>
    private static SortedSet<string> Saetze()
    {
        var saetze = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var datei in Directory.GetFiles(Quelle(), "*.cs", SearchOption.AllDirectories))
        {
            var text = File.ReadAllText(datei);
            // Sprache may be called under its short, partly or fully qualified name; aliases
            // declared with using X = …Sprache are added per file.
            var namen = new HashSet<string> { "Sprache", "Services.Sprache", "DorviVex.Launcher.Services.Sprache" };
            foreach (Match m in Regex.Matches(text, @"using\s+(\w+)\s*=\s*[\w.]*\bSprache\s*;"))
                namen.Add(m.Groups[1].Value);
            // A bare T( only counts in files that import Sprache statically or define the class
            // themselves.
            var ohneName = Regex.IsMatch(text, @"using\s+static\s+[\w.]*\bSprache\s*;") || text.Contains("class Sprache");
            // Whitespace and comments are dropped so neighbouring indices are real tokens; Lit
            // marks plain and verbatim literals only, never interpolated $ strings.
            var t = Zeichen.Matches(text).Cast<Match>().Where(m => !m.Groups["leer"].Success && !m.Groups["kom"].Success)
                .Select(m => (Lit: m.Groups["lit"].Success, m.Value)).ToList();
            for (int i = 0; i + 1 < t.Count; i++)
            {
                var v = t[i].Value;
                if (t[i + 1].Value != "(" || !(v == "T" && ohneName || v.EndsWith(".T") && namen.Contains(v.Substring(0, v.Length - 2))))
                    continue;
                // Walks the first argument until a comma or closing parenthesis at depth 0;
                // brackets and braces also change the depth, so commas inside them do not end the
                // argument.
                for (int j = i + 2, tiefe = 0; j < t.Count && !(tiefe == 0 && t[j].Value is "," or ")"); j++)
                {
                    tiefe += t[j].Value is "(" or "[" or "{" ? 1 : t[j].Value is ")" or "]" or "}" ? -1 : 0;
                    if (!t[j].Lit)
                        continue;
                    var vor = t[j - 1].Value;
                    var satz = Wert(t[j].Value);
                    // Literals joined by + are merged and looked up as one sentence, so "a" + "b"
                    // becomes "ab"; j moves past them.
                    while (j + 2 < t.Count && t[j + 1].Value == "+" && t[j + 2].Lit)
                        satz += Wert(t[j += 2].Value);
                    // Literals compared with == or !=, used as a pattern before =>, joined by + to
                    // a non-literal, or holding no letter at all are not collected.
                    if (vor is not ("==" or "!=" or "+") && t[j + 1].Value is not ("==" or "!=" or "+" or "=>")
                        && satz.Any(char.IsLetter))
                        saetze.Add(satz);
                }
            }
        }
        return saetze;
    }

    /// <summary>
    /// Reduces a text to its placeholders sorted ordinally, so "{1} von {0}" and "{0} of {1}" both
    /// give "{0} {1}"; a dropped or changed placeholder makes them differ.
    /// </summary>
    private static string Platzhalter(string s) =>
        string.Join(" ", Regex.Matches(s, @"\{\d+[^}]*\}").Cast<Match>().Select(m => m.Value).OrderBy(p => p, StringComparer.Ordinal));

    [Fact]
    public void JederSatzHatEineUebersetzungInJederSprache()
    {
        var saetze = Saetze();
        // The floor of 500 catches a scanner that finds almost nothing and would pass trivially.
        Assert.True(saetze.Count > 500, "nur " + saetze.Count + " Sätze gefunden");
        var fehlt = new List<string>();
        // The language is process-wide, so it is saved here and restored in finally even when a
        // lookup throws.
        var vorher = JalbeRo.Loc.Lang;
        try
        {
            foreach (var lang in new[] { "en", "fr", "es", "pt" })
            {
                JalbeRo.Loc.NurJetzt(lang);
                foreach (var de in saetze)
                {
                    var uebersetzt = Sprache.T(de);
                    // A sentence fails if it has no row, translates to blank, or its placeholder
                    // set differs.
                    if (!SpracheTexte.Woerter.ContainsKey(de) || uebersetzt.Trim().Length == 0 || Platzhalter(uebersetzt) != Platzhalter(de))
                        fehlt.Add(lang + ": " + de + " -> " + uebersetzt);
                }
            }
        }
        finally { JalbeRo.Loc.NurJetzt(vorher); }
        Assert.True(fehlt.Count == 0, "Ohne Übersetzung:\n" + string.Join("\n", fehlt));
    }
}
