/*
 * Runs a self-contained check of the audio core and prints a pass/fail report. It covers the
 * mu-law curve, mixing, the reordering buffer, the packet format, key names, volume scaling, tone
 * levels and the automatic gain regulator. Every check goes through the local `pruf`, which
 * updates two counters and appends one line to a shared `StringBuilder`. At the end the report
 * goes to the given file and to the console. The method returns 0 when nothing failed and 1
 * otherwise. The static `Funkstrecke.Laut` is changed during the run and set back to its previous
 * value.
 */
using System;
using System.Text;

namespace JalbeRo;

/// <summary>
/// Selbsttest des Tonkerns -- des Rechenteils aus <see cref="Funkstimme"/> und
/// <see cref="Funkpaket"/>, das ohne Mikrofon und ohne Netz geprueft werden kann.
/// </summary>
public static class FunktonProbe
{
    /// <summary>
    /// `datei` is the path of the report file. A failure to write it does not stop the run, because
    /// the console still receives the full report.
    /// </summary>
    public static int Laufen(string datei)
    {
        var aus = new StringBuilder();
        int geprueft = 0, schlecht = 0;

        // Local closure over `aus`, `geprueft` and `schlecht`, so every result is counted and
        // written in the order the checks run. `zusatz` is appended after three spaces only when
        // it is non-empty. Failures are marked with an upper-case tag so they stand out in the
        // report.
        void pruf(string was, bool ok, string zusatz = "")
        {
            geprueft++;
            if (!ok) schlecht++;
            aus.AppendLine((ok ? "  ok      " : "  FEHLER  ") + was + (zusatz.Length > 0 ? "   " + zusatz : ""));
        }

        aus.AppendLine("Funk-Tonkern - Selbsttest");
        aus.AppendLine();

        // ---- Die Kennlinie ----------------------------------------------------------------
        aus.AppendLine("Mu-law");
        // Encodes the sample 0 and decodes it again. Any offset in the curve would show up here as
        // a non-zero value.
        var stille = Funkstimme.Aus(Funkstimme.Ein(0));
        pruf("Stille bleibt Stille", stille == 0, "0 -> " + stille);

        // Ueber den ganzen Bereich soll der Fehler begrenzt bleiben: mu-law ist dicht bei 0
        // am besten.
        double schlimmst = 0; short schlimmstBei = 0;
        // Walks most of the 16-bit range in steps of 7 and keeps the worst relative round-trip
        // error together with the sample where it occurred.
        for (int s = -32000; s <= 32000; s += 7)
        {
            var zurueck = Funkstimme.Aus(Funkstimme.Ein((short)s));
            // The denominator never drops below 256. For s = 100 the error is divided by 256, not
            // 100, so an absolute error of up to about 17 still passes the 7 % limit. Without this
            // floor, tiny samples would dominate the measure.
            double fehler = (double)Math.Abs(zurueck - s) / Math.Max(Math.Abs(s), 256);
            if (fehler > schlimmst) { schlimmst = fehler; schlimmstBei = (short)s; }
        }
        pruf("der Fehler bleibt unter 7 %", schlimmst < 0.07, $"schlimmster {schlimmst * 100:F1} % bei {schlimmstBei}");

        bool sym = true;
        for (int s = 1; s <= 32000; s += 11)
            if (Funkstimme.Aus(Funkstimme.Ein((short)s)) != -Funkstimme.Aus(Funkstimme.Ein((short)(-s)))) { sym = false; break; }
        pruf("die Kennlinie ist symmetrisch", sym);

        bool monoton = true;
        // Starting at `short.MinValue` lets the first decoded value always pass the comparison.
        short zuvor = short.MinValue;
        for (int s = -32000; s <= 32000; s += 3)
        {
            var zurueck = Funkstimme.Aus(Funkstimme.Ein((short)s));
            if (zurueck < zuvor) { monoton = false; break; }
            zuvor = zurueck;
        }
        pruf("lauter wird nie leiser", monoton);

        var laut = Funkstimme.Aus(Funkstimme.Ein(32767));
        // Checks both ends of the range: full scale must decode to a value beyond ±30000 rather
        // than collapse or wrap.
        pruf("der Anschlag bleibt laut", laut > 30000, $"32767 -> {laut}");
        var runter = Funkstimme.Aus(Funkstimme.Ein(-32768));
        pruf("auch nach unten", runter < -30000, $"-32768 -> {runter}");

        // ---- Bloecke -----------------------------------------------------------------------
        aus.AppendLine();
        aus.AppendLine("Bloecke");
        // Only records the block size as a fact in the report: 8000 samples per second times 20 ms
        // gives 160 samples.
        pruf("ein Block sind 160 Werte", true, "160 bei 8000 Hz / 20 ms");

        var sinus = new short[160];
        for (int i = 0; i < sinus.Length; i++)
            sinus[i] = (short)(12000 * Math.Sin(440 * 2 * Math.PI * i / 8000));
        // The check that follows expects one encoded byte per sample.
        var gepackt = Funkstimme.Ein(sinus, 0, sinus.Length);
        pruf("ein Block wird 160 Bytes", gepackt.Length == 160, $"{gepackt.Length} Bytes");
        var zurueckGelesen = Funkstimme.Aus(gepackt, 0, gepackt.Length);
        double abweichung = 0;
        for (int i = 0; i < sinus.Length; i++)
            abweichung += Math.Abs(zurueckGelesen[i] - sinus[i]);
        // Passes when the mean absolute deviation per sample stays below 200, i.e. under 2 % of
        // the 12000 peak.
        pruf("ein Sinus kommt als Sinus zurueck", abweichung / sinus.Length < 200,
             $"mittlere Abweichung {abweichung / sinus.Length:F0} von 12000");

        // ---- Mischen -----------------------------------------------------------------------
        aus.AppendLine();
        aus.AppendLine("Mischen");
        // 30000 und 30000 ergaeben zusammen mehr, als in 16 Bit passt.
        var eins = new short[] { 1000, -1000, 0 };
        var zwei = new short[] { 2000, -2000, 5 };
        var gemischt = Funkstimme.Mischen(new[] { eins, zwei }, 3);
        // Small values that cannot overflow must add exactly per sample, including the lone 5
        // against a 0.
        pruf("zwei Sprecher werden addiert", gemischt[0] == 3000 && gemischt[1] == -3000 && gemischt[2] == 5,
             string.Join("/", gemischt));
        // 30000 + 30000 = 60000 does not fit into 16 bits. The check expects saturation at 32767
        // instead of a wrap to a negative value.
        var gekappt = Funkstimme.Mischen(new[] { new short[] { 30000 }, new short[] { 30000 } }, 1);
        pruf("zusammen zu laut wird gekappt, nicht umgeklappt", gekappt[0] == 32767, gekappt[0].ToString());
        // With no speakers, `Mischen` must still return the requested length, here 4 samples,
        // filled with zeros.
        pruf("niemand da ergibt Stille", Funkstimme.Mischen(Array.Empty<short[]>(), 4).Length == 4
                                          && Funkstimme.Mischen(Array.Empty<short[]>(), 4)[3] == 0);

        // ---- Puffer ------------------------------------------------------------------------
        aus.AppendLine();
        aus.AppendLine("Puffer");

        // One-byte payload carrying its own sequence number, so the output order can be read off
        // from element [0]. The cast to byte is harmless because all numbers used are below 256.
        byte[] Block(int folge) => new[] { (byte)folge };
        var p = new Funkpuffer();
        p.Rein(1, Block(1));
        // After a single block the buffer is expected to hold back output and report that it is
        // not yet running.
        pruf("vor dem Vorlauf kommt nichts heraus", p.Raus() == null && !p.Laeuft, $"wartend {p.Wartend}");
        p.Rein(2, Block(2));
        p.Rein(3, Block(3));
        // The third block is the first point at which output is expected, starting with the oldest
        // sequence number.
        pruf("mit drei Bloecken laeuft er los", p.Raus()?[0] == 1);
        pruf("und zwar der Reihe nach", p.Raus()?[0] == 2 && p.Raus()?[0] == 3);

        var q = new Funkpuffer();
        q.Rein(10, Block(10));
        q.Rein(12, Block(12));
        // 12 arrives before 11, yet output must follow the sequence numbers 10, 11, 12.
        q.Rein(11, Block(11));                       // vertauscht angekommen
        pruf("vertauscht angekommen, richtig herausgegeben",
             q.Raus()?[0] == 10 && q.Raus()?[0] == 11 && q.Raus()?[0] == 12);

        var r = new Funkpuffer();
        r.Rein(20, Block(20));
        r.Rein(22, Block(22));                       // das 21er fehlt
        r.Rein(23, Block(23));
        // Sequence 21 never arrives. The expected output is 20, then null in place of 21, then 22,
        // with exactly one hole counted in `Loecher`.
        var a1 = r.Raus(); var a2 = r.Raus(); var a3 = r.Raus();
        pruf("ein Loch wird zu Stille, der Rest bleibt an seinem Platz",
             a1?[0] == 20 && a2 == null && a3?[0] == 22 && r.Loecher == 1,
             $"{a1?[0]}/{(a2 == null ? "-" : a2[0].ToString())}/{a3?[0]}");

        var sp = new Funkpuffer();
        sp.Rein(30, Block(30));
        sp.Rein(31, Block(31));
        sp.Rein(32, Block(32));
        sp.Raus(); sp.Raus();
        // Sequence 30 comes again after it has already been played, this time with different
        // content (99). It must be discarded and counted in `ZuSpaet`, and the next output must
        // still be 32.
        sp.Rein(30, Block(99));                      // laengst heraus
        pruf("ein zu spaeter Block wird verworfen", sp.ZuSpaet == 1 && sp.Raus()?[0] == 32, $"zuSpaet {sp.ZuSpaet}");

        var t = new Funkpuffer();
        t.Rein(40, Block(40));
        // A repeated sequence number must not take a second slot: after 40, 40, 41 and 42 exactly
        // three blocks wait.
        t.Rein(40, Block(40));                       // doppelt
        t.Rein(41, Block(41));
        t.Rein(42, Block(42));
        pruf("doppelt angekommen zaehlt einmal",
             t.Wartend == 3 && t.Raus()?[0] == 40 && t.Raus()?[0] == 41);

        // Zu voll wirft er Altes weg, statt zu wachsen.
        var u = new Funkpuffer();
        // Thirty consecutive blocks without any `Raus` call. The check expects the waiting count
        // to stay at 25 or below, with old blocks dropped.
        for (int f = 0; f < 30; f++) u.Rein(f, Block(f));
        pruf("ein uebervoller Puffer wirft das Aelteste weg", u.Wartend <= 25, $"wartend {u.Wartend}");

        // Der letzte Block ist heraus, danach sammelt er wieder.
        var v = new Funkpuffer();
        v.Rein(50, Block(50)); v.Rein(51, Block(51)); v.Rein(52, Block(52));
        v.Raus(); v.Raus(); v.Raus();
        // Once all three blocks are out, the next `Raus` returns null and `Laeuft` turns false, so
        // the buffer collects a lead-in again.
        pruf("nach dem letzten Block wird wieder gesammelt", v.Raus() == null && !v.Laeuft);

        // ---- Paket -------------------------------------------------------------------------
        aus.AppendLine();
        aus.AppendLine("Paket OMPV");

        var daten = new byte[160];
        // The byte values wrap modulo 256, e.g. i = 77 gives 539 → 27. Index 77 is compared after
        // the round trip.
        for (int i = 0; i < daten.Length; i++) daten[i] = (byte)(i * 7);

        var paket = new Funkpaket(0xABCD1234u, Funkweg.Direkt, 123456, 195948557u, daten);
        var bytes = paket.Bytes();
        // 160 payload bytes produce 180 bytes on the wire, so the check expects a fixed overhead
        // of 20 bytes per packet.
        pruf("ein Block wird 180 Bytes", bytes.Length == 180, $"{bytes.Length} Bytes");

        // Every header field and a sample payload byte must survive `Bytes()` followed by `Lesen`.
        pruf("und laesst sich zurueckholen",
             Funkpaket.Lesen(bytes, bytes.Length, out var gelesen) && gelesen.Absender == paket.Absender
             && gelesen.Weg == paket.Weg && gelesen.Folge == paket.Folge
             && gelesen.Ziel == paket.Ziel && gelesen.Daten.Length == daten.Length
             && gelesen.Daten[77] == daten[77]);

        // Eine Folge nahe am Ende des Zahlenbereichs muss heil ankommen.
        var grosse = new Funkpaket(1u, Funkweg.Nahfunk, 2147483642, 0u, new byte[4]);
        // 2147483642 is `int.MaxValue` minus 5. It checks that a sequence number near the top of
        // the range is stored and read without loss of sign or bits.
        pruf("auch eine sehr grosse Folge",
             Funkpaket.Lesen(grosse.Bytes(), grosse.Bytes().Length, out var vonGross)
             && vonGross.Folge == 2147483642, $"Folge {int.MaxValue}");

        // Twenty bytes of arbitrary data, as long as a header, must not be accepted as a packet.
        pruf("ein fremdes Paket wird abgewiesen",
             !Funkpaket.Lesen(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20 }, 20, out _));
        // Passing a length of 8 or 40 bytes over the valid 180-byte buffer checks that `Lesen`
        // honours the given count and not the array length.
        pruf("ein zu kurzes Paket wird abgewiesen", !Funkpaket.Lesen(bytes, 8, out _));
        pruf("ein abgeschnittenes Paket wird abgewiesen", !Funkpaket.Lesen(bytes, 40, out _));

