/*
 * Holds the main form's setup and runtime helpers: a modal prompt for an announcement, shutdown of
 * the radio connection and other resources, a five-minute update check, and a one-time automatic
 * re-login after an update. It also handles first-start installation hints, the server list and
 * the connection card. The right-hand card holds the friends list and a restart button, which one
 * restart path presses without the user and the other after a confirmation. Friend actions go to
 * Backend, and whatever stand it returns is fed back into FreundeZeigen, so the list always shows
 * the server's latest answer.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace JalbeRo;

public partial class MainForm : Form
{
    // Fragt den Text einer Durchsage an alle Spieler ab (null bei Abbruch).
    private string? PromptDurchsage()
    {
        // Breite is the client width and Rand the side margin, so the text box spans 430 - 2*16 =
        // 398 pixels.
        const int Breite = 430, Rand = 16;
        // Built fresh per call and disposed on return; TopMost keeps the prompt above other
        // windows.
        using var dlg = new Form
        {
            Text = "Durchsage an alle Spieler",
            FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen,
            ClientSize = new Size(Breite, 118), MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, TopMost = true,
            BackColor = Th.Bg, ForeColor = Th.Text, Font = Th.UI(9.5f)
        };
        var box = new TextBox
        {
            Location = new Point(Rand, 18), Size = new Size(Breite - Rand * 2, 26),
            MaxLength = 200, BorderStyle = BorderStyle.FixedSingle, BackColor = Th.Input, ForeColor = Th.Text
        };
        // The two buttons sit side by side at x 238 and 330, each 84 wide, so Abbrechen ends at
        // 414, the same 16 pixels from the right edge as the box.
        var senden = new GlyphButton { Text = "Senden", Primary = true, Glyph = "\uE720", Location = new Point(238, 64), Size = new Size(84, 34) };
        var abbrechen = new GlyphButton { Text = "Abbrechen", Glyph = "\uE72C", Location = new Point(330, 64), Size = new Size(84, 34) };
        senden.Click += (_, _) => dlg.DialogResult = DialogResult.OK;
        abbrechen.Click += (_, _) => dlg.DialogResult = DialogResult.Cancel;
        // Enter in the box counts as Senden; SuppressKeyPress keeps the key from reaching the
        // single-line box after the dialog has been told to close.
        box.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { dlg.DialogResult = DialogResult.OK; e.SuppressKeyPress = true; } };
        dlg.Controls.Add(box); dlg.Controls.Add(senden); dlg.Controls.Add(abbrechen);
        // KeyPreview lets the form see Escape first, so Cancel works whichever control has focus.
        dlg.KeyPreview = true;
        dlg.KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) dlg.DialogResult = DialogResult.Cancel; };
        // Focus is set on Shown, after the window exists, so typing can start at once.
        dlg.Shown += (_, _) => box.Focus();
        // Returns the trimmed text on OK, so an all-blank entry comes back as an empty string
        // rather than null; callers must treat that case themselves.
        return dlg.ShowDialog(this) == DialogResult.OK ? box.Text.Trim() : null;
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Die Funkverbindung schliesst beim Programmende selbst - sonst stuende an den
        // Freunden bis zum Herunterfahren der Leitung "gerade mitspielend".
        try { _funkClient?.Stop(); } catch { }
        // Each stop has its own try, so one failing shutdown does not skip the ones after it.
        try { _funkStatic.Stop(); } catch { }
        try { _funkRing.Stop(); } catch { }
        // The field is cleared after Dispose so nothing later touches a disposed object.
        try { _schilder?.Dispose(); _schilder = null; } catch { }
        base.OnFormClosed(e);
    }

    // ------------------------------------------------------------------
    //  Prüft alle paar Minuten, ob eine neue Version veröffentlicht wurde.
    //  Findet sie eine, wird gefragt, ob aktualisiert werden soll - Nein kommt danach
    //  hier nicht wieder.
    // ------------------------------------------------------------------
    private void StartUpdateWatch()
    {
        // Five minutes in milliseconds: 5 * 60 * 1000 = 300000. A Windows Forms timer ticks on the
        // UI thread, so the handler may show dialogs directly.
        _updateTimer = new System.Windows.Forms.Timer { Interval = 5 * 60 * 1000 };
        _updateTimer.Tick += async (_, _) => await CheckUpdateWhileRunning();
        _updateTimer.Start();
    }

    private async Task CheckUpdateWhileRunning()
    {
        // _updatePrompting keeps a later tick from opening a second dialog while the first is
        // still open, and _updateDeclined stops all further prompts in this run after a Cancel.
        if (_updatePrompting || _updateDeclined || _account == null || Hosting.ImLauncher)
            return; // (der Start-Launcher prueft selbst beim Start - parallel waeren es zwei Fenster)
        var info = await Updater.GetLatestAsync();
        if (info == null || !Updater.IsNewer(info.version, Updater.CurrentVersion))
            return;
        // Set before any await-free UI work and reset in finally, so an exception from the dialog
        // cannot leave prompting blocked for good.
        _updatePrompting = true;
        try
        {
            // Nach der Aktualisierung meldet sich das Programm selbst wieder an.
            SavePostUpdateLogin(_account.Username, _sessionPass);
            using var dlg = new UpdateForm(info, _account.MpKey);
            // Only Cancel counts as refusal; any other dialog result leaves later ticks free to
            // ask again.
            if (dlg.ShowDialog(this) == DialogResult.Cancel)
                _updateDeclined = true;
        }
        finally
        {
            _updatePrompting = false;
        }
    }

    // ------------------------------------------------------------------
    //  Nach einer Aktualisierung wieder anmelden - ohne noch einmal zu fragen.
    // ------------------------------------------------------------------
    private void SavePostUpdateLogin(string user, string? pass)
    {
        // Nothing is stored without both a user name and a password, so sessions without a known
        // password never arm the automatic re-login.
        if (user.Length == 0 || string.IsNullOrEmpty(pass)) return;
        // The password goes through Secret.Protect and is stored only in that form, next to a "1"
        // flag that TryPostUpdateLogin checks.
        Settings.Save(new Dictionary<string, string>
        {
            ["postupdate"] = "1",
            ["postupdate_user"] = user,
            ["postupdate_pass"] = Secret.Protect(pass),
        });
    }

    /// Liegt nach einer Aktualisierung ein Anmeldewunsch vor, wird er jetzt gestellt.
    private async Task<Account?> TryPostUpdateLogin()
    {
        // Only the exact value "1" arms the re-login; any other value, including the "0" written
        // below, skips it.
        if (Settings.Get("postupdate", "") != "1") return null;
        var user = Settings.Get("postupdate_user", "");
        var pass = Secret.Unprotect(Settings.Get("postupdate_pass", ""));
        // The stored request is cleared before the login is tried, so it is used once: a failed or
        // throwing login is not repeated on the next start.
        Settings.Save(new Dictionary<string, string>
        {
            ["postupdate"] = "0", ["postupdate_user"] = "", ["postupdate_pass"] = "",
        });
        // Without a user name or a non-empty password there is nothing to try, and the caller
        // falls back to its other login paths.
        if (user.Length == 0 || pass.Length == 0) return null;
        try
        {
            // Any exception from the login is swallowed below and treated like a refused login,
            // returning null.
            var (ok, _, account) = await Backend.LoginAsync(user, pass);
            if (ok && account != null)
            {
                // The plain password is kept for this session so a later update can store it again
                // through SavePostUpdateLogin.
                _sessionPass = pass;
                return account;
            }
        }
        catch { }
        return null;
    }

    // ------------------------------------------------------------------
    //  Gemerkte Anmeldung aus Hosting.
    // ------------------------------------------------------------------
    private async Task<Account?> TryGespeicherterLogin()
    {
        // Hosting supplies both the account and its password; the password is only kept when an
        // account came back.
        var (account, pass) = await Hosting.GespeicherteAnmeldungAsync();
        if (account == null) return null;
        _sessionPass = pass;
        return account;
    }

    // ------------------------------------------------------------------
    //  Erster Start: fehlende Voraussetzungen beheben / Plugin automatisch einrichten.
    // ------------------------------------------------------------------
    private void RunFirstTimeSetup()
    {
        try
        {
            // Both installers report their outcome as a plain string, and the branches below
            // compare it with fixed values, so any other value produces no hint.
            var runtimeResult = RuntimeInstaller.EnsureInstalled();
            var pluginResult = PluginInstaller.EnsureInstalled();
            HofAbgleich.Ausfuehren();

            List<string> hinweise = new();
            // A fresh runtime install only adds a line to the summary, while a missing installer
            // or an unclear result asks the user at once with a Yes/No box.
            if (runtimeResult == "installiert") hinweise.Add(".NET 6 (x86) wurde installiert.");
            else if (runtimeResult == "Installer fehlt" || runtimeResult == "unklar")
            {
                if (MessageBox.Show(
                    this,
                    "Auf diesem PC fehlt die Laufzeitumgebung .NET 6 (x86).\n\n"
                    + "Ohne sie kann OMSI das JalbeRo-Plugin nicht laden – "
                    + "das Verbinden scheitert dann mit einer Zeitüberschreitung.\n\n"
                    + "Jetzt die Download-Seite von Microsoft öffnen?\n"
                    + "Dort unter \"Run desktop apps\" die Variante x86 wählen (nicht x64).\n\n"
                    + "Danach OMSI neu starten.",
                    "JalbeRo – .NET 6 (x86) fehlt",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                {
                    try
                    {
                        // Opened through the shell so the default browser handles it; a failure to
                        // launch is ignored.
                        Process.Start(new ProcessStartInfo("https://dotnet.microsoft.com/download/dotnet/6.0") { UseShellExecute = true });
                    }
                    catch { }
                }
            }
            // Plugin outcomes only add hints; they never open their own dialog.
            if (pluginResult == "installiert")
                hinweise.Add("Das OMSI-Plugin wurde in deine OMSI-Installation kopiert.\nBitte OMSI einmal neu starten, damit es geladen wird.");
            else if (pluginResult == "Adminrechte nötig")
                hinweise.Add("Das Plugin konnte nicht automatisch kopiert werden (Adminrechte nötig).\nFühre einmal \"Setup.bat\" als Administrator aus – oder bestätige die Abfrage.");
            else if (pluginResult == "OMSI nicht gefunden")
                hinweise.Add("OMSI 2 wurde nicht gefunden. Kopiere die Dateien aus dem Ordner \"plugins\"\nbitte selbst in den plugins-Ordner deiner OMSI-Installation.");

            // All collected hints appear in one box, separated by blank lines, and nothing appears
            // when there are none. The outer catch means any exception silently ends setup,
            // including before this box.
            if (hinweise.Count > 0)
                MessageBox.Show(this, string.Join("\n\n", hinweise), "JalbeRo – Einrichtung", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch { }
    }

    // ------------------------------------------------------------------
    //  Server-Auswahl
    // ------------------------------------------------------------------
    private async void LoadServers()
    {
        // The list is emptied before the await, so the combo briefly has nothing behind it until
        // the new list arrives.
        _servers.Clear();
        var list = await Backend.GetServersAsync();
        // A null result from the backend falls back to the locally loaded server directory; an
        // empty list is used as it stands.
        _servers.AddRange(list ?? ServerDirectory.Load());
        UpdateServerItems();
        // Fills the combo first with what is known, then asks for live player counts and ping.
        RefreshServers();   // Anzahl Spieler + Ping
    }

    /// Fragt alle Server im Hintergrund nach Anzahl Spielern + Ping.
    private void RefreshServers()
    {
        // Each server is queried in turn on a pool thread, with 900 passed to every query, so the
        // UI stays responsive while waiting.
        Task.Run(() =>
        {
            foreach (var s in _servers)
                ServerDirectory.Query(s, 900);
            // BeginInvoke moves the combo update back to the UI thread; the catch covers the form
            // already being closed when the queries finish.
            try { BeginInvoke(new Action(UpdateServerItems)); } catch { }
        });
    }

    private void UpdateServerItems()
    {
        // The selection is restored by position, not by server, so a reordered list can point the
        // same index at a different entry.
        int selected = _server.SelectedIndex;
        _server.BeginUpdate();
        _server.Items.Clear();
        foreach (var s in _servers) _server.Items.Add(s.Display);
        // An index still in range is kept; otherwise the first entry is chosen, and an empty list
        // stays unselected.
        if (selected >= 0 && selected < _server.Items.Count) _server.SelectedIndex = selected;
        else if (_server.Items.Count > 0) _server.SelectedIndex = 0;
        _server.EndUpdate();
    }

    // ------------------------------------------------------------------
    //  Karte „Verbindung": Serverwahl, Beitritts-Schlüssel und Verbinden-Knopf
    // ------------------------------------------------------------------
    private void BuildConnectionCard()
    {
        const int KRand = 18;
        // The card is anchored top-left so it stays put when the window widens, while the status
        // card on the right follows the right edge.
        var card = NewCard(20, KartenOben, 348, 380, "Verbindung", "\uE707", AnchorStyles.Top | AnchorStyles.Left);

        _server = AddServerCombo(card, 46, "Server");
        // Each time the list opens, the live data is queried again.
        _server.DropDown += (_, _) => RefreshServers();

        // Placed from the right edge: card.Width - 36 - 62, and anchored right so it stays in that
        // corner when the card resizes.
        var browse = new LinkLabel
        {
            Text = "Übersicht", AutoSize = true,
            Font = Th.UI(8.5f), BackColor = Th.Card,
            LinkColor = Th.Accent, ActiveLinkColor = Th.AccentHot, DisabledLinkColor = Th.Muted, LinkBehavior = LinkBehavior.HoverUnderline,
            Location = new Point(card.Width - KRand * 2 - 62, 48), Anchor = AnchorStyles.Top | AnchorStyles.Right,
        };
        browse.LinkClicked += (_, _) => OpenServerBrowser();
        card.Controls.Add(browse);
        // Brought to the front so it is drawn above the server combo it overlaps.
        browse.BringToFront();

        // The join key is prefilled from the stored "joinkey" setting, or empty when none is
        // stored.
        _key = AddField(card, 110, "Beitritts-Schlüssel", Settings.Get("joinkey", ""));

        // Auge am Schlüsselfeld: kurz prüfen, was man getippt hat
        AddKeyRevealEye();

        // The button spans 312 pixels from the 18-pixel margin and is anchored on both sides, so
        // it widens with the card.
        _connect = Button("Verbinden", "\uE74E",
            KRand, HakenOben, 312, primary: true);
        _connect.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        _connect.Click += (_, _) => ToggleConnection();
        card.Controls.Add(_connect);

        // Hinweis unten plaziert
        var privacyInfo = new Label
        {
            Text = Loc.T("Vor dem Verbinden in OMSI die Kollisionen ausschalten (Optionen ▸ Fahrzeuge). Sonst schieben Mitspielerbusse dich von der Strasse."),
            Location = new Point(20, 228), Size = new Size(card.Width - 40, 40),
            ForeColor = Th.Muted, Font = Th.UI(8f), BackColor = Color.Transparent,
        };
        card.Controls.Add(privacyInfo);
    }

    // Das Auge rechts im Feld, klein und ruhig
    private void AddKeyRevealEye()
    {
        // The eye must be added after AddField, because it reads the key field's parent and
        // resizes the field itself. The field starts masked.
        _key.UseSystemPasswordChar = true;
        var form = (Panel)_key.Parent!;
        // das Feld rückt vom Rand, damit das Auge seinen eigenen Platz im Feld hat
        _key.Width -= 30;
        var eye = new Label
        {
            Text = "\uE7B3", Font = Th.Icon(10f), ForeColor = Th.Muted, BackColor = Th.Input,
            AutoSize = false, TextAlign = ContentAlignment.MiddleCenter,
            Size = new Size(26, 22), Location = new Point(form.Width - 33, 6),
            Anchor = AnchorStyles.Top | AnchorStyles.Right, Cursor = Cursors.Hand,
        };
        // Each click flips the masking; the eye is muted while the key is hidden and uses the
        // accent colour while it is shown.
        eye.Click += (_, _) =>
        {
            bool hide = !_key.UseSystemPasswordChar;
            _key.UseSystemPasswordChar = hide;
            eye.ForeColor = hide ? Th.Muted : Th.Accent;
        };
        form.Controls.Add(eye);
        eye.BringToFront();
    }

    /// <summary>
    /// Adds a caption on the left and returns only the value label, which starts as a dash for the
    /// caller to fill.
    /// </summary>
    private Label AddStatusLine(Card card, int y, string caption)
    {
        var label = new Label { Text = caption, ForeColor = Th.Muted, AutoSize = true,
            BackColor = Th.Card, Location = new Point(18, y) };
        card.Controls.Add(label);
        // The value label is 210 wide at card.Width - 228, so it ends 18 pixels from the right
        // edge, matching the caption's left margin.
        var value = new Label { Text = "–", ForeColor = Th.Text, Font = Th.Semi(9f), AutoSize = false,
            Size = new Size(210, 18), TextAlign = ContentAlignment.MiddleRight, BackColor = Th.Card,
            Location = new Point(card.Width - 228, y), Anchor = AnchorStyles.Top | AnchorStyles.Right };
        card.Controls.Add(value);
        return value;
    }

    // ------------------------------------------------------------------
    //  Die Freundesliste als Karte rechts.
    // ------------------------------------------------------------------
    private void BuildStatusCard()
    {
        const int KRand = 18;
        // The card is anchored top-right, the mirror of the connection card.
        var s = NewCard(384, KartenOben, 356, 380, "Freunde", "", AnchorStyles.Top | AnchorStyles.Right);
        _statusCard = s;

        // die alte Statusanzeige bleibt nur als unsichtbare Platzhalter erhalten
        _remoteNameState = Versteckt();
        _localState = Versteckt();
        _remoteState = Versteckt();
        _targetState = Versteckt();
        _counters = Versteckt();
        _readbackState = null!;
        _worldState = null!;

        // „Verwalten" im Titelstreifen der Karte - so bleibt das Listenfeld ganz Freundesliste
        var verwalten = Button(Loc.T("Verwalten"), "", s.Width - KRand - 110, 10, 110, false);
        verwalten.Height = 26;
        verwalten.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        verwalten.Click += (_, _) => FreundeOeffnen();
        s.Controls.Add(verwalten);

        // The list is 4 pixels wider on each side than the card margin and anchored on all sides,
        // so it grows with the card.
        _freundeListe = new Panel
        {
            Location = new Point(KRand - 4, 46), Size = new Size(s.Width - (KRand - 4) * 2, 280),
            BackColor = Th.Card, AutoScroll = true, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom,
        };
        s.Controls.Add(_freundeListe);

        _freundeLeer = new Label
        {
            Text = Loc.T("Noch keine Freunde - unter „Verwalten“ anfragen."),
            Location = new Point(4, 10), Size = new Size(s.Width - 40, 34),
            Font = Th.UI(8.5f), ForeColor = Th.Muted, BackColor = Th.Card,
        };
        _freundeListe.Controls.Add(_freundeLeer);
        // The empty-list hint is shown until FreundeZeigen finds at least one row.
        _freundeLeer.Visible = true;

        _problem = new Label { Location = new Point(KRand, 332), Size = new Size(s.Width - KRand * 2, 40),
            ForeColor = Th.Accent, BackColor = Th.Card, Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
        s.Controls.Add(_problem);

        // openOMSI ohne Sitzung: der Knopf erscheint unter der Hinweiszeile (NeustartKnopfZeigen)
        _ooNeustart = Button(Loc.T("openOMSI mit Mitspielern neu starten"), "\uE72C", KRand, 334, s.Width - KRand * 2, primary: true);
        _ooNeustart.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
        _ooNeustart.Visible = false;
        // Both the button and the automatic path run the same restart call off the UI thread.
        _ooNeustart.Click += async (_, _) => await OpenOmsiNeustartKlick();
        s.Controls.Add(_ooNeustart);
        _ooNeustart.BringToFront();
    }

    internal void ProbeOpenOmsiOhneSitzung()
    {
        // Sets the hint first, then shows the button, which shifts the hint above it.
        _problem.Text = Loc.T("openOMSI läuft ohne Mehrspieler – Mitspieler sind so nicht sichtbar.");
        NeustartKnopfZeigen(true);
    }

    // Zeigt oder versteckt den Neustart-Knopf; Hinweiszeile und Liste machen ihm Platz.
    private void NeustartKnopfZeigen(bool sichtbar)
    {
        // Returns early when the state already matches, so the 44-pixel shift is never applied
        // twice in the same direction.
        if (_ooNeustart == null || _ooNeustart.Visible == sichtbar) return;
        _ooNeustart.Visible = sichtbar;
        // Showing moves the problem line up from 332 to 288 and shrinks the list from 280 to 236;
        // hiding reverses both.
        int verschub = sichtbar ? -44 : 44;
        _problem.Top += verschub;
        if (_freundeListe != null)
            _freundeListe.Height += verschub;
    }

    private void NeoSelbstNeustartPruefen()
    {
        // While the engine is stopped the flag is reset, so each new session gets one automatic
        // restart.
        if (!_engine.Running)
        {
            _neoSelbstNeustart = false; // neue Sitzung kriegt neuen Anlauf
            return;
        }
        // Runs at most once per session, and only when the engine reports both neoOMSI active and
        // a restart as possible.
        if (_neoSelbstNeustart || !_engine.NeoOmsiAktiv || !_engine.OpenOmsiNeustartMoeglich)
            return;
        // der Busstand muss noch frisch sein (hoechstens zwei Minuten alt)
        if (DateTime.UtcNow - _engine.OpenOmsiBusSeit > TimeSpan.FromMinutes(2))
            return;
        // nur bei einem frisch gestarteten Lauf
        if (!NeoOmsi.FrischGestartet(TimeSpan.FromMinutes(15)))
            return;
        // The flag is set before the restart starts, so later checks do not start a second one
        // while it runs.
        _neoSelbstNeustart = true;
        // Started without awaiting; NeoSelbstNeustartAsync reports its own errors.
        _ = NeoSelbstNeustartAsync();
    }

    private async Task NeoSelbstNeustartAsync()
    {
        // Logs the reason together with the session details before anything changes.
        _engine.LogZeile("neoOMSI laeuft ohne Sitzung - Neustart mit Sitzung von selbst. " + NeoOmsi.SitzungsAuskunft());
        if (_ooNeustart != null) _ooNeustart.Enabled = false;
        _problem.Text = Loc.T("neoOMSI startet neu – diesmal mit Mitspielern. Die Karte lädt dabei noch einmal.");
        // The restart runs on a pool thread and returns an error text; an empty string means it
        // worked.
        string fehler = await Task.Run(() => _engine.OpenOmsiMitSitzungNeustarten());
        if (_ooNeustart != null) _ooNeustart.Enabled = true;
        // Only a non-empty error text produces a warning; on success the problem line keeps the
        // restart message.
        if (fehler.Length > 0)
            Warn(Loc.T("openOMSI ließ sich nicht neu starten:") + " " + Loc.Meldung(fehler));
    }

    private async Task OpenOmsiNeustartKlick()
    {
        // Nothing happens while the engine reports no restart as possible, even if the button is
        // visible.
        if (_ooNeustart == null || !_engine.OpenOmsiNeustartMoeglich) return;
        if (MessageBox.Show(this,
            Loc.T("openOMSI wird beendet und an derselben Stelle neu gestartet – mit demselben Bus, derselben Uhrzeit und deinem Dienst, diesmal mit Mitspielern. Die Karte lädt dabei neu.\n\nJetzt neu starten?"),
            "JalbeRo", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        // The button is disabled for the duration so a second click cannot start a parallel
        // restart.
        _ooNeustart.Enabled = false;
        _problem.Text = Loc.T("openOMSI startet neu – mit Mitspielern …");
        string fehler = await Task.Run(() => _engine.OpenOmsiMitSitzungNeustarten());
        _ooNeustart.Enabled = true;
        if (fehler.Length > 0)
            Warn(Loc.T("openOMSI ließ sich nicht neu starten:") + " " + Loc.Meldung(fehler));
    }

    // unsichtbare Platzhalter fuer die alte Statusanzeige
    private static Label Versteckt() => new() { Text = "–", AutoSize = false, Visible = false };

    /// Die Freundesliste neu aufbauen (vom Freunde-Funk geliefert).
    internal void FreundeZeigen(Backend.FreundeStand? f)
    {
        // A null stand leaves the current list untouched.
        if (_freundeListe == null || _freundeLeer == null || f == null) return;
        // Kept so the list can be rebuilt after a resize.
        _letzteFreunde = f; // fuer das Neuzeichnen beim Groesse-Aendern merken
        // AutoScrollPosition reads back negative, so it is negated to get a positive offset to
        // restore later.
        int scrollPos = -_freundeListe.AutoScrollPosition.Y;
        _freundeListe.SuspendLayout();
        // Scrolled to the top first, because new row positions are taken relative to the visible
        // origin.
        _freundeListe.AutoScrollPosition = new Point(0, 0); // sonst zeichnet die neue Zeile versetzt
        // A copied list is walked, because disposing a row removes it from the collection being
        // read; the empty hint is not a FreundZeile and survives.
        foreach (Control c in _freundeListe.Controls.OfType<Control>().ToList())
            if (c is FreundZeile) c.Dispose();
        _freundeZeilen.Clear();
        int y = 0;
        // Liste voll genug → Rollbalken rechts. Den Platz reservieren, sonst laeuft in jeder
        // Zeile der Taste "Einladen" der Rand davon.
        int sbw = Freundeszahl(f) > Math.Max(1, _freundeListe.ClientSize.Height / 58)
                  ? SystemInformation.VerticalScrollBarWidth : 0;
        int breite = _freundeListe.ClientSize.Width - sbw;
        if (f != null)
            {
                // Incoming requests come first, each recorded as a request that is not in the
                // room.
                foreach (var a in f.AnfragenRein)
                {
                    var z = new FreundZeile(a, FreundZeile.Art.AnfrageRein, Loc.T("möchte befreundet sein"), Loc.T("Annehmen"), "", breite);
                    z.Location = new Point(0, y);
                    _freundeListe.Controls.Add(z);
                    _freundeZeilen.Add((a, true, false));
                    y += FreundZeile.Hoehe;
                }
                // Online vor offline; innerhalb desselben Status alphabetisch.
                foreach (var fr in f.Freunde.OrderByDescending(x => FreundZeile.IstOnline(x.Status, x.ImRaum))
                                             .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
                {
                    var z = new FreundZeile(fr.Name, fr.ImRaum ? FreundZeile.Art.ImRaum : FreundZeile.Art.Offline,
                        FreundZeile.StatusSatz(fr.Status, fr.ImRaum, fr.Karte), fr.ImRaum ? Loc.T("Beitreten") : Loc.T("Einladen"), fr.Status, breite);
                    z.Location = new Point(0, y);
                    _freundeListe.Controls.Add(z);
                    // Each tuple holds the name, whether it is a request, and whether the friend
                    // is in the room, in display order.
                    _freundeZeilen.Add((fr.Name, false, fr.ImRaum));
                    y += FreundZeile.Hoehe;
                }
            }
        _freundeListe.ResumeLayout();
        // The earlier scroll offset is restored only when the list was scrolled at all.
        if (scrollPos > 0)
            _freundeListe.AutoScrollPosition = new Point(0, scrollPos);
        // The empty hint reflects the rows just built, covering both requests and friends.
        _freundeLeer.Visible = _freundeZeilen.Count == 0;
    }

    /// <summary>
    /// Returns the names in the order shown, requests first.
    /// </summary>
    internal List<string> ProbeFreundeNamen() => _freundeZeilen.Select(z => z.Item1).ToList();


    // Wie viele Einträge die Liste insgesamt zeigt - für die Entscheidung, ob ein Rollbalken kommt.
    private static int Freundeszahl(Backend.FreundeStand? f)
        => f == null ? 0 : f.AnfragenRein.Length + f.Freunde.Length;

    /// Kontextmenü zu einem Eintrag der Freundesliste.
    private void FreundeMenue(Control wo, Point ort, string name, bool anfrage, bool imRaum)
    {
        // A new menu is built per call with the card colours and no image margin.
        var m = new ContextMenuStrip();
        m.ShowImageMargin = false;
        m.BackColor = Th.Card; m.ForeColor = Th.Text;
        m.Renderer = new ToolStripProfessionalRenderer();

        if (anfrage)
        {
            // Rejecting a request sends the same "entfernen" action as removing a friend.
            m.Items.Add(Loc.T("Anfrage annehmen"), null, async (_, _) => await FreundHandelnAsync("annehmen", name));
            m.Items.Add(Loc.T("Ablehnen"), null, async (_, _) => await FreundHandelnAsync("entfernen", name));
        }
        else
        {
            if (imRaum)
                m.Items.Add(Loc.T("ist schon in deinem Raum")).Enabled = false;
            else
                m.Items.Add(Loc.T("In meinen Raum einladen"), null,
                    async (_, _) => await FreundHandelnAsync("einladen", name));
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(Loc.T("Freund entfernen"), null, async (_, _) => await FreundHandelnAsync("entfernen", name));
        }
        m.Show(wo, ort);
    }

    private async Task FreundHandelnAsync(string was, string name)
    {
        // Without an account key no action is sent.
        string key = _account?.MpKey ?? "";
        if (key.Length == 0) return;
        try
        {
            // Inviting needs a room; with no current room code the user is asked whether to open
            // one first, and saying no cancels the invite.
            if (was == "einladen" && Raumcode.Aktuell.Length == 0)
            {
                if (MessageBox.Show(
                        this, string.Format(Loc.T("Du hast keinen Raum. Einen aufmachen und {0} einladen?"), name),
                        Loc.T("Privater Raum"), MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                    != DialogResult.Yes)
                    return;
                // The new room is opened with an empty second argument; if none comes back or the
                // user is not in it, the invite is dropped.
                var raum = await Backend.RaumNeuAsync(key, "");
                if (raum == null || !raum.Drin) return;
                // den neuen Raum anzeigen - sonst weiss man nicht, dass man jetzt
                // gerade in einem Raum sitzt und allein ist
                RaumZeigen(raum);
            }
            // Unknown action names yield null, so the list stays unchanged.
            var neu = was switch
            {
                "einladen" => await Backend.RaumEinladenAsync(key, name),
                "annehmen" => await Backend.FreundAnnehmenAsync(key, name),
                "entfernen" => await Backend.FreundEntfernenAsync(key, name),
                _ => null,
            };
            // Every successful action returns a fresh friends stand, which rebuilds the list at
            // once.
            if (neu != null)
                FreundeZeigen(neu);
            // Rückmeldung beim Einladen: Die Liste zeigt die Person erst, wenn sie wieder
            // zurücksignalisiert - das kann einen Moment dauern, und sonst sieht es nach
            // nichts aus.
            if (was == "einladen" && _raumStand != null)
                _raumStand.Text = string.Format(Loc.T("{0} ist eingeladen."), name);
        }
        catch { }
    }
}
