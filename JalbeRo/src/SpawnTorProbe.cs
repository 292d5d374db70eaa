namespace JalbeRo;

/// <summary>
/// Selbsttest des Spawn-Tors der Bridge: nur ein Bus wird zur Zeit gebaut, danach sperrt das Tor
/// 30 s, ein haengender Bau blockiert hoechstens bis zur Notfrist. Das Ergebnis landet in einer
/// Textdatei; am Ende ist das Tor wieder frei.
/// </summary>
public static class SpawnTorProbe
{
    public static void Laufen(string datei)
    {
        var aus = new System.Text.StringBuilder();
        aus.AppendLine("Spawn-Tor - Selbsttest");
        int schlecht = 0;
        void Fall(string was, bool ist, bool soll)
        {
            bool ok = ist == soll;
            if (!ok) schlecht++;
            aus.AppendLine($"  {(ok ? "ok    " : "FEHLER")}  {was}: {(ist ? "offen" : "zu")} (soll {(soll ? "offen" : "zu")})");
        }

        Bridge.SpawnTorFreigebenFuerTest();
        Fall("freies Tor", Bridge.SpawnTorNehmenFuerTest(), true);
        Fall("gleich danach: 30 s Sperre", Bridge.SpawnTorNehmenFuerTest(), false);
        Bridge.SpawnFristAbgelaufenFuerTest();
        Fall("nach der Sperre ohne laufenden Bau", Bridge.SpawnTorNehmenFuerTest(), true);

        // Ein Bau, der nicht fertig wird.
        var haengt = new TaskCompletionSource<bool>();
        Bridge.SpawnLaeuftFuerTest(haengt.Task);
        Bridge.SpawnFristAbgelaufenFuerTest();
        Fall("ein laufender Bau haelt das Tor auch nach der Sperre zu", Bridge.SpawnTorNehmenFuerTest(), false);
        Bridge.SpawnNotfristAbgelaufenFuerTest();
        Fall("nach der Notfrist blockiert er nicht mehr", Bridge.SpawnTorNehmenFuerTest(), true);

        // Ein fertiger Bau haelt nichts auf; nur die Sperre zaehlt.
        Bridge.SpawnLaeuftFuerTest(Task.CompletedTask);
        Fall("fertiger Bau, Sperre laeuft noch", Bridge.SpawnTorNehmenFuerTest(), false);
        Bridge.SpawnFristAbgelaufenFuerTest();
        Fall("fertiger Bau, Sperre vorbei", Bridge.SpawnTorNehmenFuerTest(), true);

        // Freigeben hebt Sperre und laufenden Bau sofort auf.
        Bridge.SpawnLaeuftFuerTest(new TaskCompletionSource<bool>().Task);
        Bridge.SpawnTorFreigebenFuerTest();
        Fall("nach dem Freigeben sofort wieder", Bridge.SpawnTorNehmenFuerTest(), true);
        Bridge.SpawnTorFreigebenFuerTest();
        haengt.SetResult(true);

        aus.AppendLine(schlecht == 0 ? "Bestanden." : $"DURCHGEFALLEN: {schlecht} Faelle.");
        try { File.WriteAllText(datei, aus.ToString()); } catch { }
    }
}
