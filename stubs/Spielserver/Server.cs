// Steht für den Server des Spiels: das Backend, das der Client unter Backend.BaseUrl (Einstellung
// "backend") erreicht — Konten, Serverliste, Key-Prüfung, Freunde, Räume, Bestenliste, Profil,
// Tagesziel, Fahrgeld, Funk, Vorfälle, Update-Abfrage, Haltestellen und Kartenhintergrund je Karte
// für die Leitstelle — und (Relay.cs) das UDP-Relay, auf das die Serverliste zeigt. Es hält alles
// nur im Speicher, lauscht nur auf 127.0.0.1, und jedes Konto ist ein freies (unbezahltes) Konto.
// Aufruf: mono Spielserver.exe <http-port> [udp-port]
// Befehle auf der Standardeingabe, eine Zeile je Befehl (<konto> ist der Benutzername):
//   vorfall <konto> [1-4]  startet im Bus des Kontos einen Vorfall (Nummer aus der Liste Vorfaelle,
//                          ohne sie der nächste der Reihe nach)
//   kontrolle <konto>      schickt eine Fahrkartenkontrolle in den Bus des Kontos
//   leitstelle <konto>     setzt das Konto an den Leitstellenplatz; noch einmal: es steht wieder auf
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Spielserver;

public sealed class Server : IDisposable
{
    public static void Main(string[] args)
    {
        if (args.Length < 1 || !int.TryParse(args[0], out var http))
        {
            Console.Error.WriteLine("Aufruf: Spielserver.exe <http-port> [udp-port]");
            Environment.Exit(2);
            return;
        }
        var udp = args.Length > 1 && int.TryParse(args[1], out var u) ? u : http;
        var server = new Server(http, udp);
        server.Starten();
        Console.WriteLine($"Spielserver: http://127.0.0.1:{http}/ · Relay udp 127.0.0.1:{udp}");
        string? zeile;
        while ((zeile = Console.ReadLine()) != null)
            if (zeile.Trim().Length > 0) Console.WriteLine(server.Befehl(zeile));
        Thread.Sleep(Timeout.Infinite);
    }

    sealed class Konto
    {
        public string Name = "", Hash = "", Email = "", Key = "", Raum = "";
        public readonly HashSet<string> Freunde = new(StringComparer.OrdinalIgnoreCase);
        public readonly List<(string Code, string Von)> Einladungen = new();
        public readonly List<(DateTime Zeit, long Cent)> Fahrgeld = new();
        public DateTime RaumSeit;
        public Vorfall? Vorfall;
        public Kontrolle? Kontrolle;
    }
    sealed class Vorfall
    {
        public long Id; public string Art = "", Kraft = "", Regel = "", Zustand = "vorfall";
        public DateTime? VorOrt, Ende, Fertig;
    }
    sealed class Kontrolle { public long Id; public DateTime Bis; public long Pax = -1; }
    sealed class Praesenz { public DateTime Zeit; public string Modus = "", Karte = ""; }
    sealed class Raum { public string Code = "", Name = "", Inhaber = ""; public readonly List<string> Leute = new(); }
    sealed class Funker { public bool Voice, Nahfunk, Mute; }
    sealed class Anruf { public long Id; public string Von = "", An = "", Zustand = "ringing"; public bool Leitstelle, Unfall; }
    sealed class Nachricht { public long Id; public string Von = "", Text = "", An = ""; public DateTime Zeit; public string? Quittung; }

    private readonly object _sperre = new();
    private readonly Dictionary<string, Konto> _konten = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(string Von, string An)> _anfragen = new();
    private readonly Dictionary<string, Raum> _raeume = new();
    private readonly Dictionary<string, Funker> _funker = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Anruf> _anrufe = new();
    private readonly List<Nachricht> _nachrichten = new();
    private (string Von, string Text)? _durchsage;
    private readonly HashSet<string> _leitstelle = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Praesenz> _dabei = new(StringComparer.OrdinalIgnoreCase);
    // Was ein Client je Karte geschickt hat, wie er es geschickt hat.
    private readonly Dictionary<string, JsonElement> _halte = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, JsonElement> _hintergruende = new(StringComparer.OrdinalIgnoreCase);
    private int _vorfaelle;
    private long _naechsteId;
    private readonly HttpListener _http = new();
    private readonly int _udpPort;
    private Relay? _relay;

