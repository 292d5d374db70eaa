using System.Text;

namespace JalbeRo;

/// <summary>Stand einer Zeigersuche: wohin der Befund geschrieben wird und welche Werte gesucht sind (Name, Wert).</summary>
public struct ZeigerScan
{
    public StringBuilder sb;
    public IEnumerable<(string, uint)> targets;
}
