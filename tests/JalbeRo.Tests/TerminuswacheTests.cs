/*
 * Runs the built-in check of Terminuswache and traces one case by hand: a stop report that
 * flickers while the bus stands must not reset the dwell time.
 */
using JalbeRo;

namespace JalbeRo.Tests;

public class TerminuswacheTests
{
    [Fact]
    public void TerminusProbe_alle_Faelle_stimmen() => Assert.Equal(0, Terminuswache.Probe());

    [Fact]
    public void Flackert_die_Meldung_im_Stehen_zaehlt_die_Standzeit_weiter_ab_dem_Anhalten()
    {
        var t0 = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        var w = new Terminuswache();
        // At t0 the bus reports standing. A short drop to false at 3 s and back at 4 s must both
        // still return true, and at 20 s Gehalten must read 20 s counted from t0, to six places.
        w.Melden(true, true, t0);
        Assert.True(w.Melden(false, true, t0.AddSeconds(3)));
        Assert.True(w.Melden(true, true, t0.AddSeconds(4)));
        Assert.Equal(20, w.Gehalten(t0.AddSeconds(20)), 6);
    }
}
