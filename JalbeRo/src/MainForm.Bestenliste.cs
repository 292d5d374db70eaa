/*
 * Builds and runs the leaderboard card, the fellow-player card with its private-room controls, and
 * the timers that connect or start singleplayer once OMSI is ready. The leaderboard pages in steps
 * of five: _bestenAb holds the first place on the current page, and both BestenSeiteWechseln and
 * BestenlisteAuffrischen end in BestenlisteHolen. BestenlisteHolen stores the totals and hands
 * them to BestenBlaettern, which decides the hint text and the button state. The room display
 * reads Raumcode.Aktuell, so RaumZeigen has to run after anything that changes it. StandHolenAsync
 * and FreundeHolenAsync share the _naechsteFreunde throttle. AutomatischVerbinden and
 * AutomatischEinzel each poll every five seconds and use a separate 20-second timer to hold back
 * repeated attempts.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JalbeRo
{
    // Hauptfenster: Bestenliste, Mitspieler-Karte mit privatem Raum,
    // automatisches Verbinden und Singleplayer-Start.
    public partial class MainForm : Form
    {
        // ---- Bestenliste ------------------------------------------------------------

        void BuildBestenlisteCard()
        {
            // These bounds only apply at first; BestenlisteEinpassenIntern replaces them with the
            // space left of the status card on every resize and layout pass.
            _besteCard = NewCard(384, KartenOben, 300, 332,
                "Bestenliste",
                "", AnchorStyles.Top | AnchorStyles.Left);
            _besteCard.Visible = false;   // erst sichtbar, wenn die Groesse passt

            // Five rows match the page size of 5 used when paging and fetching. Rows start at y 42
            // and are spaced 50 px apart, so row 4 sits at y 242 and ends at 288, just above the
            // hint label at y 298.
            _besteZeilen = new BestenZeile[5];
            for (int k = 0; k < _besteZeilen.Length; k++)
            {
                _besteZeilen[k] = new BestenZeile
                {
                    Location = new Point(12, 42 + k * 50),
                    Size     = new Size(276, 46),                    Visible  = false,
                    Anchor   = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                };
                _besteCard.Controls.Add(_besteZeilen[k]);
            }

            _besteHinweis = new Label
            {
                Location = new Point(18, 298),                Size = new Size(190, 30),
                Font = Th.UI(8.5f),
                ForeColor = Th.Muted,
                BackColor = Th.Card,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                Text = "",
            };
            _besteCard.Controls.Add(_besteHinweis);

            // The paging buttons get no location here; BestenlisteEinpassenIntern places them at
            // the card's right edge on y 298 once the width is known.
            _besteZurueck = new GlyphButton { Text = "‹", Font = Th.UI(12f),                Size = new Size(30, 26),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Visible = false,
            };
            _besteZurueck.Click += (s, e) => BestenSeiteWechseln(-1);
            _besteCard.Controls.Add(_besteZurueck);

            _besteVor = new GlyphButton { Text = "›", Font = Th.UI(12f),
                Size = new Size(30, 26),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Visible = false,
            };
            _besteVor.Click += (s, e) => BestenSeiteWechseln(1);
            _besteCard.Controls.Add(_besteVor);

            // Three events re-fit the card. The guard in BestenlisteEinpassen stops the bounds
            // change inside from looping back through Layout.
            Resize += (s, e) => BestenlisteEinpassen();
            ParentChanged += (s, e) => BestenlisteEinpassen();
            Layout += (s, e) => BestenlisteEinpassen();
            // Fits once right away, so the card's visibility matches the current window size
            // before any of the events above fires.
            BestenlisteEinpassen();
        }

        /// <summary>
        /// Blaettert um fuenf Plaetze vor oder zurueck und holt die Seite sofort neu.
        /// Ausserhalb der Liste passiert nichts.
        /// </summary>
        void BestenSeiteWechseln(int richtung)
        {
            // The fetch is keyed by the account's key, so without a signed-in account a click does
            // nothing.
            if (_account == null || string.IsNullOrWhiteSpace(_account.MpKey)) return;

            // Example: on the page starting at 5 with _bestenGesamt 12, forward gives 10, which is
            // accepted since 10 < 12; one more forward gives 15 and is rejected. Math.Max(1, ...)
            // lets offset 0 through even while the total is still 0, so returning to the first
            // page is never refused.
            int neu = _bestenAb + richtung * 5;
            if (neu < 0 || neu >= Math.Max(1, _bestenGesamt)) return;   // ausserhalb der Liste

            _bestenAb = neu;
            _bestenZuletzt = DateTime.MinValue;   // nicht warten bis die 20 Sekunden um sind
            BestenlisteHolen(_account.MpKey);
        }

        /// <summary>
        /// Die Hinweiszeile unter der Liste und ob die Blaetterknoepfe stehen: ohne Eintraege
        /// ein Hinweis, bei hoechstens fuenf Plaetzen ohne Knoepfe, sonst welche Plaetze grad
        /// stehen und, wenn bekannt, der eigene Platz.
        /// </summary>
        internal static BestenBlatt BestenBlaettern(int ab, int aufSeite, int gesamt, int eigener)
        {
            // The order of checks matters: an empty page wins over the total, so a page without
            // rows shows the no-trips hint even when gesamt is positive.
            if (aufSeite <= 0)
                return new BestenBlatt(false, false, false, Loc.T("Noch keine Fahrten ausgewertet."));
            // With five players or fewer the whole list fits on one page, so both buttons are
            // hidden and a general hint is shown.
            if (gesamt <= 5)
                return new BestenBlatt(false, false, false,
                    Loc.T("Nach Erfahrung, alle Karten zusammen."));

            // Example: ab 5, aufSeite 5, gesamt 12 and eigener 7 give "6-10 von 12 · du: Platz 7"
            // before translation; an eigener of 0 or below leaves the own-place part out.
            string text = string.Format(Loc.T("{0}-{1} von {2}"), ab + 1, ab + aufSeite, gesamt)
                + (eigener > 0 ? " · " + string.Format(Loc.T("du: Platz {0}"), eigener) : "");

            // Back is enabled on every page but the first. Forward is enabled only while places
            // remain after this page: on the last page of 12, 10 + 2 is not below 12, so forward
            // is disabled.
            return new BestenBlatt(true,
                ab > 0,
                ab + aufSeite < gesamt,
                text);
        }

        /// <summary>
        /// Passt die Bestenliste in den Platz links der Statuskarte ein; ohne Sperre wuerde
        /// das Setzen der Bounds wieder Layout ausloesen.
        /// </summary>
        void BestenlisteEinpassen()
        {
            if (_besteCard == null || _besteEinpassenLaeuft) return;

            _besteEinpassenLaeuft = true;
            // The flag is reset in finally, so an exception while fitting does not block all later
            // fits.
            try   { BestenlisteEinpassenIntern(); }
            finally { _besteEinpassenLaeuft = false; }
        }

        void BestenlisteEinpassenIntern()
        {
            if (_besteCard == null) return;

            // The card's left edge stays at x 384, and its width is whatever lies between there
            // and 16 px before the status card. Example: status card at Left 1000 gives rechts 984
            // and breite 600. Without a status card, the window width minus 20 is used as its left
            // edge.
            const int breit = 384;
            int links = _statusCard?.Left ?? ClientSize.Width - 20;
            int rechts = links - 16;
            int breite = rechts - breit;

            // Below 250 px the card is hidden rather than shrunk; e.g. a status card at Left 640
            // gives 640 - 16 - 384 = 240, which hides it.
            if (breite < 250)
            {
                _besteCard.Visible = false;
            }
            else
            {
                var sz = new Size(breite, _statusCard?.Height ?? 332);
                int top = _statusCard?.Top ?? KartenOben;
                var wunsch = new Rectangle(breit, top, breite, sz.Height);
                // Bounds are only assigned when they differ, which avoids a needless relayout of
                // the form.
                if (_besteCard.Bounds != wunsch) _besteCard.Bounds = wunsch;

                // The buttons are right-aligned: forward sits 12 px from the card's right edge and
                // back 6 px left of it, both level with the hint. Example: breite 600 and 30 px
                // buttons put forward at x 558 and back at x 522.
                if (_besteVor != null)  _besteVor.Location  = new Point(breite - 12 - _besteVor.Width, 298);
                if (_besteZurueck != null && _besteVor != null)
                    _besteZurueck.Location = new Point(_besteVor.Left - 6 - _besteZurueck.Width, _besteVor.Top);

                _besteCard.Visible = true;
            }
        }

        /// <summary>
        /// Holt die Liste neu, wenn die letzte Abfrage lange genug her ist.
        /// </summary>
        void BestenlisteAuffrischen()
        {
            if (_account == null || string.IsNullOrWhiteSpace(_account.MpKey)) return;
            // BestenFaellig compares the elapsed time with BestenAlle. Setting _bestenZuletzt to
            // DateTime.MinValue elsewhere makes this check pass regardless of BestenAlle.
            if (!BestenFaellig(_bestenZuletzt, DateTime.UtcNow)) return;

            BestenlisteHolen(_account.MpKey);
        }

        /// <summary>
        /// The comparison is &gt;=, so exactly BestenAlle after the last fetch already counts as
        /// due. A zuletzt later than jetzt gives a negative span, which is not due.
        /// </summary>
        internal static bool BestenFaellig(DateTime zuletzt, DateTime jetzt) => jetzt - zuletzt >= BestenAlle;

        /// <summary>
        /// Holt die Seite ab dem aktuellen Platz und traegt sie ein. Der Zeitpunkt der Abfrage
        /// wird schon beim Losschicken gemerkt.
        /// </summary>
        async void BestenlisteHolen(string mpkey)
        {
            // The timestamp is set before awaiting, so a BestenlisteAuffrischen that runs during
            // the request sees the fetch as recent and sends no second one.
            _bestenZuletzt = DateTime.UtcNow;

            var antwort = await Backend.BestenlisteAsync(mpkey, 5, _bestenAb);
            // If the rows were never built, the answer is dropped.
            if (_besteZeilen == null) return;

            // Ist die Seite leer, weil die Liste inzwischen kuerzer ist, wird die erste
            // Seite neu angefordert.
            if (antwort.Beste.Length == 0 && _bestenAb > 0)
            {
                // The retry cannot repeat endlessly, because it runs with _bestenAb 0, which this
                // condition excludes. Example: at offset 10 after the list shrank to 8 entries,
                // the empty answer leads to one fetch of places 1-5.
                _bestenAb = 0;
                _bestenZuletzt = DateTime.MinValue;
                BestenlisteHolen(mpkey);
                return;
            }

            var (seite, ges, neu) = (antwort.Beste.Length, antwort.Gesamt, antwort.EigenerPlatz);
            // _bestenGesamt is the limit BestenSeiteWechseln checks the next offset against. The
            // page length, total and own place are also kept together in _letzterBlattStand.
            _bestenGesamt = ges;
            _letzteBesten = antwort.Beste;
            _letzterBlattStand = (seite, ges, neu);

            // Rows are filled first, and the hint and buttons are then derived from the same
            // answer and the current offset.
            Eintragen(_besteZeilen, antwort.Beste);
            var blatt = BestenBlaettern(_bestenAb, seite, ges, neu);
            if (_besteZurueck != null)
            {
                // Visible follows whether paging is needed at all, and Enabled follows whether
                // that direction exists. On the first of several pages the back button therefore
                // shows but is disabled.
                _besteZurueck.Visible = blatt.Knoepfe;
                _besteZurueck.Enabled = blatt.Zurueck;
            }

            if (_besteVor != null)
            {
                _besteVor.Visible = blatt.Knoepfe;
                _besteVor.Enabled = blatt.Vor;
            }

            if (_besteHinweis != null) _besteHinweis.Text = blatt.Text;
        }

        /// <summary>
        /// Setzt Platz, Namen, XP und Balken in die Zeilen; der Balken misst sich am Ersten.
        /// Zeilen ohne Spieler werden ausgeblendet.
        /// </summary>
        static void Eintragen(BestenZeile[] zeilen, Backend.Bester[] beste)
        {
            // Each bar is measured against the first entry of the current page, not against place
            // 1 overall. Example: 2000 XP first and 500 XP later gives a fraction of 0.25.
            // Fuehrend likewise marks the top row of every page.
            long fuehrend = beste.Length > 0 ? beste[0].Xp : 0L;
            for (int k = 0; k < zeilen.Length; k++)
            {
                // Rows past the end of the answer are hidden, so entries from a longer previous
                // page do not stay on screen.
                if (k >= beste.Length)
                {
                    zeilen[k].Visible = false;
                    continue;
                }

                var b = beste[k];
                zeilen[k].Platz  = b.Platz;
                zeilen[k].Spieler = b.Name;
                zeilen[k].Xp     = b.Xp;
                zeilen[k].Stufe = b.Stufe;
                zeilen[k].Anteil = fuehrend > 0 ? (double)b.Xp / fuehrend : 0;
                zeilen[k].Fuehrend = k == 0;
                zeilen[k].StufeWort = Loc.T("Stufe");
                zeilen[k].Visible = true;
                // Invalidate requests a repaint so the new values are drawn.
                zeilen[k].Invalidate();
            }
        }

        // ---- Mitspieler und privater Raum -------------------------------------------

        void BuildVehicleCard()
        {
            // Die Karte zieht mit der Fenstergroesse in alle Richtungen mit.
            var card = NewCard(20, 596, 720, HakenOben, "Mitspieler",
                "", AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);

            // Privater Raum: Titel und Stand links, Codefeld und Knoepfe rechts daneben.
            _raumBox = new Panel
            {
                Location = new Point(18, 40), Size = new Size(430, 34),
                BackColor = Th.Input,
            };
            // The stripe colour is read from Raumcode.Aktuell at paint time, which is why
            // RaumZeigen invalidates _raumBox after every room change.
            _raumBox.Paint += (s, e) =>
            {
                // Schmaler Streifen links: Akzentfarbe, solange man in einem Raum ist.
                using var stift = new SolidBrush(Raumcode.Aktuell.Length > 0 ? Th.Accent : Th.Line);
                e.Graphics.FillRectangle(stift, 0, 0, 3, _raumBox.Height);
            };
            card.Controls.Add(_raumBox);

            _raumTitel = new Label
            {
                Location = new Point(12, 4), Size = new Size(410, 14),
                Font = Th.Semi(8.5f), ForeColor = Th.Muted, BackColor = Th.Input,
            };
            _raumBox.Controls.Add(_raumTitel);

            _raumStand = new Label
            {
                Location = new Point(12, 18), Size = new Size(410, 14),
                Font = Th.UI(8.5f), ForeColor = Th.Muted, BackColor = Th.Input,
            };
            _raumBox.Controls.Add(_raumStand);

            // MaxLength 8 and upper-case casing limit what can be typed; the text still passes
            // through Raumcode.Saeubern before it is used.
            _raumFeld = new TextBox
            {
                Location = new Point(458, 44), Size = new Size(104, 24),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Th.Input, ForeColor = Th.Text, Font = Th.UI(10f),
                MaxLength = 8, CharacterCasing = CharacterCasing.Upper,
                PlaceholderText = Loc.T("Code"),
            };
            _raumFeld.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;

                // SuppressKeyPress keeps the text box from handling the Enter itself, so Enter
                // only triggers the join.
                e.SuppressKeyPress = true;
                RaumBeitreten();
            };
            card.Controls.Add(_raumFeld);

            // One button serves both joining and leaving. RaumZeigen switches its text, and
            // RaumBeitreten decides what to do from Raumcode.Aktuell.
            _raumBei = Button(Loc.T("Beitreten"), "", 570, 42, 104);
            _raumBei.Height = 28;
            _raumBei.Click += (s, e) => RaumBeitreten();
            card.Controls.Add(_raumBei);

            _raumNeu = Button(Loc.T("Raum aufmachen"), "", 682, 42, 150);
            _raumNeu.Height = 28;
            _raumNeu.Click += (s, e) => RaumAufmachen();
            card.Controls.Add(_raumNeu);

            _freundeKnopf = null;


            _mitZahl = new Label
            {
                AutoSize = true, BackColor = Th.Card, ForeColor = Th.Muted,
                Font = Th.UI(8.25f), Location = new Point(150, 17),
                Text = "",
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
            };
            card.Controls.Add(_mitZahl);
            _mitZahl.BringToFront();   // vor den anderen Steuerelementen der Karte

            // Tiles are laid out by KachelnOrdnen, which runs again on every resize of this panel.
            _vehicles = new Panel          // Kachel-Panel
            {
                BackColor = Th.Card,
                Location = new Point(18, 84), Size = new Size(684, 98),
                AutoScroll = true,   // add scroll bar if needed
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
            };
            _vehicles.Resize += (s, e) => KachelnOrdnen();

            card.Controls.Add(_vehicles);
            // The empty-state label lives inside the tile panel and is hidden once tiles are
            // shown.
            _mitLeer = new Label
            {
                AutoSize = true, BackColor = Th.Card, ForeColor = Th.Muted,
                Font = Th.UI(9.75f), Location = new Point(2, 6),
                Text = "",
            };
            _vehicles.Controls.Add(_mitLeer);
            // RaumZeigen(null) shows whatever Raumcode already holds without changing it.
            // RaumHolenAsync is then started without awaiting, so the card is built before the
            // server answers.
            RaumZeigen(null);
            RaumHolenAsync();
        }

        /// <summary>
        /// Oeffnet die Freundesliste. Tritt man dort einem Raum bei, wird er gleich angezeigt;
        /// nach dem Schliessen wird der Stand neu gelesen.
        /// </summary>
        void FreundeOeffnen()
        {
            string mpkey = _account?.MpKey ?? "";
            if (mpkey.Length == 0)
            {
                MessageBox.Show(this, Loc.T("Dafür musst du angemeldet sein."),
                    Loc.T("Freunde"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The callback joins the chosen room and updates the display only when the answer
            // reports Drin; any other answer leaves the display as it was.
            using var fenster = new FreundeFenster(mpkey, async code =>
            {
                var stand = await Backend.RaumBeitretenAsync(mpkey, code);
                if (stand != null && stand.Drin) RaumZeigen(stand);
            });

            // ShowDialog is modal, so the reread below only runs after the window is closed.
            // RaumHolenAsync clears the throttle, so that read is not skipped.
            fenster.ShowDialog(this);
            RaumHolenAsync();   // ob man grad in einem Raum sitzt, wird beim Schliessen neu gelesen
        }

        /// <summary>
        /// Zeigt den Raumstand: privater Raum mit Code und Leuten, oder die oeffentliche Runde.
        /// </summary>
        void RaumZeigen(Backend.RaumStand r)
        {
            // Only a stand that is not null overwrites the stored code; with null the display
            // relies on the code already held.
            if (r != null) Raumcode.Setzen(r.Code);

            string code = Raumcode.Aktuell;
            bool drin = code.Length > 0;

            if (_raumTitel != null)
            {
                _raumTitel.Text = drin ? Loc.T("PRIVATER RAUM") + "   " + code : Loc.T("ÖFFENTLICHE RUNDE");
                _raumTitel.ForeColor = drin ? Th.Accent : Th.Muted;
            }

            if (_raumStand != null)
            {
                // There are three cases: outside a room, a hint for the public round; in a room
                // with known people, their names joined by commas; in a room without a stand or
                // with an empty list, the hint to share the code. The last case covers calls with
                // null, such as the one while building the card.
                _raumStand.Text = !drin ? Loc.T("Alle auf dieser Karte sehen sich.")
                    : r != null && r.Leute.Length > 0 ? string.Join(", ", r.Leute)
                    : Loc.T("Gib den Code weiter - wer ihn hat, ist dabei.");
            }

            _raumBox?.Invalidate();

            if (_raumBei != null)
            {
                _raumBei.Text = drin ? Loc.T("Verlassen") : Loc.T("Beitreten");
                _raumBei.Invalidate();
            }

            // While in a room, the code field and the new-room button are hidden, and only the
            // leave button remains.
            if (_raumFeld != null) _raumFeld.Visible = !drin;
            if (_raumNeu != null) _raumNeu.Visible = !drin;
        }

        internal void ProbeKopf(string omsi, Color omsiAmpel, string server, Color serverAmpel, Backend.FreundeStand freunde)
        {
            // Both pills are set directly, while the friends display is only updated when a stand
            // is given.
            _omsiPille?.Setzen(omsi, omsiAmpel);
            _linkPille?.Setzen(server, serverAmpel);
            if (freunde != null) FreundeZeigen(freunde);
        }

        internal void ProbeMitspieler(params (string Spieler, string Betrieb, string Bus, string Linie, string Entfernung, bool Ich)[] leute)
        {
            if (_mitLeer != null) _mitLeer.Visible = false;
            // The count is leute.Length - 1, so three entries show "2 verbunden".
            if (_mitZahl != null) _mitZahl.Text = (leute.Length - 1) + " verbunden";

            // ToArray takes a copy first, because disposing a control removes it from the
            // collection being enumerated.
            foreach (var kachel in _vehicles.Controls.OfType<MitspielerKachel>().ToArray())
                kachel.Dispose();

            foreach (var f in leute)
            {
                _vehicles.Controls.Add(new MitspielerKachel
                {
                    Font = Th.UI(9f),
                    Spieler = f.Spieler,
                    Betrieb = f.Betrieb,
                    Bus = f.Bus,
                    Linie = f.Linie,
                    Entfernung = f.Entfernung,
                    Ich = f.Ich,
                });
            }
            KachelnOrdnen();
        }

        internal void ProbeRaum(Backend.RaumStand r)
        {
            // The code is set from the stand before display, and an empty code is used when r is
            // null.
            Raumcode.Setzen(r?.Code ?? "", false);
            RaumZeigen(r);
        }

        async Task RaumHolenAsync()
        {
            if ((_account?.MpKey ?? "").Length == 0) return;

            // Resetting the deadline forces StandHolenAsync past its 20-second throttle.
            _naechsteFreunde = DateTime.MinValue;
            await StandHolenAsync();
        }

        /// <summary>
        /// Liest Raum und Freunde neu, hoechstens alle zwanzig Sekunden.
        /// </summary>
        async Task StandHolenAsync()
        {
            string mpkey = _account?.MpKey ?? "";
            if (mpkey.Length == 0)
            {
                FreundeZeigen(null);
                return;
            }
            if (DateTime.UtcNow < _naechsteFreunde) return;

            // The deadline moves forward before any await, so calls that overlap within 20 seconds
            // return early. The room is read before the friends. Each result is shown only when it
            // is not null, so a failed request keeps the previous display.
            _naechsteFreunde = DateTime.UtcNow.AddSeconds(20);

            var raum = await Backend.RaumAsync(mpkey);
            if (raum != null) RaumZeigen(raum);

            var freunde = await Backend.FreundeAsync(mpkey);
            if (freunde != null) FreundeZeigen(freunde);
        }

        /// <summary>
        /// Meldet das eingenommene Fahrgeld hoechstens einmal pro Minute an den Server.
        /// Schlaegt die Meldung fehl, geht der Betrag zurueck in die Kasse.
        /// </summary>
        void FahrgeldMelden()
        {
            if (DateTime.UtcNow < _naechstesFahrgeld) return;

            // The deadline moves forward even when no one is signed in or the till is empty, so
            // this check runs at most once every 60 seconds in every case.
            _naechstesFahrgeld = DateTime.UtcNow.AddSeconds(60);

            string mpkey = _account?.MpKey ?? "";
            if (mpkey.Length == 0) return;

            // KasseNehmen takes the amount out of the till. An amount of zero or less ends the
            // report here.
            var (cent, scheine) = _engine.KasseNehmen();
            if (cent <= 0) return;

            // The identifier combines the session with a counter that is raised on the calling
            // thread; e.g. the second report of a session ends in "-2".
            string kennung = _fahrgeldSitzung + "-" + (++_fahrgeldNummer);
            string karte = _engine.AktuelleKarte;

            // The report runs on a pool thread and does not block the caller. On failure
            // KasseZurueck puts the same cent and ticket counts back into the till.
            Task.Run(async () =>
            {
                var (ok, mitBetrieb, _, heute) = await Backend.FahrgeldMeldenAsync(mpkey, karte, kennung, cent, scheine);
                if (!ok)
                {
                    _engine.KasseZurueck(cent, scheine);
                    return;
                }

                try
                {
                    // The log line is written through BeginInvoke on the form's thread. Errors
                    // from BeginInvoke, such as when the window handle no longer exists, are
                    // ignored. cent / 100d prints 1250 as 12.50 in the current culture's format.
                    BeginInvoke(new Action(() => _engine.LogZeile(
                        $"Fahrgeld: {scheine} Fahrschein(e) = {cent / 100d:0.00} €"
                        + (mitBetrieb ? $" in die Betriebskasse (heute {heute / 100d:0.00} €)" : " - ohne Betrieb nur gezaehlt")
                        + (_engine.UnklareFahrgaeste > 0 ? $"  [{_engine.UnklareFahrgaeste} Fahrgaeste ohne lesbaren Fahrschein - nichts gebucht]" : ""))));
                }
                catch { }
            });
        }

        async Task FreundeHolenAsync()
        {
            string mpkey = _account?.MpKey ?? "";
            if (mpkey.Length == 0)
            {
                FreundeZeigen(null);
                return;
            }
            // This shares _naechsteFreunde with StandHolenAsync, so whichever of the two runs
            // first holds the other back for 20 seconds.
            if (DateTime.UtcNow < _naechsteFreunde) return;

            _naechsteFreunde = DateTime.UtcNow.AddSeconds(20);

            var freunde = await Backend.FreundeAsync(mpkey);
            if (freunde != null) FreundeZeigen(freunde);
        }

        /// <summary>
        /// Ist man in einem Raum, wird er verlassen; sonst wird dem eingegebenen Code beigetreten.
        /// </summary>
        async void RaumBeitreten()
        {
            string mpkey = _account?.MpKey ?? "";
            if (mpkey.Length == 0) return;

            if (Raumcode.Aktuell.Length > 0)
            {
                // A null answer from leaving falls back to Backend.RaumStand.Leer, so the display
                // is still updated from a stand.
                var weg = await Backend.RaumVerlassenAsync(mpkey);
                RaumZeigen(weg ?? Backend.RaumStand.Leer);
                return;
            }

            string code = Raumcode.Saeubern(_raumFeld?.Text);
            // If nothing usable is left after cleaning the input, the method returns without a
            // message.
            if (code.Length == 0) return;

            var stand = await Backend.RaumBeitretenAsync(mpkey, code);
            if (stand == null || !stand.Drin)
            {
                MessageBox.Show(this, Loc.T("Diesen Raum gibt es nicht (mehr)."),
                    Loc.T("Privater Raum"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The field is cleared only after a successful join, so a mistyped code stays in place
            // for correcting.
            if (_raumFeld != null) _raumFeld.Text = "";
            RaumZeigen(stand);
        }

        async void RaumAufmachen()
        {
            string mpkey = _account?.MpKey ?? "";
            if (mpkey.Length == 0) return;

            var stand = await Backend.RaumNeuAsync(mpkey, "");
            // Only a stand that reports Drin updates the display; any other answer changes
            // nothing.
            if (stand != null && stand.Drin) RaumZeigen(stand);
        }

        void BuildFooter()
        {
            // Anchored to the bottom, the version label follows the window's lower edge.
            Controls.Add(new Label
            {
                Text = $"jalbero.example   ·   2026   ·   v{Updater.CurrentVersion}",
                ForeColor = Th.Muted, Font = Th.Semi(8), AutoSize = true,
                Location = new Point(26, 676),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
            });
        }

        // ---- OMSI erkennen und automatisch starten ----------------------------------

        static bool OpenOmsiGewaehlt => Settings.Get("spiel", "omsi2")
                                         .Trim().ToLowerInvariant() is "openomsi" or "neoomsi";

        /// <summary>
        /// Ob ueberhaupt ein OMSI-Prozess laeuft, gleich in welchem Zustand.
        /// </summary>
        static bool OmsiLaeuftUeberhaupt()
        {
            try
            {
                // Any process named Omsi counts, whatever its state. The using block disposes the
                // first one found even though the method returns inside it. Any exception while
                // listing processes gives false.
                foreach (var p in Process.GetProcessesByName("Omsi")) using (p) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Ob OMSI ein Hauptfenster hat und antwortet, also nicht nur der Prozess laeuft.
        /// </summary>
        static bool OmsiIstBereit()
        {
            try
            {
                foreach (var p in Process.GetProcessesByName("Omsi"))
                {
                    using (p)
                    {
                        // A process still loading, without a main window, or one that is not
                        // responding does not count as ready.
                        if (p.MainWindowHandle != IntPtr.Zero && p.Responding) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Prueft alle fuenf Sekunden, ob OMSI oder OpenOMSI bereit ist, und verbindet dann
        /// still. Gibt nach der Geduld in Minuten auf oder sobald die Verbindung steht.
        /// </summary>
        public void AutomatischVerbinden(int minutenGeduld = 15)
        {
            // A second call extends the deadline and restarts the existing timer instead of adding
            // another Tick handler.
            _autoBis = DateTime.UtcNow.AddMinutes(minutenGeduld);
            if (_autoTimer != null) { _autoTimer.Start(); return; }

            _autoTimer = new Timer { Interval = 5_000 };
            _autoTimer.Tick += (s, e) =>
            {
                // The timer stops for good once the engine runs or the deadline has passed. Until
                // then, ticks only return early.
                if (_engine.Running || DateTime.UtcNow >= _autoBis)
                {
                    _autoTimer.Stop();
                    return;
                }
                if (_engine.Startet) return;   // verbindet grad, nicht nochmal
                if (_autoLaeuft) return;   // noch beim Verbinden
                // Either a responding OMSI window or OpenOmsiQuelle reporting that it runs is
                // enough to try.
                if (!OmsiIstBereit() && !OpenOmsiQuelle.Laeuft(true)) return;

                _autoLaeuft = true;
                // VerbindenAsync is not awaited, so only exceptions thrown before its first await
                // are caught here. _autoLaeuft stays true until the rest timer fires, even after a
                // failed attempt, so there is at most one attempt per 20 seconds. With ticks every
                // 5 seconds, the next attempt can come on the first tick after that.
                try { VerbindenAsync(true); }
                catch { /* das naechste laeuft im kommenden Takt */ }

                // Ein Versuch braucht laenger als ein Takt; erst nach der Ruhezeit
                // wird ein neuer zugelassen.
                var ruhe = new Timer { Interval = 20_000 };
                // Each rest timer fires once, clears the flag, then stops and disposes itself.
                ruhe.Tick += (a, b) => { _autoLaeuft = false; ruhe.Stop(); ruhe.Dispose(); };
                ruhe.Start();
            };
            _autoTimer.Start();
        }

        /// <summary>
        /// Prueft alle fuenf Sekunden, ob OMSI oder OpenOMSI bereit ist, und startet dann den
        /// Singleplayer. Gibt nach der Geduld in Minuten auf oder sobald er laeuft.
        /// </summary>
        public void AutomatischEinzel(int minutenGeduld = 15)
        {
            _einzelBis = DateTime.UtcNow.AddMinutes(minutenGeduld);
            if (_einzelTimer != null) { _einzelTimer.Start(); return; }

            _einzelTimer = new Timer { Interval = 5_000 };
            _einzelTimer.Tick += (s, e) =>
            {
                if (_engine.Running || DateTime.UtcNow >= _einzelBis)
                {
                    _einzelTimer.Stop();
                    return;
                }
                if (_engine.Startet || _einzelLaeuft) return;

                // Ist OMSI nicht bereit, aber OpenOMSI laeuft, wird ueber OpenOMSI gestartet.
                bool fertig = OmsiIstBereit();
                // fertig chooses the path: a responding OMSI window leads to EinzelAsync, and
                // otherwise a running OpenOMSI leads to OpenOmsiEinzelAsync.
                if (!fertig && !OpenOmsiQuelle.Laeuft(true)) return;

                _einzelLaeuft = true;
                try { if (!fertig) OpenOmsiEinzelAsync(); else EinzelAsync(); }
                catch { }
                var ruhe = new Timer { Interval = 20_000 };
                ruhe.Tick += (a, b) => { _einzelLaeuft = false; ruhe.Stop(); ruhe.Dispose(); };
                ruhe.Start();
            };
            _einzelTimer.Start();
        }

        /// <summary>
        /// The account's user name is used if it is not empty, then Hosting.AngemeldetAls, and
        /// otherwise an empty string.
        /// </summary>
        string FahrerName() =>
            _account?.Username is { Length: > 0 } n       ? n
            : (Hosting.AngemeldetAls.Length > 0 ? Hosting.AngemeldetAls : "");

        /// <summary>
        /// Der Schluessel des Fahrers: was im Feld steht, sonst der hinterlegte.
        /// </summary>
        string FahrerSchluessel() =>
            ((_key.Text.Trim().Length > 0) ? _key.Text.Trim() : Hosting.Schluessel)!;

        async Task EinzelAsync()
        {
            if (_engine.Running) return;
            // On failure the overlay shows the engine's Problem through Loc.Meldung. Only on
            // success is the overlay switched to singleplayer.
            bool gestartet = await _engine.EinzelStartAsync(
                @"Vehicles\MAN_NL_NG\MAN_EN92_main.bus",
                FahrerName(), PlayerId(), FahrerSchluessel());
            if (!gestartet)
            {
                _overlay?.SetStatus(string.Format(Loc.T("Singleplayer nicht gestartet: {0}"), Loc.Meldung(_engine.Problem)));
                return;
            }
            _overlay?.SetStatus(Loc.T("Singleplayer läuft – die Fahrtenmappe schreibt mit."));
            _overlay?.SetEinzelspieler(true);
        }

        async Task OpenOmsiEinzelAsync()
        {
            if (_engine.Running) return;
            // This mirrors EinzelAsync but starts through OpenOMSI, with no vehicle path passed.
            if (!await _engine.OpenOmsiStartAsync(FahrerName(), PlayerId(), FahrerSchluessel()))
            {
                _overlay?.SetStatus(string.Format(Loc.T("Singleplayer nicht gestartet: {0}"), Loc.Meldung(_engine.Problem)));
                return;
            }
            _overlay?.SetStatus(Loc.T("Singleplayer läuft – die Fahrtenmappe schreibt mit."));
            _overlay?.SetEinzelspieler(true);
        }

        /// <summary>
        /// The async void wrapper lets this be used as an event handler. It passes false, where the
        /// automatic connect passes true.
        /// </summary>
        async void ToggleConnection() => await VerbindenAsync(false);
    }
}
