// ============================================================
//  WebsiteFenster.cs  –  das Webportal als Fenster im Fahrerplatz
//
//  WebView2 fehlt auf manchen Windows-Installationen. Dann öffnen wir die Seite im
//  Standardbrowser.
// ============================================================
namespace JalbeRo
{
    using System;
    using System.Collections.Concurrent;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.IO.Compression;
    using System.Net.Http;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using Microsoft.Web.WebView2.Core;
    using Microsoft.Web.WebView2.WinForms;
    using OmsiHook;

    /// <summary>
    /// Opens the web portal inside the app through WebView2, or falls back to the default browser
    /// when the embedded view cannot start.
    /// </summary>
    public sealed class WebsiteForm : Form
    {
        private const string StartUrl = "https://portal.example/download.php";

        /// <summary>
        /// Created hidden and shown only after its core has been initialised; until then the hint
        /// label fills the area.
        /// </summary>
        private readonly WebView2 _web = new WebView2();
        private readonly Label _hint = new Label();

        public WebsiteForm()
        {
            Text            = "JalbeRo – Website";
            ClientSize      = new Size(1060, 760);
            MinimumSize     = new Size(720, 560);
            BackColor       = Th.Bg;
            ForeColor       = Th.Text;
            Font            = Th.UI(9f);
            StartPosition   = FormStartPosition.CenterScreen;
            // Takes the icon from the executable; if that fails, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            var reihe = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Th.Bg };
            var neu = new GlyphButton { Text = "Neu laden", Glyph = "\uE72C", Location = new Point(10, 5), Size = new Size(120, 30) };
            // Before initialisation CoreWebView2 is null, so pressing reload then does nothing.
            neu.Click += (_, __) => { try { _web.CoreWebView2?.Reload(); } catch { } };
            var draussen = new GlyphButton { Text = "Im Browser öffnen", Glyph = "\uE8B7", Location = new Point(138, 5), Size = new Size(170, 30) };
            // Opens the page currently shown, or the start address when the view has no source
            // yet.
            draussen.Click += (_, __) => OpenExternal(_web.Source?.ToString() ?? StartUrl);
            reihe.Controls.Add(neu);
            reihe.Controls.Add(draussen);
            Controls.Add(reihe);

            _hint.Text      = "Website wird geladen …";
            _hint.ForeColor = Th.Muted;
            _hint.AutoSize  = false;
            _hint.TextAlign = ContentAlignment.MiddleCenter;
            _hint.Dock      = DockStyle.Fill;
            Controls.Add(_hint);

            _web.Dock    = DockStyle.Fill;
            _web.Visible = false;
            Controls.Add(_web);
            // Brought to the front so that, once visible, it covers the hint label in the same
            // fill area.
            _web.BringToFront();

            HandleCreated += (_, __) => Th.DarkTitleBar(this);
            // Initialisation waits until the form is shown, so the loading hint is visible while
            // WebView2 starts.
            Shown         += async (_, __) => await InitAsync();
        }

        private async Task InitAsync()
        {
            try
            {
                // Keeps the browser profile under the user's roaming application data folder, in
                // JalbeRo\webview.
                string datenNutzer = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                                  "JalbeRo", "webview");
                Directory.CreateDirectory(datenNutzer);

                CoreWebView2Environment umgebung =
                    await CoreWebView2Environment.CreateAsync(null, datenNutzer, null);
                await _web.EnsureCoreWebView2Async(umgebung);
                _web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                _web.CoreWebView2.Settings.IsStatusBarEnabled = false;
                // Pop-ups and new-window links are marked handled and loaded in this same view
                // instead of opening a separate window.
                _web.CoreWebView2.NewWindowRequested += (_, e) =>
                {
                    e.Handled = true;
                    try { _web.CoreWebView2.Navigate(e.Uri); } catch { }
                };
                // The start page is loaded only after the core is ready, and only then is the view
                // shown over the hint.
                _web.Source = new Uri(StartUrl);
                _web.Visible = true;
                _web.BringToFront();
            }
            catch (Exception e)
            {
                // The view stays hidden, the hint explains why and shows the error message, and
                // the portal opens in the default browser instead.
                _web.Visible = false;
                _hint.Text   = "Die eingebettete Ansicht braucht die kostenlose WebView2-Runtime von Microsoft.\n" +
                               "Ich öffne die Website stattdessen im Standardbrowser.\n\n(" + e.Message + ")";
                OpenExternal(StartUrl);
            }
        }

        /// <summary>
        /// Opens the address through the shell's default handler; any failure to start it is
        /// ignored.
        /// </summary>
        private static void OpenExternal(string url)
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch { }
        }
    }
}
