using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace JalbeRo;

// Das Funk-Overlay ueber OMSI: eine Statuszeile, die Schalter "Offener Funk", "Livekarte" und
// "Stumm", darunter Anruf, Spieler online, Leitstelle, Quittung und Postfach; ganz unten "Profil",
// das statt des Funks das eigene Profil mit den letzten Fahrten zeigt, bis "Zurueck". Ein Klick geht
// als Ereignis an das Hauptfenster, das den Funk schaltet und den neuen Zustand zurueckmeldet - das
// Overlay selbst schaltet nichts.
public sealed class OverlayForm : Form
{
    /// <summary>Eine Zeile der Fahrtenliste: wann gefahren, und welche Linie oder welcher Grund.</summary>
    public readonly record struct Fahrt(string Wann, string Linie);
    /// <summary>Die Kennzahlen des eigenen Profils, wie Backend.ProfilAsync sie liefert (XpStufeBis: ab da die naechste Stufe).</summary>
    public readonly record struct Profil(long Xp, long Stufe, long Fahrten, long Meter, long Puenktlich, long Sekunden, long XpStufeBis);

    /// <summary>Klick auf den Schalter "Offener Funk" - nur wenn er bedienbar ist.</summary>
    public event Action? OnNahfunk;
    /// <summary>Klick auf den Schalter "Livekarte".</summary>
    public event Action? OnLivekarte;
    /// <summary>Klick auf "Stumm", "Annehmen", "Ablehnen" und "Auflegen".</summary>
    public event Action? OnStumm, OnAnnehmen, OnAblehnen, OnAuflegen;
    /// <summary>Den ausgewaehlten Spieler anfunken.</summary>
    public event Action<string>? OnAnrufen;
    /// <summary>Die Leitstelle rufen: Sprechwunsch (false) oder Unfall (true).</summary>
    public event Action<bool>? OnLeitstelle;
    /// <summary>Die laufende Meldung quittieren: verstanden (true) oder Rueckfrage (false).</summary>
    public event Action<bool>? OnQuittung;
    /// <summary>Klick auf "Profil": das Hauptfenster holt das Profil und gibt es mit SetProfil herein.</summary>
    public event Action? OnProfil;

    const int Breite = 300, KopfH = 30, StatusH = 42, SchalterH = 30, Rand = 10, KnopfH = 28, ZeileH = 20;
    const int SpielerZeilen = 4, PostZeilen = 6, PostZeileH = 16;
    const int RufY = KopfH + StatusH + 3 * SchalterH + 4, SpielerY = RufY + 22 + KnopfH + 6,
        LsY = SpielerY + ZeileH * (SpielerZeilen + 1) + 4, QuY = LsY + 22 + KnopfH + 6, PostY = QuY + ZeileH + 2 * PostZeileH + KnopfH + 8;
    private readonly Font _kopf = Th.Semi(10f), _text = Th.UI(9f), _pille = Th.Semi(8f), _klein = Th.UI(8f);
    private string _status = "";
    // um so viel schiebt eine Statuszeile von mehr als zwei Zeilen alles darunter nach unten
    private int _mehr;
    private bool _profilOffen;
    private Profil? _profil;
    private Fahrt[] _fahrten = Array.Empty<Fahrt>();
    private bool _einzel, _nahfunk, _amLs, _karte;
    // der Funk, wie ihn das Hauptfenster zuletzt gemeldet hat
    private string _ruf = "idle", _rolle = "", _anderer = "", _lsVon = "", _quittung = "", _auswahl = "";
    private bool _stumm, _unfall, _lsBesetzt = true;
    private FunkClient.Nachricht[] _post = Array.Empty<FunkClient.Nachricht>();
    private string[] _spieler = Array.Empty<string>();
    private ICollection<string> _sprecher = Array.Empty<string>();

