using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JalbeRo;

// ============================================================================
//  Freunde
//
//  Eine Liste unter einer Leiste, am Fuss Zahl und Hinweis, dazu das
//  Schliessen.
//
//  Die Liste hat in jedem Zustand dieselbe Hoehe, auch wenn niemand darin
//  steht - sonst sprange das Fenster, sobald der erste Freund da ist.
// ============================================================================

internal sealed class FreundeFenster : Form
{
    private readonly record struct Eintrag(string Name, FreundZeile.Art Rolle, string Zustand, string Knopftext, string Code, string Status = "")
    {
    public string Name { get; init; } = Name;
    public FreundZeile.Art Rolle { get; init; } = Rolle;
    public string Zustand { get; init; } = Zustand;
    public string Knopftext { get; init; } = Knopftext;

    // Wohin der Einladende kommt.
    public string Code { get; init; } = Code;

    // Der Status des Freundes, fuer die Zeile.
    public string Status { get; init; } = Status;
    }

    private const int JeSeite = 5;
    private const int Zeilenhoehe = 58;

    private readonly string _key;
    private readonly Func<string, Task> _beitreten;

    private readonly Panel _liste = new Panel { BackColor = Th.Card, AutoScroll = true, BorderStyle = BorderStyle.None };
    private readonly TextBox _name = new TextBox { BorderStyle = BorderStyle.None, BackColor = Th.Input, ForeColor = Th.Text, Font = Th.UI(9.5f) };
    private readonly Label _kopfZahl = new Label { ForeColor = Th.Muted, Font = Th.UI(8.5f), BackColor = Color.Transparent, AutoSize = true };
    private readonly Label _fuss = new Label { ForeColor = Th.Muted, Font = Th.UI(8.5f), BackColor = Color.Transparent, AutoSize = true };
    private readonly Label _hinweis = new Label { ForeColor = Th.Muted, Font = Th.UI(8.5f), BackColor = Color.Transparent, AutoSize = false };
    private readonly Panel _vorschlaege = new Panel { Visible = false, BackColor = Th.Card, TabStop = false };
    private readonly System.Windows.Forms.Timer _tippen = new System.Windows.Forms.Timer { Interval = 250 };
    private string[] _gefunden = [];

    // Sagt, warum es keine Vorschlaege gibt: die Suche ist nicht erreichbar,
    // oder niemand heisst so.
    private readonly Label _suchNote = new Label { AutoSize = false, Visible = false, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft };
    private int _marke = -1;

    private Backend.FreundeStand _stand = Backend.FreundeStand.Leer;

    private void NameGeaendert(object a, EventArgs b)
    {
        _tippen.Stop();
        _marke = -1;
        // Fewer than two letters clears suggestions and stops any pending search; otherwise the
        // timer restarts so the search runs 250 ms after the last keystroke.
        if (_name.Text.Trim().Length < 2) { VorschlaegeZeigen([]); return; }
        _tippen.Start();
        return;
    }
    private async void TippenAbgelaufen(object a, EventArgs b)
    {
        // Stop first so the search runs once per typing pause, not every 250 ms.
        _tippen.Stop();
        await VorschlaegeHolenAsync();
    }

    private void NameVerlassen(object a, EventArgs b)
    {
        // Only hide the suggestions when focus moved within this window; when the whole window
        // lost focus they stay, and a click on a suggestion label itself still reaches
        // Uebernehmen.
        if (ActiveForm == this) { VorschlaegeZeigen([]); }
    }

    private async void HinzufuegenGeklickt(object a, EventArgs b) => await Anfragen();

    private void SchliessenGeklickt(object a, EventArgs b) => this.Close();

    private async void FensterGezeigt(object a, EventArgs b) => await HolenAsync();

