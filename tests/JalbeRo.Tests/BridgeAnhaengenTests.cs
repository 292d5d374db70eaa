using System.Diagnostics;
using JalbeRo;
using OmsiHook;

namespace JalbeRo.Tests;

/// <summary>Laeuft allein: solange hier ein "Omsi" laeuft, haengt sich auch die VerkehrOmsiProbe an.</summary>
[CollectionDefinition("OMSI laeuft", DisableParallelization = true)]
public class OmsiLaeuftSammlung { }

/// <summary>Bridge, wie Engine sie anlegt, am Ersatzspiel (stubs/OmsiHook).</summary>
[Collection("OMSI laeuft")]
public class BridgeAnhaengenTests
{
    [Fact]
    public async Task Bridge_haengt_sich_an_und_liest_den_Bus_des_Spielers()
    {
        // Der Client sucht OMSI ueber den Prozessnamen; das Ersatzspiel lebt in diesem Prozess.
        // Ein schlafender Prozess namens Omsi steht fuer das laufende Spiel.
        using var spiel = Testhilfe.OmsiStarten();
        try
        {
            // Der Spieler sitzt in seinem Bus: Lage, Blinker rechts, Motor an.
            using var hook = new OmsiHook.OmsiHook();
            await hook.AttachToOMSI(false);
            var bus = hook.GetRoadVehicleInst(hook.Globals.PlayerVehicleIndex);
            bus.Position = new D3DVector { x = 120f, y = 5f, z = 80f };
            bus.SetVariable("lights_sw_blinker", 2f);
            bus.SetVariable("engine_n", 700f);

            var bruecke = new Bridge(Bridge.DefaultBus);
            await bruecke.AttachAsync();
            Assert.True(bruecke.Attached);

            // Der erste Blick nimmt die Busdatei des Spielers als Buswechsel auf, der zweite liest den Bus.
            Assert.Null(bruecke.ReadLocal());
            var stand = bruecke.ReadLocal();
            Assert.NotNull(stand);
            Assert.Equal(120f, stand.Value.X);
            Assert.Equal(80f, stand.Value.Z);
            Assert.Equal(2f, stand.Value.BlinkerL);
            Assert.Equal(700f, stand.Value.Eng);
            bruecke.Schliessen();
        }
        finally
        {
            spiel.Kill();
            spiel.WaitForExit();
        }
    }
}
