/*
 * Shows a borderless, always-on-top incident panel and checks its wording with a console probe.
 * Callers push each update through Setze, which turns the raw state, the responder, the rule and
 * the timers into one hint sentence and one countdown text, stores them and repaints only when
 * something changed. OnPaint draws from those stored fields, and only while the state is "vorfall"
 * does it record the report button's rectangle, which OnMouseDown tests before raising OnMelden.
 * VorfallTextProbe reuses a single form, resets it before each case, reads the stored sentence
 * back through the Probe properties and returns 0 when every check passes and 1 otherwise.
 */
namespace JalbeRo
{
    using System;
    using System.Collections.Concurrent;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.IO.Compression;
    using System.Linq;
    using System.Media;
    using System.Net.Http;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Windows.Forms;
    using OmsiHook;

    /// Ein Vorfall, der sich nicht anhält.
    public sealed class VorfallForm : Form
    {
        /// <summary>
        /// Accent for the "stop now" countdown and for states without a more specific colour; it
        /// also always fills the report button.
        /// </summary>
        private static readonly Color Akzent = ColorTranslator.FromHtml("#ec3013");
        /// <summary>
        /// Accent for the "vorort" and "fertig" states.
        /// </summary>
        private static readonly Color Gruen = ColorTranslator.FromHtml("#1f8a4c");
        /// <summary>
        /// Accent for the "unterwegs" state.
        /// </summary>
        private static readonly Color Gelb = ColorTranslator.FromHtml("#d9a021");
        private const int Breite = 520;
        /// <summary>
        /// Inner margin in pixels, used for both the left text indent and the bottom offset of the
        /// button and countdown.
        /// </summary>
        private const int Rand = 16;

        /// <summary>
        /// The four fonts are created once in the constructor and released in Dispose.
        /// </summary>
        private readonly Font _klein;
        private readonly Font _titel;
        private readonly Font _text;
        private readonly Font _knopf;

        /// <summary>
        /// The fields from here down to _anhalten hold the last values Setze accepted; Setze
        /// compares against them to skip unchanged updates, and OnPaint draws only from them.
        /// </summary>
        private string _zustand = "";
        private string _art = "";
        private string _hinweis = "";
        private string _restText = "";
        /// <summary>
        /// Hit area of the report button, set during painting and empty whenever the button is not
        /// drawn.
        /// </summary>
        private Rectangle _rMelden;

        private bool _leitstelleBesetzt;
        private bool _anhalten;
        private long _xp;
        public event Action OnMelden;

        public VorfallForm()
        {
            // Double buffering plus user painting lets OnPaint redraw the whole panel without
            // flicker on each Invalidate.
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            FormBorderStyle = FormBorderStyle.None;
            TopMost         = true;
            ShowInTaskbar   = false;
            StartPosition   = FormStartPosition.Manual;
            BackColor       = ColorTranslator.FromHtml("#14161a");
            _klein = new Font("Segoe UI", 8f, FontStyle.Bold);
            _titel = new Font("Segoe UI", 15f, FontStyle.Bold);
            _text  = new Font("Segoe UI", 10f, FontStyle.Regular);
            _knopf = new Font("Segoe UI", 10.5f, FontStyle.Bold);
            // Fixed height of 132 px, from which OnPaint places the button row at 132 - 16 - 30 =
            // 86.
            Size = new Size(Breite, 132);
        }