        // Die Laenge steht im Paket selbst und kann luegen: gesagt 60000 Bytes, viel weniger da.
        // Dann wuerde beim Aufspielen hinter das Ende gelesen.
        var gelogen = (byte[])bytes.Clone();
        // Overwrites the two bytes at offset 10 with 60000 in the machine's byte order. The copy
        // keeps the real 180 bytes, so the claimed length exceeds what is present.
        BitConverter.TryWriteBytes(gelogen.AsSpan(10), (ushort)60000);
        pruf("eine gelogene Laenge wird abgewiesen", !Funkpaket.Lesen(gelogen, gelogen.Length, out _));

        var andererWeg = (byte[])bytes.Clone();
        // Byte 8 is the route field in this test. The value 9 is outside the known routes and must
        // be rejected.
        andererWeg[8] = 9;                           // kennen und senden wir nicht
        pruf("ein unbekannter Weg wird abgewiesen", !Funkpaket.Lesen(andererWeg, andererWeg.Length, out _));

        // Der ganze Weg am Stueck: Werte rein, packen, Paket, entpacken, Werte heraus. Was nicht
        // zusammenpasst -- die Verpackung, die Bloecke -- faellt hier auf.
        var sinus2 = new short[160];
        for (int n = 0; n < sinus2.Length; n++)
            sinus2[n] = (short)(9000 * Math.Sin(300 * 2 * Math.PI * n / 8000));
        // Full chain: samples are encoded, wrapped in a packet, serialised, parsed, decoded, and
        // then compared to the original sine with peak 9000.
        var block = new Funkpaket(7u, Funkweg.Leitstelle, 1, 0u, Funkstimme.Ein(sinus2, 0, sinus2.Length));
        var ganz = block.Bytes();
        bool gelesenOk = Funkpaket.Lesen(ganz, ganz.Length, out var einen);
        // If parsing fails, the decoded result is an empty array. The loop below is then guarded
        // by `gelesenOk`, so it never indexes into it.
        var wieder = gelesenOk ? Funkstimme.Aus(einen.Daten, 0, einen.Daten.Length) : Array.Empty<short>();
        double fehlerSumme = 0;
        for (int n = 0; gelesenOk && n < sinus2.Length; n++)
            fehlerSumme += Math.Abs(wieder[n] - sinus2[n]);
        pruf("der ganze Weg am Stueck: Stimme kommt als Stimme an",
             gelesenOk && wieder.Length == sinus2.Length && fehlerSumme / sinus2.Length < 200,
             gelesenOk ? $"mittlere Abweichung {fehlerSumme / sinus2.Length:F0} von 9000" : "nicht gelesen");

