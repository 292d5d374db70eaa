/*
 * Draws a borderless, always-on-top settings panel by hand and turns mouse input on it into
 * setting changes. OnPaint lays out every row from the top and also stores the hit rectangles for
 * buttons and slider tracks, so the mouse handlers can only hit anything after the first paint. A
 * mouse press either runs a button action or starts a drag on one of three sliders, tracked in
 * _zieht. Moves update the value and raise events, and the release writes the values through
 * Settings.Save. Rebinding the talk key runs through a 40 ms timer that polls a Funktaste.Lauscher
 * until it reports a key or Escape is pressed.
 */
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
namespace JalbeRo;

/// <summary>
/// Fenster »Einstellungen«: Sitzposition, Deckung der Kopfleiste,
/// Uhrzeit-Quelle, Namensschilder, Sprechtaste und Funklautstärke. Die
/// Änderungen wirken sofort, ohne Neustart. Im Design der Funkoberfläche.
/// </summary>
public sealed class OptionenForm : Form
{
    /// <summary>
    /// Panel width. Inner widths below are written as Width - 24, which is two Rand margins.
    /// </summary>
    private const int Breite = 240;
    private const int ZeileH = 46;     // Höhe einer Schieberegler-Zeile
    private const int KopfH = 30;
    private const int Rand = 12;
    private const int ZurueckH = 26;
    private const int IbisH = 26;
    private const int UhrH = 62;
    private const int SchildH  = 46;  // Namensschild-Schalter (Mitfahrer)
    private const int FunkH    = 46;  // Funktaste + Funklautstärke
    private const int LautH    = 46;

    private static readonly Color Akzent = System.Drawing.ColorTranslator.FromHtml("#ec3013");

    private Color _grund;
    private Color _tinte;
    private Color _blass;
    private Color _akzent700;
    private readonly Font _titel, _label, _wert;

    /// <summary>
    /// Clamped to −10…+10 only when set by dragging in SitzAus; the constructor stores whatever it
    /// is given.
    /// </summary>
    private int _sitzCm;          // −10…+10 (cm über / unter Normal)
    /// <summary>
    /// Dragging keeps it in 20…100 in steps of 5; the constructor value is stored as passed.
    /// </summary>
    private int _deckung;         // 20…100 (% der Kabine sichtbar)
    /// <summary>
    /// Holds only "host" or "eigen", because the constructor maps every other input to "eigen".
    /// </summary>
    private string _uhrQuelle;

    /// <summary>
    /// These rectangles are reassigned on every paint. Before the first paint they are
    /// Rectangle.Empty, so Contains and Nahe reject every point.
    /// </summary>
    private Rectangle _sitzBahn, _deckBahn, _zu;
    private Rectangle _zurueck, _ibis;
    private Rectangle _uhrEigen, _uhrHost;
    private Rectangle _schildEin, _schildAus;
    private Rectangle _funkTaste, _lautBahn;
    /// <summary>
    /// Volume and name-tag state are copied from static state once, when the form is constructed.
    /// </summary>
    private int _laut = Funkstrecke.Laut;
    private bool _schilder = Bridge.Namensschilder;
    /// <summary>
    /// True while the talk-key button waits for a new key; the button is then drawn filled and
    /// shows the prompt text.
    /// </summary>
    private bool _funkWartet;

