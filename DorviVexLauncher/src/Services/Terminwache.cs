using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using JalbeRo;

namespace DorviVex.Launcher.Services;

/// <summary>
/// Die geteilte Verabredungsliste, alle fünf Minuten aufgefrischt, und die Erinnerung an eine
/// Verabredung kurz vor ihrem Beginn. Eine weggelegte Erinnerung kommt nicht zurück.
/// </summary>
public static class Terminwache
{
    /// <summary>Erinnerung von so viele Minuten vorher an…</summary>
    public const int VorlaufMin = 45;
    /// <summary>…und so lange nach dem Beginn.</summary>
    public const int NachlaufMin = 15;

    public static List<TerminClient.Termin> Termine { get; private set; } = new();
    public static TerminClient.Lage Lage { get; private set; } = TerminClient.Lage.OhneKonto;
    public static event Action? Geaendert;

    private static DispatcherTimer? _uhr;

    /// <summary>Die Liste einmal holen und die Uhr dazu, die sie alle fünf Minuten auffrischt;
    /// ein zweiter Aufruf tut nichts.</summary>
    public static void Starten()
    {
        // Starting twice would add a second timer and double every refresh.
        if (_uhr is not null)
            return;
        _uhr = new DispatcherTimer { Interval = TimeSpan.FromMinutes(5) };
        // The first load starts at once instead of waiting five minutes; it is not awaited, so
        // Starten returns before the list arrives.
        _uhr.Tick += async (_, _) => await AuffrischenAsync();
        _uhr.Start();
        _ = AuffrischenAsync();
    }

    public static async System.Threading.Tasks.Task AuffrischenAsync()
    {
        (var t, var lage) = await TerminClient.HolenAsync();
        // List and state are replaced together before listeners are told, so a handler never sees
        // one new and one old.
        Termine = t; Lage = lage; Geaendert?.Invoke();
    }

    public static void Uebernehmen(List<TerminClient.Termin> termine)
    {
        Termine = termine;
        // Taking over a list that was handed in counts as a successful fetch, so the state becomes
        // Da.
        Lage = TerminClient.Lage.Da;
        Geaendert?.Invoke();
    }

    /// <summary>Die Erinnerung, die gerade ansteht: die nächste Verabredung, bei der ich eingetragen bin,
    /// die höchstens ‚VorlaufMin‘ Minuten vor und ‚NachlaufMin‘ Minuten nach ihrem Beginn liegt und
    /// noch nicht weggelegt ist.</summary>
    public static TerminClient.Termin? Erinnerung(IEnumerable<TerminClient.Termin> termine, DateTime jetzt, Func<long, bool> weggelegt)
        => termine
            .Where(x => x.IchDabei)
            .Where(x => !weggelegt(x.Id))
            .Where(x => x.Ortszeit <= jetzt.AddMinutes(VorlaufMin) && x.Ortszeit >= jetzt.AddMinutes(-NachlaufMin))
            .OrderBy(x => x.Ortszeit)
            .FirstOrDefault();

    /// <summary>
    /// Uses the wall clock and the saved dismissals; the probe passes both itself so the result can
    /// be predicted.
    /// </summary>
    public static TerminClient.Termin? Erinnerung() => Erinnerung(Termine, DateTime.Now, Weggelegt);

    /// <summary>Weggelegt ist weggelegt: je Verabredung und Konto gemerkt.</summary>
    private static string Merker(long id) => "termin_weg_" + id;
    /// <summary>
    /// With no one signed in, dismissals are kept under an empty account name and so are shared by
    /// everyone not logged in.
    /// </summary>
    private static string Konto => Hosting.AngemeldetAls ?? "";

    public static bool Weggelegt(long id) => Einmalmeldung.Schon(Merker(id), Konto);
    public static void Weglegen(long id) => Einmalmeldung.Merken(Merker(id), Konto);
}
