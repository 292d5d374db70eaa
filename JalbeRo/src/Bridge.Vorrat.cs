using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using OmsiHook;

namespace JalbeRo;

/* ------------------------------------------------------------------ */
/*  OMSI-Bridge: Avatare beschaffen, freigeben, versenken, zaehlen      */
/* ------------------------------------------------------------------ */

public sealed partial class Bridge
{
    /// <summary>Dateiname hinter dem letzten Schraegstrich: "Vehicles\MAN_SD\SD202.bus" gibt "SD202.bus".</summary>
    private static string LeafOf(string busPath)
    {
        string p = busPath ?? "";
        int slash = p.LastIndexOfAny(new[] { '\\', '/' });
        return slash >= 0 ? p.Substring(slash + 1) : p;
    }

    /// <summary>Dateiname der Bauart eines Fahrzeugs; leer, wenn es keine hat.</summary>
    private static string BusLeafOf(OmsiRoadVehicleInst v) => LeafOf(v.RoadVehicle?.FileName ?? "");

    /// <summary>Traegt das Fahrzeug unser Zeichen im Debug-Feld, ist es ein von uns gebauter Bus.</summary>
    private static bool IsOurBus(OmsiRoadVehicleInst v) =>
        v != null && !v.IsNull && Math.Abs(v.Debug - UnserZeichen) < 0.5f;

    /// <summary>Schickt ein Fahrzeug unter die Welt und haelt es dort an; OMSI kann keinen Bus loeschen.</summary>
    private static void Versenken(OmsiRoadVehicleInst v)
    {
        if (v == null || v.IsNull) return;
        D3DVector pos = v.Position;
        pos.y = Versenkhoehe;
        v.Position = pos;
        v.Groundspeed = 0f;
    }

    /// <summary>Versteckt und versenkt einen Platz samt Nachlaeufer.</summary>
    private void Verstecken(int index)
    {
        if (index < 0 || index == PlayerVehicleIndex) return;
        try
        {
            OmsiRoadVehicleInst v = _hook.GetRoadVehicleInst(index);
            if (v == null || v.IsNull) return;
            v.Visible_Logical = false;
            v.Visible_Logical_RenderThread = false;
            Versenken(v);
        }
        catch { }
    }

    /// <summary>
    /// Gibt den Bus eines Avatars frei: er wird versteckt, versenkt und kommt in den Vorrat, damit der
    /// naechste Avatar mit derselben Datei ihn wiederbekommt statt eines neuen Baus. OMSI setzt die
    /// Sichtbarkeit manchmal zurueck, darum wird im naechsten Takt noch einmal versteckt.
    /// </summary>
    private void ReleaseAvatar(int index, int trailerIndex, string busLeaf)
    {
        if (index < 0 || index == PlayerVehicleIndex) return;
        Verstecken(index);
        Verstecken(trailerIndex);
        lock (_nachVerstecken)
        {
            _nachVerstecken.Add(index);
            if (trailerIndex >= 0) _nachVerstecken.Add(trailerIndex);
        }
        lock (_freeAvatars)
        {
            foreach ((int, int, string) frei in _freeAvatars)
                if (frei.Item1 == index) return;
            _freeAvatars.Add((index, trailerIndex, busLeaf ?? ""));
        }
        _resteSchmutzig = true;
    }

    /// <summary>Versteckt die im letzten Takt freigegebenen Plaetze ein zweites Mal.</summary>
    private void NachversteckenAbarbeiten()
    {
        int[] plaetze;
        lock (_nachVerstecken)
        {
            if (_nachVerstecken.Count == 0) return;
            plaetze = _nachVerstecken.ToArray();
            _nachVerstecken.Clear();
        }
        foreach (int idx in plaetze)
        {
            // A slot that an avatar took over again in the meantime stays visible.
            bool belegt = false;
            foreach (Avatar a in _avatars.Values)
                if (a.Index == idx || a.TrailerIndex == idx) belegt = true;
            if (!belegt) Verstecken(idx);
        }
    }

    /// <summary>
    /// Haelt den Vorrat freier Busse hoechstens einmal je Sekunde versteckt und versenkt. Ein Platz,
    /// auf dem inzwischen eine andere Datei steht, hat OMSI neu vergeben; er faellt aus dem Vorrat.
    /// </summary>
    private void VorratStillhalten()
    {
        if (DateTime.UtcNow < _nextVorratStill) return;
        _nextVorratStill = DateTime.UtcNow.AddSeconds(1);
        (int, int, string)[] vorrat;
        lock (_freeAvatars) vorrat = _freeAvatars.ToArray();
        foreach (var frei in vorrat)
        {
            bool weg;
            try
            {
                OmsiRoadVehicleInst v = _hook.GetRoadVehicleInst(frei.Item1);
                weg = v == null || v.IsNull
                    || (frei.Item3.Length > 0 && !BusLeafOf(v).Equals(frei.Item3, StringComparison.OrdinalIgnoreCase));
            }
            catch { weg = true; }
            if (weg)
            {
                lock (_freeAvatars) _freeAvatars.Remove(frei);
                _vorratWeg++;
                _resteSchmutzig = true;
                continue;
            }
            Verstecken(frei.Item1);
            Verstecken(frei.Item2);
        }
        lock (_freeAvatars) VorratProbe = $"Vorrat[{_freeAvatars.Count} frei, {_vorratWeg} weg]";
    }