    // Die Schalterflaechen stehen fest, damit Klicks auch vor dem ersten Zeichnen treffen
    private static readonly Rectangle RNahfunk = new(Rand, KopfH + StatusH, Breite - 2 * Rand, SchalterH);
    private static readonly Rectangle RKarte = new(Rand, KopfH + StatusH + SchalterH, Breite - 2 * Rand, SchalterH);
    private static readonly Rectangle RStumm = new(Rand, KopfH + StatusH + 2 * SchalterH, Breite - 2 * Rand, SchalterH);
    internal static readonly Rectangle RRuf = Zeile(RufY, 22), RRufKnopf = Zeile(RufY + 22, KnopfH),
        RSpieler = Zeile(SpielerY + ZeileH, ZeileH * SpielerZeilen), RLs = Zeile(LsY, 22), RLsKnopf = Zeile(LsY + 22, KnopfH),
        RQuittung = Zeile(QuY + ZeileH, 2 * PostZeileH), RQuKnopf = Zeile(QuY + ZeileH + 2 * PostZeileH + 2, KnopfH),
        RProfil = Zeile(PostY + ZeileH + PostZeilen * PostZeileH + 4, KnopfH);
    // Text unter der Statuszeile folgt deren Zuwachs (TextRenderer laesst die Verschiebung sonst liegen)
    const TextFormatFlags Versetzt = TextFormatFlags.NoPadding | TextFormatFlags.PreserveGraphicsTranslateTransform;

    static Rectangle Zeile(int y, int h) => new(Rand, y, Breite - 2 * Rand, h);
    /// <summary>Die linke oder rechte Haelfte einer Knopfzeile.</summary>
    internal static Rectangle Halb(Rectangle r, bool rechts) => new(rechts ? r.X + r.Width / 2 + 3 : r.X, r.Y, r.Width / 2 - 3, r.Height);

