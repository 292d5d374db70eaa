using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace JalbeRo;

/// <summary>
/// Anmeldung am gemeinsamen Datendienst - eine Stelle fuer Leiste und Einstellungsfenster.
/// </summary>
public static class Hosting
{
    /// <summary>Nimmt die Notizen entgegen.</summary>
    public static Action<string>? Mitschrift;

    public static Func<string, bool>? OmsiMitKarte;

    public static bool ImLauncher { get; set; }

    /// <summary>
    /// Wird ausgeloest, wenn eine Anmeldung mit Nutzername feststeht.
    /// </summary>
    public static event Action? Angemeldet;

    /// <summary>Die Anmeldung kommt mit einem Schluessel.</summary>
    public static bool HatSchluessel { get; set; }

    /// <summary>
    /// Ob die Anmeldung geklaert ist - unterscheidet "keiner angemeldet" von "noch nicht bekannt".
    /// </summary>
    public static bool KontoGeprueft { get; private set; }
    public static event Action? KontoGeklaert;

    public static bool IstFree { get; private set; }

    internal static void KontoGesetzt(string benutzer, bool hatSchluessel = false, string schluessel = "", bool free = false)
    {
        AngemeldetAls = benutzer ?? "";
        HatSchluessel = hatSchluessel;
        Schluessel = schluessel ?? "";
        IstFree = free;
        // Zuerst geprueft, dann angemeldet.
        KontoGeprueft = true;
        // Angemeldet fires only for a nonempty user name; KontoGeklaert fires in every case.
        if (AngemeldetAls.Length > 0) Angemeldet?.Invoke();
        KontoGeklaert?.Invoke();
    }

    /// <summary>Notiz an die Mitschrift geben.</summary>
    public static void Notiz(string text)
    {
        try { Mitschrift?.Invoke(text); } catch { }
    }

    /// <summary>
    /// Liest die gemerkte Anmeldung und prueft sie am Server; ohne gemerkte oder
    /// gueltige Anmeldung kommt kein Konto zurueck.
    /// </summary>
    internal static async Task<(Account?, string)> GespeicherteAnmeldungAsync()
    {
        // Without the remember flag, stored credentials are ignored even if present.
        if (Settings.Get("remember", "0") != "1") return (null, "");
        string benutzer = Settings.Get("accountuser", "");
        string pass = Secret.Unprotect(Settings.Get("passenc", ""));
        if (benutzer.Length == 0 || pass.Length == 0) return (null, "");
        try
        {
            var (ok, _, konto) = await Backend.LoginAsync(benutzer, pass);
            if (ok && konto != null) return (konto, pass);
        }
        catch { }
        return (null, "");
    }

    /// <summary>
    /// Meldet mit der gemerkten Anmeldung an, ohne nachzufragen.
    /// </summary>
    public static async Task<bool> StilleAnmeldungAsync()
    {
        // An existing key means a login is already in place, so no new server request is made.
        if (Schluessel.Length > 0) return true;
        var (konto, _) = await GespeicherteAnmeldungAsync();
        if (konto == null) return false;
        KontoGesetzt(konto.Username, konto.MpKey.Length > 0, konto.MpKey, konto.Free);
        return true;
    }

    public static void Abmelden()
    {
        // Die gemerkte Anmeldung vergessen.
        try { Settings.Save(new Dictionary<string, string> { ["remember"] = "0", ["accountuser"] = "", ["passenc"] = "" }); }
        catch { }
        KeinKonto();
    }

    /// <summary>
    /// Es gibt kein Konto.
    /// </summary>
    internal static void KeinKonto()
    {
        AngemeldetAls = "";
        HatSchluessel = false;
        Schluessel = "";
        IstFree = false;
        // Marked checked anyway: this state means nobody is logged in, as opposed to still
        // unknown.
        KontoGeprueft = true;
        KontoGeklaert?.Invoke();
    }

    public static string AngemeldetAls { get; set; } = "";
    public static string Schluessel { get; private set; } = "";
}
