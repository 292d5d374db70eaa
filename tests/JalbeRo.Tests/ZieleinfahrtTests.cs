/*
 * Runs the built-in check of Zieleinfahrt and traces one case by hand: when OMSI jumps back to a
 * trip that was already reported, it must not count a second time.
 */
using JalbeRo;

namespace JalbeRo.Tests;

public class ZieleinfahrtTests
{
    [Fact]
    public void ZieleinfahrtProbe_alle_Faelle_stimmen() => Assert.Equal(0, Zieleinfahrt.Probe());

    [Fact]
    public void Springt_OMSI_auf_die_gemeldete_Fahrt_zurueck_zaehlt_sie_kein_zweites_Mal()
    {
        var t0 = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        var z = new Zieleinfahrt();
        // Trip 4 is reported, then trip 5 counts (true). When trip 4 comes back and trip 5 follows
        // again, the result is false, and Fahrt still reads 4.
        z.Melden(4, "12", "Hbf", true, 20f, true, false, false, t0);
        Assert.True(z.Melden(5, "12", "Zoo", false, 900f, true, false, false, t0.AddSeconds(1)));
        z.Melden(4, "12", "Hbf", true, 15f, true, false, false, t0.AddSeconds(2));
        Assert.False(z.Melden(5, "12", "Zoo", false, 900f, true, false, false, t0.AddSeconds(3)));
        Assert.Equal(4, z.Fahrt);
    }
}
