using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
namespace JalbeRo;

/// <summary>Leitstellenfunk: Durchsage (Broadcast) und 1:1-Anruf zwischen den Busfahrern. Anrufe
/// laufen über den stateless-Server (Polling statt Push) - kein IP/Port, nichts öffentlich erreichbar.</summary>
public sealed class FunkClient
{
    /// <summary>
    /// One shared client with a 6 s timeout serves every request, including the poll.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(6) };
    private readonly string _base;
    private readonly string _me;
    private long _callId;
    private CancellationTokenSource? _cts;

    /// <summary>Quittier-Frist in Sekunden (Zeitablauf = nicht quittiert).</summary>
    public const double QuittungSekunden = 10;

    /// <summary>Längere Frist für die Pflicht-Meldung "Anschluss sichern".</summary>
    public const double AnschlussQuittungSekunden = 30;

    private long _quittungFertig;   // diese Nachricht nicht erneut quittieren (nach Klick/Ablauf)

    /// <summary>
    /// Null counts as no match. Leading whitespace and letter case are ignored.
    /// </summary>
    private static bool IstAnschluss(string text)
        => (text ?? "").TrimStart().StartsWith("Anschluss sichern", StringComparison.OrdinalIgnoreCase);

    /// <summary>Aktive Quittierung? (Broadcast von der Leitstelle, der noch nichts gemeldet wurde.)</summary>
    public bool QuittungLaeuft => QuittungOffen != 0 && DateTime.UtcNow < _quittungBis;

    /// <summary>Sekunden bis zum Ablauf (für die Anzeige).</summary>
    public int QuittungRest => QuittungLaeuft ? Math.Max(0, (int)Math.Ceiling((_quittungBis - DateTime.UtcNow).TotalSeconds)) : 0;

    /// <summary>Anzeige-Text mit Restzeit, z.B. "Meldung: bei Grünauer ... (8 s)".</summary>
    public string QuittungAnzeige => QuittungLaeuft ? $"{QuittungText}  ({QuittungRest} s)" : "";
    public long LsCallId { get; private set; }
    public bool LsCallUnfall { get; private set; }
    public bool CallUnfall { get; private set; }

    /// <summary>Nahfunk an (reichweitenbegrenzt).</summary>
    public bool NahfunkOn { get; private set; }
    public async Task SetVoice(bool on)
    {
        // The local value and Changed are set even if the post fails.
        VoiceOn = on;
        try { await Post("/funk/voice", new { user = _me, on }); } catch { }
        Changed?.Invoke();
    }

    public async Task SetNahfunk(bool on)
    {
        NahfunkOn = on;
        try { await Post("/funk/nahfunk", new { user = _me, on }); } catch { }
        Changed?.Invoke();
    }

    /// <summary>Mikrofon an/aus (Privatmodus): alle anderen hören mich nicht, ich höre sie noch.</summary>
    public bool SelfMuted { get; private set; }
    /// <summary>Eigener Sprach-Modus (/STANDARD Push-to-Talk · /FUNK Dauersprache) - zum Abgleich mit dem der Zentrale.</summary>
    public bool VoiceOn { get; private set; }
    /// <summary>Zentrale sendet gerade durch.</summary>
    public bool DurchsageLaeuft { get; private set; }

    public async Task SetMute(bool on)
    {
        SelfMuted = on;
        try { await Post("/funk/mute", new { user = _me, on }); } catch { }
        Changed?.Invoke();
    }

    /// <summary>Wird gefeuert, wenn sich der Zustand geändert hat (UI aktualisieren).</summary>
    public event Action? Changed;

    /// <summary>Durchsage an alle senden (mit eigener Karte).</summary>
    public async Task SendBroadcast(string text)
    {
        // Blank text is not sent. Surrounding whitespace is removed before sending.
        if (string.IsNullOrWhiteSpace(text)) return;
        try { await Post("/funk/broadcast", new { from = _me, text = text.Trim(), karte = Karte }); } catch { }
    }

    /// <summary>Laufende Meldung quittieren (ok) oder ablehnen; danach nicht erneut anfordern.</summary>
    public async Task Quittieren(bool ok)
    {
        var id = QuittungOffen;
        if (id == 0) return;
        // Local state is cleared before the post. The prompt disappears even if the server is
        // unreachable.
        QuittungOffen = 0; QuittungText = ""; _quittungBis = DateTime.MinValue;
        // The id is remembered so the poll never reopens the same message after a click or
        // timeout.
        _quittungFertig = id;
        try { await Post("/funk/quittung", new { user = _me, karte = Karte, id, ok }); } catch { }
    }

