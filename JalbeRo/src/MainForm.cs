using System;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace JalbeRo
{
    public partial class MainForm : Form
    {
        /// <summary>Zeigt den Dienstbeginn zum Umlauf unter der Kopfleiste, bis der Fahrer ihn
        /// schliesst oder die Abschlussmeldung offen ist.</summary>
        void DienstBeginnFuehren(Bridge.Kopfangaben k)
        {
            // A missing Umlauf counts as no duty. The notice is hidden, and the remembered Umlauf
            // and closed flag stay as they are.
            var umlauf = (k.Umlauf ?? "").Trim();
            if (umlauf.Length == 0 || _kopfLeiste == null)
            {
                if (_dienstBeginn != null && !_dienstBeginn.IsDisposed && _dienstBeginn.Visible)
                    _dienstBeginn.Hide();
                return;
            }
            // The closed flag belongs to one Umlauf. A new Umlauf reopens the notice once, while
            // further ticks in the same Umlauf keep it closed.
            if (umlauf != _dienstBeginnUmlauf) { _dienstBeginnUmlauf = umlauf; _dienstBeginnZu = false; }
            // Sichtbar bleibt der Beginn, solange er offen steht - den schliesst der Fahrer,
            // nicht die naechste Fahrt im selben Lauf.
            if (_dienstBeginnZu || _dienstFertigOffen)
            {
                if (_dienstBeginn != null && !_dienstBeginn.IsDisposed && _dienstBeginn.Visible)
                    _dienstBeginn.Hide();
                return;
            }
            if (_dienstBeginn == null || _dienstBeginn.IsDisposed)
            {
                _dienstBeginn = new DienstBeginnForm();
                // Closing only sets the flag. The form is kept and reused, and the next call for
                // the same Umlauf hides it through the check above.
                _dienstBeginn.OnSchliessen += () => { _dienstBeginnZu = true; _dienstBeginn?.Hide(); };
            }
            _dienstBeginn.Setze(umlauf, k.Linie, k.Ziel);
            _dienstBeginn.UnterDieLeiste(_kopfLeiste.Bounds);
            if (!_dienstBeginn.Visible) _dienstBeginn.Show();
        }

        /// <summary>Liest die Hofdatei des Busses und gibt sie an das IBIS-Panel der Kopfleiste -
        /// nur wenn Bus oder Hof gewechselt haben.</summary>
        void IbisFuehren(Bridge.Kopfangaben k)
        {
            if (_kopfLeiste is null) return;
            // Bus and depot are stored before the file is read. A read that yields nothing is
            // therefore not repeated until bus or depot changes.
            if (k.BusPfad == _ibisBus && k.HofName == _ibisHof) return; // gleicher Hof, nichts zu lesen
            _ibisBus = k.BusPfad;
            _ibisHof = k.HofName;
            if (_omsiOrdner.Length == 0)
                try { _omsiOrdner = PluginInstaller.FindOmsiDir(); } catch { _omsiOrdner = ""; }
            _kopfLeiste.SetIbis(Hofdatei.Lesen(_omsiOrdner, k.BusPfad, k.HofName));
        }

        void VorfallFuehren(Bridge.Kopfangaben k)
        {
            if (_vorfallClient is null || _kopfLeiste is null) return;
            if (_vorfallClient.Key.Length == 0 && Hosting.Schluessel.Length > 0)
            {
                _vorfallClient.Key = Hosting.Schluessel;
                Hosting.Notiz("Schluessel nachgereicht - der Vorfall-Takt laeuft ab jetzt mit.");
            }
            _vorfallClient.Karte = _engine.KarteKern;
            _vorfallClient.Linie = k.Linie ?? "";
            _vorfallClient.Umlauf = k.Umlauf ?? "";
            string vorZustand = _vorfallClient.Zustand ?? "";
            // An empty state means no incident. The state "fertig" (any case) also counts as
            // finished, so only other non-empty states mark the bus as in an incident.
            bool imVorfall = vorZustand.Length > 0 &&
                             !vorZustand.Equals("fertig", StringComparison.OrdinalIgnoreCase);
            Bridge.VorfallImBus = imVorfall;
            _vorfallClient.ImDienst = (k.Umlauf ?? "").Length > 0;
            var jetzt = DateTime.UtcNow;
            // Endhaltestelle des Umlaufs - zaehlt erst, wenn die Fahrt gelaufen ist
            bool terminus = _terminuswache.Melden(_fahrtLief && AmEndhalt(k), k.Steht, jetzt);
            // The notice is written only when the terminus flag flips, not on every tick.
            if (terminus != _terminusGemeldet)
            {
                _terminusGemeldet = terminus;
                Hosting.Notiz((terminus ? "Endhaltestelle erreicht" : "Endhaltestelle verlassen") +
                    $" - Halt {k.HaltIndex} von {k.HalteGesamt}, {k.HaltWeitM:F0} m, " +
                    (k.Steht ? "steht" : "faehrt") + (_fahrtLief ? "" : ", Fahrt lief noch nicht") +
                    (terminus ? "" : $" (gehalten {_terminuswache.Gehalten(jetzt):F0} s)"));
            }
            _vorfallClient.AmTerminus = terminus;
            _vorfallClient.AmStart = AmStarthalt(k);
            _vorfallClient.TuerOffen = k.TuerOffen;
            _vorfallClient.Pax = k.PaxNun;
            _vorfallClient.PaxUnmessbar = _engine.NeoOmsiAktiv;
            _vorfallClient.TempoMelden(k.TempoKmh);
            _vorfallClient.HaltId = _engine.Local?.HaltIDCode ?? 0;
            _vorfallClient.Halt = k.NaechsterHalt ?? "";
            _vorfallClient.Einzel = _engine.Einzel;
            var fcV = _funkClient;
            if (fcV != null)
                fcV.Modus = !_engine.Running ? "launcher"
                    : _engine.Einzel ? "single" : "multi";
            if (_engine.Local is { } lv)
            {
                // absoluter Ort, wenn bekannt, sonst Kachel mal Kachelgroesse plus Ort in der Kachel
                if (_engine.AbsOrtBekannt)
                {
                    _vorfallClient.X = _engine.AbsOrtX;
                    _vorfallClient.Z = _engine.AbsOrtZ;
                }
                else
                {
                    // Tile index times tile size plus the offset inside the tile. For example, Gx
                    // 2, KachelX 300 and X 45 give 645.
                    _vorfallClient.X = lv.Gx * _engine.KachelX + lv.X;
                    _vorfallClient.Z = lv.Gy * _engine.KachelZ + lv.Z;
                }
            }
            var zustand = _vorfallClient.Zustand;
            // With no incident state the window is hidden and the siren turned down to 0. The
            // output object is kept for later use.
            if (zustand.Length == 0) { if (_vorfall != null && _vorfall.Visible) _vorfall.Hide(); _sirene?.SetLevel(0f); return; }
            if (_vorfall == null || _vorfall.IsDisposed)
            {
                _vorfall = new VorfallForm();
                _vorfall.OnMelden += () =>
                {
                    _engine.LogZeile($"Vorfall: Knopf 'An Leitstelle melden' geklickt " +
                        $"(Art '{_vorfallClient.Art}', Id {_vorfallClient.Id}).");
                    _vorfallClient.Melden();
                };
            }
            // The state is logged only when it changes, so the per-tick call does not flood the
            // log.
            if (zustand != _vorfallZustandZuletzt)
            {
                _vorfallZustandZuletzt = zustand;
                _engine.LogZeile($"Vorfall: Fenster zeigt '{zustand}' fuer '{_vorfallClient.Art}'" +
                    (zustand == "vorfall" ? " - mit Meldeknopf." : " - OHNE Meldeknopf."));
            }
            _vorfall.Setze(zustand, _vorfallClient.Art, _vorfallClient.LeitstelleBesetzt,
                _vorfallClient.RestSekunden(), _vorfallClient.Xp, _vorfallClient.Kraft,
                _vorfallClient.Regel, _vorfallClient.WartetAufTerminus,
                _vorfallClient.AnhaltenRestSekunden());
            _vorfall.UnterDieLeiste(_kopfLeiste.Bounds);
            if (!_vorfall.Visible) _vorfall.Show();
            bool hoerbar = Sirene.Hoerbar(zustand, _vorfallClient.VorOrt, DateTime.UtcNow);
            // The siren output is created the first time it becomes audible and is never released
            // here. Afterwards only its level is switched between 0.6 and 0.
            if (hoerbar && _sirene == null) _sirene = Sirene.Ausgang();
            _sirene?.SetLevel(hoerbar ? 0.6f : 0f);
        }

        /// <summary>Zeigt den zuletzt verkauften Fahrschein oben mittig an der Kopfleiste,
        /// solange OMSI vorn liegt und an der Kasse verkauft wird oder ein Verkauf vorliegt.</summary>
        void FahrscheinFuehren()
        {
            bool anDerKasse = _engine.Running && _engine.VerkaufAnDerKasse
                && Omsifenster.Vorn();
            string verkauft = _engine.Running ? _engine.VerkaufName : "";
            long cent = _engine.Running ? _engine.VerkaufCent : 0;
            // The ticket is hidden whenever OMSI is not in front. It is also hidden when no sale
            // is going on at the register and there is no sale with a name and a positive amount.
            if (!Omsifenster.Vorn() || (!anDerKasse && (verkauft.Length == 0 || cent <= 0)))
            {
                if (_fahrschein != null && !_fahrschein.IsDisposed && _fahrschein.Visible)
                    _fahrschein.Hide();
                return;
            }
            if (_fahrschein == null || _fahrschein.IsDisposed) _fahrschein = new FahrscheinForm();
            _fahrschein.Setze(verkauft, cent);
            _fahrschein.ObenMittig(_kopfLeiste!.Bounds);
            if (!_fahrschein.Visible) _fahrschein.Show();
        }

        void KontrolleFuehren()
        {
            if (_vorfallClient is null || _kopfLeiste is null) return;
            if (_meldung == null || _meldung.IsDisposed) _meldung = new MeldungForm();
            // The lasting inspection notice shows only while the state is "anbord". Every other
            // state turns it off.
            if (_vorfallClient.KontrolleZustand == "anbord")
                _meldung.Dauer(Loc.T("Fahrkartenkontrolle"), Loc.Satz(_vorfallClient.KontrolleDauerText), _kopfLeiste.Bounds);
            else
                _meldung.DauerAus();
            // The text is taken once per inspection. An empty result means there is nothing new to
            // show this tick.
            var text = _vorfallClient.NimmKontrolleText();
            if (text.Length == 0) return;
            _meldung.Zeige(Loc.T("Fahrkartenkontrolle"), Loc.Satz(text), _kopfLeiste.Bounds);
        }

        /// <summary>Zeigt zuerst eine Warnung zu abweichenden Kartenfassungen, sonst die neueste
        /// Nachricht aus dem Funk-Postfach.</summary>
        void MeldungFuehren()
        {
            if (_engine.DatumWarnung.Length > 0 && _kopfLeiste != null)
            {
                var hinweis = _engine.DatumWarnung;
                // The warning is cleared before it is shown so it appears only once. While it is
                // shown, the mailbox waits until the next call.
                _engine.DatumWarnung = "";
                if (_meldung == null || _meldung.IsDisposed) _meldung = new MeldungForm();
                _meldung.Zeige(Loc.T("Verschiedene Kartenfassungen"), hinweis, _kopfLeiste.Bounds);
                return;
            }

            var postfach = _funkClient?.Postfach;
            if (postfach == null || _kopfLeiste == null) return;
            // Ein leer gesehenes Postfach ist der Stand zum Verbindungsstart: jede Nachricht danach ist neu.
            if (postfach.Count == 0) { if (_letzteMeldung < 0) _letzteMeldung = 0; return; }
            // Only the last entry in the mailbox is looked at. Several messages arriving between
            // two calls show only the newest one.
            var neu = postfach[postfach.Count - 1];
            if (neu.Id == _letzteMeldung) return;
            // A negative id marks that nothing has been seen yet. A message already in the mailbox
            // when it is first seen only sets the baseline.
            var erstmals = _letzteMeldung < 0;
            _letzteMeldung = neu.Id;
            if (erstmals) return; // die zum Verbindungsstart schon im Postfach liegt, ist nicht neu
            // Fahrkartenkontrollen zeigt KontrolleFuehren selbst
            if (string.Equals(neu.Von, "Fahrkartenkontrolle", StringComparison.OrdinalIgnoreCase)) return;

            if (_meldung == null || _meldung.IsDisposed) _meldung = new MeldungForm();
            _meldung.Zeige(neu.Von, Loc.Satz(neu.Text), _kopfLeiste.Bounds);
        }

        /// <summary>Ob die Abschlussmeldung zu sehen sein soll: offen, verbunden, OMSI vorn
        /// und nicht weggeklickt.</summary>
        internal static bool DienstFertigSichtbar(bool offen, bool verbunden, bool omsiVorn, bool weggeklickt) =>
            offen && verbunden && omsiVorn && !weggeklickt;

        /// <summary>Der Bus steht an der Endhaltestelle des Umlaufs.</summary>
        internal static bool AmEndhalt(Bridge.Kopfangaben k) =>
            k.HalteGesamt >= 2 && k.HaltIndex >= 0
            && k.HaltIndex >= k.HalteGesamt - 1 && k.Steht
            && (k.HaltWeitM < 0f || k.HaltWeitM <= 30f);

        /// <summary>
        /// The start stop is index 0. Standing and distance do not matter here.
        /// </summary>
        internal static bool AmStarthalt(Bridge.Kopfangaben k) => k.HalteGesamt >= 2 && k.HaltIndex == 0;

        void DienstFertigFuehren(Bridge.Kopfangaben k)
        {
            // OMSI kann schon vor dem Anhalten auf die naechste Fahrt weiterschalten - dann gilt
            // die gemerkte Fahrt als beendet.
            if (_zieleinfahrt.Melden(_engine.AktuelleFahrt, k.Linie, k.Ziel,
                k.HalteGesamt >= 2 && k.HaltIndex >= 0 && k.HaltIndex >= k.HalteGesamt - 1,
                k.HaltWeitM, _fahrtLief, _fahrtLief && AmEndhalt(k), k.Steht, DateTime.UtcNow)
                && !_dienstFertigOffen)
            {
                _engine.LogZeile("Abschluss: OMSI schaltete vor dem Anhalten weiter - Fahrt " +
                    $"{_zieleinfahrt.Fahrt} gilt als beendet (Halt {k.HaltIndex} von {k.HalteGesamt}, " +
                    $"OMSI steht auf {_engine.AktuelleFahrt}).");
                _dienstWeggeklickt = false;
                // The ended trip comes from the tracker, because OMSI's current trip has already
                // moved on.
                _beendeteFahrt = _zieleinfahrt.Fahrt;
                var linieEin = _zieleinfahrt.Linie; var zielEin = _zieleinfahrt.Ziel;
                DienstFertigZeigen(k, linieEin.Length>0 && zielEin.Length>0 ? linieEin+" · "+zielEin : linieEin.Length>0?linieEin:zielEin, linieEin, true);
                return;
            }

            // Any change in the number of stops is taken as a new stop list. The trip must run
            // again before the end can count.
            if (k.HalteGesamt != _halteGesamtVorher)
            {
                // Neue Haltliste - die vorherige Fahrt zaehlt nicht mehr
                _halteGesamtVorher = k.HalteGesamt;
                _fahrtLief = false;
            }

            // The bus counts as on its way whenever it is not at the last stop index, including
            // when the list has fewer than 2 stops or the index is negative.
            bool amKreuzen = !(k.HalteGesamt >= 2 && k.HaltIndex >= 0 &&
                               k.HaltIndex >= k.HalteGesamt - 1);
            if (amKreuzen)
            {
                // den Kassenstand beim Beginn der Fahrt merken
                if (!_fahrtLief) _fahrtKasseStart = _engine.KasseGesamt;
                _fahrtLief = true;
                _dienstWeggeklickt = false;
                _laufendeFahrt = _engine.AktuelleFahrt;
                return;
            }
            // Away from the terminus, an already open notice is still refreshed. Otherwise nothing
            // happens.
            if (!AmEndhalt(k) && !(_dienstFertig?.Visible == true))
                return;                                    // unterwegs und die Meldung ist nicht offen
            if (!_fahrtLief)
                return;                                    // der Bus steht an der Endhaltestelle, keine Fahrt gelaufen
            // Once the notice is dismissed it stays away until the bus is on its way again, which
            // resets the flag.
            if (_dienstWeggeklickt)
                return;                                    // weggeklickt oder OMSI beendet

            var linienText = k.Linie.Length > 0 && k.Ziel.Length > 0
                ? k.Linie + " · " + k.Ziel : k.Linie.Length > 0 ? k.Linie : k.Ziel;
            DienstFertigZeigen(k, linienText, k.Linie, false);
        }

        // linieText ist die Anzeige in der Abschlussmeldung, linieNaechste die Linie fuer
        // "naechste Fahrt"; beendeteGesetzt sagt, dass _beendeteFahrt schon feststeht.
        void DienstFertigZeigen(Bridge.Kopfangaben k, string linieText, string linieNaechste, bool beendeteGesetzt)
        {
            if (_dienstFertig == null || _dienstFertig.IsDisposed)
            {
                _dienstFertig = new DienstFertigForm();
                _dienstFertig.OnNaechster += () =>
                {
                    var alt = _engine.AktuelleFahrt;
                    bool weitergeschaltet = _engine.AufNaechsteFahrtSchalten(_beendeteFahrt);
                    _engine.LogZeile($"Abschluss: Naechste Fahrt gedrueckt - beendet {_beendeteFahrt}, " +
                        $"OMSI stand auf {alt}, jetzt {_engine.AktuelleFahrt}" +
                        (weitergeschaltet ? "." : " (keine naechste Fahrt im Umlauf)."));
                    _dienstWeggeklickt = true;
                    _dienstFertigOffen = false;
                    _dienstFertig?.Hide();
                };
                _dienstFertig.OnFreieFahrt += () =>
                {
                    _dienstWeggeklickt = true;
                    _dienstFertigOffen = false;
                    _dienstFertig?.Hide();
                };
                _dienstFertig.OnOmsiBeenden += OmsiBeenden;
            }
            // The ended trip is fixed when the notice first opens. Refreshes while it is open must
            // not replace it with a later trip.
            if (!_dienstFertigOffen && !beendeteGesetzt)
                _beendeteFahrt = _laufendeFahrt;
            var naechste = _engine.NaechsteFahrt(_beendeteFahrt);
            // The next-trip line is left empty unless a next trip with a departure time exists. A
            // missing line name is shown as a dash.
            string naechsteText = naechste.Ok && naechste.Abfahrt.Length > 0
                ? Loc.T("ab") + " " + naechste.Abfahrt + " · " + Loc.T("Linie") + " " + (linieNaechste.Length > 0 ? linieNaechste : "–")
                : "";
            _dienstFertig.Setze(k.Umlauf, linieText, _xpText, naechsteText);
            // The sums, the XP reset and the deadline run only when the notice first opens.
            // Refreshes, also while it is hidden with OMSI in the background, do not restart the XP wait.
            if (!_dienstFertigOffen)
            {
                // die Verkaufssumme seit dem Beginn der Fahrt
                var ende = _engine.KasseGesamt;
                // Each difference is clamped at 0, so a counter that falls below its trip-start
                // value never shows a negative sum.
                _dienstFertig.SetzeFahrscheine(Math.Max(0, ende.Item2 - _fahrtKasseStart.Item2),
                    Math.Max(0, ende.Item1 - _fahrtKasseStart.Item1), _engine.KasseMoeglich);
                _xpText = "";
                _xpVorher = -1;
                // This sets the end of the XP wait. Polling every 4 s allows about 225 profile
                // reads in 15 minutes.
                _xpBis = DateTime.UtcNow.AddMinutes(15);
                _engine.LogZeile($"Abschluss: Meldung offen - Fahrt {_beendeteFahrt} beendet, " +
                    $"Halt {k.HaltIndex} von {k.HalteGesamt}, OMSI steht auf {_engine.AktuelleFahrt}.");
                // Free accounts get a fixed text and never start the profile polling.
                if (Hosting.IstFree) _xpText = Loc.T("Free: keine XP");
                else _ = XpNachtragenAsync();
                _dienstFertig.UnterDieLeiste(_kopfLeiste!.Bounds);
                _dienstFertig.Show();
            }
            _dienstFertigOffen = true;
        }

        /// <summary>Die Erfahrung nur nachtragen: die Meldung steht schon auf der Anzeige, hier wird
        /// solange alle paar Sekunden im Profil nachgesehen, bis die Buchung dieser Fahrt da ist
        /// (gebucht wird alle 5 Minuten) - oder 15 Minuten vorbei sind. Laeuft im Hintergrund.</summary>
        async Task XpNachtragenAsync()
        {
            var key = _account?.MpKey ?? "";
            // Without an account key neither the goal nor the XP is fetched, and the XP text stays
            // empty.
            if (key.Length == 0) return;
            var vorher = ""; bool ersterBlick = true;
            // zuerst das Tagesziel nachreichen
            await ZielNachtragenAsync(key);
            _engine.LogZeile("Abschluss: warte auf die Buchung dieser Fahrt " +
                $"(bis {_xpBis.ToLocalTime():HH:mm:ss}, gebucht wird alle 5 Minuten).");
            while (DateTime.UtcNow < _xpBis && !IsDisposed)
            {
                var profil = await Backend.ProfilAsync(key);
                if (profil.HasValue && profil.Value.Item8.Letzte is { Length: > 0 } f)
                {
                    var jetzt = StandKennung(f[0]);
                    // The first successful read only records the baseline. A later change of that
                    // mark on the first entry is taken as this trip's booking.
                    if (ersterBlick) { vorher = jetzt; ersterBlick = false; }
                    else if (jetzt != vorher)
                    {
                        // The XP shown comes from the first entry at the moment the change is
                        // seen.
                        var dazu = f[0].Xp;
                        // The update runs on the UI thread. If the notice was dismissed meanwhile,
                        // only the log records the XP.
                        if (!IsDisposed) BeginInvoke(new Action(() =>
                        {
                            _xpText = "+" + dazu + " XP";
                            if (_dienstFertigOffen) _dienstFertig?.XpNachtragen(_xpText);
                            _engine.LogZeile($"Abschluss: {dazu} XP gutgeschrieben" +
                                (_dienstFertigOffen ? " - steht in der Meldung." : " - die Meldung war schon weggeklickt."));
                        }));
                        // The daily goal is fetched again after the booking, since the booking may
                        // have moved it.
                        await ZielNachtragenAsync(key);
                        return;
                    }
                }
                await Task.Delay(4000);
            }
            // The log line appears only if no XP text was set within the deadline.
            if (!IsDisposed && _xpText.Length == 0)
                _engine.LogZeile("Abschluss: in 15 Minuten kam keine Buchung fuer diese Fahrt an - deshalb steht in der Meldung keine Erfahrung.");
        }

        /// <summary>Holt das Tagesziel und traegt es in die Abschlussmeldung ein.</summary>
        async Task ZielNachtragenAsync(string key)
        {
            var antwort = await Backend.TagesZielAsync(key);
            // A missing answer, or a form that is already disposed, leaves the goal part
            // unchanged.
            if (antwort is not { } ziel || IsDisposed) return;
            BeginInvoke(new Action(() =>
            {
                var df = _dienstFertig;
                // The notice may have been disposed between the request and the UI callback.
                if (df is null || df.IsDisposed) return;
                df.SetzeZiel(Loc.Satz(ziel.Titel), ziel.Geschafft
                    ? Loc.T("geschafft") + " · +" + (ziel.Cent / 100.0).ToString("N2", CultureInfo.CurrentCulture) + " €"
                    : ziel.Ist + " / " + ziel.Soll + " " + Loc.T(ziel.Einheit),
                    ziel.Geschafft,
                    ziel.SerieTage <= 0 ? "" : ziel.SerieTage == 1 ? Loc.T("1 Tag am Stück")
                                             : string.Format(Loc.T("{0} Tage am Stück"), ziel.SerieTage));
                df.UnterDieLeiste(_kopfLeiste!.Bounds);
            }));
        }

        /// <summary>Beendet OMSI - die Abschlussmeldung bleibt weg, bis OMSI neu startet.</summary>
        void OmsiBeenden()
        {
            // The flags are set before OMSI is asked to close, so the next tick does not show the
            // notice again.
            _dienstWeggeklickt = true;
            _dienstFertigOffen = false;
            _dienstFertig?.Hide();
            try
            {
                foreach (var p in Process.GetProcessesByName("Omsi"))
                    p.CloseMainWindow();
            }
            catch { }
        }

        void OpenRepaint()
        {
            if (_repaintForm != null && !_repaintForm.IsDisposed)
            {
                _repaintForm.BringToFront();
                _repaintForm.Activate();
                return;
            }
            // Ohne Verbindung nur an OMSI haengen, damit die Liste die Repaints des Busses kennt.
            if (!_engine.Running) _ = _engine.AttachOnlyAsync(Bridge.DefaultBus);
            _repaintForm = new RepaintForm(_engine);
            // The field is cleared on close, so the next call creates a new window instead of
            // reusing a disposed one.
            _repaintForm.FormClosed += (_, _) => _repaintForm = null;
            _repaintForm.Show(this);
        }

        void OpenServerBrowser()
        {
            if (_serverBrowser != null && !_serverBrowser.IsDisposed)
            {
                _serverBrowser.BringToFront();
                _serverBrowser.Activate();
                return;
            }
            _serverBrowser = new ServerBrowserForm(_servers, JoinServer);
            _serverBrowser.FormClosed += (_, _) => _serverBrowser = null;
            _serverBrowser.Show(this);
        }

        /// <summary>Server im Browser gewaehlt: trennen, den Server in der Auswahl setzen
        /// und neu verbinden.</summary>
        void JoinServer(ServerEntry e)
        {
            // The index is taken from the server list before reconnecting and then applied to the
            // selection box. This relies on both using the same order.
            var i = _servers.IndexOf(e);
            if (i < 0) return;
            if (_engine.Running)
                ToggleConnection();   // erst trennen
            UpdateServerItems();      // Auswahlliste auffrischen
            // If the refreshed selection box is shorter, the selection is left unchanged.
            if (i < _server.Items.Count)
                _server.SelectedIndex = i;
            if (!_engine.Running)
                ToggleConnection();   // mit dem gewaehlten Server verbinden
        }

        /// <summary>Oeffnet das Website-Fenster - oder holt ein schon offenes nach vorn.</summary>
        void OpenWebsite()
        {
            if (_website != null && !_website.IsDisposed)
            {
                if (_website.WindowState == FormWindowState.Minimized)
                    _website.WindowState = FormWindowState.Normal;
                _website.BringToFront();
                _website.Activate();
                return;
            }
            _website = new WebsiteForm();
            _website.FormClosed += (_, _) => _website = null;
            _website.Show(this);
        }

        /// <summary>Protokoll oeffnen.</summary>
        public void LogOeffnen() => OpenLog();
        /// <summary>Repaint-Fenster oeffnen.</summary>
        public void RepaintOeffnen() => OpenRepaint();
        /// <summary>Raum aufmachen.</summary>
        public void RaumOeffnen() => RaumAufmachen();
        /// <summary>Verbinden/Trennen.</summary>
        public void VerbindungUmschalten() => ToggleConnection();
        /// <summary>Ob die Verbindung steht.</summary>
        public bool IstVerbunden => _engine.Running;

        void OpenLog()
        {
            try
            {
                var p = _engine.LogPath;
                // explorer's /select opens the folder with the log file highlighted. Without a log
                // file, the log folder is created and opened.
                if (p.Length > 0 && System.IO.File.Exists(p))
                    Process.Start("explorer.exe", "/select,\"" + p + "\"");
                else
                {
                    var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "JalbeRo", "logs");
                    Directory.CreateDirectory(d);
                    Process.Start("explorer.exe", "\"" + d + "\"");
                }
            }
            catch { }
        }

        // --- keyboard hotkeys (F6 overlay, F7 open mode) ---

        // Selbsttest ohne OMSI fuer die Tastenkuerzel F6 und F7 - gibt 0 zurueck, wenn alles bestanden ist.
        internal static int TastenProbe()
        {
            int fehler = 0;
            void Pruefe(bool ok, string was) { if (!ok) fehler++; Console.WriteLine((ok ? "  ok   " : "  FEHLER ") + was); }
            Console.WriteLine("Die Tastenkuerzel F6 und F7");
            Console.WriteLine();
            int f6 = 0, f7 = 0;
            void F6Gedrueckt() => f6++;
            void F7Gedrueckt() => f7++;
            var erster = new TastenFenster(true) { F6 = F6Gedrueckt, F7 = F7Gedrueckt };
            using (var zweiter = new TastenFenster(false))
            {
                // The second window must fail to get the keys the first one holds. If the first
                // did not get F6 either, the check passes without that proof.
                Pruefe(erster.F6Belegt || (zweiter.F6Belegt && zweiter.F7Belegt && zweiter.Auskunft.Contains("belegt")),
                    "eine schon vergebene Taste wird erkannt: " + zweiter.Auskunft);
            }
            try
            {
                Pruefe(erster.Handle != IntPtr.Zero, "das Fenster steht, ohne dass etwas gezeigt wurde");
                erster.ProbeTaste(OverlayHotkeyId);
                Pruefe(f6 == 1 && f7 == 0, "F6 kommt beim Overlay an (" + f6 + "/" + f7 + ")");
                erster.ProbeTaste(NahfunkHotkeyId);
                Pruefe(f6 == 1 && f7 == 1, "F7 beim Nahfunk (" + f6 + "/" + f7 + ")");
                // This id is not registered, so neither counter may move.
                erster.ProbeTaste(0x4711); // gibt es nicht - fremde Nummern kommen gar nicht an
                Pruefe(f6 == 1 && f7 == 1, "eine fremde Nummer laesst beides in Ruhe");
            }
            finally
            {
                // Disposing twice on purpose checks that cleanup can be repeated without throwing.
                try { erster.Dispose(); erster.Dispose(); Pruefe(true, "zweimal aufraeumen ohne Ausnahme"); }
                catch (Exception e) { Pruefe(false, "Aufraeumen wirft " + e.GetType().Name); }
            }
            Console.WriteLine();
            Console.WriteLine(fehler == 0 ? "Bestanden." : fehler + " FEHLER");
            // The exit code is 0 only when every check passed, otherwise 1.
            return fehler == 0 ? 0 : 1;
        }

        // F6: overlay On/Off, funk settings stay.
        void ToggleOverlay()
        {
            // The tracker decides the new state from the current one and the pending event key.
            _funkEnabled = _wecker.F6(_funkEnabled, FunkAnlass());
            FunkNotiz("Funk-Overlay per F6/Knopf: " + (_funkEnabled ? "AUF" : "ZU"));
            UpdateFunkButton();
            UpdateOverlayVisibility();
        }

        void FunkNotiz(string text)
        {
            Hosting.Notiz(text);
            try { _engine?.LogZeile(text); } catch { }
        }

        /// <summary>Kennzeichen des Funkvorgangs, der den Schalter aufwecken darf - leer,
        /// wenn nichts anliegt.</summary>
        string FunkAnlass()
        {
            var f = _funkClient;
            if (f == null) return "";
            // ein eingehender Ruf der Leitstelle, auf den man wartet
            bool direkterRufAn = f.State == "idle" && f.LsCallFrom.Length > 0;
            if (!FunkAufwecken(f.State, f.Role, direkterRufAn, f.Broadcast.Length > 0,
                               f.QuittungLaeuft))
                return "";
            // An empty string means nothing may wake the switch. Otherwise any change in state,
            // role, other party, broadcast or open acknowledgement gives a new key.
            return string.Join("|", f.State, f.Role, f.Other, f.LsCallFrom,
                f.BroadcastFrom, f.Broadcast, f.QuittungLaeuft ? f.QuittungOffen : 0);
        }

        /// <summary>Stellt Funkschalter, Leitstellendienst und den Funkweg zum aktuellen
        /// Funkvorgang ein.</summary>
        void FunkWegFuehren(FunkClient fc, bool eingehenderLsRuf)
        {
            _engine.FunkSchalter(Funkstrecke.OffenAn, fc.SelfMuted);
            Bridge.Leitstellendienst = fc.AmLeitstellenplatz;
            _overlay?.SetAmLeitstellenplatz(fc.AmLeitstellenplatz);
            string anderer;
            bool aktiv = fc.State is "accepted" or "active";
            // For an incoming dispatch call the partner is the caller, otherwise it is the other
            // party of the call.
            anderer = eingehenderLsRuf ? fc.LsCallFrom : fc.Other;
            if (aktiv && anderer.Length > 0)
            {
                // das Backend schreibt fuer den Rundruf "Leitstelle" hierher zurueck
                if (string.Equals(anderer, "Leitstelle", StringComparison.OrdinalIgnoreCase))
                {
                    _engine.FunkWeg(Funkweg.Leitstelle, 0);
                    return;
                }
                uint kn = _engine.KennungVon(anderer);
                // An id of 0 means the name is unknown. The route then falls back to the default
                // below.
                if (kn != 0)
                {
                    _engine.FunkWeg(Funkweg.Direkt, kn);
                    return;
                }
            }
            if (fc.AmLeitstellenplatz)
                _engine.FunkWeg(Funkweg.Leitstelle, 0); // auf dem eigenen Platz ist die Leitstelle das Ziel
            else
                _engine.FunkWeg(Funkweg.Nahfunk, 0);    // Rueckfall: Ziel dauerhaft am Nahfunk
        }

        // F7: offener Funk ein/aus - nur mit Funkverbindung; der Zustand erscheint im Overlay.
        void ToggleNahfunk()
        {
            var f = _funkClient;
            if (f == null) return;
            bool neu = !Funkstrecke.OffenAn;
            Funkstrecke.OffenSetzen(neu);
            Hosting.Notiz("Offener Funk: " + (neu ? "EIN" : "AUS") + " (F7 oder Funk-Overlay)");
            f.SetNahfunk(neu);
            // The overlay is switched on so the new state can be seen, even if F6 had it off.
            _funkEnabled = true;     // Overlay einschalten, damit der Zustand zu sehen ist
            UpdateFunkButton();
            EnsureOverlay();
            UpdateOverlayVisibility();
            _overlay?.SetStatus(Loc.T(neu ? "Offener Funk an" : "Offener Funk aus"));
        }

        /// <summary>Blendet die Livekarte ein und aus - erst mit Verbindung.</summary>
        void ToggleLivekarte()
        {
            // Without a connection, only a status message is shown and no map window is created.
            if (!_engine.Running) { EnsureOverlay(); _overlay?.SetStatus(Loc.T("Livekarte: erst verbinden")); return; }
            // Der Schalter merkt sich, ob die Karte gewuenscht ist; das X des Fensters blendet sie nur aus.
            if (_livekarte == null || _livekarte.IsDisposed)
            {
                _livekarte = new LivekarteForm(() => _engine.KartenPunkte(), () => _engine.AktuelleKarte, () => _engine.FahrwegHalte(), () => _engine.NaechsterHalt(), _engine.LogZeile, () => _engine.FahrwegAbfahrten()) { Spur = () => _engine.FahrwegSpur() };
                _livekarte.Show();
                // A newly created window always starts as wanted and visible, whatever the earlier
                // flag said.
                _karteGewuenscht = true;
                _overlay?.SetLivekarteState(true);   // Fenster gerade erst erzeugt, so startet der Schalter an
            }
            else
            {
                // Toggling follows the stored wish, not the window's visibility, because the
                // window's X only hides it.
                var neu = !_karteGewuenscht;
                _karteGewuenscht = neu;
                _livekarte.Visible = neu;
                if (neu) _livekarte.BringToFront();
                _overlay?.SetLivekarteState(neu);    // sichtbar oder nicht - der x-Knopf pfuscht nicht herein
            }
        }

        void UpdateFunkButton()
        {
            _funk.Text = Loc.T("Funk");
            _funk.Primary = _funkEnabled;
            _funk.Invalidate();
        }

        void UpdateWasserzeichen()
        {
            // per Einstellung abgestellt: das Fenster kommt gar nicht erst zu Stand
            if (Settings.Get("wasserzeichen", "1") != "1")
            {
                try { _wasserzeichen?.Hide(); } catch { }
                return;
            }
            // The watermark shows only while connected and with OMSI in front.
            var soll = _engine.Running && OmsiVorn();
            if (soll)
            {
                if (_wasserzeichen == null || _wasserzeichen.IsDisposed)
                    _wasserzeichen = new WasserzeichenForm();
                if (!_wasserzeichen.Visible)
                {
                    _wasserzeichen.Neuausrichten();
                    try { _wasserzeichen.Show(); } catch { }
                }
            }
            else if (_wasserzeichen is { Visible: true })
            {
                try { _wasserzeichen.Hide(); } catch { }
            }
        }
    }
}
