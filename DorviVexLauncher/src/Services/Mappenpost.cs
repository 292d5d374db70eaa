using JalbeRo;

namespace DorviVex.Launcher.Services;

/// <summary>
/// Der Post-Bote: die Fahrtenmappe geht im Hintergrund an den Server - auch wenn der
/// Fahrer im Spiel ist.
/// </summary>
public static class Mappenpost
{
    private static bool _laeuft;

    /// <summary>Das Sendetempo: die Post kommt 2 Minuten nach dem Start, danach stündlich.</summary>
    public static TimeSpan Takt => TimeSpan.FromHours(1);
    public static TimeSpan Vorlauf => TimeSpan.FromMinutes(2);

    public static void Starten()
    {
        // A second call starts no second timer.
        if (_laeuft) return;
        _laeuft = true;

        // DispatcherTimer ticks on the dispatcher thread that calls Starten.
        var uhr = new System.Windows.Threading.DispatcherTimer { Interval = Vorlauf };
        // The first tick comes after Vorlauf and then switches to Takt. The send is not awaited,
        // and SendenAsync catches its own errors.
        uhr.Tick += (_, _) => { if (uhr.Interval != Takt) uhr.Interval = Takt; _ = SendenAsync(); };
        uhr.Start();
    }

    /// <summary>Sendet die Mappe still; liefert die Zahl der übertragenen Sätze.</summary>
    public static async Task<int> SendenAsync()
    {
        try
        {
            if (JalbeRo.Hosting.AngemeldetAls.Length == 0) return 0; // abgemeldet -> nichts geht raus
            // Skips the server call when no line is waiting.
            if (Mappe.Lesen().Leer) return 0;                 // leere Mappe = nichts zu senden
            var (gesendet, fehler) = await Mappe.SendenAsync();
            if (fehler.Length > 0)
            {
                Protokoll.Schreiben("Fahrtenmappe: nicht durchgekommen (" + fehler + ") - bleibt liegen.");
                // Returns 0 even when some batches went through before the error.
                return 0;
            }
            if (gesendet > 0) Protokoll.Schreiben($"Fahrtenmappe: {gesendet} Sätze übertragen.");
            return gesendet;
        }
        catch (Exception ex)
        {
            Protokoll.Fehler("Fahrtenmappe automatisch übertragen", ex);
            return 0;
        }
    }
}