    /// <summary>Die Leitstelle anrufen (optional als Unfall-Meldung).</summary>
    public async Task CallLeitstelle(bool unfall = false)
    {
        try
        {
            var r = await (await Post("/funk/leitstelle", new { from = _me, karte = Karte, unfall })).Content.ReadFromJsonAsync<CallResp>();
            // Note is "besetzt" only while the Changed handlers run, and is empty again right
            // after.
            if (r is not null && r.busy) { Note = "besetzt"; Changed?.Invoke(); Note = ""; return; }
            if (r is not null && r.id > 0)
            {
                _callId = r.id; State = "ringing"; Role = "caller"; Other = "Leitstelle";
                CallUnfall = unfall;
                Changed?.Invoke();
            }
        }
        catch { }
    }

    public async Task AcceptLeitstelle()
    {
        // 0 means there is no incoming control-room call, and nothing is sent.
        var id = LsCallId;
        if (id > 0) try { await Post("/funk/ls-accept", new { user = _me, id }); } catch { }
    }

    public async Task DeclineLeitstelle()
    {
        var id = LsCallId;
        if (id > 0) try { await Post("/funk/decline", new { user = _me, id }); } catch { }
    }

    public FunkClient(string apiBase, string me, string key = "")
    {
        _base = apiBase.TrimEnd('/');
        _me = me;
        Key = key ?? "";
    }
    private HttpRequestMessage Anfrage(HttpMethod art, string pfad, object? inhalt = null)
    {
        var req = new HttpRequestMessage(art, _base + pfad);
        if (inhalt != null) req.Content = JsonContent.Create(inhalt);
        var k = Key.Trim();
        // The header is sent only when the key is not blank. A key made only of spaces behaves
        // like no key.
        if (k.Length > 0) req.Headers.TryAddWithoutValidation("Authorization", "JalbeRo " + k);
        return req;
    }
    private Task<HttpResponseMessage> Post(string pfad, object inhalt, CancellationToken t = default)
        => Http.SendAsync(Anfrage(HttpMethod.Post, pfad, inhalt), t);

    /// <summary>
    /// Aktuelle Karte des Busfahrers (nur für die Dispatcher-Karte relevant). Die liefert die Erkennung:
    /// *.bsp, *.sli, leer = Launcher.
    /// </summary>
    public string Karte { get; set; } = "";
    /// <summary>Eigene Linie (nur Fahrer). Beim Einschwenken am Server hinterlegt, damit Anrufe eindeutig bleiben.</summary>
    public string MeineLinie { get; set; } = "";

    /// <summary>ohne = Fahrer (Holding), mit = Disponent (erscheint in „Leitstelle besetzt“, sieht alle Busse).</summary>
    public string Modus { get; set; } = "launcher";

    /// <summary>Disponent angemeldet? false = Leitstelle nicht besetzt (Hinweis + Anruf-Versuch sofort abgebrochen).</summary>
    public bool LeitstelleBesetzt { get; private set; } = true;

    /// <summary>Namen der Disponenten an den Leitstellen (ChefLeitstelle + LeitstelleRelk, jede Sitzung).</summary>
    public IReadOnlyList<string> Disponenten { get; private set; } = Array.Empty<string>();

    /// <summary>Bin ich gerade personell an einer Leitstellenkarte (LS oder RELK) &#8211; per
    /// ImDienst ODER eigenem Karten-Eintrag.
    /// ImDienst überlebt Karten-Wechsel und Prozess-Neustarts, mein Karten-Eintrag überbrückt das
    /// Reporter-Intervall: "Leitstellen-Funk"/VoiceOn dürfen auch im Fenster Leitst/RELK nicht
    /// zwischendurch ausgehen.</summary>
    public bool AmLeitstellenplatz => ImDienst || MeineLeitstellenKarte.Length > 0;
    public bool ImDienst { get; private set; }
    public bool IsLeitstelle { get; private set; }
    public string MeineLeitstellenKarte { get; private set; } = "";

    public string State { get; private set; } = "idle";
    public string Other { get; private set; } = "";
    public string Role { get; private set; } = "";      // caller | callee
    public string Note { get; private set; } = "";      // z. B. "besetzt"

