/*
 * Turns German UI texts into the user's language. The language is chosen once from the Windows UI
 * culture and narrowed to five codes. German text is the lookup key: Paare gives the English for
 * each key, and Weitere gives Spanish, Portuguese and French for keys that are also in Paare. Both
 * tables are merged into one dictionary the first time T is called with a language other than
 * German. Each row holds four translations in the order of Sprachen after German, and Index
 * selects the column. Keys or columns with no translation are collected in Fehlend; the caller
 * then gets English, or else the German text itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace OverlaySetup
{
    // Die Texte des Setups in fünf Sprachen; andere Windows-Sprachen bekommen Englisch.
    public static class Sprache
    {
        // Reihenfolge fest: der Index bestimmt die Spalte in den Tabellen unten.
        public static readonly string[] Sprachen = { "de", "en", "es", "pt", "fr" };

        // Windows-Kultur auf eine der fünf: der Rest ist Englisch.
        public static string Norm(string s)
        {
            // The match is exact and case-sensitive against the five codes; anything else,
            // including null, becomes "en". Example: "fr" stays "fr", and "it" becomes "en".
            return Array.IndexOf(Sprachen, s) >= 0 ? s : "en";
        }

        /// <summary>
        /// Set once when the class is first used. The field is public and writable, and T reads it
        /// on every call. A later value must still be one of Sprachen, because T indexes the table
        /// row with Index - 1.
        /// </summary>
        public static string Code = Norm(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);

        /// <summary>
        /// True for every code except "de", so Spanish, Portuguese and French count as well. Paket
        /// uses this to choose English name lists before falling back to German.
        /// </summary>
        public static bool Englisch { get { return Code != "de"; } }

        /// <summary>
        /// Position in Sprachen: de 0, en 1, es 2, pt 3, fr 4. German has no column in the table
        /// rows, which is why T subtracts one.
        /// </summary>
        public static int Index { get { return Array.IndexOf(Sprachen, Code); } }

        // Deutsch -> Englisch, paarweise.
        private static readonly string[] Paare = {
            "{0} wird vorbereitet …", "Preparing {0} …",
            "Alte Installation „Glossy Stream Overlay“ wird abgeräumt …", "Removing the old “Glossy Stream Overlay” installation …",
            "Kopiere {0}", "Copying {0}",
            "Verknüpfungen und Apps-Eintrag …", "Shortcuts and Apps entry …",
            "Fertig", "Done",
            "Stream-Overlays für OBS: Szenen, Ingame, Chat, Alerts, Hype", "Stream overlays for OBS: scenes, in-game, chat, alerts, hype",
            "GlowCast aktualisieren oder entfernen", "Update or uninstall GlowCast",
            "Handbuch zu GlowCast (PDF)", "GlowCast manual (PDF)",
            "Schließen", "Close",
            "Setup · Version {0} · ohne Adminrechte", "Setup · Version {0} · no admin rights needed",
            "Design", "Design",
            "In Basic enthalten", "Included in Basic",
            "Vorheriges Design", "Previous design",
            "Nächstes Design", "Next design",
            "Dein Stream in Dutzenden Designs", "Your stream in dozens of designs",
            "Szenen mit Countdown, Ingame-Rahmen, Live-Chat, Alerts und Hype-Meter als Browser-Quellen für OBS. Ein Klick wechselt das Design aller Overlays.", "Scenes with countdown, in-game frame, live chat, alerts and hype meter as browser sources for OBS. One click restyles every overlay.",
            "Desktop-Verknüpfung", "Desktop shortcut",
            "Nach der Installation starten", "Launch after installing",
            "Installieren", "Install",
            "„Glossy Stream Overlay“ (ElraVel) ist noch installiert. Es wird ersetzt und sauber entfernt, deine Einstellungen übernimmt GlowCast.", "“Glossy Stream Overlay” (ElraVel) is still installed. It will be replaced and cleanly removed; GlowCast takes over your settings.",
            "Ohne Adminrechte, nur für dich. Kein Autostart: Starte GlowCast vor dem Stream über die Verknüpfung.", "No admin rights, just for you. No autostart: launch GlowCast from the shortcut before you stream.",
            "Wird aktualisiert …", "Updating …",
            "Wird installiert …", "Installing …",
            "Deine Einstellungen bleiben erhalten. OBS-Quellen sind ein paar Sekunden offline und verbinden sich danach von selbst neu.", "Your settings are kept. OBS sources go offline for a few seconds and then reconnect on their own.",
            "Aktualisiert", "Updated",
            "Fertig installiert", "Installed",
            "Deine Einstellungen sind erhalten. Lief GlowCast vorher, läuft es jetzt wieder im Infobereich; OBS verbindet sich von selbst neu.", "Your settings are kept. If GlowCast was running, it's back in the system tray; OBS reconnects on its own.",
            "So kommt das Overlay in OBS:", "Adding an overlay to OBS:",
            "GlowCast öffnet sich gerade.", "GlowCast is opening now.",
            "GlowCast öffnen (Knopf unten oder Startmenü).", "Open GlowCast (button below or Start menu).",
            "Es muss laufen, solange du streamst.", "Keep it running while you stream.",
            "Bei einem Overlay auf „Kopieren“ klicken.", "Click “Copy” next to an overlay.",
            "Die Adresse, z. B. http://localhost:7373/start.html", "The URL, e.g. http://localhost:7373/start.html",
            "In OBS: Quellen → + → Browser.", "In OBS: Sources → + → Browser.",
            "Adresse bei „URL“ einfügen, 1920 × 1080, OK.", "Paste it into “URL”, 1920 × 1080, OK.",
            "GlowCast öffnen", "Open GlowCast",
            "✓ Installiert", "✓ Installed",
            "Version {0} (aktuell)", "Version {0} (up to date)",
            "Version {0} → neu: {1}", "Version {0} → new: {1}",
            "Aktualisieren", "Update",
            "Öffnen", "Open",
            "Entfernen …", "Uninstall …",
            "Entfernen", "Uninstall",
            "Abbrechen", "Cancel",
            "Aktualisieren behält deine Einstellungen. Läuft GlowCast, wird es kurz beendet und danach wieder gestartet: OBS-Quellen sind dabei ein paar Sekunden offline.", "Updating keeps your settings. If GlowCast is running, it closes briefly and restarts: OBS sources go offline for a few seconds.",
            "GlowCast ließ sich nicht öffnen: {0}", "Couldn't open GlowCast: {0}",
            "Das hat nicht geklappt: {0}", "That didn't work: {0}",
            "Auch Einstellungen löschen", "Also delete settings",
            "Name, Design, Plattformen, Sitzung und Lizenzschlüssel. Aus lassen, wenn du später neu installieren willst.", "Name, design, platforms, session and license key. Leave off if you plan to reinstall later.",
            "GlowCast entfernen?", "Uninstall GlowCast?",
            "GlowCast wird beendet und vom PC gelöscht, samt Verknüpfungen. Browser-Quellen in OBS zeigen danach nichts mehr an.", "GlowCast will be closed and removed from this PC, including shortcuts. Browser sources in OBS will show nothing afterwards.",
            "Wird entfernt …", "Uninstalling …",
            "Entfernt, samt Einstellungen.", "Uninstalled, including settings.",
            "Entfernt. Deine Einstellungen sind noch da und werden bei einer neuen Installation wieder genutzt.", "Uninstalled. Your settings are still there and will be used again if you reinstall.",
            "{0} entfernen", "Uninstall {0}",
            "GlowCast entfernen", "Uninstall GlowCast",
            "GlowCast ist nicht (mehr) installiert. Der Eintrag unter „Apps“ wird aufgeräumt.", "GlowCast is no longer installed. The entry under “Apps” will be cleaned up.",
            "GlowCast wird beendet und gelöscht, samt Startmenü- und Desktop-Verknüpfung. Browser-Quellen in OBS zeigen danach nichts mehr an.", "GlowCast will be closed and removed, including its Start menu and desktop shortcuts. Browser sources in OBS will show nothing afterwards.",
            "Stattdessen aktualisieren", "Update instead",
            "GlowCast wird beendet und entfernt …", "Closing and uninstalling GlowCast …",
            "Fertig: GlowCast ist entfernt, samt Einstellungen.", "Done: GlowCast has been uninstalled, including settings.",
            "Fertig: GlowCast ist entfernt. Deine Einstellungen bleiben für später erhalten.", "Done: GlowCast has been uninstalled. Your settings are kept for later."
        };

        // Deutsch -> Spanisch, Portugiesisch, Französisch, je vier Einträge.
        private static readonly string[] Weitere = {
            "{0} wird vorbereitet …", "Preparando {0} …", "Preparando {0} …", "Préparation de {0} …",
            "Alte Installation „Glossy Stream Overlay“ wird abgeräumt …", "Retirando la instalación antigua «Glossy Stream Overlay» …", "Removendo a instalação antiga “Glossy Stream Overlay” …", "Suppression de l’ancienne installation «\u00A0Glossy Stream Overlay\u00A0» …",
            "Kopiere {0}", "Copiando {0}", "Copiando {0}", "Copie de {0}",
            "Verknüpfungen und Apps-Eintrag …", "Accesos directos y entrada en Aplicaciones …", "Atalhos e entrada em Aplicativos …", "Raccourcis et entrée dans Applications …",
            "Fertig", "Listo", "Pronto", "Terminé",
            "Stream-Overlays für OBS: Szenen, Ingame, Chat, Alerts, Hype", "Overlays de stream para OBS: escenas, in-game, chat, alertas, hype", "Overlays de stream para OBS: cenas, in-game, chat, alertas, hype", "Overlays de stream pour OBS\u00A0: scènes, en jeu, chat, alertes, hype",
            "GlowCast aktualisieren oder entfernen", "Actualizar o desinstalar GlowCast", "Atualizar ou desinstalar o GlowCast", "Mettre à jour ou désinstaller GlowCast",
            "Handbuch zu GlowCast (PDF)", "Manual de GlowCast (PDF)", "Manual do GlowCast (PDF)", "Manuel GlowCast (PDF)",
            "Schließen", "Cerrar", "Fechar", "Fermer",
            "Setup · Version {0} · ohne Adminrechte", "Instalación · versión {0} · sin permisos de administrador", "Instalação · versão {0} · sem permissão de administrador", "Installation · version {0} · sans droits administrateur",
            "Design", "Diseño", "Design", "Design",
            "In Basic enthalten", "Incluido en Basic", "Incluído no Basic", "Inclus dans Basic",
            "Vorheriges Design", "Diseño anterior", "Design anterior", "Design précédent",
            "Nächstes Design", "Siguiente diseño", "Próximo design", "Design suivant",
            "Dein Stream in Dutzenden Designs", "Tu stream en decenas de diseños", "Seu stream em dezenas de designs", "Ton stream dans des dizaines de designs",
            "Szenen mit Countdown, Ingame-Rahmen, Live-Chat, Alerts und Hype-Meter als Browser-Quellen für OBS. Ein Klick wechselt das Design aller Overlays.", "Escenas con cuenta atrás, marco in-game, chat en vivo, alertas y medidor de hype para OBS. Un clic cambia el diseño de todos los overlays.", "Cenas com contagem regressiva, moldura in-game, chat ao vivo, alertas e medidor de hype para o OBS. Um clique muda o design de todos os overlays.", "Scènes avec compte à rebours, cadre en jeu, chat en direct, alertes et jauge de hype pour OBS. Un clic change le design de tous les overlays.",
            "Desktop-Verknüpfung", "Acceso directo en el escritorio", "Atalho na área de trabalho", "Raccourci sur le bureau",
            "Nach der Installation starten", "Abrir al terminar la instalación", "Abrir depois de instalar", "Lancer après l’installation",
            "Installieren", "Instalar", "Instalar", "Installer",
            "„Glossy Stream Overlay“ (ElraVel) ist noch installiert. Es wird ersetzt und sauber entfernt, deine Einstellungen übernimmt GlowCast.", "«Glossy Stream Overlay» (ElraVel) sigue instalado. Se reemplaza y se retira limpiamente; GlowCast conserva tus ajustes.", "“Glossy Stream Overlay” (ElraVel) ainda está instalado. Ele será substituído e removido sem deixar rastros; o GlowCast assume suas configurações.", "«\u00A0Glossy Stream Overlay\u00A0» (ElraVel) est encore installé. Il sera remplacé et supprimé proprement, GlowCast reprend tes réglages.",
            "Ohne Adminrechte, nur für dich. Kein Autostart: Starte GlowCast vor dem Stream über die Verknüpfung.", "Sin permisos de administrador, solo para ti. Sin inicio automático: abre GlowCast antes del stream desde el acceso directo.", "Sem permissão de administrador, só para você. Sem início automático: abra o GlowCast pelo atalho antes do stream.", "Sans droits administrateur, rien que pour toi. Pas de démarrage automatique\u00A0: lance GlowCast avec le raccourci avant ton stream.",
            "Wird aktualisiert …", "Actualizando …", "Atualizando …", "Mise à jour …",
            "Wird installiert …", "Instalando …", "Instalando …", "Installation …",
            "Deine Einstellungen bleiben erhalten. OBS-Quellen sind ein paar Sekunden offline und verbinden sich danach von selbst neu.", "Tus ajustes se conservan. Las fuentes de OBS se desconectan unos segundos y luego vuelven a conectarse solas.", "Suas configurações continuam. As fontes do OBS ficam offline por alguns segundos e depois se reconectam sozinhas.", "Tes réglages sont conservés. Les sources OBS sont hors ligne quelques secondes, puis se reconnectent toutes seules.",
            "Aktualisiert", "Actualizado", "Atualizado", "Mis à jour",
            "Fertig installiert", "Instalación completa", "Instalação concluída", "Installation terminée",
            "Deine Einstellungen sind erhalten. Lief GlowCast vorher, läuft es jetzt wieder im Infobereich; OBS verbindet sich von selbst neu.", "Tus ajustes se conservan. Si GlowCast estaba abierto, vuelve a estar en el área de notificación; OBS se reconecta solo.", "Suas configurações continuam. Se o GlowCast estava aberto, ele volta para a área de notificação; o OBS se reconecta sozinho.", "Tes réglages sont conservés. Si GlowCast tournait, il est de retour dans la zone de notification\u00A0; OBS se reconnecte tout seul.",
            "So kommt das Overlay in OBS:", "Así llega el overlay a OBS:", "Assim o overlay entra no OBS:", "Ajouter un overlay dans OBS\u00A0:",
            "GlowCast öffnet sich gerade.", "GlowCast se está abriendo.", "O GlowCast está abrindo.", "GlowCast s’ouvre.",
            "GlowCast öffnen (Knopf unten oder Startmenü).", "Abre GlowCast (botón de abajo o menú Inicio).", "Abra o GlowCast (botão abaixo ou menu Iniciar).", "Ouvre GlowCast (bouton ci-dessous ou menu Démarrer).",
            "Es muss laufen, solange du streamst.", "Tiene que estar abierto mientras transmites.", "Ele precisa ficar aberto enquanto você transmite.", "Il doit tourner pendant que tu streames.",
            "Bei einem Overlay auf „Kopieren“ klicken.", "Haz clic en «Copiar» junto a un overlay.", "Clique em “Copiar” ao lado de um overlay.", "Clique sur «\u00A0Copier\u00A0» à côté d’un overlay.",
            "Die Adresse, z. B. http://localhost:7373/start.html", "La dirección, p. ej. http://localhost:7373/start.html", "O endereço, por exemplo http://localhost:7373/start.html", "L’adresse, par ex. http://localhost:7373/start.html",
            "In OBS: Quellen → + → Browser.", "En OBS: Fuentes → + → Navegador.", "No OBS: Fontes → + → Navegador.", "Dans OBS\u00A0: Sources → + → Navigateur.",
            "Adresse bei „URL“ einfügen, 1920 × 1080, OK.", "Pega la dirección en «URL», 1920 × 1080, Aceptar.", "Cole o endereço em “URL”, 1920 × 1080, OK.", "Colle l’adresse dans «\u00A0URL\u00A0», 1920 × 1080, OK.",
            "GlowCast öffnen", "Abrir GlowCast", "Abrir o GlowCast", "Ouvrir GlowCast",
            "✓ Installiert", "✓ Instalado", "✓ Instalado", "✓ Installé",
            "Version {0} (aktuell)", "Versión {0} (al día)", "Versão {0} (atualizada)", "Version {0} (à jour)",
            "Version {0} → neu: {1}", "Versión {0} → nueva: {1}", "Versão {0} → nova: {1}", "Version {0} → nouvelle\u00A0: {1}",
            "Aktualisieren", "Actualizar", "Atualizar", "Mettre à jour",
            "Öffnen", "Abrir", "Abrir", "Ouvrir",
            "Entfernen …", "Desinstalar …", "Desinstalar …", "Désinstaller …",
            "Entfernen", "Desinstalar", "Desinstalar", "Désinstaller",
            "Abbrechen", "Cancelar", "Cancelar", "Annuler",
            "Aktualisieren behält deine Einstellungen. Läuft GlowCast, wird es kurz beendet und danach wieder gestartet: OBS-Quellen sind dabei ein paar Sekunden offline.", "Actualizar conserva tus ajustes. Si GlowCast está abierto, se cierra un momento y vuelve a abrirse: las fuentes de OBS se desconectan unos segundos.", "Atualizar mantém suas configurações. Se o GlowCast estiver aberto, ele fecha rapidinho e abre de novo: as fontes do OBS ficam offline por alguns segundos.", "La mise à jour garde tes réglages. Si GlowCast tourne, il se ferme un instant puis redémarre\u00A0: les sources OBS sont hors ligne quelques secondes.",
            "GlowCast ließ sich nicht öffnen: {0}", "No se pudo abrir GlowCast: {0}", "Não foi possível abrir o GlowCast: {0}", "Impossible d’ouvrir GlowCast\u00A0: {0}",
            "Das hat nicht geklappt: {0}", "Algo no funcionó: {0}", "Algo deu errado: {0}", "Ça n’a pas marché\u00A0: {0}",
            "Auch Einstellungen löschen", "Borrar también los ajustes", "Apagar também as configurações", "Supprimer aussi les réglages",
            "Name, Design, Plattformen, Sitzung und Lizenzschlüssel. Aus lassen, wenn du später neu installieren willst.", "Nombre, diseño, plataformas, sesión y clave de licencia. Déjalo desactivado si quieres volver a instalar más adelante.", "Nome, design, plataformas, sessão e chave de licença. Deixe desligado se quiser reinstalar depois.", "Nom, design, plateformes, session et clé de licence. Laisse désactivé si tu comptes réinstaller plus tard.",
            "GlowCast entfernen?", "¿Desinstalar GlowCast?", "Desinstalar o GlowCast?", "Désinstaller GlowCast\u00A0?",
            "GlowCast wird beendet und vom PC gelöscht, samt Verknüpfungen. Browser-Quellen in OBS zeigen danach nichts mehr an.", "GlowCast se cierra y se borra del PC, junto con sus accesos directos. Después, las fuentes de navegador de OBS no mostrarán nada.", "O GlowCast será fechado e apagado do PC, junto com os atalhos. Depois disso, as fontes de navegador do OBS não mostram mais nada.", "GlowCast sera fermé et supprimé du PC, raccourcis compris. Les sources navigateur dans OBS n’afficheront plus rien ensuite.",
            "Wird entfernt …", "Desinstalando …", "Desinstalando …", "Désinstallation …",
            "Entfernt, samt Einstellungen.", "Desinstalado, junto con los ajustes.", "Desinstalado, junto com as configurações.", "Désinstallé, réglages compris.",
            "Entfernt. Deine Einstellungen sind noch da und werden bei einer neuen Installation wieder genutzt.", "Desinstalado. Tus ajustes siguen ahí y se usarán de nuevo si vuelves a instalar.", "Desinstalado. Suas configurações continuam aqui e serão usadas de novo se você reinstalar.", "Désinstallé. Tes réglages sont toujours là et serviront à nouveau si tu réinstalles.",
            "{0} entfernen", "Desinstalar {0}", "Desinstalar {0}", "Désinstaller {0}",
            "GlowCast entfernen", "Desinstalar GlowCast", "Desinstalar o GlowCast", "Désinstaller GlowCast",
            "GlowCast ist nicht (mehr) installiert. Der Eintrag unter „Apps“ wird aufgeräumt.", "GlowCast ya no está instalado. Se limpia la entrada en «Aplicaciones».", "O GlowCast não está mais instalado. A entrada em “Aplicativos” será limpa.", "GlowCast n’est plus installé. L’entrée dans «\u00A0Applications\u00A0» est nettoyée.",
            "GlowCast wird beendet und gelöscht, samt Startmenü- und Desktop-Verknüpfung. Browser-Quellen in OBS zeigen danach nichts mehr an.", "GlowCast se cierra y se borra, junto con sus accesos directos en el menú Inicio y el escritorio. Después, las fuentes de navegador de OBS no mostrarán nada.", "O GlowCast será fechado e apagado, junto com os atalhos do menu Iniciar e da área de trabalho. Depois disso, as fontes de navegador do OBS não mostram mais nada.", "GlowCast sera fermé et supprimé, avec ses raccourcis du menu Démarrer et du bureau. Les sources navigateur dans OBS n’afficheront plus rien ensuite.",
            "Stattdessen aktualisieren", "Actualizar en su lugar", "Atualizar em vez disso", "Mettre à jour à la place",
            "GlowCast wird beendet und entfernt …", "Cerrando y desinstalando GlowCast …", "Fechando e desinstalando o GlowCast …", "Fermeture et désinstallation de GlowCast …",
            "Fertig: GlowCast ist entfernt, samt Einstellungen.", "Listo: GlowCast está desinstalado, junto con los ajustes.", "Pronto: o GlowCast foi desinstalado, junto com as configurações.", "Terminé\u00A0: GlowCast est désinstallé, réglages compris.",
            "Fertig: GlowCast ist entfernt. Deine Einstellungen bleiben für später erhalten.", "Listo: GlowCast está desinstalado. Tus ajustes se guardan para más adelante.", "Pronto: o GlowCast foi desinstalado. Suas configurações ficam guardadas para depois.", "Terminé\u00A0: GlowCast est désinstallé. Tes réglages sont gardés pour plus tard."
        };

        /// <summary>
        /// Stays null until T runs for a language other than German. It then maps each German key
        /// to an array of four strings: English, Spanish, Portuguese, French. Columns that Weitere
        /// does not fill remain null.
        /// </summary>
        private static Dictionary<string, string[]> tabelle;

        // Stichworte, zu denen eine Übersetzung fehlt.
        public static readonly System.Collections.Generic.SortedSet<string> Fehlend =
            new System.Collections.Generic.SortedSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Returns the translation of a German text for the current Code. Lookup order: the
        /// translation in the Code column, then the English column, then the German key unchanged.
        /// The two fallbacks record the key in Fehlend.
        /// </summary>
        public static string T(string de)
        {
            // German needs no lookup, so the table is never built in that case. Null or empty
            // input is returned as it is, without being recorded as missing.
            if (Code == "de" || string.IsNullOrEmpty(de)) return de;
            // The table is built lazily, once, on first use for a non-German code. Later calls
            // reuse it even if Code changes.
            if (tabelle == null)
            {
                // Keys are compared ordinally, so typographic quotes, non-breaking spaces and the
                // ellipsis character must match exactly.
                var t = new Dictionary<string, string[]>(StringComparer.Ordinal);
                // Reads Paare in steps of two. The bound i + 1 < Length drops an unpaired last
                // element, and a repeated German key overwrites the earlier English with the later
                // one.
                for (int i = 0; i + 1 < Paare.Length; i += 2)
                    t[Paare[i]] = new[] { Paare[i + 1], null, null, null };
                // Reads Weitere in steps of four: key, Spanish, Portuguese, French. A key that
                // Paare does not contain is skipped silently, so a text can only be translated
                // into these three languages if it also has an English entry.
                for (int i = 0; i + 3 < Weitere.Length; i += 4)
                    if (t.TryGetValue(Weitere[i], out var w))
                    { w[1] = Weitere[i + 1]; w[2] = Weitere[i + 2]; w[3] = Weitere[i + 3]; }
                // Assigned only after both loops have filled the dictionary completely.
                tabelle = t;
            }

            // A hit yields the row of four translations. A miss means the German text has no entry
            // at all.
            if (tabelle.TryGetValue(de, out var z))
            {
                // Index - 1 turns the language position into a column: en 1→0, es 2→1, pt 3→2, fr
                // 4→3. Example: Code "pt" has Index 3, so z[2] is the Portuguese text.
                var gefunden = z[Index - 1];
                // Null only when Weitere has no row for this key; English always has a value from
                // Paare.
                if (gefunden != null) return gefunden;
                // Fehlend is one static set shared by all callers, hence the lock. Being a set, it
                // keeps each key only once, however often it is missing.
                lock (Fehlend) { Fehlend.Add(de); }   // Wörterbuch lückenhaft: melden!
                // Column 0 is always the English from Paare, so this never returns null for a
                // known key.
                return z[0];                          // … und Englisch statt Deutsch zeigen
            }
            // Unknown key: recorded under the same lock, like a missing column.
            lock (Fehlend) { Fehlend.Add(de); }
            // The caller gets the German input back unchanged.
            return de; // lieber ein deutsches Stichwort als gar keins
        }

        /// <summary>
        /// Overload with placeholders: the template is translated first and filled in afterwards.
        /// Example: with Code "fr", T("Kopiere {0}", name) looks up "Copie de {0}" and returns
        /// "Copie de " followed by name. A call with only a string binds to the overload without
        /// werte.
        /// </summary>
        public static string T(string de, params object[] werte)
        {
            // Numbers and dates in werte are formatted with the Windows regional culture, not the
            // language in Code. string.Format throws if the template refers to a placeholder index
            // for which werte has no value.
            return string.Format(CultureInfo.CurrentCulture, T(de), werte);
        }
    }
}
