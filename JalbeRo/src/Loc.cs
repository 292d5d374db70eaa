/*
 * Translates German interface text into English, French, Spanish or Portuguese while the program
 * runs, and falls back to the German text wherever no translation is found. T looks a fixed German
 * string up in the dictionary _w, using the column that Spalte derives from Lang. Satz and Meldung
 * first try T on the whole sentence, then fall back to anchored regex tables whose captured values
 * are translated as well. Localize walks a WinForms control tree and replaces texts in place,
 * keeping each control's German key so that later switches start again from German. Set and
 * NurJetzt change Lang and raise Changed, and only Set saves the choice.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace JalbeRo;

/// <summary>
/// Kleine Oberflaechen-Uebersetzung: Schluessel sind die deutschen Texte im Code, Werte die Fassungen
/// en/fr/es/pt. Fehlt ein Eintrag, bleibt der deutsche Text stehen.
/// </summary>
public static class Loc
{
    /// <summary>
    /// The order here has no effect; the column order comes from Spalte. A new language needs an
    /// entry here, a case in Spalte, and a column in every dictionary array and in both pattern
    /// tables.
    /// </summary>
    static readonly string[] Bekannt = { "de", "en", "fr", "es", "pt" };
    /// <summary>
    /// Normalises to a trimmed lower-case code. " EN " gives "en" and "PT" gives "pt"; "it", "" and
    /// null give "de". Callers therefore never see a code that Spalte does not know, apart from
    /// "de".
    /// </summary>
    static string Pruefen(string lang)
    {
        // eine unbekannte Sprache faellt auf Deutsch zurueck
        string s = (lang ?? "").Trim().ToLowerInvariant();
        // ToLowerInvariant avoids culture-specific casing, such as the Turkish dotted and dotless
        // i, before the exact comparison against the list.
        return System.Array.IndexOf(Bekannt, s) >= 0 ? s : "de";
    }
    /// <summary>
    /// Static field initializers run in textual order, so Bekannt must stay above this line.
    /// Pruefen is called here while the type is being initialised; if Bekannt were still null,
    /// Array.IndexOf would throw and the whole Loc type would fail to initialise. _rueck,
    /// _origText, _origCap, _w and both pattern tables are declared further down and are still null
    /// at this point, so nothing reached from this initializer may touch them. Whatever the stored
    /// setting holds, only one of the five known codes ends up in Lang.
    /// </summary>
    public static string Lang = Pruefen(Settings.Get("lang", "de"));

    /// <summary>Wird nach einem Sprachwechsel ausgeloest.</summary>
    public static event System.Action Changed;

    /// <summary>
    /// Changes the display language and saves it under the "lang" setting. NurJetzt changes it
    /// without saving. Set does not call Localize itself, so controls are relabelled only by
    /// whatever handlers are attached to Changed. With German active, Set("it") does nothing at
    /// all, because Pruefen maps "it" to "de" and the early return then applies.
    /// </summary>
    public static void Set(string lang)
    {
        // The argument goes through the same normalisation as the stored setting, so "FR " and
        // "fr" count as the same language and an unknown code switches to German.
        string neu = Pruefen(lang);
        // No event is raised either, so handlers never run for a call that changes nothing.
        if (neu == Lang) return;     // nichts zu korrigieren, kein Schreibzugriff noetig
        // Lang is set before saving and before the event, so handlers already get the new language
        // from T, Satz and Meldung.
        Lang = neu;
        // Only the "lang" key is passed, and it always holds the normalised code, never the raw
        // argument. What is written is therefore always one of the five known codes.
        Settings.Save(new() { { "lang", neu } });
        // Handlers run synchronously on the calling thread, one after another, and the null check
        // lets the event be raised with no subscribers. A handler that touches WinForms controls
        // therefore needs Set to be called on the UI thread. If a handler throws, the exception
        // reaches Set's caller after Lang and the setting have already changed, and the handlers
        // after it in the list do not run.
        Changed?.Invoke();
    }

    /// <summary>Nimmt die Sprache nur vor, ohne sie zu MERKEN — fuer den Login-Durchlauf, wo noch gar
    /// nicht bekannt ist, welche Sprache das Konto waehlt: sie vorab dauerhaft zu schreiben haette den
    /// Schluessel gleich beim ersten Besuch auf das Geraet gesetzt.</summary>
    public static void NurJetzt(string lang)
    {
        // The same normalisation as Set applies: an unknown or empty code means German.
        string neu = Pruefen(lang);
        // No event is raised when the language is already active, matching Set.
        if (neu == Lang) return;
        // Lang changes in memory only. The stored setting keeps its previous value, and the
        // initializer of Lang reads that saved value on the next start.
        Lang = neu;
        // This is the same event as Set raises, so open windows are relabelled just as they are
        // for a saved change.
        Changed?.Invoke();
    }
    /// <summary>Spaltenindex im Woerterbuch, -1 = deutsch (Quelle).</summary>
    static int Spalte => Lang switch { "en" => 0, "fr" => 1, "es" => 2, "pt" => 3, _ => -1 };

    /// <summary>Deutschen Text in die eingestellte Sprache bringen; ohne Eintrag bleibt er deutsch.</summary>
    public static string T(string de)
    {
        // Spalte is derived from Lang on every read, so it is read once and used for all checks
        // below.
        int s = Spalte;
        // There are four ways back to the German text: German active, no entry, the column missing
        // from a short array, or an empty translation. With "es" active, T("Zielcodes") returns
        // "Destinos" and T("Nahfunk") returns "Nahfunk". In German no lookup happens, so even null
        // passes straight through. With another language active, TryGetValue throws
        // ArgumentNullException for null, so a null argument must not reach T then.
        if (s < 0 || !_w.TryGetValue(de, out var z) || z.Length <= s || z[s].Length == 0) return de;
        // Rueckabbildung merken, damit Deutsch() aus dem angezeigten Text den Schluessel wiederfindet
        _rueck[z[s]] = de;
        // The template is returned with its placeholders unfilled; T itself formats nothing.
        return z[s];
    }

    /// <summary>Angezeigte Uebersetzung → deutscher Schluessel. Unbekannter Text kommt unveraendert zurueck.</summary>
    static readonly Dictionary<string, string> _rueck = new(StringComparer.Ordinal);
    /// <summary>
    /// The key check comes first, so a text that already is a German key is returned as that key
    /// even where it also equals a translation. "Server", "Status" and "Host" are keys and also
    /// their own English values. Only otherwise is the reverse map asked, and it knows only texts
    /// that T has produced during this run. A control whose Text came from T("Trennen") shows
    /// "Disconnect" in English, and this returns "Trennen" for it. Anything else, such as a player
    /// name, comes back unchanged; LocalizeOne then finds it is not a key and leaves the control
    /// alone. A null text cannot be looked up, because ContainsKey throws ArgumentNullException.
    /// </summary>
    static string Deutsch(string text) =>
        _w.ContainsKey(text) ? text
        : _rueck.TryGetValue(text, out var d) ? d : text;

    /// <summary>Ist der Text schon eine fertige Uebersetzung, also ein Woerterbuch-Wert und kein Schluessel?</summary>
    internal static bool IstUebersetzung(string text)
    {
        // null and surrounding whitespace are ignored. "  Radio" trims to "Radio", which is not a
        // key but is the English and French value of "Funk", so the answer is true. An empty or
        // blank text gives false.
        string s = (text ?? "").Trim();
        // A text that is a German key counts as not translated, even if it equals some
        // translation. "Status" is a key and also the English and Portuguese value for "Status",
        // so the result is false.
        if (s.Length == 0 || _w.ContainsKey(s)) return false;
        // The scan covers every value in every language, not only the active one, so French
        // "Réglages" counts as a translation while English is active. There is no index on values,
        // so each call walks the whole table. Empty values are skipped, so an empty column never
        // matches.
        foreach (var paar in _w)
            foreach (string v in paar.Value)
                if (!string.IsNullOrEmpty(v) && string.Equals(v, s, System.StringComparison.Ordinal))
                    return true;
        // Reached when the text is neither a key nor any value in any language, for example a
        // player name or a number.
        return false;
    }

    /// <summary>Deutscher Originaltext je Steuerelement.</summary>
    static readonly Dictionary<System.Windows.Forms.Control, string> _origText = new();
    /// <summary>Deutscher Originaltitel je Card.</summary>
    static readonly Dictionary<Card, string> _origCap = new();

    /// <summary>Bringt die Texte eines Steuerelementbaums in die aktuelle Sprache.</summary>
    public static void Localize(System.Windows.Forms.Control root)
    {
        // The tree is walked depth-first, parent before children, and the recursion depth equals
        // the nesting depth of the controls.
        LocalizeOne(root);
        // LocalizeOne only changes texts and neither adds nor removes controls, so the collection
        // is not modified while it is being enumerated.
        foreach (System.Windows.Forms.Control c in root.Controls) Localize(c);
    }

    /// <summary>
    /// Handles one control only; Localize supplies the recursion into its children. Both stores
    /// hold only strings that were keys of _w when they were recorded, so the _w[o] index below
    /// cannot miss. Example: with English active, a button showing "Verbinden" is recorded under
    /// "Verbinden" and set to "Connect". After a switch to French, the stored key still applies
    /// because "Connect" is in its array, and the Text becomes "Se connecter".
    /// </summary>
    static void LocalizeOne(System.Windows.Forms.Control c)
    {
        // A Card is also a Control, so after its Caption is handled it goes on to the Text step
        // below. Each of the two has its own stored key.
        if (c is Card card)
        {
            // Same lookup as for Text: the stored key first, otherwise the key recovered from the
            // caption currently shown.
            string cap = _origCap.TryGetValue(card, out var oc) ? oc : Deutsch(card.Caption);
            // Only captions that are keys are recorded and replaced. In German, T returns the key
            // itself, so switching back restores the German caption. An empty caption is skipped
            // and not recorded.
            if (cap.Length > 0 && _w.ContainsKey(cap)) { _origCap[card] = cap; card.Caption = T(cap); }
        }
        // The stored key takes precedence over the current Text. That lets a switch run
        // de→en→fr→de: each pass starts from the German key ("Verbinden"), not from the previous
        // translation ("Connect"), and in German T returns the key itself. The stored key is used
        // only while the Text is still that key or one of its translations; a Text that other code
        // sets later is resolved afresh on the next Localize pass. A control whose Text is neither a key
        // nor a known translation, such as a player name or a number, is not recorded and is
        // checked again on every pass.
        string orig = _origText.TryGetValue(c, out var o) && (c.Text == o || System.Array.IndexOf(_w[o], c.Text) >= 0) ? o : Deutsch(c.Text);
        // Only texts that resolve to a key are recorded and replaced; other texts stay untouched
        // and unrecorded.
        if (orig.Length > 0 && _w.ContainsKey(orig)) { _origText[c] = orig; c.Text = T(orig); }
        // Called for every control visited, whether or not a text changed. It queues a repaint of
        // this control only; children get their own call through the recursion.
        c.Invalidate();
    }

    /// <summary>
    /// Keys are compared ordinally, so case, dash type and spacing all count. "E-Mail" is the key
    /// while "E-mail" is only a value. "{0}–{1} von {2}" (en dash) and "{0}-{1} von {2}" (hyphen)
    /// are separate entries. "  Funk" with its two leading spaces is a different key from "Funk".
    /// Each value array is ordered en, fr, es, pt to match Spalte, and a shorter array or an empty
    /// string makes that language fall back to German. Values keep the key's {0}, {1} placeholders
    /// unfilled, so a key and its four values must use the same placeholder numbers. The
    /// initializer uses the indexer, so a key written twice does not throw; the later line replaces
    /// the earlier one. That is why "Singleplayer – kein offener Funk" shows "Singleplayer – no
    /// open radio" in English and not "Single player – no open radio".
    /// </summary>
    static readonly System.Collections.Generic.Dictionary<string, string[]> _w = new(StringComparer.Ordinal)
    {

["Fahre gemeinsam mit anderen Spielern"] = new[] { "Drive together with other players", "Roulez avec d'autres joueurs", "Conduce junto a otros jugadores", "Dirija junto com outros jogadores" },
["Anmelden"] = new[] { "Sign in", "Se connecter", "Iniciar sesión", "Entrar" },
["Registrieren"] = new[] { "Register", "S'inscrire", "Registrarse", "Registrar-se" },
["Benutzername"] = new[] { "Username", "Nom d'utilisateur", "Nombre de usuario", "Nome de usuário" },
["Passwort"] = new[] { "Password", "Mot de passe", "Contraseña", "Senha" },
["Passwort merken"] = new[] { "Remember password", "Retenir le mot de passe", "Recordar la contraseña", "Memorizar a senha" },
["Passwort (mind. 6 Zeichen)"] = new[] { "Password (min. 6 characters)", "Mot de passe (6 caractères min.)", "Contraseña (mín. 6 caracteres)", "Senha (mín. 6 caracteres)" },
["E-Mail"] = new[] { "E-mail", "E-mail", "Correo electrónico", "E-mail" },
["Konto erstellen"] = new[] { "Create account", "Créer un compte", "Crear cuenta", "Criar conta" },
["Datenschutzerklärung"] = new[] { "Privacy policy", "Politique de confidentialité", "Política de privacidad", "Política de privacidade" },
["Nutzungsbedingungen"] = new[] { "Terms of use", "Conditions d'utilisation", "Condiciones de uso", "Termos de uso" },
["Benutzername und Passwort eingeben."] = new[] { "Enter username and password.", "Saisis le nom d'utilisateur et le mot de passe.", "Escribe el nombre de usuario y la contraseña.", "Informe o nome de usuário e a senha." },
["Melde an …"] = new[] { "Signing in …", "Connexion …", "Iniciando sesión …", "Entrando …" },
["Benutzername, Passwort und E-Mail eingeben."] = new[] { "Enter username, password and e-mail.", "Saisis le nom d'utilisateur, le mot de passe et l'e-mail.", "Escribe el nombre de usuario, la contraseña y el correo.", "Informe o nome de usuário, a senha e o e-mail." },
["Registriere …"] = new[] { "Registering …", "Inscription …", "Registrando …", "Registrando …" },
["Verbindung"] = new[] { "Connection", "Connexion", "Conexión", "Conexão" },
["Status"] = new[] { "Status", "État", "Estado", "Status" },
["Mitspieler"] = new[] { "Players", "Joueurs", "Jugadores", "Jogadores" },
["Server"] = new[] { "Server", "Serveur", "Servidor", "Servidor" },
["Beitritts-Schlüssel"] = new[] { "Join key", "Clé d'accès", "Clave de acceso", "Chave de acesso" },
["Verbinden"] = new[] { "Connect", "Se connecter", "Conectar", "Conectar" },
["Trennen"] = new[] { "Disconnect", "Se déconnecter", "Desconectar", "Desconectar" },
["Verbinde …"] = new[] { "Connecting …", "Connexion …", "Conectando …", "Conectando …" },
["Funk an"] = new[] { "Radio on", "Radio activée", "Radio activada", "Rádio ligado" },
["Funk aus"] = new[] { "Radio off", "Radio coupée", "Radio desactivada", "Rádio desligado" },
["OMSI"] = new[] { "OMSI", "OMSI", "OMSI", "OMSI" },
["Spieler online"] = new[] { "Players online", "Joueurs en ligne", "Jugadores conectados", "Jogadores online" },
["Eigene Position"] = new[] { "Own position", "Position propre", "Posición propia", "Posição própria" },
["Fremde Busse"] = new[] { "Other buses", "Autres bus", "Otros autobuses", "Outros ônibus" },
["Bus erzeugen"] = new[] { "Spawn bus", "Créer un bus", "Generar autobús", "Criar ônibus" },
["Pakete"] = new[] { "Packets", "Paquets", "Paquetes", "Pacotes" },
["verbunden"] = new[] { "connected", "connecté", "conectado", "conectado" },
["nicht verbunden"] = new[] { "not connected", "non connecté", "sin conexión", "sem conexão" },
["getrennt"] = new[] { "disconnected", "déconnecté", "desconectado", "desconectado" },
["empfängt"] = new[] { "receiving", "réception", "recibiendo", "recebendo" },
["wartet auf Spieler"] = new[] { "waiting for players", "en attente de joueurs", "esperando jugadores", "aguardando jogadores" },
["verbunden · empfängt"] = new[] { "connected · receiving", "connecté · réception", "conectado · recibiendo", "conectado · recebendo" },
["verbunden · warte auf Mitspieler"] = new[] { "connected · waiting for players", "connecté · en attente de joueurs", "conectado · esperando jugadores", "conectado · aguardando jogadores" },
["Nicht verbunden."] = new[] { "Not connected.", "Non connecté.", "Sin conexión.", "Sem conexão." },
["Noch keine Mitspieler."] = new[] { "No other players yet.", "Aucun autre joueur pour l'instant.", "Todavía no hay otros jugadores.", "Ainda sem outros jogadores." },
["Ohne Beitritts-Schlüssel geht es nicht weiter."] = new[] { "Without a join key you cannot connect.", "Sans clé d'accès, impossible de continuer.", "Sin clave de acceso no se puede continuar.", "Sem chave de acesso não dá para continuar." },
["(du)"] = new[] { "(you)", "(toi)", "(tú)", "(você)" },
["Sprechtaste"] = new[] { "Push to talk", "Touche de parole", "Tecla para hablar", "Tecla de fala" },
["Taste drücken …"] = new[] { "Press a key …", "Appuie sur une touche …", "Pulsa una tecla …", "Pressione uma tecla …" },
["Funklautstärke"] = new[] { "Radio volume", "Volume de la radio", "Volumen de la radio", "Volume do rádio" },
["Spielername eingeben"] = new[] { "Enter a player name", "Saisir un nom de joueur", "Escribe un nombre de jugador", "Digite um nome de jogador" },
["Hinzufügen"] = new[] { "Add", "Ajouter", "Añadir", "Adicionar" },
["Einladen"] = new[] { "Invite", "Inviter", "Invitar", "Convidar" },
["lädt dich ein: {0}"] = new[] { "invites you: {0}", "t'invite : {0}", "te invita: {0}", "convida você: {0}" },
["lädt dich in seinen Raum ein"] = new[] { "invites you to their room", "t'invite dans sa salle", "te invita a su sala", "convida você para a sala dele" },
["möchte befreundet sein"] = new[] { "wants to be friends", "souhaite être ton ami", "quiere ser tu amigo", "quer ser seu amigo" },
["fährt in einem privaten Raum"] = new[] { "is driving in a private room", "roule dans une salle privée", "conduce en una sala privada", "está dirigindo em uma sala privada" },
["gerade in keinem Raum"] = new[] { "not in a room right now", "dans aucune salle pour l'instant", "ahora mismo en ninguna sala", "no momento em nenhuma sala" },
["im Multiplayer"] = new[] { "in multiplayer", "en multijoueur", "en multijugador", "no multiplayer" },
["im Singleplayer"] = new[] { "in single player", "en solo", "en un jugador", "no singleplayer" },
["im Launcher"] = new[] { "in the launcher", "dans le launcher", "en el launcher", "no launcher" },
["im Spiel"] = new[] { "in game", "en jeu", "en el juego", "no jogo" },
["offline"] = new[] { "offline", "hors ligne", "desconectado", "offline" },
["deine Anfrage läuft"] = new[] { "your request is pending", "ta demande est en cours", "tu solicitud está pendiente", "seu pedido está pendente" },
["Anfrage zurückziehen"] = new[] { "Withdraw request", "Retirer la demande", "Retirar la solicitud", "Retirar o pedido" },
["Aus der Freundesliste entfernen"] = new[] { "Remove from friends", "Retirer de la liste d'amis", "Quitar de la lista de amigos", "Remover da lista de amigos" },
["{0} von {1} in einem Raum"] = new[] { "{0} of {1} in a room", "{0} sur {1} dans une salle", "{0} de {1} en una sala", "{0} de {1} em uma sala" },
["{0}–{1} von {2}"] = new[] { "{0}–{1} of {2}", "{0}–{1} sur {2}", "{0}–{1} de {2}", "{0}–{1} de {2}" },
["{0} Einträge"] = new[] { "{0} entries", "{0} entrées", "{0} entradas", "{0} entradas" },
["Gutschrift"] = new[] { "Credit", "Bonus", "Abono", "Crédito" },
["Erfahrung"] = new[] { "Experience", "Expérience", "Experiencia", "Experiência" },
["ein Eintrag"] = new[] { "one entry", "une entrée", "una entrada", "uma entrada" },
["Fahrkartenverkauf"] = new[] { "Ticket sales", "Vente de billets", "Venta de billetes", "Venda de bilhetes" },
["Eigene XP"] = new[] { "Your XP", "Tes XP", "Tus XP", "Seus XP" },
["XP diese Woche"] = new[] { "XP this week", "XP cette semaine", "XP esta semana", "XP desta semana" },
["Gefahren"] = new[] { "Driven", "Parcouru", "Recorrido", "Percorrido" },
["Pünktlich"] = new[] { "On time", "À l'heure", "Puntual", "Pontual" },
["Stufe {0}"] = new[] { "Level {0}", "Niveau {0}", "Nivel {0}", "Nível {0}" },
["Stufe {0} · {1} Fahrten"] = new[] { "Level {0} · {1} trips", "Niveau {0} · {1} courses", "Nivel {0} · {1} viajes", "Nível {0} · {1} viagens" },
["Vermögen"] = new[] { "Balance", "Solde", "Saldo", "Saldo" },
["privates Konto"] = new[] { "private account", "compte privé", "cuenta privada", "conta privada" },
["gerade nicht abrufbar"] = new[] { "not available right now", "indisponible pour l'instant", "no disponible ahora", "indisponível no momento" },
["{0} Fahrten, 7 Tage"] = new[] { "{0} trips, 7 days", "{0} courses, 7 jours", "{0} viajes, 7 días", "{0} viagens, 7 dias" },
["{0} km diese Woche"] = new[] { "{0} km this week", "{0} km cette semaine", "{0} km esta semana", "{0} km esta semana" },
["{0} Fahrten"] = new[] { "{0} trips", "{0} courses", "{0} viajes", "{0} viagens" },
["{0} Fahrten insgesamt"] = new[] { "{0} trips in total", "{0} courses au total", "{0} viajes en total", "{0} viagens no total" },
["{0} von {1} Fahrten"] = new[] { "{0} of {1} trips", "{0} sur {1} courses", "{0} de {1} viajes", "{0} de {1} viagens" },
["{0} XP bis Stufe {1}"] = new[] { "{0} XP to level {1}", "{0} XP jusqu'au niveau {1}", "{0} XP hasta el nivel {1}", "{0} XP até o nível {1}" },
["1 verbunden"] = new[] { "1 connected", "1 connecté", "1 conectado", "1 conectado" },
["{0} verbunden"] = new[] { "{0} connected", "{0} connectés", "{0} conectados", "{0} conectados" },
["Bitte einen Server aus der Liste auswählen."] = new[] { "Please select a server from the list.", "Choisis un serveur dans la liste.", "Selecciona un servidor de la lista.", "Escolha um servidor da lista." },
["Der ausgewählte Server hat keine gültige Adresse."] = new[] { "The selected server has no valid address.", "Le serveur choisi n'a pas d'adresse valide.", "El servidor elegido no tiene una dirección válida.", "O servidor escolhido não tem endereço válido." },
["Du sitzt im Bus von {0}. Er wird nicht als deiner gemeldet – wechsle zurück in deinen eigenen Bus."] = new[] { "You are sitting in {0}'s bus. It is not sent as yours – switch back to your own bus.", "Tu es dans le bus de {0}. Il n'est pas transmis comme le tien – reviens dans ton propre bus.", "Estás en el autobús de {0}. No se envía como el tuyo – vuelve a tu propio autobús.", "Você está no ônibus de {0}. Ele não é enviado como o seu – volte para o seu próprio ônibus." },
["einem Mitspieler"] = new[] { "another player", "un autre joueur", "otro jugador", "outro jogador" },
["Uhrabgleich ist aus - deine Ampeln laufen anders als beim Host. Einschalten: Launcher, Optionen, Fahren."] = new[] { "Clock sync is off - your traffic lights run differently from the host's. Turn it on: Launcher, Options, Driving.", "La synchronisation de l'horloge est désactivée - tes feux ne suivent pas ceux de l'hôte. Activer : Launcher, Options, Conduite.", "La sincronización del reloj está desactivada: tus semáforos no coinciden con los del anfitrión. Actívala en Launcher, Opciones, Conducción.", "A sincronização do relógio está desligada - seus semáforos não batem com os do anfitrião. Ligue em Launcher, Opções, Direção." },
["Ein Mitspieler fährt eine andere Karte"] = new[] { "Another player is on a different map", "Un joueur est sur une autre carte", "Un jugador está en otro mapa", "Um jogador está em outro mapa" },
["neoOMSI startet – schalte dort unter „Mehrspieler“ „Mein nächstes Spiel hosten“ ein, dann Karte und Bus wählen. Sonst sieht niemand dich und du niemanden."] = new[] { "neoOMSI is starting – switch on „Host my next drive“ under „Multiplayer“ there, then choose the map and bus. Otherwise nobody sees you and you see nobody.", "neoOMSI démarre – active là-bas « Host my next drive » sous « Multiplayer », puis choisis la carte et le bus. Sinon personne ne te voit et tu ne vois personne.", "neoOMSI se está iniciando – activa allí «Host my next drive» en «Multiplayer» y luego elige el mapa y el autobús. Si no, nadie te ve y tú no ves a nadie.", "O neoOMSI está iniciando – ative lá „Host my next drive“ em „Multiplayer“ e depois escolha o mapa e o ônibus. Senão ninguém vê você e você não vê ninguém." },
["neoOMSI läuft ohne Mehrspieler – Mitspieler sind so nicht sichtbar. Beim nächsten Start in neoOMSI unter „Mehrspieler“ „Mein nächstes Spiel hosten“ einschalten."] = new[] { "neoOMSI is running without multiplayer – other players are not visible like this. Next time in neoOMSI, switch on „Host my next drive“ under „Multiplayer“.", "neoOMSI tourne sans multijoueur – les autres joueurs ne sont pas visibles ainsi. Au prochain lancement dans neoOMSI, active « Host my next drive » sous « Multiplayer ».", "neoOMSI se está ejecutando sin multijugador – así no se ven los demás jugadores. La próxima vez, activa en neoOMSI «Host my next drive» en «Multiplayer».", "O neoOMSI está rodando sem multijogador – assim os outros jogadores não aparecem. Na próxima vez, ative no neoOMSI „Host my next drive“ em „Multiplayer“." },
["neoOMSI startet neu – diesmal mit Mitspielern. Die Karte lädt dabei noch einmal."] = new[] { "neoOMSI is restarting – this time with other players. The map loads once more.", "neoOMSI redémarre – cette fois avec les autres joueurs. La carte se recharge une fois.", "neoOMSI se reinicia – esta vez con los demás jugadores. El mapa se vuelve a cargar una vez.", "O neoOMSI está reiniciando – desta vez com os outros jogadores. O mapa carrega mais uma vez." },
["openOMSI läuft ohne Mehrspieler – Mitspieler sind so nicht sichtbar."] = new[] { "openOMSI is running without multiplayer – other players are not visible like this.", "openOMSI tourne sans multijoueur – les autres joueurs ne sont pas visibles ainsi.", "openOMSI se está ejecutando sin multijugador – así no se ven los demás jugadores.", "O openOMSI está rodando sem multijogador – assim os outros jogadores não aparecem." },
["openOMSI mit Mitspielern neu starten"] = new[] { "Restart openOMSI with other players", "Relancer openOMSI avec les autres joueurs", "Reiniciar openOMSI con los demás jugadores", "Reiniciar o openOMSI com os outros jogadores" },
["openOMSI wird beendet und an derselben Stelle neu gestartet – mit demselben Bus, derselben Uhrzeit und deinem Dienst, diesmal mit Mitspielern. Die Karte lädt dabei neu.\n\nJetzt neu starten?"] = new[] { "openOMSI will be closed and restarted at the same spot – with the same bus, the same time and your duty, this time with other players. The map loads again.\n\nRestart now?", "openOMSI sera fermé et relancé au même endroit – avec le même bus, la même heure et ton service, cette fois avec les autres joueurs. La carte se recharge.\n\nRelancer maintenant ?", "openOMSI se cerrará y se reiniciará en el mismo lugar – con el mismo autobús, la misma hora y tu servicio, esta vez con los demás jugadores. El mapa se vuelve a cargar.\n\n¿Reiniciar ahora?", "O openOMSI será fechado e reiniciado no mesmo lugar – com o mesmo ônibus, o mesmo horário e o seu serviço, desta vez com os outros jogadores. O mapa carrega de novo.\n\nReiniciar agora?" },
["openOMSI startet neu – mit Mitspielern …"] = new[] { "openOMSI is restarting – with other players …", "openOMSI redémarre – avec les autres joueurs …", "openOMSI se está reiniciando – con los demás jugadores …", "O openOMSI está reiniciando – com os outros jogadores …" },
["openOMSI ließ sich nicht starten:"] = new[] { "openOMSI could not be started:", "openOMSI n'a pas pu être lancé :", "No se pudo iniciar openOMSI:", "Não foi possível iniciar o openOMSI:" },
["openOMSI-Launcher geöffnet – wähle dort Karte und Bus und starte. JalbeRo verbindet dann von selbst, mit Mitspielern."] = new[] { "openOMSI launcher opened – choose map and bus there and start. JalbeRo then connects by itself, with other players.", "Lanceur openOMSI ouvert – choisis la carte et le bus et lance. JalbeRo se connecte alors tout seul, avec les autres joueurs.", "Lanzador de openOMSI abierto – elige allí mapa y autobús e inicia. JalbeRo se conecta solo, con los demás jugadores.", "Launcher do openOMSI aberto – escolha mapa e ônibus lá e inicie. O JalbeRo conecta sozinho, com os outros jogadores." },
["Der openOMSI-Launcher ist schon offen – stell dort Mehrspieler auf „Host“ und starte. JalbeRo verbindet dann von selbst."] = new[] { "The openOMSI launcher is already open – set multiplayer to „Host“ there and start. JalbeRo then connects by itself.", "Le lanceur openOMSI est déjà ouvert – règle le multijoueur sur « Host » et lance. JalbeRo se connecte alors tout seul.", "El lanzador de openOMSI ya está abierto – pon el multijugador en «Host» e inicia. JalbeRo se conecta solo.", "O launcher do openOMSI já está aberto – coloque o multijogador em „Host“ e inicie. O JalbeRo conecta sozinho." },
["openOMSI startet mit Mitspielern – wähle dort Karte und Bus."] = new[] { "openOMSI is starting with other players – choose the map and bus there.", "openOMSI démarre avec les autres joueurs – choisis la carte et le bus là-bas.", "openOMSI se inicia con los demás jugadores – elige allí el mapa y el autobús.", "O openOMSI está iniciando com os outros jogadores – escolha o mapa e o ônibus lá." },
["Nur in openOMSI selbst: Esc › Optionen › Kamera › Seat height"] = new[] { "Only in openOMSI itself: Esc › Options › Camera › Seat height", "Seulement dans openOMSI : Échap › Options › Caméra › Hauteur du siège", "Solo en openOMSI: Esc › Opciones › Cámara › Seat height", "Só no próprio openOMSI: Esc › Opções › Câmera › Altura do banco" },
["openOMSI ist nach dem Neustart nicht wieder gestartet. Bitte openOMSI über „Verbinden“ starten – JalbeRo startet es dann gleich mit Mitspielern."] = new[] { "openOMSI did not start again after the restart. Please start openOMSI with „Connect“ – JalbeRo then starts it with other players right away.", "openOMSI n'a pas redémarré après le relancement. Lance openOMSI avec « Connexion » – JalbeRo le démarre alors directement avec les autres joueurs.", "openOMSI no volvió a iniciarse tras el reinicio. Inicia openOMSI con «Conectar» – JalbeRo lo inicia entonces directamente con los demás jugadores.", "O openOMSI não voltou a iniciar após o reinício. Inicie o openOMSI com „Conectar“ – o JalbeRo o inicia então direto com os outros jogadores." },
["openOMSI ließ sich nicht beenden – läuft es als Administrator? Dann openOMSI selbst schließen und in JalbeRo auf „Verbinden“ klicken: Der Client startet es dann gleich mit Mitspielern."] = new[] { "openOMSI could not be closed – is it running as administrator? Then close openOMSI yourself and click „Connect“ in JalbeRo: the client then starts it with other players right away.", "openOMSI n'a pas pu être fermé – est-il lancé en tant qu'administrateur ? Ferme alors openOMSI toi-même et clique sur « Connexion » dans JalbeRo : le client le démarre alors directement avec les autres joueurs.", "No se pudo cerrar openOMSI – ¿se está ejecutando como administrador? Entonces cierra openOMSI tú mismo y haz clic en «Conectar» en JalbeRo: el cliente lo inicia entonces directamente con los demás jugadores.", "Não foi possível fechar o openOMSI – ele está rodando como administrador? Então feche o openOMSI você mesmo e clique em „Conectar“ no JalbeRo: o cliente o inicia então direto com os outros jogadores." },
["openOMSI läuft noch und ließ sich nicht beenden."] = new[] { "openOMSI is still running and could not be closed.", "openOMSI tourne encore et n'a pas pu être fermé.", "openOMSI sigue en ejecución y no se pudo cerrar.", "O openOMSI ainda está rodando e não pôde ser fechado." },
["openomsi.exe nicht gefunden – in den Optionen des Launchers unter „Spiel“ eintragen."] = new[] { "openomsi.exe not found – enter it in the launcher options under „Game“.", "openomsi.exe introuvable – indique-le dans les options du lanceur, sous « Jeu ».", "No se encontró openomsi.exe – indícalo en las opciones del lanzador, en «Juego».", "openomsi.exe não encontrado – informe-o nas opções do launcher, em „Jogo“." },
["JalbeRo hängt an OMSI 2 (Omsi.exe), du fährst aber openOMSI. Beende OMSI 2, dann „Trennen“ und neu „Verbinden“."] = new[] { "JalbeRo is attached to OMSI 2 (Omsi.exe), but you are driving openOMSI. Close OMSI 2, then „Disconnect“ and „Connect“ again.", "JalbeRo est attaché à OMSI 2 (Omsi.exe), mais tu conduis dans openOMSI. Ferme OMSI 2, puis « Se déconnecter » et à nouveau « Se connecter ».", "JalbeRo está conectado a OMSI 2 (Omsi.exe), pero conduces en openOMSI. Cierra OMSI 2, luego «Desconectar» y de nuevo «Conectar».", "O JalbeRo está ligado ao OMSI 2 (Omsi.exe), mas você está dirigindo no openOMSI. Feche o OMSI 2, depois „Desconectar“ e „Conectar“ de novo." },
["openOMSI ließ sich nicht neu starten:"] = new[] { "openOMSI could not be restarted:", "openOMSI n'a pas pu être relancé :", "openOMSI no se pudo reiniciar:", "Não foi possível reiniciar o openOMSI:" },
["Klicken: Einstellungen · Ziehen: Leiste verschieben"] = new[] { "Click: settings · Drag: move the bar", "Clic : réglages · Glisser : déplacer la barre", "Clic: ajustes · Arrastrar: mover la barra", "Clique: configurações · Arrastar: mover a barra" },
["ihr seht euch deshalb nicht."] = new[] { "so you cannot see each other.", "vous ne vous voyez donc pas.", "por eso no os veis.", "por isso vocês não se veem." },
["openOMSI hostet keine Sitzung – die Mitspieler erscheinen dort erst, wenn du openOMSI über den Launcher startest (oder in openOMSI: Mehrspieler › hosten)."] = new[] { "openOMSI is not hosting a session – the other players only appear there once you start openOMSI from the launcher (or in openOMSI: Multiplayer › host).", "openOMSI n'héberge aucune session – les autres joueurs n'y apparaissent que si tu lances openOMSI depuis le launcher (ou dans openOMSI : Multijoueur › héberger).", "openOMSI no aloja ninguna sesión – los demás jugadores solo aparecen allí si inicias openOMSI desde el launcher (o en openOMSI: Multijugador › alojar).", "O openOMSI não está hospedando uma sessão – os outros jogadores só aparecem lá se você iniciar o openOMSI pelo launcher (ou no openOMSI: Multijogador › hospedar)." },
["Dein Zugang wurde gesperrt. Die Verbindung wurde beendet."] = new[] { "Your access has been blocked. The connection was closed.", "Ton accès a été bloqué. La connexion a été fermée.", "Tu acceso ha sido bloqueado. Se ha cerrado la conexión.", "Seu acesso foi bloqueado. A conexão foi encerrada." },
["Dein Zugang ist nicht mehr gültig. Die Verbindung wurde beendet."] = new[] { "Your access is no longer valid. The connection was closed.", "Ton accès n'est plus valide. La connexion a été fermée.", "Tu acceso ya no es válido. Se ha cerrado la conexión.", "Seu acesso não é mais válido. A conexão foi encerrada." },
["Fahrkartenkontrolle"] = new[] { "Ticket inspection", "Contrôle des titres", "Revisión de billetes", "Fiscalização de passagens" },
["Leitstelle rufen"] = new[] { "Call dispatch", "Appeler le PC", "Llamar a la central", "Chamar a central" },
["Leitstelle"] = new[] { "Dispatch", "PC", "Central", "Central" },
["Besetzt"] = new[] { "On duty", "En service", "De servicio", "De serviço" },
["Offline"] = new[] { "Offline", "Hors ligne", "Desconectado", "Offline" },
["IBIS-Codes"] = new[] { "IBIS codes", "Codes IBIS", "Códigos IBIS", "Códigos IBIS" },
["Zielcodes"] = new[] { "Destinations", "Destinations", "Destinos", "Destinos" },
["Routen"] = new[] { "Routes", "Itinéraires", "Rutas", "Rotas" },
["{0} Zielcodes"] = new[] { "{0} destinations", "{0} destinations", "{0} destinos", "{0} destinos" },
["{0} Routen"] = new[] { "{0} routes", "{0} itinéraires", "{0} rutas", "{0} rotas" },
["keine Hof-Datei gefunden"] = new[] { "no depot file found", "aucun fichier de dépôt trouvé", "no se encontró archivo de cochera", "nenhum arquivo de garagem encontrado" },
["Für diesen Bus und Hof ist keine Datei zu finden."] = new[] { "No file found for this bus and depot.", "Aucun fichier trouvé pour ce bus et ce dépôt.", "No se encontró archivo para este autobús y cochera.", "Nenhum arquivo encontrado para este ônibus e garagem." },
["Dieser Hof führt hier keine Einträge."] = new[] { "This depot has no entries here.", "Ce dépôt n'a aucune entrée ici.", "Esta cochera no tiene entradas aquí.", "Esta garagem não tem registros aqui." },
["Verstanden"] = new[] { "Understood", "Compris", "Entendido", "Entendido" },
["Nicht verstanden"] = new[] { "Not understood", "Pas compris", "No entendido", "Não entendi" },
["Quittung gesendet: Verstanden"] = new[] { "Receipt sent: understood", "Accusé envoyé : compris", "Confirmación enviada: entendido", "Confirmação enviada: entendido" },
["Quittung gesendet: Rückfrage"] = new[] { "Receipt sent: query", "Accusé envoyé : question", "Confirmación enviada: consulta", "Confirmação enviada: dúvida" },
["Spieler anfunken"] = new[] { "Call player", "Appeler un joueur", "Llamar a un jugador", "Chamar um jogador" },
["Unfall"] = new[] { "Accident", "Accident", "Accidente", "Acidente" },
["Sprechwunsch"] = new[] { "Talk request", "Demande de parole", "Petición de hablar", "Pedido para falar" },
["Offener Funk"] = new[] { "Open radio", "Radio ouverte", "Radio abierta", "Rádio aberto" },
["Offener Funk an"] = new[] { "Open radio on", "Radio ouverte activée", "Radio abierta activada", "Rádio aberto ligado" },
["Offener Funk aus"] = new[] { "Open radio off", "Radio ouverte coupée", "Radio abierta desactivada", "Rádio aberto desligado" },
["Offener Funk aus - jemand funkt"] = new[] { "Open radio off - someone is calling", "Radio ouverte coupée - quelqu'un parle", "Radio abierta desactivada - alguien habla", "Rádio aberto desligado - alguém está falando" },
["Nahfunk"] = new[] { "Nahfunk", "Nahfunk", "Nahfunk", "Nahfunk" },
["Stumm"] = new[] { "Mute", "Muet", "Silencio", "Mudo" },
["Karte"] = new[] { "Map", "Carte", "Mapa", "Mapa" },
["AN"] = new[] { "ON", "ON", "SÍ", "LIG" },
["AUS"] = new[] { "OFF", "OFF", "NO", "DESL" },
["Funk"] = new[] { "Radio", "Radio", "Radio", "Rádio" },
["online"] = new[] { "online", "en ligne", "en línea", "online" },
["Bereit"] = new[] { "Ready", "Prêt", "Listo", "Pronto" },
["{0} ausgewählt"] = new[] { "{0} selected", "{0} sélectionné", "{0} seleccionado", "{0} selecionado" },
["Rufe {0} …"] = new[] { "Calling {0} …", "Appel de {0} …", "Llamando a {0} …", "Chamando {0} …" },
["{0} funkt dich an"] = new[] { "{0} is calling you", "{0} t'appelle", "{0} te está llamando", "{0} está chamando você" },
["Funk mit {0}"] = new[] { "Radio with {0}", "Radio avec {0}", "Radio con {0}", "Rádio com {0}" },
["Funkspruch beendet"] = new[] { "Call ended", "Appel terminé", "Llamada terminada", "Chamada encerrada" },
["Unfall gemeldet — Leitstelle informiert"] = new[] { "Accident reported — dispatch informed", "Accident signalé — PC informé", "Accidente comunicado — central informada", "Acidente avisado — central informada" },
["Spieler"] = new[] { "Players", "Joueurs", "Jugadores", "Jogadores" },
["Postfach"] = new[] { "Inbox", "Boîte de réception", "Buzón", "Caixa de entrada" },
["Mein Profil"] = new[] { "My profile", "Mon profil", "Mi perfil", "Meu perfil" },
["Profil"] = new[] { "Profile", "Profil", "Perfil", "Perfil" },
["Fahrzeit"] = new[] { "Driving time", "Temps de conduite", "Tiempo de conducción", "Tempo de direção" },
["Touren"] = new[] { "Trips", "Courses", "Viajes", "Viagens" },
["Kilometer"] = new[] { "Kilometres", "Kilomètres", "Kilómetros", "Quilômetros" },
["Fahrer"] = new[] { "Driver", "Conducteur", "Conductor", "Motorista" },
["Stufe"] = new[] { "Level", "Niveau", "Nivel", "Nível" },
["Eigene XP"] = new[] { "Your XP", "Tes XP", "Tus XP", "Seus XP" },
["Vermögen"] = new[] { "Balance", "Solde", "Saldo", "Saldo" },
["XP diese Woche"] = new[] { "XP this week", "XP cette semaine", "XP esta semana", "XP desta semana" },
["Gefahren"] = new[] { "Driven", "Parcouru", "Recorrido", "Percorrido" },
["online · {0} Spieler"] = new[] { "online · {0} players", "en ligne · {0} joueurs", "en línea · {0} jugadores", "online · {0} jogadores" },
["Pünktlichkeit"] = new[] { "Punctuality", "Ponctualité", "Puntualidad", "Pontualidade" },
["XP bis {0}"] = new[] { "XP to {0}", "XP jusqu'à {0}", "XP hasta {0}", "XP até {0}" },
["Fahrten"] = new[] { "Trips", "Courses", "Viajes", "Viagens" },
["Letzte 10 Fahrten"] = new[] { "Last 10 trips", "10 dernières courses", "Últimos 10 viajes", "Últimas 10 viagens" },
["{0} wird gerade platziert – Bild kurz eingefroren"] = new[] { "{0} is being placed – picture frozen briefly", "{0} est en cours de placement – image figée un instant", "{0} se está colocando – imagen congelada un momento", "{0} está sendo posicionado – imagem congelada por um instante" },
["Leitstelle nicht besetzt – keine Meldung möglich"] = new[] { "No dispatcher on duty – cannot report", "PC non occupé – impossible de signaler", "Central sin ocupar – no se puede avisar", "Central desocupada – não dá para avisar" },
["Leitstellendienst – Bedienung in der Weboberfläche"] = new[] { "Dispatcher duty – use the web interface", "Service de régulation – utilisez l’interface web", "Servicio de central – usa la interfaz web", "Serviço de central – usa a interface web" },
["Fahrplan"] = new[] { "Duty", "Horaire", "Horario", "Escala" },
["Uhrzeit"] = new[] { "Time", "Heure", "Hora", "Hora" },
["Temperatur"] = new[] { "Temperature", "Température", "Temperatura", "Temperatura" },
["Ziel"] = new[] { "Destination", "Destination", "Destino", "Destino" },
["Nächste Haltestelle"] = new[] { "Next stop", "Prochain arrêt", "Próxima parada", "Próximo ponto" },
["Nächste Hst."] = new[] { "Next stop", "Proch. arrêt", "Próx. parada", "Próx. ponto" },
["Temp."] = new[] { "Temp.", "Temp.", "Temp.", "Temp." },
["Bestenliste"] = new[] { "Leaderboard", "Classement", "Clasificación", "Ranking" },
["Noch keine Fahrten ausgewertet."] = new[] { "No trips evaluated yet.", "Aucune course évaluée pour l'instant.", "Todavía no se ha evaluado ningún viaje.", "Nenhuma viagem apurada ainda." },
["Nach Erfahrung, alle Karten zusammen."] = new[] { "By experience, all maps combined.", "Par expérience, toutes cartes confondues.", "Por experiencia, todos los mapas juntos.", "Por experiência, todos os mapas juntos." },
["Fahrgäste"] = new[] { "Passengers", "Passagers", "Pasajeros", "Passageiros" },
["Einstellungen"] = new[] { "Settings", "Réglages", "Ajustes", "Configurações" },
["Sitzposition"] = new[] { "Seat position", "Position du siège", "Posición del asiento", "Posição do assento" },
["Deckung"] = new[] { "Opacity", "Opacité", "Opacidad", "Opacidade" },
["Zurücksetzen"] = new[] { "Reset", "Réinitialiser", "Restablecer", "Redefinir" },
["ich"] = new[] { "me", "moi", "yo", "eu" },
["Verspätung"] = new[] { "Delay", "Retard", "Retraso", "Atraso" },
["Zu früh"] = new[] { "Ahead of time", "En avance", "Adelantado", "Adiantado" },
["Pünktlich"] = new[] { "On time", "À l'heure", "Puntual", "Pontual" },
["Fahrplanlage"] = new[] { "Schedule", "Situation horaire", "Situación horaria", "Situação do horário" },
["(noch keine gewertete Fahrt)"] = new[] { "(no rated trip yet)", "(aucune course évaluée)", "(ningún viaje evaluado)", "(nenhuma viagem apurada)" },
["Heute"] = new[] { "Today", "Aujourd'hui", "Hoy", "Hoje" },
["Gestern"] = new[] { "Yesterday", "Hier", "Ayer", "Ontem" },
["Zurück"] = new[] { "Back", "Retour", "Atrás", "Voltar" },
["(keine Nachrichten)"] = new[] { "(no messages)", "(aucun message)", "(sin mensajes)", "(sem mensagens)" },
["Postfach — letzte Leitstellennachrichten"] = new[] { "Inbox — latest dispatch messages", "Boîte de réception — derniers messages du PC", "Buzón — últimos mensajes de la central", "Caixa de entrada — últimas mensagens da central" },
["Nachricht {0}"] = new[] { "Message {0}", "Message {0}", "Mensaje {0}", "Mensagem {0}" },
["Sprechwunsch gesendet — warte auf Leitstelle"] = new[] { "Talk request sent — waiting for dispatch", "Demande de parole envoyée — en attente du PC", "Petición de hablar enviada — esperando a la central", "Pedido para falar enviado — aguardando a central" },
["Livekarte"] = new[] { "Live map", "Carte en direct", "Mapa en vivo", "Mapa ao vivo" },
["Protokoll"] = new[] { "Log", "Journal", "Registro", "Registro" },
["Livekarte: erst verbinden"] = new[] { "Live map: connect first", "Carte en direct : connecte-toi d'abord", "Mapa en vivo: conecta primero", "Mapa ao vivo: conecte-se primeiro" },
["Auflegen"] = new[] { "Hang up", "Raccrocher", "Colgar", "Desligar" },
["Annehmen"] = new[] { "Accept", "Accepter", "Aceptar", "Aceitar" },
["Ablehnen"] = new[] { "Decline", "Refuser", "Rechazar", "Recusar" },
["Ziel ist besetzt"] = new[] { "Target is busy", "La cible est occupée", "El destino está ocupado", "O destino está ocupado" },
["F6 = Overlay ein/aus"] = new[] { "F6 = toggle overlay", "F6 = afficher/masquer l'overlay", "F6 = mostrar/ocultar el overlay", "F6 = mostrar/ocultar o overlay" },
["Dienst"] = new[] { "Duty", "Service", "Servicio", "Serviço" },
["Abgeschlossen"] = new[] { "Completed", "Terminé", "Completado", "Concluído" },
["Umlauf"] = new[] { "Tour", "Roulement", "Ciclo", "Ciclo" },
["Linie"] = new[] { "Line", "Ligne", "Línea", "Linha" },
["Kurs"] = new[] { "Run", "Course", "Turno", "Turno" },
["Erhalten"] = new[] { "Earned", "Gagné", "Obtenido", "Recebido" },
["Fahrscheine"] = new[] { "Tickets", "Billets", "Billetes", "Bilhetes" },
["keine Kasse"] = new[] { "no till", "pas de caisse", "sin caja", "sem caixa" },
["XP-Bonus aktiv: +{0} %"] = new[] { "XP bonus active: +{0} %", "Bonus XP actif : +{0} %", "Bonus de XP activo: +{0} %", "Bônus de XP ativo: +{0} %" },
["Bonus aktiv"] = new[] { "Bonus active", "Bonus actif", "Bonus activo", "Bônus ativo" },
["Willkommen zurück"] = new[] { "Welcome back", "Bon retour", "Bienvenido de nuevo", "Bem-vindo de volta" },
["erste Fahrt"] = new[] { "first trip", "premier trajet", "primer viaje", "primeira viagem" },
["Erster Sonntag"] = new[] { "First Sunday", "Premier dimanche", "Primer domingo", "Primeiro domingo" },
["Zweiter Freitag"] = new[] { "Second Friday", "Deuxième vendredi", "Segundo viernes", "Segunda sexta-feira" },
["Betriebspunkte"] = new[] { "company points", "points d'entreprise", "puntos de empresa", "pontos da empresa" },
["nur {0}"] = new[] { "only {0}", "seulement {0}", "solo {0}", "só {0}" },
["noch {0} h {1} min"] = new[] { "{0} h {1} min left", "encore {0} h {1} min", "quedan {0} h {1} min", "faltam {0} h {1} min" },
["noch {0} min"] = new[] { "{0} min left", "encore {0} min", "quedan {0} min", "faltam {0} min" },
["bis {0}"] = new[] { "until {0}", "jusqu'au {0}", "hasta {0}", "até {0}" },
["{0}: +{1} % XP auf jede Fahrt"] = new[] { "{0}: +{1} % XP on every trip", "{0} : +{1} % d'XP sur chaque trajet", "{0}: +{1} % de XP en cada viaje", "{0}: +{1} % de XP em cada viagem" },
["Willkommen zurück: +{0} % XP auf deine erste Fahrt nach der Pause"] = new[] { "Welcome back: +{0} % XP on your first trip after the break", "Bon retour : +{0} % d'XP sur ton premier trajet après la pause", "Bienvenido de nuevo: +{0} % de XP en tu primer viaje tras la pausa", "Bem-vindo de volta: +{0} % de XP na tua primeira viagem após a pausa" },
["Erster Sonntag im Monat: +{0} % XP auf jede Fahrt, ganztägig"] = new[] { "First Sunday of the month: +{0} % XP on every trip, all day", "Premier dimanche du mois : +{0} % d'XP sur chaque trajet, toute la journée", "Primer domingo del mes: +{0} % de XP en cada viaje, todo el día", "Primeiro domingo do mês: +{0} % de XP em cada viagem, o dia todo" },
["Zweiter Freitag im Monat: +{0} % Betriebspunkte auf jede Dienstfahrt"] = new[] { "Second Friday of the month: +{0} % company points on every duty trip", "Deuxième vendredi du mois : +{0} % de points d'entreprise sur chaque service", "Segundo viernes del mes: +{0} % de puntos de empresa en cada servicio", "Segunda sexta-feira do mês: +{0} % de pontos da empresa em cada serviço" },
["(gilt hier nicht)"] = new[] { "(not on this map)", "(pas sur cette carte)", "(no en este mapa)", "(não neste mapa)" },
["Zusammen: +{0} % XP auf die nächste Fahrt"] = new[] { "Together: +{0} % XP on your next trip", "Au total : +{0} % d'XP sur le prochain trajet", "En total: +{0} % de XP en el próximo viaje", "No total: +{0} % de XP na próxima viagem" },
["Freunde werben"] = new[] { "Invite friends", "Parrainer des amis", "Invitar amigos", "Convidar amigos" },
["Gewinnspiel: Freunde werben"] = new[] { "Prize draw: invite friends", "Jeu-concours : parraine des amis", "Sorteo: invita a amigos", "Sorteio: convida amigos" },
["Free: keine XP"] = new[] { "Free: no XP", "Free : pas d'XP", "Free: sin XP", "Free: sem XP" },
["Link kopieren"] = new[] { "Copy link", "Copier le lien", "Copiar enlace", "Copiar link" },
["Link kopiert"] = new[] { "Link copied", "Lien copié", "Enlace copiado", "Link copiado" },
["Gewinnspiel Freunde werben, {0}: Kauft jemand über deinen Link JalbeRo, bekommst du ein Los."] = new[] { "Invite-friends prize draw, {0}: if someone buys JalbeRo through your link, you get a ticket.", "Jeu-concours parrainage, {0} : si quelqu'un achète JalbeRo via ton lien, tu reçois un ticket.", "Sorteo invitar amigos, {0}: si alguien compra JalbeRo con tu enlace, recibes una papeleta.", "Sorteio convidar amigos, {0}: se alguém comprar o JalbeRo pelo teu link, recebes um bilhete." },
["Deine Lose: {0} (dazu {1} in Prüfung) · Klick kopiert den Link"] = new[] { "Your tickets: {0} (plus {1} pending) · click copies the link", "Tes tickets : {0} (plus {1} en vérification) · un clic copie le lien", "Tus papeletas: {0} (más {1} en revisión) · clic copia el enlace", "Os teus bilhetes: {0} (mais {1} em análise) · clique copia o link" },
["Tagesziel"] = new[] { "Daily goal", "Objectif du jour", "Meta del día", "Meta do dia" },
["geschafft"] = new[] { "done", "réussi", "cumplida", "cumprida" },
["1 Tag am Stück"] = new[] { "1 day in a row", "1 jour d'affilée", "1 día seguido", "1 dia seguido" },
["{0} Tage am Stück"] = new[] { "{0} days in a row", "{0} jours d'affilée", "{0} días seguidos", "{0} dias seguidos" },
["Nächster Dienst"] = new[] { "Next trip", "Prochain service", "Próximo servicio", "Próximo serviço" },
["nichts eingeteilt"] = new[] { "nothing scheduled", "rien de prévu", "nada programado", "nada escalado" },
["Freie Fahrt"] = new[] { "Free drive", "Conduite libre", "Conducción libre", "Direção livre" },
["Ohne Fahrplan weiter"] = new[] { "Continue without a timetable", "Continuer sans horaire", "Continuar sin horario", "Continuar sem horário" },
["OMSI beenden"] = new[] { "Quit OMSI", "Quitter OMSI", "Salir de OMSI", "Fechar o OMSI" },
["Spiel schließen"] = new[] { "Close the game", "Fermer le jeu", "Cerrar el juego", "Fechar o jogo" },
["ab"] = new[] { "at", "à", "a las", "às" },
["  Funk"] = new[] { "  Radio", "  Radio", "  Radio", "  Rádio" },
["(keine Mitspieler)"] = new[] { "(no other players)", "(aucun autre joueur)", "(sin otros jugadores)", "(sem outros jogadores)" },
["Update verfügbar"] = new[] { "Update available", "Mise à jour disponible", "Actualización disponible", "Atualização disponível" },
["Neue Version verfügbar"] = new[] { "New version available", "Nouvelle version disponible", "Nueva versión disponible", "Nova versão disponível" },
["Ja, installieren"] = new[] { "Yes, install", "Oui, installer", "Sí, instalar", "Sim, instalar" },
["Nein"] = new[] { "No", "Non", "No", "Não" },
["Starte …"] = new[] { "Starting …", "Démarrage …", "Iniciando …", "Iniciando …" },
["Lade Update …"] = new[] { "Downloading update …", "Téléchargement de la mise à jour …", "Descargando la actualización …", "Baixando a atualização …" },
["Update installiert – Neustart …"] = new[] { "Update installed – restarting …", "Mise à jour installée – redémarrage …", "Actualización instalada – reiniciando …", "Atualização instalada – reiniciando …" },
["Update fehlgeschlagen"] = new[] { "Update failed", "Échec de la mise à jour", "Fallo en la actualización", "Falha na atualização" },
["Atomuhr"] = new[] { "Atomic clock", "Horloge atomique", "Reloj atómico", "Relógio atômico" },
["Bring deine Fahrt zu Ende und starte OMSI neu - sonst ist sie weg."] = new[] { "Finish your trip and restart OMSI - otherwise it is gone.", "Termine ta course et relance OMSI - sinon elle est perdue.", "Termina tu viaje y reinicia OMSI - si no, se pierde.", "Termine sua viagem e reinicie o OMSI - senão ela se perde." },
["Du sitzt noch in keinem Bus."] = new[] { "You are not sitting in a bus yet.", "Tu n'es pas encore assis dans un bus.", "Todavía no estás sentado en un autobús.", "Você ainda não está em um ônibus." },
["Eigene"] = new[] { "Own", "Propre", "Propia", "Própria" },
["Host"] = new[] { "Host", "Hôte", "Anfitrión", "Anfitrião" },
["Lade in OMSI eine Karte, steig in einen Bus - dann geht es hier von selbst weiter."] = new[] { "Load a map in OMSI and get into a bus - things then continue here by themselves.", "Charge une carte dans OMSI et monte dans un bus - ensuite tout continue tout seul ici.", "Carga un mapa en OMSI y súbete a un autobús - después aquí sigue solo.", "Carregue um mapa no OMSI e entre em um ônibus - depois aqui continua sozinho." },
["Mitspieler koennen dadurch unsichtbar bleiben oder verschwinden - OMSI kann dann keine Fahrzeuge mehr erzeugen. Hilft: Sichtweite und Verkehrsdichte senken, kleinere Karte, OMSI neu starten."] = new[] { "Other players may stay invisible or disappear - OMSI can no longer create vehicles. What helps: lower the view distance and traffic density, a smaller map, restart OMSI.", "Les autres joueurs peuvent rester invisibles ou disparaître - OMSI ne peut plus créer de véhicules. Ce qui aide : réduire la distance de vue et la densité du trafic, une carte plus petite, relancer OMSI.", "Los otros jugadores pueden quedar invisibles o desaparecer - OMSI ya no puede crear vehículos. Ayuda: bajar la distancia de visión y la densidad del tráfico, un mapa más pequeño, reiniciar OMSI.", "Os outros jogadores podem ficar invisíveis ou sumir - o OMSI não consegue mais criar veículos. Ajuda: reduzir a distância de visão e a densidade do trânsito, um mapa menor, reiniciar o OMSI." },
["OMSI hat fast keinen Speicher mehr und kann jeden Moment abstuerzen"] = new[] { "OMSI has almost no memory left and may crash at any moment", "OMSI n'a presque plus de mémoire et peut planter à tout moment", "A OMSI casi no le queda memoria y puede fallar en cualquier momento", "O OMSI está quase sem memória e pode travar a qualquer momento" },
["OMSI hat seine Speichergrenze erreicht"] = new[] { "OMSI has reached its memory limit", "OMSI a atteint sa limite de mémoire", "OMSI ha alcanzado su límite de memoria", "O OMSI atingiu seu limite de memória" },
["OMSI naehert sich seiner Speichergrenze"] = new[] { "OMSI is approaching its memory limit", "OMSI approche de sa limite de mémoire", "OMSI se acerca a su límite de memoria", "O OMSI está chegando ao seu limite de memória" },
["Singleplayer"] = new[] { "Single player", "Solo", "Un jugador", "Singleplayer" },
["Singleplayer – kein offener Funk"] = new[] { "Single player – no open radio", "Solo – pas de radio ouverte", "Un jugador – sin radio abierta", "Singleplayer – sem rádio aberto" },
["Singleplayer läuft – die Fahrtenmappe schreibt mit."] = new[] { "Single player is running – the trip log is recording.", "Le mode solo tourne – le carnet de bord enregistre.", "El modo de un jugador está activo – el diario de a bordo registra.", "O singleplayer está rodando – o diário de bordo está registrando." },
["Singleplayer nicht gestartet: {0}"] = new[] { "Single player not started: {0}", "Mode solo non démarré : {0}", "Un jugador no iniciado: {0}", "Singleplayer não iniciado: {0}" },
["Singleplayer – keine Sitzung"] = new[] { "Single player – no session", "Solo – aucune session", "Un jugador – sin sesión", "Singleplayer – sem sessão" },
["Uhrzeit-Quelle"] = new[] { "Clock source", "Source de l'heure", "Fuente de la hora", "Fonte da hora" },
["Vor dem Verbinden in OMSI die Kollisionen ausschalten (Optionen ▸ Fahrzeuge). Sonst schieben Mitspielerbusse dich von der Strasse."] = new[] { "Turn collisions off in OMSI before connecting (Options ▸ Vehicles). Otherwise other players’ buses will push you off the road.", "Avant de te connecter, désactive les collisions dans OMSI (Options ▸ Véhicules). Sinon les bus des autres joueurs te poussent hors de la route.", "Antes de conectar, desactiva las colisiones en OMSI (Opciones ▸ Vehículos). Si no, los autobuses de otros jugadores te empujan fuera de la carretera.", "Antes de conectar, desative as colisões no OMSI (Opções ▸ Veículos). Senão os ônibus dos outros jogadores empurram você para fora da pista." },
["Wird sie erreicht, koennen keine Mitspieler mehr erscheinen."] = new[] { "Once it is reached, no more players can appear.", "Une fois atteinte, plus aucun joueur ne peut apparaître.", "Cuando se alcanza, ya no pueden aparecer más jugadores.", "Quando for atingido, nenhum jogador consegue mais aparecer." },
["nicht abgeglichen - es gilt die Rechneruhr"] = new[] { "not synchronised - the computer clock applies", "non synchronisée - l'horloge de l'ordinateur s'applique", "sin sincronizar - vale el reloj del ordenador", "sem sincronizar - vale o relógio do computador" },
["{0}-{1} von {2}"] = new[] { "{0}-{1} of {2}", "{0}-{1} sur {2}", "{0}-{1} de {2}", "{0}-{1} de {2}" },
["du: Platz {0}"] = new[] { "you: rank {0}", "toi : place {0}", "tú: puesto {0}", "você: posição {0}" },
["öffentlich"] = new[] { "public", "public", "pública", "pública" },
["Beitreten"] = new[] { "Join", "Rejoindre", "Entrar", "Entrar" },
["Verlassen"] = new[] { "Leave", "Quitter", "Salir", "Sair" },
["Raum aufmachen"] = new[] { "Open a room", "Ouvrir une salle", "Abrir una sala", "Abrir uma sala" },
["Privater Raum"] = new[] { "Private room", "Salle privée", "Sala privada", "Sala privada" },
["Diesen Raum gibt es nicht (mehr)."] = new[] { "That room does not exist (any more).", "Cette salle n'existe pas (ou plus).", "Esta sala no existe (ya).", "Esta sala não existe (mais)." },
["Freunde"] = new[] { "Friends", "Amis", "Amigos", "Amigos" },
["Anfragen"] = new[] { "Send request", "Envoyer une demande", "Enviar solicitud", "Enviar pedido" },
["Anfragen und Einladungen"] = new[] { "Requests and invitations", "Demandes et invitations", "Solicitudes e invitaciones", "Pedidos e convites" },
["Entfernen"] = new[] { "Remove", "Retirer", "Quitar", "Remover" },
["Schließen"] = new[] { "Close", "Fermer", "Cerrar", "Fechar" },
["In meinen Raum einladen"] = new[] { "Invite to my room", "Inviter dans ma salle", "Invitar a mi sala", "Convidar para a minha sala" },
["Freundschaftsanfrage von"] = new[] { "Friend request from", "Demande d'ami de", "Solicitud de amistad de", "Pedido de amizade de" },
["Einladung von"] = new[] { "Invitation from", "Invitation de", "Invitación de", "Convite de" },
["Deine Anfrage an"] = new[] { "Your request to", "Ta demande à", "Tu solicitud a", "Seu pedido para" },
["Noch niemand."] = new[] { "Nobody yet.", "Encore personne.", "Todavía nadie.", "Ainda ninguém." },
["Nichts offen."] = new[] { "Nothing pending.", "Rien en attente.", "Nada pendiente.", "Nada pendente." },
["(fährt in einem Raum)"] = new[] { "(driving in a room)", "(roule dans une salle)", "(conduce en una sala)", "(dirigindo em uma sala)" },
["Einladen kannst du nur aus einem Raum, der dir gehört."] = new[] { "You can only invite from a room of your own.", "Tu ne peux inviter que depuis une salle qui t'appartient.", "Solo puedes invitar desde una sala que sea tuya.", "Você só pode convidar de uma sala que seja sua." },
["Dafür musst du angemeldet sein."] = new[] { "You need to be signed in for that.", "Pour cela, tu dois être connecté.", "Para eso tienes que haber iniciado sesión.", "Para isso você precisa estar conectado." },
["Das hat nicht geklappt - gibt es den Namen so?"] = new[] { "That did not work - does the name exist like that?", "Ça n'a pas marché - le nom existe-t-il ainsi ?", "No ha funcionado - ¿existe ese nombre así?", "Não deu certo - esse nome existe assim?" },
["Code"] = new[] { "Code", "Code", "Código", "Código" },
["PRIVATER RAUM"] = new[] { "PRIVATE ROOM", "SALLE PRIVÉE", "SALA PRIVADA", "SALA PRIVADA" },
["ÖFFENTLICHE RUNDE"] = new[] { "PUBLIC SESSION", "PARTIE PUBLIQUE", "PARTIDA PÚBLICA", "RODADA PÚBLICA" },
["Alle auf dieser Karte sehen sich."] = new[] { "Everyone on this map sees each other.", "Tout le monde se voit sur cette carte.", "Todos se ven en este mapa.", "Todos se veem neste mapa." },
["Gib den Code weiter - wer ihn hat, ist dabei."] = new[] { "Pass the code on - whoever has it is in.", "Passe le code - qui l'a, est de la partie.", "Pasa el código - quien lo tiene, está dentro.", "Passe o código - quem o tiver, está dentro." },
["Namensschilder"] = new[] { "Name plates", "Plaques de nom", "Carteles de nombre", "Plaquinhas de nome" },
["Ein"] = new[] { "On", "Activé", "Sí", "Ligado" },
["Aus"] = new[] { "Off", "Désactivé", "No", "Desligado" },
["Verwalten"] = new[] { "Manage", "Gérer", "Gestionar", "Gerenciar" },
["Das hat gerade nicht geklappt."] = new[] { "That did not work just now.", "Ça n'a pas marché à l'instant.", "Eso no ha funcionado ahora.", "Isso não funcionou agora." },
["Noch keine Freunde - unter „Verwalten“ anfragen."] = new[] { "No friends yet - ask for some under “Manage”.", "Encore aucun ami - demande sous « Gérer ».", "Todavía sin amigos - pídelos en «Gestionar».", "Ainda sem amigos - peça em „Gerenciar\"." },
["in deinem Raum"] = new[] { "in your room", "dans ta salle", "en tu sala", "na sua sala" },
["{0} möchte befreundet sein"] = new[] { "{0} wants to be friends", "{0} souhaite être ton ami", "{0} quiere ser tu amigo", "{0} quer ser seu amigo" },
["Übersicht"] = new[] { "Overview", "Aperçu", "Resumen", "Visão geral" },
["Bei Leistungsproblemen KI-Busse nutzen"] = new[] { "Use AI buses if performance is poor", "Utiliser des bus IA en cas de problèmes de performance", "Usar autobuses de IA si hay problemas de rendimiento", "Usar ônibus de IA se houver problemas de desempenho" },
["Uhrzeit mit dem Host abgleichen"] = new[] { "Sync the clock with the host", "Synchroniser l'heure avec l'hôte", "Sincronizar la hora con el anfitrión", "Sincronizar a hora com o anfitrião" },
["OMSI-Uhr auf die echte Uhrzeit stellen"] = new[] { "Set the OMSI clock to real time", "Mettre l'horloge d'OMSI à l'heure réelle", "Poner el reloj de OMSI en hora real", "Ajustar o relógio do OMSI à hora real" },
["Anfrage annehmen"] = new[] { "Accept request", "Accepter la demande", "Aceptar la solicitud", "Aceitar o pedido" },
["ist schon in deinem Raum"] = new[] { "is already in your room", "est déjà dans ta salle", "ya está en tu sala", "já está na sua sala" },
["Freund entfernen"] = new[] { "Remove friend", "Retirer l'ami", "Quitar amigo", "Remover amigo" },
["Du hast keinen Raum. Einen aufmachen und {0} einladen?"] = new[] { "You have no room. Open one and invite {0}?", "Tu n'as pas de salle. En ouvrir une et inviter {0} ?", "No tienes sala. ¿Abrir una e invitar a {0}?", "Você não tem sala. Abrir uma e convidar {0}?" },
["{0} ist eingeladen."] = new[] { "{0} has been invited.", "{0} est invité.", "{0} ha sido invitado.", "{0} foi convidado." },
["Niemand heißt so – oder ihr seid schon befreundet."] = new[] { "Nobody by that name – or you are friends already.", "Personne ne s'appelle ainsi – ou vous êtes déjà amis.", "Nadie se llama así – o ya sois amigos.", "Ninguém se chama assim – ou vocês já são amigos." },
["Die Namenssuche ist gerade nicht erreichbar."] = new[] { "The name search cannot be reached right now.", "La recherche de noms est injoignable pour le moment.", "La búsqueda de nombres no está disponible ahora.", "A busca de nomes está fora do ar no momento." },
["diese Karte liegt hier nicht"] = new[] { "this map is not installed here", "cette carte n'est pas installée ici", "este mapa no está instalado aquí", "este mapa não está instalado aqui" },
["Einsatzkraft"] = new[] { "Emergency services", "Les secours", "Los servicios de emergencia", "A equipe de emergência" },
["Keine Einsatzkräfte benötigt, du löst das Problem selbst."] = new[] { "No emergency services needed – you handle this yourself.", "Pas besoin des secours – tu règles le problème toi-même.", "No hacen falta servicios de emergencia – lo resuelves tú.", "Não é preciso equipe de emergência – você resolve sozinho." },
["Sofort anhalten – sonst ist der Einsatz gescheitert."] = new[] { "Stop immediately – otherwise the incident fails.", "Arrête-toi immédiatement – sinon l'intervention échoue.", "Detente de inmediato – si no, el incidente fracasa.", "Pare imediatamente – senão a ocorrência falha." },
["Melde es der Leitstelle und warte – Weiterfahrt unterbrochen."] = new[] { "Report it to dispatch and wait – do not drive on.", "Signale-le au PC et attends – ne repars pas.", "Avisa a la central y espera – no sigas.", "Avise a central e espere – não siga viagem." },
["Melde es der Leitstelle. Weiterfahren ist in Ordnung."] = new[] { "Report it to dispatch. You may drive on.", "Signale-le au PC. Tu peux continuer.", "Avisa a la central. Puedes seguir.", "Avise a central. Pode seguir viagem." },
["Gemeldet. Die Leitstelle entscheidet, wer ausrückt."] = new[] { "Reported. Dispatch decides who responds.", "Signalé. Le PC décide qui intervient.", "Avisado. La central decide quién acude.", "Avisado. A central decide quem atende." },
["Gemeldet – aber gerade sitzt niemand auf der Leitstelle."] = new[] { "Reported – but nobody is staffing dispatch right now.", "Signalé – mais personne n'est au PC en ce moment.", "Avisado – pero ahora mismo no hay nadie en la central.", "Avisado – mas no momento não há ninguém na central." },
["{0} erwartet dich an der Endhaltestelle – fahre zu Ende."] = new[] { "{0} will meet you at the last stop – finish your trip.", "{0} : rendez-vous au terminus – termine ton trajet.", "{0}: te espera en la última parada – termina el recorrido.", "{0}: aguarda você no ponto final – termine a viagem." },
["{0} ist unterwegs."] = new[] { "{0} is on the way.", "{0} : en route.", "{0}: en camino.", "{0}: a caminho." },
["Weiterfahrt unterbrochen."] = new[] { "Wait here – do not drive on.", "Attends ici – ne repars pas.", "Espera aquí – no sigas.", "Espere aqui – não siga viagem." },
["{0} ist vor Ort."] = new[] { "{0} is on site.", "{0} : sur place.", "{0}: en el lugar.", "{0}: no local." },
["Einsatz beendet. +{0} XP"] = new[] { "Incident resolved. +{0} XP", "Intervention terminée. +{0} XP", "Incidente resuelto. +{0} XP", "Ocorrência encerrada. +{0} XP" },
["Einsatz beendet."] = new[] { "Incident resolved.", "Intervention terminée.", "Incidente resuelto.", "Ocorrência encerrada." },
["Du bist nicht angehalten – der Einsatz ist gescheitert. Keine Erfahrung."] = new[] { "You did not stop – the incident failed. No experience.", "Tu ne t'es pas arrêté – l'intervention a échoué. Pas d'expérience.", "No te detuviste – el incidente fracasó. Sin experiencia.", "Você não parou – a ocorrência falhou. Sem experiência." },
["Sofort anhalten"] = new[] { "Stop now", "Arrête-toi", "Detente ya", "Pare agora" },
["Einsatz beendet"] = new[] { "Incident resolved", "Intervention terminée", "Incidente resuelto", "Ocorrência encerrada" },
["Einsatz gescheitert"] = new[] { "Incident failed", "Intervention échouée", "Incidente fallido", "Ocorrência falhou" },
["Vorfall im Bus"] = new[] { "Incident on board", "Incident à bord", "Incidente a bordo", "Ocorrência a bordo" },
["An Leitstelle melden"] = new[] { "Report to dispatch", "Signaler au PC", "Avisar a la central", "Avisar a central" },
["Schlägerei im Bus"] = new[] { "Fight on the bus", "Bagarre dans le bus", "Pelea en el autobús", "Briga no ônibus" },
["Fahrgast zusammengebrochen"] = new[] { "Passenger collapsed", "Passager effondré", "Pasajero desplomado", "Passageiro desmaiou" },
["Randalierer an Bord"] = new[] { "Troublemaker on board", "Fauteur de troubles à bord", "Alborotador a bordo", "Arruaceiro a bordo" },
["Fahrgast ohne Fahrschein weigert sich auszusteigen"] = new[] { "Passenger without a ticket refuses to get off", "Passager sans billet refusant de descendre", "Pasajero sin billete se niega a bajar", "Passageiro sem bilhete se recusa a descer" },
["Rauchentwicklung im Fahrgastraum"] = new[] { "Smoke in the passenger area", "Fumée dans l'habitacle", "Humo en la zona de pasajeros", "Fumaça no salão de passageiros" },
["Handtaschendiebstahl im Fahrzeug gemeldet"] = new[] { "Handbag theft reported on board", "Vol de sac à main signalé à bord", "Robo de bolso denunciado a bordo", "Furto de bolsa relatado a bordo" },
["Gefahndete Person im Fahrzeug"] = new[] { "Wanted person on board", "Personne recherchée à bord", "Persona buscada a bordo", "Pessoa procurada a bordo" },
["Fahrgast gestürzt"] = new[] { "Passenger fell", "Chute d'un passager", "Caída de un pasajero", "Passageiro caiu" },
["Kein Wechselgeld mehr"] = new[] { "Out of change", "Plus de monnaie", "Sin cambio", "Sem troco" },
["Fahrgast fragt nach dem Weg in die Innenstadt"] = new[] { "Passenger asks the way to the city centre", "Un passager demande le chemin du centre-ville", "Un pasajero pregunta cómo llegar al centro", "Passageiro pergunta o caminho para o centro" },
["Hublift/Klapprampe klemmt"] = new[] { "Wheelchair lift/ramp is stuck", "Élévateur/rampe bloqué", "Elevador/rampa atascado", "Elevador/rampa travado" },
["Kind möchte ein Foto mit dem Busfahrer"] = new[] { "Child wants a photo with the driver", "Un enfant veut une photo avec le chauffeur", "Un niño quiere una foto con el conductor", "Criança quer uma foto com o motorista" },
["Polizei"] = new[] { "Police", "Police", "Policía", "Polícia" },
["Rettungswagen"] = new[] { "Ambulance", "Ambulance", "Ambulancia", "Ambulância" },
["Verkehrsmeister"] = new[] { "Traffic supervisor", "Régulateur de trafic", "Supervisor de tráfico", "Supervisor de tráfego" },
["Feuerwehr, Verkehrsmeister"] = new[] { "Fire brigade, traffic supervisor", "Pompiers, régulateur de trafic", "Bomberos, supervisor de tráfico", "Bombeiros, supervisor de tráfego" },
["Polizei und Verkehrsmeister"] = new[] { "Police and traffic supervisor", "Police et régulateur de trafic", "Policía y supervisor de tráfico", "Polícia e supervisor de tráfego" },
["Verkehrsmeister und Rettungswagen"] = new[] { "Traffic supervisor and ambulance", "Régulateur de trafic et ambulance", "Supervisor de tráfico y ambulancia", "Supervisor de tráfego e ambulância" },
["Leitstelle (automatisch)"] = new[] { "Dispatch (automatic)", "PC (automatique)", "Central (automática)", "Central (automática)" },
["Quittung an Leitstelle"] = new[] { "Acknowledgement to dispatch", "Accusé de réception au PC", "Confirmación a la central", "Confirmação à central" },
["Verschiedene Kartenfassungen"] = new[] { "Different map versions", "Versions de carte différentes", "Versiones de mapa distintas", "Versões de mapa diferentes" },
["Ein Mitspieler"] = new[] { "A fellow player", "Un autre joueur", "Otro jugador", "Outro jogador" },
["{0} fährt denselben Ort an einem anderen Datum ({1} statt {2}). Auf einer Karte mit Chrono seht ihr euch dadurch neben der Straße - stellt in OMSI dasselbe Datum ein."] = new[] { "{0} is driving the same place on a different date ({1} instead of {2}). On a map with chrono you will see each other off the road – set the same date in OMSI.", "{0} roule au même endroit à une autre date ({1} au lieu de {2}). Sur une carte avec chrono, vous vous voyez à côté de la route – réglez la même date dans OMSI.", "{0} conduce en el mismo lugar con otra fecha ({1} en vez de {2}). En un mapa con chrono os veréis fuera de la calzada – poned la misma fecha en OMSI.", "{0} está no mesmo lugar em outra data ({1} em vez de {2}). Num mapa com chrono vocês se veem fora da pista – ajustem a mesma data no OMSI." },
["Deine Fahrgäste werden kontrolliert"] = new[] { "Your passengers are being checked", "Tes passagers sont contrôlés", "Están revisando a tus pasajeros", "Seus passageiros estão sendo fiscalizados" },
["Machs gut Kollege, wir sind hier fertig – alle hatten ein Ticket."] = new[] { "Take care, mate, we're done here – everyone had a ticket.", "Salut collègue, on a fini ici – tout le monde avait un billet.", "Cuídate, compañero, aquí hemos terminado – todos tenían billete.", "Valeu, colega, terminamos aqui – todos tinham bilhete." },
["Einsatz abgeschlossen - danke."] = new[] { "Incident closed – thanks.", "Intervention terminée – merci.", "Incidente cerrado – gracias.", "Ocorrência encerrada – obrigado." },
["Verstanden - Nachricht bestätigt."] = new[] { "Understood – message acknowledged.", "Compris – message confirmé.", "Entendido – mensaje confirmado.", "Entendido – mensagem confirmada." },
["Nicht verstanden - Rückfrage gestellt."] = new[] { "Not understood – asked for clarification.", "Pas compris – demande de précision envoyée.", "No entendido – se pidió aclaración.", "Não entendido – pedido de esclarecimento enviado." },
["Fahrscheinverkauf"] = new[] { "Ticket sale", "Vente de billet", "Venta de billete", "Venda de bilhete" },
["Fahrschein verkauft"] = new[] { "Ticket sold", "Billet vendu", "Billete vendido", "Bilhete vendido" },
["{0} Fahrscheine verkauft"] = new[] { "{0} tickets sold", "{0} billets vendus", "{0} billetes vendidos", "{0} bilhetes vendidos" },
["Ein Fahrgast möchte ein Ticket kaufen."] = new[] { "A passenger wants to buy a ticket.", "Un passager veut acheter un billet.", "Un pasajero quiere comprar un billete.", "Um passageiro quer comprar um bilhete." },
["Ticket"] = new[] { "Ticket", "Billet", "Billete", "Bilhete" },
["Preis"] = new[] { "Price", "Prix", "Precio", "Preço" },
["Zuverlässiger Dienst"] = new[] { "Reliable shift", "Service fiable", "Servicio fiable", "Serviço confiável" },
["Pünktlicher Fahrer"] = new[] { "Punctual driver", "Conducteur ponctuel", "Conductor puntual", "Motorista pontual" },
["Kilometer machen"] = new[] { "Clock up kilometres", "Faire des kilomètres", "Sumar kilómetros", "Rodar quilômetros" },
["Saubere Arbeit"] = new[] { "Clean work", "Travail propre", "Trabajo limpio", "Trabalho limpo" },
["Feierabendverkehr"] = new[] { "Evening rush", "Trafic du soir", "Tráfico de la tarde", "Trânsito do fim do dia" },
["Verstärker"] = new[] { "Extra service", "Renfort", "Refuerzo", "Reforço" },
["Liniendienst"] = new[] { "Line service", "Service de ligne", "Servicio de línea", "Serviço de linha" },
["Vielfahrer"] = new[] { "Frequent driver", "Grand rouleur", "Conductor incansable", "Motorista assíduo" },
["Zwei Fahrten"] = new[] { "Two trips", "Deux trajets", "Dos viajes", "Duas viagens" },
["Dreissig Kilometer"] = new[] { "Thirty kilometres", "Trente kilomètres", "Treinta kilómetros", "Trinta quilômetros" },
["Nach Fahrplan"] = new[] { "On schedule", "À l'heure", "Según horario", "No horário" },
["Ohne Beanstandung"] = new[] { "No complaints", "Sans reproche", "Sin reproches", "Sem ressalvas" },
["Zwei Linien"] = new[] { "Two lines", "Deux lignes", "Dos líneas", "Duas linhas" },
["Spätdienst"] = new[] { "Late shift", "Service du soir", "Turno de tarde", "Turno da noite" },
["Frühdienst"] = new[] { "Early shift", "Service du matin", "Turno de mañana", "Turno da manhã" },
["Lange Strecke"] = new[] { "Long route", "Long trajet", "Recorrido largo", "Percurso longo" },
["Fahrt"] = new[] { "Trip", "Trajet", "Viaje", "Viagem" },
["Schicht"] = new[] { "Shift", "Service", "Turno", "Turno" },
["Linien"] = new[] { "Lines", "Lignes", "Líneas", "Linhas" },
["Dienste"] = new[] { "Shifts", "Services", "Servicios", "Serviços" },
["Singleplayer – kein offener Funk"] = new[] { "Singleplayer – no open radio", "Solo – pas de radio ouverte", "Un jugador – sin radio abierta", "Um jogador – sem rádio aberto" },
["Ich"] = new[] { "Me", "Moi", "Yo", "Eu" },
["Niemand unterwegs"] = new[] { "Nobody on the road", "Personne sur la route", "Nadie en la calle", "Ninguém na rua" },
["Wagen {0}"] = new[] { "Vehicle {0}", "Véhicule {0}", "Vehículo {0}", "Veículo {0}" },
["Abfahrt"] = new[] { "Departure", "Départ", "Salida", "Partida" },
["unbekannt"] = new[] { "unknown", "inconnu", "sin datos", "sem dados" },
["voraussichtlich"] = new[] { "expected", "prévu", "previsto", "previsto" },
["Haltestelle"] = new[] { "Stop", "Arrêt", "Parada", "Ponto" },
["nächster Halt"] = new[] { "next stop", "prochain arrêt", "próxima parada", "próximo ponto" },
["1 Halt nicht auf der Karte gefunden – die Route kann abkürzen"] = new[] { "1 stop not found on the map – the route may take a shortcut", "1 arrêt introuvable sur la carte – l'itinéraire peut couper au plus court", "1 parada no encontrada en el mapa – la ruta puede tomar un atajo", "1 ponto não encontrado no mapa – a rota pode pegar um atalho" },
["{0} Halte nicht auf der Karte gefunden – die Route kann abkürzen"] = new[] { "{0} stops not found on the map – the route may take shortcuts", "{0} arrêts introuvables sur la carte – l'itinéraire peut couper au plus court", "{0} paradas no encontradas en el mapa – la ruta puede tomar atajos", "{0} pontos não encontrados no mapa – a rota pode pegar atalhos" },
["Du sendest an {0}, es kommt nichts zurück.\nMeistens heißt das: Du bist gerade ALLEIN auf deiner Karte – du siehst nur Mitspieler, die DIESELBE Karte geladen haben. Fahrt ihr wirklich dieselbe?\n\nSonst: Läuft der Server, ist der Serverport offen, Firewall?"] = new[] { "You are sending to {0}, but nothing comes back.\nUsually that means: you are currently ALONE on your map – you only see players who have loaded the SAME map. Are you really driving the same one?\n\nOtherwise: is the server running, is the server port open, firewall?", "Tu envoies à {0}, mais rien ne revient.\nLe plus souvent, cela veut dire : tu es actuellement SEUL sur ta carte – tu ne vois que les joueurs qui ont chargé la MÊME carte. Roulez-vous vraiment sur la même ?\n\nSinon : le serveur tourne-t-il, le port du serveur est-il ouvert, pare-feu ?", "Estás enviando a {0}, pero no vuelve nada.\nNormalmente significa: ahora mismo estás SOLO en tu mapa – solo ves a los jugadores que han cargado el MISMO mapa. ¿De verdad conducís el mismo?\n\nSi no: ¿funciona el servidor, está abierto el puerto del servidor, cortafuegos?", "Você está enviando para {0}, mas nada volta.\nNa maioria das vezes isso significa: você está SOZINHO no seu mapa agora – você só vê jogadores que carregaram o MESMO mapa. Vocês estão mesmo no mesmo?\n\nSenão: o servidor está rodando, a porta do servidor está aberta, firewall?" },
["Das OMSI-Plugin läuft, aber der Client darf nicht darauf zugreifen.\n\nDas passiert, wenn OMSI als Administrator läuft und JalbeRo nicht.\n\nJalbeRo jetzt als Administrator neu starten? (OMSI kann weiterlaufen.)"] = new[] { "The OMSI plugin is running, but the client is not allowed to access it.\n\nThis happens when OMSI runs as administrator and JalbeRo does not.\n\nRestart JalbeRo as administrator now? (OMSI can keep running.)", "Le plugin OMSI tourne, mais le client n'a pas le droit d'y accéder.\n\nCela arrive quand OMSI tourne en administrateur et JalbeRo non.\n\nRelancer JalbeRo en administrateur maintenant ? (OMSI peut continuer à tourner.)", "El plugin de OMSI está en marcha, pero el cliente no puede acceder a él.\n\nEsto pasa cuando OMSI se ejecuta como administrador y JalbeRo no.\n\n¿Reiniciar JalbeRo como administrador ahora? (OMSI puede seguir abierto.)", "O plugin do OMSI está rodando, mas o cliente não pode acessá-lo.\n\nIsso acontece quando o OMSI roda como administrador e o JalbeRo não.\n\nReiniciar o JalbeRo como administrador agora? (O OMSI pode continuar aberto.)" },
["JalbeRo – Adminrechte nötig"] = new[] { "JalbeRo – administrator rights needed", "JalbeRo – droits d'administrateur requis", "JalbeRo – se necesitan permisos de administrador", "JalbeRo – permissões de administrador necessárias" },
["Noch kein Spielerfahrzeug – Karte geladen und im Bus?"] = new[] { "No player vehicle yet – map loaded and sitting in the bus?", "Pas encore de véhicule joueur – carte chargée et assis dans le bus ?", "Todavía no hay vehículo del jugador – ¿mapa cargado y dentro del autobús?", "Ainda sem veículo do jogador – mapa carregado e dentro do ônibus?" },
["Kein Spielerfahrzeug – sitzt du schon im Bus?"] = new[] { "No player vehicle – are you sitting in the bus yet?", "Aucun véhicule joueur – es-tu déjà assis dans le bus ?", "No hay vehículo del jugador – ¿ya estás sentado en el autobús?", "Nenhum veículo do jogador – você já está no ônibus?" },
["Das Erzeugen eines Mitspieler-Busses kam nicht zurueck (OMSI-Plugin). Es wurde abgebrochen; die Mitspieler erscheinen wieder."] = new[] { "Creating another player's bus did not return (OMSI plugin). It was cancelled; the other players will appear again.", "La création du bus d'un autre joueur n'a pas abouti (plugin OMSI). Elle a été annulée ; les autres joueurs réapparaissent.", "La creación del autobús de otro jugador no volvió (plugin de OMSI). Se canceló; los demás jugadores vuelven a aparecer.", "A criação do ônibus de outro jogador não retornou (plugin do OMSI). Foi cancelada; os outros jogadores voltam a aparecer." },
["OMSI wurde beendet."] = new[] { "OMSI has been closed.", "OMSI a été fermé.", "OMSI se ha cerrado.", "O OMSI foi fechado." },
["OMSI wurde beendet - siehe Absturzbericht."] = new[] { "OMSI has been closed - see the crash report.", "OMSI a été fermé - voir le rapport de plantage.", "OMSI se ha cerrado - consulta el informe de fallo.", "O OMSI foi fechado - veja o relatório de falha." },
["Index war fremdbelegt (OMSI hat umindiziert) – Bus wird neu beschafft."] = new[] { "Index was taken by something else (OMSI re-indexed) – the bus is being fetched again.", "L'index était occupé par autre chose (OMSI a réindexé) – le bus est recréé.", "El índice estaba ocupado por otro (OMSI reindexó) – se vuelve a obtener el autobús.", "O índice estava ocupado por outro (o OMSI reindexou) – o ônibus está sendo obtido de novo." },
["Drei Bauversuche ohne Ergebnis. OMSI auf diesem PC neu starten."] = new[] { "Three build attempts without result. Restart OMSI on this PC.", "Trois tentatives de création sans résultat. Relance OMSI sur ce PC.", "Tres intentos de creación sin resultado. Reinicia OMSI en este PC.", "Três tentativas de criação sem resultado. Reinicie o OMSI neste PC." },
["Kein Busmodell zum Bauen - wird gleich noch einmal versucht."] = new[] { "No bus model to build - trying again shortly.", "Aucun modèle de bus à créer - nouvel essai dans un instant.", "No hay modelo de autobús para crear - se vuelve a intentar enseguida.", "Nenhum modelo de ônibus para criar - tentando de novo em instantes." },
["OMSI baut den Bus noch (oder das RPC-Plugin antwortet nicht). Es wird gewartet, bis der Aufruf zurückkommt."] = new[] { "OMSI is still building the bus (or the RPC plugin is not responding). Waiting for the call to return.", "OMSI crée encore le bus (ou le plugin RPC ne répond pas). On attend le retour de l'appel.", "OMSI todavía está creando el autobús (o el plugin RPC no responde). Se espera a que vuelva la llamada.", "O OMSI ainda está criando o ônibus (ou o plugin RPC não responde). Aguardando o retorno da chamada." },
["Speicher wird verbunden …"] = new[] { "Connecting to memory …", "Connexion à la mémoire …", "Conectando con la memoria …", "Conectando à memória …" },
["Speicher & RPC-Plugin verbunden – OMSI antwortet noch nicht ganz …"] = new[] { "Memory & RPC plugin connected – OMSI is not fully responding yet …", "Mémoire et plugin RPC connectés – OMSI ne répond pas encore tout à fait …", "Memoria y plugin RPC conectados – OMSI todavía no responde del todo …", "Memória e plugin RPC conectados – o OMSI ainda não responde totalmente …" },
["Speicher verbunden – warte auf das RPC-Plugin (OmsiHookRPCPlugin) …"] = new[] { "Memory connected – waiting for the RPC plugin (OmsiHookRPCPlugin) …", "Mémoire connectée – en attente du plugin RPC (OmsiHookRPCPlugin) …", "Memoria conectada – esperando al plugin RPC (OmsiHookRPCPlugin) …", "Memória conectada – aguardando o plugin RPC (OmsiHookRPCPlugin) …" },
["Die Verbindung wird gerade schon aufgebaut."] = new[] { "The connection is already being set up.", "La connexion est déjà en cours d'établissement.", "La conexión ya se está estableciendo.", "A conexão já está sendo estabelecida." },
["Es laeuft schon ein Start."] = new[] { "A start is already in progress.", "Un démarrage est déjà en cours.", "Ya hay un inicio en curso.", "Já há uma inicialização em andamento." },
["openOMSI läuft, aber das JalbeRo-Plugin meldet sich nicht (jalbero.lua im plugins-Ordner von OMSI 2? openOMSI ab 0.2.22?)"] = new[] { "openOMSI is running, but the JalbeRo plugin does not respond (jalbero.lua in the plugins folder of OMSI 2? openOMSI 0.2.22 or newer?)", "openOMSI tourne, mais le plugin JalbeRo ne répond pas (jalbero.lua dans le dossier plugins d'OMSI 2 ? openOMSI 0.2.22 ou plus récent ?)", "openOMSI está en marcha, pero el plugin de JalbeRo no responde (¿jalbero.lua en la carpeta plugins de OMSI 2? ¿openOMSI 0.2.22 o posterior?)", "O openOMSI está rodando, mas o plugin JalbeRo não responde (jalbero.lua na pasta plugins do OMSI 2? openOMSI 0.2.22 ou mais novo?)" },
["OMSI 2 wurde nicht gefunden."] = new[] { "OMSI 2 was not found.", "OMSI 2 est introuvable.", "No se encontró OMSI 2.", "O OMSI 2 não foi encontrado." },
["Bitte zuerst OMSI 2 starten, eine Karte laden und in den Bus setzen – erst dann auf Verbinden klicken."] = new[] { "Please start OMSI 2 first, load a map and get into the bus – only then click Connect.", "Lance d'abord OMSI 2, charge une carte et monte dans le bus – ensuite seulement, clique sur Se connecter.", "Inicia primero OMSI 2, carga un mapa y súbete al autobús – solo entonces pulsa Conectar.", "Primeiro inicie o OMSI 2, carregue um mapa e entre no ônibus – só então clique em Conectar." },
["Läuft OMSI doch schon? Dann ist es meist als Administrator gestartet, der Client aber nicht (oder umgekehrt) – dann beide gleich starten."] = new[] { "Is OMSI already running? Then it was usually started as administrator and the client was not (or the other way round) – start both the same way.", "OMSI tourne déjà ? Alors il a généralement été lancé en administrateur et le client non (ou l'inverse) – lance les deux de la même façon.", "¿OMSI ya está en marcha? Entonces normalmente se inició como administrador y el cliente no (o al revés) – inicia ambos de la misma forma.", "O OMSI já está rodando? Então normalmente ele foi iniciado como administrador e o cliente não (ou o contrário) – inicie os dois do mesmo jeito." },
["Bitte prüfen: Sitzt du wirklich IM BUS (nicht im Menü, kein offenes Fenster von OMSI)? OMSI beantwortet die Anfrage nur aus der laufenden Simulation heraus."] = new[] { "Please check: are you really IN THE BUS (not in the menu, no open OMSI window)? OMSI only answers the request from within the running simulation.", "Vérifie : es-tu vraiment DANS LE BUS (pas dans le menu, aucune fenêtre d'OMSI ouverte) ? OMSI ne répond à la demande que depuis la simulation en cours.", "Comprueba: ¿estás de verdad DENTRO DEL AUTOBÚS (no en el menú, sin ninguna ventana de OMSI abierta)? OMSI solo responde a la petición desde la simulación en marcha.", "Verifique: você está mesmo DENTRO DO ÔNIBUS (não no menu, sem janela do OMSI aberta)? O OMSI só responde ao pedido de dentro da simulação em andamento." },
["Sehr große Installationen brauchen länger. Mit der Einstellung anhaengen_sek lässt sich die Frist heraufsetzen (bis 3600)."] = new[] { "Very large installations take longer. The setting anhaengen_sek raises the time limit (up to 3600).", "Les très grosses installations prennent plus de temps. Le réglage anhaengen_sek permet d'augmenter le délai (jusqu'à 3600).", "Las instalaciones muy grandes tardan más. Con el ajuste anhaengen_sek se puede ampliar el plazo (hasta 3600).", "Instalações muito grandes demoram mais. Com a configuração anhaengen_sek dá para aumentar o prazo (até 3600)." },
["Zugriff verweigert."] = new[] { "Access denied.", "Accès refusé.", "Acceso denegado.", "Acesso negado." },
["JalbeRo laeuft als Administrator, OMSI offenbar nicht."] = new[] { "JalbeRo is running as administrator, OMSI apparently is not.", "JalbeRo tourne en administrateur, OMSI apparemment non.", "JalbeRo se ejecuta como administrador, OMSI al parecer no.", "O JalbeRo está rodando como administrador, o OMSI aparentemente não." },
["OMSI laeuft als Administrator, JalbeRo nicht."] = new[] { "OMSI is running as administrator, JalbeRo is not.", "OMSI tourne en administrateur, JalbeRo non.", "OMSI se ejecuta como administrador, JalbeRo no.", "O OMSI está rodando como administrador, o JalbeRo não." },
["Das heisst fast immer: OMSI und JalbeRo laufen mit unterschiedlichen Rechten. Startet OMSI als Administrator und der Client nicht (oder umgekehrt), darf der Client die Verbindung zum OMSI-Plugin nicht oeffnen."] = new[] { "That almost always means: OMSI and JalbeRo are running with different rights. If OMSI is started as administrator and the client is not (or the other way round), the client is not allowed to open the connection to the OMSI plugin.", "Cela veut presque toujours dire : OMSI et JalbeRo tournent avec des droits différents. Si OMSI est lancé en administrateur et pas le client (ou l'inverse), le client n'a pas le droit d'ouvrir la connexion au plugin OMSI.", "Casi siempre significa: OMSI y JalbeRo se ejecutan con permisos distintos. Si OMSI se inicia como administrador y el cliente no (o al revés), el cliente no puede abrir la conexión con el plugin de OMSI.", "Isso quase sempre significa: o OMSI e o JalbeRo estão rodando com permissões diferentes. Se o OMSI for iniciado como administrador e o cliente não (ou o contrário), o cliente não pode abrir a conexão com o plugin do OMSI." },
["Beide gleich starten - am einfachsten beide OHNE Administrator:"] = new[] { "Start both the same way - easiest is both WITHOUT administrator:", "Lance les deux de la même façon - le plus simple : les deux SANS administrateur :", "Inicia ambos de la misma forma - lo más fácil: los dos SIN administrador:", "Inicie os dois do mesmo jeito - o mais fácil: os dois SEM administrador:" },
["1. OMSI und den Launcher schliessen."] = new[] { "1. Close OMSI and the launcher.", "1. Ferme OMSI et le launcher.", "1. Cierra OMSI y el launcher.", "1. Feche o OMSI e o launcher." },
["2. Rechtsklick auf die Verknuepfung -> Eigenschaften -> Kompatibilitaet:"] = new[] { "2. Right-click the shortcut -> Properties -> Compatibility:", "2. Clic droit sur le raccourci -> Propriétés -> Compatibilité :", "2. Clic derecho en el acceso directo -> Propiedades -> Compatibilidad:", "2. Clique com o botão direito no atalho -> Propriedades -> Compatibilidade:" },
["'Programm als Administrator ausfuehren' abwaehlen - bei BEIDEN."] = new[] { "Untick 'Run this program as an administrator' - for BOTH.", "Décoche « Exécuter ce programme en tant qu'administrateur » - pour les DEUX.", "Desmarca «Ejecutar este programa como administrador» - en AMBOS.", "Desmarque 'Executar este programa como administrador' - nos DOIS." },
["3. Erst OMSI starten, Karte laden, in den Bus setzen, dann verbinden."] = new[] { "3. Start OMSI first, load the map, get into the bus, then connect.", "3. Lance d'abord OMSI, charge la carte, monte dans le bus, puis connecte-toi.", "3. Inicia primero OMSI, carga el mapa, súbete al autobús y luego conecta.", "3. Primeiro inicie o OMSI, carregue o mapa, entre no ônibus e depois conecte." },
["Bleibt es dabei, hilft ein Neustart von Windows: Manchmal haelt ein alter OMSI-Prozess die Verbindung noch offen."] = new[] { "If it persists, restarting Windows helps: sometimes an old OMSI process still holds the connection open.", "Si le problème persiste, un redémarrage de Windows aide : parfois un ancien processus OMSI garde encore la connexion ouverte.", "Si sigue igual, reiniciar Windows ayuda: a veces un proceso antiguo de OMSI mantiene la conexión abierta.", "Se continuar assim, reiniciar o Windows ajuda: às vezes um processo antigo do OMSI ainda mantém a conexão aberta." },
["Das OMSI-Plugin antwortet nicht."] = new[] { "The OMSI plugin is not responding.", "Le plugin OMSI ne répond pas.", "El plugin de OMSI no responde.", "O plugin do OMSI não responde." },
["Hilft nichts davon, schick bitte das Sitzungslog (Knopf \"Log\" im Fenster) - darin steht die vollstaendige Diagnose."] = new[] { "If none of this helps, please send the session log (\"Log\" button in the window) - it contains the full diagnosis.", "Si rien de tout cela n'aide, envoie le journal de session (bouton « Log » dans la fenêtre) - il contient le diagnostic complet.", "Si nada de esto ayuda, envía el registro de la sesión (botón «Log» en la ventana) - contiene el diagnóstico completo.", "Se nada disso ajudar, envie o log da sessão (botão \"Log\" na janela) - ele contém o diagnóstico completo." },
["OMSI 2 laeuft gerade nicht."] = new[] { "OMSI 2 is not running right now.", "OMSI 2 ne tourne pas en ce moment.", "OMSI 2 no se está ejecutando ahora.", "O OMSI 2 não está rodando agora." },
["Erst OMSI starten, eine Karte laden und in den Bus setzen - dann hier verbinden."] = new[] { "Start OMSI first, load a map and get into the bus - then connect here.", "Lance d'abord OMSI, charge une carte et monte dans le bus - puis connecte-toi ici.", "Inicia primero OMSI, carga un mapa y súbete al autobús - después conecta aquí.", "Primeiro inicie o OMSI, carregue um mapa e entre no ônibus - depois conecte aqui." },
["OMSI laeuft, aber mit hoeheren Rechten als der Launcher."] = new[] { "OMSI is running, but with higher rights than the launcher.", "OMSI tourne, mais avec des droits plus élevés que le launcher.", "OMSI está en marcha, pero con más permisos que el launcher.", "O OMSI está rodando, mas com permissões maiores que o launcher." },
["Der Launcher darf ein solches OMSI weder ansehen noch mit seinem Plugin sprechen. Deshalb findet er auch den OMSI-Ordner nicht."] = new[] { "The launcher may neither inspect such an OMSI nor talk to its plugin. That is also why it cannot find the OMSI folder.", "Le launcher ne peut ni examiner un tel OMSI ni parler à son plugin. C'est aussi pour cela qu'il ne trouve pas le dossier d'OMSI.", "El launcher no puede ni examinar ese OMSI ni hablar con su plugin. Por eso tampoco encuentra la carpeta de OMSI.", "O launcher não pode nem examinar esse OMSI nem falar com o plugin dele. Por isso ele também não encontra a pasta do OMSI." },
["2. Rechtsklick auf die OMSI-Verknuepfung -> Eigenschaften -> Kompatibilitaet:"] = new[] { "2. Right-click the OMSI shortcut -> Properties -> Compatibility:", "2. Clic droit sur le raccourci d'OMSI -> Propriétés -> Compatibilité :", "2. Clic derecho en el acceso directo de OMSI -> Propiedades -> Compatibilidad:", "2. Clique com o botão direito no atalho do OMSI -> Propriedades -> Compatibilidade:" },
["\"Programm als Administrator ausfuehren\" abwaehlen."] = new[] { "Untick \"Run this program as an administrator\".", "Décoche « Exécuter ce programme en tant qu'administrateur ».", "Desmarca «Ejecutar este programa como administrador».", "Desmarque \"Executar este programa como administrador\"." },
["Dasselbe bei der Verknuepfung des DorviVex-Launchers pruefen."] = new[] { "Check the same on the DorviVex launcher shortcut.", "Vérifie la même chose sur le raccourci du launcher DorviVex.", "Comprueba lo mismo en el acceso directo del launcher de DorviVex.", "Verifique o mesmo no atalho do launcher do DorviVex." },
["Muss OMSI bei dir als Administrator laufen, dann starte auch den Launcher so (Rechtsklick -> Als Administrator ausfuehren). Wichtig ist nur, dass BEIDE gleich laufen."] = new[] { "If OMSI has to run as administrator on your PC, start the launcher that way too (right-click -> Run as administrator). All that matters is that BOTH run the same way.", "Si OMSI doit tourner en administrateur chez toi, lance aussi le launcher ainsi (clic droit -> Exécuter en tant qu'administrateur). L'essentiel est que les DEUX tournent de la même façon.", "Si en tu PC OMSI tiene que ejecutarse como administrador, inicia también el launcher así (clic derecho -> Ejecutar como administrador). Lo único importante es que AMBOS se ejecuten igual.", "Se o OMSI precisa rodar como administrador no seu PC, inicie o launcher assim também (clique direito -> Executar como administrador). O importante é que OS DOIS rodem do mesmo jeito." },
["Auf diesem Rechner fehlt .NET 6 (x86) - ohne das kann OMSI das Plugin nicht starten."] = new[] { ".NET 6 (x86) is missing on this computer - without it OMSI cannot start the plugin.", ".NET 6 (x86) manque sur cet ordinateur - sans lui, OMSI ne peut pas démarrer le plugin.", "Falta .NET 6 (x86) en este ordenador - sin él OMSI no puede iniciar el plugin.", "Falta o .NET 6 (x86) neste computador - sem ele o OMSI não consegue iniciar o plugin." },
["Herunterladen: https://dotnet.microsoft.com/download/dotnet/6.0"] = new[] { "Download: https://dotnet.microsoft.com/download/dotnet/6.0", "Télécharger : https://dotnet.microsoft.com/download/dotnet/6.0", "Descargar: https://dotnet.microsoft.com/download/dotnet/6.0", "Baixar: https://dotnet.microsoft.com/download/dotnet/6.0" },
["Dort unter \"Run desktop apps\" die Fassung fuer Windows x86 (32 Bit) nehmen."] = new[] { "There, under \"Run desktop apps\", pick the version for Windows x86 (32 bit).", "Là, sous « Run desktop apps », prends la version pour Windows x86 (32 bits).", "Allí, en «Run desktop apps», elige la versión para Windows x86 (32 bits).", "Lá, em \"Run desktop apps\", escolha a versão para Windows x86 (32 bits)." },
["Achtung: .NET 8 oder 9 reichen nicht, es muss die 6er sein."] = new[] { "Note: .NET 8 or 9 are not enough, it has to be version 6.", "Attention : .NET 8 ou 9 ne suffisent pas, il faut la version 6.", "Atención: .NET 8 o 9 no bastan, tiene que ser la 6.", "Atenção: o .NET 8 ou 9 não basta, tem que ser o 6." },
["Nach der Installation OMSI neu starten."] = new[] { "Restart OMSI after installing.", "Relance OMSI après l'installation.", "Reinicia OMSI después de la instalación.", "Reinicie o OMSI depois da instalação." },
["Der OMSI-2-Ordner wurde nicht gefunden, deshalb konnten die Plugin-Dateien nicht abgelegt werden."] = new[] { "The OMSI 2 folder was not found, so the plugin files could not be placed.", "Le dossier d'OMSI 2 est introuvable, les fichiers du plugin n'ont donc pas pu être déposés.", "No se encontró la carpeta de OMSI 2, por eso no se pudieron colocar los archivos del plugin.", "A pasta do OMSI 2 não foi encontrada, por isso os arquivos do plugin não puderam ser colocados." },
["OMSI einmal starten, waehrend der Launcher laeuft - dann findet er den Ordner am laufenden Spiel."] = new[] { "Start OMSI once while the launcher is running - it will then find the folder from the running game.", "Lance OMSI une fois pendant que le launcher tourne - il trouvera alors le dossier grâce au jeu en cours.", "Inicia OMSI una vez mientras el launcher está abierto - así encontrará la carpeta a través del juego en marcha.", "Inicie o OMSI uma vez com o launcher aberto - aí ele encontra a pasta pelo jogo em execução." },
["Im OMSI-Ordner fehlen die Plugin-Dateien:"] = new[] { "The plugin files are missing in the OMSI folder:", "Les fichiers du plugin manquent dans le dossier d'OMSI :", "Faltan los archivos del plugin en la carpeta de OMSI:", "Faltam os arquivos do plugin na pasta do OMSI:" },
["Den Launcher schliessen und neu starten - er legt sie dann ab. Fragt Windows dabei nach Adminrechten, bitte zustimmen (OMSI liegt in einem geschuetzten Ordner)."] = new[] { "Close and restart the launcher - it will then place them. If Windows asks for administrator rights, please agree (OMSI is in a protected folder).", "Ferme et relance le launcher - il les déposera alors. Si Windows demande des droits d'administrateur, accepte (OMSI se trouve dans un dossier protégé).", "Cierra y reinicia el launcher - entonces los colocará. Si Windows pide permisos de administrador, acéptalo (OMSI está en una carpeta protegida).", "Feche e reinicie o launcher - ele vai colocá-los. Se o Windows pedir permissões de administrador, aceite (o OMSI fica numa pasta protegida)." },
["Die Plugin-Dateien liegen richtig, OMSI hat sie aber noch nie geladen."] = new[] { "The plugin files are in the right place, but OMSI has never loaded them.", "Les fichiers du plugin sont au bon endroit, mais OMSI ne les a encore jamais chargés.", "Los archivos del plugin están en su sitio, pero OMSI nunca los ha cargado.", "Os arquivos do plugin estão no lugar certo, mas o OMSI nunca os carregou." },
["Das ist normal, wenn OMSI beim Einrichten schon lief: Plugins liest OMSI nur beim Start ein."] = new[] { "That is normal if OMSI was already running during setup: OMSI only reads plugins at startup.", "C'est normal si OMSI tournait déjà pendant l'installation : OMSI ne lit les plugins qu'au démarrage.", "Es normal si OMSI ya estaba en marcha durante la instalación: OMSI solo lee los plugins al iniciarse.", "Isso é normal se o OMSI já estava rodando durante a instalação: o OMSI só lê os plugins ao iniciar." },
["OMSI vollstaendig beenden und neu starten, dann erneut verbinden."] = new[] { "Close OMSI completely and restart it, then connect again.", "Ferme complètement OMSI et relance-le, puis reconnecte-toi.", "Cierra OMSI por completo y reinícialo, luego vuelve a conectar.", "Feche o OMSI completamente e reinicie, depois conecte de novo." },
["Das Plugin laeuft, der Client darf aber nicht mit ihm sprechen."] = new[] { "The plugin is running, but the client is not allowed to talk to it.", "Le plugin tourne, mais le client n'a pas le droit de lui parler.", "El plugin está en marcha, pero el cliente no puede hablar con él.", "O plugin está rodando, mas o cliente não pode falar com ele." },
["Das heisst fast immer: OMSI laeuft als Administrator, der Launcher nicht."] = new[] { "That almost always means: OMSI is running as administrator, the launcher is not.", "Cela veut presque toujours dire : OMSI tourne en administrateur, le launcher non.", "Casi siempre significa: OMSI se ejecuta como administrador y el launcher no.", "Isso quase sempre significa: o OMSI está rodando como administrador, o launcher não." },
["Die Einrichtung sieht richtig aus, das Plugin meldet sich trotzdem nicht."] = new[] { "The setup looks right, but the plugin still does not respond.", "L'installation semble correcte, mais le plugin ne répond toujours pas.", "La instalación parece correcta, pero el plugin sigue sin responder.", "A instalação parece correta, mas o plugin continua sem responder." },
["Befund:"] = new[] { "Findings:", "Constat :", "Diagnóstico:", "Diagnóstico:" },
["Am haeufigsten hilft: OMSI vollstaendig beenden und neu starten. Bleibt es dabei, kann ein Virenschutz das Plugin blockieren - dann den OMSI-Ordner ausnehmen."] = new[] { "What helps most often: close OMSI completely and restart it. If it persists, an antivirus may be blocking the plugin - then exclude the OMSI folder.", "Ce qui aide le plus souvent : fermer complètement OMSI et le relancer. Si le problème persiste, un antivirus peut bloquer le plugin - exclus alors le dossier d'OMSI.", "Lo que más suele ayudar: cerrar OMSI por completo y reiniciarlo. Si sigue igual, puede que un antivirus bloquee el plugin - en ese caso excluye la carpeta de OMSI.", "O que mais ajuda: fechar o OMSI completamente e reiniciar. Se continuar, um antivírus pode estar bloqueando o plugin - então exclua a pasta do OMSI." },
["Dein Beitritts-Schluessel gilt auf diesem Server nicht."] = new[] { "Your join key is not valid on this server.", "Ta clé d'accès n'est pas valable sur ce serveur.", "Tu clave de acceso no es válida en este servidor.", "Sua chave de acesso não vale neste servidor." },
["Das liegt fast nie an der Leitung. Haeufigster Grund: Du bist mit einem ANDEREN Konto angemeldet als dem, das den Zugang hat - viele haben zwei. Melde dich im Launcher ab und mit dem richtigen Konto wieder an."] = new[] { "It is almost never the connection. Most common reason: you are signed in with a DIFFERENT account than the one that has access - many people have two. Sign out in the launcher and sign in again with the right account.", "Ce n'est presque jamais la ligne. Raison la plus fréquente : tu es connecté avec un AUTRE compte que celui qui a l'accès - beaucoup en ont deux. Déconnecte-toi dans le launcher et reconnecte-toi avec le bon compte.", "Casi nunca es la conexión. Motivo más habitual: has iniciado sesión con OTRA cuenta distinta de la que tiene el acceso - muchos tienen dos. Cierra sesión en el launcher y vuelve a entrar con la cuenta correcta.", "Quase nunca é a conexão. Motivo mais comum: você entrou com OUTRA conta que não é a que tem o acesso - muitos têm duas. Saia no launcher e entre de novo com a conta certa." },
["Hast du gerade erst gekauft und noch keinen Schluessel bekommen, schreib uns auf Discord."] = new[] { "If you have only just bought it and have not received a key yet, write to us on Discord.", "Si tu viens d'acheter et n'as pas encore reçu de clé, écris-nous sur Discord.", "Si acabas de comprar y todavía no has recibido ninguna clave, escríbenos en Discord.", "Se você acabou de comprar e ainda não recebeu a chave, escreva para nós no Discord." },
["Verbindung von der Leitstelle getrennt. Zum Weiterfahren neu verbinden."] = new[] { "Disconnected by dispatch. Reconnect to keep driving.", "Connexion coupée par le PC. Reconnecte-toi pour continuer à rouler.", "La central ha cortado la conexión. Vuelve a conectar para seguir conduciendo.", "A central desconectou você. Conecte de novo para continuar dirigindo." },
["einer Stunde"] = new[] { "an hour", "une heure", "una hora", "uma hora" },
["einer Minute"] = new[] { "a minute", "une minute", "un minuto", "um minuto" },
["System"] = new[] { "System", "Système", "Sistema", "Sistema" },
["Bitte an der Endhaltestelle Puffer nehmen, du bist vor dem Plan."] = new[] { "Please take a buffer at the last stop, you are ahead of schedule.", "Prends un temps tampon au terminus, tu es en avance sur l'horaire.", "Toma margen en la última parada, vas adelantado respecto al horario.", "Faça uma pausa no ponto final, você está adiantado em relação ao horário." },
["Umleitung: bitte der ausgeschilderten Strecke folgen, Haltestellen entfallen."] = new[] { "Diversion: please follow the signposted route, stops are cancelled.", "Déviation : suis l'itinéraire balisé, des arrêts sont supprimés.", "Desvío: sigue la ruta señalizada, se suprimen paradas.", "Desvio: siga o trajeto sinalizado, pontos serão suprimidos." },
["Bitte Fahrzeugzustand prüfen und Kurs im Launcher bestätigen."] = new[] { "Please check the vehicle condition and confirm the duty in the launcher.", "Vérifie l'état du véhicule et confirme le service dans le launcher.", "Comprueba el estado del vehículo y confirma el servicio en el launcher.", "Verifique o estado do veículo e confirme o serviço no launcher." },
["Du liegst deutlich zurück - soll ich einen Kurswechsel eintragen?"] = new[] { "You are well behind - shall I enter a duty change?", "Tu as un net retard - dois-je inscrire un changement de service ?", "Vas bastante retrasado - ¿apunto un cambio de servicio?", "Você está bem atrasado - devo registrar uma troca de serviço?" },
["Nach Umlaufende bitte in den Hof."] = new[] { "Please return to the depot after your tour ends.", "Après la fin du roulement, rentre au dépôt.", "Al terminar el ciclo, vuelve a la cochera.", "Depois do fim do ciclo, volte para a garagem." },
    };


    // Saetze der Leitstelle mit eingesetzten Werten (Betrag, Anzahl, Linie, Haltestelle): per Muster
    // uebersetzen; die eingesetzten Werte laufen noch einmal durch T().
    static readonly System.Collections.Generic.KeyValuePair<System.Text.RegularExpressions.Regex, string[]>[] _muster =
    {
        new(new Regex(@"^Machs gut Kollege, wir sind hier fertig – einen Schwarzfahrer erwischt, (.+) € für den Betrieb\.$"),
            new[]{ "Take care, mate, we're done here – caught one fare dodger, {1} € for the company.",   // en
                   "Salut collègue, on a fini ici – un fraudeur attrapé, {1} € pour l'entreprise.",        // fr
                   "Cuídate, compañero, aquí hemos terminado – pillamos a un colado, {1} € para la empresa.", // es
                   "Valeu, colega, terminamos aqui – pegamos um caloteiro, {1} € para a empresa." }),      // pt
        new(new Regex(@"^Machs gut Kollege, wir sind hier fertig – einen Schwarzfahrer erwischt\.$"),
            new[]{ "Take care, mate, we're done here – caught one fare dodger.",
                   "Salut collègue, on a fini ici – un fraudeur attrapé.",
                   "Cuídate, compañero, aquí hemos terminado – pillamos a un colado.",
                   "Valeu, colega, terminamos aqui – pegamos um caloteiro." }),
        new(new Regex(@"^Machs gut Kollege, wir sind hier fertig – (\d+) Schwarzfahrer erwischt, (.+) € für den Betrieb\.$"),
            new[]{ "Take care, mate, we're done here – caught {1} fare dodgers, {2} € for the company.",
                   "Salut collègue, on a fini ici – {1} fraudeurs attrapés, {2} € pour l'entreprise.",
                   "Cuídate, compañero, aquí hemos terminado – pillamos a {1} colados, {2} € para la empresa.",
                   "Valeu, colega, terminamos aqui – pegamos {1} caloteiros, {2} € para a empresa." }),
        new(new Regex(@"^Machs gut Kollege, wir sind hier fertig – (\d+) Schwarzfahrer erwischt\.$"),
            new[]{ "Take care, mate, we're done here – caught {1} fare dodgers.",
                   "Salut collègue, on a fini ici – {1} fraudeurs attrapés.",
                   "Cuídate, compañero, aquí hemos terminado – pillamos a {1} colados.",
                   "Valeu, colega, terminamos aqui – pegamos {1} caloteiros." }),
        new(new Regex(@"^Meldung aufgenommen\. (.+) erwartet dich an der Endhaltestelle - fahre den Fahrplan zu Ende\.$"),
            new[]{ "Report received. {1} will meet you at the last stop – finish your timetable.",
                   "Signalement reçu. {1} : rendez-vous au terminus – termine ton trajet.",
                   "Aviso recibido. {1}: te espera en la última parada – termina el recorrido.",
                   "Aviso recebido. {1}: aguarda você no ponto final – termine a viagem." }),
        new(new Regex(@"^Meldung aufgenommen\. (.+) ist auf dem Weg\.$"),
            new[]{ "Report received. {1} is on the way.",
                   "Signalement reçu. {1} : en route.",
                   "Aviso recibido. {1}: en camino.",
                   "Aviso recebido. {1}: a caminho." }),
        new(new Regex(@"^Einsatz abgeschlossen - danke\. (\d+) XP gutgeschrieben\.$"),
            new[]{ "Incident closed – thanks. {1} XP credited.",
                   "Intervention terminée – merci. {1} XP crédités.",
                   "Incidente cerrado – gracias. {1} XP abonados.",
                   "Ocorrência encerrada – obrigado. {1} XP creditados." }),
        new(new Regex(@"^Anschluss gesichert \(Linie (.+?)\): (.+) Euro und (\d+) XP gutgeschrieben\.$"),
            new[]{ "Connection secured (line {1}): {2} euros and {3} XP credited.",
                   "Correspondance assurée (ligne {1}) : {2} euros et {3} XP crédités.",
                   "Enlace asegurado (línea {1}): {2} euros y {3} XP abonados.",
                   "Conexão garantida (linha {1}): {2} euros e {3} XP creditados." }),
        new(new Regex(@"^Anschluss gesichert \(Linie (.+?)\): (\d+) XP gutgeschrieben\.$"),
            new[]{ "Connection secured (line {1}): {2} XP credited.",
                   "Correspondance assurée (ligne {1}) : {2} XP crédités.",
                   "Enlace asegurado (línea {1}): {2} XP abonados.",
                   "Conexão garantida (linha {1}): {2} XP creditados." }),
        new(new Regex(@"^Anschluss gesichert: (.+) Euro und (\d+) XP gutgeschrieben\.$"),
            new[]{ "Connection secured: {1} euros and {2} XP credited.",
                   "Correspondance assurée : {1} euros et {2} XP crédités.",
                   "Enlace asegurado: {1} euros y {2} XP abonados.",
                   "Conexão garantida: {1} euros e {2} XP creditados." }),
        new(new Regex(@"^Anschluss gesichert: (\d+) XP gutgeschrieben\.$"),
            new[]{ "Connection secured: {1} XP credited.",
                   "Correspondance assurée : {1} XP crédités.",
                   "Enlace asegurado: {1} XP abonados.",
                   "Conexão garantida: {1} XP creditados." }),
        new(new Regex(@"^Polizeieinsatz an der Haltestelle (.+) [–-] bitte vorsichtig anfahren\.$"),
            new[]{ "Police operation at the stop {1} – please approach carefully.",
                   "Intervention de police à l'arrêt {1} – approche prudemment.",
                   "Operación policial en la parada {1} – acércate con precaución.",
                   "Operação policial no ponto {1} – aproxime-se com cuidado." }),
        new(new Regex(@"^Rettungsdienst an der Haltestelle (.+) [–-] Zufahrt bitte freihalten\.$"),
            new[]{ "Ambulance service at the stop {1} – please keep the access clear.",
                   "Secours à l'arrêt {1} – merci de laisser l'accès libre.",
                   "Servicio de emergencias en la parada {1} – deja libre el acceso, por favor.",
                   "Serviço de emergência no ponto {1} – mantenha o acesso livre, por favor." }),
        new(new Regex(@"^Feuerwehreinsatz an der Haltestelle (.+) [–-] mit Sperrung rechnen\.$"),
            new[]{ "Fire brigade operation at the stop {1} – expect a closure.",
                   "Intervention des pompiers à l'arrêt {1} – prévoir une fermeture.",
                   "Intervención de bomberos en la parada {1} – cuenta con un corte.",
                   "Ocorrência dos bombeiros no ponto {1} – conte com bloqueio." }),
        new(new Regex(@"^Fahrscheinkontrolle steigt an der Haltestelle (.+) zu\.$"),
            new[]{ "Ticket inspectors are boarding at the stop {1}.",
                   "Des contrôleurs montent à l'arrêt {1}.",
                   "Revisores suben en la parada {1}.",
                   "Fiscais embarcam no ponto {1}." }),
    };


    /// <summary>Fehler- und Statusmeldungen mit eingesetzten Werten; die Werte werden ihrerseits
    /// mit MeldungZeile uebersetzt.</summary>
    static readonly System.Collections.Generic.KeyValuePair<System.Text.RegularExpressions.Regex, string[]>[] _meldungsMuster =
    {
        new(new Regex(@"^Keine Verbindung zu OMSI: (.+)$"), new[]{ "Could not connect to OMSI: {1}", "Pas de connexion à OMSI : {1}", "Sin conexión con OMSI: {1}", "Sem conexão com o OMSI: {1}" }),
        new(new Regex(@"^Lesen fehlgeschlagen: (.+)$"), new[]{ "Reading failed: {1}", "Échec de la lecture : {1}", "Error de lectura: {1}", "Falha na leitura: {1}" }),
        new(new Regex(@"^Schreiben fehlgeschlagen: (.+)$"), new[]{ "Writing failed: {1}", "Échec de l'écriture : {1}", "Error de escritura: {1}", "Falha na escrita: {1}" }),
        new(new Regex(@"^Erzeugen fehlgeschlagen: (.+)$"), new[]{ "Creating failed: {1}", "Échec de la création : {1}", "Error al crear: {1}", "Falha ao criar: {1}" }),
        new(new Regex(@"^Server nicht erreichbar: (.+)$"), new[]{ "Server not reachable: {1}", "Serveur injoignable : {1}", "Servidor no accesible: {1}", "Servidor inacessível: {1}" }),
        new(new Regex(@"^OMSI ist beendet worden\. Kurzbericht: (.+)$"), new[]{ "OMSI has been closed. Short report: {1}", "OMSI a été fermé. Rapport succinct : {1}", "OMSI se ha cerrado. Informe breve: {1}", "O OMSI foi fechado. Relatório breve: {1}" }),
        new(new Regex(@"^Empfang nicht möglich: (.+)$"), new[]{ "Cannot receive: {1}", "Réception impossible : {1}", "No se puede recibir: {1}", "Não é possível receber: {1}" }),
        new(new Regex(@"^Port (\d+) ist schon belegt - läuft JalbeRo zweimal\?$"), new[]{ "Port {1} is already in use - is JalbeRo running twice?", "Le port {1} est déjà occupé - JalbeRo tourne-t-il deux fois ?", "El puerto {1} ya está ocupado - ¿JalbeRo se está ejecutando dos veces?", "A porta {1} já está ocupada - o JalbeRo está rodando duas vezes?" }),
        new(new Regex(@"^OMSI reagiert nicht: Das RPC-Plugin ist ansprechbar, aber OMSI hat das Anhängen in (\d+) Sekunden nicht zu Ende gebracht\.$"), new[]{ "OMSI is not responding: the RPC plugin can be reached, but OMSI did not finish attaching within {1} seconds.", "OMSI ne répond pas : le plugin RPC est joignable, mais OMSI n'a pas terminé l'attachement en {1} secondes.", "OMSI no responde: el plugin RPC está accesible, pero OMSI no terminó de engancharse en {1} segundos.", "O OMSI não responde: o plugin RPC está acessível, mas o OMSI não terminou de se conectar em {1} segundos." }),
        new(new Regex(@"^OMSI hat (\d+) von (\d+) MB Adressraum belegt, das groesste freie Stueck ist (-?\d+) MB\. Ein Mitspielerbus passt da nicht mehr hinein - der Versuch wuerde OMSI abstuerzen lassen\. Hilft: Sichtweite und Verkehrsdichte senken, im Client ""Bei Leistungsproblemen KI-Busse nutzen"" einschalten, oder OMSI neu starten\.$"), new[]{ "OMSI is using {1} of {2} MB address space, the largest free block is {3} MB. Another player's bus no longer fits - trying would crash OMSI. What helps: lower the view distance and traffic density, turn on \"Use AI buses if performance is poor\" in the client, or restart OMSI.", "OMSI occupe {1} sur {2} Mo d'espace d'adressage, le plus grand bloc libre fait {3} Mo. Un bus d'un autre joueur n'y tient plus - l'essayer ferait planter OMSI. Ce qui aide : réduire la distance de vue et la densité du trafic, activer « Utiliser des bus IA en cas de problèmes de performance » dans le client, ou relancer OMSI.", "OMSI ocupa {1} de {2} MB de espacio de direcciones, el mayor bloque libre es de {3} MB. Ya no cabe el autobús de otro jugador - intentarlo haría fallar a OMSI. Ayuda: bajar la distancia de visión y la densidad del tráfico, activar «Usar autobuses de IA si hay problemas de rendimiento» en el cliente o reiniciar OMSI.", "O OMSI ocupa {1} de {2} MB de espaço de endereçamento, o maior bloco livre tem {3} MB. O ônibus de outro jogador não cabe mais - tentar faria o OMSI travar. Ajuda: reduzir a distância de visão e a densidade do trânsito, ligar \"Usar ônibus de IA se houver problemas de desempenho\" no cliente ou reiniciar o OMSI." }),
        new(new Regex(@"^OMSI hat (\d+) von (\d+) MB Adressraum belegt; das groesste zusammenhaengende freie Stueck ist (-?\d+) MB\. Damit laesst sich kein Bus mehr erzeugen, und Mitspieler bleiben unsichtbar\. Hilft: Sichtweite und Verkehrsdichte senken, kleinere Karte - oder OMSI neu starten\.$"), new[]{ "OMSI is using {1} of {2} MB address space; the largest contiguous free block is {3} MB. No more buses can be created, and other players stay invisible. What helps: lower the view distance and traffic density, a smaller map - or restart OMSI.", "OMSI occupe {1} sur {2} Mo d'espace d'adressage ; le plus grand bloc libre continu fait {3} Mo. Plus aucun bus ne peut être créé, et les autres joueurs restent invisibles. Ce qui aide : réduire la distance de vue et la densité du trafic, une carte plus petite - ou relancer OMSI.", "OMSI ocupa {1} de {2} MB de espacio de direcciones; el mayor bloque libre continuo es de {3} MB. Ya no se pueden crear autobuses y los demás jugadores siguen invisibles. Ayuda: bajar la distancia de visión y la densidad del tráfico, un mapa más pequeño - o reiniciar OMSI.", "O OMSI ocupa {1} de {2} MB de espaço de endereçamento; o maior bloco livre contínuo tem {3} MB. Não dá mais para criar ônibus, e os outros jogadores ficam invisíveis. Ajuda: reduzir a distância de visão e a densidade do trânsito, um mapa menor - ou reiniciar o OMSI." }),
        new(new Regex(@"^'(.+)' liess sich nicht erzeugen \(Versuch (\d+), RPC gab (-?\d+), OMSI bei (-?\d+) MB Adressraum, groesstes freies Stueck (-?\d+) MB\)\. Es wird jetzt die KI-Fassung gebaut - ein leichterer Bus ist besser als keiner\.$"), new[]{ "'{1}' could not be created (attempt {2}, RPC returned {3}, OMSI at {4} MB address space, largest free block {5} MB). The AI version is now being built - a lighter bus is better than none.", "« {1} » n'a pas pu être créé (essai {2}, le RPC a renvoyé {3}, OMSI à {4} Mo d'espace d'adressage, plus grand bloc libre {5} Mo). La version IA est maintenant créée - un bus plus léger vaut mieux que rien.", "No se pudo crear '{1}' (intento {2}, RPC devolvió {3}, OMSI en {4} MB de espacio de direcciones, mayor bloque libre {5} MB). Ahora se crea la versión de IA - un autobús más ligero es mejor que ninguno.", "Não foi possível criar '{1}' (tentativa {2}, RPC retornou {3}, OMSI com {4} MB de espaço de endereçamento, maior bloco livre {5} MB). Agora será criada a versão de IA - um ônibus mais leve é melhor que nenhum." }),
        new(new Regex(@"^'(.+)' liess sich nicht erzeugen \(Versuch (\d+), RPC gab (-?\d+), OMSI bei (-?\d+) MB Adressraum, groesstes freies Stueck (-?\d+) MB\)\. Es wird jetzt der Ersatzbus gebaut - ein leichterer Bus ist besser als keiner\.$"), new[]{ "'{1}' could not be created (attempt {2}, RPC returned {3}, OMSI at {4} MB address space, largest free block {5} MB). The replacement bus is now being built - a lighter bus is better than none.", "« {1} » n'a pas pu être créé (essai {2}, le RPC a renvoyé {3}, OMSI à {4} Mo d'espace d'adressage, plus grand bloc libre {5} Mo). Le bus de remplacement est maintenant créé - un bus plus léger vaut mieux que rien.", "No se pudo crear '{1}' (intento {2}, RPC devolvió {3}, OMSI en {4} MB de espacio de direcciones, mayor bloque libre {5} MB). Ahora se crea el autobús de sustitución - un autobús más ligero es mejor que ninguno.", "Não foi possível criar '{1}' (tentativa {2}, RPC retornou {3}, OMSI com {4} MB de espaço de endereçamento, maior bloco livre {5} MB). Agora será criado o ônibus substituto - um ônibus mais leve é melhor que nenhum." }),
        new(new Regex(@"^Es ist kein neues Fahrzeug in der Welt aufgetaucht \(OMSI bei (-?\d+) MB Adressraum, groesstes freies Stueck (-?\d+) MB\)\.$"), new[]{ "No new vehicle appeared in the world (OMSI at {1} MB address space, largest free block {2} MB).", "Aucun nouveau véhicule n'est apparu dans le monde (OMSI à {1} Mo d'espace d'adressage, plus grand bloc libre {2} Mo).", "No ha aparecido ningún vehículo nuevo en el mundo (OMSI en {1} MB de espacio de direcciones, mayor bloque libre {2} MB).", "Nenhum veículo novo apareceu no mundo (OMSI com {1} MB de espaço de endereçamento, maior bloco livre {2} MB)." }),
        new(new Regex(@"^Dieser Server ist auf eine bestimmte Karte festgelegt: (.+)\. Du fährst (.+)\.$"), new[]{ "This server is locked to a specific map: {1}. You are driving {2}.", "Ce serveur est limité à une carte précise : {1}. Tu roules sur {2}.", "Este servidor está fijado en un mapa concreto: {1}. Tú conduces en {2}.", "Este servidor está fixado em um mapa específico: {1}. Você está dirigindo em {2}." }),
        new(new Regex(@"^Seit (.+) unverändert - Verbindung getrennt\. Zum Weiterfahren neu verbinden\.$"), new[]{ "No change for {1} - disconnected. Reconnect to keep driving.", "Aucun changement depuis {1} - connexion coupée. Reconnecte-toi pour continuer à rouler.", "Sin cambios desde hace {1} - conexión cortada. Vuelve a conectar para seguir conduciendo.", "Sem mudança há {1} - conexão encerrada. Conecte de novo para continuar dirigindo." }),
        new(new Regex(@"^(\d+) Stunden$"), new[]{ "{1} hours", "{1} heures", "{1} horas", "{1} horas" }),
        new(new Regex(@"^(\d+) Minuten$"), new[]{ "{1} minutes", "{1} minutes", "{1} minutos", "{1} minutos" }),
    };

    /// <summary>Satz der Leitstelle in die Anzeigesprache bringen.</summary>
    public static string Satz(string vomDienst)
    {
        // null becomes "", and a blank or whitespace-only sentence comes back unchanged.
        if (string.IsNullOrWhiteSpace(vomDienst)) return vomDienst ?? "";
        // With German active, the sentence is returned as sent: not trimmed, not looked up, and
        // nothing recorded for Deutsch().
        if (Spalte < 0) return vomDienst;
        // All lookups use the trimmed sentence. A translated result has no surrounding whitespace,
        // while an unmatched sentence is returned untrimmed, as it arrived.
        var wert = vomDienst.Trim();
        // The whole sentence is tried as a fixed key first, so a sentence such as "Einsatz
        // abgeschlossen - danke." returns "Incident closed – thanks." in English before any
        // pattern runs. T also records the shown translation in _rueck, so Deutsch can map it back
        // later.
        string woerterbuch = T(wert);
        // A translation spelled like its German key ("Status" in English, "OMSI" everywhere)
        // compares equal here and falls through to the patterns. None of them matches such a text,
        // so the same string comes back at the end, which is correct for display.
        if (!string.Equals(woerterbuch, wert, System.StringComparison.Ordinal)) return woerterbuch;
        // Spalte is recomputed from Lang on every read. Reading it once keeps the column fixed for
        // the whole loop; T inside the loop reads it again on its own.
        int spalte = Spalte;
        // Patterns are tried in table order, and the first one that matches and has text for the
        // column wins. The four fare-dodger patterns do not overlap: "einen" and (\d+) exclude
        // each other, and the anchors separate the sentences that have an amount clause from those
        // that do not.
        foreach (var paar in _muster)
        {
            // The match runs on the trimmed sentence. Every pattern starts with ^ and ends with $,
            // so a sentence with extra text before or after it falls through. The three stop
            // patterns accept an en dash or a hyphen before their closing clause through [–-]. The
            // other patterns require exactly the dash they spell.
            var m = paar.Key.Match(wert);
            // A missing or empty column skips only this pattern; the search goes on, so a later
            // pattern can still supply the translation.
            if (!m.Success || paar.Value.Length <= spalte || paar.Value[spalte].Length == 0) continue;
            // This is the template for the active language, with its placeholders still unfilled.
            // Example in French: "Machs gut Kollege, wir sind hier fertig – 3 Schwarzfahrer
            // erwischt, 12,50 € für den Betrieb." fails the two "einen" patterns and matches the
            // third, with groups "3" and "12,50". Neither group is a key, so the result is "Salut
            // collègue, on a fini ici – 3 fraudeurs attrapés, 12,50 € pour l'entreprise."
            var s = paar.Value[spalte];
            // Each captured value is trimmed and passed through T only, never through Satz or the
            // message patterns. It is therefore translated only when it equals a dictionary key
            // exactly. "Meldung aufgenommen. Polizei ist auf dem Weg." becomes "Report received.
            // Police is on the way." in English because "Polizei" is a key. A stop name or an
            // amount such as "12,50" is not a key and stays as sent, decimal comma included.
            // Placeholders are numbered by regex group starting at 1. Group 0 is the whole match
            // and is never inserted, so the pattern values use {1} upwards, unlike the dictionary
            // templates, which start at {0}. "{1}" does not hit inside "{10}" because the closing
            // brace is part of the search text.
            for (int i = 1; i < m.Groups.Count; i++) s = s.Replace("{" + i + "}", T(m.Groups[i].Value.Trim()));
            // The finished sentence is not recorded in _rueck as a whole. Only the captured values
            // that went through T are recorded, so Deutsch cannot map a sentence built from a
            // pattern back to its German source.
            return s;
        }
        // This is reached when the sentence is neither a key with a different translation nor
        // matched by any pattern that has text for the column. An example is "Fahrscheinkontrolle
        // steigt an der Haltestelle X ein.", which ends in "ein" where the pattern expects "zu".
        // The original argument is returned, with its surrounding whitespace.
        return vomDienst;   // steht nicht im Woerterbuch: wie angekommen, nie errate
    }

    /// <summary>Eine Fehler- oder Statusmeldung in die Anzeigesprache bringen, bei Bedarf zeilenweise.</summary>
    public static string Meldung(string text)
    {
        // Blank text, or German as the display language, returns the input untouched, and null
        // becomes "". In German no lookup runs, so nothing is recorded in the reverse map for
        // Deutsch().
        if (string.IsNullOrWhiteSpace(text) || Spalte < 0) return text ?? "";
        // Only the lookups use this trimmed copy. The original text is still needed for the
        // newline test and for the unchanged return at the end.
        var wert = text.Trim();
        // The whole text is tried first so that dictionary entries which span several lines match
        // as one unit before anything is split. Examples are the restart question ending in
        // "\n\nJetzt neu starten?" and the administrator-rights question. Split into lines, their
        // pieces are not keys and would stay German.
        string ganz = MeldungZeile(wert);
        // Splitting happens only when the whole text came back unchanged and contains a newline.
        // The check uses text, not the trimmed wert. An unknown line with a trailing "\n"
        // therefore also takes this path and comes back exactly as it was, newline included. A
        // text translated as a whole returns without its outer whitespace: "Lesen fehlgeschlagen:
        // x\n" becomes "Reading failed: x" in English.
        if (string.Equals(ganz, wert, System.StringComparison.Ordinal) && text.IndexOf('\n') >= 0)
        {
            // Mehrzeilig und im Ganzen unbekannt — zeilenweise uebersetzen, Einzug und \r erhalten
            var zeilen = text.Split('\n');
            // Each line is looked up on its own, and MeldungZeile gets no context from the lines
            // around it. A sentence that wraps over two lines is therefore looked up as two
            // separate halves, and each half stays German unless it is a key or pattern itself.
            for (int i = 0; i < zeilen.Length; i++)
            {
                // Example: "A\r\n\r\nB" splits into "A\r", "\r" and "B". The middle piece becomes
                // empty once its '\r' is cut, and the blank-line check below leaves it unchanged.
                var z = zeilen[i];
                // Split works on '\n' alone, so text with CRLF endings leaves a '\r' at the end of
                // each piece. It is taken off before the lookup, since no key or pattern ends in
                // '\r', and put back afterwards so the line endings come out as they went in.
                bool mitCr = z.EndsWith('\r');
                // ^1 drops the last character. This runs only after EndsWith('\r') was true, so z
                // has at least one character and the slice cannot throw.
                if (mitCr) z = z[..^1];
                // This holds the line's text without its indentation or trailing spaces, and it is
                // empty only for a blank line. MeldungZeile looks up this trimmed text, so an
                // indented key such as "  Zugriff verweigert." still matches.
                var leer = z.Trim();
                // Blank and whitespace-only lines are left exactly as they are, '\r' included, so
                // paragraph breaks between blocks survive.
                if (leer.Length == 0) continue;
                // Leading whitespace is kept exactly. Trailing whitespace is lost, because leer is
                // trimmed on both sides and only the leading part is put back. For "  1. OMSI und
                // den Launcher schliessen.  \r": mitCr is true, einzug is "  " and leer is "1.
                // OMSI und den Launcher schliessen.". In English the line becomes "  1. Close OMSI
                // and the launcher.\r".
                var einzug = z[..(z.Length - z.TrimStart().Length)];
                // The new line is built from the indentation, then the translation, then the '\r'
                // if there was one, in that order. When nothing matches, MeldungZeile returns leer
                // unchanged, so an unknown line keeps its indentation and '\r' and loses only its
                // trailing spaces. Example in Spanish: "  Befund:" becomes "  Diagnóstico:".
                zeilen[i] = einzug + MeldungZeile(leer) + (mitCr ? "\r" : "");
            }
            // The number of lines never changes; each translated line takes the place of its
            // German one. Lines that no entry or pattern knows stay German, so the result can be
            // mixed: "Zugriff verweigert.\nCode 5" becomes "Access denied.\nCode 5".
            return string.Join("\n", zeilen);
        }
        // When nothing matched and there is no newline, the untouched original comes back with its
        // outer whitespace, not the trimmed copy used for the lookup.
        return string.Equals(ganz, wert, System.StringComparison.Ordinal) ? text : ganz;
    }

    /// <summary>
    /// Translates one line of a message: first as a dictionary key, then through the message
    /// patterns, with each captured value translated by a recursive call to this method. The
    /// recursion ends because every pattern has literal text besides its groups, so each captured
    /// value is shorter than the line it came from. Example in English: "Seit 2 Stunden unverändert
    /// - Verbindung getrennt. Zum Weiterfahren neu verbinden." captures "2 Stunden". The "(\d+)
    /// Stunden" pattern turns that into "2 hours", which gives "No change for 2 hours -
    /// disconnected. Reconnect to keep driving."
    /// </summary>
    static string MeldungZeile(string satz)
    {
        // The dictionary is checked before the patterns, so a fixed sentence that is a key is
        // never taken apart by a pattern. A key whose translation is spelled like the German
        // compares equal here and goes on to the patterns, for example "Status" in English or
        // "OMSI" in every language. None of the patterns matches such a text, so the same string
        // comes back at the end, which is the correct display text anyway.
        string woerterbuch = T(satz);
        // A key whose translation differs from it ends the search here, and T has already recorded
        // the shown text in _rueck. For a captured value this is the path that turns "Seit einer
        // Minute unverändert - Verbindung getrennt. Zum Weiterfahren neu verbinden." into "No
        // change for a minute - disconnected. Reconnect to keep driving." in English, because
        // "einer Minute" is a key.
        if (!string.Equals(woerterbuch, satz, System.StringComparison.Ordinal)) return woerterbuch;
        // Meldung reaches this only after checking that a non-German column is active. The column
        // is read once, so every pattern in the loop is checked against the same language.
        int spalte = Spalte;
        // Only the message patterns are consulted here; the dispatcher sentences in _muster are
        // handled by Satz alone. A dispatcher sentence passed to Meldung therefore stays German,
        // and a message passed to Satz stays German too. The first pattern that matches and has
        // text for the column wins, so a more specific pattern must come before a more general one
        // that could match the same line. The two memory patterns differ only by ", das groesste
        // freie" against "; das groesste zusammenhaengende freie". The two failed-creation
        // patterns differ only by "die KI-Fassung" against "der Ersatzbus".
        foreach (var paar in _meldungsMuster)
        {
            // Patterns are case-sensitive and anchored with ^ and $, so the whole trimmed line
            // must match, not just a part of it. (-?\d+) accepts a leading minus, so a negative
            // number such as -1 fills its placeholder exactly as sent. (\d+) without the minus
            // does not match a negative value, and the line then falls through to later patterns
            // or stays German.
            var m = paar.Key.Match(satz);
            // A pattern without text for the active column is skipped rather than ending the
            // search, so a later pattern may still match the same line.
            if (!m.Success || paar.Value.Length <= spalte || paar.Value[spalte].Length == 0) continue;
            // Example in Portuguese: for "Port 5000 ist schon belegt - läuft JalbeRo zweimal?",
            // group 1 is "5000". That value is neither a key nor matched by any pattern, so
            // MeldungZeile returns it unchanged, and the line becomes "A porta 5000 já está
            // ocupada - o JalbeRo está rodando duas vezes?"
            var vorlage = paar.Value[spalte];
            // Each group goes through MeldungZeile rather than T alone, so a captured value can
            // itself be a complete message. "Keine Verbindung zu OMSI: Zugriff verweigert."
            // becomes "Could not connect to OMSI: Access denied." in English. "Server nicht
            // erreichbar: Lesen fehlgeschlagen: x" nests two patterns and becomes "Server not
            // reachable: Reading failed: x". The inner text cannot match "Lesen fehlgeschlagen"
            // first, because that pattern is anchored with ^.
            for (int i = 1; i < m.Groups.Count; i++)
                vorlage = vorlage.Replace("{" + i + "}", MeldungZeile(m.Groups[i].Value.Trim()));
            // Every template in the message table uses only placeholder numbers up to its
            // pattern's group count. Each placeholder is therefore filled by the loop, and none
            // stays as literal text. The memory messages fill {1} to {3}, and the failed-creation
            // messages fill {1} to {5}.
            return vorlage;
        }
        // Reached only when neither the dictionary nor any message pattern knows the line. For a
        // captured value this means it is inserted into the surrounding translation unchanged.
        return satz;   // kein Muster: wie angekommen, lieber deutsch als geraten
    }
}
