namespace JalbeRo;

/// <summary>
/// Selbsttest des Kurses, den ein Fahrer den anderen zeigt: der Kurs aus OMSIs Umlaeufen geht
/// vor dem Umlaufnamen (<see cref="Bridge.UmlaufFuersPaket"/>), und was im Paket ankommt
/// (<see cref="BusState.Kurs"/>, hoechstens <see cref="BusState.KursBytes"/> - 1 Bytes).
/// Gibt 0 zurueck, wenn alle Faelle stimmen.
/// </summary>
public static class KursProbe
{
    public static int Laufen()
    {
        Console.WriteLine("Kurs - Selbsttest");
        int schlecht = 0;
        void Fall(string was, string ist, string soll)
        {
            bool ok = ist == soll;
            if (!ok) schlecht++;
            Console.WriteLine($"  {(ok ? "ok    " : "FEHLER")}  {was}: \"{ist}\" (soll \"{soll}\")");
        }

        Fall("der Kurs geht vor", Bridge.UmlaufFuersPaket(" 12/3 ", "Umlauf 4"), "12/3");
        Fall("ohne Kurs der Umlaufname", Bridge.UmlaufFuersPaket("  ", " Umlauf 4 "), "Umlauf 4");
        Fall("ohne beides leer", Bridge.UmlaufFuersPaket(null!, null!), "");

        string Ankunft(string kurs)
        {
            var s = new BusState { Kurs = kurs };
            return BusState.TryParse(s.ToBytes(), out var zurueck) ? zurueck.Kurs : "(nicht lesbar)";
        }
        Fall("im Paket unveraendert", Ankunft("12/3"), "12/3");
        // The field keeps its last byte zero, so a longer name arrives cut to 23 bytes.
        Fall("ein zu langer Kurs wird gekuerzt", Ankunft("Kurs 1234567890123456789012"), "Kurs 123456789012345678");
        Fall("leer bleibt leer", Ankunft(""), "");

        Console.WriteLine(schlecht == 0 ? "Bestanden." : $"DURCHGEFALLEN: {schlecht} Faelle.");
        return schlecht == 0 ? 0 : 1;
    }
}
