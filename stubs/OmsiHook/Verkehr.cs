// Stand-in for the OmsiHook library together with the running OMSI 2 game it reads: the traffic of
// the game's loaded map, laid out in the game's memory as OMSI keeps it. Two tiles carry traffic-
// light groups (map +280 tiles, +284 tile infos; tile +56 loaded, +108 light groups of 20 bytes:
// +0 lights, +12 running, +16 timer; lights of 28 bytes: +8 phase, +16 request, +20 request frame),
// AI cars stand in the list "UnSchedVehicles" (pointer at 0x861500), and the map's road-traffic
// density curve (8-byte points, density at +4). A clock thread runs the game: running timers
// advance and set the phases, cars drive while the density is above zero and vanish when it is 0.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace OmsiHook;

internal sealed class Verkehr
{
    private const int KarteKacheln = 280, KarteKachelInfos = 284, KachelGeladen = 56, KachelGruppen = 108;
    private const int GruppeBytes = 20, AmpelBytes = 28;
    private const float Umlauf = 60f;
    internal const int KiListeZeiger = 0x861500;
    private const int FahrzeugBytes = 1812;

    private readonly Spiel _spiel;
    private readonly OmsiMemory _m;
    private readonly List<int> _gruppen = new();
    private readonly List<int> _autos = new();
    private readonly int _dichte;
    private readonly Stopwatch _uhr = Stopwatch.StartNew();
    private readonly Timer _takt;
    private double _zuletzt;
    private bool _weg;

    internal Verkehr(Spiel spiel, OmsiMap karte)
    {
        _spiel = spiel;
        _m = spiel.Speicher;
        // Kacheln (0|0) und (1|0): je zwei Ampelgruppen mit zwei und drei Ampeln.
        var kacheln = new[] { (0, 0), (1, 0) };
        var infos = Feld(kacheln.Length, 16);
        var zeiger = Feld(kacheln.Length, 4);
        for (var i = 0; i < kacheln.Length; i++)
        {
            var kachel = _spiel.Reservieren(0x100);
            _m.WriteMemory<byte>(kachel + KachelGeladen, 1);
            var gruppen = Feld(2, GruppeBytes);
            for (var g = 0; g < 2; g++)
            {
                var gruppe = gruppen + g * GruppeBytes;
                var ampeln = Feld(2 + g, AmpelBytes);
                _m.WriteMemory(gruppe, ampeln);
                _m.WriteMemory<byte>(gruppe + 12, 1);
                _m.WriteMemory(gruppe + 16, 7.5f * (i * 2 + g + 1));
                // An der letzten Ampel jeder Gruppe hat jemand gedrückt: Anforderung mit Bildnummer.
                _m.WriteMemory(ampeln + (1 + g) * AmpelBytes + 16, 1f);
                _m.WriteMemory(ampeln + (1 + g) * AmpelBytes + 20, (uint)(100 + _gruppen.Count));
                _gruppen.Add(gruppe);
            }
            _m.WriteMemory(kachel + KachelGruppen, gruppen);
            _m.WriteMemory(infos + i * 16, kacheln[i].Item1);
            _m.WriteMemory(infos + i * 16 + 4, kacheln[i].Item2);
            _m.WriteMemory(infos + i * 16 + 12, i);
            _m.WriteMemory(zeiger + i * 4, kachel);
        }
        _m.WriteMemory(karte.Address + KarteKacheln, zeiger);
        _m.WriteMemory(karte.Address + KarteKachelInfos, infos);

        // Vier KI-Autos auf den beiden Kacheln, mit ihrer Bauart.
        var liste = _spiel.Reservieren(0x100);
        var name = Encoding.Unicode.GetBytes("UnSchedVehicles\0");
        var text = _spiel.Reservieren(name.Length);
        for (var i = 0; i < name.Length; i++) _m.WriteMemory(text + i, name[i]);
        _m.WriteMemory(liste + 48, text);
        var autos = new[] { ("Vehicles\\Pkw\\Kombi_rot.ovh", 0, 40f, 8f), ("Vehicles\\Pkw\\Kombi_blau.ovh", 0, 180f, 11f),
                            ("Vehicles\\Lkw\\Kasten.ovh", 1, 60f, 7f), ("Vehicles\\Pkw\\Kombi_rot.ovh", 1, 220f, 12f) };
        var eintraege = _spiel.Reservieren(8);
        var feld = _spiel.Reservieren(autos.Length * 4);
        _m.WriteMemory(eintraege + 4, feld);
        for (var i = 0; i < autos.Length; i++)
        {
            var (datei, gx, x, tempo) = autos[i];
            var auto = _spiel.Reservieren(FahrzeugBytes);
            _m.WriteMemory(auto + 4, x);
            _m.WriteMemory(auto + 12, 150f);
            _m.WriteMemory(auto + 92, 1f);
            _m.WriteMemory(auto + 524, i % 3);
            _m.WriteMemory(auto + 716, gx);
            _m.WriteMemory<byte>(auto + 732, 1);
            _m.WriteMemory(auto + 1064, tempo);
            _m.WriteMemory<byte>(auto + 1572, 1);
            _m.WriteMemory(auto + 1588, 1f);
            _m.WriteMemory(auto + 1632, -1);
            var typ = _spiel.Reservieren(8);
            var pfad = _spiel.Reservieren(datei.Length + 1);
            for (var k = 0; k < datei.Length; k++) _m.WriteMemory(pfad + k, (byte)datei[k]);
            _m.WriteMemory(typ + 4, pfad);
            _m.WriteMemory(auto + 1808, typ);
            _m.WriteMemory(feld + i * 4, auto);
            _autos.Add(auto);
        }
        _m.WriteMemory(liste + 40, eintraege);
        _m.WriteMemory(liste + 44, autos.Length);
        _m.WriteMemory(KiListeZeiger, liste);

        // Verkehrsdichte über den Tag: Stunde und Dichte.
        _dichte = Feld(4, 8);
        var punkte = new[] { (0f, 0.2f), (6f, 1f), (18f, 0.8f), (22f, 0.3f) };
        for (var i = 0; i < punkte.Length; i++)
        {
            _m.WriteMemory(_dichte + i * 8, punkte[i].Item1);
            _m.WriteMemory(_dichte + i * 8 + 4, punkte[i].Item2);
        }
        _m.WriteMemory(karte.Func_TrafficDensity_Road.Address + 4, _dichte);
        _takt = new Timer(_ => Schritt(), null, 100, 100);
    }

