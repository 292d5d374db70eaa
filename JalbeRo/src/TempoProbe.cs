namespace JalbeRo;

/// <summary>
/// Selbsttest fuer <see cref="TempoMesser"/>. Gibt 0 zurück, wenn alle Fälle stimmen, sonst 1.
/// </summary>
public static class TempoProbe
{
    public static int Laufen()
    {
        System.Console.WriteLine("Tempoverstoesse - Selbsttest");
        int schlecht = 0;

        // A hoechst below 0 means the peak value is not checked.
        void Fall(string was, (int verstoesse, double hoechst) ist, int soll, double hoechst = -1)
        {
            bool ok = ist.verstoesse == soll && (hoechst < 0 || System.Math.Abs(ist.hoechst - hoechst) < 0.01);
            if (!ok) schlecht++;
            System.Console.WriteLine($"  {(ok ? "ok    " : "FEHLER")}  {was}: {ist.verstoesse} (soll {soll})"
                + (hoechst >= 0 ? $", hoechst +{ist.hoechst:F1} (soll +{hoechst:F1})" : ""));
        }

        // So viel darf man fahren, und nicht ein km/h mehr.
        Fall("genau 10 darueber ist noch keiner",
             Laufen(new[] { (20.0, 60.0, 50) }), 0);
        Fall("15 darueber, 4 Sekunden",
             Laufen(new[] { (4.0, 65.0, 50) }), 0);
        Fall("15 darueber, 6 Sekunden",
             Laufen(new[] { (6.0, 65.0, 50) }), 1, 15);
        Fall("lange zu schnell ist EIN Verstoss",
             Laufen(new[] { (30.0, 70.0, 50) }), 1, 20);

        // Nach dem Abbremsen unter die Grenze zählt ein neues Überschreiten wieder.
        Fall("abgebremst und wieder zu schnell: zwei",
             Laufen(new[] { (6.0, 65.0, 50), (2.0, 52.0, 50), (6.0, 65.0, 50) }), 2);

        // Sinkt das Limit, bekommt der Fahrer Zeit zum Bremsen.
        Fall("Limit faellt 50->30 bei 50 km/h, 8 s",
             Laufen(new[] { (5.0, 50.0, 50), (8.0, 50.0, 30) }), 0);
        // After the lowering, 50 at limit 30 is 20 over. The running time starts at -5, so the
        // violation counts after 10 s: 8 s stays clean and 11 s counts once.
        Fall("Limit faellt 50->30 bei 50 km/h, 11 s",
             Laufen(new[] { (5.0, 50.0, 50), (11.0, 50.0, 30) }), 1, 20);

        // Ohne Limit wird nichts gezählt.
        Fall("ohne Limit kein Urteil",
             Laufen(new[] { (30.0, 120.0, 0) }), 0);

        // Rückwärts zählt der Betrag des Tempos.
        Fall("rueckwaerts zaehlt der Betrag",
             Laufen(new[] { (6.0, -70.0, 50) }), 1, 20);

        // Eine Lücke in der Messung ist keine durchgehende Fahrt; die Zählung beginnt neu.
        var m = new TempoMesser();
        m.Schritt(0.25, 70, 50);
        for (int n = 0; n < 12; n++) m.Schritt(0.25, 70, 50);
        // A 5-second step exceeds the 2 s gap limit and resets the count. The 3 s on either side
        // of it each stay under MinDauer.
        m.Schritt(5, 70, 50);
        for (int n = 0; n < 12; n++) m.Schritt(0.25, 70, 50);
        Fall("Luecke in der Messung faengt neu an", (m.Verstoesse, m.Hoechst), 0);

        // Fahrt neu gestartet: alte Zaehlung weg
        var n2 = new TempoMesser();
        for (int n = 0; n < 40; n++) n2.Schritt(0.25, 80, 50);
        n2.Neu();
        Fall("neue Fahrt beginnt bei null", (n2.Verstoesse, n2.Hoechst), 0, 0);

        static (int, double) Laufen((double sek, double tempo, int limit)[] stuecke)
        {
            var m = new TempoMesser();
            // A standing first step sets the starting limit, so a lowering in the first segment is
            // detected.
            m.Schritt(0.25, 0, stuecke.Length > 0 ? stuecke[0].limit : 50);
            foreach (var (sek, tempo, limit) in stuecke)
                for (double t = 0; t < sek - 1e-9; t += 0.25)
                    m.Schritt(0.25, tempo, limit);
            return (m.Verstoesse, m.Hoechst);
        }

        System.Console.WriteLine(schlecht == 0 ? "Bestanden." : $"DURCHGEFALLEN: {schlecht} Faelle.");
        return schlecht == 0 ? 0 : 1;
    }
}
