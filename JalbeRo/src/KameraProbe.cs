using System;
using System.Linq;
using System.Reflection;

namespace JalbeRo;

/// <summary>
/// Was die OmsiHook-Bibliothek zur Kamera führt, fragbar statt aus dem Gedächtnis:
/// die Kamera-Typen mit ihren Feldern und Eigenschaften und die Stellen, an denen
/// die Bibliothek eine Kamera anbietet. Gelesen wird dabei nichts — die Probe sagt nur,
/// was es zu lesen gibt.
/// </summary>
internal static class KameraProbe
{
    internal static int Laufen()
    {
        Console.WriteLine("Kamera: was die Bibliothek fuehrt");
        Console.WriteLine();
        foreach (string name in new[] { "OmsiHook.OmsiCamera", "OmsiHook.OmsiCameraSettings",
                                        "OmsiHook.OmsiStandardMapCam", "OmsiHook.OmsiMapCam",
                                        "OmsiHook.D3DMatrix", "OmsiHook.D3DVector" })
        {
            // Types are looked up by name in the OmsiHook assembly, so a name the library lacks
            // prints a notice and is skipped instead of failing to compile.
            Type? t = typeof(OmsiHook.OmsiHook).Assembly.GetType(name);
            if (t == null) { Console.WriteLine("  " + name + " - gibt es nicht"); continue; }
            Console.WriteLine("  " + name);
            Aufzaehlen(t, "      ");
            Console.WriteLine();
        }

        // Und an welchen Stellen die Bibliothek die Kamera überhaupt anbietet.
        Console.WriteLine("  Wo Kameras haengen:");
        foreach (Type cls in new[] { typeof(OmsiHook.OmsiGlobals), typeof(OmsiHook.OmsiRoadVehicleInst), typeof(OmsiHook.OmsiMap) })
        {
            foreach (PropertyInfo p in cls.GetProperties())
                if (p.PropertyType.Name.Contains("Cam", StringComparison.OrdinalIgnoreCase))
                    Console.WriteLine($"      {cls.Name}.{p.Name} : {p.PropertyType.Name}");
        }
        Console.WriteLine();
        Console.WriteLine("Gelesen wird hier nichts - dafuer muesste OMSI laufen. Diese Probe");
        Console.WriteLine("sagt nur, WAS es gibt.");
        // Always 0: the probe only lists, it has nothing to pass or fail.
        return 0;
    }

    private static void Aufzaehlen(Type t, string einzug)
    {
        // DeclaredOnly keeps inherited members out, and NonPublic also lists private fields the
        // library keeps behind its properties.
        const BindingFlags alle = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
            | BindingFlags.DeclaredOnly;
        foreach (FieldInfo f in t.GetFields(alle))
            Console.WriteLine(einzug + f.Name + " : " + f.FieldType.Name);
        foreach (PropertyInfo p in t.GetProperties(alle))
            Console.WriteLine(einzug + p.Name + " : " + p.PropertyType.Name
                + ((p.SetMethod?.IsPublic ?? false) ? "  (schreibbar)" : ""));
    }
}
