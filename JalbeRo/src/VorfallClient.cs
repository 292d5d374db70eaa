using System.Net.Http.Json;

namespace JalbeRo;

/// Die Vorfall-Seite eines Busfahrers: das Plugin meldet, wo der Bus steht (Stand alle
/// paar Sekunden); der Dienst sagt zurück, welcher Vorfall läuft, wann der Bus vor Ort
/// steht und wann er fertig ist, dazu den Stand einer Kontrolle an Bord.
public sealed class VorfallClient
{
    /// <summary>
    /// One shared client for every instance. Requests are awaited one after another, so a reply
    /// that takes the full 6 s stretches a cycle to about 11 s instead of 5 s.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(6) };
    private readonly string _basis;
    private CancellationTokenSource? _cts;

    public VorfallClient(string basis)
    {
        // Without the trailing slash, appending "/company/..." cannot produce a double slash.
        _basis = basis.TrimEnd('/');
    }

    public string Key { get; set; } = "";
    // Standort in Worten
    public string Karte { get; set; } = "";
    public string Linie { get; set; } = "";
    public string Umlauf { get; set; } = "";
    public int Pax { get; set; } = -1;
    public string Halt { get; set; } = "";

    /// Was das Plugin an Dienst und Halt vorliegt — mit dem Stand gemeldet.
    public bool ImDienst { get; set; }
    public bool AmTerminus { get; set; }

    /// Tempo, gemeldet zwischen Sendezyklen (km/h): letzter Wert und die
    /// kleinste Geschwindigkeit seit der letzten Meldung — Innehalten zählt, auch
    /// wenn nur alle paar Sekunden gemeldet wird. Das Minimum nimmt der Stand
    /// und beginnt danach von vorn.
    private float _tempo = -1f, _tempoMin = -1f;
    public void TempoMelden(float kmh)
    {
        _tempo = kmh;
        // A negative minimum means nothing has been recorded since the last take, so the first
        // reading always sets it.
        if (_tempoMin < 0f || kmh < _tempoMin) _tempoMin = kmh;
    }

    /// <summary>
    /// This returns the minimum and resets it to -1. If no speed was reported during a cycle, -1 is
    /// sent as tempo_min.
    /// </summary>
    private float TempoMinNehmen()
    {
        float m = _tempoMin;
        _tempoMin = -1f;
        return m;
    }

    /// Meldeort (x/z) und der nächste Halt.
    public float X { get; set; }
    public float Z { get; set; }
    public long HaltId { get; set; }

    public bool Einzel { get; set; }

    /// Bis wann der Bus angehalten ist (vom Dienst gemeldet).
    public DateTime AnhaltenBis { get; private set; } = DateTime.MinValue;

    /// Die Kontrolle an Bord: Zustand und ihr Anzeigetext, sobald er sich ändert
    /// (NimmKontrolleText holt ihn ab).
    public string KontrolleZustand { get; private set; } = "";
    private volatile string _kontrolleText = "";

    /// Solange die Kontrolle an Bord läuft, ihr Text; "" sonst.
    public string KontrolleDauerText { get; private set; } = "";

    public string Zustand { get; private set; } = ""; public string Art { get; private set; } = ""; public string Kraft { get; private set; } = ""; public string Regel { get; private set; } = ""; public DateTime VorOrt { get; private set; } = DateTime.MinValue; public DateTime Ende { get; private set; } = DateTime.MinValue; public long Id { get; private set; }
    /// Die Leitwarte ist gerade am Platz — meldet der Dienst.
    public bool LeitstelleBesetzt { get; private set; }
    /// Die gesammelten Erfahrungspunkte.
    public long Xp { get; private set; }

    /// Meldet eine Notiz (Diagnose) ans Protokoll.
    public Action<string>? Protokoll { get; set; }
    private void Notiz(string text) { Hosting.Notiz(text); try { Protokoll?.Invoke(text); } catch { } }