    private async void NameTasteGedrueckt(object s, KeyEventArgs e)
    {
        // In der Liste laeuft die Auswahl mit den Pfeilen; Enter geht auf die
        // markierte Zeile. Wer nichts waehlt, meint sein Tippen: das schickt
        // diese Anfrage an den Namen, der in der Zeile steht.
        if (_vorschlaege.Visible && _gefunden.Length > 0)
        {
            if (e.KeyCode is Keys.Down or Keys.Up)
            {
                e.SuppressKeyPress = true;
                MarkeSetzen(_marke + (e.KeyCode == Keys.Down ? 1 : -1));
                return;
            }
        }
        if (e.KeyCode == Keys.Escape && _vorschlaege.Visible)
        {
            e.SuppressKeyPress = true;
            VorschlaegeZeigen([]);
            return;
        }
        if (e.KeyCode != Keys.Enter) { return; }
        e.SuppressKeyPress = true;
        // Enter with a marked suggestion takes that name into the field only; a second Enter then
        // sends the request.
        if (_marke >= 0 && _marke < _gefunden.Length)
        { Uebernehmen(_gefunden[_marke]); return; }
        await Anfragen();
    }

    internal FreundeFenster(string mpkey, Func<string, Task> beitreten)
    {
        _key = mpkey;
        _beitreten = beitreten;
        Text = Loc.T("Freunde");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(520, 448);
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        BackColor = Th.Bg;
        ForeColor = Th.Text;
        Font = Th.UI(9.5f);

        Controls.Add(new Label { Text = Loc.T("Freunde").ToUpperInvariant(), AutoSize = true,
                                 Location = new Point(16, 14), ForeColor = Th.Accent,
                                 Font = Th.Semi(9), BackColor = Color.Transparent });
        _kopfZahl.Location = new Point(96, 16);
        Controls.Add(_kopfZahl);

        // ---- Name + Suche -------------------------------------------------
        var feld = new Panel { Location = new Point(16, 44), Size = new Size(368, 32), BackColor = Th.Bg };
        feld.Paint += (s, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var p = (Panel)s;
            Th.Fill(e.Graphics, new Rectangle(0, 0, p.Width - 1, p.Height - 1), 6, Th.Input, Th.Line);
        };
        _name.SetBounds(10, 7, 348, 18);
        _name.PlaceholderText = Loc.T("Spielername eingeben");
        _name.KeyDown += NameTasteGedrueckt;
        _name.TextChanged += NameGeaendert;
        _tippen.Tick += TippenAbgelaufen;
        _name.Leave += NameVerlassen;
        feld.Controls.Add(_name);
        Controls.Add(feld);

        // Die Vorschlaege liegen unter der Leiste ueber der Liste: sie
        // verschieben sie nicht.
        _vorschlaege.SetBounds(16, 78, 368, 0);
        _vorschlaege.Paint += (s, e) =>
        {
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var p = (Panel)s;
            Th.Fill(e.Graphics, new Rectangle(0, 0, p.Width - 1, p.Height - 1), 6, Th.Card, Th.Line);
        };
        Controls.Add(_vorschlaege);

        _suchNote.SetBounds(18, 78, 366, 20);
        _suchNote.ForeColor = Th.Muted;
        _suchNote.Font = Th.UI(8.25f);
        Controls.Add(_suchNote);

        var anfragen = new GlyphButton { Text = Loc.T("Hinzufügen"), Location = new Point(392, 44), Size = new Size(112, 32), Font = Th.UI(9), Primary = true };
        anfragen.Click += HinzufuegenGeklickt;
        Controls.Add(anfragen);

        // The list starts at 88, below the suggestion strip's top at 78, so open suggestions cover
        // it rather than move it.
        _liste.SetBounds(16, 88, 488, 292);
        Controls.Add(_liste);

        // ---- Fuss: die Zahl, darunter der Hinweis und Schliessen
        _fuss.Location = new Point(18, _liste.Bottom + 14);
        Controls.Add(_fuss);

        // Hint and close button sit 36 pixels below the list, under the count line at 14.
        var unten = _liste.Bottom + 36;
        _hinweis.SetBounds(16, unten + 12, 380, 18);
        Controls.Add(_hinweis);
        var schliessen = new GlyphButton { Text = Loc.T("Schließen"), Size = new Size(92, 28), Font = Th.UI(9), Location = new Point(412, unten + 8) };
        schliessen.Click += SchliessenGeklickt;
        Controls.Add(schliessen);

        // Einmal holen, wenn das Fenster steht.
        Shown += FensterGezeigt;
    }

    // ---- Daten -------------------------------------------------------------

    private async Task HolenAsync() => Zeigen(await Backend.FreundeAsync(_key));