    /// <summary>Fragt den Tasten-Lauscher alle 40 ms ab.</summary>
    private readonly System.Windows.Forms.Timer _horchen;
    private Funktaste.Lauscher? _lauscher;

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);
    /// <summary>
    /// −1 means no drag; 0, 1 and 2 select the seat, coverage and volume slider for OnMouseMove.
    /// </summary>
    private int _zieht = -1;
    /// <summary>
    /// Key of the element under the cursor. OnPaint compares it with fixed strings to pick the
    /// highlight colour.
    /// </summary>
    private string _hover = "";

    public event Action<float>? OnSitzhoehe;
    public event Action<int>? OnDeckung;
    public event Action? OnSchliessen;
    public event Action? OnIbis;
    public event Action<string>? OnUhrQuelle;

    /// <summary>Anzeige-Schalter, vom Hauptfenster gemerkt.</summary>
    public static bool OpenOmsi;

    public OptionenForm(bool dunkel, int sitzCm, int deckung, string uhrQuelle = "eigen")
    {
        _uhrQuelle = uhrQuelle == "host" ? "host" : "eigen";
        SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
        FormBorderStyle = FormBorderStyle.None;
        TopMost = true;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        _titel = Px(9f);
        _label = Px(9f);
        _wert = Px(10f);
        _sitzCm = sitzCm;
        _deckung = deckung;
        Palette(dunkel);
        // The fixed height of 400 holds every row: the volume row starts at 276, the reset button
        // at 326, and the IBIS button ends at 384.
        Size = new Size(Breite, 400);
        _horchen = new System.Windows.Forms.Timer { Interval = 40 };
        // The timer is only created here; FunkHorchen starts and stops it.
        _horchen.Tick += (_, _) => Horchen();
    }

    /// <summary>Pixelgenau wie die Funkoberfläche rechnen.</summary>
    private static Font Px(float px) => new(
        "Segoe UI", px * 72f / 96f, FontStyle.Bold, GraphicsUnit.Point);

    /// <summary>
    /// Public, so the theme can be switched on an open panel. Invalidate repaints it in the new
    /// colours.
    /// </summary>
    public void Palette(bool dunkel)
    {
        _grund     = dunkel ? System.Drawing.ColorTranslator.FromHtml("#1c1d20") : System.Drawing.ColorTranslator.FromHtml("#faf9f8");
        _tinte     = dunkel ? System.Drawing.ColorTranslator.FromHtml("#f1efee") : System.Drawing.ColorTranslator.FromHtml("#17181a");
        _blass     = dunkel ? System.Drawing.ColorTranslator.FromHtml("#a3a6ab") : System.Drawing.ColorTranslator.FromHtml("#6b6f76");
        _akzent700 = dunkel ? System.Drawing.ColorTranslator.FromHtml("#ff9783") : System.Drawing.ColorTranslator.FromHtml("#ae1800");
        BackColor = _grund;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        g.Clear(_grund);
        using (var rotPinsel = new SolidBrush(Akzent))
        {
            // Draws a 2 px frame as four filled strips along the edges.
            g.FillRectangle(rotPinsel, 0, 0, Width, 2);
            g.FillRectangle(rotPinsel, 0, Height - 2, Width, 2);
            g.FillRectangle(rotPinsel, 0, 0, 2, Height);
            g.FillRectangle(rotPinsel, Width - 2, 0, 2, Height);
        }
        // Titelzeile
        Gesperrt(g, Loc.T("Einstellungen").ToUpperInvariant(), _titel, _blass, Rand, 17, 1.4f);
        // The close box is a 20×20 square at the top right, with the cross drawn inside it 5 px
        // from each edge.
        _zu = new Rectangle(Width - Rand - 20, 7, 20, 20);
        var zuFarbe = _hover == "zu" ? Akzent : _tinte;
        using (var p = new SolidBrush(zuFarbe))
        {
            g.FillRectangle(p, _zu.X, _zu.Y, _zu.Width, 2);
            g.FillRectangle(p, _zu.X, _zu.Bottom - 2, _zu.Width, 2);
            g.FillRectangle(p, _zu.X, _zu.Y, 2, _zu.Height);
            g.FillRectangle(p, _zu.Right - 2, _zu.Y, 2, _zu.Height);
        }
        SvgPfad.Zeichne(g, "M5 5l14 14 M19 5L5 19",
            new RectangleF(_zu.X + 5, _zu.Y + 5, 10, 10), 3f, zuFarbe);

        if (OpenOmsi)
        {
            Gesperrt(g, Loc.T("Sitzposition").ToUpperInvariant(), _label, _blass, Rand, 39, 1.2f);
            _sitzBahn = Rectangle.Empty;
            TextRenderer.DrawText(g,
                Loc.T("Nur in openOMSI selbst: Esc › Optionen › Kamera › Seat height"),
                _label, new Rectangle(Rand, 50, Width - 24, 24), _akzent700,
                TextFormatFlags.NoPadding | TextFormatFlags.WordBreak);
        }
        else
        {
            // Example: _sitzCm = −4 shows "−4 cm" and puts the thumb at (−4+10)/20 = 0.3 of the
            // track. The centre mark shows where 0 lies.
            _sitzBahn = Zeile(g, KopfH, Loc.T("Sitzposition"),
                (_sitzCm > 0 ? "+" : _sitzCm < 0 ? "−" : "") + Math.Abs(_sitzCm) + " cm",
                (_sitzCm + 10) / 20.0, mitMitte: true);
        }
        // Maps 20…100 % to 0…1; for example, 60 % gives 0.5.
        _deckBahn = Zeile(g, KopfH + ZeileH, Loc.T("Deckung"), _deckung + " %", (_deckung - 20) / 80.0, false);

        // Schalter: eigene Uhr oder die des Hosts, Namensschilder
        // der Mitfahrer
        int uy = KopfH + ZeileH * 2;
        Gesperrt(g, Loc.T("Uhrzeit-Quelle").ToUpperInvariant(), _label, _blass, Rand, uy + 9, 1.2f);
        // With width 240, kb = 108. The right button takes Width − 24 − kb, so an odd inner width
        // leaves no gap.
        int kb = (Width - 24) / 2;
        _uhrEigen = new Rectangle(Rand, uy + 20, kb, 22);
        _uhrHost  = new Rectangle(Rand + kb, uy + 20, Width - 24 - kb, 22);
        QuellKnopf(g, _uhrEigen, Loc.T("Eigene"),
            _uhrQuelle != "host", _hover == "uhreigen");
        QuellKnopf(g, _uhrHost, Loc.T("Host"),
            _uhrQuelle == "host", _hover == "uhrhost");
        // The sync state picks both the text and the colour of the small dot: green when
        // synchronised, pale otherwise.
        string info = Atomuhr.Synchron
            ? Loc.T("Atomuhr") + " · " + Atomuhr.Jetzt.ToString("HH:mm:ss")
            : Loc.T("nicht abgeglichen - es gilt die Rechneruhr");
        using (var p = new SolidBrush(Atomuhr.Synchron
            ? Color.FromArgb(31, 138, 76) : _blass))
            g.FillRectangle(p, Rand, uy + 50, 5, 5);
        TextRenderer.DrawText(g, info, _label, new Point(Rand + 10, uy + 46),
            _blass, TextFormatFlags.NoPadding);

        int sy = uy + UhrH;
        Gesperrt(g, Loc.T("Namensschilder").ToUpperInvariant(), _label, _blass, Rand, sy + 9, 1.2f);
        int sb = (Width - 24) / 2;
        _schildEin = new Rectangle(Rand, sy + 20, sb, 22);
        _schildAus = new Rectangle(Rand + sb, sy + 20, Width - 24 - sb, 22);
        QuellKnopf(g, _schildEin, Loc.T("Ein"), _schilder, _hover == "schildein");
        QuellKnopf(g, _schildAus, Loc.T("Aus"), !_schilder, _hover == "schildaus");

        // Funkstrecke: Sprechtaste (Halten) und Funklautstärke
        int fy = KopfH + ZeileH * 2 + UhrH + SchildH;
        Gesperrt(g, Loc.T("Sprechtaste").ToUpperInvariant(), _label, _blass, Rand, fy + 9, 1.2f);
        _funkTaste = new Rectangle(Rand, fy + 20, Width - 24, 22);
        QuellKnopf(g, _funkTaste,
            _funkWartet ? Loc.T("Taste drücken …") : Funktaste.Name(Funktaste.Vk), _funkWartet, _hover == "funktaste");
        int ly = fy + FunkH;
        // Maps 25…800 % to 0…1; for example, 100 % gives 75/775 ≈ 0.1.
        _lautBahn = Zeile(g, ly, Loc.T("Funklautstärke"),
            _laut + " %", (_laut - 25) / 775.0, false);

        int ty = ly + LautH + 4;
        _zurueck = new Rectangle(Rand, ty, Width - 24, ZurueckH);
        var zurueckFarbe = _hover == "zurueck" ? Akzent : _tinte;
        using (var p = new SolidBrush(zurueckFarbe))
        {
            g.FillRectangle(p, _zurueck.X, _zurueck.Y, _zurueck.Width, 2);
            g.FillRectangle(p, _zurueck.X, _zurueck.Bottom - 2, _zurueck.Width, 2);
            g.FillRectangle(p, _zurueck.X, _zurueck.Y, 2, _zurueck.Height);
            g.FillRectangle(p, _zurueck.Right - 2, _zurueck.Y, 2, _zurueck.Height);
        }
        // Gesperrt takes the vertical centre of the text, so half the button height centres it in
        // the 26 px button.
        Gesperrt(g, Loc.T("Zurücksetzen").ToUpperInvariant(), _label, zurueckFarbe,
            _zurueck.X + 10, _zurueck.Y + _zurueck.Height / 2, 1.4f);

        // IBIS-Codes nachschlagen
        _ibis = new Rectangle(Rand, _zurueck.Bottom + 6, Width - 24, IbisH);
        var ibisFarbe = _hover == "ibis" ? Akzent : _tinte;
        using (var p = new SolidBrush(ibisFarbe))
        {
            g.FillRectangle(p, _ibis.X, _ibis.Y, _ibis.Width, 2);
            g.FillRectangle(p, _ibis.X, _ibis.Bottom - 2, _ibis.Width, 2);
            g.FillRectangle(p, _ibis.X, _ibis.Y, 2, _ibis.Height);
            g.FillRectangle(p, _ibis.Right - 2, _ibis.Y, 2, _ibis.Height);
        }
        Gesperrt(g, Loc.T("IBIS-Codes").ToUpperInvariant(), _label, ibisFarbe,
            _ibis.X + 10, _ibis.Y + _ibis.Height / 2, 1.4f);
    }

    private void QuelleWaehlen(string q)
    {
        // Returns early on the current choice, so nothing is saved or raised again.
        if (_uhrQuelle == q) return;
        _uhrQuelle = q;
        Merken();
        OnUhrQuelle?.Invoke(q);
        Invalidate();
    }

    /// <summary>Knopf wie im Quellwahl-Streifen: das gewählte Feld rot
    /// gefüllt mit weißer Beschriftung; beim Drüberstreichen rot umrandet.</summary>
    private void QuellKnopf(Graphics g, Rectangle r, string text, bool gewaehlt, bool hover)
    {
        // The border turns to the accent colour on hover or selection; otherwise it uses the ink
        // colour.
        var rand = hover ? Akzent : gewaehlt ? Akzent : _tinte;
        if (gewaehlt) using (var p = new SolidBrush(Akzent)) g.FillRectangle(p, r);
        using (var p = new SolidBrush(rand))
        {
            g.FillRectangle(p, r.X, r.Y, r.Width, 2);
            g.FillRectangle(p, r.X, r.Bottom - 2, r.Width, 2);
            g.FillRectangle(p, r.X, r.Y, 2, r.Height);
            g.FillRectangle(p, r.Right - 2, r.Y, 2, r.Height);
        }
        var farbe = gewaehlt ? Color.White : rand;
        int breit = TextRenderer.MeasureText(g, text.ToUpperInvariant(), _label,
            Size.Empty, TextFormatFlags.NoPadding).Width;
        // Centring uses the width measured without letter spacing, then shifts 2 px left; Gesperrt
        // adds its spacing after each character.
        Gesperrt(g, text.ToUpperInvariant(), _label, farbe,
            r.X + (r.Width - breit) / 2 - 2, r.Y + r.Height / 2, 1.2f);
    }

    /// <summary>Beschriftung, Wert, Regler; Rückgabe ist die Reglerbahn.</summary>
    private Rectangle Zeile(Graphics g, int y, string label, string wert, double anteil, bool mitMitte)
    {
        Gesperrt(g, label.ToUpperInvariant(), _label, _blass, Rand, y + 9, 1.2f);
        int rechts = TextRenderer.MeasureText(g, wert, _wert,
            Size.Empty, TextFormatFlags.NoPadding).Width;
        TextRenderer.DrawText(g, wert, _wert, new Point(Width - Rand - rechts, y + 3),
            _akzent700, TextFormatFlags.NoPadding);
        var bahn = new Rectangle(Rand, y + 24, Width - 24, 16);
        using (var linie = new SolidBrush(Color.FromArgb(90, _tinte)))
            g.FillRectangle(linie, bahn.X, bahn.Y + 7, bahn.Width, 2);
        if (mitMitte)
            using (var mitte = new SolidBrush(Color.FromArgb(140, _tinte)))
                g.FillRectangle(mitte, bahn.X + bahn.Width / 2 - 1, bahn.Y + 3, 2, 10);
        // The thumb is 8 px wide, so it moves over Width − 8. Example: track 216, share 0.5 gives
        // 104, so x = 116. The clamp keeps it inside the track.
        int px = bahn.X + (int)Math.Round((bahn.Width - 8) * Math.Clamp(anteil, 0, 1));
        using (var p = new SolidBrush(Akzent))
            g.FillRectangle(p, px, bahn.Y + 1, 8, 14);
        return bahn;
    }

    /// <summary>Text in gesperrter Laufweite zeichnen.</summary>
    private static void Gesperrt(Graphics g, string t, Font f, Color c,
        int x, int mitte, float sperrung)
    {
        // Draws one character at a time. Each step is the measured width plus the spacing rounded
        // to whole pixels, so 1.2 and 1.4 both add 1 px.
        int cx = 0;
        foreach (char ch in t)
        {
            string z = ch.ToString();
            TextRenderer.DrawText(g, z, f, new Point(x + cx, mitte - f.Height / 2), c,
                TextFormatFlags.NoPadding);
            cx += TextRenderer.MeasureText(g, z, f, Size.Empty, TextFormatFlags.NoPadding).Width
                + (int)Math.Round(sperrung);
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Buttons are checked before the slider tracks. A button click returns without calling
        // base.OnMouseDown.
        if (_zu.Contains(e.Location)) { OnSchliessen?.Invoke(); return; }
        if (_zurueck.Contains(e.Location))
        {
            // Reset only sets the seat height back to 0 and saves it. It does nothing if the
            // height is already 0, and it leaves coverage and volume alone.
            if (_sitzCm != 0) { _sitzCm = 0; Merken(); OnSitzhoehe?.Invoke(0); Invalidate(); }
            return;
        }
        if (_ibis.Contains(e.Location)) { OnIbis?.Invoke(); return; }
        if (_uhrEigen.Contains(e.Location)) { QuelleWaehlen("eigen"); return; }
        if (_uhrHost.Contains(e.Location)) { QuelleWaehlen("host"); return; }
        if (_funkTaste.Contains(e.Location)) { FunkHorchen(!_funkWartet); return; }
        if (_schildEin.Contains(e.Location)) { SchilderWaehlen(true); return; }
        if (_schildAus.Contains(e.Location)) { SchilderWaehlen(false); return; }
        // Only a press on a track starts a drag. The value jumps straight to the clicked position.
        if (!OpenOmsi && Nahe(_sitzBahn, e.Location)) { _zieht = 0; SitzAus(e.X);  }
        else if (Nahe(_deckBahn, e.Location)) { _zieht = 1; DeckAus(e.X);  }
        else if (Nahe(_lautBahn, e.Location)) { _zieht = 2; LautAus(e.X);  }
        base.OnMouseDown(e);
    }

    /// <summary>
    /// Widens the track by 10 px above and 6 px below and at the sides. Width &gt; 0 excludes an
    /// empty track, such as the hidden seat row.
    /// </summary>
    private static bool Nahe(Rectangle bahn, Point p) =>
        bahn.Width > 0 && p.Y >= bahn.Y - 10 && p.Y <= bahn.Bottom + 6
                       && p.X >= bahn.X - 6 && p.X <= bahn.Right + 6;

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // While dragging, hover is not updated, and moves past a track end are clamped by the
        // setter.
        if (_zieht == 0) SitzAus(e.X);
        else if (_zieht == 1) DeckAus(e.X);
        else if (_zieht == 2) LautAus(e.X);
        else
        {
            string h = _zu.Contains(e.Location) ? "zu" : _zurueck.Contains(e.Location) ? "zurueck"
                     : _ibis.Contains(e.Location) ? "ibis" : _uhrEigen.Contains(e.Location) ? "uhreigen"
                     : _uhrHost.Contains(e.Location) ? "uhrhost" : _funkTaste.Contains(e.Location) ? "funktaste"
                     : _schildEin.Contains(e.Location) ? "schildein" : _schildAus.Contains(e.Location) ? "schildaus" : "";
            if (h != _hover) { _hover = h; Invalidate(); }
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        // Values are saved once on release, not on every move. Volume, however, is applied to
        // Funkstrecke.Laut while dragging.
        if (_zieht >= 0) Merken();
        _zieht = -1;
        base.OnMouseUp(e);
    }

    /// <summary>Die Sprechtaste neu belegen: erst alles loslassen, dann
    /// zugreifen; Escape bricht ab.</summary>
    private void FunkHorchen(bool an)
    {
        // Each start creates a new Lauscher, so a new capture begins from a fresh listener.
        _funkWartet = an;
        if (an)
        {
            _lauscher = new Funktaste.Lauscher();
            _horchen.Start();
        }
        else
        {
            _horchen.Stop();
            _lauscher = null;
        }
        Invalidate();
    }

    private void Horchen()
    {
        // Stops the timer if waiting has been ended by other means.
        if (!_funkWartet || _lauscher == null)
        {
            _horchen.Stop();
            return;
        }
        // The high bit of GetAsyncKeyState is set while the key is down, so Escape cancels and
        // leaves the old binding.
        if ((GetAsyncKeyState(0x1B) & 0x8000) != 0) { FunkHorchen(false); return; }
        int neu = _lauscher.Sehen();
        // Zero means no key has been recognised yet, so polling continues on the next tick.
        if (neu == 0) return;
        Funktaste.Setzen(neu);
        FunkHorchen(false);
    }

    private void SchilderWaehlen(bool an)
    {
        if (_schilder == an) return;
        _schilder = an;
        // Saves only this key; Merken writes the other four settings.
        Settings.Save(new() { ["namensschilder"] = an ? "1" : "0" });
        Invalidate();
    }

    private void Merken() => Settings.Save(new()
    {
        ["sitzhoehe_cm"] = _sitzCm.ToString(),
        ["kopfleiste_deckung"] = _deckung.ToString(),
        ["uhrquelle"] = _uhrQuelle,
        ["funk_laut"] = _laut.ToString()
    });

    private void SitzAus(int px)
    {
        int rel = Math.Clamp(px - _sitzBahn.X, 0, _sitzBahn.Width);
        // Example on a 216 px track: rel 108 gives −10 + 2160/216 = 0. Integer division truncates,
        // so rel 5 still gives −10. Max(1, …) prevents division by zero.
        int cm = Math.Clamp(-10 + rel * 20 / Math.Max(1, _sitzBahn.Width), -10, 10);
        if (cm == _sitzCm) return;
        _sitzCm = cm;
        Invalidate();
        // The event is raised in metres (cm/100), but reset raises 0 directly.
        OnSitzhoehe?.Invoke(cm / 100f);
    }

    private void LautAus(int px)
    {
        int rel = Math.Clamp(px - _lautBahn.X, 0, _lautBahn.Width);
        int breit = 775;                       // 25–800 %
        // Example: rel 108 on a 216 px track gives 25 + 83700/216 = 25 + 387 = 412, which the next
        // line rounds down to 400.
        int pct = 25 + rel * breit / Math.Max(1, _lautBahn.Width);
        // Rounds down to multiples of 25 and keeps 25…800.
        pct = Math.Clamp((pct / 25) * 25, 25, 800);
        if (pct == _laut) return;
        _laut = pct;
        Funkstrecke.Laut = pct;
        Invalidate();
    }

    private void DeckAus(int px)
    {
        int rel = Math.Clamp(px - _deckBahn.X, 0, _deckBahn.Width);
        // Example: rel 50 on 216 px gives 20 + 4000/216 = 38, which the next line snaps down to
        // 35.
        int pct = Math.Clamp(20 + rel * 80 / Math.Max(1, _deckBahn.Width), 20, 100);
        pct = (pct / 5) * 5;                // Fünferschritte
        if (pct == _deckung) return;
        _deckung = pct;
        Invalidate();
        OnDeckung?.Invoke(pct);
    }

    protected override CreateParams CreateParams
    {
        // Keeps the base window styles and ORs one extra extended-style flag into them.
        get { var cp = base.CreateParams; cp.ExStyle |= 0x08000000; return cp; }
    }

    /// <summary>
    /// The panel appears without taking focus from the window that is active.
    /// </summary>
    protected override bool ShowWithoutActivation => true;

    /// <summary>
    /// Stops the timer before disposing it, then releases the three fonts created in the
    /// constructor.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _horchen.Stop();
            _horchen.Dispose();
            _titel.Dispose();
            _label.Dispose();
            _wert.Dispose();
        }
        base.Dispose(disposing);
    }
}
