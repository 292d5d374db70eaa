/*
 * Provides a fixed-size dialog for logging in or registering an account, with two stacked panels
 * switched by tab buttons and one shared status label. The constructor prefills the last username
 * from Settings, and prefills the password only when the stored remember flag is "1" and the
 * decrypted value is non-empty. Both actions follow the same path: fields are validated, Busy
 * disables both buttons, the Backend call is awaited, then Done re-enables the buttons. On
 * success, Done stores Account, saves the username, sets DialogResult.OK and closes the form. On
 * failure it shows the returned message. The DE/EN buttons switch the language and re-localize the
 * whole form in place.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JalbeRo
{
    /// <summary>
    /// Anmelden / Registrieren.
    /// </summary>
    public sealed class LoginForm : Form
    {
        /// <summary>
        /// Set only by Done after a successful login or registration, and null otherwise.
        /// </summary>
        public Account? Account { get; private set; }
        /// <summary>
        /// Filled only by a successful login, so it stays empty after a registration.
        /// </summary>
        public string Password { get; private set; } = "";

        private GlyphButton _langDe = null!;
        private GlyphButton _langEn = null!;

        private const string PrivacyUrl = "https://portal.example/datenschutz.php";
        private const string TermsUrl = "https://portal.example/nutzungsbedingungen.php";

        /// <summary>
        /// On each tab button, Primary marks the active tab, and ShowTab keeps the two in opposite
        /// states.
        /// </summary>
        private readonly GlyphButton _tabLogin, _tabReg;
        private readonly Panel _panelLogin, _panelReg;
        private readonly TextBox _lUser, _lPass, _rUser, _rPass, _rEmail;
        private readonly Haken _remember;
        private readonly GlyphButton _doLogin, _doReg;
        private readonly Label _status;

        public LoginForm()
        {
            Text = "JalbeRo";
            ClientSize = new Size(400, 470);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Th.Bg; ForeColor = Th.Text; Font = Th.UI(9f);

            var title = new Label { Text = "JalbeRo", Font = Th.UI(16f), ForeColor = Th.Text, AutoSize = true, Location = new Point(24, 18) };
            var sub = new Label { Text = "Fahre gemeinsam mit anderen Spielern", ForeColor = Th.Muted, AutoSize = true, Location = new Point(26, 50) };
            Controls.Add(title); Controls.Add(sub);

            _tabLogin = new GlyphButton { Text = "Anmelden", Location = new Point(24, 84), Size = new Size(170, 36), Font = Th.UI(10f), Primary = true };
            _tabReg = new GlyphButton { Text = "Registrieren", Location = new Point(206, 84), Size = new Size(170, 36), Font = Th.UI(10f), Primary = false };
            _tabLogin.Click += (_, _) => ShowTab(true);
            _tabReg.Click += (_, _) => ShowTab(false);
            Controls.Add(_tabLogin); Controls.Add(_tabReg);

            // Both panels share the same location and size, and only one is visible at a time.
            _panelLogin = new Panel { Location = new Point(0, 130), Size = new Size(400, 250), BackColor = Th.Bg };
            // Each Field call uses about 54 pixels of height: a caption at y and the input box at
            // y + 20, which is why the y values step 6, 60, 114.
            _lUser = Field(_panelLogin, "Benutzername", 6, false);
            _lPass = Field(_panelLogin, "Passwort", 60, true);
            // Passwort merken — der Haken unter dem Passwortfeld steuert das Vorbefüllen
            // beim nächsten Start.
            _remember = new Haken { Text = "Passwort merken", Location = new Point(24, 120), Size = new Size(200, 24), Checked = false, BackColor = Th.Bg };
            _panelLogin.Controls.Add(_remember);
            _doLogin = new GlyphButton { Text = "Anmelden", Location = new Point(24, 158), Size = new Size(352, 42), Font = Th.UI(10.5f), Primary = true };
            _doLogin.Click += async (_, _) => await DoLogin();
            _panelLogin.Controls.Add(_doLogin);
            Controls.Add(_panelLogin);

            _panelReg = new Panel { Location = new Point(0, 130), Size = new Size(400, 250), BackColor = Th.Bg, Visible = false };
            _rUser = Field(_panelReg, "Benutzername", 6, false);
            _rPass = Field(_panelReg, "Passwort (mind. 6 Zeichen)", 60, true);
            _rEmail = Field(_panelReg, "E-Mail", 114, false);
            _doReg = new GlyphButton { Text = "Konto erstellen", Location = new Point(24, 170), Size = new Size(352, 42), Font = Th.UI(10.5f), Primary = true };
            _doReg.Click += async (_, _) => await DoRegister();
            _panelReg.Controls.Add(_doReg);
            Controls.Add(_panelReg);

            // The status label sits at y 400, below the panels, which end at 130 + 250 = 380.
            _status = new Label { Text = "", ForeColor = Th.Muted, AutoSize = false, Size = new Size(352, 20), Location = new Point(24, 400) };
            Controls.Add(_status);
            // Ein langer Satz waechst nach oben ueber den Rand der Felder, statt abgeschnitten zu werden.
            _status.TextChanged += (_, _) => MainForm.NachObenEinpassen(_status, 20, 56);
            // Keeps the label drawn above the panels when its height grows upward over them.
            _status.BringToFront();

            var pp = new LinkLabel { Text = "Datenschutzerklärung", AutoSize = true, Location = new Point(24, 428), LinkColor = Th.Muted, ActiveLinkColor = Th.Accent, VisitedLinkColor = Th.Muted, BackColor = Th.Bg, Font = Th.UI(8.5f), LinkBehavior = LinkBehavior.HoverUnderline };
            pp.LinkClicked += (_, _) => OpenUrl(PrivacyUrl);
            Controls.Add(pp);
            var tos = new LinkLabel { Text = "Nutzungsbedingungen", AutoSize = true, Location = new Point(pp.Right + 16, 428), LinkColor = Th.Muted, ActiveLinkColor = Th.Accent, VisitedLinkColor = Th.Muted, BackColor = Th.Bg, Font = Th.UI(8.5f), LinkBehavior = LinkBehavior.HoverUnderline };
            tos.LinkClicked += (_, _) => OpenUrl(TermsUrl);
            Controls.Add(tos);

            // Letztes Konto vorbefüllen: Benutzername immer, gespeichertes Passwort
            // nur wenn "merken" gewählt wurde.
            string lastUser = Settings.Get("accountuser", "");
            if (lastUser.Length > 0) _lUser.Text = lastUser;
            // A stored password is used only if the remember flag is "1" and decryption returns
            // something non-empty. Only then is the checkbox ticked.
            if (Settings.Get("remember", "0") == "1")
            {
                string pass = Secret.Unprotect(Settings.Get("passenc", ""));
                if (pass.Length > 0) { _lPass.Text = pass; _remember.Checked = true; }
            }
            // When a username was restored but no password, focus goes straight to the password
            // box.
            if (_lUser.Text.Length > 0 && _lPass.Text.Length == 0) _lPass.Select();

            BuildLangSwitch();
            // Runs after every control, including the language buttons, has been added to the
            // form.
            Loc.Localize(this);
        }

        /// <summary>DE / EN – Sprachumschalter oben rechts.</summary>
        private void BuildLangSwitch()
        {
            // Both language buttons sit in the top-right corner, 64 pixels apart.
            _langDe = new GlyphButton { Text = "DE", Image = Flags.For("de"), Location = new Point(268, 20), Size = new Size(60, 26), Font = Th.UI(8.5f) };
            _langEn = new GlyphButton { Text = "EN", Image = Flags.For("en"), Location = new Point(332, 20), Size = new Size(60, 26), Font = Th.UI(8.5f) };
            // Each click changes the language, re-localizes all texts and then updates which
            // button is highlighted.
            _langDe.Click += (_, _) => { Loc.Set("de"); Loc.Localize(this); UpdateLangButtons(); };
            _langEn.Click += (_, _) => { Loc.Set("en"); Loc.Localize(this); UpdateLangButtons(); };
            Controls.Add(_langDe);
            Controls.Add(_langEn);
            _langDe.BringToFront();
            _langEn.BringToFront();
            UpdateLangButtons();
        }

        private void UpdateLangButtons()
        {
            // If Loc.Lang is neither "de" nor "en", neither button is highlighted.
            _langDe.Primary = Loc.Lang == "de";
            _langEn.Primary = Loc.Lang == "en";
            _langDe.Invalidate();
            _langEn.Invalidate();
        }

        private void ShowTab(bool login)
        {
            // Switching tabs also clears the status label, so a message from one tab does not
            // linger on the other.
            _panelLogin.Visible = login; _panelReg.Visible = !login;
            _tabLogin.Primary = login; _tabReg.Primary = !login;
            _tabLogin.Invalidate(); _tabReg.Invalidate();
            _status.Text = "";
        }

        /// <summary>
        /// Adds a caption label at y and a 352x30 host panel at y + 20 that paints the input frame
        /// itself. The borderless TextBox is inset at (9, 6) with a width of 352 - 18 = 334, so the
        /// painted frame shows around it. Only the TextBox is returned.
        /// </summary>
        private TextBox Field(Control parent, string caption, int y, bool password)
        {
            var lab = new Label { Text = caption, ForeColor = Th.Text, AutoSize = true, BackColor = Th.Bg, Location = new Point(24, y) };
            parent.Controls.Add(lab);
            var tb = new TextBox
            {
                BorderStyle = BorderStyle.None,
                BackColor = Th.Input, ForeColor = Th.Text,
                Font = Th.UI(10f), Height = 20, UseSystemPasswordChar = password,
            };
            var host = new Panel { Location = new Point(24, y + 20), Size = new Size(352, 30), BackColor = Th.Bg };
            host.Paint += (_, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The Paint sender is the host panel itself.
                var p = (Panel)_;
                // Width - 1 and Height - 1 keep the outline stroke inside the client area.
                Th.Fill(e.Graphics, new Rectangle(0, 0, p.Width - 1, p.Height - 1), 6, Th.Input, Th.Line);
            };
            tb.Location = new Point(9, 6);
            tb.Width = host.Width - 18;
            host.Controls.Add(tb);
            parent.Controls.Add(host);
            return tb;
        }

        private async Task DoLogin()
        {
            // The username is trimmed but the password is not, so leading or trailing spaces count
            // as part of it.
            if (_lUser.Text.Trim().Length == 0 || _lPass.Text.Length == 0) { Warn(Loc.T("Benutzername und Passwort eingeben.")); return; }
            Busy(Loc.T("Melde an …"));
            // Awaiting on the UI thread lets the code after the await touch the controls directly.
            var (ok, msg, acc) = await Backend.LoginAsync(_lUser.Text.Trim(), _lPass.Text);
            // The remember setting is written only after a successful login, and the password is
            // kept for the caller.
            if (ok && acc != null) { RememberPassword(_lPass.Text); Password = _lPass.Text; }
            Done(ok, msg, acc);
        }

        private async Task DoRegister()
        {
            // All three fields must be filled, with username and e-mail trimmed first.
            if (_rUser.Text.Trim().Length == 0 || _rPass.Text.Length == 0 || _rEmail.Text.Trim().Length == 0)
            { Warn(Loc.T("Benutzername, Passwort und E-Mail eingeben.")); return; }
            Busy(Loc.T("Registriere …"));
            // Registration never calls RememberPassword, so any stored password is left untouched.
            var (ok, msg, acc) = await Backend.RegisterAsync(_rUser.Text.Trim(), _rPass.Text, _rEmail.Text.Trim());
            Done(ok, msg, acc);
        }

        // Passwort nur bei ausdrücklich gesetztem Haken persistieren (DPAPI-geschützt) —
        // ohne Haken wird ein alter Cache gelöscht und beim nächsten Start gefragt.
        private void RememberPassword(string pass)
        {
            // Ticked means the password is stored in protected form. Unticked overwrites both
            // keys, so no cached password survives the next start.
            if (_remember.Checked)
                Settings.Save(new() { ["remember"] = "1", ["passenc"] = Secret.Protect(pass) });
            else
                Settings.Save(new() { ["remember"] = "0", ["passenc"] = "" });
        }

        private void Warn(string text)
        {
            _status.ForeColor = Th.Accent; _status.Text = text;
        }

        private void Busy(string text)
        {
            _status.ForeColor = Th.Muted; _status.Text = text;
            // Both buttons are disabled while a request runs, so a second click cannot start
            // another one.
            _doLogin.Enabled = _doReg.Enabled = false;
        }

        private void Done(bool ok, string msg, Account? acc)
        {
            // The buttons are re-enabled before the branch so that a failed attempt leaves the
            // form usable.
            _doLogin.Enabled = _doReg.Enabled = true;
            if (ok && acc != null)
            {
                Account = acc;
                // Benutzername für den nächsten Start vormerken (nie das Passwort)
                Settings.Save(new() { ["accountuser"] = acc.Username });
                // Setting DialogResult.OK tells the caller that Account holds a valid value.
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            // On failure the backend's message is shown in the warning colour.
            Warn(msg);
        }

        private static void OpenUrl(string url)
        {
            // UseShellExecute hands the address to the shell's default handler, and any failure to
            // open it is ignored.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }
    }
}
