/*
 * Translates German text sent by the server into the launcher's current language for display, and
 * falls back to the server's German wherever no translation applies. T first maps the language
 * code to a column index from 0 to 3, which matches the order of the four strings in every table
 * entry. It then tries an exact lookup in Genau on the trimmed text, then walks the Muster regexes
 * in array order and fills the captured pieces into the translated template. Kennt answers only
 * whether either table recognises a sentence, whatever the current language. Both tables are
 * static, read-only and built once when the class is first used.
 */
using System.Text.RegularExpressions;

namespace DorviVex.Launcher.Services;

/// <summary>
/// Die Antworten des Servers kommen auf Deutsch zurück und werden 1:1 in der Sprechblase
/// gezeigt. Der Server sendet Deutsch; hier wird der bekannte Satz in die Landessprache übersetzt.
/// Kennt der Launcher den Satz nicht (ein neuer Text, ein veränderter), bleibt er Deutsch –
/// schlechter wird es dadurch nicht; da kommt er wenigstens her.
/// </summary>
internal static class Servertexte
{
    /// <summary>
    /// Returns the translated sentence, or the input unchanged when there is nothing to translate,
    /// when the language has no column, or when neither table knows the text. Exact entries in
    /// Genau take priority over patterns, so a sentence listed in both is always taken from Genau.
    /// Captured parts are inserted as the server sent them, so names and German fragments inside a
    /// sentence stay untouched. For example, "Dafür fehlt dir das Recht „Werkstatt“." hits Genau
    /// and becomes the fully English "You do not have the “workshop” right.", while a right not
    /// listed there goes through the pattern and keeps its German name between the quotes.
    /// </summary>
    internal static string T(string vomServer)
    {
        // A null input returns null, and an empty or whitespace-only input is returned exactly as
        // given, with no trimming. This also skips reading the language and scanning both tables
        // for text that can never be found.
        if (string.IsNullOrWhiteSpace(vomServer))
            return vomServer;

        // Only the exact lowercase codes "en", "fr", "es" and "pt" get a column, because string
        // cases in a switch compare ordinally. "EN", "de", a regional form such as "en-GB", or a
        // null Lang all fall to the discard arm and give -1. The numbers are positions in each
        // string array: a new language must get the next index and a fifth string in every entry
        // of both tables, or indexing that entry throws IndexOutOfRangeException.
        int sprache = JalbeRo.Loc.Lang switch
        {
            "en" => 0,
            "fr" => 1,
            "es" => 2,
            "pt" => 3,
            _ => -1,
        };
        // With no matching column, and that includes German, the server text is already what
        // should be shown. It is returned untouched, including any surrounding whitespace, before
        // any table work is done.
        if (sprache < 0)
            return vomServer;

        // Both the dictionary keys and the regexes expect the bare sentence with no padding.
        // Trimming means a reply such as "Karte fehlt.\n" or " Kein Text. " still matches. The
        // trimmed copy is only used for matching: when nothing matches, the caller gets the
        // original string back.
        string satz = vomServer.Trim();
        // Dictionary lookup uses the default ordinal, case-sensitive comparer, so the key has to
        // equal the server sentence character for character. For example "Dafuer fehlt eine
        // Stufe." and a "Dafür" spelling would be separate keys. If a found entry has an empty
        // string in this column, the method does not return here and goes on to the patterns, so a
        // regex could still translate that sentence.
        if (Genau.TryGetValue(satz, out var genau) && genau[sprache].Length > 0)
            return genau[sprache];

        // Patterns are tried in array order and the first successful one wins, so order is part of
        // the behaviour. The two "Disponiert" patterns must stay above the general trip patterns.
        // With "Fahrt Linie 7 · Nordring · Disponiert +15 %", the general pattern would also
        // match: its greedy first group takes "7 · Nordring" and its second group takes
        // "Disponiert +15 %", leaving the German word in the output. Any new, more specific
        // pattern must go above the broader pattern it overlaps.
        foreach (var (muster, uebersetzung) in Muster)
        {
            // Every regex is anchored with ^ and $, so only a whole sentence counts, not a
            // sentence that merely contains the pattern. The regexes are built without options, so
            // matching is case-sensitive, and "." does not cross a line break inside a multi-line
            // reply.
            Match treffer = muster.Match(satz);
            // A failed match moves on to the next pattern. A match whose template for this
            // language is empty also moves on, instead of returning German. A later, broader
            // pattern can therefore still produce a translation for a sentence whose first
            // matching pattern has no text in this column.
            if (!treffer.Success || uebersetzung[sprache].Length == 0)
                continue;
            // The template holds positional placeholders {0}, {1} and so on, and each one refers
            // to a capture group by its number minus one. They may appear in any order or more
            // than once. For example "Auf (.+) gibt es noch (\d+) offenen? Dienste?…" puts {1}
            // before {0} in English, giving "There are still 3 open duties on Nordring…".
            string text = uebersetzung[sprache];
            // Group 0 is the whole match, so counting starts at 1 and group i fills placeholder
            // {i-1}. Groups written as (?:ä|ae) are non-capturing and do not shift the numbers. An
            // optional group that did not take part, such as ( · Multiplayer)?, has an empty
            // Value, so its placeholder simply disappears. For example, "Fahrt · Ring" turns "Trip
            // · {0}{1}" into "Trip · Ring", and "Fahrt · Ring · Multiplayer" gives "Trip · Ring ·
            // Multiplayer".
            for (int i = 1; i < treffer.Groups.Count; i++)
                text = text.Replace("{" + (i - 1) + "}", treffer.Groups[i].Value);
            // Returns right after the first successful pattern has been filled in. A placeholder
            // that names a group the regex does not have stays as literal text, because no loop
            // pass replaces it.
            return text;
        }
        // Neither table gave a usable translation, so the original untrimmed server text is shown
        // in German. The same happens for new or reworded server sentences, since both tables
        // match only the exact wording they hold.
        return vomServer;
    }

    /// <summary>
    /// Reports whether a sentence is covered by either table, using the same trimming and the same
    /// order as T: Genau first, then the regexes. Unlike T, it ignores the current language and
    /// does not check whether any translation string is empty. So it can return true for a sentence
    /// that T would still return in German because the matching column is empty.
    /// </summary>
    internal static bool Kennt(string satz)
    {
        // Null becomes an empty string before trimming, so Kennt never throws on null input,
        // whereas T returns null. An empty or whitespace-only input becomes "", which is not a key
        // in Genau. No regex can match it either, since each one needs at least one literal
        // character or a (.+) group, so the result is false.
        satz = (satz ?? "").Trim();
        // This uses the same ordinal, case-sensitive key comparison as the lookup in T. Only the
        // key's presence counts here; the translation strings are never read.
        if (Genau.ContainsKey(satz))
            return true;
        // The translation arrays are discarded here. Only whether some regex matches matters, so
        // the order of the patterns cannot change the result of Kennt, even though it does change
        // what T returns.
        foreach (var (muster, _) in Muster)
        {
            // IsMatch only needs to know whether there is a match, so no capture groups are read
            // and no template is filled. Each call still runs every pattern in turn until one
            // succeeds, so a sentence that nothing recognises costs a full pass over the whole
            // array.
            if (muster.IsMatch(satz))
                return true;
        }
        // Reached only when the sentence is not a key and none of the patterns matches, so it has
        // no known translation in any language.
        return false;
    }