    /// <summary>Ein Delphi-Feld: die Länge steht vier Bytes vor dem ersten Element.</summary>
    private int Feld(int anzahl, int bytesJe)
    {
        var anfang = _spiel.Reservieren(4 + anzahl * bytesJe);
        _m.WriteMemory(anfang, anzahl);
        return anfang + 4;
    }

    /// <summary>Phase einer Ampel im Umlauf: 2 grün, 3 gelb, 0 rot, 1 rot-gelb.</summary>
    private static float Phase(float t) => t < 25f ? 2f : t < 28f ? 3f : t < 55f ? 0f : 1f;

    private void Schritt()
    {
        var jetzt = _uhr.Elapsed.TotalSeconds;
        var dt = (float)(jetzt - _zuletzt);
        _zuletzt = jetzt;
        foreach (var gruppe in _gruppen)
        {
            if (_m.ReadMemory<byte>(gruppe + 12) == 0) continue;
            var zeit = (_m.ReadMemory<float>(gruppe + 16) + dt) % Umlauf;
            _m.WriteMemory(gruppe + 16, zeit);
            var ampeln = _m.ReadMemory<int>(gruppe);
            var n = _m.ReadMemory<int>(ampeln - 4);
            for (var k = 0; k < n; k++)
                _m.WriteMemory(ampeln + k * AmpelBytes + 8, Phase((zeit + k * Umlauf / 2) % Umlauf));
        }
        // Ohne Dichte an keinem Stützpunkt nimmt das Spiel seinen Verkehr von der Straße.
        var dichte = 0f;
        for (var i = 0; i < 4; i++) dichte = Math.Max(dichte, _m.ReadMemory<float>(_dichte + i * 8 + 4));
        var weg = dichte <= 0f;
        foreach (var auto in _autos)
        {
            if (weg != _weg) _m.WriteMemory<byte>(auto + 732, (byte)(weg ? 0 : 1));
            if (weg) continue;
            var x = _m.ReadMemory<float>(auto + 4) + _m.ReadMemory<float>(auto + 1064) * dt;
            _m.WriteMemory(auto + 4, x % 300f);
        }
        _weg = weg;
    }
}
