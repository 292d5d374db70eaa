using System.Runtime.InteropServices;

namespace JalbeRo.Native;

/// <summary>
/// Holt OMSI in die Fahrersicht zurueck, indem es die Taste F1 sendet (als Scancode, weil OMSI die
/// Tastatur ueber DirectInput liest). Nur Windows; gesendet wird nur, wenn OMSI vorn ist.
/// </summary>
public static class Fahrersicht
{
    private const ushort ScanF1 = 0x3B;
    private const uint KeyeventfScancode = 0x0008;
    private const uint KeyeventfKeyup = 0x0002;

    public static bool An { get; set; } = Settings.Get("fahrersicht", "1") == "1";

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extra);

    /// <summary>Haelt F1 <paramref name="ms"/> Millisekunden gedrueckt; sagt, was geschehen ist.</summary>
    public static string Zurueck(int ms)
    {
        try
        {
            if (!Omsifenster.Vorn()) return "OMSI nicht vorn";
            keybd_event(0, (byte)ScanF1, KeyeventfScancode, UIntPtr.Zero);
            Thread.Sleep(ms);
            keybd_event(0, (byte)ScanF1, KeyeventfScancode | KeyeventfKeyup, UIntPtr.Zero);
            return "F1";
        }
        catch (Exception e) { return "nicht gesendet: " + e.Message; }
    }
}
