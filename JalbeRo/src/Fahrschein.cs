namespace JalbeRo;

/// <summary>
/// Ein Fahrschein des Ticketpacks der Karte: Name, Preis in Euro und wie oft Fahrgäste ihn
/// wollen (Anteil, wie <see cref="Tarif.Posten"/>; 0 oder weniger: nicht gekauft).
/// </summary>
internal sealed record Fahrschein(string Name, float Preis, float Wahrscheinlichkeit);