    /// Meldet den laufenden Vorfall an die Leitstelle (Id 0 = keiner).
    public async Task Melden()
    {
        if (Id == 0 || Key.Length == 0) { Notiz($"Vorfall melden: geht nicht (Id={Id}, Schluessel {(Key.Length==0?"fehlt":"da")})."); return; }
        try
        {
            var r = await Http.PostAsJsonAsync(_basis + "/company/vorfall/melden",
                new { key = Key, id = Id });
            if (r.IsSuccessStatusCode)
            {
                var e = await r.Content.ReadFromJsonAsync<StandResp>();
                // LeitstelleBesetzt keeps its last known value rather than the flag in this reply.
                // A null body clears the incident.
                Uebernehmen(e?.vorfall, LeitstelleBesetzt);
                Notiz($"Vorfall {Id} an die Leitstelle gemeldet.");
            }
            else Notiz($"Vorfall {Id} melden: der Dienst antwortete mit {(int)r.StatusCode}.");
        }
        catch (Exception ex) { Notiz($"Vorfall {Id} melden: {ex.Message}"); }
    }
    /// Meldet alle 5 s den Stand; die Antwort setzt Vorfall und Kontrolle.
    private async Task Schleife(CancellationToken t)
    {
        while (!t.IsCancellationRequested)
        {
            if (Key.Length > 0)
            {
                try
                {
                    // Die kleinste Geschwindigkeit seit der letzten Meldung (Innehalten
                    // zählt, auch wenn nur alle paar Sekunden gemeldet wird) neben der
                    // des Augenblicks.
                    float tempoMin = TempoMinNehmen();
                    // The minimum is taken before the request is awaited. Readings that arrive
                    // during the request therefore count toward the next cycle.
                    float tempo = _tempo;
                    // PostAsJsonAsync uses the web defaults, so the inferred name HaltId goes out
                    // as "haltId". Explicit snake_case names stay as written.
                    var r = await Http.PostAsJsonAsync(_basis + "/company/vorfall/stand",
                        new { key = Key,
                            karte = Karte, im_dienst = ImDienst,
                            linie = Linie, umlauf = Umlauf, x = X, z = Z,
                            terminus = AmTerminus, tuer = TuerOffen, pax = Pax,
                            HaltId, halt = Halt, einzel = Einzel, tempo, tempo_min = tempoMin,
                            am_start = AmStart,
                            pax_unmessbar = PaxUnmessbar, }, t);
                    if (r.IsSuccessStatusCode)
                    {
                        var e = await r.Content.ReadFromJsonAsync<StandResp>(t);
                        // An empty body or missing fields clear the incident (Id 0) and set
                        // LeitstelleBesetzt to false.
                        Uebernehmen(e?.vorfall, e?.leitstelleBesetzt ?? false);
                        KontrolleUebernehmen(e?.kontrolle);
                    }
                }
                catch { /* Dienst mal nicht da — weiter versuchen */ }
            }
            // The wait also runs while Key is empty, so a key that is set later is picked up
            // within 5 s. Cancelling throws here, and that ends the loop.
            try { await Task.Delay(TimeSpan.FromSeconds(5), t); } catch { break; }
        }
    }

    private void Uebernehmen(VorfallResp? v, bool besetzt)
    {
        long id = v?.id ?? 0;
        string z = v?.zustand ?? "", a = v?.art ?? "", k = v?.kraft ?? "",
            re = v?.regel ?? "";
        var vo = Zeit(v?.vorort); var en = Zeit(v?.ende);
        long xp = v?.xp ?? 0;
        var anb = Zeit(v?.anhaltenBis);
        bool ang = (v?.angehalten ?? "").Length > 0;
        // Changed fires only when at least one field differs. Repeated identical replies raise no
        // event.
        bool anders = id != Id || z != Zustand || a != Art
            || k != Kraft || re != Regel || besetzt != LeitstelleBesetzt
            || vo != VorOrt || en != Ende || xp != Xp || anb != AnhaltenBis || ang != Angehalten;
        Id = id; Zustand = z; Art = a; Kraft = k; Regel = re;
        LeitstelleBesetzt = besetzt; VorOrt = vo; Ende = en; Xp = xp; AnhaltenBis = anb; Angehalten = ang;
        if (anders) Changed?.Invoke();
    }
    public event Action? Changed;

