// Stand-in for the OmsiHook library together with the running OMSI 2 game it reads: the game's
// weather. OmsiHook has no object for it; the globals point (at +0x1C4) to the weather block, and
// there the outside temperature stands as a float (at +0x28). It follows the game's clock: coldest
// (4 °C) at three in the morning, warmest (18 °C) at three in the afternoon; a clock thread writes it
// once a second, so a clock set by the client moves it too.
using System;
using System.Threading;

namespace OmsiHook;

internal sealed class Wetter
{
    private const int WetterZeiger = 0x1C4, Temperatur = 0x28;

    private readonly OmsiMemory _m;
    private readonly OmsiTime _uhr;
    private readonly int _block;
    private readonly Timer _takt;

    internal Wetter(Spiel spiel)
    {
        _m = spiel.Speicher;
        _uhr = spiel.Globals.Time;
        _block = spiel.Reservieren(0x100);
        _m.WriteMemory(spiel.Globals.Address + WetterZeiger, _block);
        Schritt();
        _takt = new Timer(_ => Schritt(), null, 1000, 1000);
    }

    private void Schritt()
    {
        var stunde = _uhr.Hour + _uhr.Minute / 60.0 + _uhr.Second / 3600.0;
        _m.WriteMemory(_block + Temperatur, (float)(11 - 7 * Math.Cos((stunde - 3) * Math.PI / 12)));
    }
}