        /// zustand: vorfall (noch nicht gemeldet) | gemeldet | unterwegs | vorort | fertig | gescheitert
        /// leitstelleBesetzt: ist jemand da, der die Meldung sieht?
        public void Setze(string zustand, string art, bool leitstelleBesetzt, double restSek, long xp,
                          string kraft = "", string regel = "", bool wartetAufTerminus = false, double anhaltenSek = 0)
        {
            // Null state or art becomes empty, so the comparisons and the switch below never see
            // null.
            string zustand1 = zustand ?? "";
            string art1 = art ?? "";

            string kraft2 = (kraft ?? "").Trim();

            // A positive stop timer overrides both the normal countdown and the state-specific
            // sentence.
            bool eilt = anhaltenSek > 0;

            var restSek2 = eilt ? anhaltenSek : restSek;
            // The seconds are truncated to whole seconds before splitting, so 125.7 becomes
            // "2:05", 28 becomes "0:28", and zero or a negative value gives an empty string, which
            // hides the countdown.
            var rest = restSek2 > 0 ? (int)restSek2 / 60 + ":" + ((int)restSek2 % 60).ToString("00") : "";

            // The responder name is localised; an empty responder falls back to the generic
            // "Einsatzkraft".
            var wir = kraft2.Length > 0 ? Loc.T(kraft2) : Loc.T("Einsatzkraft");
            // No one arrives either when the responder is "Keine" (case ignored) or when the rule
            // is "tuer-offen", so either condition alone selects the "solve it yourself" sentence.
            bool kommtNie = string.Equals(kraft2, "Keine", StringComparison.OrdinalIgnoreCase) || (regel ?? "") == "tuer-offen";
            var allein = Loc.T("Keine Einsatzkräfte benötigt, du löst das Problem selbst.");
            // Bei diesen Regeln darf der Bus nach der Meldung weiterfahren.
            bool schonFertig = (regel ?? "") == "terminus-start" || (regel ?? "") == "nur-terminus";
            // Sentence selection: a running stop timer wins outright; otherwise the state picks
            // the text, with the rule deciding whether the bus may keep driving and kommtNie
            // replacing any "is on the way" or "is on site" text. An unknown state gives an empty
            // sentence.
            var hinweis = eilt
                ? Loc.T("Sofort anhalten – sonst ist der Einsatz gescheitert.")
                : zustand1 switch
                {
                    "vorfall"   => schonFertig
                                   ? Loc.T("Melde es der Leitstelle. Weiterfahren ist in Ordnung.")
                                   : Loc.T("Melde es der Leitstelle und warte – Weiterfahrt unterbrochen."),
                    "gemeldet"  => leitstelleBesetzt
                                   ? Loc.T("Gemeldet. Die Leitstelle entscheidet, wer ausrückt.")
                                   : Loc.T("Gemeldet – aber gerade sitzt niemand auf der Leitstelle."),
                    "unterwegs" =>  kommtNie          ? allein
                                   : wartetAufTerminus ? string.Format(Loc.T("{0} erwartet dich an der Endhaltestelle – fahre zu Ende."), wir)
                                                       : string.Format(Loc.T("{0} ist unterwegs."), wir) + (schonFertig ? "" : " " + Loc.T("Weiterfahrt unterbrochen.")),
                    "vorort"    =>
                                   kommtNie        ? allein
                                                   : string.Format(Loc.T("{0} ist vor Ort."), wir),
                    "fertig"    => xp > 0 ? string.Format(Loc.T("Einsatz beendet. +{0} XP"), xp) : Loc.T("Einsatz beendet."),
                    "gescheitert" => Loc.T("Du bist nicht angehalten – der Einsatz ist gescheitert. Keine Erfahrung."),
                    _           => ""
                };

            // Responder and rule are not compared directly; their changes reach the check only
            // through the computed hint sentence.
            if (zustand1 == _zustand && art1 == _art && hinweis == _hinweis && rest == _restText
                && leitstelleBesetzt == _leitstelleBesetzt && xp == _xp && eilt == _anhalten) return;
            _zustand = zustand1; _art = art1; _hinweis = hinweis; _restText = rest;
            _leitstelleBesetzt = leitstelleBesetzt; _xp = xp; _anhalten = eilt;
            // Only a real change reaches this point and schedules a repaint.
            Invalidate();
        }

