using System.Windows;
using DorviVex.Launcher.Services;
using static DorviVex.Launcher.Services.Busse;
using static DorviVex.Launcher.Services.CompanyClient;

namespace DorviVex.Launcher.Views;

// Die Zeilen der Listen, aus den Daten des Servers gebaut, und die Rechnungen, die sie brauchen.
public partial class CompanySeite
{
    // Kaufpreis (sonst Neupreis) mal Verkaufsanteil und Zustand, je 1000 km um AlterProzent
    // weniger, höchstens um AlterMax.
    private static long Restwert(Preise preise, long zustand, long meter, long kaufcent)
    {
        if (preise is null) return 0;
        long basis = kaufcent > 0 ? kaufcent : preise.Fahrzeug;
        long alter = Math.Min(preise.AlterMax, preise.AlterProzent * (meter / 1_000_000));
        return basis * preise.VerkaufProzent / 100 * Math.Max(0, Math.Min(100, zustand)) / 100 * (100 - alter) / 100;
    }

    // Wie viele Fahrtgebiete die Stufe erlaubt; voll, wenn alle belegt sind und kein Zusatzgebiet
    // zu kaufen ist; dann öffnet die nächste Stufe weitere.
    internal static (string Grenze, bool Voll, long AbStufe) GebietGrenze(Ziele.Leiter stufe, int anzahl, long zusatzErstes, long zusatzWeitere)
    {
        if (stufe?.Freischaltungen is null) return ("", false, 0);
        long erlaubt = stufe.Freischaltungen.Gebiete;
        if (anzahl < erlaubt)
            return (Sprache.T("{0} von {1} Fahrtgebieten belegt (Stufe {2} · {3})", anzahl, erlaubt, stufe.Stufe, stufe.Name), false, 0);
        if (zusatzErstes > 0)
            return (Sprache.T("Alle {0} Fahrtgebiete der Stufe belegt · ein weiteres kostet {1} Aufpreis", erlaubt,
                Geld(anzahl == erlaubt ? zusatzErstes : zusatzWeitere)), false, stufe.Stufe + 1);
        return (Sprache.T("Alle {0} Fahrtgebiete der Stufe belegt · weitere ab Stufe {1}", erlaubt, stufe.Stufe + 1), true, stufe.Stufe + 1);
    }

    // Das Gebiet des Betriebs auf dieser Karte, sonst leer.
    private static string NameZu(List<Gebiet> gebiete, string karte) =>
        gebiete.FirstOrDefault(g => string.Equals(g.Karte, karte, StringComparison.OrdinalIgnoreCase))?.Karte ?? "";

    private static Visibility Zeigen(bool an) => an ? Visibility.Visible : Visibility.Collapsed;

    private static WagenZeile WagenZeileZu(Wagen w, string karte, bool zugang, string ich)
    {
        // Der eigene Stammwagen lässt sich aufheben, jeder andere Wagen als eigener setzen.
        bool meiner = ich.Length > 0 && string.Equals(w.Stammfahrer, ich, StringComparison.OrdinalIgnoreCase);
        return new(w.Nummer, w.Kennzeichen, Zeigen(w.Kennzeichen.Length > 0), BusName(w.Busordner, w.Busdatei),
            Sprache.T("{0} km · {1}", (w.Meter / 1000).ToString("N0"), KarteKlar(w.Karte)), WagenPlakette(w),
            new List<Balken> { Messer(Sprache.T("Zustand"), w.Zustand), Messer(Sprache.T("Tank"), w.Tank), Messer(Sprache.T("Sauber"), w.Sauber) },
            Zeigen(zugang), Karte: karte, Stammfahrer: w.Stammfahrer, StammSichtbar: Zeigen(w.Stammfahrer.Length > 0),
            StammKnopf: meiner ? Sprache.T("Stammwagen aufheben") : Sprache.T("Als Stammwagen setzen"), StammAn: meiner,
            TankKnopf: Sprache.T("Tanken"), InspektionKnopf: Sprache.T("Inspektion"), WaschKnopf: Sprache.T("Waschen"),
            ReparaturKnopf: Sprache.T("Reparieren"), AmWerkstattPlatz: AmWerkstattPlatz(w));
    }

