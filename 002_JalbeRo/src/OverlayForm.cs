using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace JalbeRo;

// Das Funk-Overlay ueber OMSI: eine Statuszeile und die beiden Schalter "Offener Funk" und
// "Livekarte". Ein Klick auf einen Schalter geht als Ereignis an das Hauptfenster, das
// umschaltet und den neuen Zustand zurueckmeldet - das Overlay selbst schaltet nichts.
public sealed class OverlayForm : Form
{
    /// <summary>Eine Zeile der Fahrtenliste: wann gefahren, und welche Linie oder welcher Grund.</summary>
    public readonly record struct Fahrt(string Wann, string Linie);

    /// <summary>Klick auf den Schalter "Offener Funk" - nur wenn er bedienbar ist.</summary>
    public event Action? OnNahfunk;
    /// <summary>Klick auf den Schalter "Livekarte".</summary>
    public event Action? OnLivekarte;

    const int Breite = 300, KopfH = 30, StatusH = 26, SchalterH = 30, Rand = 10;
    private readonly Font _kopf = Th.Semi(10f), _text = Th.UI(9f), _pille = Th.Semi(8f);
    private string _status = "";
    private bool _einzel, _nahfunk, _amLs, _karte;

    // Die Schalterflaechen stehen fest, damit Klicks auch vor dem ersten Zeichnen treffen
    private static readonly Rectangle RNahfunk = new(Rand, KopfH + StatusH, Breite - 2 * Rand, SchalterH);
    private static readonly Rectangle RKarte = new(Rand, KopfH + StatusH + SchalterH, Breite - 2 * Rand, SchalterH);