        /// Ablaufprobe: der Satz, wie er nach der Umverpackung ankommt.
        public string ProbeHinweis { get { return _hinweis; } }
        /// <summary>
        /// The Probe properties expose the stored values so the console probe can read what would
        /// be drawn.
        /// </summary>
        public string ProbeZustand { get { return _zustand; } }
        public string ProbeRest { get { return _restText; } }
        public bool ProbeAnhalten { get { return _anhalten; } }

        /// <summary>
        /// Places the panel 8 px below the given rectangle, aligned with its left edge.
        /// </summary>
        public void UnterDieLeiste(Rectangle leiste) { Location = new Point(leiste.X, leiste.Bottom + 8); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            g.Clear(BackColor);
            // The stop timer forces the red accent whatever the state; otherwise "vorort" and
            // "fertig" are green, "unterwegs" is yellow and the rest are red.
            Color akzent = _anhalten ? Akzent : (_zustand == "vorort" || _zustand == "fertig" ? Gruen : (_zustand == "unterwegs" ? Gelb : Akzent));
            // A 5 px coloured strip along the left edge; text starts at x = 16 + 5 = 21.
            using (var b = new SolidBrush(akzent)) g.FillRectangle(b, 0, 0, 5, Height);
            int x = Rand + 5;
            using (var b = new SolidBrush(akzent))
            {
                var titel = Loc.T(_anhalten ? "Sofort anhalten"
                                 : _zustand == "fertig" ? "Einsatz beendet"
                                 : _zustand == "gescheitert" ? "Einsatz gescheitert"
                                 : "Vorfall im Bus");
                // The small title is drawn in capitals with spaces between the letters.
                g.DrawString(Gesperrt(titel), _klein, b, x, 16);
            }
            using (var b = new SolidBrush(Color.FromArgb(242, 243, 245))) g.DrawString(Loc.T(_art), _titel, b, x - 2, 32);
            // The hint is wrapped inside a 40 px high box that ends 16 px before the right edge.
            using (var b = new SolidBrush(Color.FromArgb(154, 160, 170))) g.DrawString(_hinweis, _text, b, new RectangleF(x, 60, Width - x - Rand, 40));
            // Reset on every paint so a button left over from an earlier "vorfall" repaint can no
            // longer be clicked.
            _rMelden = Rectangle.Empty;
            if (_zustand == "vorfall")
            {
                // 210 × 30 button at the bottom left, at y = 86 for the fixed 132 px height.
                _rMelden = new Rectangle(x, Height - Rand - 30, 210, 30);
                using (var b = new SolidBrush(Akzent)) g.FillRectangle(b, _rMelden);
                using (var b = new SolidBrush(Color.White))
                using (var fmt = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    g.DrawString(Loc.T("An Leitstelle melden"), _knopf, b, _rMelden, fmt);
            }
            if (_restText.Length > 0)
            {
                using (var b = new SolidBrush(akzent))
                {
                    // Without the button the countdown sits at the text indent; with it the
                    // countdown moves 16 px right of the button, to x = 21 + 210 + 16 = 247.
                    float rx = _rMelden == Rectangle.Empty ? x - 2 : _rMelden.Right + Rand;
                    g.DrawString(_restText, _titel, b, rx, Height - Rand - 30);
                }
            }
            using (var r = new Pen(Color.FromArgb(60, 66, 74))) g.DrawRectangle(r, 0, 0, Width - 1, Height - 1);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // The event is copied to a local before the null check, so a handler removed between
            // the check and the call cannot cause a null invocation.
            if (_rMelden != Rectangle.Empty && _rMelden.Contains(e.Location)) { var ev = OnMelden; if (ev != null) ev(); }
            base.OnMouseDown(e);
        }

        /// <summary>
        /// Upper-cases and puts a space between every character: "Vorfall" becomes "V O R F A L L".
        /// </summary>
        private static string Gesperrt(string s) { return string.Join(" ", s.ToUpperInvariant().ToCharArray()); }
        /// <summary>
        /// Adds the Win32 WS_EX_NOACTIVATE extended style; together with ShowWithoutActivation the
        /// panel appears and takes clicks without taking focus from the active window.
        /// </summary>
        protected override CreateParams CreateParams { get { CreateParams cp = base.CreateParams; cp.ExStyle |= 0x08000000; return cp; } }
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override void Dispose(bool disposing)
        {
            // Releases the four fonts created in the constructor.
            if (disposing) { _klein.Dispose(); _titel.Dispose(); _text.Dispose(); _knopf.Dispose(); }
            base.Dispose(disposing);
        }
    }