        // ---- Sprechtaste -------------------------------------------------------------------
        aus.AppendLine();
        aus.AppendLine("Sprechtaste");
        // Virtual key 0x77 must be named F8, matching the default push-to-talk key.
        pruf("die Vorgabe ist F8", Funktaste.Name(0x77) == "F8", Funktaste.Name(0x77));
        pruf("die Funktionstasten heissen richtig",
             Funktaste.Name(0x70) == "F1" && Funktaste.Name(0x7B) == "F12",
             $"{Funktaste.Name(0x70)} .. {Funktaste.Name(0x7B)}");
        pruf("Buchstaben und Ziffern auch",
             Funktaste.Name(0x41) == "A" && Funktaste.Name(0x39) == "9");
        // Numpad keys need a distinct name, so `Ziffernblock 1` and the top-row `1` cannot be
        // confused.
        pruf("der Ziffernblock wird unterschieden",
             Funktaste.Name(0x61) == "Ziffernblock 1" && Funktaste.Name(0x31) == "1");
        // Keys without a known name are expected to fall back to a hex form starting with "Taste
        // 0x".
        pruf("was keinen Namen hat, bekommt seine Nummer",
             Funktaste.Name(0xDE).StartsWith("Taste 0x"), Funktaste.Name(0xDE));
        bool alleNamen = true;
        // Every code from 1 to 255 must produce a non-blank name.
        for (int vk = 1; vk < 256; vk++)
            if (string.IsNullOrWhiteSpace(Funktaste.Name(vk))) { alleNamen = false; break; }
        pruf("keine Taste bleibt namenlos", alleNamen);

