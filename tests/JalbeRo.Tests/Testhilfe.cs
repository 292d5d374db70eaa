// Viele Tests teilen prozessweiten Zustand (Sprache, Konto, Einstellungsdatei, OMSI-Ordner aus der
// Umgebung, ein laufendes "Omsi"): sie laufen nacheinander.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalbeRo.Tests;

/// <summary>Was mehrere Testklassen brauchen: die ausgedachten OMSI-Dateien, frische Ordner und
/// die Konsolenausgabe eines Selbsttests.</summary>
static class Testhilfe
{
    public static string Daten(params string[] teile)
        => Path.Combine(new[] { AppContext.BaseDirectory, "Daten", "omsi" }.Concat(teile).ToArray());

    public static string NeueDatei(string name)
    {
        var ordner = Path.Combine(Path.GetTempPath(), "jalbero-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(ordner);
        return Path.Combine(ordner, name);
    }

    public static (int code, string text) Mitschreiben(Func<int> lauf)
    {
        var aus = new StringWriter();
        var alt = Console.Out;
        Console.SetOut(aus);
        try { return (lauf(), aus.ToString()); }
        finally { Console.SetOut(alt); }
    }

    public static string Mitschreiben(Action lauf) => Mitschreiben(() => { lauf(); return 0; }).text;
}
