namespace JalbeRo;

/// <summary>
/// Selbsttest der Anmeldung in <see cref="Hosting"/>: wann ein Konto als geklaert gilt, wann
/// "angemeldet" gemeldet wird und dass eine bestehende Anmeldung keine neue Anfrage braucht.
/// Ohne Server und ohne die gemerkte Anmeldung des Spielers anzufassen (kein Abmelden, das
/// die gespeicherten Zugangsdaten loeschte). Gibt 0 zurueck, wenn alle Faelle stimmen.
/// </summary>
public static class SitzungProbe
{
    public static int Laufen()
    {
        Console.WriteLine("Anmeldung - Selbsttest");
        int schlecht = 0;
        void Pruefe(bool ok, string text)
        {
            if (!ok) schlecht++;
            Console.WriteLine((ok ? "  ok      " : "  FEHLER  ") + text);
        }

        string vorher = Hosting.AngemeldetAls;
        int angemeldet = 0, geklaert = 0;
        Action beiAnmeldung = () => angemeldet++, beiKlaerung = () => geklaert++;
        Hosting.Angemeldet += beiAnmeldung;
        Hosting.KontoGeklaert += beiKlaerung;
        try
        {
            Hosting.KontoGesetzt("FahrerProbe", true, "schluessel-probe", free: true);
            Pruefe(Hosting.KontoGeprueft, "nach der Anmeldung ist das Konto geklaert");
            Pruefe(Hosting.AngemeldetAls == "FahrerProbe" && Hosting.HatSchluessel && Hosting.Schluessel == "schluessel-probe",
                "Name und Schluessel stehen fest");
            Pruefe(Hosting.IstFree, "ein freies Konto bleibt als frei vermerkt");
            Pruefe(angemeldet == 1 && geklaert == 1, $"je einmal Angemeldet und KontoGeklaert ({angemeldet}/{geklaert})");

            // With a key in place the silent login answers at once, without asking the server.
            Pruefe(Hosting.StilleAnmeldungAsync().GetAwaiter().GetResult(), "mit Schluessel braucht die stille Anmeldung keinen Server");

            Hosting.KontoGesetzt("", false);
            Pruefe(angemeldet == 1 && geklaert == 2, "ohne Namen kein Angemeldet, aber KontoGeklaert");

            Hosting.KontoGesetzt("FahrerProbe", true, "schluessel-probe");
            Hosting.KeinKonto();
            Pruefe(Hosting.KontoGeprueft && Hosting.AngemeldetAls == "" && !Hosting.HatSchluessel && Hosting.Schluessel == "" && !Hosting.IstFree,
                "kein Konto: alles leer, aber geklaert (niemand angemeldet statt unbekannt)");
            Pruefe(geklaert == 4, $"auch kein Konto meldet KontoGeklaert ({geklaert})");

            Hosting.KontoGesetzt(null!, false, null!);
            Pruefe(Hosting.AngemeldetAls == "" && Hosting.Schluessel == "", "null als Name oder Schluessel wird leer");
        }
        catch (Exception e)
        {
            Pruefe(false, "Ausnahme: " + e.Message);
        }
        finally
        {
            Hosting.Angemeldet -= beiAnmeldung;
            Hosting.KontoGeklaert -= beiKlaerung;
            Hosting.KeinKonto();
            Hosting.AngemeldetAls = vorher;
        }

        Console.WriteLine(schlecht == 0 ? "Bestanden." : $"DURCHGEFALLEN: {schlecht} Faelle.");
        return schlecht == 0 ? 0 : 1;
    }
}