    /// <summary>Die Sätze, die am meisten schief gehen können: die ohne Einsatzkraft.</summary>
    public static class VorfallTextProbe
    {
        /// <summary>
        /// Untranslated form of the "solve it yourself" sentence; the comparisons below hold only
        /// while Loc.T returns these German keys unchanged.
        /// </summary>
        private const string Allein = "Keine Einsatzkräfte benötigt, du löst das Problem selbst.";
        /// <summary>
        /// Sample incidents: the two "tuer-offen" entries exercise the no-responder sentence, an
        /// empty responder exercises the generic fallback, and two rules let the bus continue.
        /// </summary>
        private static readonly (string art, string kraft, string regel)[] Katalog =
        {
            // art, kraft, regel
            ("Fahrgast ohne Fahrschein weigert sich auszusteigen",       "Polizei",                     "warten"),
            ("Rauchentwicklung im Fahrgastraum",                         "Feuerwehr, Verkehrsmeister",  "warten"),
            ("Handtaschendiebstahl im Fahrzeug gemeldet",                "",                            "terminus-start"),
            ("Gefahndete Person im Fahrzeug",                            "Polizei und Verkehrsmeister", "warten"),
            ("Fahrgast gestürzt",                                        "Verkehrsmeister und Rettungswagen", "warten"),
            ("Kein Wechselgeld mehr",                                    "Verkehrsmeister",             "nur-terminus"),
            ("Fahrgast fragt nach dem Weg in die Innenstadt",            "Keine",                       "tuer-offen"),
            ("Hublift/Klapprampe klemmt",                                "Keine",                       "tuer-offen"),
        };

