namespace JalbeRo;

/// <summary>
/// Merkt sich die Fahrt, solange der Bus in die Endhaltestelle einfährt. Schaltet OMSI dann
/// schon vor dem Anhalten auf die nächste Fahrt, meldet <see cref="Melden"/> einmal true, und
/// <see cref="Fahrt"/>, <see cref="Linie"/>, <see cref="Ziel"/> nennen die beendete Fahrt.
/// Jede Fahrt zählt nur einmal; hat der Bus regulär am Ende gehalten, zählt sie dort.
/// </summary>
public sealed class Zieleinfahrt
{
    /// <summary>So nah an der letzten Haltestelle gilt der Bus als einfahrend.</summary>
    public const float NaheM = 100f;

    /// <summary>So lange nach der letzten Einfahrt zählt ein Weiterschalten noch als Ankunft;
    /// später ist es ein Fahrtwechsel von Hand.</summary>
    public static readonly TimeSpan Frist = TimeSpan.FromSeconds(30);

    private int _gemerkt = -1, _gezaehlt = -1;
    private string _linie = "", _ziel = "";
    private DateTime _zuletzt;

    /// <summary>Die zuletzt beendete Fahrt.</summary>
    public int Fahrt { get; private set; } = -1;
    public string Linie { get; private set; } = "";
    public string Ziel { get; private set; } = "";

    /// <summary>
    /// Ein Takt. true genau dann, wenn OMSI die eingefahrene Fahrt gerade weitergeschaltet hat,
    /// ohne dass der Bus am Ende gehalten hat. Ohne bekannte Entfernung (haltWeitM &lt; 0) gilt
    /// nur ein Bus als eingefahren, der an der letzten Haltestelle steht.
    /// </summary>
    public bool Melden(int fahrt, string linie, string ziel, bool letzterHalt, float haltWeitM,
        bool fahrtLief, bool amEndhalt, bool steht, DateTime jetzt)
    {
        if (amEndhalt && fahrt >= 0)
        {
            // Regulär angekommen: die Abschlussmeldung läuft über den Halt, nicht über uns.
            _gezaehlt = fahrt;
            _gemerkt = -1;
            return false;
        }

        if (_gemerkt >= 0 && fahrt != _gemerkt)
        {
            int beendet = _gemerkt;
            _gemerkt = -1;
            if (beendet == _gezaehlt || jetzt - _zuletzt > Frist) return false;
            _gezaehlt = beendet;
            (Fahrt, Linie, Ziel) = (beendet, _linie, _ziel);
            return true;
        }

        bool nah = haltWeitM >= 0f ? haltWeitM <= NaheM : steht;
        if (fahrt >= 0 && fahrtLief && letzterHalt && nah && fahrt != _gezaehlt)
        {
            (_gemerkt, _linie, _ziel, _zuletzt) = (fahrt, linie ?? "", ziel ?? "", jetzt);
        }
        return false;
    }

    /// <summary>Selbsttest der Regeln. 0 = alles gut.</summary>
    public static int Probe()
    {
        int schlecht = 0;
        void Pruefe(bool ok, string was)
        {
            if (!ok) schlecht++;
            Console.WriteLine((ok ? "  ok      " : "  FEHLER  ") + was);
        }

        Console.WriteLine("Zieleinfahrt - Selbsttest");
        var t0 = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        DateTime T(double s) => t0.AddSeconds(s);

        // Fahrt 4 (Linie 12 nach Hbf) faehrt ein, OMSI schaltet 60 m vor dem Halt auf Fahrt 5.
        var z = new Zieleinfahrt();
        Pruefe(!z.Melden(4, "12", "Hbf", false, 400f, true, false, false, T(0)), "unterwegs: nichts");
        Pruefe(!z.Melden(4, "12", "Hbf", true, 60f, true, false, false, T(5)), "faehrt ein: noch nichts");
        bool gemeldet = z.Melden(5, "12", "Zoo", false, 900f, true, false, false, T(6));
        Pruefe(gemeldet && z.Fahrt == 4 && z.Linie == "12" && z.Ziel == "Hbf",
            $"weitergeschaltet vor dem Anhalten: Fahrt 4 beendet (ist {z.Fahrt} {z.Linie} {z.Ziel})");
        Pruefe(!z.Melden(5, "12", "Zoo", false, 800f, true, false, false, T(7)), "und nur einmal");

        // Regulär am Ende gehalten: das Weiterschalten danach zaehlt nicht noch einmal.
        var r = new Zieleinfahrt();
        r.Melden(7, "3", "Ring", true, 40f, true, false, false, T(0));
        r.Melden(7, "3", "Ring", true, 10f, true, true, true, T(10));
        Pruefe(!r.Melden(8, "3", "Ring", false, 900f, true, false, true, T(20)), "am Ende gehalten: zaehlt dort, nicht hier");
        Pruefe(r.Fahrt == -1, "und keine Fahrt gilt hier als beendet");

        // Nicht eingefahren: zu weit weg, Fahrt lief nicht, zu spaet.
        var w = new Zieleinfahrt();
        w.Melden(4, "12", "Hbf", true, 250f, true, false, false, T(0));
        Pruefe(!w.Melden(5, "12", "Zoo", false, 900f, true, false, false, T(1)), "250 m vor dem Ende: kein Ende");
        var l = new Zieleinfahrt();
        l.Melden(4, "12", "Hbf", true, 20f, false, false, false, T(0));
        Pruefe(!l.Melden(5, "12", "Zoo", false, 900f, true, false, false, T(1)), "Fahrt lief nicht: kein Ende");
        var s = new Zieleinfahrt();
        s.Melden(4, "12", "Hbf", true, 20f, true, false, false, T(0));
        Pruefe(!s.Melden(5, "12", "Zoo", false, 900f, true, false, false, T(31)), "erst 31 s spaeter gewechselt: von Hand, kein Ende");

        // Ohne Entfernung zaehlt nur ein stehender Bus an der letzten Haltestelle.
        var o = new Zieleinfahrt();
        o.Melden(4, "12", "Hbf", true, -1f, true, false, false, T(0));
        Pruefe(!o.Melden(5, "12", "Zoo", false, -1f, true, false, false, T(1)), "ohne Entfernung, in Fahrt: kein Ende");
        o.Melden(5, "12", "Zoo", true, -1f, true, false, true, T(2));
        Pruefe(o.Melden(6, "12", "Hbf", false, -1f, true, false, false, T(3)) && o.Fahrt == 5,
            "ohne Entfernung, steht an der letzten Haltestelle: Fahrt 5 beendet");

        Console.WriteLine(schlecht == 0 ? "Alles gruen." : "DURCHGEFALLEN: " + schlecht);
        return schlecht == 0 ? 0 : 1;
    }
}
