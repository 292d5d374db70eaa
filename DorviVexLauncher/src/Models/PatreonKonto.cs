/*
 * Plain data holder for the signed-in account and its session; every string property starts empty,
 * never null, and the flags and tier start at false and zero.
 */
namespace DorviVex.Launcher.Models;

/// <summary>Das angemeldete Patreon-Konto samt Sitzung des Zwischendienstes.</summary>
public class PatreonKonto
{
    public string Name { get; set; } = "";
    public string BildUrl { get; set; } = "";
    public bool Unterstuetzer { get; set; }
    public bool Inhaber { get; set; }
    public int Stufe { get; set; }
    public string StufenName { get; set; } = "";
    public string Sitzung { get; set; } = "";
}