        public static int Laufen()
        {
            int fehler = 0;
            Console.WriteLine("Einsatzfenster - die Sätze");
            Console.WriteLine();
            // One form serves every check, so each case must reset it through Ver or Setze before
            // it runs.
            using (var f = new VorfallForm())
            {
                // --- ohne Einsatzkraft: der Satz ---------------------------------------
                Console.WriteLine("Vorfälle ohne Einsatzkraft");
                foreach (var (art, kraft, regel) in Katalog)
                {
                    // Only the "tuer-offen" entries are checked here, in both "vorort" and
                    // "unterwegs", where each must yield exactly the no-responder sentence.
                    if (regel == "tuer-offen")
                    {
                        // Der Satz hängt nicht an der Art, nur an Kraft + Regel.
                        var k = Ver("vorort", art, kraft, regel, f);
                        Test(k == Allein, art + " vor Ort: \"" + k + "\"", ref fehler);
                        Test(!k.Contains("ist vor Ort"), "  und kein \"ist vor Ort\" darin", ref fehler);
                        Test(Ver("unterwegs", art, kraft, regel, f) == Allein, "  auch \"unterwegs\" sagt nichts anderes", ref fehler);
                    }
                }

                // „Keine" und „nur tuer-offen" heißen beide: es kommt niemand.
                Test(Ver("vorort", "Hublift/Klapprampe klemmt", "Keine", "", f) == Allein, "nur \"Keine\", ohne Regel", ref fehler);
                Test(Ver("vorort", "Hublift/Klapprampe klemmt", "", "tuer-offen", f) == Allein, "nur die Regel, ohne Kraft", ref fehler);

                // --- mit Einsatzkraft: die nennt der Satz ------------------------------
                Console.WriteLine();
                Console.WriteLine("Vorfälle mit Einsatzkraft");
                foreach (var (art, kraft, regel) in Katalog)
                {
                    if (regel == "tuer-offen") continue;
                    // Each entry with a responder must read "<responder> ist vor Ort."; the empty
                    // one must read "Einsatzkraft ist vor Ort.".
                    var k = Ver("vorort", art, kraft, regel, f);
                    var wir = kraft.Length > 0 ? kraft : "Einsatzkraft";
                    Test(k == wir + " ist vor Ort.", art + ": \"" + k + "\"", ref fehler);
                    Test(k != Allein, "  nicht der Satz für die ohne Einsatzkraft", ref fehler);
                }

                // Keine Einsatzkraft: die leer geratene Kraft wird nicht als „keine nötig" gelesen.
                var sofort = Ver("unterwegs", "Handtaschendiebstahl im Fahrzeug gemeldet", "", "terminus-start", f);
                Test(sofort != Allein, "leere Kraft heißt gewürfelt, nicht \"keine nötig\"", ref fehler);
                Test(sofort.Contains("Einsatzkraft"), "sie ist unterwegs: \"" + sofort + "\"", ref fehler);

                // --- quer durch alle Zustände: nirgends steht „Keine ist ..." ----------
                Console.WriteLine();
                Console.WriteLine("Quer durch alle Zustände");
                // Covers every catalogue entry in five states; a failing combination is reported
                // on its own line, and the summary line after the loop always prints as passed.
                foreach (var (art, kraft, regel) in Katalog)
                foreach (var zustand in new[] { "vorfall", "gemeldet", "unterwegs", "vorort", "fertig" })
                {
                    var k = Ver(zustand, art, kraft, regel, f);
                    if (k.StartsWith("Keine ist", StringComparison.Ordinal) || k.StartsWith("Keine erwartet", StringComparison.Ordinal))
                        Test(false, art + " / " + zustand + ": \"" + k + "\"", ref fehler);
                }
                Test(true, "nirgends steht \"Keine ist ...\"", ref fehler);

                // --- der Countdown -----------------------------------------------------
                Console.WriteLine();
                Console.WriteLine("Die dreißig Sekunden zum Anhalten");
                // A stop timer of 28 s must override the "vorfall" sentence and give the countdown
                // "0:28".
                var haelt = Ver("vorfall", "Fahrgast gestürzt", "Verkehrsmeister und Rettungswagen", "warten", f, anhalten: 28);
                Test(haelt.Contains("Sofort anhalten"), "der Satz fordert es: \"" + haelt + "\"", ref fehler);
                Test(haelt.Contains("gescheitert"), "und er nennt, was sonst passiert", ref fehler);
                Test(f.ProbeAnhalten, "das Fenster weiß, dass die Uhr läuft", ref fehler);
                Test(f.ProbeRest == "0:28", "die Uhr zeigt 0:28 (" + f.ProbeRest + ")", ref fehler);

                // Die Anhalte-Uhr hat Vorrang vor der Anfahrt.
                Ver("unterwegs", "Fahrgast gestürzt", "Verkehrsmeister und Rettungswagen", "warten", f, anhalten: 10);
                Test(f.ProbeRest == "0:10", "sie schlägt die Anfahrtsuhr (" + f.ProbeRest + ")", ref fehler);
                // Without the stop timer the 120 s travel countdown returns as "2:00".
                var steht = Ver("unterwegs", "Fahrgast gestürzt", "Verkehrsmeister und Rettungswagen", "warten", f);
                Test(!f.ProbeAnhalten, "steht er, ist die Uhr weg", ref fehler);
                Test(f.ProbeRest == "2:00", "und die Anfahrt steht wieder da (" + f.ProbeRest + ")", ref fehler);
                Test(!steht.Contains("Sofort anhalten"), "der Satz fordert nichts mehr", ref fehler);

                // Nicht angehalten: der Satz nennt die Folgen, damit der Fahrer sie kennt.
                Console.WriteLine();
                Console.WriteLine("Nicht angehalten");
                var weiter = Ver("gescheitert", "Fahrgast gestürzt", "Verkehrsmeister und Rettungswagen", "warten", f);
                Test(weiter.Length > 0, "der Zustand hat einen Satz: \"" + weiter + "\"", ref fehler);
                Test(weiter.Contains("nicht angehalten"), "er nennt die Ursache", ref fehler);
                Test(weiter.Contains("Keine Erfahrung"), "und die Folge", ref fehler);

                // --- dass die Uhr auch gezeichnet wird ---------------------------------
                Console.WriteLine();
                Console.WriteLine("Es lässt sich zeichnen");
                // DrawToBitmap runs the paint code off-screen; any exception is caught and counted
                // as one failure.
                try
                {
                    f.Setze("", "", true, 0, 0);          // den letzten Test unsichtbar machen
                    // In "vorort" there is no button, so the 33 s countdown is drawn at the text
                    // indent.
                    f.Setze("vorort", "Hublift/Klapprampe klemmt", true, 33, 0, "Keine", "tuer-offen");
                    using (var bild = new Bitmap(f.Width, f.Height))
                    {
                        f.DrawToBitmap(bild, new Rectangle(0, 0, f.Width, f.Height));
                        Test(true, "gezeichnet, ohne dass etwas fliegt", ref fehler);
                        Test(f.ProbeRest == "0:33", "die Restzeit steht als 0:33 da (" + f.ProbeRest + ")", ref fehler);
                        // Mit Melde-Knopf rückt die Uhr rechts daneben.
                        f.Setze("", "", true, 0, 0);
                        // restSek is 0, yet the 30 s stop timer still yields "0:30", and "vorfall"
                        // draws the button with the countdown to its right.
                        f.Setze("vorfall", "Fahrgast gestürzt", true, 0, 0,
                                "Verkehrsmeister und Rettungswagen", "warten", false, 30);
                        using (var bild2 = new Bitmap(f.Width, f.Height))
                        {
                            f.DrawToBitmap(bild2, new Rectangle(0, 0, f.Width, f.Height));
                            Test(f.ProbeRest == "0:30", "Melde-Knopf und Uhr zusammen (" + f.ProbeRest + ")", ref fehler);
                        }
                    }
                }
                catch (Exception x) { Test(false, "Zeichnen wirft " + x.GetType().Name + ": " + x.Message, ref fehler); }
            }

            Console.WriteLine();
            Console.WriteLine(fehler == 0 ? "Bestanden." : fehler + " FEHLER");
            // The exit code is 0 only when no check failed.
            return fehler == 0 ? 0 : 1;
        }

        /// <summary>
        /// Counts a failed check and prints one line per check, marked ok or FEHLER.
        /// </summary>
        private static void Test(bool gut, string text, ref int fehler)
        {
            if (!gut) fehler++;
            Console.WriteLine((gut ? "  ok      " : "  FEHLER  ") + text);
        }

        /// <summary>
        /// Every case uses a travel countdown of 120 s and 0 XP; the leadership desk defaults to
        /// occupied and the stop timer to off.
        /// </summary>
        private static string Ver(string zustand, string art, string kraft, string regel,
                                  VorfallForm f, bool terminus = false, bool besetzt = true, double anhalten = 0)
        {
            // Resetting to the empty state first means the next Setze always differs from the
            // stored values, so its sentence is stored and a repaint is queued.
            f.Setze("", "", true, 0, 0);                              // jeden Satz von neuem machen
            f.Setze(zustand, art, besetzt, 120, 0, kraft, regel, terminus, anhalten);
            return f.ProbeHinweis;
        }
    }
}
