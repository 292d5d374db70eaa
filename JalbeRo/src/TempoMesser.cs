namespace JalbeRo;

/// <summary>
/// Zählt Tempoverstöße eines Busses gegen das jeweils geltende Limit.
///
/// ABLAUF
///   Mehr als <see cref="Toleranz"/> über dem Limit, fortlaufend <see cref="MinDauer"/> lang: ein
///   Verstoß. Erst wenn das Tempo unter Limit plus <see cref="Bremszeit"/> fällt, ist der Verstoß
///   beendet, und ein erneutes Überschreiten zählt wieder. Dazwischen bleibt die Zählung stehen.
///   Ein langer Verstoß zählt nur einmal; die höchste Überschreitung wird in <see cref="Hoechst"/> gemerkt.
///
/// WECHSEL DES LIMITS
///   Sinkt das Limit, bevor ein Verstoß gezählt ist, bekommt der Fahrer zusätzlich
///   <see cref="Bremszeit"/> Sekunden, um sich anzupassen.
/// </summary>
public sealed class TempoMesser
{
    public const double Toleranz = 10.0;   // so viel über dem Limit fahren ist frei
    public const double MinDauer = 5.0;    // so lange am Stück darüber, und es zählt
    public const double Bremszeit = 5.0;

    private double _laufend;    // wie lange schon mehr als die Toleranz zu schnell
    private bool _gezaehlt;     // dieser Verstoß ist schon gezählt
    private double _spitze;     // höchste Überschreitung im laufenden Verstoß
    /// <summary>
    /// -1 means no previous limit is known, so the first step can never count as a lowering.
    /// </summary>
    private int _limitVorher = -1;

    public int Verstoesse { get; private set; }
    public double Hoechst { get; private set; }

    /// <summary>Eine neue Fahrt beginnt. Alte Zählung verwerfen.</summary>
    public void Neu()
    {
        Verstoesse = 0;
        Hoechst = 0;
        _laufend = 0;
        _gezaehlt = false;
        _spitze = 0;
        _limitVorher = -1;
    }

    /// <summary>
    /// Eine Messung. <paramref name="dt"/> in Sekunden, <paramref name="tempo"/> in km/h,
    /// <paramref name="limit"/> das gerade geltende (0 = kein Limit).
    /// </summary>
    public void Schritt(double dt, double tempo, int limit)
    {
        // A step with no limit, a time gap over 2 s, zero or negative time, or a NaN speed breaks
        // continuity. It resets the running violation, even one that has already been counted.
        if (limit <= 0 || dt <= 0 || dt > 2 || double.IsNaN(tempo))
        {
            _laufend = 0; _gezaehlt = false; _spitze = 0;
            _limitVorher = limit > 0 ? limit : -1;   // Limit merken, damit eine spätere Absenkung erkannt wird
            return;
        }

        // Limit gesunken und noch kein Verstoß gezählt: Bremszeit zum Anpassen gewähren.
        if (_limitVorher > 0 && limit < _limitVorher && !_gezaehlt)
        {
            // A negative run time postpones counting. For example, after -5 s, a violation counts
            // only after 10 s above the tolerance.
            _laufend = System.Math.Min(_laufend, 0) - Bremszeit;
        }
        _limitVorher = limit;

        // The absolute value is taken so that reversing also counts.
        double ueber = System.Math.Abs(tempo) - limit;   // Rueckwaerts zeigt negatives km/h

        if (ueber > Toleranz)
        {
            _laufend += dt;
            if (ueber > _spitze) _spitze = ueber;
            if (_laufend >= MinDauer)
            {
                if (!_gezaehlt)
                {
                    Verstoesse++;
                    _gezaehlt = true;
                }
                // Hoechst is updated only once the violation counts, so short peaks under MinDauer
                // leave it unchanged.
                if (_spitze > Hoechst) Hoechst = _spitze;
            }
        }
        else if (ueber < Bremszeit)
        {
            _laufend = 0;
            _gezaehlt = false;
            _spitze = 0;
        }
        // dazwischen: nicht zählen, aber die Zählung auch nicht zurücksetzen
    }
}