    public Server(int httpPort, int udpPort)
    {
        _http.Prefixes.Add($"http://127.0.0.1:{httpPort}/");
        _udpPort = udpPort;
    }

    public void Starten()
    {
        _relay = new Relay(_udpPort, KeyBekannt);
        _http.Start();
        Task.Run(async () =>
        {
            while (_http.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _http.GetContextAsync(); } catch { break; }
                _ = Task.Run(() => Bearbeiten(ctx));
            }
        });
    }

    public void Dispose()
    {
        try { _http.Close(); } catch { }
        _relay?.Dispose();
    }

    private bool KeyBekannt(uint hash)
    {
        lock (_sperre) return _konten.Values.Any(k => Relay.KeyHash(k.Key) == hash);
    }

    private void Bearbeiten(HttpListenerContext ctx)
    {
        int status;
        object? antwort;
        try
        {
            JsonElement b = default;
            if (ctx.Request.HttpMethod == "POST")
            {
                using var leser = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
                var text = leser.ReadToEnd();
                if (text.Length > 0) b = JsonDocument.Parse(text).RootElement.Clone();
            }
            lock (_sperre)
                (status, antwort) = Antworten(ctx.Request.Url!.AbsolutePath, ctx.Request.QueryString, b, ctx.Request.Headers["Authorization"] ?? "");
        }
        catch (Exception ex) { (status, antwort) = (400, new { error = ex.Message }); }
        var bytes = JsonSerializer.SerializeToUtf8Bytes(antwort);
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
        ctx.Response.Close();
    }

    static (int, object?) Fehler(int status, string text) => (status, new { error = text });

    // Art, Einsatzkraft und Regel der Vorfälle, die "vorfall" startet.
    static readonly (string Art, string Kraft, string Regel)[] Vorfaelle =
    {
        ("Fahrgast gestürzt", "Verkehrsmeister und Rettungswagen", "warten"),
        ("Rauchentwicklung im Fahrgastraum", "Feuerwehr, Verkehrsmeister", "warten"),
        ("Kein Wechselgeld mehr", "Verkehrsmeister", "nur-terminus"),
        ("Hublift/Klapprampe klemmt", "Keine", "tuer-offen"),
    };

    /// <summary>Ein Befehl von der Standardeingabe (siehe Kopf der Datei); gibt die Antwort für die Konsole.</summary>
    public string Befehl(string zeile)
    {
        var teile = zeile.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        lock (_sperre)
        {
            if (teile.Length < 2 || !_konten.TryGetValue(teile[1], out var k))
                return "Befehle: vorfall <konto> [1-4] · kontrolle <konto> · leitstelle <konto> (Konto bekannt?)";
            switch (teile[0].ToLowerInvariant())
            {
                case "vorfall":
                {
                    var nr = teile.Length > 2 && int.TryParse(teile[2], out var n) && n >= 1 && n <= Vorfaelle.Length ? n - 1 : _vorfaelle++ % Vorfaelle.Length;
                    var (art, kraft, regel) = Vorfaelle[nr];
                    k.Vorfall = new Vorfall { Id = ++_naechsteId, Art = art, Kraft = kraft, Regel = regel };
                    return $"Vorfall {k.Vorfall.Id} bei {k.Name}: {art}";
                }
                case "kontrolle":
                    k.Kontrolle = new Kontrolle { Id = ++_naechsteId, Bis = DateTime.UtcNow.AddSeconds(45) };
                    return $"Kontrolle {k.Kontrolle.Id} steigt bei {k.Name} ein.";
                case "leitstelle":
                    if (_leitstelle.Remove(k.Name)) return $"{k.Name} steht von der Leitstelle auf.";
                    _leitstelle.Add(k.Name);
                    return $"{k.Name} sitzt an der Leitstelle.";
            }
            return "Unbekannter Befehl " + teile[0];
        }
    }

    private (int, object?) Antworten(string pfad, System.Collections.Specialized.NameValueCollection q, JsonElement b, string auth)
    {
        JsonElement? Feld(string n) => b.ValueKind == JsonValueKind.Object && b.TryGetProperty(n, out var v) ? v : null;
        string S(string n) => Feld(n) is { ValueKind: JsonValueKind.String } v ? v.GetString() ?? "" : "";
        bool B(string n) => Feld(n) is { ValueKind: JsonValueKind.True };
        long L(string n) => Feld(n) is { ValueKind: JsonValueKind.Number } v ? v.GetInt64() : 0;
        double D(string n) => Feld(n) is { ValueKind: JsonValueKind.Number } v ? v.GetDouble() : 0;
        int Q(string n, int vorgabe) => int.TryParse(q[n], out var z) ? z : vorgabe;
        pfad = Uri.UnescapeDataString(pfad).TrimEnd('/');

        switch (pfad)
        {
            case "/register":
            {
                var name = S("username").Trim();
                if (name.Length == 0 || S("passwort").Length < 6 || S("email").Trim().Length == 0)
                    return Fehler(400, "Benutzername, Passwort (mind. 6 Zeichen) und E-Mail nötig.");
                if (_konten.ContainsKey(name)) return Fehler(409, "Benutzername vergeben.");
                var k = _konten[name] = new Konto { Name = name, Hash = Hash(S("passwort")), Email = S("email").Trim(), Key = Guid.NewGuid().ToString("N") };
                return (200, new { username = k.Name, mpkey = k.Key, email = k.Email, discord_id = "" });
            }
            case "/login":
            {
                // Abgewiesen ohne Grund — der Client zeigt dann seine eigene Absage.
                if (!_konten.TryGetValue(S("username").Trim(), out var k) || k.Hash != Hash(S("passwort"))) return (401, new { });
                return (200, new { username = k.Name, mpkey = k.Key, email = k.Email, discord_id = "", zugang = "free" });
            }
            case "/servers":
                return (200, new[] { new { name = "Spielserver 127.0.0.1", host = "127.0.0.1", port = _udpPort } });
            case "/version":
                return (200, new { version = "", notes = "Kein Update vorhanden." });
            case "/update":
                return Fehler(404, "Kein Update vorhanden.");
            case "/halte/kennt":
                return (200, new { kennt = _halte.ContainsKey(q["karte"] ?? ""), karte = q["karte"] ?? "" });
            case "/roadmap/kennt":
                // Woraus der Hintergrund entstand und in welcher Fassung: ein neueres Vektorbild ersetzt ihn.
                if (!_hintergruende.TryGetValue(q["karte"] ?? "", out var h)) return (200, new { kennt = false, quelle = "", stil = 0L });
                return (200, new { kennt = true, quelle = h.GetProperty("erzeuger").GetString(), stil = h.GetProperty("stil").GetInt64() });
        }
        if (pfad.StartsWith("/validate/"))
        {
            var k = KontoVon(pfad.Substring("/validate/".Length));
            return (200, new { valid = k != null, username = k?.Name ?? "", grund = k != null ? "" : "unbekannt" });
        }
        if (pfad.StartsWith("/funk/"))
        {
            // Der Schlüssel ist freiwillig; wer einen schickt, muss ein Konto haben.
            if (auth.StartsWith("JalbeRo ") && KontoVon(auth.Substring(8).Trim()) == null) return Fehler(401, "Schlüssel unbekannt.");
            return Funk(pfad.Substring(5), q, S, B, L);
        }

        var ich = KontoVon(q["key"] ?? S("key"));
        if (ich == null) return Fehler(401, "Schlüssel unbekannt.");
        Konto? ziel = _konten.TryGetValue(S("name").Trim(), out var z) ? z : null;
        switch (pfad)
        {
            case "/freunde":
                return (200, FreundeStand(ich));
            case "/freunde/suche":
            {
                var teil = (q["q"] ?? "").Trim();
                return (200, new { namen = _konten.Keys.Where(n => n.IndexOf(teil, StringComparison.OrdinalIgnoreCase) >= 0 && n != ich.Name).OrderBy(n => n).Take(20).ToArray() });
            }
            case "/freunde/anfragen":
                if (ziel == null || ziel == ich) return Fehler(404, "Benutzer nicht gefunden.");
                if (_anfragen.Remove((ziel.Name, ich.Name))) Befreunden(ich, ziel);
                else if (!ich.Freunde.Contains(ziel.Name) && !_anfragen.Contains((ich.Name, ziel.Name))) _anfragen.Add((ich.Name, ziel.Name));
                return (200, FreundeStand(ich));
            case "/freunde/annehmen":
                if (ziel == null || !_anfragen.Remove((ziel.Name, ich.Name))) return Fehler(404, "Keine Anfrage von diesem Benutzer.");
                Befreunden(ich, ziel);
                return (200, FreundeStand(ich));
            case "/freunde/entfernen":
                if (ziel == null) return Fehler(404, "Benutzer nicht gefunden.");
                ich.Freunde.Remove(ziel.Name); ziel.Freunde.Remove(ich.Name);
                _anfragen.Remove((ich.Name, ziel.Name)); _anfragen.Remove((ziel.Name, ich.Name));
                return (200, FreundeStand(ich));
            case "/raum/einladen":
                if (ich.Raum.Length == 0) return Fehler(400, "Du bist in keinem Raum.");
                if (ziel == null || !ich.Freunde.Contains(ziel.Name)) return Fehler(404, "Nur Freunde lassen sich einladen.");
                if (!ziel.Einladungen.Any(e => e.Code == ich.Raum)) ziel.Einladungen.Add((ich.Raum, ich.Name));
                return (200, FreundeStand(ich));
            case "/raum":
                return (200, RaumStand(ich));
            case "/raum/neu":
            {
                Verlassen(ich);
                string code;
                var zufall = new Random();
                // Das Alphabet des Clients (Raumcode): ohne 0, 1, I, L und O.
                const string alphabet = "ABCDEFGHJKMNPQRSTUVWXYZ23456789";
                do code = new string(Enumerable.Range(0, 6).Select(_ => alphabet[zufall.Next(alphabet.Length)]).ToArray());
                while (_raeume.ContainsKey(code));
                var name = S("name").Trim();
                var raum = _raeume[code] = new Raum { Code = code, Name = name.Length > 0 ? name : "Raum von " + ich.Name, Inhaber = ich.Name };
                raum.Leute.Add(ich.Name);
                ich.Raum = code;
                ich.RaumSeit = DateTime.UtcNow;
                return (200, RaumStand(ich));
            }
            case "/raum/beitreten":
            {
                var code = S("code").Trim().ToUpperInvariant();
                if (!_raeume.TryGetValue(code, out var raum)) return Fehler(404, "Raum nicht gefunden.");
                if (ich.Raum != code) { Verlassen(ich); raum.Leute.Add(ich.Name); ich.Raum = code; ich.RaumSeit = DateTime.UtcNow; }
                ich.Einladungen.RemoveAll(e => e.Code == code);
                return (200, RaumStand(ich));
            }
            case "/raum/verlassen":
                Verlassen(ich);
                return (200, RaumStand(ich));
            case "/bestenliste":
            {
                // Erfahrungspunkte meldet hier nichts; gezählt werden die gemeldeten Fahrten.
                var alle = _konten.Values.OrderByDescending(k => k.Fahrgeld.Count).ThenBy(k => k.Name).ToList();
                int ab = Math.Max(0, Q("ab", 0));
                return (200, new
                {
                    beste = alle.Skip(ab).Take(Math.Max(0, Q("anzahl", 5))).Select((k, i) => new { platz = ab + i + 1, name = k.Name, xp = 0L, stufe = 1L, fahrten = (long)k.Fahrgeld.Count }).ToArray(),
                    gesamt = alle.Count, ab, eigenerPlatz = alle.IndexOf(ich) + 1,
                });
            }
            case "/ziele/tag":
                return (200, TagesZiel(ich, Q("tz", 0)));
            case "/xp/bonus":
            {
                // Am ersten Sonntag im Monat gibt es ganztägig mehr, im Raum mit anderen zwei Stunden lang.
                var heute = DateTime.UtcNow.Date;
                var teile = new List<object>();
                if (heute.DayOfWeek == DayOfWeek.Sunday && heute.Day <= 7)
                    teile.Add(new { art = "sonntag", name = "Erster Sonntag", prozent = 10.0, einheit = "xp", von = heute.ToString("o"), bis = heute.AddDays(1).ToString("o"), karten = new string[0], gilt = true, stufe = 1L });
                if (_raeume.TryGetValue(ich.Raum, out var raum) && raum.Leute.Count > 1 && DateTime.UtcNow < ich.RaumSeit.AddHours(2))
                    teile.Add(new { art = "event", name = "Gemeinsam unterwegs", prozent = 5.0 * (raum.Leute.Count - 1), einheit = "xp", von = ich.RaumSeit.ToString("o"), bis = ich.RaumSeit.AddHours(2).ToString("o"), karten = new string[0], gilt = true, stufe = 1L });
                return (200, new { ok = true, teile });
            }
            case "/werbung":
            {
                // Die Aktion läuft den Kalendermonat; Lose gibt es nur für Käufe, und alle Konten hier sind frei.
                var von = new DateTime(DateTime.UtcNow.Year, DateTime.UtcNow.Month, 1, 0, 0, 0, DateTimeKind.Utc);
                var code = Uri.EscapeDataString(ich.Name);
                return (200, new { aktiv = true, von = von.ToString("o"), bis = von.AddMonths(1).ToString("o"), code, link = $"{_http.Prefixes.First()}werben/{code}", lose = 0, gueltig = 0, offen = 0, ungueltig = 0, max = 0, karenzTage = 0, nachtragTage = 0, werber = "", nachtragbar = false });
            }
            case "/halte":
            case "/roadmap":
                if (S("karte").Length == 0 || Convert.FromBase64String(S("datei")).Length == 0) return Fehler(400, "Karte oder Datei fehlt.");
                (pfad == "/halte" ? _halte : _hintergruende)[S("karte")] = b;
                return (200, new { ok = true });
            case "/profil":
                return (200, new { username = ich.Name, gebucht = false, xp = 0L, stufe = 1L, fahrten = (long)ich.Fahrgeld.Count, letzte = new object[0] });
            case "/company/fahrgeld":
            {
                var cent = L("cent");
                if (cent <= 0 || S("schluessel").Length == 0) return Fehler(400, "Fahrgeld ohne Betrag oder Schlüssel.");
                ich.Fahrgeld.Add((DateTime.UtcNow, cent));
                // Ein freies Konto gehört zu keinem Unternehmen: gemeldet, aber nicht gebucht.
                return (200, new { ok = true, gebucht = false, cent, gemeldet = (long)ich.Fahrgeld.Count, heuteCent = ich.Fahrgeld.Where(f => f.Zeit.Date == DateTime.UtcNow.Date).Sum(f => f.Cent) });
            }
            case "/company/vorfall/stand":
                return (200, VorfallStand(ich, D("tempo_min"), L("pax")));
            case "/company/vorfall/melden":
                if (ich.Vorfall == null || ich.Vorfall.Id != L("id")) return Fehler(404, "Vorfall unbekannt.");
                if (ich.Vorfall.Zustand == "vorfall") ich.Vorfall.Zustand = "gemeldet";
                return (200, VorfallStand(ich, -1, -1));
        }
        return Fehler(404, "Unbekannter Pfad " + pfad);
    }

    private (int, object?) Funk(string was, System.Collections.Specialized.NameValueCollection q, Func<string, string> S, Func<string, bool> B, Func<string, long> L)
    {
        Funker F(string name) => _funker.TryGetValue(name, out var f) ? f : _funker[name] = new Funker();
        var ok = new { ok = true };
        switch (was)
        {
            case "/voice": F(S("user")).Voice = B("on"); return (200, ok);
            case "/nahfunk": F(S("user")).Nahfunk = B("on"); return (200, ok);
            case "/mute": F(S("user")).Mute = B("on"); return (200, ok);
            case "/broadcast":
            {
                if (!_leitstelle.Contains(S("from"))) return Fehler(403, "Durchsagen nur vom Leitstellenplatz.");
                var n = new Nachricht { Id = ++_naechsteId, Von = S("from"), Text = S("text"), An = S("an"), Zeit = DateTime.UtcNow };
                _nachrichten.Add(n);
                _durchsage = (n.Von, n.Text);
                return (200, new { ok = true, id = n.Id });
            }
            case "/quittung":
            {
                var n = _nachrichten.FirstOrDefault(x => x.Id == L("id"));
                if (n == null) return Fehler(404, "Nachricht unbekannt.");
                n.Quittung = B("ok") ? "ok" : "abgelehnt";
                return (200, ok);
            }
            case "/call":
            {
                string von = S("from"), an = S("target");
                if (!_funker.ContainsKey(an) || an.Equals(von, StringComparison.OrdinalIgnoreCase)) return Fehler(404, "Niemand dieses Namens am Funk.");
                if (_anrufe.Any(a => Dabei(a, an) || Dabei(a, von))) return (200, new { id = 0L, busy = true });
                var anruf = new Anruf { Id = ++_naechsteId, Von = von, An = an };
                _anrufe.Add(anruf);
                return (200, new { id = anruf.Id, busy = false });
            }
            case "/accept":
            {
                var anruf = _anrufe.FirstOrDefault(a => a.Id == L("id") && a.An.Equals(S("user"), StringComparison.OrdinalIgnoreCase));
                if (anruf == null) return Fehler(404, "Anruf unbekannt.");
                anruf.Zustand = "active";
                return (200, ok);
            }
            case "/decline":
            case "/end":
                _anrufe.RemoveAll(a => a.Id == L("id") && (Dabei(a, S("user")) || a.Leitstelle && a.An.Length == 0 && _leitstelle.Contains(S("user"))));
                return (200, ok);
            case "/leitstelle":
            {
                // Ohne jemanden am Leitstellenplatz, oder wer schon spricht: besetzt.
                string von = S("from");
                if (_leitstelle.Count == 0 || _anrufe.Any(a => Dabei(a, von))) return (200, new { id = 0L, busy = true });
                var anruf = new Anruf { Id = ++_naechsteId, Von = von, Leitstelle = true, Unfall = B("unfall") };
                _anrufe.Add(anruf);
                return (200, new { id = anruf.Id, busy = false });
            }
            case "/ls-accept":
            {
                var anruf = _anrufe.FirstOrDefault(a => a.Id == L("id") && a.Leitstelle && a.An.Length == 0);
                if (anruf == null || !_leitstelle.Contains(S("user"))) return Fehler(404, "Anruf unbekannt.");
                anruf.An = S("user");
                anruf.Zustand = "active";
                return (200, ok);
            }
            case "/poll":
            {
                var ich = q["user"] ?? "";
                var f = F(ich);
                long.TryParse(q["ab"], out var ab);
                // Wer fragt, ist da: so sehen ihn seine Freunde (Modus und Karte).
                _dabei[ich] = new Praesenz { Zeit = DateTime.UtcNow, Modus = q["modus"] ?? "", Karte = q["karte"] ?? "" };
                var anruf = _anrufe.FirstOrDefault(a => Dabei(a, ich));
                bool anrufer = anruf != null && anruf.Von.Equals(ich, StringComparison.OrdinalIgnoreCase);
                bool amPlatz = _leitstelle.Contains(ich);
                var ruf = amPlatz && anruf == null ? _anrufe.FirstOrDefault(a => a.Leitstelle && a.An.Length == 0) : null;
                return (200, new
                {
                    id = anruf?.Id ?? 0, state = anruf?.Zustand ?? "idle", role = anruf == null ? "" : anrufer ? "caller" : "callee",
                    other = anruf == null ? "" : anrufer ? (anruf.An.Length > 0 ? anruf.An : "Leitstelle") : anruf.Von, leitstelle = amPlatz,
                    broadcast = _durchsage is { } d ? new { from = d.Von, text = d.Text } : null,
                    lscall = ruf == null ? null : new { id = ruf.Id, from = ruf.Von, unfall = ruf.Unfall },
                    voice = f.Voice, durchsage = false, unfall = anruf?.Unfall ?? false,
                    nachrichten = _nachrichten.Where(n => n.Id > ab).Select(n => new { id = n.Id, from = n.Von, text = n.Text, an = n.An, zeit = n.Zeit, quittung = n.Quittung }).ToArray(),
                    lsBesetzt = _leitstelle.Count > 0, imDienst = amPlatz, meineKarte = "", lsLeute = _leitstelle.OrderBy(n => n).ToArray(),
                });
            }
        }
        return Fehler(404, "Unbekannter Pfad /funk" + was);
    }

    static bool Dabei(Anruf a, string name)
        => a.Von.Equals(name, StringComparison.OrdinalIgnoreCase) || a.An.Equals(name, StringComparison.OrdinalIgnoreCase);

    private Konto? KontoVon(string? key)
        => string.IsNullOrEmpty(key) ? null : _konten.Values.FirstOrDefault(k => k.Key == key);

    static string Hash(string passwort)
    {
        using var sha = SHA256.Create();
        return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(passwort)));
    }

    static void Befreunden(Konto a, Konto b) { a.Freunde.Add(b.Name); b.Freunde.Add(a.Name); }

    private void Verlassen(Konto k)
    {
        if (_raeume.TryGetValue(k.Raum, out var raum))
        {
            raum.Leute.Remove(k.Name);
            if (raum.Leute.Count == 0) _raeume.Remove(raum.Code);
            else if (raum.Inhaber == k.Name) raum.Inhaber = raum.Leute[0];
        }
        k.Raum = "";
    }

    private object RaumStand(Konto ich)
    {
        if (!_raeume.TryGetValue(ich.Raum, out var r)) return new { code = "", name = "", inhaber = "", ichInhaber = false, leute = new object[0] };
        return new { code = r.Code, name = r.Name, inhaber = r.Inhaber, ichInhaber = r.Inhaber == ich.Name, leute = r.Leute.Select(n => new { name = n }).ToArray() };
    }

    /// <summary>Wer in den letzten 10 s den Funk abgefragt hat, ist verbunden.</summary>
    private Praesenz? Da(string name) => _dabei.TryGetValue(name, out var d) && (DateTime.UtcNow - d.Zeit).TotalSeconds < 10 ? d : null;

    /// <summary>Das Ziel eines Tages: 2 bis 4 gemeldete Fahrten, je nach Tag im Jahr.</summary>
    static long Soll(DateTime tag) => 2 + tag.DayOfYear % 3;

    private object TagesZiel(Konto ich, int tz)
    {
        var heute = DateTime.UtcNow.AddMinutes(tz).Date;
        long Fahrten(DateTime tag) => ich.Fahrgeld.Count(f => f.Zeit.AddMinutes(tz).Date == tag);
        bool Geschafft(DateTime tag) => Fahrten(tag) >= Soll(tag);
        // Die Serie: Tage am Stück mit geschafftem Ziel, bis gestern oder heute.
        long tage = 0;
        for (var tag = Geschafft(heute) ? heute : heute.AddDays(-1); Geschafft(tag); tag = tag.AddDays(-1)) tage++;
        long ist = Fahrten(heute), soll = Soll(heute);
        var morgen = heute.AddDays(1);
        return new
        {
            ok = true, tag = heute.ToString("yyyy-MM-dd"),
            ziel = new
            {
                schluessel = "fahrten" + soll, titel = soll + " Fahrten am Tag", text = "Melde heute " + soll + " Fahrten mit Fahrgeld.",
                ist, soll, einheit = "Fahrten", fortschritt = (int)Math.Min(100, ist * 100 / soll), geschafft = ist >= soll, cent = soll * 100,
            },
            serie = new { tage, naechsteTage = tage + 1, naechsterTitel = Soll(morgen) + " Fahrten am Tag", naechsteCent = Soll(morgen) * 100, naechsteXp = 0L, offen = Math.Max(0, soll - ist) },
            kette = Enumerable.Range(0, 7).Select(i => heute.AddDays(i - 6)).Select(t => new
            {
                tag = t.ToString("yyyy-MM-dd"), kurz = t.ToString("ddd", System.Globalization.CultureInfo.GetCultureInfo("de-DE")), da = Geschafft(t), heute = t == heute,
            }).ToArray(),
        };
    }

    /// <summary>Vorfall und Kontrolle im Bus des Kontos, fortgeschrieben mit dem gemeldeten Stand.</summary>
    private object VorfallStand(Konto ich, double tempoMin, long pax)
    {
        var jetzt = DateTime.UtcNow;
        var v = ich.Vorfall;
        if (v != null)
        {
            // Gemeldet rückt aus, sobald jemand an der Leitstelle sitzt; ohne Einsatzkraft ist keiner unterwegs.
            if (v.Zustand == "gemeldet" && _leitstelle.Count > 0)
            {
                v.Zustand = "unterwegs";
                v.VorOrt = jetzt.AddSeconds(v.Kraft == "Keine" ? 0 : 30);
                v.Ende = v.VorOrt.Value.AddSeconds(30);
            }
            if (v.Zustand is "unterwegs" or "vorort" && v.Regel == "warten" && tempoMin > 5) { v.Zustand = "gescheitert"; v.Fertig = jetzt; }
            if (v.Zustand == "unterwegs" && jetzt >= v.VorOrt) v.Zustand = "vorort";
            if (v.Zustand == "vorort" && jetzt >= v.Ende) { v.Zustand = "fertig"; v.Fertig = jetzt; }
            if (v.Fertig < jetzt.AddSeconds(-20)) ich.Vorfall = v = null;
        }
        var k = ich.Kontrolle;
        if (k != null && k.Pax < 0 && pax >= 0) k.Pax = pax;
        if (k != null && k.Bis < jetzt.AddSeconds(-20)) ich.Kontrolle = k = null;
        // Jeder zehnte Fahrgast fährt ohne Fahrschein und zahlt 60 € erhöhtes Beförderungsentgelt.
        var ohne = Math.Max(0, k?.Pax ?? 0) / 10;
        return new
        {
            vorfall = v == null ? null : new { id = v.Id, art = v.Art, kraft = v.Kraft, regel = v.Regel, zustand = v.Zustand, vorort = v.VorOrt?.ToString("o"), ende = v.Ende?.ToString("o"), xp = 0L },
            leitstelleBesetzt = _leitstelle.Count > 0,
            kontrolle = k == null ? null : new
            {
                id = k.Id, zustand = jetzt < k.Bis ? "anbord" : "fertig", rest = (long)Math.Max(0, (k.Bis - jetzt).TotalSeconds), schwarzfahrer = (long)ohne,
                cent = ohne * 6000L, euro = (ohne * 60).ToString("0.00", System.Globalization.CultureInfo.GetCultureInfo("de-DE")), xp = 0L,
                text = jetzt < k.Bis ? $"Kontrolleure an Bord: {Math.Max(0, k.Pax)} Fahrgäste werden geprüft."
                    : $"Kontrolle beendet: {ohne} von {Math.Max(0, k.Pax)} ohne Fahrschein, {ohne * 60} € erhöhtes Beförderungsentgelt.",
            },
        };
    }

    private object FreundeStand(Konto ich) => new
    {
        freunde = ich.Freunde.OrderBy(n => n).Select(n => _konten[n]).Select(f => new
        {
            name = f.Name, imRaum = ich.Raum.Length > 0 && f.Raum == ich.Raum, status = Da(f.Name)?.Modus ?? "", karte = Da(f.Name)?.Karte ?? "",
            eingeladen = ich.Raum.Length > 0 && f.Einladungen.Any(e => e.Code == ich.Raum),
        }).ToArray(),
        anfragenRein = _anfragen.Where(a => a.An == ich.Name).Select(a => a.Von).ToArray(),
        anfragenRaus = _anfragen.Where(a => a.Von == ich.Name).Select(a => a.An).ToArray(),
        einladungen = ich.Einladungen.Where(e => _raeume.ContainsKey(e.Code)).Select(e => new { code = e.Code, von = e.Von, name = _raeume[e.Code].Name, karte = "" }).ToArray(),
    };
}