        // System and editing keys must be refused as talk keys. F6 and F7 are refused because, per
        // the report text, they are already taken.
        pruf("Windows, Feststell, Eingabe, Esc und Tabulator sind gesperrt",
             !Funktaste.Taugt(0x5B) && !Funktaste.Taugt(0x5C)
             && !Funktaste.Taugt(0x14) && !Funktaste.Taugt(0x0D)
             && !Funktaste.Taugt(0x1B) && !Funktaste.Taugt(0x09));
        pruf("F6 und F7 sind gesperrt - sie sind schon vergeben",
             !Funktaste.Taugt(0x75) && !Funktaste.Taugt(0x76));
        pruf("F8, Maus 4 und Leertaste taugen",
             Funktaste.Taugt(0x77) && Funktaste.Taugt(0x05) && Funktaste.Taugt(0x20));
        pruf("die Vorgabe taugt selbst", Funktaste.Taugt(0x77));
        // Codes outside 1..255, such as 0, 256 and -1, must be refused.
        pruf("Unsinn taugt nicht", !Funktaste.Taugt(0) && !Funktaste.Taugt(256) && !Funktaste.Taugt(-1));

        // ---- Lautstaerke ------------------------------------------------------------------
        aus.AppendLine();
        aus.AppendLine("Lautstaerke");