    // Erst der einfache gleiche Satz, dann die Muster.
    private static readonly (Regex Muster, string[] Uebersetzung)[] Muster = new (Regex, string[])[]
    {
        // Disponierte Fahrten. Beide Muster stehen vor den Fahrt-Mustern darunter – die fangen
        // nur den allgemeinen Fall.
        (new Regex(@"^Fahrt Linie (.+) · (.+?)( · Multiplayer)? · Disponiert \+(\d+) %$"), [
            "Trip line {0} · {1}{2} · dispatched +{3} %",
            "Course ligne {0} · {1}{2} · planifié +{3} %",
            "Viaje línea {0} · {1}{2} · planificado +{3} %",
            "Viagem linha {0} · {1}{2} · escalado +{3} %"]),
        (new Regex(@"^Fahrt · (.+?)( · Multiplayer)? · Disponiert \+(\d+) %$"), [
            "Trip · {0}{1} · dispatched +{2} %",
            "Course · {0}{1} · planifié +{2} %",
            "Viaje · {0}{1} · planificado +{2} %",
            "Viagem · {0}{1} · escalado +{2} %"]),

        (new Regex(@"^Wagen (\d+) muss dafür in der Werkstatt des Firmenhofs stehen\.$"), [
            "Vehicle {0} has to stand in the company yard workshop for that.",
            "Le véhicule {0} doit être à l’atelier du site pour cela.",
            "El vehículo {0} tiene que estar en el taller de la sede para eso.",
            "O veículo {0} tem de estar na oficina da sede para isso."]),
        (new Regex(@"^Firmenhof: Hof gereinigt \((.+)\), \+(\d+) Betriebspunkte\.$"), [
            "Company yard: yard swept ({0}), +{1} company points.",
            "Site : cour balayée ({0}), +{1} points d’entreprise.",
            "Sede: patio barrido ({0}), +{1} puntos de empresa.",
            "Sede: pátio varrido ({0}), +{1} pontos da empresa."]),
        (new Regex(@"^Dafür fehlt dir das Recht „(.+)“\.$"), [
            "You do not have the “{0}” right.",
            "Vous n’avez pas le droit « {0} ».",
            "No tienes el permiso «{0}».",
            "Para isso falta a permissão „{0}“."]),
        (new Regex(@"^Eigene Dienste gehen nur für heute \((.+)\)\.$"), [
            "Own duties are only possible for today ({0}).",
            "Les services personnels ne sont possibles que pour aujourd’hui ({0}).",
            "Los turnos propios solo son posibles para hoy ({0}).",
            "Serviços próprios só são possíveis para hoje ({0})."]),
        (new Regex(@"^Fahrt Linie (.+) · (.+?)( · Multiplayer)?$"), [
            "Trip line {0} · {1}{2}",
            "Course ligne {0} · {1}{2}",
            "Viaje línea {0} · {1}{2}",
            "Viagem linha {0} · {1}{2}"]),
        (new Regex(@"^Fahrt · (.+?)( · Multiplayer)?$"), [
            "Trip · {0}{1}",
            "Course · {0}{1}",
            "Viaje · {0}{1}",
            "Viagem · {0}{1}"]),
        (new Regex(@"^Ausschreibung gewonnen · Linie (.+) auf (.+)$"), [
            "Tender won · line {0} on {1}",
            "Appel d’offres gagné · ligne {0} sur {1}",
            "Licitación ganada · línea {0} en {1}",
            "Licitação vencida · linha {0} em {1}"]),
        (new Regex(@"^Wochenliga Platz (\d+) · Woche ab (.+)$"), [
            "Weekly league place {0} · week from {1}",
            "Ligue hebdo, place {0} · semaine du {1}",
            "Liga semanal, puesto {0} · semana desde {1}",
            "Liga semanal, lugar {0} · semana a partir de {1}"]),
        (new Regex(@"^Busstellplätze: (\d+) Plätze$"), [
            "Bus bays: {0} spaces",
            "Places de bus : {0}",
            "Plazas de autobús: {0}",
            "Vagas de ônibus: {0}"]),

        // Die Freigaben nach Betriebsstufe.
        (new Regex(@"^Alle (\d+) Mitgliederplätze sind belegt \(Betriebsstufe (\d+)\)\. Mehr ab Stufe (\d+) – (.+)\.$"), [
            "All {0} member places are taken (company level {1}). More from level {2} – {3}.",
            "Les {0} places de membre sont prises (niveau {1}). Davantage à partir du niveau {2} – {3}.",
            "Las {0} plazas de miembro están ocupadas (nivel {1}). Más desde el nivel {2} – {3}.",
            "Todas as {0} vagas de membro estão ocupadas (nível {1}). Mais a partir do nível {2} – {3}."]),
        (new Regex(@"^Alle (\d+) Mitgliederplätze sind belegt \(Betriebsstufe (\d+)\)\.$"), [
            "All {0} member places are taken (company level {1}).",
            "Les {0} places de membre sont prises (niveau {1}).",
            "Las {0} plazas de miembro están ocupadas (nivel {1}).",
            "Todas as {0} vagas de membro estão ocupadas (nível {1})."]),
        (new Regex(@"^Auf Betriebsstufe (\d+) sind (\d+) Fahrtgebiete? möglich\. Mehr ab Stufe (\d+) – (.+)\.$"), [
            "Company level {0} allows {1} operating area(s). More from level {2} – {3}.",
            "Le niveau {0} permet {1} secteur(s). Davantage à partir du niveau {2} – {3}.",
            "El nivel {0} permite {1} zona(s) de servicio. Más desde el nivel {2} – {3}.",
            "O nível {0} permite {1} área(s) de operação. Mais a partir do nível {2} – {3}."]),
        (new Regex(@"^Auf Hauptlinien bewerben sich Betriebe ab Stufe (\d+) – (.+)\. Euer Betrieb steht auf Stufe (\d+)\.$"), [
            "Companies can bid for main lines from level {0} – {1}. Your company is at level {2}.",
            "Les entreprises postulent aux lignes principales à partir du niveau {0} – {1}. Votre entreprise est au niveau {2}.",
            "Las empresas licitan líneas principales desde el nivel {0} – {1}. Vuestra empresa está en el nivel {2}.",
            "As empresas concorrem a linhas principais a partir do nível {0} – {1}. Sua empresa está no nível {2}."]),
        (new Regex(@"^Auf Ausschreibungen bewerben sich Betriebe ab Stufe (\d+) – (.+)\. Euer Betrieb steht auf Stufe (\d+)\.$"), [
            "Companies can bid for tenders from level {0} – {1}. Your company is at level {2}.",
            "Les entreprises postulent aux appels d’offres à partir du niveau {0} – {1}. Votre entreprise est au niveau {2}.",
            "Las empresas licitan desde el nivel {0} – {1}. Vuestra empresa está en el nivel {2}.",
            "As empresas concorrem a licitações a partir do nível {0} – {1}. Sua empresa está no nível {2}."]),
        (new Regex(@"^„(.+)“ gibt es ab Betriebsstufe (\d+) – (.+)\. Euer Betrieb steht auf Stufe (\d+)\.$"), [
            "“{0}” is available from company level {1} – {2}. Your company is at level {3}.",
            "« {0} » est disponible à partir du niveau {1} – {2}. Votre entreprise est au niveau {3}.",
            "«{0}» está disponible desde el nivel {1} – {2}. Vuestra empresa está en el nivel {3}.",
            "“{0}” está disponível a partir do nível {1} – {2}. Sua empresa está no nível {3}."]),
        (new Regex(@"^Der Gebrauchtmarkt öffnet ab Betriebsstufe (\d+) – (.+)\. Euer Betrieb steht auf Stufe (\d+)\.$"), [
            "The used market opens at company level {0} – {1}. Your company is at level {2}.",
            "Le marché de l’occasion ouvre au niveau {0} – {1}. Votre entreprise est au niveau {2}.",
            "El mercado de segunda mano abre en el nivel {0} – {1}. Vuestra empresa está en el nivel {2}.",
            "O mercado de usados abre no nível {0} – {1}. Sua empresa está no nível {2}."]),
        (new Regex(@"^Der Betrag muss zwischen 1\.000 und (.+) Euro liegen \(Kreditrahmen auf Betriebsstufe (\d+)\)\.$"), [
            "The amount must be between 1,000 and {0} euros (credit limit at company level {1}).",
            "Le montant doit être compris entre 1 000 et {0} euros (plafond au niveau {1}).",
            "El importe debe estar entre 1.000 y {0} euros (límite de crédito en el nivel {1}).",
            "O valor deve ficar entre 1.000 e {0} euros (limite de crédito no nível {1})."]),
        (new Regex(@"^Damit waeret ihr ueber der Kreditgrenze \((.+) Euro auf Betriebsstufe (\d+)\)\.$"), [
            "That would put you over the credit limit ({0} euros at company level {1}).",
            "Cela vous ferait dépasser la limite de crédit ({0} euros au niveau {1}).",
            "Eso os pondría por encima del límite de crédito ({0} euros en el nivel {1}).",
            "Com isso vocês passariam do limite de crédito ({0} euros no nível {1})."]),
        (new Regex(@"^Aufstieg auf Stufe (\d+) — (.+)! Neu: (.+)\.$"), [
            "Promoted to level {0} — {1}! New: {2}.",
            "Promotion au niveau {0} — {1} ! Nouveau : {2}.",
            "¡Ascenso al nivel {0} — {1}! Nuevo: {2}.",
            "Promoção para o nível {0} — {1}! Novo: {2}."]),

        (new Regex(@"^Auf (.+) hat euer Betrieb seinen Sitz – verlegt zuerst den Sitz\.$"), [
            "Your company has its seat on {0} – move the seat first.",
            "Votre entreprise a son siège sur {0} – déplacez d’abord le siège.",
            "Vuestra empresa tiene su sede en {0}: trasladad primero la sede.",
            "A sede da sua empresa fica em {0} – mudem a sede primeiro."]),
        (new Regex(@"^Auf (.+) gibt es noch (\d+) offenen? Dienste? – zuerst fahren oder löschen\.$"), [
            "There are still {1} open duties on {0} – drive or delete them first.",
            "Il reste {1} service(s) ouvert(s) sur {0} – effectuez-les ou supprimez-les d’abord.",
            "Todavía hay {1} servicio(s) abierto(s) en {0}: hacedlos o borradlos primero.",
            "Ainda há {1} serviço(s) em aberto em {0} – façam ou apaguem primeiro."]),
        (new Regex(@"^Auf (.+) fahrt ihr eine gewonnene Ausschreibung – das Gebiet bleibt bis zum Ende der Saison\.$"), [
            "You are running a won tender on {0} – the area stays until the end of the season.",
            "Vous exploitez un appel d’offres remporté sur {0} – le secteur reste jusqu’à la fin de la saison.",
            "Operáis una licitación ganada en {0}: la zona se mantiene hasta el final de la temporada.",
            "Vocês operam uma licitação vencida em {0} – a área fica até o fim da temporada."]),
        (new Regex(@"^Fahrtgebiet (.+) abgegeben \((.+)\)\.$"), [
            "Operating area {0} given up ({1}).",
            "Secteur {0} abandonné ({1}).",
            "Zona de servicio {0} cedida ({1}).",
            "Área de operação {0} devolvida ({1})."]),
        (new Regex(@"^Auf (.+) habt ihr kein Fahrtgebiet\.$"), [
            "You have no operating area on {0}.",
            "Vous n’avez pas de secteur sur {0}.",
            "No tenéis zona de servicio en {0}.",
            "Vocês não têm área de operação em {0}."]),
        (new Regex(@"^Auf (.+) steht zu der Zeit kein freier Wagen auf dem Hof\.$"), [
            "No free vehicle is at the depot on {0} at that time.",
            "Aucun véhicule libre au dépôt sur {0} à cette heure-là.",
            "No hay ningún vehículo libre en la cochera de {0} a esa hora.",
            "Não há nenhum veículo livre na garagem de {0} nesse horário."]),
        (new Regex(@"^Bei (.+) laeuft schon ein Vorfall\.$"), [
            "{0} already has an incident running.",
            "Un incident est déjà en cours chez {0}.",
            "{0} ya tiene un incidente en curso.",
            "{0} já tem uma ocorrência em andamento."]),
        (new Regex(@"^Der Dienst ist schon an (.+) vergeben\.$"), [
            "The duty is already assigned to {0}.",
            "Le service est déjà attribué à {0}.",
            "El servicio ya está asignado a {0}.",
            "O serviço já está atribuído a {0}."]),
        (new Regex(@"^Die Fahrt um (.+) ist schon dabei\.$"), [
            "The trip at {0} is already included.",
            "La course de {0} est déjà incluse.",
            "El viaje de las {0} ya está incluido.",
            "A viagem das {0} já está incluída."]),
        (new Regex(@"^Die Fahrt um (.+) aus Umlauf (.+) ist schon eingeteilt\.$"), [
            "The trip at {0} from rotation {1} is already assigned.",
            "La course de {0} du roulement {1} est déjà attribuée.",
            "El viaje de las {0} del turno {1} ya está asignado.",
            "A viagem das {0} do ciclo {1} já está atribuída."]),
        (new Regex(@"^Diese Schicht geh(?:ö|oe)rt (.+)\.$"), [
            "That shift belongs to {0}.",
            "Ce service appartient à {0}.",
            "Ese turno pertenece a {0}.",
            "Esse turno pertence a {0}."]),
        (new Regex(@"^Diese Vorfallart gibt es nicht: (.+)$"), [
            "There is no such incident type: {0}",
            "Ce type d’incident n’existe pas\u00A0: {0}",
            "No existe ese tipo de incidente: {0}",
            "Esse tipo de ocorrência não existe: {0}"]),
        (new Regex(@"^Diesen Stellplatz gibt es nicht: (.+)$"), [
            "There is no such parking space: {0}",
            "Cet emplacement n’existe pas\u00A0: {0}",
            "No existe esa plaza: {0}",
            "Essa vaga não existe: {0}"]),
        (new Regex(@"^Diesen Wagen faehrt (.+)$"), [
            "That vehicle is driven by {0}",
            "Ce véhicule est conduit par {0}",
            "Ese vehículo lo conduce {0}",
            "Esse carro é dirigido por {0}"]),
        (new Regex(@"^Du f(?:ä|ae)hrst zu der Zeit schon: (.+)\.$"), [
            "You are already driving at that time: {0}.",
            "Vous conduisez déjà à cette heure-là\u00A0: {0}.",
            "Ya conduces a esa hora: {0}.",
            "Você já está dirigindo nesse horário: {0}."]),
        (new Regex(@"^Du hast schon eine Extraschicht: (.+)$"), [
            "You already have an extra shift: {0}",
            "Vous avez déjà un service supplémentaire\u00A0: {0}",
            "Ya tienes un turno extra: {0}",
            "Você já tem um turno extra: {0}"]),
        (new Regex(@"^(.+) hat auf (.+) den Chrono-Stand „(.+)“ nicht installiert\.$"), [
            "{0} does not have the chrono stage “{2}” installed on {1}.",
            "{0} n’a pas installé l’étape chrono « {2} » sur {1}.",
            "{0} no tiene instalada la etapa chrono «{2}» en {1}.",
            "{0} não tem a etapa chrono “{2}” instalada em {1}."]),
        (new Regex(@"^(.+) hat die Karte (.+) nicht installiert\.$"), [
            "{0} does not have the map {1} installed.",
            "{0} n’a pas installé la carte {1}.",
            "{0} no tiene instalado el mapa {1}.",
            "{0} não tem o mapa {1} instalado."]),
        (new Regex(@"^Umlauf (.+) ist an diesem Tag schon als Ganzes eingeteilt\.$"), [
            "Rotation {0} is already assigned as a whole on that day.",
            "Le roulement {0} est déjà attribué en entier ce jour-là.",
            "El turno {0} ya está asignado entero ese día.",
            "O ciclo {0} já está atribuído inteiro nesse dia."]),
        (new Regex(@"^Von (.+) liegt keine Bewerbung vor\.$"), [
            "There is no application from {0}.",
            "Aucune candidature de {0}.",
            "No hay ninguna solicitud de {0}.",
            "Não há candidatura de {0}."]),
        (new Regex(@"^Wagen (.+) f(?:ä|ae)hrt zu der Zeit schon: (.+)\.$"), [
            "Vehicle {0} is already running at that time: {1}.",
            "Le véhicule {0} roule déjà à cette heure-là\u00A0: {1}.",
            "El vehículo {0} ya circula a esa hora: {1}.",
            "O carro {0} já está rodando nesse horário: {1}."]),
        (new Regex(@"^Wagen (.+) faehrt dann schon: (.+)\.$"), [
            "Vehicle {0} is already running then: {1}.",
            "Le véhicule {0} roule déjà à ce moment-là\u00A0: {1}.",
            "El vehículo {0} ya circula entonces: {1}.",
            "O carro {0} já vai estar rodando: {1}."]),
        (new Regex(@"^Wagen (.+) geh(?:ö|oe)rt euch nicht\.$"), [
            "Vehicle {0} is not yours.",
            "Le véhicule {0} ne vous appartient pas.",
            "El vehículo {0} no es vuestro.",
            "O carro {0} não é de vocês."]),
        (new Regex(@"^Wagen (.+) steht noch in der Werkstatt\.$"), [
            "Vehicle {0} is still in the workshop.",
            "Le véhicule {0} est encore à l’atelier.",
            "El vehículo {0} sigue en el taller.",
            "O carro {0} ainda está na oficina."]),
        (new Regex(@"^Wagen (.+) steht auf (.+), die Fahrt geht auf (.+)\.$"), [
            "Vehicle {0} is on {1}, but the trip runs on {2}.",
            "Le véhicule {0} est sur {1}, mais la course est sur {2}.",
            "El vehículo {0} está en {1}, pero el viaje va por {2}.",
            "O carro {0} está em {1}, e a viagem é em {2}."]),
        (new Regex(@"^Zu viele S(?:ä|ae)tze auf einmal \((.+)\)\.$"), [
            "Too many records at once ({0}).",
            "Trop d’enregistrements à la fois ({0}).",
            "Demasiados registros a la vez ({0}).",
            "Registros demais de uma vez ({0})."]),
        (new Regex(@"^Kein brauchbarer Satz dabei \((.+) verworfen\)\.$"), [
            "No usable record among them ({0} discarded).",
            "Aucun enregistrement exploitable ({0} rejetés).",
            "Ningún registro utilizable ({0} descartados).",
            "Nenhum registro aproveitável ({0} descartados)."]),
        (new Regex(@"^Rolle muss eine von (.+) sein\.$"), [
            "The role must be one of {0}.",
            "Le rôle doit être l’un de\u00A0: {0}.",
            "El rol debe ser uno de: {0}.",
            "A função precisa ser uma de {0}."]),
        (new Regex(@"^Aus Umlauf (.+) sind an diesem Tag schon einzelne Fahrten eingeteilt\. Loesche sie, wenn der ganze Umlauf an einen gehen soll\.$"), [
            "Single trips from rotation {0} are already assigned on that day. Delete them if the whole rotation is to go to one driver.",
            "Des courses isolées du roulement {0} sont déjà attribuées ce jour-là. Supprimez-les si tout le roulement doit aller à une seule personne.",
            "Ya hay viajes sueltos del turno {0} asignados ese día. Bórralos si el turno entero debe ir a una sola persona.",
            "Do ciclo {0} já há viagens avulsas atribuídas nesse dia. Exclua-as se o ciclo inteiro for para uma pessoa."]),
        (new Regex(@"^Dafuer fehlt Geld: (.+) Euro gebraucht, (.+) Euro in der Kasse\.$"), [
            "Not enough money: {0} euros needed, {1} euros in the till.",
            "Fonds insuffisants\u00A0: {0} euros nécessaires, {1} euros en caisse.",
            "No hay dinero suficiente: hacen falta {0} euros y hay {1} en caja.",
            "Falta dinheiro para isso: {0} euros necessários, {1} euros no caixa."]),
        (new Regex(@"^Deine Erfahrung reicht f(?:ü|ue)r (.+) Linie\(n\), und die sind belegt\. Die n(?:ä|ae)chste gibt es mit der n(?:ä|ae)chsten Stufe (?:–|-) oder der Betrieb kauft sie\.$"), [
            "Your experience is enough for {0} line(s), and those are taken. The next one comes with the next level – or the company buys it.",
            "Votre expérience suffit pour {0} ligne(s), et elles sont prises. La suivante arrive avec le niveau suivant – ou l’entreprise l’achète.",
            "Tu experiencia alcanza para {0} línea(s), y están ocupadas. La siguiente llega con el próximo nivel – o la compra la empresa.",
            "Sua experiência dá para {0} linha(s), e elas estão ocupadas. A próxima vem com o próximo nível – ou a empresa a compra."]),
        (new Regex(@"^Der Betrag muss zwischen 1\.000 und (.+) Euro liegen\.$"), [
            "The amount must be between 1,000 and {0} euros.",
            "Le montant doit être compris entre 1\u00A0000 et {0} euros.",
            "El importe debe estar entre 1.000 y {0} euros.",
            "O valor precisa ficar entre 1.000 e {0} euros."]),
        (new Regex(@"^Der Wagen ist noch in der Halle - fertig um (.+) UTC\.$"), [
            "The vehicle is still in the hall - ready at {0} UTC.",
            "Le véhicule est encore au dépôt - prêt à {0} UTC.",
            "El vehículo sigue en la nave: listo a las {0} UTC.",
            "O carro ainda está na oficina - pronto às {0} UTC."]),
        (new Regex(@"^Die Kasse reicht nicht: (.+) f(?:ü|ue)r die erste Woche\.$"), [
            "The till is not enough: {0} for the first week.",
            "La caisse ne suffit pas\u00A0: {0} pour la première semaine.",
            "La caja no alcanza: {0} para la primera semana.",
            "O caixa não dá: {0} para a primeira semana."]),
        (new Regex(@"^Du hast schon Wagen (.+)\. Gib ihn zur(?:ü|ue)ck, wenn du einen anderen fahren willst\.$"), [
            "You already have vehicle {0}. Hand it back if you want to drive another one.",
            "Vous avez déjà le véhicule {0}. Rendez-le si vous voulez en conduire un autre.",
            "Ya tienes el vehículo {0}. Devuélvelo si quieres conducir otro.",
            "Você já tem o carro {0}. Devolva-o se quiser dirigir outro."]),
        (new Regex(@"^Konnte nicht abgelegt werden: (.+)$"), [
            "Could not be stored: {0}",
            "Enregistrement impossible\u00A0: {0}",
            "No se ha podido guardar: {0}",
            "Não foi possível registrar: {0}"]),
        (new Regex(@"^Mehr als (.+) Sterne gibt es nicht\.$"), [
            "There are no more than {0} stars.",
            "Il n’y a pas plus de {0} étoiles.",
            "No hay más de {0} estrellas.",
            "Não existem mais de {0} estrelas."]),
        (new Regex(@"^(.+) geh(?:ö|oe)rt nicht zu diesem Betrieb\.$"), [
            "{0} does not belong to this company.",
            "{0} n’appartient pas à cette entreprise.",
            "{0} no pertenece a esta empresa.",
            "{0} não pertence a esta empresa."]),
        (new Regex(@"^(.+) gehoert schon zu einem Betrieb\.$"), [
            "{0} already belongs to a company.",
            "{0} appartient déjà à une entreprise.",
            "{0} ya pertenece a una empresa.",
            "{0} já pertence a uma empresa."]),
        (new Regex(@"^(.+) gehoert inzwischen zu einem Betrieb\.$"), [
            "{0} now belongs to a company.",
            "{0} appartient désormais à une entreprise.",
            "{0} ya pertenece ahora a una empresa.",
            "{0} passou a pertencer a uma empresa."]),
        (new Regex(@"^(.+) hat JalbeRo: Company nicht\.$"), [
            "{0} does not have JalbeRo: Company.",
            "{0} n’a pas JalbeRo\u00A0: Company.",
            "{0} no tiene JalbeRo: Company.",
            "{0} não tem o JalbeRo: Company."]),
        (new Regex(@"^(.+) faehrt dann schon: (.+)\.$"), [
            "{0} is already driving then: {1}.",
            "{0} conduit déjà à ce moment-là\u00A0: {1}.",
            "{0} ya conduce entonces: {1}.",
            "{0} já vai estar dirigindo: {1}."]),
        (new Regex(@"^(.+) gibt es ab Stufe (.+) - du bist auf Stufe (.+)\.$"), [
            "{0} is available from level {1} - you are on level {2}.",
            "{0} est disponible à partir du niveau {1} - vous êtes au niveau {2}.",
            "{0} está disponible a partir del nivel {1}: estás en el nivel {2}.",
            "{0} existe a partir do nível {1} - você está no nível {2}."]),
        (new Regex(@"^(.+) meldet gerade keinen Ort - er ist entweder nicht im Spiel oder hat noch keine Karte geladen\.$"), [
            "{0} is not reporting a position right now - they are either not in the game or have not loaded a map yet.",
            "{0} ne transmet aucune position - il n’est pas dans le jeu ou n’a pas encore chargé de carte.",
            "{0} no informa de ninguna posición: o no está en el juego o aún no ha cargado un mapa.",
            "{0} não informa nenhum local no momento - ou não está no jogo, ou ainda não carregou nenhum mapa."]),
        (new Regex(@"^(.+) hat keinen Company-Zugang\. Vorfaelle laufen ueber Company; sein Client meldet deshalb keinen Ort, auch wenn er auf der Livekarte steht\.$"), [
            "{0} has no Company access. Incidents run through Company, so their client reports no position even when they are on the live map.",
            "{0} n’a pas accès à Company. Les incidents passent par Company\u00A0; son client ne transmet donc aucune position, même s’il apparaît sur la carte en direct.",
            "{0} no tiene acceso a Company. Los incidentes van por Company, así que su cliente no informa de ninguna posición aunque aparezca en el mapa en vivo.",
            "{0} não tem acesso à Company. As ocorrências passam pela Company; por isso o cliente dele não informa local, mesmo que ele apareça no mapa ao vivo."]),
        (new Regex(@"^Wagen (.+) ist (.+) zugewiesen\. Er wird frei, sobald (.+) ihn zur(?:\u00fc|ue)ckgibt\.$"), [
            "Vehicle {0} is assigned to {1}. It becomes free as soon as {2} hands it back.",
            "Le véhicule {0} est attribué à {1}. Il se libère dès que {2} le rend.",
            "El vehículo {0} está asignado a {1}. Quedará libre en cuanto {2} lo devuelva.",
            "O carro {0} está atribuído a {1}. Ele fica livre assim que {2} o devolver."]),
        (new Regex(@"^Unbekannt: (.+)$"), [
            "Unknown: {0}",
            "Inconnu\u00A0: {0}",
            "Desconocido: {0}",
            "Desconhecido: {0}"]),
        (new Regex(@"^Auf dieser Sitzung sind schon (.+) Disponenten im Dienst \((.+)\)\. Mehr als (.+) gehen nicht\.$"), [
            "This session already has {0} dispatchers on duty ({1}). More than {2} is not possible.",
            "Cette session compte déjà {0} régulateurs en service ({1}). Plus de {2}, ce n’est pas possible.",
            "En esta sesión ya hay {0} operadores de servicio ({1}). Más de {2} no es posible.",
            "Esta sessão já tem {0} operadores em serviço ({1}). Mais de {2} não é possível."]),
        (new Regex(@"^Dieser Fahrer hat in der letzten Stunde schon (.+) Anschlussauftraege\.$"), [
            "This driver has already had {0} connection orders in the past hour.",
            "Ce conducteur a déjà reçu {0} ordres de correspondance dans la dernière heure.",
            "Este conductor ya ha recibido {0} órdenes de enlace en la última hora.",
            "Este motorista já recebeu {0} ordens de conexão na última hora."]),
        (new Regex(@"^Du hast schon (.+) offene Verabredungen\.$"), [
            "You already have {0} open meet-ups.",
            "Tu as déjà {0} rendez-vous ouverts.",
            "Ya tienes {0} quedadas abiertas.",
            "Você já tem {0} encontros em aberto."]),
        (new Regex(@"^Nach (.+) liegt keine Fahrt mehr\.$"), [
            "There is no trip after {0}.",
            "Il n’y a plus de course après {0}.",
            "No hay ningún viaje después de las {0}.",
            "Não há mais viagem depois das {0}."]),
        (new Regex(@"^So weit im Voraus geht es nicht \((.+) Tage\)\.$"), [
            "That far ahead is not possible ({0} days).",
            "Pas si longtemps à l’avance ({0} jours).",
            "Con tanta antelación no se puede ({0} días).",
            "Com tanta antecedência não dá ({0} dias)."]),
        (new Regex(@"^Vor (.+) liegt keine Fahrt - das waere eine Umbesetzung, keine Abloesung\.$"), [
            "There is no trip before {0} – that would be a reassignment, not a relief.",
            "Il n’y a pas de course avant {0} – ce serait une réaffectation, pas une relève.",
            "No hay ningún viaje antes de las {0}: eso sería una reasignación, no un relevo.",
            "Não há viagem antes das {0} – isso seria um remanejamento, não um rendimento."]),
        (new Regex(@"^(.+) ist nicht in deinem Betrieb\.$"), [
            "{0} is not in your company.",
            "{0} n’est pas dans ton entreprise.",
            "{0} no está en tu empresa.",
            "{0} não está na sua empresa."]),
    };

