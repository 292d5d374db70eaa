/*
 * Draws a borderless, always-on-top map of the players, the stops and the route of the current
 * trip, and rebuilds it every second from the delegates handed to the constructor. A one-second
 * timer runs Takt, which derives speed and heading from the own position, starts the background
 * route search and map image, then invalidates. OnPaint reads the results of those tasks from
 * fields that the tasks replace whole. Bild and Welt convert between world and client coordinates
 * through the shared centre, scale and rotation, which the mouse handlers and zoom buttons change.
 * After ProbeStand, a fixed test state replaces the stop, route and time sources.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace JalbeRo;

// Die Livekarte: die Mitspieler auf der Karte, dazu die Halte und der Weg der laufenden Fahrt.
// Die Kopfzeile traegt die Schalter (Folgen, Kurs oben, Stil, Kartengrund, Zeiten, Zoom, Schliessen);
// die Karte laesst sich mit der Maus ziehen und mit dem Rad zoomen. Alles kommt ueber die
// uebergebenen Quellen, die Karte fragt sie jede Sekunde neu ab.
public sealed class LivekarteForm : Form
{
    /// <summary>
    /// Height of the header strip; the map area starts below it, and presses above it go to the
    /// buttons or move the window.
    /// </summary>
    const int KopfH = 34;
    static readonly string[] Stile = { "dunkel", "glas", "hell" };

    private readonly Func<List<Engine.KartenPunkt>> _punkte;
    private readonly Func<string> _karte;
    private readonly Func<uint[]>? _halte;
    private readonly Func<uint>? _naechsterHalt;
    private readonly Action<string>? _log;
    private readonly Func<IReadOnlyDictionary<uint, int[]>>? _abfahrten;
    /// <summary>Die Spur der Fahrt (Name, Eintraege) fuer die Wegsuche.</summary>
    public Func<(string, int[])?>? Spur { get; set; }

    private readonly Font _titel = Th.Semi(10f), _knopf = Th.UI(8.5f), _schrift = Th.UI(8f), _fett = Th.Semi(8f);
    private readonly Timer _uhr = new() { Interval = 1000 };
    /// <summary>
    /// Rebuilt on every paint by KnoepfeLegen, so mouse hit tests use the rectangles from the last
    /// paint.
    /// </summary>
    private readonly List<(string Name, Rectangle R, bool An, Action Tun)> _knoepfe = new();

    // Ansicht: Meter je Bildpunkt, Mitte in Weltkoordinaten, Kurs (Bogenmass, 0 = Norden)
    private double _mpp = 4.0, _mx, _mz, _kurs = double.NaN;
    private bool _folgen = true, _kursOben, _grund, _zeiten;
    private string _stil = "dunkel";
    /// <summary>
    /// -1 until two own positions have been seen, which hides the speed label.
    /// </summary>
    private int _tempo = -1;
    // Der letzte eigene Ort, aus dem Kurs und Tempo folgen
    private (double x, double z, long ms)? _zuletzt;
    /// <summary>
    /// A press sets one of these two, the grabbed world point or the grabbed header point, and
    /// release clears both.
    /// </summary>
    private (double x, double z)? _greif;
    private Point? _schieben;

    // Der Stand aus ProbeStand tritt an die Stelle der Quellen
    private bool _probe;
    private List<(uint Id, double X, double Y, string Name)> _halteListe = new();
    private List<(float[] Xs, float[] Ys, bool Abgeschlossen)> _weg = new();
    private uint _naechster;
    private IReadOnlyDictionary<uint, int[]>? _zeitenJeHalt;

    // Im Hintergrund gesucht: der Weg ueber die Halte und das Kartenbild
    private string _wegSchluessel = "", _grundSchluessel = "";
    private List<(float[] x, float[] z, bool luft)> _wegLive = new();
    private Roadmap? _roadmap;

    public LivekarteForm(Func<List<Engine.KartenPunkt>> punkte, Func<string> karte, Func<uint[]>? halte, Func<uint>? naechsterHalt,
                         Action<string>? log, Func<IReadOnlyDictionary<uint, int[]>>? abfahrten)
    {
        (_punkte, _karte, _halte, _naechsterHalt, _log, _abfahrten) = (punkte, karte, halte, naechsterHalt, log, abfahrten);
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint |
                 ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        FormBorderStyle = FormBorderStyle.None;
        TopMost = true;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        Text = Loc.T("Livekarte");
        Size = new Size(760, 380);
        // Die Karte oeffnet, wo sie zuletzt hingezogen wurde, solange man sie dort noch greifen kann.
        if (FensterLage.Laden("livekarte", Size) is { } lage) Location = lage;
        BackColor = Th.Card;
        // Missing settings fall back to course up off, map image on and times on.
        _kursOben = Settings.Get("livekarte_kurs", "off") == "on";
        _grund = Settings.Get("livekarte_grund", "on") == "on";
        _zeiten = Settings.Get("livekarte_zeiten", "on") == "on";
        StilSetzen(Settings.Get("livekarte_stil", "dunkel"));
        _uhr.Tick += (_, _) => Takt();
        _uhr.Start();
    }

    void StilSetzen(string stil)
    {
        // Unknown style names fall back to dunkel; glas is the only style drawn partly
        // transparent.
        _stil = Stile.Contains(stil) ? stil : "dunkel";
        Opacity = _stil == "glas" ? 0.85 : 1.0;
    }

    // Grund, Schrift, Weg, gefahrener Weg, Halt
    (Color grund, Color text, Color weg, Color fertig, Color halt) Farben() => _stil == "hell"
        ? (Roadmap.NaviGrund, Color.FromArgb(28, 30, 36), Color.FromArgb(0, 110, 210), Roadmap.NaviRand, Color.White)
        : (Roadmap.DunkelGrund, Color.FromArgb(234, 236, 240), Color.FromArgb(64, 150, 255), Roadmap.DunkelBahnNeben, Color.FromArgb(234, 236, 240));

    /// <summary>
    /// The height is never negative, so a window shorter than the header gives an empty map area.
    /// </summary>
    Rectangle KartenFlaeche => new(0, KopfH, ClientSize.Width, Math.Max(0, ClientSize.Height - KopfH));
    /// <summary>
    /// Rotation is applied only in course-up mode and only once a heading exists; otherwise the map
    /// stays north up.
    /// </summary>
    double Drehung => _kursOben && !double.IsNaN(_kurs) ? _kurs : 0;

    // Welt (x Osten, z Norden) auf Bildpunkte; gedreht, damit der Kurs nach oben zeigt
    PointF Bild(double wx, double wz)
    {
        // Offsets from the centre are scaled to pixels and rotated by the heading, and screen y
        // grows downward, hence the minus. Example at _mpp 4 and heading 0: a point 40 m east and
        // 20 m north of the centre lands 10 px right of and 5 px above the middle of the map area.
        double dx = (wx - _mx) / _mpp, dz = (wz - _mz) / _mpp, c = Math.Cos(Drehung), s = Math.Sin(Drehung);
        var k = KartenFlaeche;
        return new PointF((float)(k.Left + k.Width / 2.0 + dx * c - dz * s), (float)(k.Top + k.Height / 2.0 - (dx * s + dz * c)));
    }

    (double x, double z) Welt(Point p)
    {
        var k = KartenFlaeche;
        // Inverse of Bild: the screen offset is measured with y pointing up and rotated back by
        // the same angle before scaling to metres, so Welt(Bild(p)) returns p up to rounding to
        // whole pixels.
        double sx = p.X - (k.Left + k.Width / 2.0), sy = k.Top + k.Height / 2.0 - p.Y, c = Math.Cos(Drehung), s = Math.Sin(Drehung);
        return (_mx + (sx * c + sy * s) * _mpp, _mz + (-sx * s + sy * c) * _mpp);
    }

    // Jede Sekunde: Kurs und Tempo aus dem eigenen Weg, Fahrweg, Weg und Kartenbild anstossen
    void Takt()
    {
        if (!_probe)
        {
            // Only the first player marked as own counts; without one, speed and heading keep
            // their last values.
            var ich = _punkte().Where(p => p.Ich).Select(p => ((double, double)?)(p.Wx, p.Wz)).FirstOrDefault();
            long jetzt = Environment.TickCount64;
            if (ich is var (x, z))
            {
                // The check jetzt > lms rules out a zero elapsed time in the division below.
                if (_zuletzt is var (lx, lz, lms) && jetzt > lms)
                {
                    double weit = Math.Sqrt((x - lx) * (x - lx) + (z - lz) * (z - lz));
                    // Metres per second times 3.6 give km/h: 10 m in 1000 ms is 36 km/h.
                    _tempo = (int)Math.Round(weit / ((jetzt - lms) / 1000.0) * 3.6);
                    // Atan2 of east over north gives 0 for north and π/2 for east; moves of 2 m or
                    // less keep the old heading, so a standing bus keeps its direction.
                    if (weit > 2) _kurs = Math.Atan2(x - lx, z - lz);
                }
                _zuletzt = (x, z, jetzt);
            }
            // Under a test state there is no speed update and no route search, but the map image
            // below still loads.
            WegSuchen();
        }
        string karte = _karte() ?? "";
        // The key includes both roadmap flags, so switching either one reloads the image even on
        // the same map.
        string schluessel = (Roadmap.OhneStrassen ? "-" : "+") + (Roadmap.Modern ? "m" : "o") + karte;
        if (_grund && schluessel != _grundSchluessel && karte.Length > 0)
        {
            _grundSchluessel = schluessel;
            // Clearing the old image first keeps the previous map from showing while the new one
            // renders.
            _roadmap = null;
            System.Threading.Tasks.Task.Run(() => { var r = Roadmap.Fuer(karte); if (schluessel == _grundSchluessel) _roadmap = r; });
        }
        Invalidate();
    }

    void WegSuchen()
    {
        string karte = _karte() ?? "";
        // Loading is started on every tick. WennGeladen gives null until the network is ready, and
        // returning before the key is stored makes the next tick try again.
        Fahrweg.ImHintergrundLaden(karte);
        var netz = Fahrweg.WennGeladen(karte);
        uint[] halte = _halte?.Invoke() ?? Array.Empty<uint>();
        var spur = Spur?.Invoke();
        // The key covers the map, the stop list and the trip name, but not the trip entries.
        string schluessel = karte + "|" + string.Join(",", halte) + "|" + spur?.Item1;
        if (netz == null || schluessel == _wegSchluessel) return;
        _wegSchluessel = schluessel;
        // Fewer than two stops give no route and clear the previous one.
        if (halte.Length < 2) { _wegLive = new(); return; }
        System.Threading.Tasks.Task.Run(() =>
        {
            var weg = netz.Suchen(halte, spur?.Item1, spur?.Item2);
            if (schluessel != _wegSchluessel) return;
            _wegLive = weg;
            _log?.Invoke($"Livekarte: Weg ueber {halte.Length} Halte, {weg.Count} Stuecke");
        });
    }

    List<(uint Id, double X, double Y, string Name)> Halte()
    {
        // Stops come from the network only once it is loaded; until then, or without ids, the list
        // is empty and no stop is drawn.
        if (_probe) return _halteListe;
        var netz = Fahrweg.WennGeladen(_karte() ?? "");
        uint[] ids = _halte?.Invoke() ?? Array.Empty<uint>();
        return netz == null || ids.Length == 0 ? new() : netz.HaltePunkte(ids).Select(h => (h.id, h.x, h.z, h.name)).ToList();
    }

    // Der Weg der Fahrt; bis zum Stueck, das dem naechsten Halt am naechsten kommt, ist er gefahren
    List<(float[] Xs, float[] Ys, bool Abgeschlossen)> Weg((double X, double Y)? naechster)
    {
        if (_probe) return _weg;
        var weg = _wegLive;
        // bis becomes the index of the piece whose last point is nearest the next stop. Pieces
        // before it count as driven, while that piece and all after it stay open; without a next
        // stop bis stays -1 and the whole route is open.
        int bis = -1;
        if (naechster is var (hx, hy))
        {
            double best = double.MaxValue;
            for (int i = 0; i < weg.Count; i++)
            {
                var (xs, zs, _) = weg[i];
                if (xs.Length == 0) continue;
                // Squared distance is enough for comparing, and empty pieces are skipped.
                double d = (xs[^1] - hx) * (xs[^1] - hx) + (zs[^1] - hy) * (zs[^1] - hy);
                if (d < best) (best, bis) = (d, i);
            }
        }
        return weg.Select((w, i) => (w.x, w.z, i < bis)).ToList();
    }

    static string Uhr(int sek)
    {
        // Wraps any second count, negative or past midnight, into one day: -60 becomes 86340 and
        // prints 23:59, and 90000 prints 01:00.
        sek = ((sek % 86400) + 86400) % 86400;
        return $"{sek / 3600:00}:{sek / 60 % 60:00}";
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        var (grund, text, wegFarbe, fertig, haltFarbe) = Farben();
        var karte = KartenFlaeche;
        using (var b = new SolidBrush(grund)) g.FillRectangle(b, karte);
        var leute = _punkte() ?? new();
        var ich = leute.Where(p => p.Ich).Cast<Engine.KartenPunkt?>().FirstOrDefault();
        // While following, every paint recentres the view on the own bus.
        if (_folgen && ich is { } i0) (_mx, _mz) = (i0.Wx, i0.Wz);

        g.SetClip(karte);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The three points give where the image's top-left, top-right and bottom-left corners go,
        // so the map image turns and scales with the view; its top edge lies at Z1.
        if (_grund && _roadmap is { } rm)
            g.DrawImage(rm.Bild, new[] { Bild(rm.X0, rm.Z1), Bild(rm.X1, rm.Z1), Bild(rm.X0, rm.Z0) });

        var halte = Halte();
        // Without a source the next stop id is 0, and nIndex is -1 whenever no listed stop has
        // that id.
        uint naechster = _probe ? _naechster : _naechsterHalt?.Invoke() ?? 0;
        int nIndex = halte.FindIndex(h => h.Id == naechster);
        var weg = Weg(nIndex >= 0 ? (halte[nIndex].X, halte[nIndex].Y) : null);
        // Driven pieces use the thinner pen in the finished colour; pieces with fewer than two
        // points cannot form a line and are skipped.
        using (var offen = new Pen(wegFarbe, 4f) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
        using (var gefahren = new Pen(fertig, 3f) { LineJoin = LineJoin.Round })
            foreach (var (xs, ys, ab) in weg)
                if (xs.Length >= 2)
                    g.DrawLines(ab ? gefahren : offen, xs.Select((x, k) => Bild(x, ys[k])).ToArray());

        // Halte: Punkt und Name, der naechste groesser; mit Zeiten die Abfahrt, ab dem naechsten
        // Halt die erwartete mit der eigenen Verspaetung
        var zeiten = _zeiten ? (_probe ? _zeitenJeHalt : _abfahrten?.Invoke()) : null;
        // Example with versp 120: a stop from the next one onward planned at 52200 s shows "14:30
        // (14:32)", while stops before the next one show only the planned time.
        int versp = ich?.Verspaetung ?? 0;
        for (int h = 0; h < halte.Count; h++)
        {
            var p = Bild(halte[h].X, halte[h].Y);
            bool istNaechster = h == nIndex;
            float r = istNaechster ? 7f : 4.5f;
            using (var b = new SolidBrush(haltFarbe)) g.FillEllipse(b, p.X - r, p.Y - r, 2 * r, 2 * r);
            using (var rand = new Pen(istNaechster ? Th.Old : wegFarbe, istNaechster ? 3f : 2f)) g.DrawEllipse(rand, p.X - r, p.Y - r, 2 * r, 2 * r);
            string name = halte[h].Name;
            // Only the first departure of each stop is shown.
            if (zeiten != null && zeiten.TryGetValue(halte[h].Id, out var z) && z.Length > 0)
                name += "  " + Uhr(z[0]) + (versp != 0 && nIndex >= 0 && h >= nIndex ? " (" + Uhr(z[0] + versp) + ")" : "");
            Schild(g, name, istNaechster ? _fett : _schrift, new PointF(p.X + r + 4, p.Y), text, grund);
        }

        // Mitspieler: Farbe nach Verspaetung, der eigene Bus als Pfeil in Fahrtrichtung
        foreach (var m in leute)
        {
            var p = Bild(m.Wx, m.Wz);
            // Players more than 120 s late and more than 60 s early each get their own colour, and
            // everything between gets a third; players without a line are grey, and the own bus
            // uses the accent.
            Color farbe = m.Ich ? Th.Accent : m.Linie.Length == 0 ? Color.FromArgb(150, 156, 170)
                        : m.Verspaetung > 120 ? Color.FromArgb(230, 80, 70) : m.Verspaetung < -60 ? Color.FromArgb(240, 170, 60) : Color.FromArgb(80, 200, 120);
            using var b = new SolidBrush(farbe);
            using var rand = new Pen(Color.White, 1.5f);
            if (m.Ich && !double.IsNaN(_kurs))
            {
                var st = g.Save();
                g.TranslateTransform(p.X, p.Y);
                // The arrow is turned by the heading minus the view rotation, so in course-up mode
                // it always points straight up.
                g.RotateTransform((float)((_kurs - Drehung) * 180 / Math.PI));
                var pfeil = new[] { new PointF(0, -10), new PointF(7, 7), new PointF(0, 3), new PointF(-7, 7) };
                g.FillPolygon(b, pfeil);
                g.DrawPolygon(rand, pfeil);
                g.Restore(st);
            }
            else
            {
                g.FillEllipse(b, p.X - 6, p.Y - 6, 12, 12);
                g.DrawEllipse(rand, p.X - 6, p.Y - 6, 12, 12);
            }
            string zeile = m.Name;
            if (m.Linie.Length > 0)
            {
                // The delay is rounded to whole minutes and left out at 0: 90 s shows +2 min, and
                // 29 s shows nothing.
                int min = (int)Math.Round(m.Verspaetung / 60.0);
                zeile += " · " + m.Linie + (m.Kurs.Length > 0 ? "/" + m.Kurs : "") + (min != 0 ? $" {(min > 0 ? "+" : "")}{min} min" : "");
            }
            Schild(g, zeile, m.Ich ? _fett : _schrift, new PointF(p.X + 10, p.Y - 12), text, grund);
        }

        // Unten: der naechste Halt mit Entfernung, rechts das Tempo
        if (nIndex >= 0)
        {
            string s = Loc.T("Nächster Halt") + ": " + halte[nIndex].Name;
            if (ich is { } i1)
            {
                double weit = Math.Sqrt(Math.Pow(halte[nIndex].X - i1.Wx, 2) + Math.Pow(halte[nIndex].Y - i1.Wz, 2));
                // Distances of 1000 m and more show one decimal in km, and shorter ones are
                // rounded to 10 m, so 456 m shows 460 m.
                s += " · " + (weit >= 1000 ? (weit / 1000).ToString("0.0") + " km" : ((int)Math.Round(weit / 10) * 10) + " m");
            }
            Schild(g, s, _fett, new PointF(karte.Left + 10, karte.Bottom - 16), text, grund);
        }
        if (_tempo >= 0)
        {
            string s = _tempo + " km/h";
            // The speed label is right-aligned by measuring its text first.
            int b = TextRenderer.MeasureText(s, _fett).Width;
            Schild(g, s, _fett, new PointF(karte.Right - b - 18, karte.Bottom - 16), text, grund);
        }
        // The clip is lifted before drawing the header and border, which lie outside the map area.
        g.ResetClip();
        Kopf(g);
        using (var rand = new Pen(Th.Line)) g.DrawRectangle(rand, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
    }

    // Text auf einem Schildchen, links an p, senkrecht mittig
    void Schild(Graphics g, string t, Font f, PointF p, Color text, Color grund)
    {
        var groesse = TextRenderer.MeasureText(t, f, Size.Empty, TextFormatFlags.NoPadding);
        // The plate is 8 px wider and 4 px taller than the text and is centred vertically on p,
        // with the text inset by 4 px.
        var r = new Rectangle((int)p.X, (int)(p.Y - groesse.Height / 2f) - 2, groesse.Width + 8, groesse.Height + 4);
        Th.Fill(g, r, 4, Color.FromArgb(200, grund), Color.FromArgb(90, text));
        TextRenderer.DrawText(g, t, f, new Point(r.X + 4, r.Y + 2), text, TextFormatFlags.NoPadding);
    }

    // Die Schalter von rechts nach links in die Kopfzeile legen
    void KnoepfeLegen()
    {
        _knoepfe.Clear();
        // The first entry lands at the right edge, so the close button is rightmost and Folgen
        // leftmost; labels and on-states are read from the current fields each time.
        var liste = new (string, bool, Action)[]
        {
            ("×", false, Hide),
            ("+", false, () => _mpp = Math.Max(0.25, _mpp / 1.25)),
            ("−", false, () => _mpp = Math.Min(40, _mpp * 1.25)),
            (Loc.T("Zeiten"), _zeiten, () => Merken("livekarte_zeiten", _zeiten = !_zeiten)),
            (Loc.T("Karte"), _grund, () => Merken("livekarte_grund", _grund = !_grund)),
            (Loc.T(_stil == "hell" ? "Hell" : _stil == "glas" ? "Glas" : "Dunkel"), false, () =>
            {
                // Cycles through dunkel, glas and hell, then back to dunkel.
                StilSetzen(Stile[(Array.IndexOf(Stile, _stil) + 1) % Stile.Length]);
                Settings.Save(new() { ["livekarte_stil"] = _stil });
            }),
            (Loc.T(_kursOben ? "Kurs oben" : "Norden oben"), _kursOben, () => Merken("livekarte_kurs", _kursOben = !_kursOben)),
            (Loc.T("Folgen"), _folgen, () => _folgen = true),
        };
        int x = ClientSize.Width - 6;
        foreach (var (name, an, tun) in liste)
        {
            // Each button is at least 24 px wide. Example at width 760: x starts at 754, a 24 px
            // close button spans 730 to 754, and the next one ends at 726.
            int b = Math.Max(24, TextRenderer.MeasureText(name, _knopf).Width + 8);
            x -= b;
            _knoepfe.Add((name, new Rectangle(x, 5, b, KopfH - 10), an, tun));
            x -= 4;
        }
    }

    static void Merken(string schluessel, bool an) => Settings.Save(new() { [schluessel] = an ? "on" : "off" });

    void Kopf(Graphics g)
    {
        using (var b = new SolidBrush(Th.Card)) g.FillRectangle(b, 0, 0, ClientSize.Width, KopfH);
        using (var linie = new Pen(Th.Line)) g.DrawLine(linie, 0, KopfH - 1, ClientSize.Width, KopfH - 1);
        KnoepfeLegen();
        // The map name fills the space between the title and the leftmost button, which is the
        // last one laid, and is cut off with an ellipsis.
        int links = 12 + TextRenderer.MeasureText(Text, _titel).Width;
        TextRenderer.DrawText(g, Text, _titel, new Rectangle(12, 0, links, KopfH), Th.Text, TextFormatFlags.VerticalCenter);
        int rechts = _knoepfe.Count > 0 ? _knoepfe[^1].R.Left - 8 : ClientSize.Width;
        TextRenderer.DrawText(g, _karte() ?? "", _schrift, new Rectangle(links + 8, 0, Math.Max(0, rechts - links - 8), KopfH), Th.Muted,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        foreach (var (name, r, aktiv, _) in _knoepfe)
        {
            Th.Fill(g, r, 5, aktiv ? Th.Accent : Th.Input, aktiv ? Th.Accent : Th.Line);
            TextRenderer.DrawText(g, name, _knopf, r, aktiv ? Color.White : Th.Text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Y < KopfH)
        {
            var knopf = _knoepfe.FirstOrDefault(k => k.R.Contains(e.Location));
            // A press in the header that misses every button starts moving the window; a press on
            // the map grabs the world point under it and stops following.
            if (knopf.Tun != null) { knopf.Tun(); Invalidate(); }
            else _schieben = e.Location;    // an der Kopfzeile zieht man das Fenster
        }
        else
        {
            _greif = Welt(e.Location);
            _folgen = false;
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // Der gegriffene Weltpunkt bleibt unter dem Zeiger
        if (_greif is var (gx, gz))
        {
            var (wx, wz) = Welt(e.Location);
            // Because Welt includes the rotation, shifting the centre by the world difference
            // keeps the grabbed point under the pointer in course-up mode too.
            _mx += gx - wx;
            _mz += gz - wz;
            Invalidate();
        }
        else if (_schieben is { } s) Location = new Point(Left + e.X - s.X, Top + e.Y - s.Y);
        base.OnMouseMove(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        // Only a window move stores the position; dragging the map does not.
        if (_schieben != null) FensterLage.Merken("livekarte", Location);
        (_greif, _schieben) = (null, null);
        base.OnMouseUp(e);
    }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
        _mpp = e.Delta > 0 ? Math.Max(0.25, _mpp / 1.25) : Math.Min(40, _mpp * 1.25);
        Invalidate();
        base.OnMouseWheel(e);
    }

    /// <summary>
    /// The map appears without taking focus from the active window.
    /// </summary>
    protected override bool ShowWithoutActivation => true;

    protected override void Dispose(bool disposing)
    {
        // The timer and the four fonts belong to this form and are released here.
        if (disposing) { _uhr.Dispose(); _titel.Dispose(); _knopf.Dispose(); _schrift.Dispose(); _fett.Dispose(); }
        base.Dispose(disposing);
    }

    /// <summary>Selbsttest: einen festen Stand zeigen statt der Quellen (Zoom in Metern je
    /// Bildpunkt, Mitte, Halte, naechster Halt, Weg; karte/zeiten: -1 wie eingestellt, 0 aus, 1 an).</summary>
    public void ProbeStand(double zoom, double x, double y, List<(uint Id, double X, double Y, string Name)> halte, uint naechster,
                           List<(float[] Xs, float[] Ys, bool Abgeschlossen)> weg, int karte = -1, double kurs = double.NaN,
                           bool kursOben = false, string? stil = null, int zeiten = -1, Dictionary<uint, int[]>? abfahrten = null, int tempo = -1)
    {
        // _probe is never cleared again, so from here on Takt skips speed and route search, Halte
        // and Weg return the given lists, and the times come from abfahrten.
        _probe = true;
        (_mpp, _mx, _mz, _folgen) = (zoom, x, y, false);
        (_halteListe, _naechster, _weg, _kurs, _kursOben, _zeitenJeHalt, _tempo) = (halte, naechster, weg, kurs, kursOben, abfahrten, tempo);
        // A negative karte or zeiten keeps the current setting, 0 switches it off and 1 switches
        // it on.
        if (karte >= 0) _grund = karte == 1;
        if (zeiten >= 0) _zeiten = zeiten == 1;
        if (stil != null) StilSetzen(stil);
        Invalidate();
    }

    /// <summary>Selbsttest: bei Drehung rad den Weltpunkt (x, y) greifen und um (dx, dy) ziehen;
    /// gibt seinen Bildort vorher und nachher zurueck.</summary>
    public (PointF, PointF) ProbeZiehen(double rad, double x, double y, int dx, int dy)
    {
        (_kurs, _kursOben, _folgen) = (rad, true, false);
        // The grabbed point is rounded to a whole pixel, so after the drag its image point should
        // lie about (dx, dy) from where it was, under rotation too.
        var vorher = Bild(x, y);
        var p = new Point((int)Math.Round(vorher.X), (int)Math.Round(vorher.Y));
        OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, p.X, p.Y, 0));
        OnMouseMove(new MouseEventArgs(MouseButtons.Left, 0, p.X + dx, p.Y + dy, 0));
        OnMouseUp(new MouseEventArgs(MouseButtons.Left, 1, p.X + dx, p.Y + dy, 0));
        return (vorher, Bild(x, y));
    }

    /// <summary>Selbsttest: die Kopfzeile als PNG ablegen.</summary>
    public void ProbeKopfBild(string datei)
    {
        using var bild = new Bitmap(Width, Height);
        DrawToBitmap(bild, new Rectangle(0, 0, Width, Height));
        // Only the top KopfH rows are copied into the saved image.
        using var kopf = bild.Clone(new Rectangle(0, 0, Width, KopfH), bild.PixelFormat);
        kopf.Save(datei, System.Drawing.Imaging.ImageFormat.Png);
    }

    /// <summary>Selbsttest: die Schalter der Kopfzeile mit ihrem Ort.</summary>
    public List<(string, Rectangle)> ProbeKnoepfe()
    {
        // The buttons are laid fresh, so the result matches the current size and settings even
        // before any paint.
        KnoepfeLegen();
        return _knoepfe.Select(k => (k.Name, k.R)).ToList();
    }

    /// <summary>Selbsttest: Oberkante der Kartenflaeche und Unterkante der Kopfzeile.</summary>
    public (int, int) ProbeLage() => (KartenFlaeche.Top, KopfH);
}
