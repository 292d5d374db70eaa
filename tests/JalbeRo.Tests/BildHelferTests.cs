/*
 * Tests the image helper: the self-test as Main calls it, whether an account is cleared to use it,
 * and how the periodic Takt reacts when the helper cannot start. Vorbereiten points the helper's
 * probes at a temp folder holding a fake exe and a settings file that turns it on. It also
 * installs a collecting log and reports the test process as the running game. Aufraeumen must run
 * in finally to stop the helper and reset every probe and the signed-in account.
 */
using System.Diagnostics;
using JalbeRo;

namespace JalbeRo.Tests;

/// <summary>Der Bildverbesserer: Selbsttest wie Main ihn ruft, Kontofreigabe und Startregeln.</summary>
public class BildHelferTests
{
    [Fact]
    public void BildProbe_ohne_Helferprogramm_meldet_es_und_endet_mit_1()
    {
        var fehlt = Path.Combine(Path.GetTempPath(), "jalbero-test-" + Guid.NewGuid().ToString("N"), "JalbeRo-Bild.exe");
        // args mimics the command line; the probe gets everything after the switch, here just the
        // path to an exe that does not exist.
        var args = new[] { "--bild-probe", fehlt };
        var aus = new StringWriter();
        var alt = Console.Out;
        // Console output is captured to read the probe's message and restored in finally.
        Console.SetOut(aus);
        try { Assert.Equal(1, BildProbe.Laufen(args.Skip(1).ToArray())); }
        finally { Console.SetOut(alt); }
        Assert.Contains("JalbeRo-Bild.exe nicht gefunden", aus.ToString());
    }

    /// <summary>Alles bereit bis aufs Konto bzw. bis auf ein startbares Programm.</summary>
    static string _altesKonto = "";

    static (List<string> log, string ordner) Vorbereiten(string konto)
    {
        // Keeps the current account so Aufraeumen can restore it.
        _altesKonto = Hosting.AngemeldetAls;
        var ordner = Path.Combine(Path.GetTempPath(), "jalbero-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(ordner);
        var exe = Path.Combine(ordner, "JalbeRo-Bild.exe");
        // The exe exists but holds text, so any attempt to start it fails.
        File.WriteAllText(exe, "kein Programm");
        File.WriteAllText(Path.Combine(ordner, "bild.ini"), "bild_an=1\r\n");
        var log = new List<string>();
        BildHelfer.ExePfadProbe = exe;
        BildHelfer.EinstellungenProbe = Path.Combine(ordner, "bild.ini");
        // Log lines are collected under a lock on the list itself.
        BildHelfer.LauncherLog = z => { lock (log) log.Add(z); };
        // Reports the test process as the running game, so the game check always passes.
        BildHelfer.OmsiProbe = () => Process.GetCurrentProcess().Id;
        // A five-minute pause rules out a retry within the test.
        BildHelfer.PauseNachFehler = TimeSpan.FromMinutes(5);
        Hosting.AngemeldetAls = konto;
        return (log, ordner);
    }

    static void Aufraeumen()
    {
        BildHelfer.Beenden();
        BildHelfer.ExePfadProbe = BildHelfer.EinstellungenProbe = null;
        BildHelfer.LauncherLog = null;
        BildHelfer.OmsiProbe = null;
        BildHelfer.PauseNachFehler = TimeSpan.FromSeconds(60);
        Hosting.AngemeldetAls = _altesKonto;
    }

    [Fact]
    public void Ohne_Freigabe_startet_der_Takt_nichts_obwohl_alles_bereit_ist()
    {
        var (log, _) = Vorbereiten("FahrerGamma");
        try
        {
            BildHelfer.Takt();
            // FahrerGamma is not cleared, so the state stays "Aus." and nothing is logged.
            Assert.Equal("Aus.", BildHelfer.Zustand);
            Assert.Empty(log);
            Assert.False(BildHelfer.DarfJetzt);
        }
        finally { Aufraeumen(); }
    }

    [Fact]
    public void Fehlgeschlagener_Start_wird_gemeldet_und_erst_nach_der_Pause_wiederholt()
    {
        var (log, _) = Vorbereiten("FahrerAlpha");
        try
        {
            BildHelfer.Takt();
            Assert.StartsWith("Start fehlgeschlagen", BildHelfer.Zustand);
            // The second Takt falls inside the pause, so the failure is logged only once and no
            // success line appears.
            BildHelfer.Takt();
            Assert.StartsWith("Start fehlgeschlagen", BildHelfer.Zustand);
            Assert.Single(log, z => z.StartsWith("JalbeRo-Bild nicht gestartet"));
            Assert.DoesNotContain(log, z => z.Contains("gestartet neben OMSI"));
        }
        finally { Aufraeumen(); }
    }

    [Fact]
    public void Ohne_Helferprogramm_sagt_der_Takt_warum()
    {
        var (log, ordner) = Vorbereiten("FahrerAlpha");
        try
        {
            File.Delete(Path.Combine(ordner, "JalbeRo-Bild.exe"));
            BildHelfer.Takt();
            // With the exe gone NichtMoeglich names the reason, Takt shows it as the state, and
            // nothing is logged.
            Assert.Equal("JalbeRo-Bild.exe fehlt.", BildHelfer.NichtMoeglich());
            Assert.Equal(BildHelfer.NichtMoeglich(), BildHelfer.Zustand);
            Assert.Empty(log);
        }
        finally { Aufraeumen(); }
    }
}