    /// <summary>Name des Mitspielers, dessen Bus oder Nachlaeufer auf diesem Platz steht.</summary>
    private string WessenAvatar(int idx)
    {
        foreach (Avatar a in _avatars.Values)
            if (a.Index == idx || a.TrailerIndex == idx)
                return a.Name.Length > 0 ? a.Name : "?";
        return "einem freien Bus";
    }

    /// <summary>Ist das Fahrzeug der Nachlaeufer des eigenen Busses? Dann wurde nur umgestiegen.</summary>
    private bool IstEigenerNachlaeufer(OmsiRoadVehicleInst neu)
    {
        if (_me is null || _me.IsNull || neu == null || neu.IsNull) return false;
        string tleaf = TrailerLeafOf(_cBusPath);
        return tleaf.Length > 0 && BusLeafOf(neu).Equals(tleaf, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Alle Wagen eines Zuges: der Bus selbst, beim eigenen Bus auch sein Nachlaeufer.</summary>
    private IEnumerable<OmsiRoadVehicleInst> Wagenkette(OmsiRoadVehicleInst me)
    {
        yield return me;
        OmsiRoadVehicleInst? trailer = null;
        if (ReferenceEquals(me, _me)) trailer = _drvTrailerInst;
        else
            foreach (Avatar a in _avatars.Values)
                if (ReferenceEquals(a.Inst, me)) trailer = a.TrailerInst;
        if (trailer != null && !trailer.IsNull) yield return trailer;
    }

    /// <summary>
    /// Ein Fahrscheinwunsch zaehlt, wenn die Nummer auf einen Fahrschein (ab 1) wechselt. Was der
    /// Bus schon beim ersten Lesen haelt, stammt aus der Zeit vor uns und zaehlt nicht.
    /// </summary>
    private static bool ZaehltAlsWunsch(float neu, float zuvor, bool erstLesung)
    {
        if (erstLesung || float.IsNaN(neu)) return false;
        return Math.Round(neu) >= 1 && Math.Round(neu) != Math.Round(zuvor);
    }

    /// <summary>Zahl aus dem Einstellungs-Gedaechtnis; 0, wenn dort nichts Lesbares steht.</summary>
    private static float ZahlAusGedaechtnis(string s) =>
        float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) && float.IsFinite(f) ? f : 0f;

    /// <summary>Zahl fuers Einstellungs-Gedaechtnis; leer fuer keine.</summary>
    private static string ZahlFuersGedaechtnis(float? f) => f?.ToString("R", CultureInfo.InvariantCulture) ?? "";

    /// <summary>Groesse einer Spieltextur an einer Adresse; ungueltig, wenn dort keine liegt.</summary>
    private async Task<(bool valid, int w, int h)> ProbeTex(int addr)
    {
        if ((uint)addr < 0x10000u) return (false, 0, 0);
        try
        {
            D3DTexture tex = _hook.CreateTextureObject();
            try
            {
                await tex.CreateFromExisting((uint)addr, false);
                return (tex.IsValid, (int)tex.Width, (int)tex.Height);
            }
            finally { tex.Dispose(); }
        }
        catch { return (false, 0, 0); }
    }

    /// <summary>Jeden Zeiger in den ersten <paramref name="len"/> Bytes des Objekts zwei Ebenen tief nach den Zielwerten absuchen.</summary>
    private static void ScanIndirect(string label, object obj, int len, StringBuilder log, List<(string, uint)> targets)
    {
        var mem = GetAddrMem(obj);
        if (mem == null) return;
        var ctx = new ZeigerScan { sb = log, targets = targets };
        for (int off = 0; off + 4 <= len; off += 4)
        {
            if (!IstZeiger((uint)ReadInt(mem.Value.dst, mem.Value.off + off))) continue;
            ZeigerSuche(label, obj, off, ref ctx);
        }
    }

    /// <summary>
    /// Stellt das Farbschema um, wartet, bis OMSI den Lack neu gerechnet hat, und schreibt auf, welche
    /// Worte der Bereiche sich dabei geaendert haben; danach wird das alte Schema zurueckgestellt.
    /// </summary>
    private void DiffProbeLaufen(OmsiRoadVehicleInst av, List<(string, int, object)> regions, float orig)
    {
        const int Bytes = 0x10000;
        try
        {
            var vorher = new List<int[]>();
            foreach (var (_, basis, mem) in regions) vorher.Add(Abbild(mem, basis, Bytes));
            var ci = (OmsiComplMapObjInst)av;
            ci.FarbSchema = orig + 1f;
            try { ci.ComplObjInst.RefreshSkins_Calc = true; } catch { }
            Thread.Sleep(1500);
            var sb = new StringBuilder("Diff[");
            int treffer = 0;
            for (int r = 0; r < regions.Count; r++)
            {
                var (bereich, basis, mem) = regions[r];
                int[] nachher = Abbild(mem, basis, Bytes);
                for (int i = 0; i < nachher.Length && treffer < 40; i++)
                {
                    if (nachher[i] == vorher[r][i]) continue;
                    sb.Append(bereich).Append("+0x").Append((i * 4).ToString("X")).Append(' ')
                      .Append(vorher[r][i]).Append("->").Append(nachher[i]).Append(' ');
                    treffer++;
                }
            }
            ci.FarbSchema = orig;
            try { ci.ComplObjInst.RefreshSkins_Calc = true; } catch { }
            DiffProbe = treffer == 0 ? "Diff[keine Aenderung]" : sb.ToString().TrimEnd() + "]";
        }
        catch (Exception e) { DiffProbe = "Diff-Fehler: " + e.Message; }
    }

    private static int[] Abbild(object mem, int basis, int bytes)
    {
        var worte = new int[bytes / 4];
        for (int i = 0; i < worte.Length; i++) worte[i] = ReadInt(mem, basis + i * 4);
        return worte;
    }

    /// <summary>
    /// Ein Avatar ohne Bus bekommt einen: zuerst ein freier Bus derselben Datei aus dem Vorrat, sonst
    /// ein neuer Bau ueber das OMSI-Plugin. Es wird immer nur ein Bus zugleich gebaut (Spawn-Tor).
    /// </summary>
    private void EnsureSpawn(Avatar av)
    {
        if (av.Spawning || av.Index >= 0 || DateTime.UtcNow < av.NextTry) return;
        if (!FernBereit) { SpawnState = av.Name + ": wartet auf das OMSI-Plugin"; return; }

        lock (_freeAvatars)
        {
            for (int i = 0; i < _freeAvatars.Count; i++)
            {
                var frei = _freeAvatars[i];
                if (!frei.Item3.Equals(av.BusLeaf, StringComparison.OrdinalIgnoreCase)) continue;
                _freeAvatars.RemoveAt(i);
                AvatarBelegen(av, frei.Item1, frei.Item2);
                SpawnState = $"{av.Name}: Bus aus dem Vorrat ({frei.Item1})";
                return;
            }
        }

        // Ein Bau laesst OMSIs Bild stehen: ein KI-Auto wartet damit, bis der eigene Bus steht, hoechstens
        // SpawnWarteMaxSek; das erste Fahrzeug und Mitspieler warten hier nicht.
        if (av.SpawnWunschSeit == DateTime.MinValue) av.SpawnWunschSeit = DateTime.UtcNow;
        bool steht = EigenerBusSteht();
        double gewartet = (DateTime.UtcNow - av.SpawnWunschSeit).TotalSeconds;
        if (AutoWartetAufHalt(av.IstKiAuto, _ersterSpawnDa, steht) && !SpawnJetzt(_ersterSpawnDa, steht, gewartet))
        {
            SpawnState = $"{av.Name}: wird gebaut, sobald ICH stehe (sonst in {SpawnWarteMaxSek - gewartet:0} s)";
            return;
        }

        if (!SpawnTorNehmen()) { SpawnState = av.Name + ": " + SpawnTorGrund(); return; }
        av.Spawning = true;
        av.SpawnWunschSeit = DateTime.MinValue;
        _spawnInFlight = true;
        _spawnSeit = DateTime.UtcNow;
        int gen = ++_spawnGen;
        string pfad = av.BusPath;
        SpawnState = $"{av.Name}: {LeafOf(pfad)} wird gebaut";
        // Solange der Bau laeuft, steht OMSIs Bild; das Fenster sagt, wessen Bus es ist.
        BautGerade = av.Name;
        var uhr = Stopwatch.StartNew();
        Task t = Task.Run(async () =>
        {
            try
            {
                await WaitForScansIdle(2000);
                int idx = await _hook.RemoteMethods.PlaceVehicle(pfad);
                if (gen != _spawnGen) return;
                if (idx < 0 || idx == PlayerVehicleIndex)
                {
                    av.NextTry = DateTime.UtcNow.AddSeconds(6);
                    SpawnState = "RPC gab kein neues Fahrzeug – neuer Versuch";
                    return;
                }
                lock (_ourLeaves) _ourLeaves.Add(LeafOf(pfad));
                AvatarBelegen(av, idx, -1);
                av.MadeVehicles++;
                av.JeGebaut = true;
                av.SpawnFehler = 0;
                _ersterSpawnDa = true;
                SpawnState = $"{av.Name}: gebaut ({idx}) nach {uhr.ElapsedMilliseconds} ms";
                _ = SichtWache(uhr);
            }
            catch (Exception e)
            {
                // Two failures in a row step down to a lighter bus (AI version, then the default bus).
                if (++av.SpawnFehler >= 2) { av.Leichter = NaechsteSpawnStufe(av.Leichter).Item1; av.SpawnFehler = 0; }
                av.NextTry = DateTime.UtcNow.AddSeconds(6);
                LastProblem = "Bus erzeugen fehlgeschlagen: " + e.Message;
            }
            finally
            {
                av.Spawning = false;
                _spawnInFlight = false;
                BautGerade = "";
                SpawnTorFreigeben();
            }
        });
        SpawnLaeuft(t);
    }

    private void AvatarBelegen(Avatar av, int index, int trailerIndex)
    {
        av.Index = index; av.Inst = null; av.InstIdx = -1; av.HasWritten = false;
        av.TrailerIndex = trailerIndex; av.TrailerInst = null; av.TrailerInstIdx = -1;
        lock (_nachVerstecken) { _nachVerstecken.Remove(index); _nachVerstecken.Remove(trailerIndex); }
        PlatzGehoertUns(index);
        try
        {
            OmsiRoadVehicleInst v = _hook.GetRoadVehicleInst(index);
            v.Visible_Logical = true;
            v.Visible_Logical_RenderThread = true;
        }
        catch { }
        av.ForceRewrite();
        _resteSchmutzig = true;
    }

    /// <summary>
    /// Zaehlt hoechstens alle 5 s die Geister: Busse mit unserem Zeichen, die weder ein Avatar noch
    /// der Vorrat kennt. Wer zwei Zaehlungen nacheinander Geist ist, kommt versenkt in den Vorrat.
    /// </summary>
    private void GeisterZaehlen()
    {
        if (!FernBereit || _spawnInFlight || DateTime.UtcNow < _geisterZuletzt.AddSeconds(5)) return;
        _geisterZuletzt = DateTime.UtcNow;
        var bekannt = new HashSet<int> { PlayerVehicleIndex, _drvTrailerIdx };
        foreach (Avatar a in _avatars.Values) { bekannt.Add(a.Index); bekannt.Add(a.TrailerIndex); }
        lock (_freeAvatars) foreach (var frei in _freeAvatars) { bekannt.Add(frei.Item1); bekannt.Add(frei.Item2); }

        var uhr = Stopwatch.StartNew();
        var jetzt = new HashSet<int>();
        Durchlauf(_waisenCursor, _waisenGesehen, WaisenBudgetMs, () => uhr.ElapsedMilliseconds,
                  out _waisenCursor, out _waisenGesehen, out _, i =>
        {
            if (bekannt.Contains(i)) return;
            try
            {
                OmsiRoadVehicleInst v = _hook.GetRoadVehicleInst(i);
                if (IsOurBus(v) && v.Visible_Logical) jetzt.Add(i);
            }
            catch { }
        });
        foreach (int i in jetzt)
        {
            if (!_waisenVorhin.Contains(i)) continue;
            string leaf = "";
            try { leaf = BusLeafOf(_hook.GetRoadVehicleInst(i)); } catch { }
            ReleaseAvatar(i, -1, leaf);
            _geisterWeg++;
        }
        _waisenVorhin = jetzt;
        if (jetzt.Count > _geisterHoechste) _geisterHoechste = jetzt.Count;
        if (jetzt.Count > 0 || _geisterWeg > 0)
            GeisterDiag = $"Geister[{jetzt.Count} jetzt, hoechstens {_geisterHoechste}, {_geisterWeg} versenkt]";
    }

    /// <summary>Wartet hoechstens <paramref name="ms"/> Millisekunden, bis kein Bus mehr gebaut wird.</summary>
    public void WaitForSpawnIdle(int ms)
    {
        var uhr = Stopwatch.StartNew();
        while ((_spawnInFlight || SpawnLaeuftNoch()) && uhr.ElapsedMilliseconds < ms)
            Thread.Sleep(20);
    }

    /// <summary>Gibt beim Trennen alle Avatare frei und merkt den Vorrat fuer die naechste Sitzung.</summary>
    public void ReleaseAllAvatars()
    {
        foreach (Avatar av in new List<Avatar>(_avatars.Values))
            ReleaseAvatar(av.Index, av.TrailerIndex, av.BusLeaf);
        _avatars.Clear();
        ResteMerken();
    }
}
