namespace JalbeRo;

/// <summary>Ein Spielserver aus der Serverliste des Backends.</summary>
public sealed class ServerEntry
{
    public string Name = "";
    public string Host = "";
    public int Port;

    /// <summary>Der Eintrag, wie ihn die Serverauswahl zeigt.</summary>
    public string Display => $"{Name}  ({Host}:{Port})";
}
