namespace JalbeRo;

/// <summary>
/// Schnelle Prüfung der Lenkkamera-Mathematik aus der Konsole, ohne OMSI.
/// </summary>
public static class LenkKameraProbe
{
    /// <summary>
    /// This is a static counter that Laufen never resets. A second run in the same process adds to
    /// the failures of the first and fails from the start.
    /// </summary>
    private static int _fehler;

    private static void Pruef(string was, bool ok, string ist = "")
    {
        // The measured value is shown in parentheses only when one was passed.
        Console.WriteLine((ok ? "  ok      " : "  FEHLER  ") + was + (ist.Length > 0 ? "   (" + ist + ")" : ""));
        if (!ok) _fehler++;
    }

    private static float Grad(float rad) => rad * 180f / MathF.PI;
    private static bool Nah(float a, float b, float tol) => Math.Abs(a - b) <= tol;

    /// <summary>Quaternion für Y-Drehung um den gegebenen Winkel (Grad).</summary>
    private static OmsiHook.D3DXQuaternion UmY(float grad)
    {
        // Quaternions carry half the rotation angle, so degrees are multiplied by π/360 rather
        // than π/180. For 90°, h = π/4 and y = w ≈ 0.7071.
        var h = grad * MathF.PI / 360f;
        return new OmsiHook.D3DXQuaternion { x = 0f, y = MathF.Sin(h), z = 0f, w = MathF.Cos(h) };
    }