    public OverlayForm()
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        FormBorderStyle = FormBorderStyle.None;
        TopMost = true;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        BackColor = Th.Card;
        Size = new Size(Breite, RProfil.Bottom + Rand);
    }

    protected override bool ShowWithoutActivation => true;
    protected override CreateParams CreateParams
    {
        // Wie das IBIS-Fenster: OMSI behaelt den Fokus, kein Eintrag im Taskwechsler
        get { var p = base.CreateParams; p.ExStyle |= 0x08000000 /*NOACTIVATE*/ | 0x00000080 /*TOOLWINDOW*/; return p; }
    }

    /// <summary>Die Statuszeile hat Platz fuer zwei Zeilen; ein laengerer Satz steht ganz da und schiebt alles darunter nach unten.</summary>
    public void SetStatus(string text)
    {
        _status = text ?? "";
        _mehr = Math.Max(0, TextRenderer.MeasureText(_status, _text, new Size(Breite - 2 * Rand, 0),
            TextFormatFlags.NoPadding | TextFormatFlags.WordBreak).Height + 8 - StatusH);
        Size = new Size(Breite, RProfil.Bottom + Rand + _mehr);
        Invalidate();
    }
    internal string Status => _status;
    internal Fahrt[] Fahrten => _fahrten;
    public void SetEinzelspieler(bool an) { _einzel = an; Invalidate(); }
    public void SetNahfunkState(bool an) { _nahfunk = an; Invalidate(); }
    public void SetAmLeitstellenplatz(bool an) { _amLs = an; Invalidate(); }
    public void SetLivekarteState(bool an) { _karte = an; Invalidate(); }

    /// <summary>Den Stand des Funks uebernehmen; endet ein Gespraech, steht "Funkspruch beendet" in der Statuszeile.</summary>
    public void SetFunk(FunkClient f)
    {
        // ein neuer Stand des Anrufs loest die letzte Meldung ab
        if ((f.State, f.Role, f.Other, f.LsCallFrom) != (_ruf, _rolle, _anderer, _lsVon))
            SetStatus(_ruf != "idle" && f.State == "idle" ? Loc.T("Funkspruch beendet") : "");
        (_ruf, _rolle, _anderer, _lsVon, _unfall) = (f.State, f.Role, f.Other, f.LsCallFrom, f.CallUnfall);
        (_stumm, _lsBesetzt, _quittung) = (f.SelfMuted, f.LeitstelleBesetzt, f.QuittungAnzeige);
        _post = f.Postfach.ToArray();
        Invalidate();
    }

    /// <summary>Die Spieler online zum Anfunken; wer gerade spricht, steht hervorgehoben.</summary>
    public void SetSpieler(IEnumerable<string> namen, ICollection<string> sprecher)
    {
        var neu = namen.ToArray();
        if (neu.SequenceEqual(_spieler) && sprecher.SequenceEqual(_sprecher)) return;
        (_spieler, _sprecher) = (neu, sprecher);
        Invalidate();
    }

    /// <summary>Ein Ruf an mich - von einem Spieler oder von der Leitstelle.</summary>
    bool Klingelt => (_ruf == "ringing" && _rolle == "callee") || (_ruf == "idle" && _lsVon.Length > 0);

    /// <summary>Das eigene Profil fuer die Profilansicht und seine letzten Fahrten (zehn stehen da);
    /// ohne gebuchtes Profil (null) bleiben die Kennzahlen leer.</summary>
    public void SetProfil(Profil? p, IEnumerable<Fahrt> letzte)
    {
        (_profil, _fahrten) = (p, letzte.Take(10).ToArray());
        Invalidate();
    }

    /// <summary>Die Kennzahlen der Profilansicht, Name und Wert; mit Profil zuletzt die XP bis zur naechsten Stufe.</summary>
    internal (string Name, string Wert)[] ProfilZahlen()
    {
        if (_profil is not { } p)
            return new[] { "Touren", "Kilometer", "Fahrzeit", "Pünktlichkeit" }.Select(n => (Loc.T(n), "–")).ToArray();
        var (xp, stufe, fahrten, meter, puenktlich, sekunden, bis) = p;
        return new[]
        {
            (Loc.T("Touren"), fahrten.ToString("N0")),
            (Loc.T("Kilometer"), (meter / 1000.0).ToString("N1")),
            (Loc.T("Fahrzeit"), $"{sekunden / 3600}:{sekunden / 60 % 60:00} h"),
            (Loc.T("Pünktlichkeit"), fahrten > 0 ? puenktlich * 100 / fahrten + " %" : "–"),
            (string.Format(Loc.T("XP bis {0}"), Loc.T("Stufe") + " " + (stufe + 1)), bis > 0 ? Math.Max(0, bis - xp).ToString("N0") : "–"),
        };
    }

    /// <summary>Was im Funk gerade laeuft, in einer Zeile.</summary>
    internal string RufText() =>
        _ruf == "idle" ? (_lsVon.Length > 0 ? string.Format(Loc.T("{0} funkt dich an"), _lsVon) : Loc.T("Bereit"))
        : _ruf == "ringing" && _rolle == "callee" ? string.Format(Loc.T("{0} funkt dich an"), _anderer)
        : _ruf == "ringing" && string.Equals(_anderer, "Leitstelle", StringComparison.OrdinalIgnoreCase)
            ? Loc.T(_unfall ? "Unfall gemeldet — Leitstelle informiert" : "Sprechwunsch gesendet — warte auf Leitstelle")
        : _ruf == "ringing" ? string.Format(Loc.T("Rufe {0} …"), _anderer)
        : string.Format(Loc.T("Funk mit {0}"), _anderer);

    /// <summary>Die Knoepfe unter der Rufzeile: links und rechts ("" = keiner).</summary>
    internal (string links, string rechts) RufKnoepfe() =>
        Klingelt ? ("Annehmen", "Ablehnen") : _ruf != "idle" ? ("Auflegen", "") : ("Spieler anfunken", "");

    /// <summary>Die letzten Leitstellennachrichten, neueste zuerst, mit ihrer Quittung.</summary>
    internal List<string> PostfachZeilen()
    {
        var zeilen = new List<string>();
        int nr = 0;
        foreach (var n in _post.Reverse().Take(3))
        {
            zeilen.Add(string.Format(Loc.T("Nachricht {0}"), ++nr) + " · " + n.Zeit.ToString("HH:mm") + " · " + Loc.T(n.Von));
            zeilen.Add(Loc.Satz(n.Text));
            if (n.Quittung.Length > 0)
                zeilen.Add(Loc.T(n.Quittung == "ok" ? "Verstanden - Nachricht bestätigt." : "Nicht verstanden - Rückfrage gestellt."));
        }
        if (zeilen.Count == 0) zeilen.Add(Loc.T("(keine Nachrichten)"));
        return zeilen;
    }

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
        TextRenderer.DrawText(g, _status, _text, new Rectangle(Rand, KopfH + 4, Width - 2 * Rand, StatusH - 4 + _mehr),
            Th.Text, TextFormatFlags.NoPadding | TextFormatFlags.WordBreak);
        g.TranslateTransform(0, _mehr);
        if (_profilOffen) { ProfilZeichnen(g); return; }

        bool gesperrt = NahfunkGesperrt(_einzel, _amLs).Length > 0;
        Schalter(g, RNahfunk, Loc.T("Offener Funk"), NahfunkAnzeige(_einzel, _amLs, _nahfunk), gesperrt);
        Schalter(g, RKarte, Loc.T("Livekarte"), _karte, false);
        Schalter(g, RStumm, Loc.T("Stumm"), _stumm, false);

        Zeichne(g, RufText(), _text, RRuf, Klingelt ? Th.Accent : Th.Text);
        var (links, rechts) = RufKnoepfe();
        Knopf(g, Halb(RRufKnopf, false), links, links == "Spieler anfunken" && _auswahl.Length == 0, Klingelt);
        if (rechts.Length > 0) Knopf(g, Halb(RRufKnopf, true), rechts, false, false);

        Zeichne(g, Loc.T("Spieler online"), _text, Zeile(SpielerY, ZeileH), Th.Muted);
        if (_spieler.Length == 0) Zeichne(g, Loc.T("(keine Mitspieler)"), _text, Zeile(RSpieler.Y, ZeileH), Th.GesperrtText);
        for (int i = 0; i < Math.Min(_spieler.Length, SpielerZeilen); i++)
        {
            var r = Zeile(RSpieler.Y + i * ZeileH, ZeileH);
            if (_spieler[i] == _auswahl) Th.Fill(g, r, 4, Th.Hover, Th.Hover);
            Zeichne(g, _spieler[i], _text, new Rectangle(r.X + 6, r.Y, r.Width - 6, r.Height),
                _sprecher.Contains(_spieler[i]) ? Th.Accent : Th.Text);
        }

        bool frei = _ruf == "idle";
        Zeichne(g, Loc.T("Leitstelle rufen"), _text, RLs, Th.Muted);
        var pille = new Rectangle(RLs.Right - 70, RLs.Y + 1, 70, 18);
        Th.Fill(g, pille, 9, _lsBesetzt ? Th.Accent : Th.Input, Th.Line);
        TextRenderer.DrawText(g, Loc.T(_lsBesetzt ? "Besetzt" : "Offline"), _pille, pille, _lsBesetzt ? Color.White : Th.Muted,
            Versetzt | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        Knopf(g, Halb(RLsKnopf, false), "Sprechwunsch", !frei, false);
        Knopf(g, Halb(RLsKnopf, true), "Unfall", !frei, false);

        Zeichne(g, Loc.T("Quittung an Leitstelle"), _text, Zeile(QuY, ZeileH), Th.Muted);
        TextRenderer.DrawText(g, _quittung, _klein, RQuittung, Th.Text, Versetzt | TextFormatFlags.WordBreak | TextFormatFlags.EndEllipsis);
        Knopf(g, Halb(RQuKnopf, false), "Verstanden", _quittung.Length == 0, _quittung.Length > 0);
        Knopf(g, Halb(RQuKnopf, true), "Nicht verstanden", _quittung.Length == 0, false);

        Zeichne(g, Loc.T("Postfach — letzte Leitstellennachrichten"), _text, Zeile(PostY, ZeileH), Th.Muted);
        var post = PostfachZeilen();
        for (int i = 0; i < Math.Min(post.Count, PostZeilen); i++)
            Zeichne(g, post[i], _klein, Zeile(PostY + ZeileH + i * PostZeileH, PostZeileH), Th.Text);
        Knopf(g, RProfil, "Profil", false, false);
    }

    /// <summary>Die Profilansicht an Stelle des Funks: Kennzahlen, XP bis zur naechsten Stufe, die letzten Fahrten.</summary>
    void ProfilZeichnen(Graphics g)
    {
        int y = KopfH + StatusH;
        Zeichne(g, Loc.T("Mein Profil"), _kopf, Zeile(y, 24), Th.Text);
        if (_profil is { } p)
            TextRenderer.DrawText(g, Loc.T("Stufe") + " " + p.Stufe, _text, Zeile(y, 24), Th.Accent, Versetzt | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        var zahlen = ProfilZahlen();
        for (int i = 0; i < Math.Min(zahlen.Length, 4); i++)
        {
            int x = Rand + i % 2 * (Breite / 2 - Rand), oben = y + 30 + i / 2 * 44, w = Breite / 2 - Rand;
            Zeichne(g, zahlen[i].Wert, _kopf, new Rectangle(x, oben, w, 22), Th.Text);
            Zeichne(g, zahlen[i].Name, _klein, new Rectangle(x, oben + 22, w, 16), Th.Muted);
        }
        if (zahlen.Length > 4)
        {
            Zeichne(g, zahlen[4].Name, _text, Zeile(y + 122, ZeileH), Th.Muted);
            TextRenderer.DrawText(g, zahlen[4].Wert, _text, Zeile(y + 122, ZeileH), Th.Text, Versetzt | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        }
        Zeichne(g, Loc.T("Letzte 10 Fahrten"), _text, Zeile(y + 152, ZeileH), Th.Muted);
        if (_fahrten.Length == 0) Zeichne(g, Loc.T("(noch keine gewertete Fahrt)"), _text, Zeile(y + 152 + ZeileH, ZeileH), Th.GesperrtText);
        for (int i = 0; i < _fahrten.Length; i++)
        {
            var r = Zeile(y + 152 + ZeileH + i * ZeileH, ZeileH);
            Zeichne(g, _fahrten[i].Wann, _text, new Rectangle(r.X, r.Y, 76, r.Height), Th.Muted);
            Zeichne(g, _fahrten[i].Linie, _text, new Rectangle(r.X + 80, r.Y, r.Width - 80, r.Height), Th.Text);
        }
        Knopf(g, RProfil, "Zurück", false, false);
    }

    void Zeichne(Graphics g, string text, Font schrift, Rectangle r, Color farbe) =>
        TextRenderer.DrawText(g, text, schrift, r, farbe, Versetzt | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

    /// <summary>Ein Knopf mit seinem deutschen Namen; betont steht er in der Akzentfarbe.</summary>
    void Knopf(Graphics g, Rectangle r, string name, bool gesperrt, bool betont)
    {
        Th.Fill(g, r, 6, betont ? Th.Accent : Th.Input, betont ? Th.AccentHot : Th.Line);
        TextRenderer.DrawText(g, Loc.T(name), _text, r, gesperrt ? Th.GesperrtText : betont ? Color.White : Th.Text,
            Versetzt | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
    }

    void Schalter(Graphics g, Rectangle r, string name, bool an, bool gesperrt)
    {
        int mitte = r.Y + r.Height / 2;
        TextRenderer.DrawText(g, name, _text, new Point(r.X, mitte - _text.Height / 2),
            gesperrt ? Th.GesperrtText : Th.Text, Versetzt);
        var pille = new Rectangle(r.Right - 52, mitte - 10, 52, 20);
        Th.Fill(g, pille, 10, gesperrt ? Th.Input : an ? Th.Accent : Th.Input, gesperrt ? Th.Line : an ? Th.AccentHot : Th.Line);
        TextRenderer.DrawText(g, Loc.T(an ? "AN" : "AUS"), _pille, pille,
            gesperrt ? Th.GesperrtText : an ? Color.White : Th.Muted,
            Versetzt | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // unter einer laengeren Statuszeile steht alles um ihren Zuwachs tiefer als seine feste Flaeche
        Klick(new Point(e.X, e.Y - _mehr));
        base.OnMouseDown(e);
    }

    // Ein gesperrter Schalter nennt nur seinen Grund in der Statuszeile; p steht im Raster der festen
    // Flaechen, und in der Profilansicht gilt nur ihr Knopf "Zurück"
    internal void Klick(Point p)
    {
        bool frei = _ruf == "idle", links = p.X < Breite / 2;
        if (RProfil.Contains(p))
        {
            _profilOffen = !_profilOffen;
            if (_profilOffen) OnProfil?.Invoke();
            Invalidate();
        }
        else if (_profilOffen) return;
        else if (RNahfunk.Contains(p))
        {
            string grund = NahfunkGesperrt(_einzel, _amLs);
            if (grund.Length > 0) SetStatus(grund);
            else OnNahfunk?.Invoke();
        }
        else if (RKarte.Contains(p)) OnLivekarte?.Invoke();
        else if (RStumm.Contains(p)) OnStumm?.Invoke();
        else if (RRufKnopf.Contains(p))
        {
            if (Klingelt) (links ? OnAnnehmen : OnAblehnen)?.Invoke();
            else if (!frei) { if (links) OnAuflegen?.Invoke(); }
            else if (links && _auswahl.Length > 0) OnAnrufen?.Invoke(_auswahl);
        }
        else if (RSpieler.Contains(p))
        {
            int i = (p.Y - RSpieler.Y) / ZeileH;
            if (i >= _spieler.Length) return;
            _auswahl = _spieler[i];
            SetStatus(string.Format(Loc.T("{0} ausgewählt"), _auswahl));
        }
        else if (RLsKnopf.Contains(p)) { if (frei) OnLeitstelle?.Invoke(!links); }
        else if (RQuKnopf.Contains(p)) { if (_quittung.Length > 0) OnQuittung?.Invoke(links); }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) { _kopf.Dispose(); _text.Dispose(); _pille.Dispose(); _klein.Dispose(); }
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
