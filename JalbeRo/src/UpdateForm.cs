using System;
using System.Drawing;
using System.Windows.Forms;

namespace JalbeRo;

// Die Frage nach einer neuen Version: was neu ist, dazu "Ja, installieren" oder "Nein".
// Ja laedt und installiert ueber den Updater und beendet danach das Programm, damit das
// Skript die Dateien ersetzen kann. Nein (auch Esc) schliesst mit Cancel.
public sealed class UpdateForm : Form
{
    private readonly string _mpkey;
    private readonly Button _ja, _nein;
    private readonly Label _stand;
    private readonly ProgressBar _balken;
    private bool _laeuft;

    public UpdateForm(Updater.Info info, string mpkey)
    {
        _mpkey = mpkey;
        Text = Loc.T("Update verfügbar");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(440, 300);
        Font = Th.UI(9.5f);

        var titel = new Label
        {
            Text = Loc.T("Neue Version verfügbar"), Font = Th.Semi(13f), AutoSize = true, Location = new Point(20, 16),
        };
        var version = new Label
        {
            Text = Updater.CurrentVersion + "  →  " + info.version, ForeColor = Th.Muted, AutoSize = true,
            Location = new Point(22, 48),
        };
        var notizen = new TextBox
        {
            Text = (info.notes ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n"), Multiline = true, ReadOnly = true,
            ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.FixedSingle,
            Location = new Point(20, 76), Size = new Size(400, 140),
        };
        _stand = new Label { AutoSize = false, Location = new Point(20, 222), Size = new Size(400, 18), ForeColor = Th.Muted };
        _balken = new ProgressBar { Location = new Point(20, 242), Size = new Size(400, 8), Visible = false };
        _ja = Knopf(Loc.T("Ja, installieren"), 220, true);
        _nein = Knopf(Loc.T("Nein"), 330, false);
        _ja.Click += async (_, _) => await Installieren();
        _nein.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        CancelButton = _nein;
        AcceptButton = _ja;
        Controls.AddRange(new Control[] { titel, version, notizen, _stand, _balken, _ja, _nein });
        Th.Anwenden(this);
        // Waehrend geladen wird, laesst sich das Fenster nicht wegklicken
        FormClosing += (_, e) => { if (_laeuft) e.Cancel = true; };
    }

    Button Knopf(string text, int x, bool primaer)
    {
        var b = new Button
        {
            Text = text, Location = new Point(x, 258), Size = new Size(primaer ? 104 : 90, 30), FlatStyle = FlatStyle.Flat,
            BackColor = primaer ? Th.Accent : Th.Input, ForeColor = primaer ? Color.White : Th.Text,
        };
        b.FlatAppearance.BorderColor = primaer ? Th.AccentHot : Th.Line;
        return b;
    }

    async Task Installieren()
    {
        _laeuft = true;
        _ja.Enabled = _nein.Enabled = false;
        _balken.Visible = true;
        _stand.Text = Loc.T("Lade Update …");
        var fortschritt = new Progress<(string key, int pct)>(p =>
        {
            _balken.Style = p.pct < 0 ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
            if (p.pct >= 0) _balken.Value = Math.Min(100, p.pct);
        });
        bool ok = await Updater.DownloadAndInstallAsync(_mpkey, fortschritt);
        _laeuft = false;
        if (!ok)
        {
            _stand.Text = Loc.T("Update fehlgeschlagen");
            _balken.Visible = false;
            _ja.Enabled = _nein.Enabled = true;
            return;
        }
        // Das Skript wartet, bis dieses Programm beendet ist, und startet es dann neu
        _stand.Text = Loc.T("Update installiert – Neustart …");
        DialogResult = DialogResult.OK;
        Close();
        Application.Exit();
    }
}
