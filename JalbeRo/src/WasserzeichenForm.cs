/*
 * Shows a small, half-transparent label with the program name and the current version, fixed to
 * the bottom left of the primary screen's working area. Clicks pass through it and showing it
 * takes no focus, so it stays above other windows without intercepting input.
 */
namespace JalbeRo
{
    using System.Collections.Concurrent;
    using System.Drawing;
    using System.IO.Compression;
    using System.Net.Http;
    using System.Security.Cryptography;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Windows.Forms;
    using OmsiHook;

    /// <summary>
    /// „JalbeRo vX.Y.Z" unten links über dem Spiel.
    /// </summary>
    public sealed class WasserzeichenForm : Form
    {
        private readonly Label _text;

        public WasserzeichenForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            TopMost         = true;
            ShowInTaskbar   = false;
            StartPosition   = FormStartPosition.Manual;
            BackColor       = Th.Card;
            // At 62 % opacity the label stays readable while what lies beneath still shows
            // through.
            Opacity         = 0.62;
            Size            = new Size(168, 30);

            // The label fills the whole form, so its text is centred in the 168 × 30 box.
            _text = new Label
            {
                AutoSize  = false,
                Dock      = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Th.Accent,
                Font      = Th.Semi(9.5f),
                Text      = "JalbeRo " + Updater.CurrentVersion
            };
            Controls.Add(_text);
            // The first placement happens here; callers can call Neuausrichten again after the
            // screen layout changes.
            Neuausrichten();
        }

        /// <summary>Unten links im Arbeitsbereich des Hauptbildschirms.</summary>
        public void Neuausrichten()
        {
            // Without a primary screen, a 1280 × 720 area is assumed so the position stays
            // defined.
            Rectangle wa = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 720);
            // 24 px in from the left edge and 24 px above the bottom of the working area.
            Location = new Point(wa.Left + 24, wa.Bottom - Height - 24);
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x08000000 | 0x00000020; // nie aktivieren, Klickdurchgang
                return cp;
            }
        }

        protected override bool ShowWithoutActivation { get { return true; } }
    }
}
