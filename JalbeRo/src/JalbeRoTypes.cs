namespace JalbeRo;

/// <summary>
/// Live-Stand einer Zeitinseln-Ampel, an den Browser gegeben
/// (Zelle, Gruppe, Zeit, Phasen, Anforderungen).
/// </summary>
public readonly record struct AmpelStand(
    short Gx, short Gy, ushort Gruppe, float Zeit,
    bool Laeuft, float[] Phasen, float[] Anforderungen);

/// <summary>
/// KI-Auto, an den Browser gegeben: Nummer, Modell, Zelle +
/// Welt-Transform (X/Y/Z/Quaternion), Tempo und Lichtzustaende.
/// </summary>
public readonly record struct KiAuto(
    uint Nr, string Datei, short Gx, short Gy,
    float X, float Y, float Z, float QX, float QY, float QZ, float QW,
    float Tempo, bool Licht, bool BlinkL, bool BlinkR, bool Bremse, int Farbe = -1);
