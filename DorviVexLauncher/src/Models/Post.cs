namespace DorviVex.Launcher.Models;

/// <summary>Ein Beitrag (News oder Patreon), wie ihn news.php und der Patreon-Dienst liefern.</summary>
public class Post
{
    public string Id { get; set; } = "";
    /// <summary>"news" oder "patreon".</summary>
    public string Kanal { get; set; } = "news";
    public string Projekt { get; set; } = "DorviVex";
    public string Titel { get; set; } = "";
    public string Teaser { get; set; } = "";
    public string Text { get; set; } = "";
    public string BildUrl { get; set; } = "";
    public string LinkUrl { get; set; } = "";
    public string LinkText { get; set; } = "";
    public DateTime Datum { get; set; } = DateTime.Today;
    public List<string> Punkte { get; set; } = new();
    public bool Neu { get; set; }
    public bool Angeheftet { get; set; }
    public bool Entwurf { get; set; }
    public bool Oeffentlich { get; set; }

    /// <summary>Eine eigene Kopie, auch der Punkteliste, damit das Formular das Original nicht ändert.</summary>
    public Post Kopie()
    {
        var p = (Post)MemberwiseClone();
        p.Punkte = new List<string>(Punkte);
        return p;
    }
}
