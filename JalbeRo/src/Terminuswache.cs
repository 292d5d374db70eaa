namespace JalbeRo;

/// <summary>
/// Wacht darüber, ob der Bus an der Endhaltestelle steht. Angekommen ist er, sobald die
/// Endhaltestelle gemeldet wird; weg ist er erst, wenn er wieder fährt – schaltet OMSI im
/// Stehen schon auf die nächste Fahrt, steht er ja immer noch am Ende. Die Standzeit zählt ab
/// dem Anhalten, nicht erst ab der Meldung.
/// </summary>
public sealed class Terminuswache
{
    private bool _amEnde;
    private DateTime? _stehtSeit;
    private DateTime _seit, _bis;
    private bool _gewesen;

    /// <summary>Ein Takt; true, solange der Bus an der Endhaltestelle steht.</summary>
    public bool Melden(bool amEnde, bool steht, DateTime jetzt)
    {
        if (!steht) _stehtSeit = null;
        else _stehtSeit ??= jetzt;

        if (_amEnde && !steht)
        {
            _amEnde = false;
            _bis = jetzt;
        }
        else if (!_amEnde && amEnde && steht)
        {
            _amEnde = true;
            _gewesen = true;
            _seit = _stehtSeit ?? jetzt;
        }
        return _amEnde;
    }

    /// <summary>Sekunden an der Endhaltestelle: laufend, solange er steht, danach die ganze
    /// Standzeit des letzten Halts; 0, wenn er noch nie dort stand.</summary>
    public double Gehalten(DateTime jetzt) =>
        !_gewesen ? 0 : ((_amEnde ? jetzt : _bis) - _seit).TotalSeconds;

    /// <summary>Selbsttest der Regeln. 0 = alles gut.</summary>
    public static int Probe()
    {
        int schlecht = 0;
        void Pruefe(bool ok, string was)
        {
            if (!ok) schlecht++;
            Console.WriteLine((ok ? "  ok      " : "  FEHLER  ") + was);
        }

        Console.WriteLine("Endhaltestelle - Selbsttest");
        var t0 = new DateTime(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);
        DateTime T(double s) => t0.AddSeconds(s);

        var w = new Terminuswache();
        Pruefe(!w.Melden(false, false, T(0)), "unterwegs: nicht am Ende");
        Pruefe(w.Gehalten(T(0)) == 0, "noch nie dort: 0 s gehalten");
        Pruefe(!w.Melden(false, true, T(10)), "angehalten, Ende noch nicht gemeldet: nicht am Ende");
        Pruefe(w.Melden(true, true, T(14)), "Ende gemeldet: am Ende");
        Pruefe(Math.Abs(w.Gehalten(T(20)) - 10) < 1e-6, "die Standzeit zaehlt ab dem Anhalten (10 s, nicht 6 s)");
        Pruefe(w.Melden(false, true, T(30)), "OMSI schaltet im Stehen weiter: bleibt am Ende");
        Pruefe(!w.Melden(false, false, T(40)), "faehrt los: weg vom Ende");
        Pruefe(Math.Abs(w.Gehalten(T(100)) - 30) < 1e-6, "danach bleibt die Standzeit stehen (30 s)");
        Pruefe(!w.Melden(true, false, T(41)), "Ende gemeldet, aber in Fahrt: nicht am Ende");

        // Standing somewhere else first does not count once the bus has moved in between.
        var v = new Terminuswache();
        v.Melden(false, true, T(0));
        v.Melden(false, false, T(5));
        v.Melden(false, true, T(8));
        Pruefe(v.Melden(true, true, T(9)), "neuer Halt am Ende: am Ende");
        Pruefe(Math.Abs(v.Gehalten(T(9)) - 1) < 1e-6, "gezaehlt ab dem letzten Anhalten, nicht ab dem ersten");
        v.Melden(false, false, T(20));
        Pruefe(v.Melden(true, true, T(50)) && Math.Abs(v.Gehalten(T(60)) - 10) < 1e-6,
            "die naechste Ankunft zaehlt wieder von vorn");

        Console.WriteLine(schlecht == 0 ? "Alles gruen." : "DURCHGEFALLEN: " + schlecht);
        return schlecht == 0 ? 0 : 1;
    }
}
