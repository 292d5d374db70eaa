/*
 * Runs BonusBand.Aufbereiten against fixed bonus parts, pinned times and a giveaway state. It
 * writes one ok/FEHLER line per expectation into a text report and returns 0 only when no check
 * failed. Bonus parts are built through T. When a picture folder is given, Bild renders selected
 * Anzeige results through a BonusBand and four Kennzahl cards into PNG files. Loc.Lang is
 * process-wide, so the run sets it to German and restores German after the English check.
 */
using System.Drawing;
using System.Text;
using static JalbeRo.Backend;

namespace JalbeRo;

/// <summary>
/// Prueft das XP-Bonus-Band in allen Formen, ohne einen Bildschirm
/// zu brauchen - und malt es je einmal hell und dunkel als Bild.
/// </summary>
public static class BonusProbe
{
    /// <summary>
    /// Reorders its arguments into the BonusTeil constructor order (art, name, p, einheit, von,
    /// bis, ...). Omitted values mean unit "xp", an empty window, no maps, counted toward the sum,
    /// and level 0.
    /// </summary>
    private static BonusTeil T(string art, string name, double p, string von = "", string bis = "",
        string einheit = "xp", string[]? karten = null, bool gilt = true, long stufe = 0)
        => new(art, name, p, einheit, von, bis, karten ?? Array.Empty<string>(), gilt, stufe);