    public OverlayForm()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        FormBorderStyle = FormBorderStyle.None;
        TopMost = true;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        BackColor = Th.Card;
        Size = new Size(Breite, KopfH + StatusH + 2 * SchalterH + Rand);
    }

    protected override bool ShowWithoutActivation => true;
    protected override CreateParams CreateParams
    {
        // Wie das IBIS-Fenster: OMSI behaelt den Fokus, kein Eintrag im Taskwechsler
        get { var p = base.CreateParams; p.ExStyle |= 0x08000000 /*NOACTIVATE*/ | 0x00000080 /*TOOLWINDOW*/; return p; }
    }

    public void SetStatus(string text) { _status = text ?? ""; Invalidate(); }
    public void SetEinzelspieler(bool an) { _einzel = an; Invalidate(); }
    public void SetNahfunkState(bool an) { _nahfunk = an; Invalidate(); }
    public void SetAmLeitstellenplatz(bool an) { _amLs = an; Invalidate(); }
    public void SetLivekarteState(bool an) { _karte = an; Invalidate(); }

    /// <summary>Warum der offene Funk gerade nicht zu schalten ist - leer, wenn er es ist.
    /// Im Singleplayer gibt es niemanden zum Funken, am Leitstellenplatz geht der Funk an die Leitstelle.</summary>
    internal static string NahfunkGesperrt(bool einzel, bool amLs) =>
        einzel ? Loc.T("Singleplayer – kein offener Funk")
        : amLs ? Loc.T("Leitstellendienst – Bedienung in der Weboberfläche") : "";

    /// <summary>Was die Pille des offenen Funks zeigt: gesperrt steht sie immer auf AUS.</summary>
    internal static bool NahfunkAnzeige(bool einzel, bool amLs, bool an) => an && NahfunkGesperrt(einzel, amLs).Length == 0;

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        g.Clear(Th.Card);
        using (var rand = new Pen(Th.Line)) g.DrawRectangle(rand, 0, 0, Width - 1, Height - 1);
        TextRenderer.DrawText(g, Loc.T("Funk").ToUpperInvariant(), _kopf, new Point(Rand, 7), Th.Accent, TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, Loc.T("F6 = Overlay ein/aus"), _text,
            new Rectangle(0, 8, Width - Rand, KopfH - 8), Th.Muted, TextFormatFlags.NoPadding | TextFormatFlags.Right);
        using (var linie = new Pen(Th.Line)) g.DrawLine(linie, Rand, KopfH - 2, Width - Rand, KopfH - 2);
        TextRenderer.DrawText(g, _status, _text, new Rectangle(Rand, KopfH + 4, Width - 2 * Rand, StatusH - 4),
            Th.Text, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis);

        bool gesperrt = NahfunkGesperrt(_einzel, _amLs).Length > 0;
        Schalter(g, RNahfunk, Loc.T("Offener Funk"), NahfunkAnzeige(_einzel, _amLs, _nahfunk), gesperrt);
        Schalter(g, RKarte, Loc.T("Livekarte"), _karte, false);
    }

    void Schalter(Graphics g, Rectangle r, string name, bool an, bool gesperrt)
    {
        int mitte = r.Y + r.Height / 2;
        TextRenderer.DrawText(g, name, _text, new Point(r.X, mitte - _text.Height / 2),
            gesperrt ? Th.GesperrtText : Th.Text, TextFormatFlags.NoPadding);
        var pille = new Rectangle(r.Right - 52, mitte - 10, 52, 20);
        Th.Fill(g, pille, 10, gesperrt ? Th.Input : an ? Th.Accent : Th.Input, gesperrt ? Th.Line : an ? Th.AccentHot : Th.Line);
        TextRenderer.DrawText(g, Loc.T(an ? "AN" : "AUS"), _pille, pille,
            gesperrt ? Th.GesperrtText : an ? Color.White : Th.Muted,
            TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        Klick(e.Location);
        base.OnMouseDown(e);
    }

    // Ein gesperrter Schalter nennt nur seinen Grund in der Statuszeile
    void Klick(Point p)
    {
        if (RNahfunk.Contains(p))
        {
            string grund = NahfunkGesperrt(_einzel, _amLs);
            if (grund.Length > 0) SetStatus(grund);
            else OnNahfunk?.Invoke();
        }
        else if (RKarte.Contains(p)) OnLivekarte?.Invoke();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _kopf.Dispose(); _text.Dispose(); _pille.Dispose(); }
        base.Dispose(disposing);
    }

    /// <summary>Selbsttest: das Overlay in drei Lagen untereinander als Bild ablegen -
    /// verbunden mit offenem Funk, im Singleplayer und am Leitstellenplatz.</summary>
    public static void Probe(string datei)
    {
        var lagen = new (string status, bool einzel, bool amLs)[]
        {
            (Loc.T("Offener Funk an"), false, false),
            (Loc.T("Singleplayer läuft – die Fahrtenmappe schreibt mit."), true, false),
            (Loc.T("Leitstelle"), false, true),
        };
        using var f = new OverlayForm();
        using var bild = new Bitmap(f.Width, f.Height * lagen.Length);
        using (var g = Graphics.FromImage(bild))
            for (int i = 0; i < lagen.Length; i++)
            {
                f.SetStatus(lagen[i].status);
                f.SetEinzelspieler(lagen[i].einzel);
                f.SetAmLeitstellenplatz(lagen[i].amLs);
                f.SetNahfunkState(true);
                f.SetLivekarteState(i == 0);
                using var lage = new Bitmap(f.Width, f.Height);
                f.DrawToBitmap(lage, new Rectangle(0, 0, f.Width, f.Height));
                g.DrawImage(lage, 0, i * f.Height);
            }
        bild.Save(datei, ImageFormat.Png);
        Console.WriteLine($"Bild geschrieben: {datei} ({bild.Width}x{bild.Height})");
    }

    /// <summary>Selbsttest der Funkschalter: was sie zeigen und welcher Klick durchgeht.
    /// Gibt 0 zurueck, wenn alle Faelle stimmen, sonst 1.</summary>
    public static int SchalterProbe()
    {
        Console.WriteLine("Funkschalter im Overlay - Selbsttest");
        int schlecht = 0;
        void Pruefe(bool ok, string was)
        {
            if (!ok) schlecht++;
            Console.WriteLine($"  {(ok ? "ok    " : "FEHLER")}  {was}");
        }

        using var f = new OverlayForm();
        int nahfunk = 0, karte = 0;
        f.OnNahfunk += () => nahfunk++;
        f.OnLivekarte += () => karte++;
        var mitteN = new Point(RNahfunk.X + RNahfunk.Width / 2, RNahfunk.Y + RNahfunk.Height / 2);
        var mitteK = new Point(RKarte.X + RKarte.Width / 2, RKarte.Y + RKarte.Height / 2);

        Pruefe(NahfunkAnzeige(false, false, true), "verbunden: offener Funk an zeigt AN");
        Pruefe(!NahfunkAnzeige(false, false, false), "verbunden: offener Funk aus zeigt AUS");
        Pruefe(!NahfunkAnzeige(true, false, true), "Singleplayer: zeigt AUS, auch wenn er gemeldet an ist");
        Pruefe(!NahfunkAnzeige(false, true, true), "Leitstellenplatz: zeigt AUS, auch wenn er gemeldet an ist");

        f.Klick(mitteN);
        Pruefe(nahfunk == 1, "Klick auf den offenen Funk geht ans Hauptfenster");
        f.SetEinzelspieler(true);
        f.Klick(mitteN);
        Pruefe(nahfunk == 1 && f._status == Loc.T("Singleplayer – kein offener Funk"),
               "Singleplayer: Klick schaltet nicht und nennt den Grund");
        f.SetEinzelspieler(false);
        f.SetAmLeitstellenplatz(true);
        f.Klick(mitteN);
        Pruefe(nahfunk == 1 && f._status == Loc.T("Leitstellendienst – Bedienung in der Weboberfläche"),
               "Leitstellenplatz: Klick schaltet nicht und nennt den Grund");
        f.Klick(mitteK);
        Pruefe(karte == 1, "die Livekarte bleibt auch am Leitstellenplatz schaltbar");
        f.SetAmLeitstellenplatz(false);
        f.Klick(mitteN);
        Pruefe(nahfunk == 2, "vom Leitstellenplatz zurueck: wieder schaltbar");
        f.Klick(new Point(RKarte.X + 4, 4));
        Pruefe(nahfunk == 2 && karte == 1, "Klick in den Kopf schaltet nichts");

        Console.WriteLine(schlecht == 0 ? "Bestanden." : $"DURCHGEFALLEN: {schlecht} Faelle.");
        return schlecht == 0 ? 0 : 1;
    }
}