    public static int Laufen()
    {
        Console.WriteLine("Lenkkamera - ohne OMSI");

        // Richtung aus dem Quaternion: geradeaus zeigt er nach +z.
        Pruef("Bus geradeaus nach +z: Richtung 0", Nah(LenkKamera.BusRichtung(UmY(0f)), 0f, 1e-5f));
        // Only the magnitude is checked, so either sign convention for the turn passes.
        var r90 = Grad(LenkKamera.BusRichtung(UmY(90f)));
        Pruef("Bus um 90 Grad gedreht: Richtung ±90", Nah(Math.Abs(r90), 90f, 0.01f), r90.ToString("F2"));

        // Winkelunterschied über die Naht 180°/-180°.
        Pruef("Winkeldifferenz ueber die Naht: 179° - (-179°) = -2°",
            Nah(Grad(LenkKamera.Winkeldifferenz(3.1241393f, -3.1241393f)), -2f, 0.01f));

        // Zielwinkel: kleiner Radius -> großer Winkel, großer Radius -> kleiner Winkel (Bogenmaß).
        var r20 = Grad(LenkKamera.ZielWinkel(invRGerichtet: 0.05f, vorausschau: 10f, staerke: 1f));
        var r200 = Grad(LenkKamera.ZielWinkel(invRGerichtet: 0.005f, vorausschau: 10f, staerke: 1f));
        // The expected values equal atan(kruemmung × 10). For 0.05 this is atan(0.5) = 26.57°, and
        // for 0.005 it is atan(0.05) = 2.86°.
        Pruef("R 20 m -> 26,6°", Nah(r20, 26.57f, 0.05f), r20.ToString("F2"));
        Pruef("R 200 m -> 2,9°", Nah(r200, 2.86f, 0.05f), r200.ToString("F2"));
        Pruef("Gegenrichtung -> negativ", LenkKamera.ZielWinkel(-0.05f, 10f, 1f) < 0);
        Pruef("gerade -> 0", LenkKamera.ZielWinkel(0f, 10f, 1f) == 0);
        var klein = Grad(LenkKamera.ZielWinkel(0.2f, 10f, 1.5f));
        Pruef("Obergrenze 35°, weich erreicht", klein <= 35f && klein > 34.9f, klein.ToString("F2"));

        // Beim Umspringen des Anschlags (21,5 m) darf der Winkel nicht springen.
        var vor = Grad(LenkKamera.ZielWinkel(MathF.Tan(24.9f * MathF.PI / 180f) / 10f, 10f, 1f));
        var nach = Grad(LenkKamera.ZielWinkel(MathF.Tan(25.1f * MathF.PI / 180f) / 10f, 10f, 1f));
        Pruef("am Knie (25°) ohne Sprung", Nah(nach - vor, 0.2f, 0.01f), (nach - vor).ToString("F3"));

        // Über dem Knie steigt der Winkel flacher, aber weiter an und bleibt unter der Obergrenze (35°).
        var kurzVorKnie = Grad(LenkKamera.ZielWinkel(MathF.Tan(30f * MathF.PI / 180f) / 10f, 10f, 1f));
        var kurzNachKnie = Grad(LenkKamera.ZielWinkel(MathF.Tan(40f * MathF.PI / 180f) / 10f, 10f, 1f));
        Pruef("ueber dem Knie flacher, aber steigend (30° -> 29,6; 40° -> 34,1)",
            kurzVorKnie > 29.4f && kurzVorKnie < 30f && kurzNachKnie > kurzVorKnie && kurzNachKnie < 35f,
            kurzVorKnie.ToString("F2") + " / " + kurzNachKnie.ToString("F2"));
        Pruef("Staerke 0 -> 0", LenkKamera.ZielWinkel(0.05f, 10f, 0f) == 0);
        Pruef("Staerke 50 % -> halb", Nah(Grad(LenkKamera.ZielWinkel(0.005f, 10f, 0.5f)), 1.43f, 0.03f));

        // Glättung: eine Zeitkonstante - nach tau fehlen noch 37 %.
        var schritt = LenkKamera.Glaetten(0f, 1f, dt: 0.35f, zeitkonstante: 0.35f);
        var zehn = 0f;
        for (var k = 0; k < 10; k++) zehn = LenkKamera.Glaetten(zehn, 1f, dt: 0.035f, zeitkonstante: 0.35f);
        // One time constant leaves e⁻¹ of the gap, so 1 − 0.368 = 0.632 is reached.
        Pruef("nach einer Zeitkonstante ~63 %", Nah(schritt, 0.632f, 0.002f), schritt.ToString("F3"));
        // Ten steps of tau/10 must match one step of tau, so the smoothing must not depend on the
        // call rate.
        Pruef("zehn kleine Takte = ein grosser", Nah(schritt, zehn, 0.002f), zehn.ToString("F3"));
        Pruef("ohne Zeit keine Bewegung", LenkKamera.Glaetten(0.3f, 1f, dt: 0f, zeitkonstante: 0.35f) == 0.3f);

        // Einheit des Fahrwerks: eine Einheit ist Grad, also 0,0174 rad - nicht 1 rad.
        var einheitInRad = 1f * (MathF.PI / 180f);
        Pruef("eine Einheit Angle_HDG = ein Grad", Nah(einheitInRad, 0.0174533f, 1e-6f), einheitInRad.ToString("G6"));
        // Mit dieser Einheit: geforderter Winkel in rad zu Einheiten, bei 20 m Radius 26,6.
        var einheiten = LenkKamera.ZielWinkel(0.05f, 10f, 1f) / (MathF.PI / 180f);
        Pruef("Radius 20 m -> 26,6 Einheiten, nicht Tausende", Nah(einheiten, 26.57f, 0.05f), einheiten.ToString("F2"));

        // Krümmung aus Drehrate und Geschwindigkeit; keine Kurve im Stand und im Schritttempo.
        Pruef("Stand mit Drehrate -> keine Kurve", LenkKamera.Kruemmung(0.3f, 0f) == 0f);
        Pruef("Schritttempo -> keine Kurve", LenkKamera.Kruemmung(0.3f, 1f) == 0f);
        Pruef("Gerade bei 50 km/h -> keine Kurve", LenkKamera.Kruemmung(0f, 13.9f) == 0f);
        // 10 m/s mit 0,5 rad/s entsprechen Radius 20 m, also Krümmung 0,05.
        var kruemmung = LenkKamera.Kruemmung(0.5f, 10f);
        Pruef("10 m/s, 0,5 rad/s -> Radius 20 m", Nah(kruemmung, 0.05f, 0.00001f), kruemmung.ToString("F4"));
        Pruef("Linkskurve -> negativ", LenkKamera.Kruemmung(-0.5f, 10f) < 0);
        // Beim Anfahren ist die Krümmung erst teilweise eingeblendet.
        var anfahren = LenkKamera.Kruemmung(0.1f, 3.75f);
        Pruef("beim Anfahren halb eingeblendet", anfahren > 0f && anfahren < 0.1f / 2.75f, anfahren.ToString("F4"));
        // Lenkzucken auf der Geraden muss unter einem Grad bleiben.
        var zucken = Grad(LenkKamera.ZielWinkel(LenkKamera.Kruemmung(0.01f, 13.9f), 10f, 1f));
        Pruef("Lenkzucken auf der Geraden (0,01 rad/s bei 50 km/h) -> unter 1°", Math.Abs(zucken) < 1f, zucken.ToString("F2"));

        // Drehrate beim ungleichen Takt: der Winkel ändert sich nur mit 60 Hz, die Aufrufe
        // kommen alle 2 bis 8 ms; ein einzelner Ausreißer darf die Rate nicht aus dem Band werfen.
        var lk = new LenkKamera();
        // The fixed seed makes the irregular timing and the result repeatable between runs.
        var zufall = new Random(7);
        double jeztZiel = 0, gestempelt = 0;
        float alt = 0, entTrend = float.MaxValue, entTrendMax = float.MinValue;
        for (var t = 0; t < 4000; t++)
        {
            var dt = (float)(0.002 + zufall.NextDouble() * 0.006);
            jeztZiel += dt;
            // This loop advances the angle only in 1/60 s stamps. Calls every 2 to 8 ms therefore
            // often see the same angle twice, which is what the rate estimate must cope with.
            while (gestempelt + 1 / 60.0 <= jeztZiel)
            {
                gestempelt += 1 / 60.0;
                alt = (float)(0.3 * gestempelt);
            }
            // Only call 2500 gets 2.5 rad added, as a single outlier. Winkeldifferenz to 0 keeps
            // the ramp wrapped into one turn.
            var drehung = LenkKamera.Winkeldifferenz(t == 2500 ? alt + 2.5f : alt, 0f);
            lk.Drehung(drehung, dt);
            // The band is recorded only after 3 s of simulated time, so the start-up phase of
            // DrehRate is excluded.
            if (jeztZiel > 3) { entTrend = Math.Min(entTrend, lk.DrehRate); entTrendMax = Math.Max(entTrendMax, lk.DrehRate); }
        }
        Pruef("Drehrate bei ungleichem Takt ruhig um 0,3 rad/s (±15 %)",
            entTrend > 0.255f && entTrendMax < 0.345f, $"{entTrend:F3}..{entTrendMax:F3}");

        // Nachziehen: in drei Sekunden beim Ziel und nach dem Ausschalten wieder zurück.
        float ergebnis = 0, anteil = 0;
        // Radians are divided by π/180 to give the degree units the drive train expects, so the 20
        // m radius target is about 26.6.
        var ziel = LenkKamera.ZielWinkel(0.05f, 10f, 1f) / (MathF.PI / 180f);
        // 3000 steps of 1 ms are three seconds.
        for (var k = 0; k < 3000; k++) LenkKamera.Nachziehen(ref anteil, ref ergebnis, ziel, 0.001f);
        Pruef("Kette: Anteil beim Ziel nach drei Sekunden Kurve", Nah(ergebnis, ziel, 0.1f), ergebnis.ToString("F2") + " / " + ziel.ToString("F2"));
        for (var k = 0; k < 3000; k++) LenkKamera.Nachziehen(ref anteil, ref ergebnis, 0f, 0.001f);
        Pruef("Kette: nach dem Ausschalten in drei Sekunden zurueck", Math.Abs(ergebnis) < 0.05f, ergebnis.ToString("F3"));

        // Kette im ganzen, mit Zielsprüngen (alle 440 Takte zwischen 20 und 0): die Änderung
        // der Änderung ist der Knick, der am Bild als Anruck ankommt. Zum Vergleich eine
        // einzelne Glättungsstufe.
        float kam = 0, kamAnteil = 0, kamVor = 0, rKamVor = 0, max = 0;
        float glatt = 0, glattVor = 0, rGlattVor = 0, maxGlatt = 0;
        for (var t = 0; t < 4400; t++)
        {
            // This uses integer division. Ticks 0–439 aim at 20, 440–879 at 0, and so on, giving
            // ten jumps in 4400 ticks.
            var rohZiel = t / 440 % 2 == 0 ? 20f : 0f;
            LenkKamera.Nachziehen(ref kamAnteil, ref kam, rohZiel, 0.001f);
            var rKam = kam - kamVor;
            // The first tick is skipped because the previous step is still the initial 0 and not a
            // measured one.
            if (t > 0) max = Math.Max(max, Math.Abs(rKam - rKamVor));
            kamVor = kam;
            rKamVor = rKam;

            glatt = LenkKamera.Glaetten(glatt, rohZiel, 0.001f, 0.35f);
            var rGlatt = glatt - glattVor;
            if (t > 0) maxGlatt = Math.Max(maxGlatt, Math.Abs(rGlatt - rGlattVor));
            glattVor = glatt;
            rGlattVor = rGlatt;
        }
        Pruef("zwei Stufen: kein Knick bei Zielspruengen (weniger als ein Zehntel der einen Stufe)",
            max < maxGlatt / 10f, max.ToString("G3") + " gegen " + maxGlatt.ToString("G3"));

        Console.WriteLine();
        Console.WriteLine(_fehler == 0 ? "Bestanden." : $"NICHT bestanden: {_fehler} Fehler.");
        // The exit code is 0 only when every check passed, and 1 otherwise.
        return _fehler == 0 ? 0 : 1;
    }
}
