/*
 * Groups positional records that nest into one result: a top-level record with two flags, a rating
 * record, a defaults record and a list of entries, each entry carrying its own applicant list.
 */
using System.Collections.Generic;

namespace DorviVex.Launcher.Services;

public static partial class CompanyClient
{
    public sealed partial record AusBewerber;

    /// <summary>
    /// Hauptlinie defaults to false when omitted; record equality compares the Bewerber list by
    /// reference, not by its contents.
    /// </summary>
    public sealed record Ausschreibung(
        long Id, string Karte, string Linie, string Text,
        long Zuschlag, string Frist, string SaisonBis,
        string Status, long Gewinner, string GewinnerName,
        long Bewerbungen, bool Beworben, List<AusBewerber> Bewerber,
        bool Hauptlinie = false);

    public sealed record AusBewertung(
        long Bewertung, long Zufrieden, long Flotte, long Fahrten, long MinFahrten);

    public sealed record AusVorgaben(
        long Zuschlag, long FristTage, long SaisonTage);

    public sealed record Ausschreibungen(
        bool Admin, bool DarfBewerben, AusBewertung MeineBewertung,
        AusVorgaben Vorgaben, List<Ausschreibung> Liste);

    public sealed partial record Angebot(
        long Id, long Betrieb, string BetriebName, long Wagen);
}
