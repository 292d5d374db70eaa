namespace JalbeRo;

/// <summary>
/// Fahrscheinverkaufs-Kasse: OpenOmsi meldet die Verkäufe als Zähler (Verkauft = Anzahl,
/// Einnahme = Betrag); gebucht wird die Differenz zum letzten Stand.
/// </summary>
public sealed class OpenOmsiKasse
{
    /// <summary>
    /// NaN marks "no reading yet"; the first valid sample only sets the baseline.
    /// </summary>
    double _verkauftStand = double.NaN, _einnahmeStand = double.NaN;
    readonly object _schloss = new();
    long _cent;
    int _scheine;
    public DateTime LetzterVerkauf = DateTime.MinValue;
    public long  LetzterCent;   // der jüngste Ausstoß — was der Ticker zeigt
    public int   LetzteScheine;

    /// <summary>Dieser Moment: buchen, den Rest bis zur nächsten Abfrage halten. Fällt ein
    /// Zähler zurück, wird nur der neue Stand übernommen.</summary>
    public void Sehen(OpenOmsiStand s)
    {
        // Both counters must be present; a half sample would skew the difference.
        if (double.IsNaN(s.Verkauft) || double.IsNaN(s.Einnahme)) return;
        lock (_schloss)
        {
            // A drop in either counter means a new bus or reset; booking would give a negative
            // sum, so only the baseline moves.
            if (double.IsNaN(_verkauftStand) || s.Verkauft < _verkauftStand || s.Einnahme < _einnahmeStand)
            {   // erste Messung, neuer Bus oder Zähler zurückgesetzt: Stand nehmen, nichts buchen
                _verkauftStand = s.Verkauft; _einnahmeStand = s.Einnahme;
                return;
            }
            // Example: 12→14 tickets and 30.00→34.80 gives n=2 and cent=480; rounding removes
            // floating error in the amount.
            var n = (int)Math.Round(s.Verkauft - _verkauftStand);
            var cent = (long)Math.Round((s.Einnahme - _einnahmeStand) * 100);
            // Unchanged counters leave the baseline and last-sale time as they are.
            if (n <= 0 && cent <= 0) return;
            _scheine += Math.Max(0, n);
            _cent += Math.Max(0, cent);
            LetzterVerkauf = DateTime.UtcNow;
            LetzterCent = Math.Max(0, cent);
            // At least 1 so a sale that changed only the amount still shows one ticket.
            LetzteScheine = Math.Max(1, n);
            // The baseline moves only after booking, so the next difference starts here.
            _verkauftStand = s.Verkauft; _einnahmeStand = s.Einnahme;
        }
    }

    public long Cent { get { lock (_schloss) return _cent; } }
    public int Scheine { get { lock (_schloss) return _scheine; } }

    /// <summary>Gerade verkauft — das Gerätedisplay zeigt den Ausstoß nur so lange.</summary>
    public bool Frisch => (DateTime.UtcNow - LetzterVerkauf).TotalSeconds < 6;

    /// <summary>Abschöpfen. Die bisherigen Werte werden einzeln zurückgegeben, damit die
    /// IO-Arbeit danach ohne Lock laufen kann.</summary>
    public (long cent, int scheine) Nehmen()
    {
        // Read and clear under one lock so no sale lands between the two.
        lock (_schloss)
        {
            var z = (_cent, _scheine);
            _cent = 0; _scheine = 0;
            return z;
        }
    }

    /// <summary>IO gescheitert: die Einheiten kommen zurück, der nächste Zug versucht es erneut.</summary>
    public void Zurueck(long cent, int scheine)
    {
        // Returns with no amount are dropped, tickets included.
        if (cent <= 0) return;
        lock (_schloss) { _cent += cent; _scheine += scheine; }
    }
}
