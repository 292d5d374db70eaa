/*
 * A dialog that lists the repaint options from Engine and requests the chosen one through
 * SetRepaint. A 2 s timer calls Laden again and again, so the list fills in once options exist and
 * the highlight follows the scheme the bus currently wears. Laden keeps _optionen in the same
 * order as the list items, because Zeile and Lackieren index both with the same number.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace JalbeRo;

// Die Repaints des eigenen Busses zum Aussuchen: ein Eintrag je Farbschema, "Lackieren"
// (oder Doppelklick) bittet die Bridge um das gewaehlte. Die Liste kommt erst, wenn die Bridge
// die Farbschemen des Busses gelesen hat, darum wird sie nachgeladen, solange das Fenster offen ist.
public sealed class RepaintForm : Form
{
    private readonly Engine _engine;
    private readonly ListBox _liste;
    private readonly Label _hinweis;
    private readonly Timer _uhr = new() { Interval = 2000 };
    /// <summary>
    /// Parallel to _liste.Items: index i in both refers to the same option.
    /// </summary>
    private List<Bridge.RepaintOption> _optionen = new();
    /// <summary>
    /// -1 until Laden has read the active value.
    /// </summary>
    private int _aktiv = -1;
    /// <summary>
    /// Makes the first Laden fill the list even when an empty result equals the empty starting
    /// list.
    /// </summary>
    private bool _geladen;

    public RepaintForm(Engine engine)
    {
        _engine = engine;
        Text = Loc.T("Repaint");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(420, 360);
        Font = Th.UI(9.5f);

        _liste = new ListBox
        {
            Location = new Point(16, 16), Size = new Size(388, 276), BorderStyle = BorderStyle.FixedSingle,
            IntegralHeight = false, ItemHeight = 22, DrawMode = DrawMode.OwnerDrawFixed,
        };
        // Owner draw: every row is painted in Zeile.
        _liste.DrawItem += Zeile;
        _liste.DoubleClick += (_, _) => Lackieren();
        _hinweis = new Label { Location = new Point(16, 302), Size = new Size(270, 48), ForeColor = Th.Muted };
        var lackieren = new Button
        {
            Text = Loc.T("Lackieren"), Location = new Point(296, 310), Size = new Size(108, 32), FlatStyle = FlatStyle.Flat,
            BackColor = Th.Accent, ForeColor = Color.White,
        };
        lackieren.FlatAppearance.BorderColor = Th.AccentHot;
        lackieren.Click += (_, _) => Lackieren();
        AcceptButton = lackieren;
        Controls.AddRange(new Control[] { _liste, _hinweis, lackieren });
        Th.Anwenden(this);
        _liste.BackColor = Th.Input;
        // Loads at once instead of waiting for the first 2 s tick.
        Laden();
        _uhr.Tick += (_, _) => Laden();
        _uhr.Start();
    }

    // Liste und aktives Schema neu holen; die Auswahl bleibt beim selben Schema
    void Laden()
    {
        var neu = _engine.RepaintOptions();
        int aktiv = _engine.CurrentRepaintFs;
        // A change of the active scheme repaints the rows even when the list itself is unchanged.
        if (aktiv != _aktiv) { _aktiv = aktiv; _liste.Invalidate(); }
        // An unchanged list is not rebuilt, so the selection and scroll position stay as they are.
        if (_geladen && neu.SequenceEqual(_optionen)) return;
        _geladen = true;
        // The selected option is remembered by its value, because the indices may shift after the
        // rebuild.
        int? gewaehlt = _liste.SelectedIndex >= 0 ? _optionen[_liste.SelectedIndex].Fs : null;
        _optionen = neu;
        _liste.BeginUpdate();
        _liste.Items.Clear();
        foreach (var o in neu) _liste.Items.Add(o.Label);
        // Restores the earlier selection, or else selects the active scheme; if neither is in the
        // list, FindIndex gives -1 and nothing is selected.
        _liste.SelectedIndex = neu.FindIndex(o => o.Fs == (gewaehlt ?? _aktiv));
        _liste.EndUpdate();
        // The hint is only set when the list is empty: the engine's status if it has one,
        // otherwise the prompt to connect first.
        if (neu.Count == 0)
            _hinweis.Text = _engine.RepaintStatus.Length > 0 ? _engine.RepaintStatus : Loc.T("Keine Repaints gefunden - erst mit OMSI verbinden.");
    }

    void Zeile(object? sender, DrawItemEventArgs e)
    {
        // The list box can pass index -1, and there is no row to draw for it.
        if (e.Index < 0) return;
        bool gewaehlt = (e.State & DrawItemState.Selected) != 0;
        using (var b = new SolidBrush(gewaehlt ? Th.Hover : Th.Input)) e.Graphics.FillRectangle(b, e.Bounds);
        if (gewaehlt) using (var a = new SolidBrush(Th.Accent)) e.Graphics.FillRectangle(a, e.Bounds.X, e.Bounds.Y, 3, e.Bounds.Height);
        // Das Schema, das der Bus gerade traegt, steht in der Akzentfarbe
        bool aktiv = e.Index < _optionen.Count && _optionen[e.Index].Fs == _aktiv;
        TextRenderer.DrawText(e.Graphics, _liste.Items[e.Index].ToString(), Font,
            new Rectangle(e.Bounds.X + 10, e.Bounds.Y, e.Bounds.Width - 12, e.Bounds.Height), aktiv ? Th.Accent : Th.Text,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
    }

    void Lackieren()
    {
        int i = _liste.SelectedIndex;
        // Covers both an empty list and no selection.
        if (i < 0 || i >= _optionen.Count)
        {
            _hinweis.Text = Loc.T("Bitte ein Repaint aus der Liste auswählen.");
            return;
        }
        _engine.SetRepaint(_optionen[i].Fs);
        _hinweis.Text = Loc.T("Repaint angefordert: ") + _optionen[i].Label;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _uhr.Dispose();
        base.Dispose(disposing);
    }
}