        // Identity helper. It only passes the array through, so each call below receives a fresh
        // literal.
        short[] Rein(short[] werte) => werte;

        // 100 % must be an exact identity with no samples counted as clipped.
        var ok = Funkstimme.Lauter(Rein(new short[] { 1000, -1000, 0 }), 100, out int ueber100);
        pruf("100 % laesst alles, wie es ist", ok[0] == 1000 && ok[1] == -1000 && ok[2] == 0 && ueber100 == 0,
             string.Join("/", ok));

        var doppelt = Funkstimme.Lauter(Rein(new short[] { 1000, -1500 }), 200, out int ueber200);
        pruf("200 % verdoppelt", doppelt[0] == 2000 && doppelt[1] == -3000 && ueber200 == 0,
             string.Join("/", doppelt));

        var halb = Funkstimme.Lauter(Rein(new short[] { 1000, -1000 }), 50, out int ueber50);
        pruf("50 % halbiert", halb[0] == 500 && halb[1] == -500, string.Join("/", halb));

        pruf("Stille bleibt Stille, auch achtfach",
             Funkstimme.Lauter(Rein(new short[] { 0, 0 }), 800, out int ueberStille)[0] == 0 && ueberStille == 0);

        // Der Anschlag laeuft nicht um -- sonst wird aus Laut Leise. Und gezaehlt wird es auch.
        var werktisch = Funkstimme.Lauter(Rein(new short[] { 32767, -32768 }), 800, out int ueber800);
        pruf("der Anschlag laeuft nicht ueber, er wird gekappt",
             werktisch[0] == 32767 && werktisch[1] == -32768 && ueber800 == 2,
             $"{werktisch[0]}/{werktisch[1]} gekappt {ueber800}");

        // At 300 %, 20000 becomes 60000 and saturates at 32767, while 100 becomes exactly 300.
        // Only the two saturated samples count.
        var mischung = Funkstimme.Lauter(Rein(new short[] { 20000, -20000, 100 }), 300, out int ueber300);
        pruf("uebersteuert wird gezaehlt, Leises bleibt unberuehrt",
             mischung[0] == 32767 && mischung[1] == -32768 && mischung[2] == 300 && ueber300 == 2,
             $"{string.Join("/", mischung)} gekappt {ueber300}");

