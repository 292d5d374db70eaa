namespace DorviVex.Launcher.Views;

// Die Rechte, die ein Mitglied hält — HatRecht sieht darin nach.
internal struct MitgliedsRechte
{
    public IEnumerable<string> hat;
}
