/*
 * Runs a headless check of the friends list and writes a pass/fail report to the given file. The
 * local Pruefe counts failures and adds one line per case to a shared StringBuilder. The static
 * checks of FreundZeile run first. Then a FreundeFenster is built, given states one after another
 * through its Probe members, and inspected. Later cases depend on earlier ones: the null state is
 * checked against the one-friend state before it, and the empty list height against the six-row
 * height. The result is 0 when every case passed, otherwise 1.
 */
using System.Text;

namespace JalbeRo;

/// <summary>
/// Selbsttest der Freundesliste: wer als online gilt, der Satz unter dem Namen, die Reihenfolge
/// der Zeilen im <see cref="FreundeFenster"/>, welcher Knopf zu welcher Zeile gehoert, die Zahl am
/// Fuss und die Lage der Namensvorschlaege. Das Fenster wird gebaut, aber nicht gezeigt; kein
/// Server noetig. Main stellt vorher Deutsch ein, die erwarteten Texte sind deutsch.
/// </summary>
public static class FreundeProbe
{
    public static int Laufen(string datei)
    {
        var aus = new StringBuilder();
        aus.AppendLine("Freunde - Selbsttest");
        aus.AppendLine();
        int schlecht = 0;
        // Every check goes through here, so the failure count and the report stay in step; the
        // label is built before the call and is written for passing cases too.
        void Pruefe(bool ok, string text)
        {
            if (!ok) schlecht++;
            aus.AppendLine((ok ? "  ok      " : "  FEHLER  ") + text);
        }

        aus.AppendLine("Wer ist online, was steht unter dem Namen");
        Pruefe(FreundZeile.IstOnline("multi", false) && FreundZeile.IstOnline("launcher", false), "multi und launcher sind online");
        // The offline match ignores surrounding spaces and letter case: " OFFLINE " counts as
        // offline just like "offline".
        Pruefe(!FreundZeile.IstOnline("", false) && !FreundZeile.IstOnline(" OFFLINE ", false), "leer und offline (gleich wie geschrieben) sind es nicht");
        Pruefe(FreundZeile.IstOnline("offline", true), "wer in einem Raum ist, ist online, was der Status auch sagt");
        // Each case prints the actual sentence next to the expected one, so a failing line shows
        // the difference directly.
        void Satz(string status, bool imRaum, string karte, string soll)
        {
            string ist = FreundZeile.StatusSatz(status, imRaum, karte);
            Pruefe(ist == soll, $"\"{status}\"{(imRaum ? " im Raum" : "")}{(karte.Length > 0 ? " auf " + karte : "")}: \"{ist}\" (soll \"{soll}\")");
        }
        Satz("multi", false, "Grundorf", "im Multiplayer · Grundorf");
        // Status words are matched regardless of case here too: "SINGLE" gives the singleplayer
        // sentence.
        Satz("SINGLE", false, "", "im Singleplayer");
        Satz("launcher", false, "", "im Launcher");
        Satz("neoomsi", false, "", "im Spiel");
        Satz("", true, "Grundorf", "fährt in einem privaten Raum · Grundorf");
        // Offline hides the map: where he last drove is no news.
        Satz("offline", false, "Grundorf", "offline");

        aus.AppendLine();
        aus.AppendLine("Das Fenster");
        using (var f = new FreundeFenster("", _ => Task.CompletedTask))
        {
            // Three friends (offline, only in a room, in multiplayer), one incoming request
            // (Dora), one outgoing request (Emil) and one invitation; the input order differs from
            // the expected display order.
            var stand = new Backend.FreundeStand(
                new[]
                {
                    new Backend.Freund("Berta", false, "offline"),
                    new Backend.Freund("carl", true, "", "Grundorf"),
                    new Backend.Freund("Anton", false, "multi", "Grundorf"),
                },
                new[] { "Dora" }, new[] { "Emil" },
                new[] { new Backend.Einladung("ABC123", "Fritz", "Feierabendrunde") });
            f.ProbeStand(stand);
            var namen = string.Join(", ", f.ProbeNamen());
            // Expected order: invitation, incoming request, online friends by name (carl counts as
            // online because he is in a room), offline friends, outgoing request last.
            Pruefe(namen == "Fritz, Dora, Anton, carl, Berta, Emil",
                $"Einladung, Anfrage, Freunde online vor offline nach Namen, eigene Anfrage zuletzt: {namen}");

            // Rows are read back from the control tree sorted by Top, so this checks the laid-out
            // result; "-" marks a row with an empty button text.
            var knoepfe = string.Join(", ", Zeilen(f).Select(z => $"{z.Spieler}={(z.Knopftext.Length > 0 ? z.Knopftext : "-")}"));
            Pruefe(knoepfe == "Fritz=Beitreten, Dora=Annehmen, Anton=Einladen, carl=Einladen, Berta=Einladen, Emil=-",
                $"Knoepfe: {knoepfe}");
            var fritz = Zeilen(f).FirstOrDefault();
            Pruefe(fritz?.Zustand == "lädt dich ein: Feierabendrunde", $"die Einladung nennt den Raum: \"{fritz?.Zustand}\"");

            // Only the row count, list height and list width are used from the layout.
            var (zahl, _, hoehe, breit) = f.ProbeListenLage();
            Pruefe(zahl == 6 && f.ProbeFusstext == "6 Einträge", $"6 Zeilen, am Fuss \"{f.ProbeFusstext}\"");
            // Keeps the height of the six-row list so that the empty state can be compared against
            // it further down.
            int frei = hoehe;
            // More rows than fit leave room for the scroll bar.
            Pruefe(breit < 488 && zahl > FreundeFenster.ProbeSichtbareZeilen, $"mehr als {FreundeFenster.ProbeSichtbareZeilen} Zeilen: Platz fuer die Schiebeleiste ({breit} px)");

            f.ProbeStand(new Backend.FreundeStand(new[] { new Backend.Freund("Anton", false, "multi") },
                Array.Empty<string>(), Array.Empty<string>(), Array.Empty<Backend.Einladung>()));
            (zahl, _, hoehe, breit) = f.ProbeListenLage();
            Pruefe(zahl == 1 && f.ProbeFusstext == "ein Eintrag" && breit == 488, $"ein Freund: \"{f.ProbeFusstext}\", volle Breite ({breit} px)");

            // The test expects null to leave the previous one-friend state, Anton alone, in place.
            f.ProbeStand(null!);
            Pruefe(f.ProbeNamen().SequenceEqual(new[] { "Anton" }), "ein fehlgeschlagener Abruf laesst den letzten Stand stehen");

            f.ProbeStand(Backend.FreundeStand.Leer);
            (zahl, _, hoehe, _) = f.ProbeListenLage();
            Pruefe(zahl == 0 && f.ProbeFusstext == "" && hoehe == frei, $"leer: keine Zeile, kein Fuss, die Liste bleibt {hoehe} px hoch");

            // Three suggestions are expected to form an 80 px strip with three children that
            // starts at or below the bottom edge of the name field.
            f.ProbeVorschlaege(new[] { "Anna", "Anke", "Anton" });
            // Visible reads false while the window itself is not shown, so only size and place count.
            var (_, oben, vhoehe, kinder) = f.ProbeVorschlagsLage();
            Pruefe(kinder == 3 && vhoehe == 80 && oben >= f.ProbeFeldUnterkante,
                $"drei Vorschlaege unter dem Feld: {vhoehe} px ab {oben} (Feld endet bei {f.ProbeFeldUnterkante})");
            f.ProbeVorschlaege(Array.Empty<string>());
            (_, _, vhoehe, kinder) = f.ProbeVorschlagsLage();
            Pruefe(vhoehe == 0 && kinder == 0, "keine Vorschlaege: der Streifen ist weg");
        }

        aus.AppendLine();
        aus.AppendLine(schlecht == 0 ? "Bestanden." : $"DURCHGEFALLEN: {schlecht} Faelle.");
        // A failed write is ignored; the exit code still carries the result.
        try { File.WriteAllText(datei, aus.ToString()); }
        catch { }
        return schlecht == 0 ? 0 : 1;
    }

    // Die Zeilen in der Liste, von oben nach unten.
    private static List<FreundZeile> Zeilen(Control wurzel)
    {
        // Depth-first walk that stops at each FreundZeile, so controls inside a row are not
        // searched; sorting by Top gives on-screen order however deeply the rows are nested.
        var zeilen = new List<FreundZeile>();
        void Sammeln(Control c)
        {
            foreach (Control k in c.Controls)
            {
                if (k is FreundZeile z) zeilen.Add(z);
                else Sammeln(k);
            }
        }
        Sammeln(wurzel);
        return zeilen.OrderBy(z => z.Top).ToList();
    }
}