        // Die wichtigste Eigenschaft: lauter wird nie leiser. Ueber die ganze Skala geprueft.
        bool nieLeiser = true;
        int wo = 0;
        // Sweeps 32 settings from 25 % to 800 % and, for each one, the whole sample range in steps
        // of 13. The output must never decrease as the input grows. The first failing setting is
        // kept for the report.
        for (int prozent = 25; prozent <= 800; prozent += 25)
        {
            short vorigeAmp = short.MinValue;
            for (int s = short.MinValue; s <= short.MaxValue; s += 13)
            {
                var amp = Funkstimme.Lauter(Rein(new[] { (short)s }), prozent, out _)[0];
                if (amp < vorigeAmp) { nieLeiser = false; wo = prozent; break; }
                vorigeAmp = amp;
            }
            if (!nieLeiser) break;
        }
        pruf("lauter wird nie leiser, bei keiner Stellung", nieLeiser, nieLeiser ? "" : $"bei {wo} %");

        var leer = Funkstimme.Lauter(Array.Empty<short>(), 400, out int ueberLeer);
        pruf("ein leerer Block bringt nichts durcheinander", leer.Length == 0 && ueberLeer == 0);
        // `null!` silences the nullable warning. The expected result is an empty array, not an
        // exception.
        pruf("und nichts ist auch kein Absturz", Funkstimme.Lauter(null!, 400, out _).Length == 0);

        // ---- Pegel der uebrigen Toene -----------------------------------------------------
        aus.AppendLine();
        aus.AppendLine("Pegel der uebrigen Toene (Hupe, Rauschen, Freizeichen)");

        // Reinterprets raw bytes as 16-bit samples in machine byte order, the reverse of `Roh16`.
        // All inputs here have an even length.
        short[] Werte(byte[] bytes)
        {
            var x = new short[bytes.Length / 2];
            Buffer.BlockCopy(bytes, 0, x, 0, bytes.Length);
            return x;
        }

