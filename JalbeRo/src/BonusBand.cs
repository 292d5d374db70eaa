/*
 * Builds and draws a one-line band for running bonuses and an optional referral promotion. The
 * static Aufbereiten turns bonus parts, the current time and the promotion state into an immutable
 * Anzeige; Setzen stores it, updates the tooltip and visibility, and triggers a repaint. OnPaint
 * lays out the title, the promotion box, the chips and the remaining time from left to right, and
 * records where the promotion box landed. The mouse handlers use that recorded area for the hand
 * cursor and for copying the link, and a one-shot timer repaints once the "copied" label has
 * expired.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using static JalbeRo.Backend;

namespace JalbeRo;

//  Die dünne Leiste bei laufendem Bonus: Titel, Bonus-Teile als Chips und
//  die verbleibende Zeit. Ein reiner Zeichner ohne eigene Kindelemente.
public class BonusBand : Control
{
    private const string Blitz = "\uE945";
    private const string Uhr = "\uE121";
    private const string Freunde = "\uE8FA";

    private readonly ToolTip _tipp = new() { InitialDelay = 300, AutoPopDelay = 20000 };
    private Anzeige _a = Anzeige.Leer;

    /// <summary>
    /// The band starts hidden and only becomes visible through Setzen. The timer's Tick stops the
    /// timer first, so each Start gives exactly one repaint.
    /// </summary>
    public BonusBand()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
                 | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Height = 28;
        Visible = false;
        _zurueck.Tick += delegate { _zurueck.Stop(); Invalidate(); };
    }

    /// <summary>
    /// Returns early when nothing changed, so repeated calls with equal data cause no repaint. The
    /// tooltip is only replaced when its text differs.
    /// </summary>
    public void Setzen(Anzeige a)
    {
        if (a.WieBei(_a))
            return;
        _a = a;
        if (_tipp.GetToolTip(this) != a.Tipp)
            _tipp.SetToolTip(this, a.Tipp);
        Visible = a.Sichtbar;
        Invalidate();
    }

    //  Die Werbung für Freunde werben erscheint nur in ihrem Zeitfenster; sie wird
    //  auch ohne laufenden Bonus gezeigt, dann mit ihrem Ende als Restzeit.
    public static Anzeige Aufbereiten(IReadOnlyList<BonusTeil> teile, DateTimeOffset jetzt, WerbeStand? werbung = null)
    {
        // The promotion counts only with a non-empty link and both bounds parseable, active for
        // von ≤ jetzt < bis.
        Werbung? werben = null;
        if (werbung?.Link is { Length: > 0 } link
            && Zeit(werbung.Von, out var von) && Zeit(werbung.Bis, out var bis) && jetzt >= von && jetzt < bis)
            werben = new Werbung(link, Kurz(link), Bis(bis));

        // A null list is treated as empty, and parts outside their time window are dropped here.
        // Every later step works only on running parts.
        var laufend = (teile ?? Array.Empty<BonusTeil>()).Where(t => Laeuft(t, jetzt)).ToList();

        //  Ohne befristeten Bonus bleibt allenfalls die Werbung.
        if (!laufend.Any(Befristet))
        {
            // Returns Leer (hidden) when only rank or level bonuses run and there is no promotion.
            // With a promotion, the empty title makes OnPaint draw just the promotion box and its
            // end date on the right.
            if (werben is null)
                return Anzeige.Leer;
            return new(true, "", [], werben.Bis, WerbeTipp(werbung!, werben), werben);
        }

        // The sum includes unlimited rank and level parts. For example, an XP event at 10 and a
        // level at 5, both valid, give "+15 %". The title names the percentage only if at least
        // one time-limited XP part applies.
        var prozent = laufend.Where(t => t.einheit == "xp" && t.gilt).Sum(t => t.prozent);
        var titel = laufend.Any(t => Befristet(t) && t.einheit == "xp" && t.gilt)
            ? string.Format(Loc.T("XP-Bonus aktiv: +{0} %"), P(prozent))
            : Loc.T("Bonus aktiv");

        var chips = laufend.Select(t => new Chip(ChipText(t), t.gilt)).ToArray();

        var rechts = "";
        // Parts whose end cannot be parsed are skipped; if none remain, the right block stays
        // empty.
        var enden = laufend.Where(Befristet).Select(t => Zeit(t.bis, out var b) ? (DateTimeOffset?)b : null).Where(b => b.HasValue).Select(b => b!.Value).ToList();
        if (enden.Count > 0)
        {
            var ende = enden.Min();
            var rest = ende - jetzt;
            // The earliest end decides. For example, 2 h 35 min left gives "noch 2 h 35 min", 40.2
            // min gives "noch 41 min", and 24 h or more gives the absolute end date. The minute
            // count is at least 1.
            rechts = rest < TimeSpan.FromHours(24)
                ? (int)rest.TotalHours > 0 ? string.Format(Loc.T("noch {0} h {1} min"), (int)rest.TotalHours, rest.Minutes)
                                           : string.Format(Loc.T("noch {0} min"), Math.Max(1, (int)Math.Ceiling(rest.TotalMinutes)))
                : Bis(ende);
        }

        var zeilen = laufend.Select(TippZeile).ToList();
        if (prozent > 0)
            zeilen.Add(string.Format(Loc.T("Zusammen: +{0} % XP auf die nächste Fahrt"), P(prozent)));
        if (werben is not null)
        {
            zeilen.Add("");
            zeilen.Add(WerbeTipp(werbung!, werben));
        }
        return new(true, titel, chips, rechts, string.Join(Environment.NewLine, zeilen), werben);
    }

    /// <summary>
    /// Converts to local time but formats with the invariant culture, so the pattern stays fixed
    /// regardless of the user's culture.
    /// </summary>
    private static string Bis(DateTimeOffset t)
        => string.Format(Loc.T("bis {0}"), t.ToLocalTime().ToString("dd.MM. HH:mm", System.Globalization.CultureInfo.InvariantCulture));

    //  Der Link ohne Schema und "www." für die Anzeige
    private static string Kurz(string link)
    {
        var kurz = link.Trim();
        foreach (var vorne in new[] { "https://", "http://", "www." })
            if (kurz.StartsWith(vorne, StringComparison.OrdinalIgnoreCase))
                kurz = kurz.Substring(vorne.Length);
        return kurz;
    }

    private static string WerbeTipp(WerbeStand w, Werbung werben)
        => string.Format(Loc.T("Gewinnspiel Freunde werben, {0}: Kauft jemand über deinen Link JalbeRo, bekommst du ein Los."), werben.Bis)
           + Environment.NewLine + string.Format(Loc.T("Deine Lose: {0} (dazu {1} in Prüfung) · Klick kopiert den Link"), w.Lose, w.Offen);

    //  Rang- und Stufenboni laufen ohne Frist.
    private static bool Befristet(BonusTeil t) => !(t.art is "rang" or "stufe");

    /// <summary>
    /// Strings without an offset are read as UTC.
    /// </summary>
    private static bool Zeit(string? s, out DateTimeOffset t)
        => DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
               System.Globalization.DateTimeStyles.AssumeUniversal, out t);

    /// <summary>
    /// A missing or unparseable bound counts as open, so a part with neither bound always runs.
    /// </summary>
    private static bool Laeuft(BonusTeil t, DateTimeOffset jetzt)
        => (!Zeit(t.von, out var von) || jetzt >= von) && (!Zeit(t.bis, out var bis) || jetzt < bis);

    /// <summary>
    /// Rounds to two decimals and drops trailing zeros using the current culture's separator, so
    /// 10.0 gives "10" and 12.50 gives "12.5" or "12,5".
    /// </summary>
    private static string P(double p)
        => Math.Round(p, 2).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);

    private static string Karten(BonusTeil t) => string.Join(", ", t.karten ?? Array.Empty<string>());

    /// <summary>
    /// Chips for parts that do not apply are drawn with the muted brush in OnPaint; the text itself
    /// does not change.
    /// </summary>
    private static string ChipText(BonusTeil t) => t.art switch
    {
        "event" => t.name + " +" + P(t.prozent) + " %" + (t.karten is { Length: > 0 } ? " · " + string.Format(Loc.T("nur {0}"), Karten(t)) : ""),
        "comeback" => $"{Loc.T("Willkommen zurück")} +{P(t.prozent)} % · {Loc.T("erste Fahrt")}",
        "sonntag" => Loc.T("Erster Sonntag") + " +" + P(t.prozent) + " %",
        "freitag" => $"{Loc.T("Zweiter Freitag")} +{P(t.prozent)} % {Loc.T("Betriebspunkte")}",
        "stufe" => string.Format(Loc.T("Stufe {0}"), t.stufe) + " +" + P(t.prozent) + " %",
        _ => t.name + " +" + P(t.prozent) + " %"
    };

    private static string TippZeile(BonusTeil t) => t.art switch
    {
        "comeback" => string.Format(Loc.T("Willkommen zurück: +{0} % XP auf deine erste Fahrt nach der Pause"), P(t.prozent)),
        "sonntag" => string.Format(Loc.T("Erster Sonntag im Monat: +{0} % XP auf jede Fahrt, ganztägig"), P(t.prozent)),
        "freitag" => string.Format(Loc.T("Zweiter Freitag im Monat: +{0} % Betriebspunkte auf jede Dienstfahrt"), P(t.prozent)),
        "stufe" => string.Format(Loc.T("{0}: +{1} % XP auf jede Fahrt"), string.Format(Loc.T("Stufe {0}"), t.stufe), P(t.prozent)),
        "event" => string.Format(Loc.T("{0}: +{1} % XP auf jede Fahrt"), t.name, P(t.prozent))
            + (t.karten is { Length: > 0 } ? " (" + string.Format(Loc.T("nur {0}"), Karten(t)) + ")" : "")
            + (t.gilt ? "" : " " + Loc.T("(gilt hier nicht)"))
            + (Zeit(t.bis, out var bis) ? ", " + Bis(bis) : ""),
        _ => string.Format(Loc.T("{0}: +{1} % XP auf jede Fahrt"), t.name, P(t.prozent))
    };

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        g.Clear(Th.Bg);
        // Cleared on every paint so that mouse hit-tests only see a box drawn in the latest paint;
        // a hidden band has none.
        _werbeFlaeche = Rectangle.Empty;
        if (!_a.Sichtbar) return;

        using (var kante = Th.Round(new Rectangle(0, 0, Width - 1, Height - 1), 6))
        using (var pinsel = new SolidBrush(Th.BonusGrund))
        using (var rand = new Pen(Th.BonusLinie))
        {
            g.FillPath(pinsel, kante);
            g.DrawPath(rand, kante);
        }

        using var text = new SolidBrush(Th.BonusText);
        using var muted = new SolidBrush(Th.Muted);
        using var titel = new Font(Font.FontFamily, 9f, FontStyle.Bold);
        using var klein = new Font(Font.FontFamily, 8.25f);
        using var fett = new Font(Font.FontFamily, 8.25f, FontStyle.Bold);
        using var symbol = Th.Icon(10f);

        float ZE(string s, Font f) => g.MeasureString(s, f).Width;
        float ZA(Font f) => (Height - g.MeasureString("Ag", f).Height) / 2f;
        // Must match the offsets used when drawing the promotion box below, or the measured width
        // and the drawn content diverge.
        float Breite(string k, string s) => 6f + ZE("", symbol) + 2f + ZE(k, fett) + 2f + ZE(s, klein) + 2f + ZE("", symbol) + 6f;

        var hoch = Height - 10;
        var x = 8f;
        if (_a.Titel.Length > 0)
        {
            g.DrawString(Blitz, symbol, text, 8, ZA(symbol) + 1);
            x = 28f;
            g.DrawString(_a.Titel, titel, text, x, ZA(titel));
            x += ZE(_a.Titel, titel) + 8f;
        }

        //  Rechts die verbleibende Zeit mit Uhr-Symbol; ihre Breite bleibt frei.
        float rechts = _a.Rechts.Length > 0 ? ZE(Uhr, symbol) + ZE(_a.Rechts, klein) + 4 : 0f;

        //  Werbung für Freunde werben: mit Titel ganz rechts, sonst vorne,
        //  mit der längsten Beschriftung, die noch passt.
        if (_a.Werben is { } werben)
        {
            bool kopiert = DateTime.UtcNow < _kopiertBis;
            string Anzeige = kopiert ? Loc.T("Link kopiert") : werben.Anzeige;
            string Tipp = kopiert ? Loc.T("Link kopiert") : Loc.T("Link kopieren");
            // The 10-pixel margins match the band's outer padding on the right side.
            float frei = Width - 10 - x - rechts - 10
                         - (_a.Titel.Length > 0 && _a.Chips.Length > 0 ? 140 : 0); //  Platz für die Mindest-Chips
            // Candidates are tried from longest to shortest; the first that fits wins. If none
            // fits, the ("", "") default draws nothing and leaves the click area empty.
            var (kenn, ziel) = (new[] { (Loc.T("Gewinnspiel: Freunde werben") + ":", Anzeige), (Loc.T("Freunde werben") + ":", Anzeige), (Loc.T("Freunde werben") + ":", Tipp) })
                .FirstOrDefault(v => Breite(v.Item1, v.Item2) <= frei, ("", ""));
            if (ziel.Length > 0)
            {
                float breite = Breite(kenn, ziel);
                // With a title the box sits at the right edge before the time block; without one
                // it follows the current x.
                float links = _a.Titel.Length > 0 ? Width - 10 - breite : x;
                _werbeFlaeche = new Rectangle((int)links, (Height - hoch) / 2, (int)Math.Ceiling(breite), hoch - 1);
                using (var kasten = Th.Round(_werbeFlaeche, 4))
                using (var pinsel = new SolidBrush(Th.Card))
                using (var rand = new Pen(Th.BonusText))
                {
                    g.FillPath(pinsel, kasten);
                    g.DrawPath(rand, kasten);
                }
                float x2 = links + 6;
                g.DrawString(Freunde, symbol, text, x2, ZA(symbol) + 1); x2 += ZE(Freunde, symbol) + 2;
                g.DrawString(kenn, fett, text, x2, ZA(fett)); x2 += ZE(kenn, fett) + 2;
                // The underline marks the link as clickable and is dropped while "copied" is
                // shown. The width is measured with the regular font.
                using (var unter = new Font(klein, kopiert ? FontStyle.Regular : FontStyle.Underline))
                    g.DrawString(ziel, unter, text, x2, ZA(unter));
                x2 += ZE(ziel, klein) + 2;
                g.DrawString(kopiert ? "\uE73E" : "\uE8C8", symbol, text, x2, ZA(symbol) + 1);
                if (_a.Titel.Length == 0) x = _werbeFlaeche.Right + 10;
            }
        }

        // Without a title there are no chips to draw, only the promotion and the end time.
        if (_a.Titel.Length == 0)
        {
            if (_a.Rechts.Length > 0) Ende(g, Width - 10 - rechts, symbol, klein, text);
            return;
        }

        //  Chips hinter dem Titel: so viele wie passen, der Rest als "+N", der rechte Block bleibt frei
        var rahmen = (_werbeFlaeche.IsEmpty ? Width - 10 : _werbeFlaeche.Left - 12) - rechts - 8;
        for (var i = 0; i < _a.Chips.Length; i++)
        {
            var c = _a.Chips[i];
            float bw = ZE(c.Text, klein) + 12;
            // A chip is drawn only if a "+N" button for the chips after it would still fit. For
            // example, with 5 chips at i = 2, rest is 2, so "+2" plus 18 px is reserved.
            int rest = _a.Chips.Length - i - 1;                       // so viele stünden nach diesem Chip noch aus
            float platz = rest <= 0 ? 0 : ZE("+" + rest, klein) + 18; // Platz für den Rest-Knopf
            if (x + bw + platz > rahmen)
            {
                // The count includes the chip that did not fit. If even this button does not fit,
                // the remaining chips are silently dropped.
                var weiter = "+" + (_a.Chips.Length - i);
                float pw = ZE(weiter, klein) + 12;
                if (x + pw <= rahmen)
                {
                    Kaestchen(g, weiter, x, pw, hoch, klein, text);
                    x += pw + 6;
                }
                break;
            }

            Kaestchen(g, c.Text, x, bw, hoch, klein, c.Gilt ? text : muted);
            x += bw + 6;
        }

        // Without a promotion box the time is right-aligned; otherwise it follows the last chip.
        if (_a.Rechts.Length > 0) Ende(g, _werbeFlaeche.IsEmpty ? Width - 10 - rechts : x + 4, symbol, klein, text);
    }

    //  Werbefläche im Client-Koordinaten, leer wo keine gezeichnet wird
    private Rectangle _werbeFlaeche = Rectangle.Empty;
    /// <summary>
    /// A UTC deadline; while it lies in the future, OnPaint shows the copied label instead of the
    /// link.
    /// </summary>
    private DateTime _kopiertBis = DateTime.MinValue;
    //  Setzt die Anzeige nach dem Kopieren zurück
    private readonly System.Windows.Forms.Timer _zurueck = new() { Interval = 2600 };

    /// <summary>
    /// Centers the text vertically the same way as ZA in OnPaint, so the clock icon and the time
    /// line up with the other elements.
    /// </summary>
    private void Ende(Graphics g, float x, Font symbol, Font klein, Brush text)
    {
        float S(Font f) => (Height - g.MeasureString("Ag", f).Height) / 2f;
        g.DrawString(Uhr, symbol, text, x, S(symbol) + 1);
        g.DrawString(_a.Rechts, klein, text, x + g.MeasureString(Uhr, symbol).Width + 4, S(klein));
    }

    private void Kaestchen(Graphics g, string s, float x, float w, int hoch, Font f, Brush schrift)
    {
        // The text starts 6 px in, matching the 12 px padding the caller adds to the width.
        var r = new Rectangle((int)x, (Height - hoch) / 2, (int)Math.Ceiling(w), hoch - 1);
        using var kante = Th.Round(r, 4);
        using var pinsel = new SolidBrush(Th.Card);
        using var rand = new Pen(Th.BonusLinie);
        g.FillPath(pinsel, kante);
        g.DrawPath(rand, kante);
        g.DrawString(s, f, schrift, x + 6, r.Y + (r.Height - g.MeasureString(s, f).Height) / 2f + 0.5f);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        Cursor = _werbeFlaeche.Contains(e.Location) ? Cursors.Hand : Cursors.Default;
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        if (e.Button != MouseButtons.Left || _a.Werben is not { } w || !_werbeFlaeche.Contains(e.Location))
            return;
        // If the clipboard throws, the copied state is not shown.
        try { Clipboard.SetText(w.Link); } catch { return; }
        // The timer interval of 2600 ms is longer than this 2500 ms window, so the repaint on Tick
        // already sees the window expired and restores the normal label. Restarting the timer lets
        // a second click extend the window.
        _kopiertBis = DateTime.UtcNow.AddMilliseconds(2500);
        _zurueck.Stop(); _zurueck.Start();
        Invalidate();
    }

    //  Zeigt eine Minute lang "Link kopiert" an.
    internal void KopiertZeigen() => _kopiertBis = DateTime.UtcNow.AddMinutes(1);

    protected override void Dispose(bool disposing)
    {
        // The band owns the tooltip and the timer, so it disposes them itself.
        if (disposing) { _tipp.Dispose(); _zurueck.Dispose(); }
        base.Dispose(disposing);
    }

    public readonly record struct Chip(string Text, bool Gilt);

    //  Werbung für Freunde werben: der volle Link zum Kopieren, die gekürzte
    //  Anzeige und das Ende der Aktion.
    public sealed record Werbung(string Link, string Anzeige, string Bis);

    public sealed record Anzeige(bool Sichtbar, string Titel, Chip[] Chips, string Rechts, string Tipp, Werbung? Werben = null)
    {
        public static readonly Anzeige Leer = new(false, "", [], "", "");
        /// <summary>
        /// Chips are compared element by element because arrays in records compare by reference.
        /// Werben uses the value equality of the record.
        /// </summary>
        public bool WieBei(Anzeige a) => a is not null && a.Sichtbar == Sichtbar && a.Titel == Titel && a.Rechts == Rechts && a.Tipp == Tipp && a.Chips.SequenceEqual(Chips) && a.Werben == Werben;
    }
}
