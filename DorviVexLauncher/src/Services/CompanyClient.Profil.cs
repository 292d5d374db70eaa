using System.Net.Http;
using System.Text; using System.Text.Json;
using System.Text.Json.Serialization;
namespace DorviVex.Launcher.Services;
public static partial class CompanyClient
{
    /// <summary>
    /// Profile as the server sends it. Optional fields fall back to their defaults when absent. The
    /// -1 defaults for XpStufeAb and XpStufeBis mean "no range from the server". The level bar uses
    /// the server's range only when XpStufeAb is at least 0 and XpStufeBis is above it. Otherwise
    /// it buckets Xp by XpJeStufe: Xp 2350 with XpJeStufe 1000 gives the range 2000 to 3000, so
    /// StufeAnteil is 0.35 and BisZurNaechsten is 650. If XpJeStufe is 0 or less, the range is (0,
    /// 0), StufeAnteil is 0, and the bar stays empty instead of dividing by zero.
    /// </summary>
    public sealed record Profil([property: JsonPropertyName("username")] string Username, [property: JsonPropertyName("gebucht")] bool Gebucht,
        [property: JsonPropertyName("xp")] long Xp, [property: JsonPropertyName("stufe")] long Stufe, [property: JsonPropertyName("xpJeStufe")] long XpJeStufe,
        [property: JsonPropertyName("fahrten")] long Fahrten, [property: JsonPropertyName("meter")] long Meter, [property: JsonPropertyName("puenktlich")] long Puenktlich,
        [property: JsonPropertyName("xpWoche")] long XpWoche, [property: JsonPropertyName("fahrtenWoche")] long FahrtenWoche, [property: JsonPropertyName("meterWoche")] long MeterWoche,
        [property: JsonPropertyName("zuletzt")] string Zuletzt = "", [property: JsonPropertyName("naechster")] string Naechster = "",
        [property: JsonPropertyName("letzte")] List<MeineFahrt>? Letzte = null, [property: JsonPropertyName("linien")] List<MeineLinie>? Linien = null,
        [property: JsonPropertyName("xpStufeAb")] long XpStufeAb = -1, [property: JsonPropertyName("xpStufeBis")] long XpStufeBis = -1,
        [property: JsonPropertyName("sekunden")] long Sekunden = 0, [property: JsonPropertyName("tage")] long Tage = 0, [property: JsonPropertyName("serie")] long Serie = 0)
    {
        /// <summary>Wo dein Stufenbalken steht: von der untersten XP-Schwelle deiner Stufe bis zur obersten. Die Welt sagt, wo die Stufe aufhört – das hier ist nur der Balken bis dahin, nicht die Stufenzahl.</summary>
        private (long Ab, long Bis) Spanne => XpStufeBis > XpStufeAb && XpStufeAb >= 0
            ? (XpStufeAb, XpStufeBis)
            : XpJeStufe > 0 ? ((Xp - Xp % XpJeStufe), (Xp - Xp % XpJeStufe + XpJeStufe)) : (0, 0);
        /// <summary>Wie voll der Stufenbalken ist, 0,00–1,00 – für den Balken.</summary>
        public double StufeAnteil => Spanne.Bis > Spanne.Ab ? Math.Clamp((double)(Xp - Spanne.Ab) / (Spanne.Bis - Spanne.Ab), 0, 1) : 0;
        /// <summary>
        /// Never negative. It is 0 once Xp has reached the upper bound, and 0 for the (0, 0)
        /// fallback range whenever Xp is 0 or more.
        /// </summary>
        public long BisZurNaechsten => Spanne.Bis > Xp ? Spanne.Bis - Xp : 0;
    }
    public sealed partial record MeineFahrt;
    public sealed record MeineLinie([property: JsonPropertyName("linie")] string Linie, [property: JsonPropertyName("fahrten")] long Fahrten, [property: JsonPropertyName("xp")] long Xp, [property: JsonPropertyName("puenktlich")] long Puenktlich, [property: JsonPropertyName("prozent")] long Prozent);
    /// <summary>Eine noch nicht gefahrene Linie: auf welcher Karte die Strecke liegt, welche Linie sie ist und wann sie die Welt bekommen hat — seit dem zählt die erste Fahrt.</summary>
    public sealed record FreieLinie([property: JsonPropertyName("karte")] string Karte, [property: JsonPropertyName("linie")] string Linie, [property: JsonPropertyName("seit")] string Seit, [property: JsonPropertyName("art")] string Art);
    /// <summary>Der Balken der Abmeldeseite. Eine Zeile pro Linie, die deine Fahrten auf die Strecken-JSONs dieses Rechners gelegt haben; wo die Welt noch keine Linie nennt, rechnet der Launcher die aus den Haltestellen aus und schickt beides fertig vorsortiert mit — der Server hat die JSONs nicht und weiß also nicht, wie viele Linien die Karte hat und welche davon noch zu haben sind. Die Linie, die aus deinem vorsichtigen Offset gerechnet wird, bekommt die `zweifel` – dass die vereinfachte Verfolgung sie übersieht, ist wahrscheinlich, deshalb rät der Balken sie nicht in die Karte.</summary>
    public sealed record LinienBalken([property: JsonPropertyName("gesamt")] long Gesamt, [property: JsonPropertyName("gestartet")] long Gestartet,
        [property: JsonPropertyName("betreut")] long Betreut, [property: JsonPropertyName("frisch")] long Frisch, [property: JsonPropertyName("alt")] long Alt,
        [property: JsonPropertyName("zweifel")] long Zweifel, [property: JsonPropertyName("zweifelFrisch")] bool ZweifelFrisch,
        [property: JsonPropertyName("mitAltenNummern")] bool MitAltenNummern,
        [property: JsonPropertyName("frei")] List<FreieLinie> Frei, [property: JsonPropertyName("umgestellt")] List<FreieLinie> Umgestellt,
        [property: JsonPropertyName("zugeschriebenFahrten")] long ZugeschriebenFahrten = 0, [property: JsonPropertyName("zugeschriebenLinien")] long ZugeschriebenLinien = 0);
}
