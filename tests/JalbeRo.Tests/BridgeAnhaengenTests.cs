using System.Diagnostics;
using System.Reflection;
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

    // Ein Bau laesst OMSIs Bild stehen: ein KI-Auto (Flag 16) wartet damit, solange der eigene Bus faehrt,
    // und kommt, sobald er steht; der Bus eines Mitspielers kommt sofort.
    [Fact]
    public async Task KI_Auto_wartet_auf_den_Halt_ein_Mitspieler_nicht()
    {
        using var spiel = Testhilfe.OmsiStarten();
        try
        {
            using var hook = new OmsiHook.OmsiHook();
            await hook.AttachToOMSI(false);
            var meiner = hook.GetRoadVehicleInst(hook.Globals.PlayerVehicleIndex);
            meiner.SetVariable("Velocity", 30f);
            var bruecke = new Bridge(Bridge.DefaultBus);
            await bruecke.AttachAsync();
            Assert.True(await Testhilfe.Warten(() => bruecke.FernBereit));
            bruecke.ReadLocal(); bruecke.ReadLocal();
            // Busse frueherer Sitzungen im Vorrat wuerden ohne Bau vergeben.
            var vorrat = (System.Collections.IList)typeof(Bridge).GetField("_freeAvatars", BindingFlags.Static | BindingFlags.NonPublic)!.GetValue(null)!;
            lock (vorrat) vorrat.Clear();
            var avatare = (Dictionary<uint, Avatar>)typeof(Bridge).GetField("_avatars", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(bruecke)!;
            var er = new BusState { PlayerId = 0x2002, Name = "Er", BusPath = Bridge.DefaultBus, X = 10f, Z = 20f, QW = 1f };
            // Das Auto braucht eine Datei im Ordner des Spiels; dort liegt sicher das Spiel selbst, auch wenn
            // auf dem Rechner ein anderes Omsi laeuft, an das sich der Client haengt.
            var auto = new BusState { PlayerId = 0x3003, Name = "KI", BusPath = "Omsi", Flags = 16u, X = 30f, Z = 20f, QW = 1f };
            Task<bool> Empfangen(Func<bool> bis) => Testhilfe.Warten(() =>
            {
                // Die 30 s, die SpawnErlaubt jeden Mitspieler in Fahrt warten laesst, sind um.
                foreach (var a in avatare.Values) a.WartetSeit = DateTime.UtcNow.AddSeconds(-30);
                bruecke.ApplyPlayers(new() { er, auto });
                return bis();
            });

            Assert.True(await Empfangen(() => avatare[er.PlayerId].Index >= 0
                && bruecke.SpawnState.StartsWith("KI: wird gebaut, sobald ICH stehe")), bruecke.SpawnState);
            meiner.SetVariable("Velocity", 0f);
            bruecke.ReadLocal();
            Assert.True(await Empfangen(() => avatare[auto.PlayerId].Index >= 0), bruecke.SpawnState);
            bruecke.Schliessen();
        }
        finally
        {
            spiel.Kill();
            spiel.WaitForExit();
        }
    }
}