    private static DienstZeile DienstZeileZu(Auftrag a, bool darf) =>
        new(a.Id, a.Linie.Length > 0 ? a.Linie : "–", Sprache.T("Umlauf {0} · {1} – {2}", a.Umlauf, a.Von, a.Bis),
            Sprache.T("{0} · {1}{2}", Datum(a.Tag), KarteKlar(a.Karte), a.Fahrzeug > 0 ? Sprache.T(" · Wagen {0}", a.Fahrzeug) : ""),
            a.Xp + " XP", a.Fahrer.Length > 0 ? a.Fahrer : Sprache.T("unbesetzt"), DienstPlakette(a),
            Sprache.T("Laden"), a.Status != "gefahren", null, Zeigen(darf));

    private MarktZeile MarktZeileZu(Bus bus) =>
        new(bus, bus.Anzeige, bus.Ordner, Sprache.T("{0} Plätze", bus.Plaetze), Sprache.T("Kaufen · {0}", Geld(NeuPreis(bus))));

    private GebrauchtZeile GebrauchtZeileZu(Betrieb b, string tag, Bus bus)
    {
        var angebot = Gebrauchtwagen.Rechnen(b.Id, tag, bus.Ordner, bus.Datei);
        long cent = Gebrauchtwagen.Preis(NeuPreis(bus), angebot);
        return new(bus, bus.Anzeige, Sprache.T("{0} km · Zustand {1} %", (angebot.Meter / 1000).ToString("N0"), angebot.Zustand),
            string.Join(", ", angebot.Schaeden.Select(s => s.Art)), Sprache.T("{0} Plätze", bus.Plaetze),
            Sprache.T("Kaufen · {0}", Geld(cent)), angebot, tag, cent, 0);
    }

    private long NeuPreis(Bus bus)
    {
        var preise = _stand?.Betrieb?.Preise;
        return preise is null ? 0 : bus.Anhaenger.Length > 0 && preise.FahrzeugGelenk > 0 ? preise.FahrzeugGelenk : preise.Fahrzeug;
    }

    private GebietZeile GebietZeileZu(Gebiet g) =>
        new(g.Karte, g.Hof && g.HofName.Length > 0 ? Sprache.T("Betriebshof {0}", g.HofName) : KarteKlar(g.Karte), g.Karte,
            Sprache.T("gekauft am {0} · {1} Fahrzeuge", Datum(g.Gekauft), g.Fahrzeuge), g.Hof ? Ok(Sprache.T("Hof")) : Aus(Sprache.T("ohne Hof")),
            Sprache.T("Hof bauen"), Zeigen(!g.Hof),
            Zeigen(g.Hof && g.Plaetze > 0), Sprache.T("{0} von {1} Plätzen", g.Fahrzeuge, g.Plaetze),
            BalkenBreite(g.Fahrzeuge, g.Plaetze), B(g.Fahrzeuge >= g.Plaetze ? "CoRot" : "CoGruen"),
            g.AusbauPlaetze > 0 ? Sprache.T("+{0} Plätze für {1}", g.AusbauPlaetze, g.AusbauPreisText) : "", Sprache.T("Ausbauen"), Zeigen(g.Hof && g.AusbauPlaetze > 0));

    private MarktGebietZeile MarktGebietZeileZu(Karten.Karte k, int anzahl, bool voll, long abStufe)
    {
        var gebiete = _stand?.Betrieb?.Gebiete ?? new();
        bool schon = gebiete.Any(g => string.Equals(g.Karte, k.Ordner, StringComparison.OrdinalIgnoreCase));
        long preis = _stand?.Betrieb?.Preise?.Gebiet ?? 0;
        return new(k.Ordner, k.Anzeige.Length > 0 ? k.Anzeige : k.Ordner,
            schon ? Sprache.T("gehört dem Betrieb") : voll ? Sprache.T("ab Stufe {0}", abStufe) : Sprache.T("{0} Fahrtgebiete im Betrieb", anzahl),
            Geld(preis), schon ? Sprache.T("gekauft") : Sprache.T("Kaufen"), !schon && !voll);
    }
}