    // ── Angehalten ─────────────────────────────────────

    /// Ob der Bus gerade angehalten ist (vom Dienst gemeldet).
    public bool Angehalten { get; private set; }

    /// Sekunden (positiv) bis AnhaltenBis, solange der Bus nicht angehalten ist; sonst 0.
    public double AnhaltenRestSekunden()
    {
        // While the bus is stopped, or no time was sent (MinValue), there is nothing to count
        // down.
        if (Angehalten || AnhaltenBis == DateTime.MinValue) return 0;
        var sek = (AnhaltenBis - DateTime.UtcNow).TotalSeconds;
        return sek > 0 ? sek : 0;
    }

    private void KontrolleUebernehmen(KontrolleResp? k)
    {
        string z = k?.zustand ?? "";
        long id = k?.id ?? 0;
        var text = k?.text ?? "";
        // The text is replaced only when the check's id or state changes and the new text is not
        // empty. Polls that repeat the same check do not hand the text out again.
        bool neu = id != KontrolleId || z != KontrolleZustand;
        KontrolleId = id; KontrolleZustand = z; KontrolleRest = k?.rest ?? 0;
        if (neu && text.Length > 0) _kontrolleText = text;
        // This text is refreshed on every reply, unlike the one-shot text.
        KontrolleDauerText = z == "anbord" ? text : "";       // nur solange die Kontrolle an Bord läuft
    }

    public long KontrolleId { get; private set; }
    public long KontrolleRest { get; private set; }

    /// Holt den neuen Kontrolltext ab (einmalig).
    public string NimmKontrolleText()
    { var t = _kontrolleText; _kontrolleText = ""; return t; }

    /// Wartet der Bus noch auf die Ankunft (unterwegs, noch keine Zeit vor Ort).
    public bool WartetAufTerminus => Zustand == "unterwegs" && VorOrt == DateTime.MinValue;

    /// Am Startpunkt eingetroffen — mit dem Stand gemeldet.
    public bool AmStart { get; set; }

    /// Die Türen stehen offen — mit dem Stand gemeldet.
    public bool TuerOffen { get; set; }

    /// Die Fahrgäste an Bord lassen sich nicht zählen — mit dem Stand gemeldet.
    public bool PaxUnmessbar { get; set; }

    /// <summary>
    /// Null or unparsable input gives MinValue, which the callers treat as "no time". A value
    /// without zone information is treated as local time before it is converted to UTC.
    /// </summary>
    private static DateTime Zeit(string? s) =>
        DateTime.TryParse(s, null, System.Globalization.DateTimeStyles.RoundtripKind,
            out var d) ? d.ToUniversalTime() : DateTime.MinValue;

    /// Sekunden (positiv) bis zum nächsten Ereignis: Ankunft vor Ort oder Ende vor Ort.
    /// 0 wenn keins ansteht.
    public double RestSekunden()
    {
        // Only "unterwegs" and "vorort" have a target time. Every other state returns 0.
        var bis = (Zustand == "unterwegs" ? VorOrt
                  : Zustand == "vorort" ? Ende
                  : DateTime.MinValue);
        if (bis == DateTime.MinValue) return 0;
        var sek = (bis - DateTime.UtcNow).TotalSeconds;
        return sek > 0 ? sek : 0;
    }
    public void Start()
    {
        // The running loop is cancelled first, so repeated Start calls never leave two loops
        // sending.
        Stop();
        _cts = new CancellationTokenSource();
        _ = Schleife(_cts.Token);
    }
    public void Stop()
    {
        try { _cts?.Cancel(); } catch { }
        _cts = null;
    }
    private record VorfallResp(long id, string art, string kraft, string regel, string zustand,
        string? vorort, string? ende, long xp,
        string? anhaltenBis = null, string? angehalten = null);
    private record KontrolleResp(long id, string zustand, long rest, long schwarzfahrer,
        long cent, string euro, long xp, string text);
    private record StandResp(VorfallResp? vorfall, bool leitstelleBesetzt, KontrolleResp? kontrolle);
}