    // Ein Hinweis unter der Leiste: wer mindestens zwei Buchstaben hat, waehlt
    // leichter aus einer Liste, als dass er das Wort Hinzufuegen trifft.
    private async Task VorschlaegeHolenAsync()
    {
        var frage = _name.Text.Trim();
        var (namen, erreichbar) = await Backend.FreundeSucheAsync(_key, frage);
        // The search is awaited; if the field changed meanwhile this answer is stale and dropped,
        // so an older, slower reply cannot overwrite newer suggestions.
        if (_name.Text.Trim() != frage) { return; }   // inzwischen weitergetippt
        VorschlaegeZeigen(namen);
        Notiz(!erreichbar ? Loc.T("Die Namenssuche ist gerade nicht erreichbar.") :
              namen.Length == 0 ? Loc.T("Niemand heißt so – oder ihr seid schon befreundet.") : "");
    }

    // Der Text unter dem Feld: sagt, warum es keine Vorschlaege gibt.
    private void Notiz(string text)
    {
        _suchNote.Text = text;
        // The note only shows while there are no suggestions; an empty text hides it.
        _suchNote.Visible = text.Length > 0 && _gefunden.Length == 0;
    }

    // Die Vorschlaege unter dem Namensfeld ueber die Liste legen und nur
    // zeigen, wenn es welche gibt - sonst verdeckte der leere Streifen die Liste.
    private void VorschlaegeZeigen(string[] namen)
    {
        _gefunden = namen ?? [];
        // Drop a mark that points past the new list; an in-range mark survives a refresh and is
        // repainted at the end.
        if (_marke >= _gefunden.Length) { _marke = -1; }
        // Suggestions and the note share the same spot below the field, so the note must hide once
        // names are there.
        if (_gefunden.Length > 0) { _suchNote.Visible = false; }
        // Old suggestion labels are disposed, not just removed, since each holds handlers and a
        // handle.
        foreach (var alt in _vorschlaege.Controls.OfType<Control>().ToList()) { alt.Dispose(); }
        if (_gefunden.Length == 0) { _vorschlaege.Visible = false; _vorschlaege.Height = 0; return; }
        for (var i = 0; i < _gefunden.Length; i++)
        {
            var name = _gefunden[i];
            var zeile = i;
            var z = new Label
            {
                Text = name, AutoSize = false, TextAlign = ContentAlignment.MiddleLeft,
                Location = new Point(1, 1 + i * 26), Size = new Size(_vorschlaege.Width - 2, 26),
                ForeColor = Th.Text, BackColor = Th.Card, Font = Th.UI(9.5f),
                Padding = new Padding(9, 0, 0, 0), Cursor = Cursors.Hand,
            };
            z.MouseEnter += (a, b) => MarkeSetzen(zeile);
            z.Click += (a, b) => Uebernehmen(name);
            _vorschlaege.Controls.Add(z);
        }
        // 26 pixels per name plus 1 at top and bottom for the border; three names give 80.
        _vorschlaege.Height = _gefunden.Length * 26 + 2;
        _vorschlaege.Visible = true;
        // The panel overlaps the list below, so it must be brought above it in z-order.
        _vorschlaege.BringToFront();
        MarkeSetzen(_marke);
    }

    // Der markierte Eintrag bekommt die feste Hoverfarbe aus der Palette.
    private void MarkeSetzen(int i)
    {
        // Anything outside 0..count-1 means no mark; pressing Up from the first row thus clears
        // the mark instead of wrapping.
        _marke = i < 0 || i >= _gefunden.Length ? -1 : i;
        var zeilen = _vorschlaege.Controls.OfType<Label>().ToList();
        for (var j = 0; j < zeilen.Count; j++) { zeilen[j].BackColor = j == _marke ? Th.Hover : Th.Card; }
    }
    private void Uebernehmen(string name)
    {
        // Setting the text fires TextChanged, which starts the timer again; the list is then
        // cleared afterwards, and the stopped timer is restarted by that event.
        _tippen.Stop();
        _name.Text = name;
        _name.SelectionStart = name.Length;
        VorschlaegeZeigen([]);
        _name.Focus();
    }