    /// <summary>
    /// datei receives the report; a null bildOrdner skips all pictures.
    /// </summary>
    public static int Laufen(string datei, string? bildOrdner = null)
    {
        // Round-trip "o" format in UTC, so a window given with a +1 h offset is stored as the same
        // instant.
        static string Iso(DateTimeOffset v) => v.UtcDateTime.ToString("o");

        Loc.Lang = "de";
        var aus = new StringBuilder();
        aus.AppendLine("Band XP-Bonus - Selbsttest");
        aus.AppendLine();
        int schlecht = 0;
        // Every failed check raises schlecht, which decides both the closing line and the exit
        // code.
        void Pruefe(bool ok, string was) { if (!ok) schlecht++; aus.AppendLine((ok ? "  ok      " : "  FEHLER  ") + was); }

        // 1. nichts bekannt, dann nur Rang und Stufe: kein Band
        var jetzt = new DateTimeOffset(2026, 11, 1, 19, 48, 0, TimeSpan.FromHours(1));   // So 19:48
        var sonntag = T("sonntag", "Erster Sonntag", 5, Iso(new DateTimeOffset(2026, 11, 1, 0, 0, 0, TimeSpan.FromHours(1))),
            Iso(new DateTimeOffset(2026, 11, 2, 0, 0, 0, TimeSpan.FromHours(1))));
        var stufe = T("stufe", "Stufe 2", 0.5, gilt: true, stufe: 2);
        var rang = T("rang", "Fahrlehrer Senior", 5, gilt: true);
        var a = BonusBand.Aufbereiten(null, jetzt, null);
        Pruefe(!a.Sichtbar, "nichts bekannt (abgemeldet, Dienst stumm): kein Band");
        // Rank and level parts carry no window, and the test expects them alone not to make the
        // band visible.
        a = BonusBand.Aufbereiten(new[] { rang, stufe }, jetzt, null);
        Pruefe(!a.Sichtbar, "nur Rang und Stufe: kein Band - die gelten immer");

        // 2. Sonntag, 19:48: +10,5 %, noch 4 h 12 min
        a = BonusBand.Aufbereiten(new[] { sonntag, rang, stufe }, jetzt, null);
        // The title sums the counted XP parts, 5 + 5 + 0.5 = 10.5, printed with a German decimal
        // comma.
        Pruefe(a.Sichtbar && a.Titel == "XP-Bonus aktiv: +10,5 %", $"erster Sonntag mit Rang und Stufe: '{a.Titel}'");
        Pruefe(string.Join(" | ", a.Chips.Select(c => c.Text)) == "Erster Sonntag +5 % | Fahrlehrer Senior +5 % | Stufe 2 +0,5 %",
            "Aufschluesselung: " + string.Join(" | ", a.Chips.Select(c => c.Text)));
        // From 19:48 to the window end at 00:00 the next day is 4 h 12 min.
        Pruefe(a.Rechts == "noch 4 h 12 min", $"rechts das Ende des Tages: '{a.Rechts}'");
        Pruefe(a.Tipp.EndsWith("Zusammen: +10,5 % XP auf die nächste Fahrt"), "im Hinweis die Summe");

        // 3. Samstag 23:59 und Montag 00:00: kein Band
        a = BonusBand.Aufbereiten(new[] { sonntag, stufe }, new DateTimeOffset(2026, 10, 31, 23, 59, 0, TimeSpan.FromHours(1)), null);
        // Both boundaries are checked: one minute before the start is outside, and the exact end
        // instant is also outside, so the end is exclusive.
        Pruefe(!a.Sichtbar, "Samstag 23:59 - der Sonntag hat noch nicht angefangen: kein Band");
        a = BonusBand.Aufbereiten(new[] { sonntag, stufe }, new DateTimeOffset(2026, 11, 2, 0, 0, 0, TimeSpan.FromHours(1)), null);
        Pruefe(!a.Sichtbar, "Montag 00:00 - der Sonntag ist vorbei: kein Band");

        // 4. unter einer Stunde nur Minuten
        a = BonusBand.Aufbereiten(new[] { sonntag }, new DateTimeOffset(2026, 11, 1, 23, 48, 0, TimeSpan.FromHours(1)), null);
        // 23:48 leaves 12 minutes, so the hours part is dropped.
        Pruefe(a.Rechts == "noch 12 min", $"unter einer Stunde nur Minuten: '{a.Rechts}'");

        // 5. Comeback: gilt fuer die erste Fahrt, ohne Ende rechts
        var comeback = T("comeback", "Willkommen zurück", 200, gilt: true);
        a = BonusBand.Aufbereiten(new[] { comeback, stufe }, jetzt, null);
        // 200 + 0.5 = 200.5; the comeback part has no window, so the right side stays empty.
        bool comebackOk = a.Sichtbar && a.Titel == "XP-Bonus aktiv: +200,5 %" && a.Rechts == ""
                       && a.Chips[0].Text == "Willkommen zurück +200 % · erste Fahrt";
        Pruefe(comebackOk, $"Willkommen zurueck: '{a.Titel}', '{a.Chips[0].Text}', ohne Ende rechts");

        // 6. Event auf einer anderen Karte: sichtbar, aber nicht in der Summe, und sagt wo es gilt
        var event_ = T("event", "Herbst-Event", 10, Iso(jetzt.AddHours(-2)), Iso(jetzt.AddDays(3)),
            karten: new[] { "Ahlheim" }, gilt: false);
        a = BonusBand.Aufbereiten(new[] { event_, stufe }, jetzt, null);
        // With gilt false the part is expected as a grey chip naming its map. Only the level still
        // counts, so the title carries no percentage.
        bool eventOk = a.Sichtbar && a.Titel == "Bonus aktiv" && a.Chips[0].Gilt == false
                    && a.Chips[0].Text == "Herbst-Event +10 % · nur Ahlheim";
        Pruefe(eventOk, $"Event auf einer anderen Karte: '{a.Titel}', grau '{a.Chips[0].Text}'");
        // Only the level's 0.5 enters the hint's sum. Because the event ends three days out, more
        // than a day away, the right side shows the end as a date rather than a remaining time.
        Pruefe(a.Tipp.Contains("(gilt hier nicht)")
            && a.Tipp.EndsWith("Zusammen: +0,5 % XP auf die nächste Fahrt"),
            "im Hinweis: gilt hier nicht, und es zaehlt nicht in die Summe");

        // rechts steht dort das Datum, und mehr als ein Tag zaehlt nicht als Restzeit
        Pruefe(a.Rechts == $"bis {jetzt.AddDays(3).ToLocalTime():dd.MM. HH:mm}", $"mehr als ein Tag: Datum rechts '{a.Rechts}'");

        // 7. Zweiter Freitag zaehlt in Betriebspunkten: sichtbar, aber nicht in der XP-Summe
        var freitag = T("freitag", "Zweiter Freitag", 5, Iso(jetzt.AddHours(-1)), Iso(jetzt.AddHours(3)), einheit: "betriebspunkte");
        a = BonusBand.Aufbereiten(new[] { freitag, rang }, jetzt, null);
        // A part with unit "betriebspunkte" shows that unit in its chip and stays out of the XP
        // sum, so only the rank's 5 is summed.
        bool freitagOk = a.Sichtbar && a.Titel == "Bonus aktiv"
                      && a.Chips[0].Text == "Zweiter Freitag +5 % Betriebspunkte"
                      && a.Tipp.EndsWith("Zusammen: +5 % XP auf die nächste Fahrt");
        Pruefe(freitagOk, $"zweiter Freitag: '{a.Titel}', '{a.Chips[0].Text}' - Betriebspunkte nicht in der XP-Summe");

        // 8. Gewinnspiel offen, kein Bonus
        var link = new WerbeStand("https://shop.example/kaufen.php?von=BMP-7K2Q9X",
            "2026-11-01T14:00:00.0000000+00:00", "2026-11-30T14:00:00.0000000+00:00", 1, 2);
        // With no timed bonus, the open giveaway alone is expected to show the band with an empty
        // title and the link shown without its scheme.
        a = BonusBand.Aufbereiten(new[] { rang, stufe }, jetzt, link);
        bool werbetOk = a.Sichtbar && a.Titel == "" && a.Werben?.Anzeige == "shop.example/kaufen.php?von=BMP-7K2Q9X"
                     && a.Werben.Link == link.Link && a.Rechts == "bis 30.11. 15:00";
        Pruefe(werbetOk, $"nur das Gewinnspiel: Band mit Link '{a.Werben?.Anzeige}', rechts '{a.Rechts}'");
        // The giveaway window is stored in UTC; 14:59 at +1 h is 13:59 UTC, one minute before its
        // start.
        a = BonusBand.Aufbereiten(new[] { rang, stufe }, new DateTimeOffset(2026, 11, 1, 14, 59, 0, TimeSpan.FromHours(1)), link);
        Pruefe(!a.Sichtbar, "01.11. 14:59 - das Gewinnspiel hat noch nicht angefangen: kein Band");
        // As with the Sunday window, the exact end instant (15:00 at +1 h) counts as outside.
        a = BonusBand.Aufbereiten(new[] { rang, stufe }, new DateTimeOffset(2026, 11, 30, 15, 0, 0, TimeSpan.FromHours(1)), link);
        Pruefe(!a.Sichtbar, "30.11. 15:00 - vorbei: kein Band");

        // 9. Sonntag und Gewinnspiel zusammen, Lose im Hinweis
        a = BonusBand.Aufbereiten(new[] { sonntag, stufe }, jetzt, link);
        // The Sunday remaining time takes the right side over the giveaway end, and the hint lists
        // both lot counts from WerbeStand.
        Pruefe(a.Titel == "XP-Bonus aktiv: +5,5 %" && a.Werben != null && a.Rechts == "noch 4 h 12 min" && a.Tipp.Contains("Deine Lose: 1 (dazu 2 in Prüfung)"),
            "Sonntag und Gewinnspiel zusammen: XP-Titel, Link, Restzeit des Sonntags, Lose im Hinweis");

        // 10. Gewinnspiel ohne Link: kein Band
        a = BonusBand.Aufbereiten(null, jetzt, new WerbeStand("", link.Von, link.Bis, 0, 0));
        Pruefe(!a.Sichtbar, "ohne Link (Dienst ohne Code): kein Band");

        // 11. Englisch laeuft mit
        Loc.Lang = "en";
        a = BonusBand.Aufbereiten(new[] { sonntag, stufe }, jetzt, null);
        // Either decimal separator is accepted, so the check only asks that the English title text
        // is used.
        Pruefe(a.Titel == "XP bonus active: +5.5 %" || a.Titel == "XP bonus active: +5,5 %",
            $"englisch: '{a.Titel}', '{a.Rechts}'");
        // Restores German for the pictures and for any later caller.
        Loc.Lang = "de";

        // 12. Dasselbe als Bild, hell und dunkel, fuer die Ansicht
        if (bildOrdner != null)
        {
            Directory.CreateDirectory(bildOrdner);
            // Passes false first, then true, to Th.Setzen; each pass writes one file named after
            // that value.
            foreach (bool hell in new[] { false, true })
            {
                Th.Setzen(hell);
                string bahn = Path.Combine(bildOrdner, hell ? "bonus-hell.png" : "bonus-dunkel.png");
                Bild(bahn, BonusBand.Aufbereiten(new[] { sonntag, T("comeback", "Willkommen zurück", 200, gilt: true), rang, stufe }, jetzt, link));
                aus.AppendLine($"  Bild    {bahn}");
            }
            // The remaining pictures are all drawn after Th.Setzen(false).
            Th.Setzen(false);
            string breit = Path.Combine(bildOrdner, "bonus-breit.png");
            Bild(breit, BonusBand.Aufbereiten(new[] { sonntag, stufe }, jetzt, link), breite: 1420);
            aus.AppendLine($"  Bild    {breit} (so breit wie im Launcher)");
            string erstrecht = Path.Combine(bildOrdner, "bonus-nur-link.png");
            Bild(erstrecht, BonusBand.Aufbereiten(new[] { stufe }, jetzt, link));
            aus.AppendLine($"  Bild    {erstrecht} (kein XP-Bonus, nur das Gewinnspiel)");
            string damit = Path.Combine(bildOrdner, "bonus-kopiert.png");
            // kopiert makes Bild call band.KopiertZeigen before drawing, to show the state after a
            // click.
            Bild(damit, BonusBand.Aufbereiten(new[] { sonntag, stufe }, jetzt, link), kopiert: true);
            aus.AppendLine($"  Bild    {damit} (nach dem Klick)");
            string mitZweiFreitag = Path.Combine(bildOrdner, "bonus-eng.png");
            // Five parts at 600 pixels exercise the band when its chips do not fit.
            Bild(mitZweiFreitag, BonusBand.Aufbereiten(new[] { event_, comeback, freitag, rang, stufe }, jetzt, link), breite: 600);
            aus.AppendLine($"  Bild    {mitZweiFreitag} (schmal, mit Ueberlauf)");
        }

        aus.AppendLine();
        aus.AppendLine(schlecht == 0 ? "ALLES BESTANDEN" : $"{schlecht} FEHLER");
        // UTF-8 without a byte order mark.
        File.WriteAllText(datei, aus.ToString(), new UTF8Encoding(false));
        return schlecht == 0 ? 0 : 1;
    }

