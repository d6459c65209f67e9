/*
 * Builds the settings cards for the community features: platform tug-of-war, missions, clip
 * moments, stream recap and hall of fame. Each card method fills a StackPanel with controls that
 * write into the settings only through st.Aendern lambdas, and reads st.Aktuell just for their
 * starting values. Live state is shown by callbacks added to laufendeAnzeigen, which rewrite a
 * status line and toggle buttons whenever they are invoked. Overlay position and list choices are
 * plain locals captured by closures and are not saved. AdressZeile gets a function rather than a
 * string, so the overlay address it shows follows those locals as they change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace ElraVel
{
    public partial class StudioFenster : Window
    {
        // ---------------------------------------------------------------- Aufbau

        private System.Windows.UIElement KarteTauziehen()
        {
            // o is read once for initial control values; later edits go to the fresh settings
            // object e inside st.Aendern, so the controls keep showing the values they were built
            // with.
            var o = st.Aktuell.tauziehen;
            var panel = new StackPanel();
            panel.Children.Add(Leise(T("Deine Communitys auf den verschiedenen Plattformen ziehen gegeneinander: Jede Unterstützung zählt für die Plattform, von der sie kommt, auf Wunsch auch jede Chatnachricht. Spenden über Streamlabs, StreamElements und Ko-fi gehören zu keiner Plattform und zählen hier nicht."), 12));
            panel.Children.Add(new Border { Height = 8 });
            var teams = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
            // x copies the loop variable so each toggle's closure keeps its own team. Removing
            // before the conditional Add means that switching a team on again does not add a
            // second entry, and switching it off drops it.
            foreach (string t in TauziehenEinst.Teams) { string x = t; var schalter = Schalter(Tauziehen.PlattformName(t), o.plattformen.Contains(t), an => st.Aendern(e => { e.tauziehen.plattformen.Remove(x); if (an) e.tauziehen.plattformen.Add(x); })); schalter.Width = 160; schalter.Margin = new Thickness(0, 0, 10, 8); teams.Children.Add(schalter); }
            // The toggles themselves do not enforce the minimum of two teams; the start handler
            // below shows any ArgumentException from Tauziehen.Starten in yellow.
            panel.Children.Add(Feld(T("Teams (mindestens zwei)"), teams));
            panel.Children.Add(Zeile3(
                Feld(T("Dauer (Minuten, 0 = bis Beenden)"), NeuesZahlfeld(o.dauerMin, 0, 240, 5, v => st.Aendern(e => e.tauziehen.dauerMin = v))),
                Feld(T("Punkte je Chatnachricht (0 = aus)"), ZahlEingabe(o.chatPunkte, 0, 100, v => st.Aendern(e => e.tauziehen.chatPunkte = v))),
                Feld(T("je Person höchstens alle (Sekunden)"), NeuesZahlfeld(o.chatSek, 1, 600, 5, v => st.Aendern(e => e.tauziehen.chatSek = v)))));
            panel.Children.Add(Feld(T("Titel (leer = „Plattform-Tauziehen“)"), Eingabe(o.titel, 60, v => st.Aendern(e => e.tauziehen.titel = v))));
            TextBlock status = StatusZeile();
            panel.Children.Add(status);
            var start = new Button { Content = T("Starten"), Style = (Style)Resources["Primaer"] };
            var ende = new Button { Content = T("Beenden") };
            // Only ArgumentException is caught here, and its message is shown in yellow; on
            // success the text returned by Starten is shown in green.
            start.Click += (s, e) => { try { Zeile(status, Gruen, Tauziehen.Starten()); } catch (ArgumentException ex) { Zeile(status, Gelb, ex.Message); } };
            ende.Click += (s, e) => Zeile(status, Gruen, Tauziehen.Beenden());
            panel.Children.Add(Knoepfe(start, ende));
            // Each call syncs Starten and Beenden with Tauziehen.Laeuft. The status is only
            // rewritten while the game runs, so after ending, the message returned by Beenden
            // stays visible.
            laufendeAnzeigen.Add(() => {
                bool an = Tauziehen.Laeuft;
                start.IsEnabled = !an; ende.IsEnabled = an;
                var kultur = Sprache.Kultur;
                // Scores use "0.#" in the current UI culture, so 12.5 points show as "12,5" under
                // a German culture and 3 shows as "3".
                if (an) Zeile(status, Gruen, T("läuft") + " · " + string.Join("  ·  ", Tauziehen.Punkte.Select(x => Tauziehen.PlattformName(x.Key) + " " + x.Value.ToString("0.#", kultur))));
            });
            // pos is local and resets to "om" every time the card is built.
            string pos = "om";
            panel.Children.Add(Feld(T("Position"), Chips(new[] { "om", "um" }, new[] { T("oben Mitte"), T("unten Mitte") }, pos, v => pos = v, true)));
            // The default "om" needs no query, while "um" yields tauziehen.html?pos=um.
            panel.Children.Add(AdressZeile(() => Basis() + "tauziehen.html" + (pos == "om" ? "" : "?pos=um")));
            return Karte(T("Plattform-Tauziehen"), T("Twitch gegen YouTube gegen Kick gegen TikTok"), panel, false);
        }

        /// <summary>
        /// Lets the user edit up to five missions and shows their live progress. The mission list
        /// is redrawn from st.Aktuell by the self-calling aufbauen lambda after every change that
        /// alters its shape.
        /// </summary>
        private System.Windows.UIElement KarteQuests()
        {
            var panel = new StackPanel();
            panel.Children.Add(Leise(T("Bis zu fünf Missionen für deine Community, je für den Stream, den Tag oder die Woche. Mit „Kette“ öffnet sich eine Mission erst, wenn die vorige geschafft ist. Gezählt wird wie bei den Ziel-Balken; Test-Alerts zählen nicht."), 12));
            panel.Children.Add(new Border { Height = 8 });
            panel.Children.Add(Schalter(T("Missionen einschalten"), st.Aktuell.quests.aktiv, v => st.Aendern(e => e.quests.aktiv = v)));

            var liste = new StackPanel();
            panel.Children.Add(liste);
            // Assigning null first lets the lambda refer to itself, which C# definite assignment
            // would otherwise reject.
            Action aufbauen = null;
            aufbauen = () =>
            {
                // Every box is rebuilt from the current settings, so each closure's index matches
                // the mission's position in the list.
                liste.Children.Clear();
                var missionen = st.Aktuell.quests.liste;
                for (int i = 0; i < missionen.Count; i++)
                {
                    // nr copies i so each handler keeps its own index instead of the loop's final
                    // value.
                    int nr = i;
                    var m = missionen[i];
                    var kasten = new Border { BorderBrush = new SolidColorBrush(Color.FromArgb(48, 255, 255, 255)), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(0, 10, 0, 4), Margin = new Thickness(0, 6, 0, 0) };
                    var zeilen = new StackPanel();
                    zeilen.Children.Add(Ueberschrift(T("Mission {0}", nr + 1), 4));
                    // Changing the type forces a rebuild because the type decides whether the
                    // currency field and the +1/−1 buttons appear.
                    zeilen.Children.Add(Feld(T("Art"), Chips(QuestEinst.Arten, QuestArtNamen.Select(T).ToArray(), m.art, v => { st.Aendern(e => e.quests.liste[nr].art = v); aufbauen(); }, true)));
                    zeilen.Children.Add(Zeile3(
                        Feld(T("Ziel"), ZahlEingabe(m.ziel, 1, 1000000000, v => st.Aendern(e => e.quests.liste[nr].ziel = v))),
                        Feld(T("Zeitraum"), Chips(QuestEinst.Zeitraeume, new[] { T("Stream"), T("Tag"), T("Woche") }, m.zeitraum, v => st.Aendern(e => e.quests.liste[nr].zeitraum = v), true)),
                        Feld(T("Titel (leer = automatisch)"), Eingabe(m.titel, 60, v => st.Aendern(e => e.quests.liste[nr].titel = v)))));
                    // The input is normalised by Ereignis.Waehrung, and when that returns null,
                    // "EUR" is stored.
                    if (m.art == "spenden") zeilen.Children.Add(Feld(T("Währung"), Eingabe(m.waehrung, 3, v => st.Aendern(e => e.quests.liste[nr].waehrung = Ereignis.Waehrung(v) ?? "EUR"))));
                    var reihe = new WrapPanel();
                    // The chain switch appears only from the second mission on, since the first
                    // has no predecessor.
                    if (i > 0) { var kette = Schalter(T("Kette: erst nach der vorigen"), m.kette, v => st.Aendern(e => e.quests.liste[nr].kette = v)); kette.Margin = new Thickness(0, 6, 18, 8); reihe.Children.Add(kette); }
                    if (m.art == "eigene")
                    {
                        var mehr = new Button { Content = "+1", Margin = new Thickness(0, 0, 8, 8) };
                        var weniger = new Button { Content = "−1", Margin = new Thickness(0, 0, 18, 8) };
                        // Quests.Eigene takes the 1-based mission number, so the box at index 0
                        // sends 1.
                        mehr.Click += (s, e) => Quests.Eigene(nr + 1, 1);
                        weniger.Click += (s, e) => Quests.Eigene(nr + 1, -1);
                        reihe.Children.Add(mehr); reihe.Children.Add(weniger);
                    }
                    var entf = new Button { Content = T("Entfernen"), Margin = new Thickness(0, 0, 0, 8) };
                    // RemoveAt shifts later missions down by one. The immediate rebuild renumbers
                    // the headings and rebinds every closure; without it, the boxes below would
                    // still edit their old indices.
                    entf.Click += (s, e) => { st.Aendern(en => en.quests.liste.RemoveAt(nr)); aufbauen(); };
                    reihe.Children.Add(entf);
                    zeilen.Children.Add(reihe);
                    kasten.Child = zeilen;
                    liste.Children.Add(kasten);
                }
            };
            aufbauen();
            var dazu = new Button { Content = T("Mission hinzufügen"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 8) };
            // The click guard caps the list at five even if the button is still enabled between
            // refreshes; the refresh callback disables it at the same limit.
            dazu.Click += (s, e) => { if (st.Aktuell.quests.liste.Count >= 5) return; st.Aendern(en => en.quests.liste.Add(new Quest())); aufbauen(); };
            panel.Children.Add(dazu);

            TextBlock status = StatusZeile();
            panel.Children.Add(status);
            string zuletzt = null;
            laufendeAnzeigen.Add(() => {
                dazu.IsEnabled = st.Aktuell.quests.liste.Count < 5;
                // Runtime state comes from Quests.Objekt() as a list of dictionaries. Entries of
                // any other type are skipped by OfType, and the bool casts below expect "erledigt"
                // and "gesperrt" to be booleans.
                var liste2 = ((System.Collections.IEnumerable)Quests.Objekt()["liste"]).OfType<Dictionary<string, object>>().ToList();
                var kultur = Sprache.Kultur;
                string meldung = st.Aktuell.quests.aktiv ? string.Join("  ·  ", liste2.Select(m =>
                {
                    string wert;
                    if ((bool)m["erledigt"]) wert = T("geschafft");
                    else if ((bool)m["gesperrt"]) wert = T("gesperrt");
                    else wert = (Json.Zahl(m["stand"]) ?? 0d).ToString("0.##", kultur) + " / " + (Json.Zahl(m["ziel"]) ?? 0d).ToString("0.##", kultur);
                    return m["titel"] + ": " + wert;
                })) : T("aus");
                // The status is only rewritten when the text actually changes.
                if (meldung == zuletzt) return;
                zuletzt = meldung;
                Zeile(status, st.Aktuell.quests.aktiv ? Gruen : Grau, meldung);
            });
            // "or" is the default corner and adds no query; any other corner is appended as ?pos=.
            string pos = "or";
            panel.Children.Add(Feld(T("Position"), Chips(Ecken4, Ecken4Namen.Select(T).ToArray(), pos, v => pos = v, true)));
            panel.Children.Add(AdressZeile(() => Basis() + "quest.html" + (pos == "or" ? "" : "?pos=" + pos)));
            return Karte(T("Missionen"), T("Community-Aufgaben statt fester Balken"), panel, false);
        }

        /// <summary>
        /// Configures the clip radar: chat trigger, stream marker and replay buffer. The list of
        /// remembered moments is handed to a MomentLeiste object that owns the buttons, the list
        /// panel and the refresh.
        /// </summary>
        private System.Windows.UIElement KarteMomente()
        {
            var o = st.Aktuell.momente;
            var panel = new StackPanel();
            panel.Children.Add(Leise(T("Halte besondere Momente fest, während sie passieren: per Knopf, im Dock, auf dem Stream Deck oder wenn mehrere Zuschauer „!clip“ schreiben. GlowCast setzt dann einen Twitch-Stream-Marker und speichert den OBS-Replay-Puffer. Nach dem Stream kopierst du die Zeitmarken, z. B. für YouTube-Kapitel oder den Schnitt."), 12));
            panel.Children.Add(new Border { Height = 8 });
            var reihe = new WrapPanel();
            // Gives the three toggles a uniform width and margin so they line up in the wrap
            // panel.
            Func<string, bool, Action<bool>, CheckBox> schalter = (t, w, a) => { var s = Schalter(t, w, a); s.Width = 300; s.Margin = new Thickness(0, 0, 12, 8); return s; };
            reihe.Children.Add(schalter(T("„!clip“ im Chat"), o.chat, v => st.Aendern(e => e.momente.chat = v)));
            reihe.Children.Add(schalter(T("Twitch-Stream-Marker setzen"), o.marker, v => st.Aendern(e => e.momente.marker = v)));
            reihe.Children.Add(schalter(T("OBS-Replay-Puffer speichern"), o.replay, v => st.Aendern(e => e.momente.replay = v)));
            panel.Children.Add(reihe);
            panel.Children.Add(Zeile3(
                Feld(T("„!clip“ von so vielen Personen"), NeuesZahlfeld(o.chatAnzahl, 1, 50, 1, v => st.Aendern(e => e.momente.chatAnzahl = v))),
                Feld(T("innerhalb von (Sekunden)"), NeuesZahlfeld(o.chatSek, 5, 600, 5, v => st.Aendern(e => e.momente.chatSek = v))),
                Feld(T("danach Pause (Sekunden)"), NeuesZahlfeld(o.sperreSek, 0, 3600, 15, v => st.Aendern(e => e.momente.sperreSek = v)))));
            var twitchKonto = TwitchKonto.Konto;
            // The missing-permission hint appears only when the Twitch account is available,
            // signed in, and its granted scopes lack channel:manage:broadcast. The check runs
            // once, when the card is built.
            if (TwitchKonto.Verfuegbar && twitchKonto.Angemeldet && !twitchKonto.ErteilteScopes.Contains("channel:manage:broadcast"))
                panel.Children.Add(Hinweis(T("Für Stream-Marker fehlt ein Recht: im Reiter „Plattformen“ von Twitch ab- und wieder anmelden.")));
            panel.Children.Add(Leise(T("Replay-Puffer: in OBS unter Einstellungen → Ausgabe → Wiederholungspuffer aktivieren und starten. Ein Mod allein löst „!clip“ sofort aus."), 11.5));
            TextBlock status = StatusZeile(); status.Margin = new Thickness(0, 10, 0, 4);
            panel.Children.Add(status);
            var jetzt = new Button { Content = T("Moment merken"), Style = (Style)Resources["Primaer"] };
            var kopieren = new Button { Content = T("Zeitmarken kopieren") };
            StackPanel liste = new StackPanel();
            // MomentLeiste keeps references to the status line, the button and the list panel, so
            // its handlers and refresh can update them directly; bekannt starts at -1.
            var leiste = new MomentLeiste { status = status, jetzt = jetzt, liste = liste, bekannt = -1 };
            // Momente.Merken reports what was recorded; a failure is shown as a short yellow
            // message.
            jetzt.Click += leiste.JetztMerken;
            kopieren.Click += leiste.Kopieren;
            panel.Children.Add(Knoepfe(jetzt, kopieren));
            panel.Children.Add(liste);
            // The shared refresh list calls leiste.Aktualisieren like the other cards' callbacks.
            laufendeAnzeigen.Add(leiste.Aktualisieren);
            return Karte(T("Clip-Radar"), T("Momente merken, Marker und Replay"), panel, false);
        }

        /// <summary>
        /// Shows how many moments the current stream has and whether a previous stream is stored,
        /// and offers separate overlay addresses for the end scene and the start scene.
        /// </summary>
        private System.Windows.UIElement KarteStory()
        {
            var panel = new StackPanel();
            panel.Children.Add(Leise(T("Dein Stream als Geschichte: In der Ende-Szene zeigt ein Band die Zahlen und die wichtigsten Momente dieses Streams (Raids, größte Unterstützungen, Level, Missionen, gemerkte Momente). In der Startszene erinnert es an „Letztes Mal“. Gesichert wird, wenn eine neue Sitzung beginnt."), 12));
            TextBlock status = StatusZeile(); status.Margin = new Thickness(0, 10, 0, 6);
            panel.Children.Add(status);
            string zuletzt = null;
            laufendeAnzeigen.Add(() => {
                // The count comes from the path "aktuell.momente" in StreamStory.Objekt(); if that
                // path is null, the count is 0. A non-null "letztes" counts as saved.
                var o = StreamStory.Objekt();
                var momente = (System.Collections.IEnumerable)Json.Hole(o, "aktuell.momente");
                string meldung = T("Dieser Stream: {0} Momente", momente != null ? momente.Cast<object>().Count() : 0)
                    + (o["letztes"] != null ? "  ·  " + T("„Letztes Mal“ ist gesichert") : "  ·  " + T("noch kein „Letztes Mal“"));
                if (meldung == zuletzt) return;
                zuletzt = meldung;
                Zeile(status, Gruen, meldung);
            });
            string pos = "unten";
            panel.Children.Add(Feld(T("Position"), Chips(new[] { "unten", "oben" }, new[] { T("unten"), T("oben") }, pos, v => pos = v, true)));
            panel.Children.Add(Ueberschrift(T("Ende-Szene: dieser Stream"), 4));
            // Both addresses share pos. Because modus already opens the query, "oben" is appended
            // with & instead of ?.
            panel.Children.Add(AdressZeile(() => Basis() + "story.html?modus=ende" + (pos == "oben" ? "&pos=oben" : "")));
            panel.Children.Add(Ueberschrift(T("Startszene: Letztes Mal"), 4));
            panel.Children.Add(AdressZeile(() => Basis() + "story.html?modus=start" + (pos == "oben" ? "&pos=oben" : "")));
            return Karte(T("Stream-Rückblick"), T("Ende-Szene und „Letztes Mal“"), panel, false);
        }

        /// <summary>
        /// Manages the viewer hall of fame: the on/off switch, the milestone list, deleting one
        /// person or all data, and the overlay address with sort order, entry count and corner.
        /// </summary>
        private System.Windows.UIElement KarteLegacy()
        {
            var o = st.Aktuell.legacy;
            var panel = new StackPanel();
            panel.Children.Add(Leise(T("Würdigt treue Zuschauer: Jubiläen beim 10., 25., 50. … Stream, eine Ruhmeshalle und „!treue“ für die eigenen Zahlen. Gespeichert wird nur auf deinem PC: Name, Plattform, erster und letzter Besuch, Zahl der Streams und Nachrichten. „!vergessen“ löscht die eigenen Daten sofort und für immer."), 12));
            panel.Children.Add(Hinweis(T("Datenschutz: Du verarbeitest hier Daten deiner Zuschauer. Erwähne die Funktion und „!vergessen“ in deinem Kanal-Panel oder deinen Regeln.")));
            panel.Children.Add(Schalter(T("Ruhmeshalle einschalten"), o.aktiv, v => st.Aendern(e => e.legacy.aktiv = v)));
            // Tokens are split on comma, semicolon or space and parsed with the invariant culture.
            // A token that is not an integer becomes 0 instead of being dropped, so "10, x, 25"
            // stores [10, 0, 25].
            panel.Children.Add(Feld(T("Jubiläen bei Stream Nr. (mit Komma)"), Eingabe(string.Join(", ", o.jubilaeen), 120, v => st.Aendern(e => e.legacy.jubilaeen = v.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(t => int.TryParse(t, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int n) ? n : 0).ToList()))));
            TextBlock status = StatusZeile();
            panel.Children.Add(status);
            string zuletzt = null;
            // Green means the feature is on and grey means off. The text changes only when the
            // counts do, so the status is not redrawn every time.
            laufendeAnzeigen.Add(() => { string t = T("{0} Personen gespeichert · {1} haben „!vergessen“ gewählt", Legacy.Anzahl, Legacy.Gesperrt); if (t == zuletzt) return; zuletzt = t; Zeile(status, st.Aktuell.legacy.aktiv ? Gruen : Grau, t); });
            // The name and platform for a single deletion live only in these locals and are set by
            // the inputs below; the platform starts as "twitch".
            string loeschName = ""; string loeschPl = "twitch";
            var loeschen = new Button { Content = T("Person löschen") };
            // Legacy.Loeschen returns whether a match was found, and both outcomes are shown in
            // green.
            loeschen.Click += (s, e) => Zeile(status, Gruen, Legacy.Loeschen(loeschPl, loeschName) ? T("Gelöscht: {0}", loeschName) : T("Nicht gefunden: {0}", loeschName));
            var alles = new Button { Content = T("Alle Daten löschen") };
            // Any answer other than OK aborts. After deletion the status line is not rewritten
            // here; the refresh callback shows the new counts once they change.
            alles.Click += (s, e) => { if (MessageBox.Show(this, T("Alle gespeicherten Zuschauerdaten löschen? Das lässt sich nicht rückgängig machen."), "GlowCast", MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) != MessageBoxResult.OK) return; Legacy.AllesLoeschen(); };
            panel.Children.Add(Zeile2(Feld(T("Name"), Eingabe("", 40, v => loeschName = v)), Feld(T("Plattform"), Chips(TauziehenEinst.Teams, TauziehenEinst.Teams.Select(Tauziehen.PlattformName).ToArray(), loeschPl, v => loeschPl = v, true))));
            panel.Children.Add(Knoepfe(loeschen, alles));
            // art, anzahl and pos only shape the overlay address and are not stored in the
            // settings.
            string art = "streams", pos = "ol"; int anzahl = 5;
            panel.Children.Add(Zeile3(
                Feld(T("Wonach sortiert"), Chips(Legacy.Arten, new[] { T("Streams"), T("Punkte"), T("Nachrichten") }, art, v => art = v, true)),
                Feld(T("Einträge"), NeuesZahlfeld(anzahl, 1, 10, 1, v => anzahl = v)),
                Feld(T("Position"), Chips(Ecken4, Ecken4Namen.Select(T).ToArray(), pos, v => pos = v, true))));
            // With the defaults this yields ruhmeshalle.html?art=streams&anzahl=5. pos is appended
            // only when it is not "ol".
            panel.Children.Add(AdressZeile(() => Basis() + "ruhmeshalle.html?art=" + art + "&anzahl=" + anzahl + (pos == "ol" ? "" : "&pos=" + pos)));
            return Karte(T("Ruhmeshalle"), T("Treue sichtbar machen"), panel, false);
        }
    }
}