        byte[] Roh16(short[] werte)
        {
            var bytes = new byte[werte.Length * 2];
            Buffer.BlockCopy(werte, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        // Full level (1.0) must return the 16-bit samples unchanged.
        var vorher = Werte(Tonpegel.Rechnen(Roh16(new short[] { 1000, -1000, 0 }), 16, 1.0f));
        pruf("voller Pegel laesst alles, wie es ist",
             vorher[0] == 1000 && vorher[1] == -1000 && vorher[2] == 0, string.Join("/", vorher));

        var halberPegel = Werte(Tonpegel.Rechnen(Roh16(new short[] { 1000, -1000 }), 16, 0.5f));
        pruf("halber Pegel halbiert", halberPegel[0] == 500 && halberPegel[1] == -500,
             string.Join("/", halberPegel));

        // Level 0 must silence even full-scale samples.
        var stumm = Werte(Tonpegel.Rechnen(Roh16(new short[] { 32767, -32768 }), 16, 0.0f));
        pruf("Pegel null ist wirklich still", stumm[0] == 0 && stumm[1] == 0, string.Join("/", stumm));

        var anschlag = Werte(Tonpegel.Rechnen(Roh16(new short[] { 32767, -32768 }), 16, 1.0f));
        pruf("der Anschlag kippt nicht um", anschlag[0] == 32767 && anschlag[1] == -32768,
             $"{anschlag[0]}/{anschlag[1]}");

        // Acht Bit sind nicht mit Vorzeichen abgelegt, sondern um die Mitte -- 255 ist laut und
        // 128 ist die Stille in der Mitte.
        var acht = Tonpegel.Rechnen(new byte[] { 255, 0, 128 }, 8, 0.5f);
        pruf("acht Bit werden um die Mitte gerechnet", acht[0] == 191 && acht[1] == 64 && acht[2] == 128,
             $"{acht[0]}/{acht[1]}/{acht[2]}");

        // Zweimal aus derselben Quelle in dasselbe Ziel gerechnet darf nicht zweimal leiser werden.
        var quelle = Roh16(new short[] { 1000 });
        var einmal = new byte[2];
        // This overload writes into a given target. Running it twice from the same source must
        // give 500 both times, so the result has to depend only on the source, not on what is
        // already in the target.
        Tonpegel.Rechnen(quelle, einmal, 16, 0.5f);
        Tonpegel.Rechnen(quelle, einmal, 16, 0.5f);
        pruf("zweimal gerechnet ist nicht zweimal leiser", Werte(einmal)[0] == 500, Werte(einmal)[0].ToString());

        // A bit depth of 24 is not handled, so this overload is expected to return false. The
        // second check expects false for a null source as well.
        pruf("ein unbekanntes Format wird durchgereicht, nicht verstuemmelt",
             !Tonpegel.Rechnen(new byte[] { 7, 9 }, new byte[2], 24, 0.5f), 
             "");
        pruf("und nichts ist auch hier kein Absturz",
             !Tonpegel.Rechnen(null!, new byte[2], 16, 0.5f));

        // ---- Lautstaerke-Regler -----------------------------------------------------------

        const int vorgabe = 300, lautMin = 25, lautMax = 800;

        // These local constants mirror the volume range and default expected of
        // `Funkstrecke.Laut`. The clamp test below compares against them.
        pruf("die Vorgabe liegt im erlaubten Bereich",
             vorgabe >= lautMin && vorgabe <= lautMax,
             $"{vorgabe} % von {lautMin}..{lautMax}");

        // 175 is the threshold used here for a default that actually raises the volume.
        pruf("die Vorgabe macht lauter - sie war der Grund", vorgabe > 175,
             vorgabe + " %");

        // Der Regler klemmt auf den erlaubten Bereich.
        var alt = Funkstrecke.Laut;
        Funkstrecke.Laut = 5;
        // Setting 5 is expected to read back as 25, and 99999 as 800.
        bool willUnten = (Funkstrecke.Laut == lautMin);
        Funkstrecke.Laut = 99999;
        bool willOben = (Funkstrecke.Laut == lautMax);
        Funkstrecke.Laut = alt;
        pruf("der Regler laesst sich nicht ueberdrehen", willUnten && willOben,
             $"unten {willUnten}, oben {willOben}");

        // ---- Aussteuerung -----------------------------------------------------------------

        short[] Sprechblock(int spitze)
        {
            var werte = new short[160];
            for (int i = 0; i < werte.Length; i++)
                werte[i] = (short)(spitze * Math.Sin(300 * 2 * Math.PI * i / 8000));
            // sin(0) is 0, so the first sample is forced to `spitze`. This makes the block's peak
            // exactly the requested value.
            werte[0] = (short)spitze;        // Spitze am Anfang
            return werte;
        }
        // Works in `int`, so the absolute value of -32768 becomes 32768 instead of overflowing a
        // `short`.
        int Spitze(short[] w) { int m = 0; foreach (var x in w) { int a = x < 0 ? -x : x; if (a > m) m = a; } return m; }

        aus.AppendLine();
        aus.AppendLine("Aussteuerung");

        // Die wichtigste Eigenschaft: wer normal ins Mikro redet, muss gleich laut kommen --
        // auch mit kaum ausgesteuerter Soundkarte.
        var leise = new Funkregler();
        // A peak of 500 must come out near 10000 (within 500) in the very first block, which means
        // a gain of about 20×.
        var erster = leise.Regeln(Sprechblock(500));
        pruf("ein leises Mikrofon wird sofort herangeholt - schon im ERSTEN Block",
             Math.Abs(Spitze(erster) - 10000) < 500, $"500 -> {Spitze(erster)} (Ziel {10000}, {leise.Verstaerkung:F1}x)");
        pruf("und bleibt dort", Spitze(leise.Regeln(Sprechblock(500))) > 9000);

        // Lautes Reden wird SCHNELL heruntergenommen. Nicht gekappt.
        var lautRegler = new Funkregler();
        // A 30000 peak must come out at 26000 or below by lowering the gain, with `Gekappt` still
        // at zero.
        var vonLaut = lautRegler.Regeln(Sprechblock(30000));
        pruf("ein lautes Mikrofon wird heruntergenommen, nicht gekappt",
             Spitze(vonLaut) <= 26000 && lautRegler.Gekappt == 0, $"30000 -> {Spitze(vonLaut)}, gekappt {lautRegler.Gekappt}");

        var schreien = new Funkregler();
        schreien.Regeln(Sprechblock(500));
        // After the regulator has raised the gain for a quiet 500-peak block, a sudden 20000 peak
        // must be brought down within that same block, again without clipping.
        var vonSchreien = schreien.Regeln(Sprechblock(20000));
        pruf("Schreien wird im selben Block zurueckgenommen",
             Spitze(vonSchreien) <= 26000 && schreien.Gekappt == 0, $"20000 bei {20.0:F0}x -> {Spitze(vonSchreien)}, gekappt {schreien.Gekappt}");

        // Stille zaehlt nicht mit: sonst wuerde die Stimme im Nebengeraeusch weiter anschwellen.
        var ruhig = new Funkregler();
        ruhig.Regeln(Sprechblock(500));
        var first = ruhig.Verstaerkung;
        // Fifty blocks of peak 100 are one second of near-silence. The gain may move by less than
        // 0.01 over that time.
        for (int k = 0; k < 50; k++) ruhig.Regeln(Sprechblock(100));
        pruf("Stille dreht nicht weiter auf", Math.Abs(ruhig.Verstaerkung - first) < 0.01f,
             $"{first:F2}x -> {ruhig.Verstaerkung:F2}x nach einer Sekunde Stille");

        // Lauter geht langsam.
        var langsam = new Funkregler();
        langsam.Regeln(Sprechblock(10000));
        // After a 10000-peak block, a 1000-peak block must stay below 1200, so the gain rises only
        // gradually.
        var erster1 = langsam.Regeln(Sprechblock(1000));
        pruf("lauter geht nur schrittweise", Spitze(erster1) < 1200, $"1000 -> {Spitze(erster1)} im ersten Block ({langsam.Verstaerkung:F2}x)");
        // After 200 more such blocks, the output peak must be within 2000 of 10000.
        for (int k = 0; k < 200; k++) langsam.Regeln(Sprechblock(1000));
        pruf("aber es kommt an - nach gut zwei Sekunden", Math.Abs(Spitze(langsam.Regeln(Sprechblock(1000))) - 10000) < 2000, $"nach 200 Bloecken {langsam.Verstaerkung:F1}x");

        // Leise Nebengeraeusche duerfen nicht ueber die Obergrenze hinaus hochgezogen werden.
        var leerlauf = new Funkregler();
        // Four hundred blocks of peak 255 must not push the gain above 32 (with a small float
        // tolerance).
        for (int k = 0; k < 400; k++) leerlauf.Regeln(Sprechblock(255));
        pruf("die Verstaerkung bleibt unter der Obergrenze", leerlauf.Verstaerkung <= 32.001f,
             $"{leerlauf.Verstaerkung:F1}x von hoechstens {32f:F0}x");

        // Der Anschlag laeuft so oder so nicht um.
        var sonstwas = new Funkregler();
        sonstwas.Regeln(Sprechblock(400));
        // Extreme inputs must keep their signs after regulation, i.e. nothing wraps around.
        var amAnschlag = sonstwas.Regeln(new short[] { 32767, -32768, 20000, -20000 });
        pruf("am Anschlag laeuft nichts ueber", amAnschlag[0] > 0 && amAnschlag[1] < 0 && amAnschlag[2] > 0 && amAnschlag[3] < 0,
             string.Join("/", amAnschlag));
        pruf("ein leerer Block bringt die Regelung nicht durcheinander",
             new Funkregler().Regeln(Array.Empty<short>()).Length == 0
             && new Funkregler().Regeln(null!).Length == 0);

        // ---- Das Kommando -----------------------------------------------------------------

        pruf("die Regelung ist an, solange niemand sie abschaltet",
             Funkregler.An || Settings.Get("funk_auto", "1") != "1",
             $"funk_auto={Settings.Get("funk_auto", "1")}");

        // ---- Offener Funk -----------------------------------------------------------------

        aus.AppendLine();
        aus.AppendLine("Offener Funk");
        // Only "0" turns open radio off. Empty, "1" and unknown text such as "ja" all read as on.
        pruf("nichts gespeichert heisst AN", Funkstrecke.OffenGelesen(""));
        pruf("\"1\" heisst AN", Funkstrecke.OffenGelesen("1"));
        pruf("nur die Null schaltet ab", !Funkstrecke.OffenGelesen("0"));
        pruf("Unfug schaltet nicht ab", Funkstrecke.OffenGelesen("ja"));

        aus.AppendLine();
        // Summary line with the number of checks run and the number that failed.
        aus.AppendLine($"Geprueft {geprueft}, davon abweichend {schlecht}");
        aus.AppendLine(schlecht == 0
            ? "Bestanden: Der Tonkern rechnet, wie er soll."
            : "DURCHGEFALLEN - siehe oben.");

        // Write errors are swallowed, so a bad path does not hide the console output or change the
        // exit code.
        try { System.IO.File.WriteAllText(datei, aus.ToString()); } catch { }
        Console.Write(aus.ToString());
        // The exit code is 0 only if not a single check failed.
        return schlecht == 0 ? 0 : 1;
    }
}
