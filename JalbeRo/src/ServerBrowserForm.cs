/*
 * Shows a fixed-size dialog with one owner-drawn row per server and hands the chosen ServerEntry
 * to the join callback. The constructor fills the ListBox from the same list it stores, so a row's
 * index is its server's index. Beitreten checks the selection, asks for one in the hint label when
 * none is valid, and otherwise calls join and closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace JalbeRo;

// Die Serverliste zum Aussuchen: ein Eintrag je Server, "Beitreten" (oder Doppelklick)
// gibt den gewaehlten an das Hauptfenster weiter und schliesst das Fenster.
public sealed class ServerBrowserForm : Form
{
    private readonly List<ServerEntry> _servers;
    private readonly Action<ServerEntry> _join;
    private readonly ListBox _liste;
    private readonly Label _hinweis;

    public ServerBrowserForm(List<ServerEntry> servers, Action<ServerEntry> join)
    {
        (_servers, _join) = (servers, join);
        Text = Loc.T("Server");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(420, 320);
        Font = Th.UI(9.5f);

        _liste = new ListBox
        {
            Location = new Point(16, 16), Size = new Size(388, 236), BorderStyle = BorderStyle.FixedSingle,
            IntegralHeight = false, ItemHeight = 22, DrawMode = DrawMode.OwnerDrawFixed,
        };
        // Rows hold the Display text as it is at this moment; later changes to Spieler or Ping on
        // an entry do not update them.
        foreach (var s in servers) _liste.Items.Add(s.Display);
        _liste.DrawItem += Zeile;
        _liste.DoubleClick += (_, _) => Beitreten();
        _hinweis = new Label { Location = new Point(16, 262), Size = new Size(270, 40), ForeColor = Th.Muted };
        var beitreten = new Button
        {
            Text = Loc.T("Beitreten"), Location = new Point(296, 270), Size = new Size(108, 32), FlatStyle = FlatStyle.Flat,
            BackColor = Th.Accent, ForeColor = Color.White,
        };
        beitreten.FlatAppearance.BorderColor = Th.AccentHot;
        beitreten.Click += (_, _) => Beitreten();
        // Enter then runs Beitreten the same way as the button and a double-click.
        AcceptButton = beitreten;
        Controls.AddRange(new Control[] { _liste, _hinweis, beitreten });
        Th.Anwenden(this);
        // Set after Th.Anwenden, so this background is the one that stays on the list.
        _liste.BackColor = Th.Input;
    }

    void Zeile(object? sender, DrawItemEventArgs e)
    {
        if (e.Index < 0) return;
        bool gewaehlt = (e.State & DrawItemState.Selected) != 0;
        using (var b = new SolidBrush(gewaehlt ? Th.Hover : Th.Input)) e.Graphics.FillRectangle(b, e.Bounds);
        // A selected row gets a 3-pixel accent bar at its left edge; the text starts 10 pixels in
        // to clear it.
        if (gewaehlt) using (var a = new SolidBrush(Th.Accent)) e.Graphics.FillRectangle(a, e.Bounds.X, e.Bounds.Y, 3, e.Bounds.Height);
        TextRenderer.DrawText(e.Graphics, _liste.Items[e.Index].ToString(), Font,
            new Rectangle(e.Bounds.X + 10, e.Bounds.Y, e.Bounds.Width - 12, e.Bounds.Height), Th.Text,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
    }

    void Beitreten()
    {
        int i = _liste.SelectedIndex;
        // Nothing selected gives -1 and shows the hint; the upper bound keeps a row past the end
        // of _servers out.
        if (i < 0 || i >= _servers.Count)
        {
            _hinweis.Text = Loc.T("Bitte einen Server aus der Liste auswählen.");
            return;
        }
        _join(_servers[i]);
        Close();
    }
}