    // Liste -> Zeilen: Einladungen und Anfragen ganz oben, drunter die Freunde,
    // zuletzt die eigenen Anfragen.
    private List<Eintrag> Zeilen()
    {
        var zeilen = new List<Eintrag>();
        foreach (var e in _stand.Einladungen)
            { zeilen.Add(new Eintrag(e.Von, FreundZeile.Art.Einladung, e.Name.Length > 0 ? string.Format(Loc.T("lädt dich ein: {0}"), e.Name) : Loc.T("lädt dich in seinen Raum ein"), Loc.T("Beitreten"), e.Code)); }
        foreach (var name in _stand.AnfragenRein)
            { zeilen.Add(new Eintrag(name, FreundZeile.Art.AnfrageRein, Loc.T("möchte befreundet sein"), Loc.T("Annehmen"), "")); }
        // Online friends first, then by name ignoring case, so the order does not depend on the
        // backend.
        foreach (var f in _stand.Freunde.OrderByDescending(x => FreundZeile.IstOnline(x.Status, x.ImRaum)).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Friends in a room get Einladen as their button text, since Handeln invites
            // them, same as other friends.
            zeilen.Add(new Eintrag(f.Name, f.ImRaum ? FreundZeile.Art.ImRaum : FreundZeile.Art.Freund, FreundZeile.StatusSatz(f.Status, f.ImRaum, f.Karte),
                       Loc.T("Einladen"), "", f.Status));
        }
        foreach (var name in _stand.AnfragenRaus)
            { zeilen.Add(new Eintrag(name, FreundZeile.Art.AnfrageRaus, Loc.T("deine Anfrage läuft"), "", "")); }
        return zeilen;
    }

    private void Zeigen(Backend.FreundeStand s)
    {
        // A null state, as from a failed backend call, keeps the last known state so the list is
        // redrawn from it instead of being emptied.
        if (s is not null) { _stand = s; }
        var zeilen = Zeilen();

        // Sonst sprungen die Zeilen beim Aufbau nach oben.
        var stand = -_liste.AutoScrollPosition.Y;
        _liste.SuspendLayout();
        // New rows are placed at y from 0; with a scrolled panel, Location would be taken relative
        // to the scrolled view and the rows would land shifted.
        _liste.AutoScrollPosition = new Point(0, 0);

        foreach (var kind in _liste.Controls.OfType<Control>().ToList()) { kind.Dispose(); }
        // Reserve the scrollbar width only when there are more entries than JeSeite (5); with at
        // most five rows no bar appears and each row keeps the full client width of the list.
        var breit = _liste.ClientSize.Width - (zeilen.Count > FreundeFenster.JeSeite ? SystemInformation.VerticalScrollBarWidth : 0);
        var y = 0;
        for (var i = 0; i < zeilen.Count; i++)
        {
            var e = zeilen[i];
            var z = new FreundZeile
            {
                Spieler = e.Name, Rolle = e.Rolle, Zustand = e.Zustand, Knopftext = e.Knopftext,
                Status = e.Status, Font = Th.UI(9), Location = new Point(0, y), Width = breit,
                Anchor = AnchorStyles.Left | AnchorStyles.Top,
            };

            // Jede Zeile haelt ihren eigenen Eintrag.
            var fest = e;
            z.Gedrueckt += async () => await Handeln(fest);
            z.ContextMenuStrip = Menue(fest);
            _liste.Controls.Add(z);
            y += z.Height;
        }

        // Leer heisst: es steht wirklich niemand da, nicht dass noch nicht geholt
        // wurde. Eine leere Liste ohne Sage liesse offen, was gemeint ist.
        if (zeilen.Count == 0)
        {
            _liste.Controls.Add(new Label
            {
                Text = Loc.T("Noch niemand."),
                AutoSize = true, Location = new Point(12, 14),
                ForeColor = Th.Muted, BackColor = Th.Card, Font = Th.UI(9.5f),
            });
        }
        _liste.ResumeLayout();
        if (stand > 0) { _liste.AutoScrollPosition = new Point(0, stand); }

        // Am Fuss stehen Zahl und Hinweis, oben, wie viele Freunde in einem Raum sind.
        _fuss.Text = zeilen.Count == 0 ? "" : zeilen.Count == 1 ? Loc.T("ein Eintrag") : string.Format(Loc.T("{0} Einträge"), zeilen.Count);
        // The header counts only friends, not invitations or requests, so it can differ from the
        // footer count.
        var inDenRaeumen = _stand.Freunde.Count(f => f.ImRaum);
        _kopfZahl.Text = _stand.Freunde.Length == 0 ? "" : string.Format(Loc.T("{0} von {1} in einem Raum"), inDenRaeumen, _stand.Freunde.Length);
        _hinweis.Text = Loc.T("Einladen kannst du nur aus einem Raum, der dir gehört.");
    }

