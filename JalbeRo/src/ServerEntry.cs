namespace JalbeRo;

/// <summary>Ein Spielserver aus der Serverliste des Backends.</summary>
public sealed class ServerEntry
{
    public string Name = "";
    public string Host = "";
    public int Port;

    /// <summary>Spieler und Laufzeit aus ServerDirectory.Query; -1 = offline, null = noch nicht gefragt.</summary>
    public int? Spieler, Ping;

    /// <summary>Der Eintrag, wie ihn die Serverauswahl zeigt.</summary>
    public string Display => $"{Name}  ({Host}:{Port})" + (Spieler is null ? ""
        : Spieler < 0 ? "  · " + Loc.T("offline")
        : "  · " + string.Format(Loc.T("online · {0} Spieler"), Spieler) + $" · {Ping} ms");
}
