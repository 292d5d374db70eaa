/*
 * Declares immutable data records for a market listing of Angebot entries and for Verhalten
 * statistics built from per-driver and per-stop rows.
 */
using System.Collections.Generic;

namespace DorviVex.Launcher.Services;

public static partial class CompanyClient
{
    public sealed partial record Angebot
    {
        public long Cent { get; init; }
        public string Seit { get; init; }
        public string Busordner { get; init; }
        public string Typ { get; init; }
        public long Meter { get; init; }
        public long Zustand { get; init; }
        public long Tank { get; init; }
        public long Sauber { get; init; }
        public string Repaint { get; init; }
        public bool Eigener { get; init; }
    }

    /// <summary>
    /// Record equality compares the Angebote list by reference, so two Markt values holding equal
    /// entries in different lists are not equal.
    /// </summary>
    public sealed record Markt(long MeinBetrieb, List<Angebot> Angebote);

    public sealed record FahrerVerhalten(string Name, long Fahrten, double Note, long Benotet,
        long Verfrueht, long Ausgelassen, long Tempo, long TempoGemessen, double TempoHoechst);

    public sealed record HaltVerhalten(string Karte, string Halt, long Abfahrten,
        long Frueh, long Spaet, long MittelSek);

    /// <summary>
    /// Fahrer and Halte are also compared by reference under record equality, not by their
    /// contents.
    /// </summary>
    public sealed record Verhalten(int Tage, bool Alle, long BussgeldCent,
        List<FahrerVerhalten> Fahrer, List<HaltVerhalten> Halte);
}
