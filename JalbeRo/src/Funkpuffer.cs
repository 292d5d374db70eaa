namespace JalbeRo;

/// <summary>
/// Der Jitterpuffer eines Sprechers: sortiert die Bloecke nach ihrer Folge, laeuft erst mit
/// drei wartenden Bloecken los und gibt je Takt einen heraus; ein fehlender wird zu Stille.
/// </summary>
public sealed class Funkpuffer
{
    private const int Vorlauf = 3;
    private const int Hoechstens = 25;

    private readonly SortedDictionary<int, byte[]> _bloecke = new();
    private int _naechste;

    public bool Laeuft { get; private set; }
    public int Wartend => _bloecke.Count;
    public int Loecher { get; private set; }
    public int ZuSpaet { get; private set; }

    public void Rein(int folge, byte[] block)
    {
        // Schon gespielt oder als Loch uebergangen.
        if (Laeuft && folge < _naechste) { ZuSpaet++; return; }
        if (_bloecke.ContainsKey(folge)) return;
        _bloecke[folge] = block;
        // Zu voll: das Aelteste weg, und die Wiedergabe setzt dahinter an.
        while (_bloecke.Count > Hoechstens) _bloecke.Remove(_bloecke.Keys.First());
        if (Laeuft) _naechste = Math.Max(_naechste, _bloecke.Keys.First());
    }

    /// <summary>Der naechste Block, oder null: vor dem Vorlauf, fuer ein Loch, oder wenn
    /// nichts mehr wartet (dann wird wieder gesammelt).</summary>
    public byte[]? Raus()
    {
        if (!Laeuft)
        {
            if (_bloecke.Count < Vorlauf) return null;
            Laeuft = true;
            _naechste = _bloecke.Keys.First();
        }
        if (_bloecke.Count == 0) { Laeuft = false; return null; }
        int folge = _naechste++;
        if (_bloecke.TryGetValue(folge, out var block)) { _bloecke.Remove(folge); return block; }
        Loecher++;
        return null;
    }
}