    /// <summary>
    /// Maps a complete German server sentence or label to its translations, in the column order
    /// English, French, Spanish, Portuguese that the switch in T relies on. Each entry shown holds
    /// four strings. The entries use indexer-style initialisers, so a key written twice would
    /// silently keep the later value instead of throwing when the class is initialised. Keys are
    /// matched ordinally against the trimmed text, so the spelling must be exact: "Dafuer" and
    /// "Dafür", and "gehoert" and "gehört", are different keys. A sentence listed here is
    /// translated from this table even when a pattern in Muster would also match it.
    /// </summary>
    private static readonly Dictionary<string, string[]> Genau = new()
    {
        ["Aktuelles Passwort ist falsch."] = ["Current password is wrong.", "Le mot de passe actuel est incorrect.", "La contraseña actual no es correcta.", "A senha atual está errada."],
        ["An wen?"] = ["To whom?", "À qui\u00A0?", "¿A quién?", "Para quem?"],
        ["Company nicht freigeschaltet."] = ["Company mode is not unlocked.", "Le mode Company n’est pas débloqué.", "El modo Company no está desbloqueado.", "Company não liberada."],
        ["Dafuer fehlen gefahrene Fahrten."] = ["Not enough trips driven for that.", "Pas assez de courses effectuées pour cela.", "Faltan viajes realizados para eso.", "Para isso faltam viagens realizadas."],
        ["Dafuer fehlt eine Stufe."] = ["Your level is not high enough for that.", "Votre niveau est insuffisant pour cela.", "Tu nivel no alcanza para eso.", "Para isso falta um nível."],
        ["Dafuer liegt keine Einladung vor."] = ["There is no invitation for that.", "Aucune invitation pour cela.", "No hay ninguna invitación para eso.", "Para isso não há convite."],
        ["Zum Tanken an die Zapfsäule im Firmenhof fahren."] = ["Drive to the fuel pump in the company yard to refuel.", "Pour faire le plein, aller à la pompe du site de l’entreprise.", "Para repostar, ve al surtidor de la sede de la empresa.", "Para abastecer, vá à bomba da sede da empresa."],
        ["Zum Waschen in die Waschanlage des Firmenhofs fahren."] = ["Drive into the bus wash of the company yard to wash.", "Pour laver, entrer dans la station de lavage du site.", "Para lavar, entra en el túnel de lavado de la sede.", "Para lavar, entre na lavagem da sede."],
        ["Dafür fehlt dir das Recht „Werkstatt“."] = ["You do not have the “workshop” right.", "Vous n’avez pas le droit «\u00A0atelier\u00A0».", "No tienes el permiso «taller».", "Para isso falta a permissão „Oficina“."],
        ["Dafür fehlt dir das Recht „verwalten“."] = ["You do not have the “manage” right.", "Vous n’avez pas le droit «\u00A0gérer\u00A0».", "No tienes el permiso «gestionar».", "Para isso falta a permissão „administrar“."],
        ["Dafür fehlt dir das Recht."] = ["You do not have that right.", "Vous n’avez pas ce droit.", "No tienes ese permiso.", "Para isso falta a permissão."],
        ["Dafür fehlt dir das Recht „Dienste“."] = ["You do not have the “duties” right.", "Vous n’avez pas le droit « services ».", "No tienes el permiso «turnos».", "Para isso falta a permissão „escalas“."],
        ["Dafür fehlt dir das Recht „Reparieren“."] = ["You do not have the “repair” right.", "Vous n’avez pas le droit « réparer ».", "No tienes el permiso «reparar».", "Para isso falta a permissão „reparar“."],
        ["Dafür fehlt dir das Recht „Waschen“."] = ["You do not have the “wash” right.", "Vous n’avez pas le droit « laver ».", "No tienes el permiso «lavar».", "Para isso falta a permissão „lavar“."],
        ["Dafür fehlt dir das Recht „Tanken“."] = ["You do not have the “refuel” right.", "Vous n’avez pas le droit « ravitailler ».", "No tienes el permiso «repostar».", "Para isso falta a permissão „abastecer“."],
        ["Dafür fehlt dir das Recht „Ausbau“."] = ["You do not have the “expansion” right.", "Vous n’avez pas le droit « aménagement ».", "No tienes el permiso «ampliación».", "Para isso falta a permissão „ampliação“."],
        ["Dafür fehlt dir das Recht „Einrichten“."] = ["You do not have the “furnishing” right.", "Vous n’avez pas le droit « aménagement intérieur ».", "No tienes el permiso «decoración».", "Para isso falta a permissão „decoração“."],
        ["Dafür fehlt dir das Recht „Fuhrpark“."] = ["You do not have the “fleet” right.", "Vous n’avez pas le droit « parc ».", "No tienes el permiso «flota».", "Para isso falta a permissão „frota“."],
        ["Dafür fehlt dir das Recht „Verwaltung“."] = ["You do not have the “administration” right.", "Vous n’avez pas le droit « administration ».", "No tienes el permiso «administración».", "Para isso falta a permissão „administração“."],
        ["Dafür fehlt dir das Recht „Aushang“."] = ["You do not have the “notice” right.", "Vous n’avez pas le droit « affichage ».", "No tienes el permiso «aviso».", "Para isso falta a permissão „aviso“."],
        ["Damit waeret ihr ueber der Kreditgrenze."] = ["That would put you over the credit limit.", "Cela vous ferait dépasser la limite de crédit.", "Eso os pondría por encima del límite de crédito.", "Com isso vocês passariam do limite de crédito."],
        ["Das Bild kam beschaedigt an."] = ["The image arrived damaged.", "L’image est arrivée endommagée.", "La imagen llegó dañada.", "A imagem chegou danificada."],
        ["Das Kuerzel braucht 2 bis 5 Zeichen."] = ["The short name needs 2 to 5 characters.", "Le sigle doit compter 2 à 5 caractères.", "Las siglas necesitan de 2 a 5 caracteres.", "A sigla precisa de 2 a 5 caracteres."],
        ["Das entscheidet der Inhaber."] = ["That is the owner’s decision.", "C’est au propriétaire de décider.", "Eso lo decide el propietario.", "Quem decide isso é o proprietário."],
        ["Das ist schon gekauft."] = ["That has already been bought.", "Déjà acheté.", "Eso ya está comprado.", "Isso já foi comprado."],
        ["Das Logo muss eine PNG-Datei sein."] = ["The logo has to be a PNG file.", "Le logo doit être un fichier PNG.", "El logotipo debe ser un archivo PNG.", "O logótipo tem de ser um ficheiro PNG."],
        ["Das Logo setzt der Inhaber."] = ["Only the owner sets the logo.", "Le logo est défini par le propriétaire.", "El logotipo lo pone el propietario.", "O logótipo é definido pelo proprietário."],
        ["Datei zu groß (max. 2 MB)."] = ["File too large (max. 2 MB).", "Fichier trop volumineux (2 Mo max.).", "Archivo demasiado grande (máx. 2 MB).", "Ficheiro demasiado grande (máx. 2 MB)."],
        ["Dem Inhaber lässt sich nichts wegnehmen."] = ["Nothing can be taken away from the owner.", "On ne peut rien retirer au propriétaire.", "Al propietario no se le puede quitar nada.", "Do proprietário não se pode tirar nada."],
        ["Den Wagen war jemand schneller."] = ["Someone was faster with that vehicle.", "Quelqu’un a été plus rapide pour ce véhicule.", "Alguien ha sido más rápido con ese vehículo.", "Alguém foi mais rápido no carro."],
        ["Den Wochenauftrag waehlt die Betriebsleitung."] = ["The weekly assignment is chosen by the management.", "La mission de la semaine est choisie par la direction.", "El encargo semanal lo elige la dirección.", "A tarefa semanal é escolhida pela direção da empresa."],
        ["Der Betrieb ist noch nicht genehmigt."] = ["The company has not been approved yet.", "L’entreprise n’est pas encore approuvée.", "La empresa aún no está aprobada.", "A empresa ainda não foi aprovada."],
        ["Der Dienst ist schon gefahren."] = ["That duty has already been driven.", "Ce service a déjà été effectué.", "Ese servicio ya se ha conducido.", "O serviço já foi realizado."],
        ["Der Dienst läuft schon - abgeben geht nicht mehr."] = ["The duty is already running - it cannot be handed back.", "Le service est déjà en cours - impossible de le rendre.", "El servicio ya está en curso: ya no se puede devolver.", "O serviço já começou - não dá mais para devolver."],
        ["Der Dienst nimmt gerade keine Fahrtenmappen an."] = ["The service is not accepting trip records right now.", "Le service n’accepte pas de carnets de courses pour le moment.", "El servicio no admite carpetas de viajes en este momento.", "O serviço não está aceitando diários de bordo no momento."],
        ["Der Diensttag fehlt."] = ["The duty date is missing.", "La date du service manque.", "Falta el día del servicio.", "Falta o dia de serviço."],
        ["Der Link ist unvollständig."] = ["The link is incomplete.", "Le lien est incomplet.", "El enlace está incompleto.", "O link está incompleto."],
        ["Der Name braucht 3 bis 48 Zeichen."] = ["The name needs 3 to 48 characters.", "Le nom doit compter 3 à 48 caractères.", "El nombre necesita de 3 a 48 caracteres.", "O nome precisa de 3 a 48 caracteres."],
        ["Der Wochenauftrag steht fuer diese Woche schon."] = ["The weekly assignment for this week is already set.", "La mission de cette semaine est déjà fixée.", "El encargo de esta semana ya está fijado.", "A tarefa semanal desta semana já está definida."],
        ["Dich selbst brauchst du nicht."] = ["You do not need yourself.", "Vous n’avez pas besoin de vous-même.", "A ti mismo no te hace falta.", "Você não precisa de si mesmo."],
        ["Dich selbst entlaesst du ueber Austreten."] = ["To remove yourself, use Leave.", "Pour vous retirer, utilisez Quitter.", "Para darte de baja, usa Salir.", "Você mesmo sai pela opção Sair da empresa."],
        ["Dich selbst nicht - dafür gibt es Verlassen."] = ["Not yourself - use Leave for that.", "Pas vous-même - utilisez Quitter.", "A ti no: para eso está Salir.", "Você mesmo não - para isso existe Sair."],
        ["Die Mappe ist leer."] = ["The record is empty.", "Le carnet est vide.", "La carpeta está vacía.", "O diário está vazio."],
        ["Diese Extraschicht gibt es nicht."] = ["That extra shift does not exist.", "Ce service supplémentaire n’existe pas.", "Ese turno extra no existe.", "Esse turno extra não existe."],
        ["Diese Extraschicht ist nicht vergeben."] = ["That extra shift is not taken.", "Ce service supplémentaire n’est pas attribué.", "Ese turno extra no está asignado.", "Esse turno extra não está atribuído."],
        ["Diese Extraschicht ist schon vergeben."] = ["That extra shift is already taken.", "Ce service supplémentaire est déjà attribué.", "Ese turno extra ya está asignado.", "Esse turno extra já está atribuído."],
        ["Diese Haltestelle hat keinen Ort. Bitte die Leitstellenseite neu laden."] = ["This stop has no location. Please reload the dispatch page.", "Cet arrêt n’a pas de position. Rechargez la page du PC.", "Esta parada no tiene ubicación. Recarga la página de control.", "Este ponto não tem local. Recarregue a página da central, por favor."],
        ["Diese Herausforderung gibt es nicht."] = ["That challenge does not exist.", "Ce défi n’existe pas.", "Ese reto no existe.", "Esse desafio não existe."],
        ["Diese Karte hast du schon."] = ["You already own that map.", "Vous avez déjà cette carte.", "Ya tienes ese mapa.", "Você já tem este mapa."],
        ["Diese Karte ist ohnehin frei."] = ["That map is free anyway.", "Cette carte est de toute façon gratuite.", "Ese mapa es gratuito de todos modos.", "Este mapa é livre de qualquer forma."],
        ["Diese Karte ist schon offen."] = ["That map is already unlocked.", "Cette carte est déjà débloquée.", "Ese mapa ya está desbloqueado.", "Este mapa já está aberto."],
        ["Diese Linie hast du schon."] = ["You already own that line.", "Vous avez déjà cette ligne.", "Ya tienes esa línea.", "Você já tem esta linha."],
        ["Diese Linie ist schon offen."] = ["That line is already unlocked.", "Cette ligne est déjà débloquée.", "Esa línea ya está desbloqueada.", "Esta linha já está aberta."],
        ["Diese Meldung gibt es nicht."] = ["That report does not exist.", "Ce signalement n’existe pas.", "Ese aviso no existe.", "Esse aviso não existe."],
        ["Diesen Anhang gibt es nicht."] = ["This attachment does not exist.", "Cette pièce jointe n’existe pas.", "Este adjunto no existe.", "Este anexo não existe."],
        ["Diese Meldung ist nicht in Arbeit."] = ["That report is not being worked on.", "Ce signalement n’est pas en cours de traitement.", "Ese aviso no está en tratamiento.", "Esse aviso não está em andamento."],
        ["Diese Nachricht laesst sich nicht quittieren."] = ["That message cannot be acknowledged.", "Ce message ne peut pas être acquitté.", "Ese mensaje no se puede confirmar.", "Esta mensagem não pode ser confirmada."],
        ["Diese Person ist nicht in deinem Betrieb."] = ["That person is not in your company.", "Cette personne n’est pas dans votre entreprise.", "Esa persona no está en tu empresa.", "Essa pessoa não está na sua empresa."],
        ["Diese Regel gibt es nicht."] = ["That rule does not exist.", "Cette règle n’existe pas.", "Esa regla no existe.", "Essa regra não existe."],
        ["Diese Rolle gibt es nicht."] = ["That role does not exist.", "Ce rôle n’existe pas.", "Ese rol no existe.", "Essa função não existe."],
        ["Diese Stufe gibt es nicht."] = ["That level does not exist.", "Ce niveau n’existe pas.", "Ese nivel no existe.", "Esse nível não existe."],
        ["Diese Versicherung gibt es nicht."] = ["That insurance does not exist.", "Cette assurance n’existe pas.", "Ese seguro no existe.", "Esse seguro não existe."],
        ["Diese Versicherung läuft bereits."] = ["That insurance is already running.", "Cette assurance est déjà en cours.", "Ese seguro ya está activo.", "Esse seguro já está ativo."],
        ["Diese Versicherung läuft nicht."] = ["That insurance is not running.", "Cette assurance n’est pas en cours.", "Ese seguro no está activo.", "Esse seguro não está ativo."],
        ["Diese Werbung gibt es nicht."] = ["That campaign does not exist.", "Cette campagne n’existe pas.", "Esa campaña no existe.", "Essa publicidade não existe."],
        ["Diese Werbung läuft bereits."] = ["That campaign is already running.", "Cette campagne est déjà en cours.", "Esa campaña ya está activa.", "Essa publicidade já está em curso."],
        ["Diese Werbung läuft nicht."] = ["That campaign is not running.", "Cette campagne n’est pas en cours.", "Esa campaña no está activa.", "Essa publicidade não está em curso."],
        ["Diesen Betrieb gibt es nicht."] = ["That company does not exist.", "Cette entreprise n’existe pas.", "Esa empresa no existe.", "Essa empresa não existe."],
        ["Diesen Dienst gibt es nicht."] = ["That duty does not exist.", "Ce service n’existe pas.", "Ese servicio no existe.", "Esse serviço não existe."],
        ["Diesen Namen gibt es inzwischen schon."] = ["That name has been taken in the meantime.", "Ce nom a été pris entre-temps.", "Ese nombre ya se ha ocupado mientras tanto.", "Esse nome já existe agora."],
        ["Diesen Namen gibt es schon."] = ["That name already exists.", "Ce nom existe déjà.", "Ese nombre ya existe.", "Esse nome já existe."],
        ["Diesen Raum gibt es nicht (mehr)."] = ["That room does not exist (any more).", "Ce salon n’existe plus.", "Esa sala ya no existe.", "Essa sala não existe (mais)."],
        ["Diesen Schluessel gibt es nicht."] = ["That key does not exist.", "Cette clé n’existe pas.", "Esa clave no existe.", "Essa chave não existe."],
        ["Diesen Spieler gibt es nicht."] = ["That player does not exist.", "Ce joueur n’existe pas.", "Ese jugador no existe.", "Esse jogador não existe."],
        ["Diesen Vorfall gibt es nicht."] = ["That incident does not exist.", "Cet incident n’existe pas.", "Ese incidente no existe.", "Essa ocorrência não existe."],
        ["Diesen Wagen gibt es im Betrieb nicht."] = ["The company has no such vehicle.", "L’entreprise n’a pas ce véhicule.", "La empresa no tiene ese vehículo.", "Esse carro não existe na empresa."],
        ["Diesen Wagen gibt es nicht."] = ["That vehicle does not exist.", "Ce véhicule n’existe pas.", "Ese vehículo no existe.", "Esse carro não existe."],
        ["Dieser Antrag ist schon entschieden."] = ["That application has already been decided.", "Cette demande a déjà été traitée.", "Esa solicitud ya está resuelta.", "Esse pedido já foi decidido."],
        ["Dieser Betrieb ist nicht mehr im Antrag."] = ["That company is no longer applying.", "Cette entreprise n’est plus en demande.", "Esa empresa ya no está en solicitud.", "Essa empresa não está mais em pedido."],
        ["Dieser Betrieb sucht gerade niemanden."] = ["That company is not recruiting right now.", "Cette entreprise ne recrute pas actuellement.", "Esa empresa no busca gente ahora mismo.", "Essa empresa não está procurando ninguém no momento."],
        ["Dieser Dienst ist der ganze Umlauf."] = ["That duty is the whole rotation.", "Ce service correspond à tout le roulement.", "Ese servicio es el turno completo.", "Esse serviço é o ciclo inteiro."],
        ["Dieser Einsatz ist schon vorbei."] = ["That call-out is already over.", "Cette intervention est terminée.", "Esa intervención ya ha terminado.", "Essa ocorrência já acabou."],
        ["Dieser Link gilt nicht mehr. Fordere einen neuen an."] = ["This link is no longer valid. Request a new one.", "Ce lien n’est plus valide. Demandez-en un nouveau.", "Este enlace ya no es válido. Solicita uno nuevo.", "Este link não vale mais. Peça um novo."],
        ["Dieser Schluessel ist schon eingeloest."] = ["That key has already been redeemed.", "Cette clé a déjà été utilisée.", "Esa clave ya se ha canjeado.", "Essa chave já foi resgatada."],
        ["Dieser Username ist schon vergeben."] = ["That username is already taken.", "Ce nom d’utilisateur est déjà pris.", "Ese nombre de usuario ya está en uso.", "Esse nome de usuário já está em uso."],
        ["Dieser Vorfall lässt sich nicht melden."] = ["That incident cannot be reported.", "Cet incident ne peut pas être signalé.", "Ese incidente no se puede notificar.", "Essa ocorrência não pode ser avisada."],
        ["Dieser Vorfall wartet nicht (mehr) auf eine Einsatzkraft."] = ["That incident is no longer waiting for a responder.", "Cet incident n’attend plus d’intervenant.", "Ese incidente ya no espera a nadie.", "Essa ocorrência não espera (mais) por uma equipe."],
        ["Dieser Wagen ist gar nicht vergeben."] = ["That vehicle is not assigned at all.", "Ce véhicule n’est pas attribué.", "Ese vehículo no está asignado.", "Esse carro não está atribuído a ninguém."],
        ["Diesen Wagen fährst du schon."] = ["You are already driving that vehicle.", "Vous conduisez déjà ce véhicule.", "Ya conduces ese vehículo.", "Você já está dirigindo esse carro."],
        ["Dieses Konto gibt es nicht."] = ["That account does not exist.", "Ce compte n’existe pas.", "Esa cuenta no existe.", "Essa conta não existe."],
        ["Dieses Logo wartet nicht auf eine Entscheidung."] = ["This logo is not awaiting a decision.", "Ce logo n’attend aucune décision.", "Este logotipo no está pendiente de decisión.", "Este logótipo não aguarda decisão."],
        ["Dieses Recht gibt es nicht."] = ["That right does not exist.", "Ce droit n’existe pas.", "Ese permiso no existe.", "Essa permissão não existe."],
        ["Dir gehoert kein Raum."] = ["You do not own a room.", "Vous ne possédez aucun salon.", "No eres dueño de ninguna sala.", "Você não tem nenhuma sala."],
        ["Dort warten schon Kontrolleure."] = ["Inspectors are already waiting there.", "Des contrôleurs attendent déjà là-bas.", "Allí ya esperan revisores.", "Já há fiscais esperando lá."],
        ["Du bist es schon."] = ["You already are.", "Vous l’êtes déjà.", "Ya lo eres.", "Você já é."],
        ["Du gehoerst keinem Betrieb an."] = ["You do not belong to a company.", "Vous n’appartenez à aucune entreprise.", "No perteneces a ninguna empresa.", "Você não pertence a nenhuma empresa."],
        ["Du gehoerst schon zu einem Betrieb."] = ["You already belong to a company.", "Vous appartenez déjà à une entreprise.", "Ya perteneces a una empresa.", "Você já pertence a uma empresa."],
        ["Du hast diese Woche schon gewaehlt."] = ["You have already chosen this week.", "Vous avez déjà choisi cette semaine.", "Ya has elegido esta semana.", "Você já escolheu esta semana."],
        ["Du hast keinen Antrag."] = ["You have no application.", "Vous n’avez aucune demande.", "No tienes ninguna solicitud.", "Você não tem nenhum pedido."],
        ["Du hast keinen Betrieb."] = ["You have no company.", "Vous n’avez pas d’entreprise.", "No tienes empresa.", "Você não tem empresa."],
        ["Einladen kannst du nur Freunde."] = ["You can only invite friends.", "Vous ne pouvez inviter que des amis.", "Solo puedes invitar a amigos.", "Você só pode convidar amigos."],
        ["Es liegt keine Umbenennung vor."] = ["There is no rename request.", "Aucune demande de renommage.", "No hay ninguna solicitud de cambio de nombre.", "Não há nenhuma mudança de nome pendente."],
        ["Gefahrene Dienste lassen sich nicht ablehnen."] = ["Duties already driven cannot be declined.", "Les services déjà effectués ne peuvent pas être refusés.", "Los servicios ya conducidos no se pueden rechazar.", "Serviços já realizados não podem ser recusados."],
        ["Ihr seid schon befreundet."] = ["You are already friends.", "Vous êtes déjà amis.", "Ya sois amigos.", "Vocês já são amigos."],
        ["Karte fehlt."] = ["Map is missing.", "La carte manque.", "Falta el mapa.", "Falta o mapa."],
        ["Karte und Linie fehlen."] = ["Map and line are missing.", "La carte et la ligne manquent.", "Faltan el mapa y la línea.", "Faltam o mapa e a linha."],
        ["Kein Schluessel angegeben."] = ["No key given.", "Aucune clé indiquée.", "No se ha indicado ninguna clave.", "Nenhuma chave informada."],
        ["Kein Text."] = ["No text.", "Pas de texte.", "Sin texto.", "Sem texto."],
        ["Kein freier Code zu finden."] = ["No free code could be found.", "Aucun code libre trouvé.", "No se ha encontrado ningún código libre.", "Nenhum código livre encontrado."],
        ["Konto nicht gefunden."] = ["Account not found.", "Compte introuvable.", "Cuenta no encontrada.", "Conta não encontrada."],
        ["Laufzeit: 12, 24 oder 52 Wochen."] = ["Term: 12, 24 or 52 weeks.", "Durée\u00A0: 12, 24 ou 52 semaines.", "Plazo: 12, 24 o 52 semanas.", "Prazo: 12, 24 ou 52 semanas."],
        ["Mit dieser E-Mail existiert schon ein Konto."] = ["An account with this e-mail already exists.", "Un compte existe déjà avec cette adresse e-mail.", "Ya existe una cuenta con este correo.", "Já existe uma conta com este e-mail."],
        ["Neues Passwort muss mindestens 6 Zeichen haben."] = ["The new password needs at least 6 characters.", "Le nouveau mot de passe doit compter au moins 6 caractères.", "La nueva contraseña necesita al menos 6 caracteres.", "A nova senha precisa ter pelo menos 6 caracteres."],
        ["Passwort muss mindestens 6 Zeichen haben."] = ["The password needs at least 6 characters.", "Le mot de passe doit compter au moins 6 caractères.", "La contraseña necesita al menos 6 caracteres.", "A senha precisa ter pelo menos 6 caracteres."],
        ["PatreonId fehlt."] = ["PatreonId is missing.", "PatreonId manque.", "Falta PatreonId.", "Falta o PatreonId."],
        ["Rechte vergibt der Inhaber."] = ["Rights are granted by the owner.", "Les droits sont attribués par le propriétaire.", "Los permisos los concede el propietario.", "As permissões são concedidas pelo proprietário."],
        ["Selbstanruf"] = ["Calling yourself", "Appel à soi-même", "Llamada a ti mismo", "Chamada para si mesmo"],
        ["So heisst der Betrieb schon."] = ["The company is already called that.", "L’entreprise porte déjà ce nom.", "La empresa ya se llama así.", "A empresa já se chama assim."],
        ["StripeKunde fehlt."] = ["StripeKunde is missing.", "StripeKunde manque.", "Falta StripeKunde.", "Falta o cliente Stripe."],
        ["Uebergib den Betrieb erst an jemand anderen."] = ["Hand the company over to someone else first.", "Transmettez d’abord l’entreprise à quelqu’un d’autre.", "Traspasa primero la empresa a otra persona.", "Passe a empresa para outra pessoa primeiro."],
        ["Username fehlt."] = ["Username is missing.", "Le nom d’utilisateur manque.", "Falta el nombre de usuario.", "Falta o nome de usuário."],
        ["Username muss mindestens 3 Zeichen haben."] = ["The username needs at least 3 characters.", "Le nom d’utilisateur doit compter au moins 3 caractères.", "El nombre de usuario necesita al menos 3 caracteres.", "O nome de usuário precisa ter pelo menos 3 caracteres."],
        ["Username oder Passwort falsch."] = ["Username or password is wrong.", "Nom d’utilisateur ou mot de passe incorrect.", "Nombre de usuario o contraseña incorrectos.", "Nome de usuário ou senha incorretos."],
        ["Username oder PatreonId fehlt."] = ["Username or PatreonId is missing.", "Nom d’utilisateur ou PatreonId manquant.", "Falta el nombre de usuario o PatreonId.", "Falta o nome de usuário ou o PatreonId."],
        ["Username, Passwort und E-Mail sind Pflicht."] = ["Username, password and e-mail are required.", "Nom d’utilisateur, mot de passe et e-mail sont obligatoires.", "Nombre de usuario, contraseña y correo son obligatorios.", "Nome de usuário, senha e e-mail são obrigatórios."],
        ["Von dem liegt keine Anfrage vor."] = ["There is no request from them.", "Aucune demande de sa part.", "No hay ninguna solicitud suya.", "Não há pedido dessa pessoa."],
        ["Waehle ein erstes Fahrtgebiet."] = ["Choose a first operating area.", "Choisissez un premier secteur.", "Elige una primera zona de servicio.", "Escolha uma primeira área de operação."],
        ["Was ist kaputt? Bitte die Art angeben."] = ["What is broken? Please state the kind.", "Qu’est-ce qui est cassé\u00A0? Indiquez le type.", "¿Qué está roto? Indica el tipo.", "O que está quebrado? Informe o tipo, por favor."],
        ["Welche Fahrt?"] = ["Which trip?", "Quelle course\u00A0?", "¿Qué viaje?", "Qual viagem?"],
        ["Welche Haltestelle?"] = ["Which stop?", "Quel arrêt\u00A0?", "¿Qué parada?", "Qual ponto?"],
        ["Welche Karte?"] = ["Which map?", "Quelle carte\u00A0?", "¿Qué mapa?", "Qual mapa?"],
        ["Welcher Code?"] = ["Which code?", "Quel code\u00A0?", "¿Qué código?", "Qual código?"],
        ["Welcher Spieler?"] = ["Which player?", "Quel joueur\u00A0?", "¿Qué jugador?", "Qual jogador?"],
        ["Welcher Umlauf?"] = ["Which rotation?", "Quel roulement\u00A0?", "¿Qué turno?", "Qual ciclo?"],
        ["Wen denn?"] = ["Whom?", "Qui donc\u00A0?", "¿A quién?", "Quem, então?"],
        ["Wer schickt?"] = ["Who is sending?", "Qui envoie\u00A0?", "¿ Quién envía?", "Quem envia?"],
        ["Wer schliesst ab?"] = ["Who is closing it?", "Qui clôture\u00A0?", "¿Quién lo cierra?", "Quem encerra?"],
        ["Zutritt muss betrieb, gaeste oder alle sein."] = ["Access must be company, guests or everyone.", "L’accès doit être entreprise, invités ou tous.", "El acceso debe ser empresa, invitados o todos.", "O acesso precisa ser empresa, convidados ou todos."],
        ["from fehlt"] = ["from is missing", "from manque", "falta from", "falta o from"],
        ["from/text fehlt"] = ["from/text is missing", "from/text manque", "faltan from/text", "faltam from/text"],
        ["from/to fehlt"] = ["from/to is missing", "from/to manque", "faltan from/to", "faltam from/to"],
        ["keine Leitstelle"] = ["no dispatcher", "pas de PC", "sin central", "sem central"],
        ["konto oder kunde fehlt."] = ["Account or customer is missing.", "Le compte ou le client manque.", "Falta la cuenta o el cliente.", "Falta a conta ou o cliente."],
        ["pid fehlt."] = ["pid is missing.", "pid manque.", "Falta pid.", "Falta o pid."],
        ["username fehlt"] = ["username is missing", "username manque", "falta username", "falta o username"],
        ["Linienwerbung auf Wagen"] = ["Line advertising on vehicles", "Publicité de ligne sur les véhicules", "Publicidad de línea en los vehículos", "Publicidade de linha nos veículos"],
        ["eigene Fahrzeuge"] = ["your own vehicles", "vos propres véhicules", "tus propios vehículos", "veículos próprios"],
        ["Plakate an Haltestellen"] = ["Posters at stops", "Affiches aux arrêts", "Carteles en las paradas", "Cartazes nos pontos"],
        ["Sitzgebiet des Betriebs"] = ["the company's home area", "zone d'implantation de l'entreprise", "zona de actividad de la empresa", "área de atuação da empresa"],
        ["Radiospot"] = ["Radio spot", "Spot radio", "Anuncio de radio", "Anúncio de rádio"],
        ["gesamtes Gebiet"] = ["the entire area", "toute la zone", "toda la zona", "toda a área"],
        ["Kampagne „Bremen fährt mit“"] = ["“Bremen fährt mit” campaign", "Campagne «\u00A0Bremen fährt mit\u00A0»", "Campaña «Bremen fährt mit»", "Campanha „Bremen fährt mit“"],
        ["alle Linien und Fahrzeuge"] = ["all lines and vehicles", "toutes les lignes et tous les véhicules", "todas las líneas y vehículos", "todas as linhas e veículos"],
        ["Haftpflicht Fuhrpark"] = ["Fleet liability", "Responsabilité civile du parc", "Responsabilidad civil de la flota", "Responsabilidade civil da frota"],
        ["Pflichtversicherung · 5 Mio. € Deckung"] = ["Compulsory insurance · €5m cover", "Assurance obligatoire · 5 M€ de garantie", "Seguro obligatorio · 5 mill. € de cobertura", "Seguro obrigatório · cobertura de 5 mi. €"],
        ["Teilkasko"] = ["Partial cover", "Assurance partielle", "Seguro parcial", "Seguro parcial"],
        ["Glas, Brand, Diebstahl"] = ["Glass, fire, theft", "Bris de glace, incendie, vol", "Lunas, incendio, robo", "Vidros, incêndio, roubo"],
        ["Glas, Brand, Diebstahl, Rauch im Bus"] = ["Glass, fire, theft, smoke in the bus", "Bris de glace, incendie, vol, fumée dans le bus", "Lunas, incendio, robo, humo en el bus", "Vidros, incêndio, roubo, fumaça no ônibus"],
        ["Fremdschäden und gestürzte Fahrgäste"] = ["Third-party damage and fallen passengers", "Dommages à des tiers et passagers tombés", "Daños a terceros y pasajeros caídos", "Danos a terceiros e passageiros caídos"],
        ["Unfallschäden, Schlägerei und Randale im Bus"] = ["Accident damage, fights and vandalism in the bus", "Dommages d’accident, bagarres et vandalisme dans le bus", "Daños por accidente, peleas y vandalismo en el bus", "Danos de acidente, brigas e vandalismo no ônibus"],
        ["Vollkasko"] = ["Fully comprehensive", "Tous risques", "Todo riesgo", "Seguro total"],
        ["Unfallschäden am eigenen Wagen"] = ["Accident damage to your own bus", "Dommages accidentels à votre propre véhicule", "Daños por accidente en el propio vehículo", "Danos de acidente no próprio veículo"],
        ["Betriebsausfall"] = ["Business interruption", "Perte d'exploitation", "Pérdida de explotación", "Lucros cessantes"],
        ["Ersatzwagen bei Werkstattaufenthalt"] = ["Replacement bus while in the workshop", "Véhicule de remplacement pendant le passage à l'atelier", "Vehículo de sustitución durante la estancia en el taller", "Veículo reserva durante a estadia na oficina"],
        ["Zuverlässiger Dienst"] = ["Reliable duty", "Service fiable", "Servicio fiable", "Serviço confiável"],
        ["Beende einen vollständig eingeteilten Dienst."] = ["Finish a fully scheduled duty.", "Terminez un service entièrement planifié.", "Termina un servicio completamente asignado.", "Conclua um serviço totalmente escalado."],
        ["Pünktlicher Fahrer"] = ["Punctual driver", "Conducteur ponctuel", "Conductor puntual", "Motorista pontual"],
        ["Beende zwei Fahrten mit höchstens 60 Sekunden mittlerer Abweichung."] = ["Finish two trips with an average deviation of 60 seconds at most.", "Terminez deux courses avec un écart moyen de 60 secondes au maximum.", "Termina dos viajes con una desviación media de 60 segundos como máximo.", "Conclua duas viagens com desvio médio de no máximo 60 segundos."],
        ["Kilometer machen"] = ["Clock up kilometres", "Faire des kilomètres", "Hacer kilómetros", "Fazer quilometragem"],
        ["Fahre mit Fahrzeugen deines Betriebes 50 km."] = ["Drive 50 km in your company's vehicles.", "Parcourez 50 km avec les véhicules de votre entreprise.", "Conduce 50 km con vehículos de tu empresa.", "Percorra 50 km com veículos da sua empresa."],
        ["Saubere Arbeit"] = ["Clean work", "Du travail soigné", "Trabajo limpio", "Trabalho limpo"],
        ["Beende drei Fahrten ohne ausgelassene Haltestelle und ohne zu frühe Abfahrt."] = ["Finish three trips without skipping a stop and without leaving early.", "Terminez trois courses sans arrêt omis et sans départ anticipé.", "Termina tres viajes sin omitir paradas y sin salidas anticipadas.", "Conclua três viagens sem pular ponto e sem partida antecipada."],
        ["Feierabendverkehr"] = ["Evening traffic", "Trafic de fin de journée", "Tráfico de la tarde", "Trânsito do fim do expediente"],
        ["Beende nach 20:00 Uhr eine Fahrt."] = ["Finish a trip after 20:00.", "Terminez une course après 20h00.", "Termina un viaje después de las 20:00.", "Conclua uma viagem depois das 20:00."],
        ["Fahre eine Extraschicht."] = ["Drive an extra shift.", "Effectuez un service supplémentaire.", "Conduce un turno extra.", "Faça um turno extra."],
        ["Liniendienst"] = ["Line duty", "Service de ligne", "Servicio de línea", "Serviço de linha"],
        ["Fahre auf drei verschiedenen Linien."] = ["Drive on three different lines.", "Roulez sur trois lignes différentes.", "Conduce en tres líneas diferentes.", "Dirija em três linhas diferentes."],
        ["Vielfahrer"] = ["Frequent driver", "Grand rouleur", "Conductor frecuente", "Grande rodador"],
        ["Beende sechs gewertete Fahrten."] = ["Finish six counted trips.", "Terminez six courses comptabilisées.", "Termina seis viajes contabilizados.", "Conclua seis viagens contabilizadas."],
        ["Stammfahrer"] = ["Regular driver", "Conducteur régulier", "Conductor habitual", "Motorista fixo"],
        ["Schließe diese Woche vier Dienste ab."] = ["Complete four duties this week.", "Terminez quatre services cette semaine.", "Completa cuatro servicios esta semana.", "Conclua quatro serviços nesta semana."],
        ["Qualitätsfahrer"] = ["Quality driver", "Conducteur de qualité", "Conductor de calidad", "Motorista de qualidade"],
        ["Zehn gewertete Fahrten, davon neun von zehn pünktlich und keine mit ausgelassener Haltestelle."] = ["Ten counted trips, nine out of ten on time and none with a skipped stop.", "Dix courses comptabilisées, neuf sur dix à l'heure et aucune avec un arrêt omis.", "Diez viajes contabilizados, nueve de cada diez puntuales y ninguno con parada omitida.", "Dez viagens contabilizadas, nove em cada dez pontuais e nenhuma com ponto pulado."],
        ["Kilometerjäger"] = ["Kilometre hunter", "Chasseur de kilomètres", "Cazador de kilómetros", "Caçador de quilômetros"],
        ["Fahre diese Woche 250 km."] = ["Drive 250 km this week.", "Parcourez 250 km cette semaine.", "Conduce 250 km esta semana.", "Percorra 250 km nesta semana."],
        ["Kleine Herausforderung"] = ["Small challenge", "Petit défi", "Reto pequeño", "Desafio pequeno"],
        ["Drei Dienste diese Woche."] = ["Three duties this week.", "Trois services cette semaine.", "Tres servicios esta semana.", "Três serviços nesta semana."],
        ["Mittlere Herausforderung"] = ["Medium challenge", "Défi moyen", "Reto medio", "Desafio médio"],
        ["Sechs Dienste diese Woche."] = ["Six duties this week.", "Six services cette semaine.", "Seis servicios esta semana.", "Seis serviços nesta semana."],
        ["Große Herausforderung"] = ["Big challenge", "Grand défi", "Reto grande", "Desafio grande"],
        ["Zehn Dienste diese Woche."] = ["Ten duties this week.", "Dix services cette semaine.", "Diez servicios esta semana.", "Dez serviços nesta semana."],
        ["Grundversorgung sichern"] = ["Keep the basic service running", "Assurer le service de base", "Asegurar el servicio básico", "Garantir o serviço básico"],
        ["Schließt heute gemeinsam fünf Dienste ab."] = ["Complete five duties together today.", "Terminez ensemble cinq services aujourd'hui.", "Completad hoy cinco servicios juntos.", "Concluam hoje cinco serviços juntos."],
        ["Fahrzeugeinsatz"] = ["Vehicle deployment", "Mise en service des véhicules", "Uso de vehículos", "Uso de veículos"],
        ["Setzt heute mindestens drei verschiedene Fahrzeuge ein."] = ["Put at least three different vehicles into service today.", "Mettez en service au moins trois véhicules différents aujourd'hui.", "Poned hoy en servicio al menos tres vehículos diferentes.", "Coloquem hoje em serviço pelo menos três veículos diferentes."],
        ["Qualitätstag"] = ["Quality day", "Journée qualité", "Día de calidad", "Dia da qualidade"],
        ["Neun von zehn der heutigen gewerteten Fahrten pünktlich (ab fünf Fahrten)."] = ["Nine out of ten of today's counted trips on time (from five trips).", "Neuf courses comptabilisées sur dix à l'heure aujourd'hui (à partir de cinq courses).", "Nueve de cada diez viajes contabilizados de hoy puntuales (a partir de cinco viajes).", "Nove em cada dez viagens contabilizadas de hoje pontuais (a partir de cinco viagens)."],
        ["Anspruchsvoll"] = ["Demanding", "Exigeant", "Exigente", "Exigente"],
        ["Herausforderung"] = ["Challenge", "Défi", "Reto", "Desafio"],
        ["Qualitätswoche"] = ["Quality week", "Semaine qualité", "Semana de calidad", "Semana da qualidade"],
        ["Pünktlichkeit und vollständig gefahrene Haltestellen stehen im Mittelpunkt."] = ["Punctuality and serving every stop are what count.", "La ponctualité et la desserte de tous les arrêts sont au centre.", "La puntualidad y atender todas las paradas son lo principal.", "A pontualidade e atender todos os pontos são o foco."],
        ["Kilometerwoche"] = ["Kilometre week", "Semaine des kilomètres", "Semana de kilómetros", "Semana dos quilômetros"],
        ["Gemeinsam möglichst viele Betriebskilometer."] = ["As many company kilometres together as possible.", "Le plus de kilomètres d'exploitation possible, ensemble.", "Cuantos más kilómetros de explotación juntos, mejor.", "Juntos, o máximo possível de quilômetros de operação."],
        ["Spätdienstwoche"] = ["Late shift week", "Semaine des services tardifs", "Semana de turnos de tarde", "Semana do turno da tarde"],
        ["Mehr Ziele für Dienste nach 20 Uhr."] = ["More goals for duties after 20:00.", "Plus d'objectifs pour les services après 20h.", "Más objetivos para servicios después de las 20:00.", "Mais metas para serviços depois das 20h."],
        ["Verstärkerwoche"] = ["Extra service week", "Semaine des renforts", "Semana de refuerzos", "Semana dos reforços"],
        ["Extraschichten stehen im Mittelpunkt."] = ["Extra shifts are what count.", "Les services supplémentaires sont au centre.", "Los turnos extra son lo principal.", "Os turnos extras são o foco."],
        ["Werkstattwoche"] = ["Workshop week", "Semaine de l'atelier", "Semana de taller", "Semana da oficina"],
        ["Fahrzeuge sauber und einsatzbereit halten."] = ["Keep the vehicles clean and ready for service.", "Gardez les véhicules propres et prêts à rouler.", "Mantén los vehículos limpios y listos para el servicio.", "Manter os veículos limpos e prontos para o serviço."],
        ["Linienwoche"] = ["Line week", "Semaine des lignes", "Semana de líneas", "Semana das linhas"],
        ["Mehrere verschiedene Linien fahren."] = ["Drive several different lines.", "Rouler sur plusieurs lignes différentes.", "Conducir varias líneas diferentes.", "Dirigir em várias linhas diferentes."],
        ["Stammkundenwoche"] = ["Regular passenger week", "Semaine des habitués", "Semana de los clientes habituales", "Semana dos passageiros fiéis"],
        ["Schwerpunkt Fahrgastzufriedenheit."] = ["Focus on passenger satisfaction.", "Priorité à la satisfaction des passagers.", "Foco en la satisfacción de los pasajeros.", "Foco na satisfação dos passageiros."],
        ["Zwei Fahrten"] = ["Two trips", "Deux courses", "Dos viajes", "Duas viagens"],
        ["Beende zwei gewertete Fahrten."] = ["Finish two counted trips.", "Terminez deux courses comptabilisées.", "Termina dos viajes contabilizados.", "Conclua duas viagens contabilizadas."],
        ["Dreissig Kilometer"] = ["Thirty kilometres", "Trente kilomètres", "Treinta kilómetros", "Trinta quilômetros"],
        ["Fahre heute 30 km."] = ["Drive 30 km today.", "Parcourez 30 km aujourd'hui.", "Conduce 30 km hoy.", "Percorra 30 km hoje."],
        ["Nach Fahrplan"] = ["On schedule", "Selon l'horaire", "Según el horario", "Conforme o horário"],
        ["Beende drei Fahrten pünktlich."] = ["Finish three trips on time.", "Terminez trois courses à l'heure.", "Termina tres viajes puntualmente.", "Conclua três viagens no horário."],
        ["Ohne Beanstandung"] = ["No complaints", "Sans reproche", "Sin reclamaciones", "Sem reclamações"],
        ["Beende zwei Fahrten ohne ausgelassene Haltestelle und ohne zu frühe Abfahrt."] = ["Finish two trips without skipping a stop and without leaving early.", "Terminez deux courses sans arrêt omis et sans départ anticipé.", "Termina dos viajes sin omitir paradas y sin salidas anticipadas.", "Conclua duas viagens sem pular ponto e sem partida antecipada."],
        ["Zwei Linien"] = ["Two lines", "Deux lignes", "Dos líneas", "Duas linhas"],
        ["Fahre auf zwei verschiedenen Linien."] = ["Drive on two different lines.", "Roulez sur deux lignes différentes.", "Conduce en dos líneas diferentes.", "Dirija em duas linhas diferentes."],
        ["Spätdienst"] = ["Late shift", "Service tardif", "Turno de tarde", "Turno da tarde"],
        ["Frühdienst"] = ["Early shift", "Service matinal", "Turno de mañana", "Turno da manhã"],
        ["Beende vor 08:00 Uhr eine Fahrt."] = ["Finish a trip before 08:00.", "Terminez une course avant 8h00.", "Termina un viaje antes de las 08:00.", "Conclua uma viagem antes das 08:00."],
        ["Lange Strecke"] = ["Long run", "Longue course", "Trayecto largo", "Trajeto longo"],
        ["Fahre eine einzelne Fahrt von mindestens 15 km."] = ["Drive a single trip of at least 15 km.", "Effectuez une seule course d'au moins 15 km.", "Haz un solo viaje de al menos 15 km.", "Faça uma única viagem de pelo menos 15 km."],
        ["Drei Tage am Stück"] = ["Three days in a row", "Trois jours d'affilée", "Tres días seguidos", "Três dias seguidos"],
        ["Eine ganze Woche"] = ["A whole week", "Une semaine entière", "Una semana entera", "Uma semana inteira"],
        ["Vierzehn Tage"] = ["Fourteen days", "Quatorze jours", "Catorce días", "Catorze dias"],
        ["Dreissig Tage"] = ["Thirty days", "Trente jours", "Treinta días", "Trinta dias"],
        ["Der Anfang"] = ["The beginning", "Le début", "El comienzo", "O começo"],
        ["Zehn Dienste erfolgreich abgeschlossen."] = ["Ten duties completed successfully.", "Dix services terminés avec succès.", "Diez servicios completados con éxito.", "Dez serviços concluídos com sucesso."],
        ["Hundertmal unterwegs"] = ["Out a hundred times", "Cent fois en service", "Cien veces en ruta", "Cem vezes na rua"],
        ["Hundert Dienste abgeschlossen."] = ["A hundred duties completed.", "Cent services terminés.", "Cien servicios completados.", "Cem serviços concluídos."],
        ["Viel gefahren"] = ["Well travelled", "Beaucoup roulé", "Mucho recorrido", "Muito rodado"],
        ["Zehntausend Kilometer erreicht."] = ["Ten thousand kilometres reached.", "Dix mille kilomètres atteints.", "Diez mil kilómetros alcanzados.", "Dez mil quilômetros alcançados."],
        ["Kilometerkönig"] = ["Kilometre king", "Roi du kilomètre", "Rey del kilómetro", "Rei do quilômetro"],
        ["Hunderttausend Kilometer erreicht."] = ["A hundred thousand kilometres reached.", "Cent mille kilomètres atteints.", "Cien mil kilómetros alcanzados.", "Cem mil quilômetros alcançados."],
        ["Millionenbetrieb"] = ["Million-euro company", "Entreprise millionnaire", "Empresa millonaria", "Empresa milionária"],
        ["Eine Million Euro Fahreinnahmen erwirtschaftet."] = ["One million euros in fare revenue earned.", "Un million d'euros de recettes réalisé.", "Un millón de euros de ingresos por billetes.", "Um milhão de euros em receita de passagens."],
        ["Qualitätsbetrieb"] = ["Quality operator", "Entreprise de qualité", "Empresa de calidad", "Empresa de qualidade"],
        ["Vier Wochen hintereinander mindestens 90 % Fahrgastzufriedenheit."] = ["At least 90 % passenger satisfaction four weeks in a row.", "Au moins 90 % de satisfaction des passagers quatre semaines de suite.", "Al menos un 90 % de satisfacción de los pasajeros cuatro semanas seguidas.", "Pelo menos 90 % de satisfação dos passageiros por quatro semanas seguidas."],
        ["Zuverlässige Flotte"] = ["Reliable fleet", "Flotte fiable", "Flota fiable", "Frota confiável"],
        ["Hundert Dienste seit der letzten Schadensmeldung."] = ["A hundred duties since the last damage report.", "Cent services depuis la dernière déclaration de dommage.", "Cien servicios desde el último parte de daños.", "Cem serviços desde o último aviso de dano."],
        ["Nachtverkehr"] = ["Night service", "Service de nuit", "Servicio nocturno", "Serviço noturno"],
        ["Hundert Dienste nach 20:00 Uhr beendet."] = ["A hundred duties finished after 20:00.", "Cent services terminés après 20h00.", "Cien servicios terminados después de las 20:00.", "Cem serviços encerrados depois das 20:00."],
        ["Fünfzig Extraschichten gefahren."] = ["Fifty extra shifts driven.", "Cinquante services supplémentaires effectués.", "Cincuenta turnos extra conducidos.", "Cinquenta turnos extras realizados."],
        ["Abgeschlossene Dienste"] = ["Completed duties", "Services terminés", "Servicios completados", "Serviços concluídos"],
        ["Betriebskilometer"] = ["Company kilometres", "Kilomètres d'exploitation", "Kilómetros de explotación", "Quilômetros de operação"],
        ["Verschiedene Umläufe"] = ["Different rotations", "Rotations différentes", "Rotaciones diferentes", "Ciclos diferentes"],
        ["Höchstens ausgelassen"] = ["Skipped at most", "Omis au maximum", "Omitidas como máximo", "No máximo pulados"],
        ["Gefahrene Dienste"] = ["Duties driven", "Services effectués", "Servicios realizados", "Serviços realizados"],
        ["Gewertete Fahrten"] = ["Counted trips", "Courses comptabilisées", "Viajes contabilizados", "Viagens contabilizadas"],
        ["Gefahrene Kilometer"] = ["Kilometres driven", "Kilomètres parcourus", "Kilómetros recorridos", "Quilômetros percorridos"],
        ["Kilometer"] = ["Kilometres", "Kilomètres", "Kilómetros", "Quilômetros"],
        ["Fahranfänger"] = ["Novice driver", "Conducteur débutant", "Conductor novato", "Motorista iniciante"],
        ["Geübter Fahrer"] = ["Skilled driver", "Conducteur aguerri", "Conductor hábil", "Motorista treinado"],
        ["Routinierter Fahrer"] = ["Seasoned driver", "Conducteur chevronné", "Conductor rodado", "Motorista rodado"],
        ["Erfahrener Fahrer"] = ["Experienced driver", "Conducteur expérimenté", "Conductor experimentado", "Motorista experiente"],
        ["Fahrlehrer"] = ["Driving instructor", "Moniteur d'auto-école", "Instructor de conducción", "Instrutor de direção"],
        ["Fahrlehrer Junior"] = ["Junior driving instructor", "Moniteur junior", "Instructor júnior", "Instrutor júnior"],
        ["Fahrlehrer Senior"] = ["Senior driving instructor", "Moniteur senior", "Instructor sénior", "Instrutor sênior"],
        ["Neueinsteiger"] = ["Newcomer", "Nouveau venu", "Recién llegado", "Novato"],
        ["Senior-Fahrer"] = ["Senior driver", "Conducteur senior", "Conductor sénior", "Motorista sênior"],
        ["Betriebsprofi"] = ["Company professional", "Professionnel de l'entreprise", "Profesional de la empresa", "Profissional da empresa"],
        ["Dienstältester"] = ["Most senior driver", "Doyen du service", "El más veterano", "Decano do serviço"],
        ["Werkstatt mit 2 Ständen · Tankbereich · Verwaltungsgebäude · Müllplatz"] = ["Workshop with 2 bays · Fuelling area · Administration building · Waste yard", "Atelier à 2 postes · Zone de carburant · Bâtiment administratif · Déchetterie", "Taller con 2 puestos · Zona de repostaje · Edificio administrativo · Punto de residuos", "Oficina com 2 boxes · Área de abastecimento · Prédio administrativo · Área de resíduos"],
        ["Startbetriebshof — zwei Reihen mit je 5 Plätzen"] = ["Starter depot — two rows of 5 bays each", "Dépôt de départ — deux rangées de 5 places", "Cochera inicial — dos filas de 5 plazas", "Garagem inicial — duas fileiras de 5 vagas cada"],
        ["Werkstatthalle mit 3 Ständen · Tankbereich · Verwaltungsgebäude · Mitarbeiterparkplatz"] = ["Workshop hall with 3 bays · Fuelling area · Administration building · Staff car park", "Atelier à 3 postes · Zone de carburant · Bâtiment administratif · Parking du personnel", "Nave de taller con 3 puestos · Zona de repostaje · Edificio administrativo · Aparcamiento del personal", "Nave de oficina com 3 boxes · Área de abastecimento · Prédio administrativo · Estacionamento dos funcionários"],
        ["Vier Blöcke, zusätzliche Werkstattstände"] = ["Four blocks, additional workshop bays", "Quatre blocs, postes d'atelier supplémentaires", "Cuatro bloques, puestos de taller adicionales", "Quatro blocos, boxes de oficina adicionais"],
        ["Werkstatthalle mit 5 Ständen · Tankbereich · Verwaltungsgebäude · Müllplatz"] = ["Workshop hall with 5 bays · Fuelling area · Administration building · Waste yard", "Atelier à 5 postes · Zone de carburant · Bâtiment administratif · Déchetterie", "Nave de taller con 5 puestos · Zona de repostaje · Edificio administrativo · Punto de residuos", "Nave de oficina com 5 boxes · Área de abastecimento · Prédio administrativo · Área de resíduos"],
        ["Vier Reihen mit je 13 Plätzen"] = ["Four rows of 13 bays each", "Quatre rangées de 13 places", "Cuatro filas de 13 plazas", "Quatro fileiras de 13 vagas cada"],
        ["Waschhalle · Werkstatthalle mit 9 Ständen · Lackierhalle · Reifenservice · Energiezentrale"] = ["Wash hall · Workshop hall with 9 bays · Paint shop · Tyre service · Power centre", "Hall de lavage · Atelier à 9 postes · Atelier de peinture · Service pneus · Centrale énergie", "Nave de lavado · Taller con 9 puestos · Taller de pintura · Servicio de neumáticos · Central energética", "Nave de lavagem · Nave de oficina com 9 boxes · Nave de pintura · Serviço de pneus · Central de energia"],
        ["Vollausbau — sechs Reihen mit je 14 Plätzen"] = ["Full build — six rows of 14 bays each", "Extension complète — six rangées de 14 places", "Ampliación completa — seis filas de 14 plazas", "Ampliação completa — seis fileiras de 14 vagas cada"],
        ["Linien"] = ["lines", "lignes", "líneas", "linhas"],
        ["Schicht"] = ["shift", "service", "turno", "turno"],
        ["Schichten"] = ["shifts", "services", "turnos", "turnos"],
        ["Wochen"] = ["weeks", "semaines", "semanas", "semanas"],
        ["Verstärker"] = ["Extra service", "Renfort", "Refuerzo", "Reforço"],
        ["Fahrzeuge"] = ["vehicles", "véhicules", "vehículos", "veículos"],
        ["Normal"] = ["Normal", "Normal", "Normal", "Normal"],
        ["Fahrgastzufriedenheit"] = ["Passenger satisfaction", "Satisfaction des passagers", "Satisfacción de los pasajeros", "Satisfação dos passageiros"],
        ["Dienst"] = ["Duty", "Service", "Servicio", "Serviço"],
        ["Dienste"] = ["Duties", "Services", "Servicios", "Serviços"],
        ["Fahrt"] = ["Trip", "Course", "Viaje", "Viagem"],
        ["Fahrten"] = ["Trips", "Courses", "Viajes", "Viagens"],
        ["Fahrer"] = ["Driver", "Conducteur", "Conductor", "Motorista"],
        ["Pünktlichkeit"] = ["Punctuality", "Ponctualité", "Puntualidad", "Pontualidade"],
        ["Versicherungen"] = ["Insurance", "Assurances", "Seguros", "Seguros"],
        ["Werbung"] = ["Advertising", "Publicité", "Publicidad", "Publicidade"],
        ["Ab wann?"] = ["From when?", "À partir de quand\u00A0?", "¿Desde cuándo?", "A partir de quando?"],
        ["Absagen kann nur, wer ausgeschrieben hat."] = ["Only whoever posted it can cancel it.", "Seul celui qui l’a publiée peut l’annuler.", "Solo quien la publicó puede cancelarla.", "Só quem a publicou pode cancelá-la."],
        ["An dich selbst geht das nicht."] = ["You can’t send that to yourself.", "Tu ne peux pas te l’envoyer à toi-même.", "No puedes enviártelo a ti mismo.", "Você não pode enviar isso a si mesmo."],
        ["Dafuer musst du den Leitstellenplatz dieser Sitzung uebernehmen."] = ["For that you have to take the dispatcher seat of this session.", "Pour cela, tu dois prendre le poste de régulation de cette session.", "Para eso tienes que ocupar el puesto de control de esta sesión.", "Para isso você precisa assumir o posto da central desta sessão."],
        ["Dafuer musst du den Leitstellenplatz uebernehmen."] = ["For that you have to take the dispatcher seat.", "Pour cela, tu dois prendre le poste de régulation.", "Para eso tienes que ocupar el puesto de control.", "Para isso você precisa assumir o posto da central."],
        ["Das Bild ist nicht lesbar."] = ["The image cannot be read.", "L’image est illisible.", "La imagen no se puede leer.", "A imagem não pode ser lida."],
        ["Das Bild ist zu gross oder zu klein."] = ["The image is too large or too small.", "L’image est trop grande ou trop petite.", "La imagen es demasiado grande o demasiado pequeña.", "A imagem é grande ou pequena demais."],
        ["Das ist kein PNG."] = ["That is not a PNG.", "Ce n’est pas un PNG.", "Eso no es un PNG.", "Isso não é um PNG."],
        ["Der Fahrer hat abgelehnt - dieser Auftrag wird nicht abgerechnet."] = ["The driver declined – this order will not be settled.", "Le conducteur a refusé – cet ordre ne sera pas facturé.", "El conductor ha rechazado: esta orden no se liquidará.", "O motorista recusou – esta ordem não será liquidada."],
        ["Der Fahrer hat nicht angenommen - der Auftrag ist verfallen."] = ["The driver did not accept – the order has lapsed.", "Le conducteur n’a pas accepté – l’ordre est caduc.", "El conductor no aceptó: la orden ha caducado.", "O motorista não aceitou – a ordem caducou."],
        ["Der Zeitpunkt liegt in der Vergangenheit."] = ["That time is in the past.", "Ce moment est dans le passé.", "Ese momento está en el pasado.", "Esse momento está no passado."],
        ["Die Weltgrenzen ergeben kein Rechteck."] = ["The world bounds do not form a rectangle.", "Les limites du monde ne forment pas un rectangle.", "Los límites del mundo no forman un rectángulo.", "Os limites do mundo não formam um retângulo."],
        ["Diese Verabredung gibt es nicht."] = ["There is no such meet-up.", "Ce rendez-vous n’existe pas.", "Esa quedada no existe.", "Esse encontro não existe."],
        ["Diese Verabredung ist abgesagt."] = ["This meet-up has been cancelled.", "Ce rendez-vous est annulé.", "Esa quedada está cancelada.", "Esse encontro foi cancelado."],
        ["Diese Verabredung ist voll."] = ["This meet-up is full.", "Ce rendez-vous est complet.", "Esa quedada está completa.", "Esse encontro está lotado."],
        ["Diese Zeit lässt sich nicht lesen."] = ["That time cannot be read.", "Cette heure est illisible.", "Esa hora no se puede leer.", "Esse horário não pode ser lido."],
        ["Diesen Auftrag gibt es nicht."] = ["There is no such order.", "Cet ordre n’existe pas.", "Esa orden no existe.", "Essa ordem não existe."],
        ["Dieser Auftrag ist schon abgerechnet."] = ["This order has already been settled.", "Cet ordre est déjà facturé.", "Esa orden ya está liquidada.", "Essa ordem já foi liquidada."],
        ["Du bist in keinem Betrieb."] = ["You are not in a company.", "Tu n’es dans aucune entreprise.", "No estás en ninguna empresa.", "Você não está em nenhuma empresa."],
        ["Du hast sie ausgeschrieben - sag sie ab, wenn du nicht kannst."] = ["You posted it – cancel it if you can’t make it.", "C’est toi qui l’as publiée – annule-la si tu ne peux pas.", "Tú la publicaste: cancélala si no puedes.", "Você a publicou – cancele se não puder."],
        ["Ein unbesetzter Dienst braucht keine Abloesung."] = ["An unstaffed duty needs no relief.", "Un service sans conducteur n’a pas besoin de relève.", "Un servicio sin conductor no necesita relevo.", "Um serviço sem motorista não precisa de rendição."],
        ["Einladen kannst du nur aus einem Raum, der dir gehört - mach zuerst einen auf."] = ["You can only invite from a room of your own – open one first.", "Tu ne peux inviter que depuis une salle qui t’appartient – ouvres-en une d’abord.", "Solo puedes invitar desde una sala tuya: abre una primero.", "Você só pode convidar de uma sala sua – abra uma primeiro."],
        ["from/an fehlt"] = ["from/to missing", "from/an manquant", "faltan from/an", "from/an ausente"],
        ["keine Leitstelle im Dienst"] = ["no dispatcher on duty", "aucun régulateur en service", "ningún operador de servicio", "nenhum operador em serviço"],
        ["Links sind hier nicht vorgesehen."] = ["Links are not allowed here.", "Les liens ne sont pas prévus ici.", "Aquí no se admiten enlaces.", "Links não são permitidos aqui."],
        ["Ohne Betrag gibt es nichts zu buchen."] = ["Without an amount there is nothing to book.", "Sans montant, il n’y a rien à comptabiliser.", "Sin importe no hay nada que contabilizar.", "Sem valor não há nada a lançar."],
        ["Ohne Kennung wird nichts gebucht."] = ["Without an ID nothing is booked.", "Sans identifiant, rien n’est comptabilisé.", "Sin identificador no se contabiliza nada.", "Sem identificação nada é lançado."],
        ["Bitte einen Titel angeben."] = ["Please enter a title.", "Merci d'indiquer un titre.", "Indica un título.", "Informe um título."],
        ["Bitte beschreiben, was passiert ist."] = ["Please describe what happened.", "Merci de décrire ce qui s'est passé.", "Describe lo que pasó.", "Descreva o que aconteceu."],
        ["Bitte ein Protokoll anhängen."] = ["Please attach a log.", "Merci de joindre un journal.", "Adjunta un registro.", "Anexe um registro."],
        ["Das Protokoll ist zu groß (höchstens 15 MB)."] = ["The log is too large (15 MB at most).", "Le journal est trop volumineux (15 Mo maximum).", "El registro es demasiado grande (15 MB como máximo).", "O registro é grande demais (no máximo 15 MB)."],
        ["Heute sind schon zehn Meldungen von dir eingegangen – morgen geht es weiter."] = ["You have already sent ten reports today – you can continue tomorrow.", "Tu as déjà envoyé dix signalements aujourd'hui – tu pourras continuer demain.", "Hoy ya has enviado diez informes; mañana podrás seguir.", "Você já enviou dez relatos hoje – continue amanhã."],
        ["Diese Meldung ist geschlossen."] = ["This report is closed.", "Ce signalement est clos.", "Este informe está cerrado.", "Este relato está encerrado."],
        ["Bitte eine Antwort schreiben."] = ["Please write a reply.", "Merci d'écrire une réponse.", "Escribe una respuesta.", "Escreva uma resposta."],
        ["Heute sind schon fünfzig Antworten von dir eingegangen – morgen geht es weiter."] = ["You have already sent fifty replies today – you can continue tomorrow.", "Tu as déjà envoyé cinquante réponses aujourd'hui – tu pourras continuer demain.", "Hoy ya has enviado cincuenta respuestas; mañana podrás seguir.", "Você já enviou cinquenta respostas hoje – continue amanhã."],
        ["Unbekannter Status."] = ["Unknown status.", "Statut inconnu.", "Estado desconocido.", "Status desconhecido."],
        ["Ohne Titel geht es nicht."] = ["It does not work without a title.", "Impossible sans titre.", "Sin título no se puede.", "Sem título não dá."],
        ["So viel Fahrgeld gibt es nicht."] = ["That much fare revenue does not exist.", "Une telle recette est impossible.", "No existe tanta recaudación.", "Não existe tanta receita de bilhetes."],
        ["Von sich selbst loest man sich nicht ab."] = ["You cannot relieve yourself.", "On ne se relève pas soi-même.", "Uno no se releva a sí mismo.", "Ninguém rende a si mesmo."],
        ["Wieviel soll es sein?"] = ["How much should it be?", "Combien\u00A0?", "¿Cuánto debe ser?", "Quanto deve ser?"],
        ["Zu diesem Umlauf sind keine Fahrten bekannt - ohne sie laesst sich nicht teilen."] = ["No trips are known for this rotation – without them it cannot be split.", "Aucune course connue pour ce roulement – sans elles, impossible de partager.", "No se conocen viajes de este turno: sin ellos no se puede repartir.", "Não há viagens conhecidas neste ciclo – sem elas não dá para dividir."],
        ["Dieser Betrieb hat noch keinen Betriebshof."] = ["This company has no depot yet.", "Cette entreprise n’a pas encore de dépôt.", "Esta empresa aún no tiene cochera.", "Esta empresa ainda não tem garagem."],
        ["Der Betriebshof ist voll - erst ausbauen, dann kaufen."] = ["The depot is full - expand first, then buy.", "Le dépôt est plein - agrandis-le d’abord, puis achète.", "La cochera está llena: amplíala primero y luego compra.", "A garagem está cheia - amplie primeiro, depois compre."],
        ["Die Kasse reicht für diesen Wagen nicht."] = ["The cash is not enough for this vehicle.", "La caisse ne suffit pas pour ce véhicule.", "La caja no alcanza para este vehículo.", "O caixa não é suficiente para este veículo."],
        ["Verkaufen darf nur der Inhaber."] = ["Only the owner can sell.", "Seul le propriétaire peut vendre.", "Solo el propietario puede vender.", "Só o proprietário pode vender."],
        ["Der Preis muss zwischen 1 Euro und einer Million liegen."] = ["The price must be between 1 euro and one million.", "Le prix doit être compris entre 1 euro et un million.", "El precio debe estar entre 1 euro y un millón.", "O preço deve ficar entre 1 euro e um milhão."],
        ["Dieses Angebot gibt es nicht mehr."] = ["This offer no longer exists.", "Cette offre n’existe plus.", "Esta oferta ya no existe.", "Esta oferta não existe mais."],
        ["Das ist dein eigener Wagen."] = ["That is your own vehicle.", "C’est ton propre véhicule.", "Ese es tu propio vehículo.", "Esse é o seu próprio veículo."],
        ["Der Fahreranteil liegt ausserhalb der erlaubten Spanne."] = ["The driver share is outside the allowed range.", "La part du conducteur est hors de la plage autorisée.", "La parte del conductor está fuera del rango permitido.", "A parte do motorista está fora da faixa permitida."],
        ["Den Lohn legt nur der Inhaber fest."] = ["Only the owner sets the wage.", "Seul le propriétaire fixe le salaire.", "Solo el propietario fija el salario.", "Só o proprietário define o salário."],
        ["Diese Ausschreibung ist nicht mehr offen."] = ["This tender is no longer open.", "Cet appel d’offres n’est plus ouvert.", "Esta licitación ya no está abierta.", "Esta licitação não está mais aberta."],
        ["Dein Betrieb hat auf dieser Karte kein Fahrtgebiet."] = ["Your company has no service area on this map.", "Ton entreprise n’a pas de zone sur cette carte.", "Tu empresa no tiene zona en este mapa.", "Sua empresa não tem área neste mapa."],
        ["Nur eine offene Ausschreibung laesst sich zurueckziehen."] = ["Only an open tender can be withdrawn.", "Seul un appel d’offres ouvert peut être retiré.", "Solo se puede retirar una licitación abierta.", "Só uma licitação aberta pode ser retirada."],
        ["Karte und Linie?"] = ["Map and line?", "Carte et ligne ?", "¿Mapa y línea?", "Mapa e linha?"],
        ["Fuer diese Linie laeuft schon eine Ausschreibung oder eine Saison."] = ["A tender or a season is already running for this line.", "Un appel d’offres ou une saison est déjà en cours pour cette ligne.", "Ya hay una licitación o una temporada en curso para esta línea.", "Já há uma licitação ou uma temporada em andamento para esta linha."],
        ["Diesen Code gibt es nicht - oder er wurde abgeschaltet."] = ["This code does not exist - or it was turned off.", "Ce code n’existe pas - ou il a été désactivé.", "Este código no existe o se ha desactivado.", "Este código não existe - ou foi desativado."],
        ["Kein freier Code gefunden - bitte noch einmal."] = ["No free code found - please try again.", "Aucun code libre trouvé - réessaie.", "No se encontró ningún código libre; inténtalo de nuevo.", "Nenhum código livre encontrado - tente de novo."],
        ["neu oder aus?"] = ["new or off?", "nouveau ou désactivé ?", "¿nuevo o desactivado?", "novo ou desativado?"],
        ["Zu viele falsche Codes - versuch es in einer Stunde wieder."] = ["Too many wrong codes - try again in an hour.", "Trop de codes erronés - réessaie dans une heure.", "Demasiados códigos erróneos; vuelve a intentarlo dentro de una hora.", "Códigos errados demais - tente de novo em uma hora."],
        ["nicht entpackbar"] = ["cannot be unpacked", "impossible à décompresser", "no se puede descomprimir", "não pode ser descompactado"],
        ["nicht lesbar"] = ["not readable", "illisible", "no legible", "ilegível"],
        ["Welche Karte, welche Aktion?"] = ["Which map, which action?", "Quelle carte, quelle action ?", "¿Qué mapa, qué acción?", "Qual mapa, qual ação?"],
        ["zu gross"] = ["too large", "trop grand", "demasiado grande", "grande demais"],
        ["Gründung"] = ["Founding", "Fondation", "Fundación", "Fundação"],
        ["Kleinbetrieb"] = ["Small operator", "Petite entreprise", "Pequeña empresa", "Pequena empresa"],
        ["Stadtbetrieb"] = ["City operator", "Exploitant urbain", "Operador urbano", "Operador urbano"],
        ["Regionalbetrieb"] = ["Regional operator", "Exploitant régional", "Operador regional", "Operador regional"],
        ["Verkehrsbetrieb"] = ["Transit company", "Entreprise de transport", "Empresa de transporte", "Empresa de transporte"],
        ["Großstadtbetrieb"] = ["Metropolitan operator", "Exploitant métropolitain", "Operador metropolitano", "Operador metropolitano"],
        ["Verkehrsverbund"] = ["Transit network", "Réseau de transport", "Consorcio de transporte", "Consórcio de transporte"],
        ["Bronze"] = ["Bronze", "Bronze", "Bronce", "Bronze"],
        ["Silber"] = ["Silver", "Argent", "Plata", "Prata"],
        ["Gold"] = ["Gold", "Or", "Oro", "Ouro"],
        ["Verbund"] = ["Network", "Réseau", "Consorcio", "Consórcio"],
        ["Punkte"] = ["points", "points", "puntos", "pontos"],
        ["Tage"] = ["days", "jours", "días", "dias"],
        ["Mitglieder"] = ["Members", "Membres", "Miembros", "Membros"],
        ["Aktive Fahrer (30 Tage)"] = ["Active drivers (30 days)", "Conducteurs actifs (30 jours)", "Conductores activos (30 días)", "Motoristas ativos (30 dias)"],
        ["Fahrten (30 Tage)"] = ["Trips (30 days)", "Courses (30 jours)", "Viajes (30 días)", "Viagens (30 dias)"],
        ["Ruf (30 Tage)"] = ["Reputation (30 days)", "Réputation (30 jours)", "Reputación (30 días)", "Reputação (30 dias)"],
        ["Flottenzustand"] = ["Fleet condition", "État de la flotte", "Estado de la flota", "Estado da frota"],
        ["Busse"] = ["Buses", "Bus", "Autobuses", "Ônibus"],
        ["Alter"] = ["Age", "Âge", "Antigüedad", "Idade"],
        ["Gewonnene Ausschreibungen"] = ["Tenders won", "Appels d’offres gagnés", "Licitaciones ganadas", "Licitações vencidas"],
        ["Linien gemeinsam mit anderen Betrieben"] = ["Lines shared with other companies", "Lignes partagées avec d’autres entreprises", "Líneas compartidas con otras empresas", "Linhas compartilhadas com outras empresas"],
        ["Ehrenplatz auf der Website"] = ["Place of honour on the website", "Place d’honneur sur le site", "Puesto de honor en la web", "Lugar de honra no site"],
        ["1. Obergeschoss"] = ["1st floor", "1er étage", "1.ª planta", "1º andar"],
        ["2. Obergeschoss"] = ["2nd floor", "2e étage", "2.ª planta", "2º andar"],
        ["3. Obergeschoss und Dach"] = ["3rd floor and roof", "3e étage et toit", "3.ª planta y tejado", "3º andar e telhado"],
        ["Solaranlage"] = ["Solar plant", "Installation solaire", "Planta solar", "Usina solar"],
        ["E-Bus-Laden"] = ["E-bus charging", "Recharge e-bus", "Carga de e-bus", "Carregamento de e-bus"],
        ["Der Betrieb hat keine Kehrmaschine."] = ["The company has no street sweeper.", "L’entreprise n’a pas de balayeuse.", "La empresa no tiene barredora.", "A empresa não tem varredora."],
        ["Photovoltaik und Vorheizung"] = ["Photovoltaics and preheating", "Photovoltaïque et préchauffage", "Fotovoltaica y precalentamiento", "Fotovoltaica e pré-aquecimento"],
        ["Hochvolt-Platz"] = ["High-voltage bay", "Poste haute tension", "Puesto de alta tensión", "Posto de alta tensão"],
        ["Brueckenkran und Pruefstand"] = ["Overhead crane and test stand", "Pont roulant et banc d’essai", "Puente grúa y banco de pruebas", "Ponte rolante e banco de testes"],
        ["Unterboden und Trockner"] = ["Underbody wash and dryer", "Bas de caisse et séchoir", "Bajos y secador", "Lavagem inferior e secador"],
        ["Wasseraufbereitung"] = ["Water treatment", "Traitement de l’eau", "Tratamiento de agua", "Tratamento de água"],
        ["Eigene Tankanlage"] = ["Own fuel station", "Station-service propre", "Gasolinera propia", "Posto de combustível próprio"],
        ["Wasserstoff"] = ["Hydrogen", "Hydrogène", "Hidrógeno", "Hidrogênio"],
        ["Verkäufe"] = ["Sales", "Ventes", "Ventas", "Vendas"],
        ["Lohn"] = ["Wages", "Salaires", "Salarios", "Salários"],
        ["Tanken"] = ["Refuelling", "Carburant", "Repostajes", "Abastecimento"],
        ["Käufe und Ausbau"] = ["Purchases and expansion", "Achats et extension", "Compras y ampliación", "Compras e ampliação"],
        ["Zufriedenheit"] = ["Satisfaction", "Satisfaction", "Satisfacción", "Satisfação"],
        ["Januar"] = ["January", "janvier", "enero", "janeiro"],
        ["Februar"] = ["February", "février", "febrero", "fevereiro"],
        ["März"] = ["March", "mars", "marzo", "março"],
        ["April"] = ["April", "avril", "abril", "abril"],
        ["Mai"] = ["May", "mai", "mayo", "maio"],
        ["Juni"] = ["June", "juin", "junio", "junho"],
        ["Juli"] = ["July", "juillet", "julio", "julho"],
        ["August"] = ["August", "août", "agosto", "agosto"],
        ["September"] = ["September", "septembre", "septiembre", "setembro"],
        ["Oktober"] = ["October", "octobre", "octubre", "outubro"],
        ["November"] = ["November", "novembre", "noviembre", "novembro"],
        ["Dezember"] = ["December", "décembre", "diciembre", "dezembro"],
        ["Karosserie – Beulen"] = ["Body – dents", "Carrosserie – bosses", "Carrocería – abolladuras", "Carroceria – amassados"],
        ["Scheibe – Steinschlag"] = ["Windscreen – stone chip", "Pare-brise – impact", "Parabrisas – impacto", "Para-brisa – trinca"],
        ["Bremsen"] = ["Brakes", "Freins", "Frenos", "Freios"],
        ["Klimaanlage"] = ["Air conditioning", "Climatisation", "Aire acondicionado", "Ar-condicionado"],
        ["Getriebe"] = ["Gearbox", "Boîte de vitesses", "Caja de cambios", "Câmbio"],
        ["Türantrieb"] = ["Door drive", "Commande de porte", "Accionamiento de puertas", "Acionamento das portas"],
        ["Fahrgastinformation"] = ["Passenger information", "Information voyageurs", "Información al pasajero", "Informação ao passageiro"],
        ["Elektrik"] = ["Electrics", "Électricité", "Sistema eléctrico", "Sistema elétrico"],
        ["Fahrwerk"] = ["Suspension", "Suspension", "Suspensión", "Suspensão"],
        ["Innenraum – Sitze"] = ["Interior – seats", "Intérieur – sièges", "Interior – asientos", "Interior – bancos"],
        ["gering"] = ["low", "faible", "baja", "baixa"],
        ["mittel"] = ["medium", "moyenne", "media", "média"],
        ["hoch"] = ["high", "élevée", "alta", "alta"],
        ["Kennzeichenerkennung"] = ["Number plate recognition", "Lecture de plaques", "Reconocimiento de matrículas", "Reconhecimento de placas"],
        ["Kehrmaschine"] = ["Street sweeper", "Balayeuse", "Barredora", "Varredora"],
        ["zu gross oder zu klein"] = ["too large or too small", "trop grand ou trop petit", "demasiado grande o demasiado pequeño", "grande ou pequeno demais"],
        ["Dieses Fahrtgebiet habt ihr nicht."] = ["You don’t have this operating area.", "Vous n’avez pas ce secteur.", "No tenéis esta zona de servicio.", "Vocês não têm esta área de operação."],
    };
}
