/*
 * Connects the form to a multiplayer server and disconnects it again, and keeps the status labels,
 * player tiles and connect button in line with the engine's state. VerbindenAsync works as a
 * toggle. When the engine runs, it stops it. Otherwise it turns the selected server into an
 * endpoint, may open the openOMSI launcher or start openOMSI with a session, and then uses either
 * the engine's openOMSI path or a bus the engine spawns itself. RefreshStatus reads the engine's
 * counters and flags and derives send and receive rates. It picks one problem message by priority,
 * starts CheckAccessAsync from time to time, and ends by rebuilding the player tiles through
 * RefreshPlayerList and KachelnOrdnen. During a connect attempt, _verbindetGerade tells
 * VerbindenFreigeben to leave the button alone, and _ooLauncherHinweis with _ooLauncherBis carries
 * a launcher hint across refreshes.
 */
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Net;
using System.Text.Json;

namespace JalbeRo;

public partial class MainForm : Form
{
    /// <summary>
    /// With still set, failures return without a dialog and both openOMSI launch branches are
    /// skipped, so the same call can reconnect quietly.
    /// </summary>
    private async Task VerbindenAsync(bool still)
    {
        // While running, the button means disconnect: stop the engine, switch Nahfunk off in the
        // client and the overlay if it is on, silence _knistern and _funkStatic, and reset the
        // button to the primary "Verbinden" look.
        if (_engine.Running)
        {
            _engine.Stop();
            if (_funkClient is { NahfunkOn: true })
            {
                _funkClient.SetNahfunk(false);
                _overlay?.SetNahfunkState(false);
            }
            _knistern.Aus();
            _funkStatic.SetLevel(0);
            _connect.Text = Loc.T("Verbinden");
            _connect.Primary = true;
            _connect.Invalidate();
            return;
        }

        ServerEntry? server = null;
        // The range check keeps a stale or -1 selection from indexing _servers.
        if (_server.SelectedIndex >= 0 && _server.SelectedIndex < _servers.Count)
        {
            server = _servers[_server.SelectedIndex];
        }

        if (server is null)
        {
            if (!still)
            {
                Warn(Loc.T("Bitte einen Server aus der Liste auswählen."));
            }
            return;
        }

        // Host and port are joined here and split again by ParsePeer, so a host that is a name
        // rather than an IP literal, or an IPv6 address with colons, gives null and leads to the
        // warning below.
        var peer = ParsePeer($"{server.Host}:{server.Port}");
        if (peer is null)
        {
            if (!still)
            {
                Warn(Loc.T("Der ausgewählte Server hat keine gültige Adresse."));
            }
            return;
        }

        // _verbindetGerade stops VerbindenFreigeben from touching the button while the attempt
        // runs; every return after this point clears it and re-enables the button.
        _verbindetGerade = true;
        _connect.Enabled = false;
        _connect.Text = Loc.T("Verbinde …");
        _connect.Invalidate();
        // The trimmed join key is saved before any connection is tried.
        StoreSettings();

        var ooGestartet = false;
        _ooLauncherHinweis = "";

        // openOMSI ist gewählt, läuft aber noch nicht: dafür ist der
        // openOMSI-Launcher da. Der Fahrer wählt dort Karte und Bus.
        if (!still && OpenOmsiGewaehlt && !OmsiIstBereit() &&
            !OpenOmsiQuelle.Laeuft(false) && !OmsiLaeuftUeberhaupt() &&
            !string.Equals(Settings.Get("spiel", "").Trim(), "neoomsi",
                           StringComparison.OrdinalIgnoreCase))
        {
            // This branch runs only when not silent, openOMSI is chosen but neither ready nor
            // running, and the "spiel" setting is not neoomsi. An empty result means the launcher
            // opened, "SCHON_OFFEN" means it was already open, and any other value is shown as an
            // error. The button goes back to "Verbinden" because this call does not connect
            // itself.
            var fehler = OpenOmsiLauncher.Oeffnen(z => _engine.LogZeile(z));
            _verbindetGerade = false;
            _connect.Enabled = true;
            _connect.Text = Loc.T("Verbinden");
            _connect.Invalidate();
            if (fehler.Length > 0 && fehler != "SCHON_OFFEN")
            {
                Warn(Loc.T("openOMSI ließ sich nicht starten:") + " " + Loc.Meldung(fehler));
                return;
            }

            _ooLauncherHinweis = fehler == "SCHON_OFFEN"
                ? Loc.T("Der openOMSI-Launcher ist schon offen – stell dort Mehrspieler auf „Host“ und starte. JalbeRo verbindet dann von selbst.")
                : Loc.T("openOMSI-Launcher geöffnet – wähle dort Karte und Bus und starte. JalbeRo verbindet dann von selbst, mit Mitspielern.");
            // The hint is kept for 30 minutes; RefreshStatus shows it while the engine is not
            // running and this time has not passed.
            _ooLauncherBis = DateTime.UtcNow.AddMinutes(30);
            _problem.Text = _ooLauncherHinweis;
            AutomatischVerbinden(30);
            return;
        }

        // The conditions match the branch above except for the "spiel" check, so this branch is
        // reached only when "spiel" is neoomsi. The OMSI folder is left empty if FindOmsiDir
        // throws, and an empty result from MitSitzungStarten means success. The loop then polls up
        // to 120 times at 500 ms, about 60 seconds, until openOMSI runs with a window.
        if (!still && OpenOmsiGewaehlt && !OmsiIstBereit() &&
            !OpenOmsiQuelle.Laeuft(false) && !OmsiLaeuftUeberhaupt())
        {
            var ziel = "";
            try { ziel = PluginInstaller.FindOmsiDir(); } catch { }
            string fehlerNeu = OpenOmsiNeustart.MitSitzungStarten(
                ziel, FahrerName(), z => _engine.LogZeile(z));
            if (fehlerNeu.Length > 0)
            {
                _verbindetGerade = false;
                _connect.Enabled = true;
                _connect.Text = Loc.T("Verbinden");
                _connect.Invalidate();
                Warn(Loc.T("openOMSI ließ sich nicht starten:") + " " + Loc.Meldung(fehlerNeu));
                return;
            }
            // ooGestartet sends the connect down the openOMSI path below even if the wait above
            // timed out.
            ooGestartet = true;
            _problem.Text = OpenOmsiNeustart.IstNeoGewaehlt
                ? Loc.T("neoOMSI startet – schalte dort unter „Mehrspieler“ „Mein nächstes Spiel hosten“ ein, dann Karte und Bus wählen. Sonst sieht niemand dich und du niemanden.")
                : Loc.T("openOMSI startet mit Mitspielern – wähle dort Karte und Bus.");
            // Auf den Start warten. Der Fahrer wählt Karte und Bus im Spiel;
            // das Plugin legt dann seine Mehrspieler-Schnittstelle an, und ab da
            // verbindet JalbeRo sich wie sonst.
            for (int i = 0; i < 120 && !OpenOmsiQuelle.Laeuft(mitFenster: true); i++)
                await Task.Delay(500);
        }

        // The openOMSI path is taken when this call started the game, or when the plugin reports a
        // bus and either OMSI is not ready, openOMSI is chosen, or a check of up to 2000 ms
        // confirms the bus. Otherwise JalbeRo spawns its own bus in OMSI.
        var läuft = OpenOmsiQuelle.Laeuft(mitFenster: true);
        // Because of short-circuiting, the plugin check of up to 2000 ms runs only when openOMSI
        // runs with a window, OMSI is ready and openOMSI is not chosen. Task.Run keeps that
        // blocking check off the UI thread.
        bool omsiFertig = OmsiIstBereit();
        bool offen;
        if (ooGestartet || (läuft &&
            (!omsiFertig || OpenOmsiGewaehlt ||
             await Task.Run(() =>
             {
                 var ziel = "";
                 try { ziel = PluginInstaller.FindOmsiDir(); } catch { }
                 return OpenOmsiQuelle.MeldetBus(2000, ziel);
             }))))
        {
            offen = await _engine.OpenOmsiVerbindenAsync(peer, FahrerName(),
                                                     PlayerId(), FahrerSchluessel());
        }
        else
        {
            // JalbeRo legt den Bus selbst an.
            offen = await _engine.StartAsync(peer, "Vehicles\\MAN_NL_NG\\MAN_EN92_main.bus",
                                     FahrerName(), PlayerId(), FahrerSchluessel());
        }

        // Success turns the button into a non-primary "Trennen"; failure restores "Verbinden".
        _verbindetGerade = false;
        _connect.Enabled = true;
        _connect.Text = Loc.T(offen ? "Trennen" : "Verbinden");
        _connect.Primary = !offen;
        _connect.Invalidate();
        if (!offen)
        {
            if (still)
            {
                return;
            }

            // A failed, non-silent attempt shows no warning when an elevation block looks likely
            // and the elevated restart went through, because the form is closing. Otherwise the
            // engine's Problem text is shown.
            if (Diagnostics.LikelyElevationBlock() && OfferElevatedRestart())
            {
                return;
            }

            Warn(Loc.Meldung(_engine.Problem));
        }
    }