    // Anruf-Empfang an einer Leitstelle (nur bei MIR am Laptop/Client)
    public string LsCallFrom { get; private set; } = "";
    public string Broadcast { get; private set; } = "";
    public string BroadcastFrom { get; private set; } = "";
    public string QuittungText { get; private set; } = "";      // laufende Blockmeldung
    public long QuittungOffen { get; private set; }             // ungemeldete Nachricht (vom Broadcast)
    private DateTime _quittungBis = DateTime.MinValue;          // UTC-Ende der laufenden Quittier-Frist
    private long _postfachAb;                       // Cursor: nur Nachrichten NACH diesem Wert holen
    public List<Nachricht> Postfach { get; } = new();

    /// <summary>Zugangs-Schlüssel (gleiches Token wie beim Reporter, mp-config.env).
    /// Leer = Server ohne BUSDRIVER_KEY (alte Installation) → alles wie früher, nur Anrufe
    /// eindeutig per Name. Mit Schlüssel: Identität + Rechte (Leitstelle schalten) werden SERVERSEITIG geprüft.</summary>
    public string Key { get; set; } = "";

    /// <summary>Lebenszeichen, solange der Schalter einrastet (Nahfunk HÖR ZU, Mikrofon An) - der Server schaltet ein Aus-sein von selbst ab.</summary>
    private DateTime _naechsterHerzschlag = DateTime.MinValue;

    public void Start()
    {
        Stop();
        _cts = new CancellationTokenSource();
        // The loop is started without awaiting and runs until its token is cancelled. Start calls
        // Stop first, so the previous loop's token is already cancelled.
        PollLoop(_cts.Token);
    }
    public void Stop()
    {
        // Switches that are on are reset locally and reported as off to the server. These posts
        // are not awaited, so Stop returns at once.
        if (NahfunkOn) { NahfunkOn = false; try { Post("/funk/nahfunk", new { user = _me, on = false }); } catch { } }
        if (SelfMuted) { SelfMuted = false; try { Post("/funk/mute", new { user = _me, on = false }); } catch { } }
        if (VoiceOn) { VoiceOn = false; try { Post("/funk/voice", new { user = _me, on = false }); } catch { } }
        try { _cts?.Cancel(); } catch { }
        _cts = null;
        // Call state is reset only locally here. The server is not told to end the call.
        State = "idle"; Other = ""; Role = ""; Note = "";
        _callId = 0;
        CallUnfall = false;
    }
    public async Task Call(string target)
    {
        if (string.IsNullOrWhiteSpace(target)) return;
        try
        {
            var r = await (await Post("/funk/call", new { from = _me, target })).Content.ReadFromJsonAsync<CallResp>();
            if (r is not null && r.busy) { Note = "besetzt"; Changed?.Invoke(); Note = ""; return; }
            if (r is not null && r.id > 0)
            {
                // The callee's name is shown until the poll delivers the server's state.
                _callId = r.id; State = "ringing"; Role = "caller"; Other = target;
                Changed?.Invoke();
            }
        }
        catch { }
    }
    public async Task Accept()
    {
        if (_callId > 0)
            try { await Post("/funk/accept", new { user = _me, id = _callId }); } catch { }
    }
    public async Task Decline()
    {
        // The id is cleared first, so a second Decline sends nothing.
        var id = _callId; _callId = 0;
        if (id > 0) try { await Post("/funk/decline", new { user = _me, id }); } catch { }
    }
    public async Task Hangup()
    {
        var id = _callId; _callId = 0;
        // Local state goes idle before the server call, so the UI ends the call even if /funk/end
        // fails. Changed fires only if a call was actually active.
        if (State != "idle") { State = "idle"; Other = ""; Role = ""; CallUnfall = false; Changed?.Invoke(); }
        if (id > 0) try { await Post("/funk/end", new { user = _me, id }); } catch { }
    }

