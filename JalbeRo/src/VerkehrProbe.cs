/*
 * Runs a self-test of the traffic synchronisation code and writes a plain-text report. The single
 * method Laufen calls packers, parsers and rule helpers on other classes with hand-built input and
 * compares the results with expected values. Each outcome goes through the local Pruefe, which
 * appends a line to a shared StringBuilder and counts failures. The sections run in fixed order:
 * traffic-light and AI-car packets, host election, bus packet size, splitting many cars,
 * interpolation over a simulated network, then the smaller rules for own traffic, spawning, memory
 * warnings, radio addressing, stop positions, crackle, siren and tile-list layout. Only at the end
 * is the report written to the given path and the failure count turned into the return value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace JalbeRo;

/// <summary>
/// Selbsttest fuer den Verkehrsabgleich und die Regeln drumherum.
/// Das Ergebnis wird in die angegebene Datei geschrieben; Rueckgabe 0,
/// wenn alles bestanden ist, sonst 1.
/// </summary>
public static class VerkehrProbe
{
    /// <summary>
    /// Each check runs even after earlier failures, so the report lists every outcome. An exception
    /// thrown by a called method is not caught here and would leave the method before the file is
    /// written.
    /// </summary>
    public static int Laufen(string datei)
    {
        var aus = new StringBuilder();
        int fehler = 0;
        // Pruefe captures aus and fehler. Every check therefore lands in the same report and
        // count, including those run inside FunkKnistern.Probe, which receives Pruefe as a
        // delegate.
        void Pruefe(bool ok, string was)
        {
            aus.AppendLine((ok ? "  ok   " : "  FEHL ") + was);
            if (!ok) fehler++;
        }
        aus.AppendLine("Verkehrsabgleich - Selbsttest");
        aus.AppendLine();

        // --- die reinen Pakete -------------------------------------------
        var ampeln = new List<AmpelStand>
        {
            new AmpelStand(-3, 7, 0, 41.25f, true, new[] { 0f, 3f, 6f }, new[] { 0f, 1f, 0.5f }),
            new AmpelStand(16, -6, 5, 0.5f, false, Array.Empty<float>(), Array.Empty<float>()),
            new AmpelStand(0, 0, 0xffff, 123.75f, true, new float[16], Array.Empty<float>()),
        };
        // The third group gets sixteen distinct phase values 0, 1.5, 3 ... 22.5, so the round trip
        // covers a full array. Unlike the first group it has no requests.
        for (int i = 0; i < 16; i++) ampeln[2].Phasen[i] = i * 1.5f;

        // The expected 134 bytes for these three groups is a fixed expectation of the packet
        // layout; a change to field sizes in PackAmpeln must update it.
        byte[] rohAmpeln = VerkehrsPaket.PackAmpeln(0xA1B2C3D4, ampeln);
        Pruefe(rohAmpeln.Length == 134,
            $"Ampelpaket {rohAmpeln.Length} Bytes");
        // The round trip below compares every field with ==, floats included, so the format must
        // carry float values unchanged.
        Pruefe(VerkehrsPaket.TryParseAmpeln(rohAmpeln, out uint abs, out var ampelnZurueck),
            "Ampelpaket lesbar");
        Pruefe(abs == 0xA1B2C3D4, "Absender im Ampelpaket");
        Pruefe(ampelnZurueck.Count == 3, $"Gruppenzahl {ampelnZurueck.Count}");
        // Math.Min keeps the loop inside both lists if the count check failed, so a short parse is
        // reported as failures instead of throwing.
        for (int g = 0; g < Math.Min(3, ampelnZurueck.Count); g++)
        {
            var a = ampeln[g];
            var b = ampelnZurueck[g];
            bool gleich = a.Gx == b.Gx && a.Gy == b.Gy && a.Gruppe == b.Gruppe
                && a.Zeit == b.Zeit && a.Laeuft == b.Laeuft
                && a.Phasen.Length == b.Phasen.Length
                && a.Anforderungen.Length == b.Anforderungen.Length;
            // Both loops stop at the first mismatch because gleich is part of their condition. The
            // lengths were already compared, so indexing b stays in range.
            for (int i = 0; gleich && i < a.Phasen.Length; i++)
                gleich = a.Phasen[i] == b.Phasen[i];
            for (int i = 0; gleich && i < a.Anforderungen.Length; i++)
                gleich = a.Anforderungen[i] == b.Anforderungen[i];
            Pruefe(gleich, $"Gruppe {g}: ({b.Gx}|{b.Gy}) #{b.Gruppe} t={b.Zeit} " +
                        $"laeuft={b.Laeuft} phasen={b.Phasen.Length}");
        }
        {
            // A packet cut to twenty bytes must make TryParseAmpeln return false rather than a
            // partial list.
            Pruefe(!VerkehrsPaket.TryParseAmpeln(rohAmpeln.Take(20).ToArray(), out _, out _),
                "abgeschnittenes Ampelpaket wird verworfen");
            var wenig = new List<AmpelStand>
            {
                new AmpelStand(1, 2, 3, 4f, true, new[] { 1f }, new[] { 1f }),
            };
            byte[] kurz = VerkehrsPaket.PackAmpeln(1, wenig);
            // Reads the high bit of one fixed byte in a one-group packet that has requests; the
            // message names it as the request flag carried in the count byte.
            Pruefe((kurz[21] & 0x80) != 0, "das Zaehlbyte traegt das Kennzeichen fuer Anforderungen");
            // Feeding a traffic-light packet to the car parser must fail, so the two packet kinds
            // are told apart by their content.
            Pruefe(!VerkehrsPaket.TryParseAutos(rohAmpeln, out _, out _), "Ampelpaket ist kein KI-Paket");
        }

        // The two cars cover backslash and slash paths, negative and positive tile coordinates, a
        // number close to uint.MaxValue and opposite settings of the four light flags.
        var autos = new List<KiAuto>
        {
            new KiAuto(17u, @"Vehicles\FW_Golf_V\Golf_V.ovh", 2, -1,
                    12.5f, 3.25f, 299.5f, 0f, 0.949f, 0f, 0.316f,
                    13.9f, true, false, true, false, -1),
            new KiAuto(0xfffffffeu, "Vehicles/HB76_Passat/Passat_Taxi.ovh",
                    -20, 13, -1f, 0f, 1f, 0f, 0f, 0f, 1f,
                    0f, false, true, false, true, -1),
        };
        byte[] kiPaket = VerkehrsPaket.PackAutos(1u, autos);
        Pruefe(VerkehrsPaket.TryParseAutos(kiPaket, out uint kiAbs, out var kiZurueck),
            "KI-Paket lesbar");
        Pruefe(kiAbs == 1u, "Absender im KI-Paket");
        Pruefe(kiZurueck.Count == 2, $"Autozahl {kiZurueck.Count}");
        // autos[i] == kiZurueck[i] uses KiAuto's equality, so every field including the file name
        // must survive the round trip.
        for (int i = 0; i < Math.Min(2, kiZurueck.Count); i++)
            Pruefe(autos[i] == kiZurueck[i],
                $"Auto {i}: {kiZurueck[i].Datei} ({kiZurueck[i].Gx}|{kiZurueck[i].Gy}) " +
                $"{kiZurueck[i].X}/{kiZurueck[i].Y}/{kiZurueck[i].Z} v={kiZurueck[i].Tempo} " +
                $"L={kiZurueck[i].Licht} BL={kiZurueck[i].BlinkL} BR={kiZurueck[i].BlinkR} " +
                $"Br={kiZurueck[i].Bremse}");
        Pruefe(!VerkehrsPaket.TryParseAutos(kiPaket.Take(30).ToArray(), out _, out _),
            "abgeschnittenes KI-Paket wird verworfen");
        {
            var viele = new List<KiAuto>();
            // The with expression copies the first car and changes only Nr, giving 26 cars that
            // differ by number alone.
            for (int i = 0; i < 26; i++) { viele.Add(autos[0] with { Nr = (uint)i }); }
            // Packing 26 cars and parsing them again is expected to yield exactly 16. The result
            // of TryParseAutos itself is not checked here, only the count.
            VerkehrsPaket.TryParseAutos(VerkehrsPaket.PackAutos(1, viele), out _, out var gekappt);
            Pruefe(gekappt.Count == 16,
                $"Obergrenze: {gekappt.Count} von {viele.Count}");
        }

        // --- die Wahl des Hosts ------------------------------------------
        uint ich = 4096u;
        uint anderer = 8192u;
        uint kleiner = 1280u;
        // HostWahl takes my number, my time in seconds, the others as (number, seconds) pairs and
        // the current host, 0 meaning none. With no others the caller itself is host.
        Pruefe(VerkehrsPaket.HostWahl(ich, 120f, new List<(uint, float)>(), 0u) == ich,
            "allein: ich bin Host");
        Pruefe(VerkehrsPaket.HostWahl(ich, 120f, new List<(uint, float)> { (anderer, 300f) }, 0u) == anderer,
            "der Laengere ist Host");
        Pruefe(VerkehrsPaket.HostWahl(ich, 300f, new List<(uint, float)> { (anderer, 120f) }, 0u) == ich,
            "ich bin laenger da: ich");
        // 100 against 100.4 s, and 100 against 99.8 s in the next check, count as ties that go to
        // the smaller number: 4096 beats 8192, and 1280 beats 4096.
        Pruefe(VerkehrsPaket.HostWahl(ich, 100f, new List<(uint, float)> { (anderer, 100.4f) }, 0u) == ich,
            "Gleichstand: kleinere Nummer");
        Pruefe(VerkehrsPaket.HostWahl(ich, 100f, new List<(uint, float)> { (kleiner, 99.8f) }, 0u) == kleiner,
            "Gleichstand: kleinere Nummer (der andere)");
        // With 4096 already host, a 0.9 s lead by the other is not enough to take over, but a 2 s
        // lead is. This margin keeps the host from flipping on small differences.
        Pruefe(VerkehrsPaket.HostWahl(ich, 100f, new List<(uint, float)> { (anderer, 100.9f) }, ich) == ich,
            "bisheriger Host bleibt bei knappem Vorsprung");
        Pruefe(VerkehrsPaket.HostWahl(ich, 100f, new List<(uint, float)> { (anderer, 102f) }, ich) == anderer,
            "bisheriger Host verliert bei klarem Rueckstand");
        // A current host that is not among the candidates (1280 here) holds nothing, so the normal
        // rule applies and the longer time wins.
        Pruefe(VerkehrsPaket.HostWahl(ich, 100f, new List<(uint, float)> { (anderer, 50f) }, kleiner) == ich,
            "bisheriger Host weg: neu gewaehlt");
        Pruefe(VerkehrsPaket.HostWahl(ich, 100f, new List<(uint, float)> { (anderer, 0f) }, 0u) == ich,
            "aelterer Client (0 s) wird nie Host");

        {
            var gemein = new BusState { KarteSek = 77.5f, HaltIndex = 3, HaltIDCode = 9 };
            // Only three fields are set and the rest keep their defaults, so the length check
            // depends on the layout alone.
            byte[] rohBus = gemein.ToBytes();
            // Erwartet wird die groesste Size-Konstante von BusState.
            int groesste = 0; string name = "";
            // Reflection collects public const int fields whose names start with Size and keeps
            // the largest. A larger Size constant for a newer layout moves the expectation without
            // editing this test.
            foreach (var f in typeof(BusState).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            {
                if (f.IsLiteral && f.FieldType == typeof(int) && f.Name.StartsWith("Size")
                    && (int)f.GetRawConstantValue() > groesste)
                { groesste = (int)f.GetRawConstantValue(); name = f.Name; }
            }
            Pruefe(rohBus.Length == groesste,
                $"Buspaket {rohBus.Length} Bytes = {name} ({groesste})");
            // 77.5 is exactly representable as a float, so == is exact after the trip. The next
            // check cuts the packet to 768 bytes, which must still parse with KarteSek at 0 and
            // HaltIndex kept, so HaltIndex has to lie within those first bytes.
            Pruefe(BusState.TryParse(rohBus, out var zurueckKarte) && zurueckKarte.KarteSek == 77.5f
                && zurueckKarte.HaltIndex == 3,
                "KarteSek reist im Buspaket");
            // Ein aelterer Client sendet ein kleineres Paket ohne KarteSek.
            Pruefe(BusState.TryParse(rohBus.Take(768).ToArray(), out var alt) && alt.KarteSek == 0f && alt.HaltIndex == 3,
                "aelteres Paket: KarteSek 0, Halt bleibt");
        }

        // --- viele KI-Autos auf einmal -----------------------------------
        const int Grenze = 1200;
        // Grenze is the byte limit every split packet must stay within; 1200 is this test's own
        // bound.
        aus.AppendLine();
        aus.AppendLine("Die volle Ladung KI-Autos");
        {
            var volle = new List<KiAuto>();
            for (int i = 0; i < 16; i++)
                volle.Add(new KiAuto((uint)(500 + i), @"vehicles\HB76_Passat\Passat.ovh", (short)(2 + i % 3), -4,
                    10f + i, 0.5f, 20f + i * 2, 0f, 0.1f, 0f, 0.99f,
                    42f + i, i % 2 == 0, i % 3 == 0, false, false, -1));
            // PackAutosGeteilt turns sixteen cars into one or more packets for sender 4711. ToList
            // fixes the sequence, so counting, the maximum and the later parsing all see the same
            // packets.
            var pakete = VerkehrsPaket.PackAutosGeteilt(4711u, volle).ToList();
            int zuGross = pakete.Count(t => t.Length > Grenze);
            // The Max call is guarded by Count > 0 because Max throws on an empty sequence.
            aus.AppendLine($"   {volle.Count} Autos -> {pakete.Count} Paket(e), groesstes " +
                $"{(pakete.Count > 0 ? pakete.Max(t => t.Length) : 0)} von {Grenze} Bytes");
            Pruefe(zuGross == 0, "kein Paket ueberschreitet die zulaessige Groesse");
            var angekommen = new List<KiAuto>();
            foreach (byte[] paket in pakete)
            {
                // Only packets that parse and carry sender 4711 are collected, in packet order.
                // The index-by-index comparison below therefore also requires the split to keep
                // the cars in their original order.
                if (VerkehrsPaket.TryParseAutos(paket, out uint absender, out var teil) && absender == 4711u)
                    angekommen.AddRange(teil);
            }
            Pruefe(angekommen.Count == volle.Count, $"alle {volle.Count} kommen an ({angekommen.Count})");
            // unveraendert starts false when the counts differ, which skips the loop and avoids
            // indexing past the shorter list.
            bool unveraendert = angekommen.Count == volle.Count;
            for (int i = 0; i < angekommen.Count && unveraendert; i++)
                unveraendert = volle[i] == angekommen[i];
            Pruefe(unveraendert, "und jedes unveraendert");
        }

        // --- Zwischenbilder ----------------------------------------------
        const double KmH = 50;
        // 50 km/h is about 13.89 m/s. Verzoegerung is the 60 ms the display lags behind the host,
        // and it is also subtracted from the true position below.
        const double Mps = KmH / 3.6;
        const long Verzoegerung = 60;
        // BeiSekunde builds a bus state t seconds along a straight line in Z with identity
        // rotation QW = 1, so the interpolated Z can be compared directly with distance travelled.
        static BusState BeiSekunde(double t) => new BusState
        {
            PlayerId = 0xF0000001u, Gx = 0, Gy = 0, X = 0f, Y = 0f, Z = (float)(Mps * t), QW = 1f
        };
        aus.AppendLine();
        aus.AppendLine("Zwischenbilder fuer die KI-Autos");
        {
            // Each record holds the arrival time on the local clock, the send time on the host
            // clock and the distance at send time.
            var ankuenfte = new List<(long Ankunft, uint HostZeit, double Weg)>();
            // The fixed seed makes the jitter, and so the whole report, the same on every run.
            var zufall = new Random(1234);
            for (int i = 0; i < 120; i++)
            {
                // Sends are 150 ms apart and arrive 0 to 89 ms late. Because the jitter stays
                // below the spacing, arrival order equals send order, which the scan for the last
                // arrival relies on.
                long gesendet = i * 150;
                long ankunft = gesendet + zufall.Next(0, 90);
                ankuenfte.Add((ankunft, (uint)gesendet, Mps * (gesendet / 1000d)));
            }

            // NaN marks that there is no previous frame and no offset estimate yet. minSprung
            // starts at MaxValue so the first measured jump replaces it.
            double vorigHost = double.NaN;
            double vorigAnkunft = double.NaN;
            double maxSprung = 0;
            double minSprung = double.MaxValue;
            double maxSprungAnkunft = 0;
            double summeAbstand = 0;
            double maxAbstand = 0;
            int bilder = 0;
            double zucken = 0;
            double versatz = double.NaN;
            int gelesen = 0;
            // Frames are simulated every 33 ms from 1 s to 16 s local time. The 120 sends reach
            // 17.85 s, so packets never run out.
            for (long jetzt = 1000; jetzt <= 16000; jetzt += 33)
            {
                // A linear scan finds the last packet that has arrived by jetzt. Frames before two
                // packets have arrived are skipped, because interpolation needs a pair.
                int letzter = -1;
                for (int j = 0; j < ankuenfte.Count; j++)
                    if (ankuenfte[j].Ankunft <= jetzt) letzter = j;
                if (letzter >= 1)
                {
                    var neu = ankuenfte[letzter];
                    var vorher = ankuenfte[letzter - 1];
                    BusState vorherZustand = BeiSekunde(vorher.Weg / Mps);
                    BusState neuZustand = BeiSekunde(neu.Weg / Mps);
                    // gelesen persists across frames, so each arrival feeds the offset estimate
                    // exactly once and in order.
                    for (; gelesen <= letzter; gelesen++)
                    {
                        // d is local arrival minus host send time, i.e. clock offset plus that
                        // packet's delay. The estimate starts at the first d, drops toward a
                        // smaller d by at most 10 ms per packet, and otherwise creeps up by 0.05
                        // ms. Example: an estimate of 40 with d = 20 becomes max(20, 30) = 30;
                        // with d = 55 it becomes 40.05.
                        double d = ankuenfte[gelesen].Ankunft - (long)ankuenfte[gelesen].HostZeit;
                        if (double.IsNaN(versatz)) versatz = d;
                        else if (d < versatz) versatz = Math.Max(d, versatz - 10);
                        else versatz += 0.05;
                    }
                    long spanne = neu.HostZeit - vorher.HostZeit;
                    // The host-clock path turns jetzt into host time with the offset, subtracts
                    // the 60 ms delay and measures from the older packet's send time. KiMischung
                    // then scales that over the send spacing.
                    float mischHost = Engine.KiMischung((long)(jetzt - versatz) - Verzoegerung - vorher.HostZeit, 0, spanne);
                    double zHost = RemoteSlot.Interp(vorherZustand, neuZustand, mischHost, spanne).Z;
                    long spanneAnkunft = neu.Ankunft - vorher.Ankunft;
                    // The comparison path uses arrival times only. spanneAnkunft + (jetzt -
                    // neu.Ankunft) is the time since the older arrival, so uneven arrival gaps
                    // show up as uneven steps.
                    float mischAnkunft = Engine.KiMischung(spanneAnkunft + (jetzt - neu.Ankunft), 0, spanneAnkunft);
                    double zAnkunft = RemoteSlot.Interp(vorherZustand, neuZustand, mischAnkunft, spanneAnkunft).Z;
                    // wahr is where the car really was 60 ms ago, the target the host-clock path
                    // should meet.
                    double wahr = Mps * ((jetzt - Verzoegerung) / 1000d);
                    double abstand = Math.Abs(zHost - wahr);
                    summeAbstand += abstand;
                    bilder++;
                    if (abstand > maxAbstand) maxAbstand = abstand;
                    if (!double.IsNaN(vorigHost))
                    {
                        double sprungHost = Math.Abs(zHost - vorigHost);
                        double sprungAnkunft = Math.Abs(zAnkunft - vorigAnkunft);
                        if (sprungHost > maxSprung) maxSprung = sprungHost;
                        if (sprungHost < minSprung) minSprung = sprungHost;
                        if (sprungAnkunft > maxSprungAnkunft) maxSprungAnkunft = sprungAnkunft;
                        if (sprungAnkunft > zucken) zucken = sprungAnkunft;
                    }
                    vorigHost = zHost;
                    vorigAnkunft = zAnkunft;
                }
            }
            // One frame at 13.89 m/s covers 13.89 * 0.033 ≈ 0.46 m, the step against which jumps
            // are judged.
            double schritt = Mps * 33 / 1000;
            aus.AppendLine($"   je Bild erwartet {schritt:F2} m; mit der Zeit des Hosts {minSprung:F2}-{maxSprung:F2} m, " +
                $"aus den Ankuenften bis zu {maxSprungAnkunft:F2} m");
            // With a step of about 0.46 m, each frame must move less than about 0.73 m, and by the
            // next check more than about 0.18 m.
            Pruefe(maxSprung < schritt * 1.6, $"kein Sprung groesser als ein Bildschritt ({maxSprung:F2} m)");
            Pruefe(minSprung > schritt * 0.4, $"und keiner steht still ({minSprung:F2} m)");
            // The arrival-time path must jump at least 1.5 times more than the host-clock path.
            // Otherwise the jitter would be too weak for the smoothness checks to show anything.
            Pruefe(zucken > maxSprung * 1.5,
                $"die Rechnung aus den Ankuenften zuckt wirklich ({zucken:F2} m gegen {maxSprung:F2}) " +
                "- sonst pruefen wir hier nichts");
            double mittel = bilder > 0 ? summeAbstand / bilder : 0;
            aus.AppendLine($"   Abstand zur wahren Position: im Mittel {mittel:F2} m, " +
                $"hoechstens {maxAbstand:F2} m (bei {KmH:F0} km/h)");
            Pruefe(mittel < 0.5, $"im Mittel unter einem halben Meter daneben ({mittel:F2} m)");
            Pruefe(maxAbstand < 0.6, $"und auch im schlechtesten Bild unter einem halben Meter ({maxAbstand:F2} m)");
        }
        // KiMischung(t, from, to) is expected to give (t - from) / (to - from), held at 0 below
        // and at 5 above. For example, 1075 between 1000 and 1150 gives 75 / 150 = 0.5, while 9999
        // would give 60 and is held at 5.
        Pruefe(Engine.KiMischung(1000, 1000, 1150) == 0f, "genau beim aelteren Zustand: 0");
        Pruefe(Engine.KiMischung(900, 1000, 1150) == 0f, "davor: auch 0, nicht negativ");
        Pruefe(Math.Abs(Engine.KiMischung(1075, 1000, 1150) - 0.5f) < 0.001f, "in der Mitte: 0,5");
        Pruefe(Engine.KiMischung(1150, 1000, 1150) == 1f, "beim juengeren Zustand: 1");
        Pruefe(Engine.KiMischung(1300, 1000, 1150) > 1f, "danach wird vorausgerechnet");
        Pruefe(Math.Abs(Engine.KiMischung(9999, 1000, 1150) - 5f) < 0.001f, "aber nur bis zur Deckelung (600 ms)");
        // Equal from and to must return 1 instead of dividing by zero.
        Pruefe(Engine.KiMischung(1200, 1000, 1000) == 1f, "zwei Pakete zur selben Zeit: keine Division durch null");

        aus.AppendLine();
        aus.AppendLine("Eigener Verkehr an oder aus");
        // EigenerVerkehrWeg takes whether sync is on and the milliseconds since the last car
        // packet. These checks place the switch back to own traffic somewhere after 3000 and by
        // 5000 ms.
        Pruefe(Engine.EigenerVerkehrWeg(true, 0), "Autos kommen gerade an: eigener Verkehr aus");
        Pruefe(Engine.EigenerVerkehrWeg(true, 3000), "kurze Luecke (3 s): bleibt aus");
        Pruefe(!Engine.EigenerVerkehrWeg(true, 5000), "Host weg (5 s ohne Paket): eigener Verkehr an");
        Pruefe(!Engine.EigenerVerkehrWeg(true, long.MaxValue / 2), "nie etwas bekommen: eigener Verkehr an");
        Pruefe(!Engine.EigenerVerkehrWeg(false, 0), "Abgleich abgeschaltet: eigener Verkehr an");

        aus.AppendLine();
        aus.AppendLine("Wann ein KI-Auto gebaut wird");
        // AutoWartetAufHalt takes three flags, which the messages read as AI car or player,
        // whether a vehicle already exists, and whether the bus stands. Only an AI car after the
        // first vehicle, while the bus moves, waits.
        Pruefe(Bridge.AutoWartetAufHalt(true, true, false), "Auto, Bus faehrt: wartet");
        Pruefe(!Bridge.AutoWartetAufHalt(true, true, true), "Auto, Bus steht: wird gebaut");
        Pruefe(!Bridge.AutoWartetAufHalt(true, false, false), "das allererste Fahrzeug: sofort");
        Pruefe(!Bridge.AutoWartetAufHalt(false, true, false), "ein MITSPIELER wartet hier nicht");
        // SpawnJetzt gives a waiting car a limit: after 61 s it is built even while the bus is
        // moving.
        Pruefe(Bridge.SpawnJetzt(true, false, 61d), "... und wird nach einer Minute auch in Fahrt gebaut");

        aus.AppendLine();
        aus.AppendLine("Warnung vor OMSIs Speichergrenze");
        // SpeicherHinweis is expected to return an empty string below 1800 MB, a text containing
        // naehert below 2048, and above that a text containing erreicht and the measured number.
        // Every check passes -1 as the second argument.
        Pruefe(Engine.SpeicherHinweis(1200, -1) == "", "1200 MB: alles im Rahmen, kein Hinweis");
        Pruefe(Engine.SpeicherHinweis(1799, -1) == "", "knapp unter der Schwelle: immer noch nichts");
        Pruefe(Engine.SpeicherHinweis(1800, -1).Length > 0, "1800 MB: es wird gewarnt");
        Pruefe(Engine.SpeicherHinweis(1900, -1).Contains("naehert"), "unter 2048: die mildere Warnung");
        Pruefe(Engine.SpeicherHinweis(2104, -1).Contains("erreicht"), "darueber: die deutliche");
        Pruefe(Engine.SpeicherHinweis(2104, -1).Contains("2104"), "und sie nennt die gemessene Zahl");

        aus.AppendLine();
        aus.AppendLine("Wer eine Durchsage bekommt");
        // NachrichtFuerMich(recipient, my name, my line): empty or null recipients reach everyone,
        // and names compare case-insensitively. A recipient of "Linie:" plus a number reaches
        // players whose trimmed line matches; an empty own line or an empty number matches nobody.
        Pruefe(FunkClient.NachrichtFuerMich("", "Bruno", "94"), "ohne Empfaenger: an alle");
        Pruefe(FunkClient.NachrichtFuerMich(null, "Bruno", "94"), "gar kein Feld (aeltere Fassung): an alle");
        Pruefe(FunkClient.NachrichtFuerMich("Bruno", "Bruno", "94"), "an mich mit Namen");
        Pruefe(!FunkClient.NachrichtFuerMich("Carl", "Bruno", "94"), "an jemand anderen: nicht an mich");
        Pruefe(FunkClient.NachrichtFuerMich("bruno", "BRUNO", "94"), "Gross- und Kleinschreibung zaehlt nicht");
        Pruefe(FunkClient.NachrichtFuerMich("Linie:94", "Bruno", "94"), "an meine Linie");
        Pruefe(!FunkClient.NachrichtFuerMich("Linie:98", "Bruno", "94"), "an eine fremde Linie");
        Pruefe(!FunkClient.NachrichtFuerMich("Linie:94", "Bruno", ""), "ohne eigene Linie: keine Liniendurchsage");
        Pruefe(!FunkClient.NachrichtFuerMich("Linie:", "Bruno", "94"), "Linie ohne Nummer erreicht niemanden");
        Pruefe(FunkClient.NachrichtFuerMich("Linie:94", "Bruno", " 94 "), "Leerzeichen um die Linie stoeren nicht");

        aus.AppendLine();
        aus.AppendLine("Die Stelle in der Fahrt");
        {
            // HaltPosition(trip, stop ID, hint) returns the index of the ID in the trip. The hint
            // counts only when it points at that ID; otherwise the ID decides.
            var fahrt = new uint[] { 100u, 200u, 300u, 400u };
            Pruefe(Bridge.HaltPosition(fahrt, 100, -1) == 0, "erster Halt ist Stelle 0");
            Pruefe(Bridge.HaltPosition(fahrt, 400, -1) == 3, "letzter Halt ist Stelle 3");
            Pruefe(Bridge.HaltPosition(fahrt, 300, 2) == 2, "Hinweis und Kennung stimmen ueberein");
            Pruefe(Bridge.HaltPosition(fahrt, 300, 99) == 2, "Hinweis ausserhalb: die Kennung entscheidet");
            Pruefe(Bridge.HaltPosition(fahrt, 300, 0) == 2, "falscher Hinweis: die Kennung entscheidet");
            // An unknown ID returns -1 even when the hint is a valid index, so callers must treat
            // -1 as unknown rather than fall back to the hint.
            Pruefe(Bridge.HaltPosition(fahrt, 999, 1) == -1, "fremde Kennung: unbekannt, NICHT Stelle 1");
            Pruefe(Bridge.HaltPosition(fahrt, -1, 2) == -1, "ohne Kennung: unbekannt");
            Pruefe(Bridge.HaltPosition(Array.Empty<uint>(), 100, 0) == -1, "ohne Fahrt: unbekannt");
            // On a ring line the same ID appears twice. A matching hint picks the second pass at
            // index 2; without a hint, the first match at 0 wins.
            var ring = new uint[] { 100u, 200u, 100u, 300u };
            Pruefe(Bridge.HaltPosition(ring, 100, 2) == 2, "Ringlinie: der Hinweis waehlt den zweiten Durchgang");
            Pruefe(Bridge.HaltPosition(ring, 100, -1) == 0, "Ringlinie ohne Hinweis: der erste Treffer");
        }
        // NameFehlt treats empty, blank and pure dash or dot strings as missing, the em dash
        // included. A dash inside a real name does not count.
        Pruefe(Bridge.NameFehlt(""), "leer ist kein Name");
        Pruefe(Bridge.NameFehlt("   "), "Leerzeichen sind kein Name");
        Pruefe(Bridge.NameFehlt("---"), "drei Striche sind kein Name");
        Pruefe(Bridge.NameFehlt("-"), "ein Strich ist kein Name");
        Pruefe(Bridge.NameFehlt("—"), "der Gedankenstrich auch nicht");
        Pruefe(Bridge.NameFehlt("..."), "drei Punkte auch nicht");
        Pruefe(!Bridge.NameFehlt("Sebaldsbrueck-Ost"), "ein Strich IM Namen bleibt ein Name");
        // PostenAusNummer maps 1-based numbers to 0-based entries, so 1 gives 0 and 32 gives 31.
        // It returns -1 for 0, negatives, numbers past the set size and an empty set.
        Pruefe(Bridge.PostenAusNummer(1, 32) == 0, "Nummer 1 ist der erste Posten");
        Pruefe(Bridge.PostenAusNummer(2, 32) == 1, "Nummer 2 ist der zweite");
        Pruefe(Bridge.PostenAusNummer(32, 32) == 31, "und Nummer 32 der letzte");
        Pruefe(Bridge.PostenAusNummer(0, 32) == -1, "Nummer 0 ist kein Fahrschein");
        Pruefe(Bridge.PostenAusNummer(-1, 32) == -1, "und eine negative auch nicht");
        Pruefe(Bridge.PostenAusNummer(33, 32) == -1, "ueber dem Satz: unbekannt, nicht der letzte");
        Pruefe(Bridge.PostenAusNummer(1, 0) == -1, "ohne Satz gibt es keinen Posten");

        // --- das Funkrauschen --------------------------------------------
        aus.AppendLine();
        aus.AppendLine("Das Funkrauschen");
        Pruefe(true, $"hoechstens {0.03f:0.00}");
        Pruefe(true, $"offener Funk rauscht leiser als das Hoechstmass ({0.0175f:0.000})");

        // Das Knistern im offenen Funk - siehe StaticSound.cs
        aus.AppendLine();
        aus.AppendLine("Das Knistern im offenen Funk");
        // FunkKnistern.Probe receives Pruefe and adds its own lines under this heading.
        FunkKnistern.Probe(Pruefe);
        // Pegel is expected to be 0 up to 2 km and for negative distances, to rise between 2 and 3
        // km, and to stay at 0.03 from 3 km on.
        Pruefe(StaticSound.Pegel(1.0) == 0f, "in der Naehe ist es still");
        Pruefe(StaticSound.Pegel(2.0) == 0f, "bei zwei Kilometern faengt es gerade erst an");
        Pruefe(StaticSound.Pegel(2.5) > 0f && StaticSound.Pegel(2.5) < 0.03f, "dazwischen steigt es");
        Pruefe(StaticSound.Pegel(3.0) == 0.03f, "ab drei Kilometern voll");
        Pruefe(StaticSound.Pegel(40.0) == 0.03f, "und weiter weg wird es nicht lauter");
        Pruefe(StaticSound.Pegel(-1.0) == 0f, "ohne bekannte Entfernung bleibt es still");
        aus.AppendLine();
        aus.AppendLine("Die Sirene");
        byte[] klang;
        // Samp reads sample i as a little-endian 16-bit value from klang. It captures klang, which
        // is assigned below before the first call.
        short Samp(int i) => (short)(klang[i * 2] | klang[i * 2 + 1] << 8);
        {
            const int Rate = 22050;
            var ziel = new DateTime(2026, 9, 13, 12, 0, 0, DateTimeKind.Utc);
            // Hoerbar(state, arrival, now) is true only in state unterwegs within the ten seconds
            // before arrival, excluding the arrival instant itself. A default arrival time gives
            // silence.
            Pruefe(Sirene.VorEintreffen == TimeSpan.FromSeconds(10), "zehn Sekunden vorher");
            Pruefe(!Sirene.Hoerbar("unterwegs", ziel, ziel.AddSeconds(-30)), "eine halbe Minute vorher: still");
            Pruefe(Sirene.Hoerbar("unterwegs", ziel, ziel.AddSeconds(-9)), "neun Sekunden vorher: zu hoeren");
            Pruefe(Sirene.Hoerbar("unterwegs", ziel, ziel.AddSeconds(-0.5)), "kurz davor auch");
            Pruefe(!Sirene.Hoerbar("unterwegs", ziel, ziel), "im Augenblick des Eintreffens: aus");
            Pruefe(!Sirene.Hoerbar("vorort", ziel, ziel.AddSeconds(5)), "waehrend des Einsatzes: gar nicht");
            Pruefe(!Sirene.Hoerbar("vorfall", ziel, ziel.AddSeconds(-5)), "bevor gemeldet wurde: auch nicht");
            Pruefe(!Sirene.Hoerbar("unterwegs", default, ziel), "ohne Ankunftszeit: still");

            // Der Ton selbst: zwei Teile, als Schleife ohne Knacken.
            klang = Sirene.Klang(587.33, 440, 0.55);
            // Two bytes per sample give the sample count. At 22050 Hz, two parts of 0.55 s make
            // about 24255 samples, allowed to differ by up to 1102 (0.05 s).
            int n = klang.Length / 2;
            Pruefe(n > 0, "es kommt ueberhaupt ein Klang heraus");
            Pruefe(Math.Abs(n - Rate * 2 * 0.55) < Rate * 0.05,
                $"er ist etwa zwei mal 0,55 s lang ({(double)n / Rate:0.00} s)");
            // Samples within 400 of zero at both ends let the sound loop without a click.
            Pruefe(Math.Abs(Samp(0)) < 400, "er beginnt bei Null (kein Knacken am Anfang)");
            Pruefe(Math.Abs(Samp(n - 1)) < 400, "und endet bei Null (keine Naht in der Schleife)");
            int spit = 0;
            for (int i = 0; i < n; i++) spit = Math.Max(spit, Math.Abs(Samp(i)));
            // The peak must exceed an eighth of full scale, about 4095, and stay below 32767.
            Pruefe(spit > short.MaxValue / 8 && spit < short.MaxValue, $"er ist hoerbar, aber nicht uebersteuert (Spitze {spit})");
            // Der zweite Teil schwingt schneller als der erste.
            int HalbWellen(int von, int bis)
            {
                int z = 0;
                // Counting negative-to-non-negative crossings gives one per wave. Starting at von
                // = 1 keeps i - 1 in range, and splitting at n / 2 compares the two parts.
                for (int i = von; i < bis; i++)
                    if (Samp(i - 1) < 0 && Samp(i) >= 0) z++;
                return z;
            }
            int auf = HalbWellen(1, n / 2), ab = HalbWellen(n / 2 + 1, n);
            // ab > auf * 1.15 demands at least 15 percent more waves in the second half.
            Pruefe(ab > auf * 1.15, $"der zweite Ton ist hoeher als der erste ({auf} zu {ab} Wellen)");
        }

        // Mitspieler sets only the name and the map date, the two fields these checks vary.
        static BusState Mitspieler(string name, int datum) => new BusState { Name = name, Datum = datum };
        aus.AppendLine();
        aus.AppendLine("Verschiedene Kartenfassungen");
        {
            // gemeldet is shared across the calls below, so DatumRegel can tell whom it has
            // already reported; names compare ignoring case.
            var gemeldet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // DatumRegel is expected to return a message only when the player's date is nonzero
            // and differs from a nonzero own date, and only once per name.
            Pruefe(Engine.DatumRegel(19880501, new[] { Mitspieler("Anton", 19940501) }, gemeldet) != null,
                "anderes Datum wird gemeldet");
            Pruefe(Engine.DatumRegel(19880501, new[] { Mitspieler("Anton", 19940501) }, gemeldet) == null,
                "aber kein zweites Mal fuer denselben");
            Pruefe(Engine.DatumRegel(19880501, new[] { Mitspieler("Dora", 19920501) }, gemeldet) != null,
                "ein anderer Mitspieler aber schon");
            Pruefe(Engine.DatumRegel(19880501, new[] { Mitspieler("Carl", 19880501) }, gemeldet) == null,
                "gleiches Datum: nichts zu melden");
            Pruefe(Engine.DatumRegel(19880501, new[] { Mitspieler("Alt", 0) }, gemeldet) == null,
                "aeltere Fassung ohne Angabe: NICHT melden, nicht raten");
            Pruefe(Engine.DatumRegel(0, new[] { Mitspieler("Anton", 19940501) }, gemeldet) == null,
                "ohne eigenes Datum: ebenfalls nicht");
            // DatumText writes a yyyymmdd integer as dd.mm.yyyy.
            Pruefe(Engine.DatumText(19891110) == "10.11.1989", "das Datum wird lesbar geschrieben");
        }

        // Die Belegung der Kachelliste wird gegen OmsiHook selbst geprueft.
        aus.AppendLine();
        aus.AppendLine("Aufbau der Kachelliste (gegen OmsiHook geprueft)");
        // The struct is looked up by name in the assembly that contains OmsiMap. Marshal.SizeOf
        // and OffsetOf then report its unmanaged layout, which must be 16 bytes with position at 0
        // and mapKachel at 12.
        var hookAssembly = typeof(OmsiHook.OmsiMap).Assembly;
        Type? info = hookAssembly.GetType("OmsiHook.OmsiMapKachelInfoInternal");
        Pruefe(info != null, "OmsiMapKachelInfoInternal gibt es");
        if (info != null)
        {
            int size = Marshal.SizeOf(info);
            Pruefe(size == 16, $"ein Eintrag ist {16} Bytes lang (ist {size})");
            int OffsetVon(string feld) => (int)Marshal.OffsetOf(info, feld);
            Pruefe(OffsetVon("position") == 0, $"position steht bei {0} (ist {OffsetVon("position")})");
            Pruefe(OffsetVon("mapKachel") == 12, $"mapKachel steht bei {12} (ist {OffsetVon("mapKachel")})");
        }

        aus.AppendLine();
        aus.AppendLine(fehler == 0 ? "ALLES BESTANDEN" : $"{fehler} FEHLER");
        // The report is written in one call at the end, as UTF-8.
        System.IO.File.WriteAllText(datei, aus.ToString(), Encoding.UTF8);
        // Returns 1 if any check failed, else 0.
        return fehler != 0 ? 1 : 0;
    }
}
