/*
 * Holds the fixed interface text for Core in a single lookup table, keyed by dotted names grouped
 * by area, such as "window.", "names." or "lobby.". Other Core code asks CoreText for an entry by
 * key, through Get or Format, instead of writing literals. For example, CoreWindow reads
 * "window.close" and CoreTraffic formats "traffic.summary". The table is built once and exposed
 * read-only, so it never changes at runtime.
 */
using System.Collections.Generic;

namespace Welvavia.REPO.Core;

/// <summary>Shared strings shown by Core.</summary>
internal static class CoreTextCatalog
{
    /// <summary>
    /// Every value is a two-element array: index 0 is the English text and index 1 is its German
    /// counterpart. Entries with {n} placeholders are filled through CoreText.Format. For example,
    /// "traffic.summary" receives the channel name, message count and byte total from
    /// CoreTraffic.Summary. Some entries are fragments with deliberate leading or trailing spaces
    /// or punctuation, so they join cleanly with other text. CoreWindow builds "Close · F1" from
    /// "window.close" plus the toggle key, and appends "window.paused" directly after an add-on
    /// name.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string[]> Text = new Dictionary<string, string[]>
    {
        ["api.handler"] = new[] { "Provide your own add-on handler.", "Eigenen Addon-Handler angeben." },
        ["api.history"] = new[] { "Upgrade sources must come from verified Upgrade Share.", "Upgrade-Herkunft muss vom verifizierten Upgrade Share stammen." },
        ["api.missing"] = new[] { "NM Core is missing.", "NM Core fehlt." },
        ["api.offset"] = new[] { "The offset provider must be NM Host Tools.", "Offset-Anbieter muss NM Host Tools sein." },
        ["api.owner"] = new[] { "The service requires your own verified add-on.", "Dienst benötigt ein eigenes verifiziertes Addon." },
        ["api.provider"] = new[] { "The NM context provider must belong to the registered DLL.", "NM-Kontextanbieter muss aus der registrierten DLL stammen." },
        ["api.signature"] = new[] { "NM Core: A signed add-on is required. ", "NM Core: Signiertes Addon erforderlich. " },
        ["api.unsignedview"] = new[] { "The NM add-on view does not belong to the signed DLL.", "NM-Addon-Ansicht stammt nicht aus der signierten DLL." },
        ["api.view"] = new[] { "The NM view must belong to the registered DLL.", "NM-Ansicht muss aus der registrierten DLL stammen." },
        ["config.key"] = new[] { "Open/close the shared NM menu.", "Gemeinsames NM-Menü öffnen/schließen." },
        ["config.overlay"] = new[] { "Show your role, host Core report and current map in a small overlay.", "Rolle, Core-Meldung des Hosts und aktuelle Map als kleine Einblendung anzeigen." },
        ["config.scale"] = new[] { "Interface scale; adjusted to fit the screen.", "Größe der Oberfläche; wird an den Bildschirm angepasst." },
        ["config.serverlist"] = new[] { "Mark your public lobby with a turquoise [NM]. Visible to players with Core 2.6.2 or later; independent of name prefixes.", "Eigene öffentliche Lobby mit türkisfarbenem [NM] kennzeichnen. Sichtbar für Spieler mit Core ab 2.6.2; unabhängig von Namenspräfixen." },
        ["history.chance"] = new[] { "Your next sharing chance: ", "Deine nächste Teilungschance: " },
        ["history.empty"] = new[] { "No tracked upgrade types available yet.", "Noch keine erfassten Upgrade-Typen bereit." },
        ["history.help"] = new[] { "These are upgrade levels, not health points. Initial levels cannot be attributed retrospectively. Unknown change is the remaining positive or negative difference; it is not proof of cheating. Only known personal bonuses are listed separately.", "Stufen, keine Lebenspunkte: Anfangsbestand ist historisch nicht zuordenbar. Unbekannte Änderung ist die verbleibende positive oder negative Differenz; sie ist kein Cheating-Nachweis. Nur bekannte persönliche Boni werden getrennt ausgewiesen." },
        ["history.summary"] = new[] { "Initial {0} · collected {1} · shared {2} · Late Join {3} · bonus {4} · unknown change {5} · total {6}", "Anfang {0} · selbst {1} · geteilt {2} · Late Join {3} · Bonus {4} · unbekannte Änderung {5} · Gesamt {6}" },
        ["history.title"] = new[] { "UPGRADE LEVEL SOURCES", "HERKUNFT DER UPGRADE-STUFEN" },
        ["history.unavailable"] = new[] { "Unavailable: Upgrade Share needs a fully loaded player and current data from the host. Without Share on the host, no source data is available; clients receive only their own statistics.", "Nicht verfügbar: Upgrade Share benötigt einen bereit geladenen Spieler und eine aktuelle Erfassung vom Host. Ohne Share beim Host gibt es keine Herkunftsdaten; als Mitspieler wird nur die eigene Statistik übertragen." },
        ["history.unknown"] = new[] { "unknown", "nicht bekannt" },
        ["language.active"] = new[] { "Active Core language: {0}", "Aktive Core-Sprache: {0}" },
        ["language.auto"] = new[] { "Automatic", "Automatisch" },
        ["language.config"] = new[] { "Language: Automatic follows the game language, falling back to English; Deutsch or English overrides it.", "Sprache: Automatic folgt der Spielsprache, sonst Englisch; Deutsch oder English erzwingen die Auswahl." },
        ["language.help"] = new[] { "Automatic follows the game language; other or unavailable languages use English. Applies locally only. Add-ons supply their own text.", "Automatisch folgt der Spielsprache; andere oder unbekannte Sprachen verwenden Englisch. Gilt nur lokal. Add-ons bringen ihre eigenen Texte mit." },
        ["language.title"] = new[] { "LANGUAGE", "SPRACHE" },
        ["lobby.active"] = new[] { "Enable custom lobby prefixes", "Benutzerdefinierte Lobby-Präfixe aktiv" },
        ["lobby.addonconfig"] = new[] { "Only controls the lobby addition; does not disable the mod.", "Nur den Lobby-Zusatz anzeigen; schaltet den Mod nicht aus." },
        ["lobby.config"] = new[] { "Enable all NM prefixes together. When enabled, [NM] is required. Off also removes [NM].", "Alle NM-Präfixe gemeinsam aktivieren. Wenn aktiv, ist [NM] Pflicht. Aus entfernt auch [NM]." },
        ["lobby.current"] = new[] { "Current display name: ", "Aktueller Anzeigename: " },
        ["lobby.custom"] = new[] { "Custom addition", "Eigener Zusatz" },
        ["lobby.customconfig"] = new[] { "Additional custom prefix line.", "Zusätzliche eigene Präfix-Zeile." },
        ["lobby.disabled"] = new[] { "No NM prefixes. Other additions are preserved.", "Keine NM-Präfixe. Fremde Zusätze bleiben erhalten." },
        ["lobby.editconfig"] = new[] { "Freely editable addition.", "Frei bearbeitbarer Zusatz." },
        ["lobby.error"] = new[] { "Prefix integration failed: {0}", "Präfix-Anbindung fehlgeschlagen: {0}" },
        ["lobby.latejoinhelp"] = new[] { "Disable LateJoinNow's own naming feature; this checkbox only controls its prefix.", "LateJoinNows eigene Namensfunktion ausschalten; dieser Haken steuert nur den Zusatz." },
        ["lobby.required"] = new[] { "[NM] · required while prefixes are enabled", "[NM] · Pflicht bei aktiver Präfix-Funktion" },
        ["lobby.runtimeerror"] = new[] { "Lobby prefix: {0}", "Lobby-Präfix: {0}" },
        ["lobby.save"] = new[] { "Save prefix text", "Präfix-Texte speichern" },
        ["lobby.textconfig"] = new[] { "Custom addition independent of add-ons.", "Eigener Zusatz, unabhängig von Addons." },
        ["lobby.title"] = new[] { "LOBBY NAME", "LOBBY-NAME" },
        ["lobby.waiting"] = new[] { "Waiting for your own public lobby.", "Wartet auf eine eigene öffentliche Lobby." },
        ["names.always"] = new[] { "Always show names above players", "Spielernamen immer über den Köpfen anzeigen" },
        ["names.apply"] = new[] { "Apply", "Übernehmen" },
        ["names.changedtimer"] = new[] { "Nameplates: showTimer has changed.", "Namensanzeige: showTimer hat sich geändert." },
        ["names.config"] = new[] { "Keep names above other players visible outside the shop. Your view only, including as a client. Off = normal game behaviour.", "Namen über anderen Spielern auch außerhalb des Shops dauerhaft einblenden. Nur deine Ansicht, auch als Gast. Aus = normales Spielverhalten." },
        ["names.error"] = new[] { "Nameplate integration unavailable: {0}", "Namensanzeige nicht angebunden: {0}" },
        ["names.help"] = new[] { "Applies locally, including as a client. Persistent names fade out beyond this range. Disabling restores normal game behaviour; the game still handles spectating and inactive players.", "Gilt lokal, auch als Gast. Außerhalb der Reichweite blenden dauerhafte Namen aus. Aus stellt normales Spielverhalten wieder her; Zuschauen und deaktivierte Spieler behandelt weiterhin das Spiel." },
        ["names.missingupdate"] = new[] { "WorldSpaceUIPlayerName.Update is missing.", "WorldSpaceUIPlayerName.Update fehlt." },
        ["names.range"] = new[] { "Range (1–100 metres)", "Reichweite (1–100 Meter)" },
        ["names.rangeconfig"] = new[] { "Range in metres for persistent names.", "Reichweite in Metern bei dauerhaften Namen." },
        ["names.title"] = new[] { "PLAYER NAMES", "SPIELERNAMEN" },
        ["peer.error"] = new[] { "Player detection paused: {0}", "Mitspieler-Erkennung angehalten: {0}" },
        ["peer.help"] = new[] { "One report on joining, with one retry after 2 minutes if data is missing. Other players report their own versions. The check mark compares them against your verified package catalog, not a worldwide version list.", "Eine Meldung beim Beitritt, bei fehlenden Daten ein Nachversuch nach 2 Minuten. Versionsangaben anderer Spieler sind Selbstauskünfte. Der Haken vergleicht mit deinem geprüften Paketkatalog, nicht mit einer weltweiten Versionsliste." },
        ["peer.nocore"] = new[] { "No Core report. Core may be missing or too old for this detection.", "Keine Core-Meldung. Core kann fehlen oder zu alt für diese Erkennung sein." },
        ["peer.noroom"] = new[] { "Not in a multiplayer room yet.", "Noch in keinem Mehrspielerraum." },
        ["peer.notinstalled"] = new[] { "not installed", "nicht installiert" },
        ["peer.title"] = new[] { "PLAYERS · CORE & ADD-ONS", "MITSPIELER · CORE & ADD-ONS" },
        ["peer.unconfirmed"] = new[] { "not confirmed", "nicht bestätigt" },
        ["peer.versions"] = new[] { " · installed locally: {0} · server catalog: {1}", " · bei dir: {0} · Serverkatalog: {1}" },
        ["peer.you"] = new[] { " · You", " · Du" },
        ["role.client"] = new[] { "Client", "Mitspieler" },
        ["role.connecting"] = new[] { "Connecting", "Verbindung wird aufgebaut" },
        ["role.hostcore"] = new[] { "Host with NM Core {0}", "Host mit NM Core {0}" },
        ["role.menu"] = new[] { "Menu", "Menü" },
        ["role.nomap"] = new[] { "No map loaded", "Keine Map geladen" },
        ["role.single"] = new[] { "Single player", "Einzelspieler" },
        ["role.unconfirmed"] = new[] { "Host Core not confirmed", "Host-Core nicht bestätigt" },
        ["runtime.compatibility"] = new[] { "Game/mod interface is incompatible", "Spiel-/Mod-Schnittstelle nicht kompatibel" },
        ["runtime.failure"] = new[] { "Processing failed", "Verarbeitung fehlgeschlagen" },
        ["runtime.paused"] = new[] { "{0}. Feature paused until restart. {1}", "{0}. Funktion pausiert bis zum Neustart. {1}" },
        ["session.toggle"] = new[] { "Show role and map in game", "Rolle und Map im Spiel anzeigen" },
        ["traffic.summary"] = new[] { "{0}: {1} messages, {2} recorded payload bytes (excluding protocol overhead; 0 = not recorded)", "{0}: {1} Nachrichten, {2} erfasste Nutzdaten-Bytes (ohne Protokoll; 0 = nicht erfasst)" },
        ["window.addonfault"] = new[] { "This add-on reported a display error.", "Die Anzeige dieses Add-ons hat einen Fehler gemeldet." },
        ["window.addons"] = new[] { "YOUR ADD-ONS", "DEINE ADD-ONS" },
        ["window.close"] = new[] { "Close · ", "Schließen · " },
        ["window.empty"] = new[] { "Core is ready. No verified NM add-ons loaded yet.", "Core bereit. Noch keine verifizierten NM-Add-ons geladen." },
        ["window.fault"] = new[] { "This tab reported an error. Other add-ons remain accessible. See the BepInEx log for details.", "Dieser Tab hat einen Fehler gemeldet. Andere Add-ons bleiben erreichbar. Details im BepInEx-Log." },
        ["window.footer"] = new[] { " / Esc to close", " / Esc schließen" },
        ["window.intro"] = new[] { "Core provides the shared menu. Each add-on provides its own features.", "Der Core stellt das gemeinsame Menü bereit. Jedes Add-on bringt seine eigenen Funktionen mit." },
        ["window.open"] = new[] { "Open", "Öffnen" },
        ["window.paused"] = new[] { ": display paused", ": Anzeige angehalten" },
        ["window.peers"] = new[] { "Players", "Mitspieler" },
        ["window.rejected"] = new[] { "Registration rejected: ", "Anbindung abgelehnt: " },
        ["window.retry"] = new[] { "Retry display", "Anzeige erneut versuchen" },
        ["window.verified"] = new[] { "  ·  NM verified", "  ·  NM verifiziert" },
        ["window.view"] = new[] { "View · ", "Ansehen · " },
    };
}