    private async Task PollLoop(CancellationToken t)
    {
        while (!t.IsCancellationRequested)
        {
            if (DateTime.UtcNow >= _naechsterHerzschlag)
            {
                // The heartbeat reuses the 10 s acknowledgement deadline as its interval. It
                // re-sends only the switches that are currently on. The posts are not awaited, so
                // a slow server never delays the poll.
                _naechsterHerzschlag = DateTime.UtcNow.AddSeconds(QuittungSekunden);
                if (NahfunkOn) { try { Post("/funk/nahfunk", new { user = _me, on = true }, t); } catch { } }
                if (SelfMuted) { try { Post("/funk/mute", new { user = _me, on = true }, t); } catch { } }
            }
            try
            {
                using var antwort = await Http.SendAsync(Anfrage(HttpMethod.Get,
                    $"/funk/poll?user={Uri.EscapeDataString(_me)}&karte={Uri.EscapeDataString(Karte)}&modus={Uri.EscapeDataString(Modus)}&ab={_postfachAb}"), t);
                // Zugang verweigert (Plugin noch nicht aktualisiert, Busfahrer-Rechner) - leise warten
                if (antwort.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                {
                    // On 401/403 the loop waits 30 s instead of 1.5 s and skips all state updates.
                    // Cancelling during the wait ends the loop.
                    try { await Task.Delay(30000, t); } catch { break; }
                    continue;
                }
                antwort.EnsureSuccessStatusCode();
                var r = await antwort.Content.ReadFromJsonAsync<PollResp>(t);
                bool changed = false;
                // NEUE Nachrichten (Cursor: erst anzeigen, wenn ALLE Nachrichten bis dahin) → Block
                if (r?.nachrichten is not null)
                    foreach (var n in r.nachrichten)
                        if (n.id > _postfachAb)
                        {
                            // The cursor moves past every newer message, including ones not
                            // addressed to me, so those are never fetched again. This assumes the
                            // server returns ids in ascending order.
                            _postfachAb = n.id;
                            if (GehtMichAn(n.an))
                            {
                                Postfach.Add(new Nachricht(n.id, n.from ?? "", n.text ?? "", n.zeit.ToLocalTime(), n.an ?? "", n.quittung ?? ""));
                                while (Postfach.Count > 30) Postfach.RemoveAt(0);
                                changed = true;
                                // Quittierungs-Anforderung vom Broadcast (Leitstellen-Tab) - NUR für den
                                // Busfahrer (an=Fahrer), sonst quittieren alle an allen Plätzen einen Anschluss
                                if ((n.quittung ?? "").Length == 0 && n.id != _quittungFertig &&
                                    string.Equals((n.an ?? "").Trim(), _me, StringComparison.OrdinalIgnoreCase))
                                {
                                    // neue Meldung → Quittier-Frist starten
                                    QuittungOffen = n.id;
                                    QuittungText = n.text ?? "";
                                    // The deadline depends on the text. "Anschluss sichern ..."
                                    // gets 30 s and anything else gets 10 s, counted from the
                                    // moment this poll sees the message.
                                    _quittungBis = DateTime.UtcNow.AddSeconds(IstAnschluss(QuittungText) ? AnschlussQuittungSekunden : QuittungSekunden);
                                }
                            }
                        }
                // Leitstellen-Status (für "ich bin Versetzter/Fahrer/Leitstelle")
                var lsNeu = r?.leitstelle ?? false;
                if (lsNeu != IsLeitstelle) { IsLeitstelle = lsNeu; changed = true; }
                // Personal am Leitstellenplatz (multiple Besetzung) - überlebt Reporter-Neustart
                var dNeu = r?.imDienst ?? false;
                if (dNeu != ImDienst) { ImDienst = dNeu; changed = true; }
                var meinePlatte = r?.meineKarte ?? "";
                if (meinePlatte != MeineLeitstellenKarte) { MeineLeitstellenKarte = meinePlatte; changed = true; }
                // Dispatcher-Status (Hinweis + Anrufversuche abbrechen, wenn keiner dran ist)
                var besetztNeu = r?.lsBesetzt ?? true;
                if (besetztNeu != LeitstelleBesetzt) { LeitstelleBesetzt = besetztNeu; changed = true; }
                // Angemeldete Disponenten (für den 1:1-Anruf am Fahrer-Laptop)
                var lsLeuteNeu = r?.lsLeute ?? new List<string>();
                // The list is replaced when the count differs or a name is missing, ignoring case.
                // Order alone never triggers Changed.
                if (lsLeuteNeu.Count != Disponenten.Count
                    || !lsLeuteNeu.All(n => Disponenten.Contains(n, StringComparer.OrdinalIgnoreCase)))
                { Disponenten = lsLeuteNeu; changed = true; }
                var bc = r?.broadcast?.text ?? "";
                var bcFrom = r?.broadcast?.from ?? "";
                // The sender is updated only together with a change in text. A new sender with the
                // same text is not picked up.
                if (bc != Broadcast) { Broadcast = bc; BroadcastFrom = bcFrom; changed = true; }
                var voiceNeu = r?.voice ?? false;
                // The server value overrides what SetVoice set locally, so the switch reflects the
                // server's state after the next poll.
                if (voiceNeu != VoiceOn) { VoiceOn = voiceNeu; changed = true; }
                var dsNeu = r?.durchsage ?? false;
                if (dsNeu != DurchsageLaeuft)
                {
                    DurchsageLaeuft = dsNeu; changed = true;
                    // The beep plays only when an announcement starts, not on every poll while it
                    // runs.
                    if (dsNeu) { try { Piepton.Spielen(); } catch { } }
                }
                var lsId = r?.lscall?.id ?? 0L;
                var fromName = r?.lscall?.from ?? "";
                var unfallNeu = r?.lscall?.unfall ?? false;
                // Changed fires only when the caller or the accident flag changes. The id is still
                // refreshed on every round, so AcceptLeitstelle always uses the latest one.
                if (fromName != LsCallFrom || unfallNeu != LsCallUnfall)
                { LsCallId = lsId; LsCallFrom = fromName; LsCallUnfall = unfallNeu; changed = true; }
                else LsCallId = lsId;

                var st = r?.state ?? "idle";
                if (st == "idle")
                {
                    // When the server reports idle, the local call is dropped, including _callId.
                    // Accept or Hangup then has no id to send.
                    if (State != "idle") { State = "idle"; Other = ""; Role = ""; _callId = 0; CallUnfall = false; changed = true; }
                }
                else
                {
                    // r cannot be null here, because a null response gives st = "idle" and takes
                    // the other branch.
                    if (st != State || (r!.other ?? "") != Other || (r.role ?? "") != Role || r.unfall != CallUnfall) changed = true;
                    _callId = r.id;
                    State = st; Other = r.other ?? ""; Role = r.role ?? "";
                    CallUnfall = r.unfall;
                }
                if (changed) Changed?.Invoke();
            }
            catch { /* Server gerade nicht erreichbar → nächste Runde */ }
            // A failed request, a non-success status or bad JSON lands in the catch above. The
            // loop then waits the normal 1.5 s and polls again.
            try { await Task.Delay(1500, t); } catch { break; }
        }
    }
    private record CallResp(long id, bool busy);
    private record BroadcastResp(string from, string text);
    private record LsCallResp(long id, string from, bool unfall = false);
    private record NachrichtResp(long id, string from, string text, string an, DateTime zeit, string? quittung = null);
    /// <summary>Postfach-Eintrag: Absender, Text, Zeit, Empfänger und Quittung.</summary>
    public readonly record struct Nachricht(long Id, string Von, string Text, DateTime Zeit, string An = "", string Quittung = "");
    private record PollResp(long id, string state, string role, string other, bool leitstelle,
                            BroadcastResp? broadcast, LsCallResp? lscall, bool voice, bool durchsage, bool unfall = false,
                            List<NachrichtResp>? nachrichten = null, bool lsBesetzt = true, bool imDienst = false,
                            string? meineKarte = null, List<string>? lsLeute = null);

    /// <summary>
    /// Geht die Nachricht diesem Fahrer? "" = alle, "Linie:LINIE" = Linie, sonst exakter Name (wie bisher).
    /// Static, damit es ohne Server (Logik-Sweep) prüfbar bleibt.
    /// </summary>
    internal static bool NachrichtFuerMich(string? an, string? ich, string? meineLinie)
    {
        var a = (an ?? "").Trim();
        // Null or blank means the message goes to everyone.
        if (a.Length == 0) return true;                                        // alle
        const string linie = "Linie:";
        if (a.StartsWith(linie, StringComparison.OrdinalIgnoreCase))
        {
            // "Linie: 12" matches MeineLinie " 12 ". An empty number after the prefix matches
            // nobody, even a driver with no line.
            var nr = a[linie.Length..].Trim();
            return nr.Length > 0 && string.Equals(nr, (meineLinie ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }
        // Without a prefix, the whole value must equal my name, ignoring case.
        return string.Equals(a, ich ?? "", StringComparison.OrdinalIgnoreCase);   // bisher: exakter Name
    }

    private bool GehtMichAn(string? an) => NachrichtFuerMich(an, _me, MeineLinie);
}
