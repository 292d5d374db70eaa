using System.Runtime.InteropServices;

namespace JalbeRo;

/// <summary>
/// Die Sprechtaste des Funks (Halten = senden), als virtueller Tastencode; Vorgabe F8.
/// Gespeichert unter <c>funk_taste</c>.
/// </summary>
public static class Funktaste
{
    private const int Vorgabe = 0x77;

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    private static int _vk = Gelesen(Settings.Get("funk_taste", Vorgabe.ToString()));

    public static int Vk => _vk;

    private static int Gelesen(string text) => int.TryParse(text, out var vk) && Taugt(vk) ? vk : Vorgabe;

    /// <summary>Belegt die Sprechtaste neu, wenn die Taste taugt.</summary>
    public static void Setzen(int vk)
    {
        if (!Taugt(vk)) return;
        _vk = vk;
        Settings.Save(new() { ["funk_taste"] = vk.ToString() });
    }

    /// <summary>Gesperrt: linke/rechte Maustaste, Windows, Feststell, Eingabe, Esc, Tabulator und
    /// F6/F7 (Overlay und offener Funk).</summary>
    public static bool Taugt(int vk)
        => vk is > 0 and < 256 and not (0x01 or 0x02 or 0x5B or 0x5C or 0x14 or 0x0D or 0x1B or 0x09 or 0x75 or 0x76);

    /// <summary>Wird die Taste gerade gehalten? Ohne user32 (nicht unter Windows) nie.</summary>
    public static bool Gedrueckt(int vk)
    {
        try { return (GetAsyncKeyState(vk) & 0x8000) != 0; } catch { return false; }
    }

    public static string Name(int vk) => vk switch
    {
        >= 0x70 and <= 0x87 => "F" + (vk - 0x6F),
        >= 0x41 and <= 0x5A or >= 0x30 and <= 0x39 => ((char)vk).ToString(),
        >= 0x60 and <= 0x69 => "Ziffernblock " + (vk - 0x60),
        0x01 => "Linke Maustaste",
        0x02 => "Rechte Maustaste",
        0x04 => "Mittlere Maustaste",
        0x05 => "Maus 4",
        0x06 => "Maus 5",
        0x08 => "Rücktaste",
        0x09 => "Tabulator",
        0x0D => "Eingabe",
        0x10 => "Umschalt",
        0x11 => "Strg",
        0x12 => "Alt",
        0x14 => "Feststell",
        0x1B => "Esc",
        0x20 => "Leertaste",
        0x21 => "Bild auf",
        0x22 => "Bild ab",
        0x23 => "Ende",
        0x24 => "Pos1",
        0x25 => "Pfeil links",
        0x26 => "Pfeil hoch",
        0x27 => "Pfeil rechts",
        0x28 => "Pfeil runter",
        0x2D => "Einfg",
        0x2E => "Entf",
        0x5B or 0x5C => "Windows",
        0xA0 or 0xA1 => "Umschalt",
        0xA2 or 0xA3 => "Strg",
        0xA4 => "Alt",
        0xA5 => "Alt Gr",
        _ => "Taste 0x" + vk.ToString("X2"),
    };

    /// <summary>
    /// Wartet beim Neubelegen auf die neue Taste: erst muss alles losgelassen sein, dann zaehlt
    /// die erste taugliche Taste, die gedrueckt wird.
    /// </summary>
    public sealed class Lauscher
    {
        private bool _frei;

        /// <summary>Die neu gedrueckte Taste, oder 0, solange keine da ist.</summary>
        public int Sehen()
        {
            int gedrueckt = 0;
            for (int vk = 1; vk < 256 && gedrueckt == 0; vk++)
                if (Taugt(vk) && Gedrueckt(vk)) gedrueckt = vk;
            if (!_frei) { _frei = gedrueckt == 0; return 0; }
            return gedrueckt;
        }
    }
}
