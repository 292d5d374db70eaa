/*
 * Draws one custom-painted row of a friend list: an online dot, the player's name in bold, a
 * status line below it, and an optional button on the right. The static helpers IstOnline and
 * StatusSatz turn a backend status string into an online flag and a localized sentence that a
 * caller can use as Zustand. The Knopf property recomputes the button rectangle from its text on
 * every use. Painting, hover tracking and click hit-testing all go through it, so they always
 * agree. A left click inside that rectangle raises Gedrueckt.
 */
using System.Drawing;
using System.Drawing.Text;

namespace JalbeRo;

/// <summary>
/// Eine Zeile der Freundesliste: Punkt für online, Name, darunter der Zustand, rechts der Knopf
/// (Beitreten, Annehmen, Einladen). Ein Druck auf den Knopf meldet Gedrueckt.
/// </summary>
public class FreundZeile : Control
{
    /// <summary>
    /// Rolle chooses how the dot and the button are coloured. It does not choose the button's text.
    /// </summary>
    public enum Art { Einladung, AnfrageRein, AnfrageRaus, Freund, ImRaum, Offline }

    public const int Hoehe = 58;

    public string Spieler = "";
    public Art Rolle = Art.Freund;
    public string Zustand = "";
    /// <summary>Leer: kein Knopf.</summary>
    public string Knopftext = "";
    /// <summary>Der Status vom Backend ("multi", "single", "launcher", leer oder "offline").</summary>
    public string Status = "";

    public event Action? Gedrueckt;

    private bool _drueber;

    public FreundZeile()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
        Height = Hoehe;
        BackColor = Th.Card;
    }

    /// <summary>
    /// Width is set here because the button's position depends on it.
    /// </summary>
    public FreundZeile(string spieler, Art rolle, string zustand, string knopftext, string status, int breite) : this()
    {
        Spieler = spieler; Rolle = rolle; Zustand = zustand; Knopftext = knopftext; Status = status;
        Width = breite;
    }

    /// <summary>Wer in einem Raum ist, ist online; sonst jeder Status außer leer und "offline".</summary>
    public static bool IstOnline(string status, bool imRaum)
        => imRaum || ((status ?? "").Trim().Length > 0
                      && !string.Equals(status!.Trim(), "offline", StringComparison.OrdinalIgnoreCase));

    /// <summary>Der Satz unter dem Namen: wo der Freund gerade ist, mit Karte, wenn er eine fährt.</summary>
    public static string StatusSatz(string status, bool imRaum, string karte)
    {
        // Example: status "multi" outside a room with map "X" returns the localized "im
        // Multiplayer · X". Any status that is not empty, not "offline" and not recognized falls
        // back to "im Spiel".
        if (!IstOnline(status, imRaum)) return Loc.T("offline");
        string was = imRaum ? Loc.T("fährt in einem privaten Raum")
            : (status ?? "").Trim().ToLowerInvariant() switch
            {
                "multi" => Loc.T("im Multiplayer"),
                "single" => Loc.T("im Singleplayer"),
                "launcher" => Loc.T("im Launcher"),
                _ => Loc.T("im Spiel"),
            };
        return (karte ?? "").Length > 0 ? was + " · " + karte : was;
    }

    private Rectangle Knopf
    {
        get
        {
            // Rectangle.Empty contains no point, so with no text, clicks and hovers never hit a
            // button and none is drawn.
            if (Knopftext.Length == 0) return Rectangle.Empty;
            int breit = TextRenderer.MeasureText(Knopftext, Font).Width + 20;
            // Example: text 60 wide gives breit=80, so the button sits at x=Width-90 and
            // y=(58-28)/2=15, with a height of 28.
            return new Rectangle(Width - breit - 10, (Height - 28) / 2, breit, 28);
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.TextRenderingHint = TextRenderingHint.ClearTypeGridFit;
        g.Clear(BackColor);
        // Invitations and requests always show the green dot, whatever Status holds.
        bool online = Rolle is Art.Einladung or Art.AnfrageRein or Art.AnfrageRaus
            || IstOnline(Status, Rolle == Art.ImRaum);
        using (SolidBrush punkt = new(online ? Th.Adult : Th.Muted))
            g.FillEllipse(punkt, 12, Height / 2 - 14, 8, 8);
        var knopf = Knopf;
        // The name and the status line stop 38 pixels before the button, or before the right edge
        // if there is no button. The text starts at x=28.
        int rest = (knopf.IsEmpty ? Width : knopf.Left) - 30 - 8;
        // The bold name font is created on every paint and disposed right away.
        using (Font name = new(Font.FontFamily, Font.Size + 0.75f, FontStyle.Bold))
            TextRenderer.DrawText(g, Spieler, name, new Rectangle(28, 8, rest, 22), Th.Text,
                TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
        TextRenderer.DrawText(g, Zustand, Font, new Rectangle(28, 32, rest, 18),
            Rolle == Art.Einladung ? Th.Accent : Th.Muted, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);
        if (!knopf.IsEmpty)
        {
            // Invitations, incoming requests and room rows get a filled accent button with white
            // text. The others get an input-coloured button with a line border.
            bool haupt = Rolle is Art.Einladung or Art.AnfrageRein or Art.ImRaum;
            Color flaeche = haupt ? (_drueber ? Th.AccentHot : Th.Accent) : _drueber ? Th.Hover : Th.Input;
            Th.Fill(g, knopf, 6, flaeche, haupt ? flaeche : Th.Line);
            TextRenderer.DrawText(g, Knopftext, Font, knopf, haupt ? Color.White : Th.Text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        // A divider along the bottom edge, inset 12 pixels on each side.
        using (Pen linie = new(Th.Line))
            g.DrawLine(linie, 12, Height - 1, Width - 12, Height - 1);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        bool drueber = Knopf.Contains(e.Location);
        // The row repaints only when the hover state changes, not on every mouse move.
        if (drueber != _drueber) { _drueber = drueber; Cursor = drueber ? Cursors.Hand : Cursors.Default; Invalidate(); }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        // The row also repaints on leave, because no further move will reset the hover highlight.
        _drueber = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        // Only a left click on the button counts; a right click opens the row's context menu.
        if (e.Button == MouseButtons.Left && Knopf.Contains(e.Location)) Gedrueckt?.Invoke();
        base.OnMouseClick(e);
    }
}
