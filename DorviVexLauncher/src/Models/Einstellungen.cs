namespace DorviVex.Launcher.Models;

/// <summary>Die Einstellungen des Launchers (einstellungen.json, siehe EinstellungenSpeicher).</summary>
public class Einstellungen
{
    public string ApiBasis { get; set; } = "";
    public string RedaktionsSchluessel { get; set; } = "";
    public bool PatreonAutomatisch { get; set; } = true;
    public string UpdateBasis { get; set; } = "";
    public bool UpdatePruefen { get; set; } = true;
    public PatreonKonto? PatreonKonto { get; set; }

    // Platz des Hauptfensters; Breite oder Höhe 0 heißt: noch nie gemerkt.
    public double FensterX { get; set; }
    public double FensterY { get; set; }
    public double FensterBreite { get; set; }
    public double FensterHoehe { get; set; }
    public bool FensterMaximiert { get; set; }
}