    private async Task Handeln(Eintrag e)
    {
        switch (e.Rolle)
        {
            case FreundZeile.Art.Einladung:
                // Beitreten und die Liste neu holen; das Fenster bleibt dabei offen.
                await _beitreten(e.Code);
                // Fetch anew after joining, since the invitation may now be gone.
                await HolenAsync();
                break;
            case FreundZeile.Art.AnfrageRein:
                Zeigen(await Backend.FreundAnnehmenAsync(_key, e.Name));
                break;
            case FreundZeile.Art.Freund:
            case FreundZeile.Art.ImRaum:
                Zeigen(await Backend.RaumEinladenAsync(_key, e.Name));
                break;
        }
    }

    // Rechtsklick auf eine Zeile: ablehnen, zurueckziehen oder entfernen.
    private ContextMenuStrip Menue(Eintrag e)
    {
        var karte = new ContextMenuStrip { BackColor = Th.Card, ForeColor = Th.Text };
        var aktion = new ToolStripMenuItem(e.Rolle switch
        {
            FreundZeile.Art.AnfrageRein => Loc.T("Ablehnen"),
            FreundZeile.Art.AnfrageRaus => Loc.T("Anfrage zurückziehen"),
            _ => Loc.T("Aus der Freundesliste entfernen"),
        });
        aktion.Click += async (a, b) =>
        {
            // The same remove call serves declining, withdrawing and removing; only the menu text
            // differs by role.
            var s = await Backend.FreundEntfernenAsync(_key, e.Name);
            Zeigen(s);
        };
        karte.Items.Add(aktion);
        return karte;
    }

    // Hinzufuegen: per Knopf oder per Enter im Namensfeld.
    private async Task Anfragen()
    {
        var name = _name.Text.Trim();
        // An empty or blank name sends nothing.
        if (name.Length == 0) { return; }
        var s = await Backend.FreundAnfragenAsync(_key, name);
        // A null result means the request failed; the field keeps its text so the name can be
        // corrected.
        if (s is null)
        {
            // Warum es nicht ging, kommt nicht zurueck; der Hinweis passt
            // fuer jeden Grund.
            MessageBox.Show(this, Loc.T("Das hat nicht geklappt - gibt es den Namen so?"),
                            Loc.T("Freunde"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        // Clearing the field fires TextChanged, which with under two letters clears suggestions
        // too.
        _name.Text = "";
        VorschlaegeZeigen([]);
        Zeigen(s);
    }

    // ---- Fuer die Tests ----------------------------------------------------

    internal void ProbeStand(Backend.FreundeStand s) => Zeigen(s);
    internal List<string> ProbeNamen() => Zeilen().Select(e => e.Name).ToList();
    internal void ProbeVorschlaege(string[] namen) => VorschlaegeZeigen(namen);
    internal (bool offen, int oben, int hoehe, int kinder) ProbeVorschlagsLage()
        => (_vorschlaege.Visible, _vorschlaege.Top, _vorschlaege.Height, _vorschlaege.Controls.Count);
    // Unterkante des Namensfelds.
    internal int ProbeFeldUnterkante => _name.Parent?.Bottom ?? 0;

    // Zahl der Zeilen, ob die Liste schiebt, ihre Hoehe und die Breite der ersten Zeile.
    internal (int zahl, bool schiebt, int hoehe, int niedrig) ProbeListenLage()
        => (_liste.Controls.OfType<FreundZeile>().Count(), _liste.VerticalScroll.Visible,
            _liste.Height, _liste.Controls.OfType<FreundZeile>().Select(z => z.Width).FirstOrDefault());

    // Wie viele Zeilen ohne Schiebeleiste in die Liste passen.
    internal static int ProbeSichtbareZeilen => FreundeFenster.JeSeite;

    internal string ProbeFusstext => _fuss.Text;
}