    /// <summary>
    /// Bietet einen Neustart mit Administratorrechten an.
    /// </summary>
    /// <returns>
    /// <see langword="true"/>, wenn der Neustart zustande kam. Dann soll
    /// <see cref="VerbindenAsync(bool)"/> nichts mehr melden – der Prozess beendet sich gleich.
    /// </returns>
    private bool OfferElevatedRestart()
    {
        // Any answer other than Yes returns false, and the caller then shows its normal warning.
        var antwort = MessageBox.Show(this,
            Loc.T("Das OMSI-Plugin läuft, aber der Client darf nicht darauf zugreifen.\n\n" +
                 "Das passiert, wenn OMSI als Administrator läuft und JalbeRo nicht.\n\n" +
                 "JalbeRo jetzt als Administrator neu starten? (OMSI kann weiterlaufen.)"),
            Loc.T("JalbeRo – Adminrechte nötig"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (antwort != DialogResult.Yes)
        {
            return false;
        }

        try
        {
            // The same executable is started through the shell with the "runas" verb, which asks
            // Windows for administrator rights. Environment.ProcessPath is used first, with
            // Application.ExecutablePath when it is null. Close runs only after Process.Start
            // returns, so a thrown start leaves this instance open.
            var start = new ProcessStartInfo(Environment.ProcessPath ?? Application.ExecutablePath)
            {
                UseShellExecute = true,
                Verb = "runas"
            };
            Process.Start(start);
            Close();
            return true;
        }
        catch
        {
            // Der Fahrer hat die Rechteabfrage abgewiesen; bei ihm bleibt alles gleich.
            return false;
        }
    }

    private void StoreSettings()
    {
        // Only the trimmed join key is passed under "joinkey".
        Settings.Save(new Dictionary<string, string>
        {
            ["joinkey"] = _key.Text.Trim()
        });
    }

    private uint PlayerId()
    {
        // A stored nonzero "playerid" is reused, so the id stays the same across calls and runs.
        if (uint.TryParse(Settings.Get("playerid", ""), out var id) && id != 0)
        {
            return id;
        }

        // A new id XORs the tick count, the user name hash and a fresh GUID hash. In the default
        // unchecked context, the cast to uint keeps the bits, so -1 becomes 4294967295. Zero is
        // mapped to 1, so this method never returns 0.
        id = (uint)(Environment.TickCount ^ Environment.UserName.GetHashCode() ^ Guid.NewGuid().GetHashCode());
        if (id == 0)
        {
            id = 1;
        }

        Settings.Save(new Dictionary<string, string> { ["playerid"] = id.ToString() });
        return id;
    }

    private static IPEndPoint? ParsePeer(string text)
    {
        var parts = text.Split(':');
        if (parts.Length != 2)
        {
            return null;
        }

        if (!IPAddress.TryParse(parts[0].Trim(), out var address))
        {
            return null;
        }

        if (!int.TryParse(parts[1].Trim(), out var port) || port is < 1 or > 65535)
        {
            return null;
        }

        return new IPEndPoint(address, port);
    }

    /// <summary>
    /// Tiles are laid out in a grid with 10 px gaps and a tile width of at least 250 px. For
    /// example, a client width of 802 gives breite 800, (800+10)/260 = 3 columns, and a tile width
    /// of (800-20)/3 = 260. Row offsets use each tile's own height, so rows line up only when all
    /// tiles are equally tall. Controls that are not tiles are skipped and take no grid slot, and
    /// below 40 px nothing is moved.
    /// </summary>
    private void KachelnOrdnen()
    {
        if (_vehicles is null)
        {
            return;
        }

        var breite = _vehicles.ClientSize.Width - 2;
        if (breite < 40)
        {
            return;
        }

        var spalten = Math.Max(1, (breite + 10) / 260);
        var kachelBreite = (breite - (spalten - 1) * 10) / spalten;
        var index = 0;
        foreach (Control c in _vehicles.Controls)
        {
            if (c is MitspielerKachel k)
            {
                var spalte = index % spalten;
                var zeile = index / spalten;
                k.SetBounds(spalte * (kachelBreite + 10), zeile * (k.Height + 10), kachelBreite, k.Height);
                index++;
            }
        }
    }

    private void RefreshPlayerList()
    {
        var mitspieler = _engine.Mitspieler();

        // The empty-list text is hidden when it is empty, so it shows only when not connected or
        // when the engine lists no players.
        var leer = !_engine.Running ? Loc.T("Nicht verbunden.")
                 : mitspieler.Count == 0  ? Loc.T("Noch keine Mitspieler.")
                 : "";
        if (_mitLeer is not null)
        {
            _mitLeer.Text = leer;
            _mitLeer.Visible = leer.Length > 0;
        }

        // Only one entry is subtracted, and only when the first entry is the local player; e.g.
        // three entries with Ich first give "2 verbunden".
        var andere = Math.Max(0, mitspieler.Count - (mitspieler.Count > 0 && mitspieler[0].Ich ? 1 : 0));
        if (_mitZahl is not null)
        {
            _mitZahl.Text = !_engine.Running ? ""
                : andere == 1 ? Loc.T("1 verbunden")
                : string.Format(Loc.T("{0} verbunden"), andere);
        }

        // Tiles are reused in control order and created only when there are more players than
        // tiles. Extra tiles are hidden, never removed, and all tiles hide while the engine is
        // stopped.
        var vorhanden = new List<MitspielerKachel>();
        foreach (Control c in _vehicles.Controls)
        {
            if (c is MitspielerKachel k)
            {
                vorhanden.Add(k);
            }
        }
        while (vorhanden.Count < mitspieler.Count)
        {
            var k = new MitspielerKachel { Font = Th.UI(9) };
            _vehicles.Controls.Add(k);
            vorhanden.Add(k);
        }

        for (var i = 0; i < vorhanden.Count; i++)
        {
            var k = vorhanden[i];
            if (i >= mitspieler.Count || !_engine.Running)
            {
                k.Visible = false;
                continue;
            }

            var m = mitspieler[i];
            k.Spieler = m.Ich ? $"{m.Name} {Loc.T("(du)")}" : m.Name;
            k.Betrieb = m.Betrieb;
            k.Bus = m.Bus;
            k.Linie = m.Linie;
            // A negative Km gives no distance. Under 1 km the value is rounded to 10 m, e.g. 0.237
            // km gives 23.7, rounded to 24, shown as "240 m". Otherwise it shows one decimal with
            // "km" in the current culture.
            k.Entfernung = m.Km < 0 ? ""
                : m.Km < 1 ? (Math.Round(m.Km * 1000 / 10) * 10).ToString() + " m"
                : m.Km.ToString("0.0", CultureInfo.CurrentCulture) + " km";
            k.Ich = m.Ich;
            k.Visible = true;
            k.Invalidate();
        }

        KachelnOrdnen();
    }

    private void Warn(string text)
    {
        // The warning is modal and owned by the form, so the caller waits until it is closed.
        MessageBox.Show(this, text, "JalbeRo", MessageBoxButtons.OK,
            MessageBoxIcon.Warning);
    }

    /// <summary>
    /// X and Z are shown without decimals and right-aligned to 6 characters, followed by the Kachel
    /// value; null gives a dash.
    /// </summary>
    private static string Fmt(BusState? s) =>
        s is null ? "–"
                  : $"{s.Value.X,6:F0} / {s.Value.Z,6:F0}   Kachel {s.Value.Kachel}";

    /// <summary>
    /// The button is enabled while running, so it can disconnect, or when a driver key exists. It
    /// is touched only when the state changes, and the missing-key hint is written only if no other
    /// problem text is showing.
    /// </summary>
    private void VerbindenFreigeben()
    {
        if (_connect is null)
        {
            return;
        }

        if (_verbindetGerade)
        {
            return;
        }

        var möglich = _engine.Running || FahrerSchluessel().Length > 0;

        if (_connect.Enabled != möglich)
        {
            _connect.Enabled = möglich;
            if (!möglich && _problem is not null && _problem.Text.Length == 0)
            {
                _problem.Text = Loc.T("Ohne Beitritts-Schlüssel geht es nicht weiter.");
            }
            _connect.Invalidate();
        }
    }

    /// <summary>
    /// Rates are sampled only when at least 0.5 s have passed; e.g. 30 more lines sent over 0.6 s
    /// give 50/s. Between samples the last rate stays on screen.
    /// </summary>
    private void RefreshStatus()
    {
        _omsiPille?.Setzen(_engine.OmsiAttached
            ? Loc.T("verbunden") : Loc.T("nicht verbunden"),
            _engine.OmsiAttached ? Th.Adult : Th.Muted);
        _linkPille?.Setzen(!_engine.Running ? Loc.T("getrennt")
            : _engine.PlayerCount > 0 ? Loc.T("verbunden · empfängt")
            : Loc.T("verbunden · warte auf Mitspieler"),
            _engine.PlayerCount > 0 ? Th.Adult
                : _engine.Running ? Th.Old : Th.Muted);

        StandHolenAsync();
        VerbindenFreigeben();
        _remoteNameState.Text = _engine.Running
            ? _engine.PlayerCount.ToString() : "–";
        _localState.Text = Fmt(_engine.Local);
        _remoteState.Text = _engine.FirstRemote.HasValue
            ? Fmt(_engine.FirstRemote) + $"   ({_engine.AvatarsReady} Bus)"
            : _engine.Running ? $"{_engine.AvatarsReady} Bus, keine Pos" : "–";
        _targetState.Text = _engine.SpawnState + "   ⟳ " + _engine.AvatarReadback;

        // Zeilen/s
        var jetzt = DateTime.UtcNow;
        var dt = (jetzt - _lastRateAt).TotalSeconds;
        if (dt >= 0.5)
        {
            _sendHz = (int)Math.Round((_engine.Sent - _lastSent) / dt);
            _recvHz = (int)Math.Round((_engine.Received - _lastReceived) / dt);
            _lastSent = _engine.Sent;
            _lastReceived = _engine.Received;
            _lastRateAt = jetzt;
        }

        _counters.Text =
            $"↑ {_sendHz}/s   ↓ {_recvHz}/s   Lesen {_engine.ReadMs:F0} ms (best {_engine.MinReadMs:F0})" +
            (_engine.SendErrors > 0 ? $"   Fehler {_engine.SendErrors}" : "");

        // Erst trennen, DANN sagen.
        if (_engine.Running && _engine.Trennauftrag.Length > 0)
        {
            // The early return keeps the disconnect reason from being overwritten by the message
            // chain below, and the player list is not refreshed on this pass.
            var grund = Loc.Meldung(_engine.Trennauftrag);
            _engine.Stop();
            _connect.Text = Loc.T("Verbinden");
            _connect.Primary = true;
            _connect.Enabled = true;
            _connect.Invalidate();
            _problem.Text = grund;
            Warn(grund);
            return;
        }

        // Der Hinweis zum openOMSI-Launcher steht, bis die Leitung da ist.
        if (_engine.Running)
        {
            // Clearing the hint once connected keeps it from returning after a later disconnect.
            _ooLauncherHinweis = "";
        }

        // Only the first matching condition sets the problem text, so the order is the priority.
        // For example, the attach phase beats the launcher hint, and the "no bus" messages come
        // before placement, memory and no-reply messages.
        if (!_engine.Running && _engine.AttachPhase.Length > 0)
        {
            _problem.Text = Loc.Meldung(_engine.AttachPhase);
        }
        else if (!_engine.Running && _ooLauncherHinweis.Length > 0 && DateTime.UtcNow < _ooLauncherBis)
        {
            _problem.Text = _ooLauncherHinweis;
        }
        else if (_engine.Running && _engine.Abgewiesen.Length > 0)
        {
            _problem.Text = Loc.Meldung(_engine.Abgewiesen);
        }
        else if (_engine.Running && _engine.OpenOmsiStartetNeu)
        {
            _problem.Text = Loc.T("openOMSI startet neu – mit Mitspielern …");
        }
        else if (_engine.Running && !_engine.Local.HasValue && !_engine.OpenOmsi
                 && OpenOmsiQuelle.Laeuft(mitFenster: true))
        {
            _problem.Text = Loc.T("JalbeRo hängt an OMSI 2 (Omsi.exe), du fährst aber openOMSI. Beende OMSI 2, dann „Trennen“ und neu „Verbinden“.");
        }
        else if (_engine.Running && !_engine.Local.HasValue)
        {
            // Noch in keinem Bus.
            _problem.Text = Loc.T("Du sitzt noch in keinem Bus.") + " " +
                             Loc.T("Lade in OMSI eine Karte, steig in einen Bus - dann geht es hier von selbst weiter.");
        }
        else if (_engine.Running && _engine.BautGerade.Length > 0)
        {
            _problem.Text = string.Format(Loc.T("{0} wird gerade platziert – Bild kurz eingefroren"), _engine.BautGerade);
        }
        else if (_engine.Running && _engine.SpeicherWarnung.Length > 0)
        {
            _problem.Text = _engine.SpeicherWarnung;
        }
        else if (_engine.Running && _engine.Received == 0 && _engine.Sent > 20)
        {
            // The no-reply message needs a running engine, nothing received and more than 20 lines
            // sent.
            _problem.Text = string.Format(Loc.T(
                "Du sendest an {0}, es kommt nichts zurück.\n" +
                "Meistens heißt das: Du bist gerade ALLEIN auf deiner Karte – du siehst nur Mitspieler, " +
                "die DIESELBE Karte geladen haben. Fahrt ihr wirklich dieselbe?\n\n" +
                "Sonst: Läuft der Server, ist der Serverport offen, Firewall?"),
                _engine.ServerAddress);
        }
        else if (_engine.Running && _engine.AndereKarte.Length > 0)
        {
            _problem.Text = Loc.T("Ein Mitspieler fährt eine andere Karte") + " (" + _engine.AndereKarte +
                             ") – " + Loc.T("ihr seht euch deshalb nicht.");
        }
        else if (_engine.Running && _neoSelbstNeustart && _engine.OpenOmsiStartetNeu)
        {
            _problem.Text = Loc.T("neoOMSI startet neu – diesmal mit Mitspielern. Die Karte lädt dabei noch einmal.");
        }
        else if (_engine.Running && _engine.OpenOmsiOhneSitzung)
        {
            _problem.Text = _engine.NeoOmsiAktiv
                ? Loc.T("neoOMSI läuft ohne Mehrspieler – Mitspieler sind so nicht sichtbar. Beim nächsten Start in neoOMSI unter „Mehrspieler“ „Mein nächstes Spiel hosten“ einschalten.")
                : Loc.T("openOMSI läuft ohne Mehrspieler – Mitspieler sind so nicht sichtbar.");
        }
        else
        {
            _problem.Text = Loc.Meldung(_engine.Problem);
        }

        // „openOMSI jetzt neu starten“ nur, wenn das möglich ist.
        NeustartKnopfZeigen(_engine.Running && _engine.OpenOmsiNeustartMoeglich);

        NeoSelbstNeustartPruefen();

        // The static OptionenForm.OpenOmsi follows whether the engine is running in openOMSI mode.
        OptionenForm.OpenOmsi = _engine.Running && _engine.OpenOmsi;

        // Den Zugang nur noch flüchtig noch einmal prüfen: ist der Schlüssel noch in Ordnung?
        // Nicht, dass jemand beim langen Spielen in der Verbindung bleibt, obwohl dafür nichts berechtigt ist.
        if (_engine.Running && _account is not null &&
            !_accessChecking && DateTime.UtcNow >= _nextAccessCheck)
        {
            // Checks run at most every 20 s, and _accessChecking prevents overlapping checks. The
            // task is discarded rather than awaited, so the refresh does not wait for the backend.
            _nextAccessCheck = DateTime.UtcNow.AddSeconds(20);
            _ = CheckAccessAsync();
        }

        RefreshPlayerList();
    }

    /// <summary>
    /// The key is validated first. If it is invalid for a reason other than "gesperrt" and a
    /// session password is kept, the method logs in again. If that returns a different key, it
    /// adopts the key in the account, the read-only key box and the Funk client, then validates
    /// again. If the key is still invalid while the engine runs, the connection is stopped and the
    /// driver is told whether access is blocked or just invalid.
    /// </summary>
    private async Task CheckAccessAsync()
    {
        _accessChecking = true;
        try
        {
            var (ok, grund) = await Backend.ValidateKeyDetailAsync(_account!.MpKey);

            // Eine andere Anmeldung hat den Schlüssel vielleicht neu geworfen: den
            // gültigen Schlüssel noch holen, ehe der Zugang als gesperrt gilt.
            if (!ok && grund != "gesperrt" && _sessionPass.Length > 0)
            {
                var (loginOk, _, info) = await Backend.LoginAsync(_account.Username, _sessionPass);
                if (loginOk && info is not null && info.MpKey.Length > 0 &&
                    info.MpKey != _account.MpKey)
                {
                    _account.MpKey = info.MpKey;
                    _key.ReadOnly = false;
                    _key.Text = info.MpKey;
                    _key.ReadOnly = true;
                    if (_funkClient is not null)
                    {
                        _funkClient.Key = info.MpKey;
                    }

                    (ok, grund) = await Backend.ValidateKeyDetailAsync(_account.MpKey);
                }
            }
            if (!ok && _engine.Running)
            {
                _engine.Stop();
                _connect.Text = Loc.T("Verbinden");
                _connect.Primary = true;
                _connect.Enabled = true;
                _connect.Invalidate();
                Warn(grund == "gesperrt"
                    ? Loc.T("Dein Zugang wurde gesperrt. Die Verbindung wurde beendet.")
                    : Loc.T("Dein Zugang ist nicht mehr gültig. Die Verbindung wurde beendet."));
            }
        }
        finally
        {
            // The finally block clears the flag even when a backend call throws, so later checks
            // are not blocked.
            _accessChecking = false;
        }
    }
}
