namespace JalbeRo;

/// <summary>
/// Hoerprobe des Funkwegs ohne Mikrofon und Netz: ein leiser 440-Hz-Ton geht durch die
/// Aussteuerung (Funkregler), den mu-law-Codec (Funkstimme), das Paket (Funkpaket) und den
/// Jitterpuffer (Funkpuffer), mit vertauschten und einem verlorenen Paket. Was herauskommt, wird
/// als WAV geschrieben (args[1], sonst funk-hoerprobe.wav im Temp-Ordner) und vermessen.
/// </summary>
public static class Funkhoerprobe
{
    public static int Laufen(string[] args)
    {
        string datei = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "funk-hoerprobe.wav");
        Console.WriteLine("Funk-Hoerprobe");
        int schlecht = 0;
        void Pruefe(bool ok, string text)
        {
            if (!ok) schlecht++;
            Console.WriteLine((ok ? "  ok      " : "  FEHLER  ") + text);
        }

        const int bloecke = 100, verloren = 50;   // 50: genau nach der ersten Sekunde
        var ton = new short[bloecke * Funkstimme.Block];
        for (int i = 0; i < ton.Length; i++) ton[i] = (short)(1500 * Math.Sin(2 * Math.PI * 440 * i / Funkstimme.Rate));

        var regler = new Funkregler();
        var puffer = new Funkpuffer();
        var pakete = new List<byte[]>();
        for (int n = 0; n < bloecke; n++)
        {
            var block = regler.Regeln(ton.Skip(n * Funkstimme.Block).Take(Funkstimme.Block).ToArray());
            pakete.Add(new Funkpaket(0xC0FFEE, Funkweg.Nahfunk, n, 0, Funkstimme.Ein(block, 0, block.Length)).Bytes());
        }
        Pruefe(Math.Abs(regler.Verstaerkung - 10000f / 1500) < 0.2f && regler.Gekappt == 0,
            $"die Aussteuerung holt den leisen Ton auf die Zielspitze: {regler.Verstaerkung:0.00}x, {regler.Gekappt} gekappt");

        var gehoert = new List<short>();
        int lesefehler = 0;
        void Spielen(byte[]? mu)
        {
            // Ein Loch im laufenden Puffer wird zu Stille.
            if (mu != null) gehoert.AddRange(Funkstimme.Aus(mu, 0, mu.Length));
            else if (puffer.Laeuft) gehoert.AddRange(new short[Funkstimme.Block]);
        }
        for (int n = 0; n < bloecke; n++)
        {
            // Jedes zehnte Paerchen kommt vertauscht an, eines geht verloren.
            int welches = n % 10 == 0 && n + 1 < bloecke ? n + 1 : n % 10 == 1 ? n - 1 : n;
            if (welches != verloren)
            {
                var b = pakete[welches];
                if (Funkpaket.Lesen(b, b.Length, out var p) && p.Folge == welches && p.Absender == 0xC0FFEE)
                    puffer.Rein(p.Folge, p.Daten);
                else lesefehler++;
            }
            Spielen(puffer.Raus());
        }
        while (puffer.Wartend > 0) Spielen(puffer.Raus());
        Pruefe(lesefehler == 0, $"jedes Paket liest sich zurueck ({lesefehler} Fehler)");
        // Laeuft der Puffer schon, wenn das Paket nach der Luecke kommt, setzt er dort an und
        // ueberspringt die Luecke; sonst spielt er sie als Stille (ein Loch).
        int gespielt = gehoert.Count / Funkstimme.Block;
        Pruefe(puffer.ZuSpaet == 0 && gespielt - puffer.Loecher == bloecke - 1,
            $"vertauschte Pakete geordnet, das verlorene {(puffer.Loecher > 0 ? "als Stille gespielt" : "uebersprungen")}: {gespielt} Bloecke, {puffer.Loecher} Loecher");
        // Tonhoehe: 440 Hz sind 880 Nulldurchgaenge je Sekunde (gemessen in der ersten Sekunde).
        int durchgaenge = 0;
        for (int i = 1; i < Funkstimme.Rate && i < gehoert.Count; i++)
            if ((gehoert[i - 1] < 0) != (gehoert[i] < 0)) durchgaenge++;
        Pruefe(Math.Abs(durchgaenge - 880) <= 10, $"Tonhoehe: {durchgaenge} Nulldurchgaenge in 1 s (soll 880)");
        int spitze = gehoert.Skip(2 * Funkstimme.Block).Take(Funkstimme.Rate / 2).Max(w => Math.Abs((int)w));
        Pruefe(spitze is > 9000 and < 11000, $"Spitze nach dem Codec: {spitze} (soll um 10000)");

        try
        {
            using var w = new BinaryWriter(File.Create(datei));
            int bytes = gehoert.Count * 2;
            w.Write("RIFF".ToCharArray()); w.Write(36 + bytes); w.Write("WAVEfmt ".ToCharArray());
            w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(Funkstimme.Rate); w.Write(Funkstimme.Rate * 2);
            w.Write((short)2); w.Write((short)16); w.Write("data".ToCharArray()); w.Write(bytes);
            foreach (var s in gehoert) w.Write(s);
            Pruefe(true, $"geschrieben: {datei}");
        }
        catch (Exception e) { Pruefe(false, "WAV nicht geschrieben: " + e.Message); }

        Console.WriteLine(schlecht == 0 ? "Bestanden." : $"DURCHGEFALLEN: {schlecht} Faelle.");
        return schlecht == 0 ? 0 : 1;
    }
}
