using System;
using System.Collections.Generic;
using System.IO;

namespace JalbeRo;

/// <summary>
/// Selbsttest fuer <see cref="Ticketpack"/> und <see cref="Tarif"/>: eine ausgedachte Karte mit
/// mehreren Fahrscheindateien in einem Ordner unter %TEMP%, welche am Tag gilt, was aus ihr
/// gelesen wird, und der Mittelpreis. Gibt 0 zurueck, wenn alle Faelle stimmen, sonst 1.
/// </summary>
public static class TicketpackProbe
{
    public static int Laufen()
    {
        Console.WriteLine("Ticketpack und Tarif - Selbsttest");
        int schlecht = 0;
        void Pruefe(bool ok, string text)
        {
            if (!ok) schlecht++;
            Console.WriteLine((ok ? "  ok      " : "  FEHLER  ") + text);
        }

        var omsi = Path.Combine(Path.GetTempPath(), "jalbero-ticketpack-" + Guid.NewGuid().ToString("N"));
        var karte = Path.Combine(omsi, "maps", "Probekarte");
        Directory.CreateDirectory(Path.Combine(omsi, "TicketPacks"));
        Directory.CreateDirectory(karte);
        try
        {
            // Drei Eintraege: ohne Beginn, ab 2020 und ab 2030; der vierte nennt eine fehlende Datei.
            File.WriteAllLines(Path.Combine(karte, "global.cfg"), new[]
            {
                "[friendlyname]", "Probekarte", "",
                "[ticketpack]", "TicketPacks\\Alt.otp", "",
                "[ticketpack]", "TicketPacks\\Neu.otp", "2020-06-01", "",
                "[ticketpack]", "TicketPacks\\Zukunft.otp", "2030-01-01", "",
                "[ticketpack]", "TicketPacks\\Fehlt.otp", "2021-01-01",
            });
            File.WriteAllLines(Path.Combine(omsi, "TicketPacks", "Alt.otp"), new[] { "[ticket]", "Alt", "1", "1" });
            File.WriteAllLines(Path.Combine(omsi, "TicketPacks", "Zukunft.otp"), new[] { "[ticket]", "Zukunft", "9", "1" });
            // Dezimalkomma, ein unlesbarer Preis und ein Schein ohne Anteil.
            File.WriteAllLines(Path.Combine(omsi, "TicketPacks", "Neu.otp"), new[]
            {
                "Kommentar vor dem ersten Schein",
                "[ticket]", "Einzelfahrt", "2,80", "0.6",
                "", "[TICKET]", "Kurzstrecke", "1.70", "0.4",
                "[ticket]", "Kaputt", "zwei Euro", "0.5",
                "[ticket]", "Dienstausweis", "0", "0",
            });

            Console.WriteLine("Welche Datei gilt");
            string Name(string pfad) => pfad.Length == 0 ? "(keine)" : Path.GetFileName(pfad.Replace('\\', '/'));
            var heute = Name(Ticketpack.DateiFuer(omsi, karte, new DateTime(2026, 3, 14)));
            Pruefe(heute == "Neu.otp", $"2026: die mit dem spaetesten Beginn davor ({heute})");
            var frueh = Name(Ticketpack.DateiFuer(omsi, karte, new DateTime(2019, 12, 31)));
            Pruefe(frueh == "Alt.otp", $"2019: nur die ohne Beginn ({frueh})");
            var ab = Name(Ticketpack.DateiFuer(omsi, karte, new DateTime(2030, 1, 1, 15, 0, 0)));
            Pruefe(ab == "Zukunft.otp", $"am ersten Tag gilt die neue schon ({ab})");
            var fremd = Ticketpack.DateiFuer(omsi, Path.Combine(omsi, "maps", "Gibtsnicht"), DateTime.Now);
            Pruefe(fremd == "", "ohne global.cfg keine Datei");

            Console.WriteLine("Was in der Datei steht");
            var scheine = Ticketpack.Lesen(Ticketpack.DateiFuer(omsi, karte, new DateTime(2026, 3, 14)));
            Pruefe(scheine.Count == 4, $"vier Scheine in ihrer Reihenfolge ({scheine.Count})");
            if (scheine.Count == 4)
            {
                Pruefe(scheine[0] == new Fahrschein("Einzelfahrt", 2.8f, 0.6f), $"Dezimalkomma gilt: {scheine[0]}");
                Pruefe(scheine[1].Name == "Kurzstrecke", $"[TICKET] gross geschrieben zaehlt: {scheine[1].Name}");
                Pruefe(scheine[2].Preis == 0f && scheine[2].Wahrscheinlichkeit == 0.5f,
                    $"unlesbarer Preis zaehlt als 0, der Anteil bleibt: {scheine[2]}");
                Pruefe(scheine[3].Name == "Dienstausweis", "der Schein danach behaelt seine Nummer");
            }
            Pruefe(Ticketpack.Lesen(Path.Combine(omsi, "TicketPacks", "Fehlt.otp")).Count == 0, "fehlende Datei: keine Scheine");

            Console.WriteLine("Mittelpreis");
            // (2,80*0,6 + 1,70*0,4 + 0*0,5) / 1,5 = 1,5733 Euro; der Schein ohne Anteil zaehlt nicht.
            var mittel = Ticketpack.Mittelpreis(scheine);
            Pruefe(Math.Abs(mittel - 1.5733f) < 0.001f, $"nach Anteil gewogen: {mittel:0.0000} (soll 1,5733)");
            Pruefe(Ticketpack.Mittelpreis(new List<Fahrschein> { new("Frei", 5f, 0f) }) == 0f, "ohne positiven Anteil 0");
            Pruefe(Ticketpack.Mittelpreis(new List<Fahrschein>()) == 0f, "ohne Scheine 0");

            Console.WriteLine("Tarif");
            Pruefe(Tarif.MittelCent() == 300, $"Mittelpreis der Tariftafel {Tarif.MittelCent()} ct (soll 300)");
            Pruefe(Tarif.CentFuer(10) == 3000, $"zehn Fahrgaeste {Tarif.CentFuer(10)} ct (soll 3000)");
            Pruefe(Tarif.CentFuer(0) == 0 && Tarif.CentFuer(-3) == 0, "ohne Fahrgaeste nichts");
            var liste = Tarif.Liste();
            Pruefe(liste.Count == Tarif.Preise.Length && liste[0] == "Einzelticket Erwachsen: 3.20 €",
                $"die Liste nennt jeden Posten in Euro ({(liste.Count > 0 ? liste[0] : "leer")})");
        }
        finally
        {
            try { Directory.Delete(omsi, true); } catch { }
        }

        Console.WriteLine(schlecht == 0 ? "ALLES BESTANDEN" : schlecht + " FEHLER");
        return schlecht == 0 ? 0 : 1;
    }
}
