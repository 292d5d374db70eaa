using System.Security.Cryptography;
using System.Text;

namespace JalbeRo;

/// <summary>
/// Schützt das gemerkte Passwort mit der Datenschutz-API des Benutzers (DPAPI unter Windows,
/// Monos Schlüsselablage sonst), so steht in den Einstellungen nie das Passwort selbst.
/// </summary>
public static class Secret
{
    public static string Protect(string klar)
        => Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(klar), null, DataProtectionScope.CurrentUser));

    /// <summary>Der Klartext, oder "" bei leerem oder unlesbarem Text.</summary>
    public static string Unprotect(string geschuetzt)
    {
        if (string.IsNullOrEmpty(geschuetzt)) return "";
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(geschuetzt), null, DataProtectionScope.CurrentUser));
        }
        catch { return ""; }
    }
}
