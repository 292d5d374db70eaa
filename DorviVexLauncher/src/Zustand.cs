using System.ComponentModel;
using DorviVex.Launcher.Models;
using DorviVex.Launcher.Services;

namespace DorviVex.Launcher;

/// <summary>
/// Der gemeinsame Stand aller Seiten: Einstellungen, Patreon-Konto und die geladenen Beiträge.
/// Jede Änderung meldet PropertyChanged, damit die Seiten neu füllen.
/// </summary>
public sealed class Zustand : INotifyPropertyChanged
{
    public static Zustand Aktuell { get; } = new();

    public event PropertyChangedEventHandler? PropertyChanged;

    public Einstellungen Einstellungen { get; private set; }
    public ContentClient Client { get; private set; }
    public PatreonQuelle Feed { get; private set; }

    /// <summary>Der Reiter, mit dem das Hauptfenster öffnet (--seite).</summary>
    public string Startreiter { get; set; } = "";

    /// <summary>Die Seite, die ein einzeln gestarteter Client dem laufenden Launcher hinterlassen hat
    /// (launcher_seite_wunsch, etwa "mp"); einmal genommen, ist der Wunsch gelöscht. Leer: kein Wunsch.</summary>
    public static string SeitenwunschNehmen()
    {
        var wunsch = JalbeRo.Settings.Get("launcher_seite_wunsch", "");
        if (wunsch.Length > 0) JalbeRo.Settings.Vergessen("launcher_seite_wunsch");
        return wunsch;
    }

    /// <summary>Alle Beiträge vom Server, Entwürfe eingeschlossen.</summary>
    public List<Post> Alle { get; } = new();

    // Zuletzt vom Patreon-Dienst geholte Beiträge.
    private List<Post> _feed = new();

    private Zustand()
    {
        Einstellungen = EinstellungenSpeicher.Laden();
        Client = new ContentClient(Einstellungen);
        Feed = new PatreonQuelle(Einstellungen);
    }

    public PatreonKonto? Konto => Einstellungen.PatreonKonto;

    /// <summary>Redigieren geht nur mit dem Schlüssel der Redaktion.</summary>
    public bool DarfRedigieren => !string.IsNullOrWhiteSpace(Einstellungen.RedaktionsSchluessel);

    public IEnumerable<Post> Beitraege => Alle.Where(p => !p.Entwurf);
    public IEnumerable<Post> News => Beitraege.Where(p => p.Kanal != "patreon");
    public IEnumerable<Post> Patreon => Beitraege.Where(p => p.Kanal == "patreon");

    /// <summary>Patreon-Beiträge, die noch nicht als Beitrag (gleicher Titel) übernommen sind.</summary>
    public IEnumerable<Post> FeedNeu => _feed.Where(f => !Alle.Any(p => p.Titel == f.Titel));

    public void EinstellungenUebernehmen(Einstellungen e)
    {
        Einstellungen = e;
        EinstellungenSpeicher.Speichern(e);
        Client = new ContentClient(e);
        Feed = new PatreonQuelle(e);
        Geaendert(nameof(Einstellungen));
    }

    /// <summary>Holt die Beiträge neu und, wenn eingestellt, die Patreon-Beiträge.</summary>
    public async Task AktualisierenAsync()
    {
        var (posts, _) = await Client.HolenAsync();
        Alle.Clear();
        Alle.AddRange(posts);
        if (Einstellungen.PatreonAutomatisch)
            _feed = (await Feed.HolenAsync()).Liste;
        Geaendert(nameof(Alle));
    }

    private void Geaendert(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
