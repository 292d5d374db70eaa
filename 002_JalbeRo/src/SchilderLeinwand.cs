namespace JalbeRo;

/// <summary>
/// Die Leinwand, auf der die Schilder über den Fahrgästen stehen: ihre Lage für die
/// Diagnosezeile und die Schriftgröße eines Schildes nach seinem Abstand.
/// </summary>
static class SchilderLeinwand
{
    /// <summary>Wo die Leinwand zuletzt lag, leer solange keine gezeigt wurde.</summary>
    public static string Lage = "";

    /// <summary>
    /// Schriftgrad in Punkt: 13 bis 10 m Abstand, 8 ab 200 m, dazwischen gleichmäßig kleiner.
    /// </summary>
    public static float Schriftgrad(float meter)
    {
        const float nah = 10f, fern = 200f;
        var anteil = Math.Clamp((meter - nah) / (fern - nah), 0f, 1f);
        return 13f - 5f * anteil;
    }
}