    /// <summary>Malt eine Titelzeile, darunter das Band und die Kennzahlen, und speichert es als PNG.</summary>
    private static void Bild(string pfad, BonusBand.Anzeige anzeige, int breite = 760, bool kopiert = false)
    {
        // Layout within the 200 pixel height: title at y 18, band at y 58 with height 28, card
        // area from y 92 for 100 pixels.
        using var bild = new Bitmap(breite, 200);
        using var g = Graphics.FromImage(bild);
        g.Clear(Th.Bg);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        using (var font = new Font("Segoe UI Light", 19f))
        using (var brush = new SolidBrush(Th.Text))
            g.DrawString("JalbeRo", font, brush, 24, 18);
        // Width breite - 40 matches the 20 pixel offset at which the strip is drawn, leaving equal
        // side margins.
        using var band = new BonusBand { Font = Th.UI(9f), Width = breite - 40, Height = 28 };
        band.Setzen(anzeige);
        if (kopiert) band.KopiertZeigen();
        using (var strip = new Bitmap(band.Width, band.Height))
        {
            // The control is drawn into a bitmap of its own size, which is then copied into the
            // picture.
            band.DrawToBitmap(strip, new Rectangle(0, 0, band.Width, band.Height));
            g.DrawImage(strip, 20, 58);
        }
        // die Kennzahlen darunter, damit das Bild zeigt wie es einrueckt
        using (var karten = new SolidBrush(Th.Card)) g.FillRectangle(karten, 20, 92, breite - 40, 100);
        // Fixed sample values for the picture only; no check reads them.
        string[] titel = { "Eigene XP", "Vermögen", "XP diese Woche", "Gefahren" };
        string[] werte = { "237", "1.989,62 €", "+10", "61 km" };
        string[] ausser = { "Stufe 2 · 8 Fahrten", "privates Konto", "3 Fahrten, 7 Tage", "12 km diese Woche" };
        // Four equal columns inside the card area less 36 pixels of padding. At the default 760,
        // (760 - 40 - 36) / 4 = 171, so cards are 159 wide at x 38, 209, 380 and 551.
        int breit4 = (breite - 40 - 36) / 4;
        for (int i = 0; i < 4; i++)
        {
            using var k = new Kennzahl
            {
                Titel = titel[i], Wert = werte[i], Notiz = ausser[i], Betont = i == 0,
                Font = Th.UI(9f), Width = breit4 - 12, Height = 68,
            };
            using var strip = new Bitmap(k.Width, k.Height);
            k.DrawToBitmap(strip, new Rectangle(0, 0, k.Width, k.Height));
            g.DrawImage(strip, 38 + i * breit4, 102);
        }
        // Written as PNG whatever the file extension.
        bild.Save(pfad, System.Drawing.Imaging.ImageFormat.Png);
    }
}
