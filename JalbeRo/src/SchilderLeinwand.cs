using System.Drawing;

namespace JalbeRo;

/// <summary>
/// Die Leinwand, auf der die Schilder über den Fahrgästen stehen: ein randloses, durchsichtiges
/// Fenster über der Spielfläche, das Klicks zum Spiel durchlässt, ihre Lage für die
/// Diagnosezeile und die Schriftgröße eines Schildes nach seinem Abstand.
/// </summary>
sealed class SchilderLeinwand : Form
{
    /// <summary>Wo die Leinwand zuletzt lag, leer solange keine gezeigt wurde.</summary>
    public static string Lage = "";

    /// <summary>
    /// Schriftgrad in Punkt: 13 bis 10 m Abstand, 8 ab 200 m, dazwischen gleichmäßig kleiner.
    /// </summary>
    public static float Schriftgrad(float meter)
    {
        const float nah = 10f, fern = 200f;
        var anteil = Math.Clamp((meter - nah) / (fern - nah), 0f, 1f);
        return 13f - 5f * anteil;
    }

    private readonly Func<Bridge.Tafel[]> _quelle;
    private readonly Func<Rectangle> _flaeche;
    private readonly Timer _takt = new() { Interval = 100 };
    private Bridge.Tafel[] _tafeln = Array.Empty<Bridge.Tafel>();

    /// <summary>Zeigt die Tafeln der Quelle (die der Engine) über der Spielfläche, bis sie entsorgt wird.</summary>
    public SchilderLeinwand(Func<Bridge.Tafel[]> tafeln, Func<Rectangle>? flaeche = null)
    {
        _quelle = tafeln;
        _flaeche = flaeche ?? Omsifenster.Spielflaeche;
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
        FormBorderStyle = FormBorderStyle.None;
        TopMost = true;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        BackColor = TransparencyKey = Color.Magenta;
        _takt.Tick += (_, _) => Auffrischen();
        _takt.Start();
    }

    protected override bool ShowWithoutActivation => true;
    protected override CreateParams CreateParams
    {
        // nie aktivieren, kein Eintrag im Taskwechsler, Klickdurchgang
        get { var p = base.CreateParams; p.ExStyle |= 0x08000000 | 0x00000080 | 0x00000020; return p; }
    }

    /// <summary>Über die Spielfläche legen und die Tafeln neu holen; ohne Spielfläche oder mit
    /// ausgeschalteten Namensschildern versteckt.</summary>
    internal void Auffrischen()
    {
        Rectangle r;
        // Ohne user32 (Mono) wirft die Suche: dann gibt es keine Spielfläche.
        try { r = Bridge.Namensschilder ? _flaeche() : Rectangle.Empty; }
        catch { r = Rectangle.Empty; }
        if (r.IsEmpty) { if (Visible) Hide(); return; }
        _tafeln = _quelle();
        if (Bounds != r) Bounds = r;
        Lage = $"Leinwand {r.X},{r.Y} {r.Width}x{r.Height}";
        if (!Visible) Show();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        foreach (var t in _tafeln)
        {
            var text = string.Join(" · ", new[] { t.Name, t.Betrieb, t.Spiel }.Where(s => s is { Length: > 0 }));
            using var schrift = Th.Semi(Schriftgrad(t.Meter));
            var groesse = Size.Ceiling(e.Graphics.MeasureString(text, schrift)) + new Size(10, 4);
            if (Schild.Kasten(t.Fx, t.Fy, ClientRectangle, groesse) is not { } p) continue;
            Th.Fill(e.Graphics, new Rectangle(p, groesse - new Size(1, 1)), 4, Th.Card, Th.Line);
            TextRenderer.DrawText(e.Graphics, text, schrift, new Rectangle(p, groesse), Th.Text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _takt.Dispose();
        base.Dispose(disposing);
    }
}
