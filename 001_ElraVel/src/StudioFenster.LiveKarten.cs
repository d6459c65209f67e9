/*
 * Builds the studio window's cards for text-to-speech, shoutouts, ad breaks, the leaderboard, the
 * emote wall and the Stream Deck plugin, plus the step control of the setup assistant. Each card
 * reads its first values from st.Aktuell and sends every later change through st.Aendern. Cards
 * with live status add a refresh action to laufendeAnzeigen. Several overlay options (position,
 * sort order, motion and others) live only in local variables captured by the card's lambdas and
 * end up solely in the source address built by AdressZeile, so they are not stored in the
 * settings. The Stream Deck installer repacks an embedded archive with a generated config.json and
 * opens it through the shell. The assistant methods clamp the step into 0..OnbLetzter and save at
 * once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ElraVel
{
    // Karten Sprachausgabe, Shoutout, Werbepausen, Bestenliste, Emote-Wand, Stream Deck und der Einrichtungsassistent.
    public partial class StudioFenster : Window
    {
        // ------------------------------------------------- Sprachausgabe -------------------------------------------------
        UIElement KarteSprachausgabe()
        {
            // Controls take their starting values from t, but every change is written through
            // st.Aendern into the live settings, never into t directly.
            var t = st.Aktuell.tts;
            var aussen = new StackPanel();
            aussen.Children.Add(Leise(T("Liest Unterstützungen mit einer Windows-Stimme vor, direkt im Alert. Links, Emojis, lange Wiederholungen und deine gesperrten Wörter werden nie gesprochen. Der Ton kommt aus der Quelle „Alerts“ (dort „Audio über OBS steuern“ anhaken)."), 12));
            aussen.Children.Add(new Border { Height = 8 });
            aussen.Children.Add(Schalter(T("Sprachausgabe einschalten"), t.aktiv, v => st.Aendern(x => x.tts.aktiv = v)));
            var wann = new WrapPanel { Margin = new Thickness(0, 0, 0, 4) };
            // Wraps Schalter with a fixed width of 250 and a right and bottom margin, so the six
            // checkboxes line up in columns inside the WrapPanel.
            Func<string, bool, Action<bool>, CheckBox> punkt = (text, wert, setzen) =>
            {
                var k = Schalter(text, wert, setzen); k.Width = 250; k.Margin = new Thickness(0, 0, 12, 8); return k;
            };
            wann.Children.Add(punkt(T("Spenden und Super Chats"), t.spenden, v => st.Aendern(x => x.tts.spenden = v)));
            wann.Children.Add(punkt(T("Bits"), t.bits, v => st.Aendern(x => x.tts.bits = v)));
            wann.Children.Add(punkt(T("TikTok-Geschenke"), t.tiktok, v => st.Aendern(x => x.tts.tiktok = v)));
            wann.Children.Add(punkt(T("Kanalpunkte mit Eingabe"), t.kanalpunkte, v => st.Aendern(x => x.tts.kanalpunkte = v)));
            wann.Children.Add(punkt(T("Sub-Nachrichten"), t.subs, v => st.Aendern(x => x.tts.subs = v)));
            wann.Children.Add(punkt(T("Name und Betrag ansagen"), t.namenVorlesen, v => st.Aendern(x => x.tts.namenVorlesen = v)));
            aussen.Children.Add(Feld(T("Was vorgelesen wird"), wann));
            // All three thresholds accept 0 up to 1e9. A value of 0 places no lower bound on the
            // amount.
            aussen.Children.Add(Zeile3(
                Feld(T("Spenden ab Betrag"), ZahlEingabe(t.spendeAb, 0, 1e9, v => st.Aendern(x => x.tts.spendeAb = v))),
                Feld(T("Bits ab"), ZahlEingabe(t.bitsAb, 0, 1e9, v => st.Aendern(x => x.tts.bitsAb = v))),
                Feld(T("TikTok-Geschenke ab Anzahl"), ZahlEingabe(t.tiktokAb, 0, 1e9, v => st.Aendern(x => x.tts.tiktokAb = v)))));
            var stimmen = Sprachausgabe.Stimmen();
            // werte and namen are parallel arrays. Index 0 pairs the empty value with the
            // "automatic" label, and each later index pairs StimmenName of a voice with that
            // voice. Two installed voices give three chips.
            var werte = new[] { "" }.Concat(stimmen.Select(Sprachausgabe.StimmenName)).ToArray();
            var namen = new[] { T("Automatisch (passend zur Sprache)") }.Concat(stimmen).ToArray();
            // A stored voice that is not in werte, or a null one, falls back to "", so the
            // automatic chip is selected instead of no chip at all.
            string aktive = Array.IndexOf(werte, t.stimme ?? "") >= 0 ? t.stimme ?? "" : "";
            aussen.Children.Add(Feld(T("Stimme"), Chips(werte, namen, aktive, v => st.Aendern(x => x.tts.stimme = v), true)));
            if (stimmen.Count == 0) aussen.Children.Add(Hinweis(T("Keine Windows-Stimme gefunden. Unter Windows-Einstellungen → Zeit und Sprache → Sprache lässt sich eine Sprachausgabe-Stimme hinzufügen.")));
            // Volume is stored as a fraction but edited as a percentage. A stored 0.75 shows as
            // 75, and entering 40 stores 0.4. Speed runs from −5 to 5 and the character limit from
            // 20 to 300 in steps of 20.
            aussen.Children.Add(Zeile3(
                Feld(T("Tempo (−5 bis 5)"), NeuesZahlfeld(t.tempo, -5, 5, 1, v => st.Aendern(x => x.tts.tempo = v))),
                Feld(T("Lautstärke (%)"), NeuesZahlfeld((int)Math.Round(t.lautstaerke * 100), 0, 100, 10, v => st.Aendern(x => x.tts.lautstaerke = v / 100d))),
                Feld(T("Höchstens Zeichen"), NeuesZahlfeld(t.maxZeichen, 20, 300, 20, v => st.Aendern(x => x.tts.maxZeichen = v)))));
            var gesperrt = new TextBox { Text = t.gesperrt ?? "", AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 60, MaxLength = 2000 };
            // tg defers the save of the blocked-words text.
            var tg = Verzoegert(() => st.Aendern(x => x.tts.gesperrt = gesperrt.Text));
            // Each keystroke stops and restarts tg, so the text is saved once after typing pauses
            // rather than on every character.
            gesperrt.TextChanged += (sender, args) => { tg.Stop(); tg.Start(); };
            aussen.Children.Add(Feld(T("Gesperrte Wörter (mit Komma oder je Zeile; auch Wortanfänge)"), gesperrt));
            var status = StatusZeile();
            aussen.Children.Add(status);
            var probe = new Button { Content = T("Test-Spende vorlesen"), HorizontalAlignment = HorizontalAlignment.Left };
            probe.Click += (sender, args) =>
            {
                // Builds a sample donation of 5 EUR from a test person and sets the "test" key to
                // true before it is sent on the "alert" channel.
                var e = Ereignis.Alert("spende", "test", T("Testperson"), 5, null, T("Danke für den tollen Stream, weiter so!"), "EUR");
                e["test"] = true;
                Zentrale.Senden("alert", e);
            };
            aussen.Children.Add(probe);
            // Status colours: grey with "aus" while TTS is off, red with the message when
            // Sprachausgabe.Status is non-null, and green with "bereit" otherwise.
            laufendeAnzeigen.Add(() =>
            {
                bool an = st.Aktuell.tts.aktiv;
                string s = Sprachausgabe.Status;
                Zeile(status, !an ? Grau : (s != null ? Rot : Gruen), an ? (s ?? T("bereit")) : T("aus"));
            });
            return Karte(T("Sprachausgabe"), T("Spenden, Bits und Geschenke vorlesen"), aussen, false);
        }

        // ------------------------------------------------------- Shoutout ------------------------------------------------
        UIElement KarteShoutout()
        {
            var s = st.Aktuell.shoutout;
            var aussen = new StackPanel();
            aussen.Children.Add(Leise(T("Zeigt nach einem Raid eine Karte mit Profilbild, Name und zuletzt gespieltem Spiel des Raiders, damit dein Chat zurück-folgt. Moderatoren können mit „!so name“ im Twitch-Chat selbst einen Shoutout auslösen."), 12));
            aussen.Children.Add(new Border { Height = 8 });
            aussen.Children.Add(Zeile2(
                Schalter(T("Bei Raids automatisch"), s.aktiv, v => st.Aendern(x => x.shoutout.aktiv = v)),
                Schalter(T("„!so name“ für Mods und dich"), s.befehl, v => st.Aendern(x => x.shoutout.befehl = v))));
            aussen.Children.Add(Schalter(T("Zusätzlich Twitchs eigenen Shoutout senden (höchstens alle 2 Minuten)"), s.offiziell, v => st.Aendern(x => x.shoutout.offiziell = v)));
            aussen.Children.Add(Zeile2(
                Feld(T("Erst ab Raidern"), NeuesZahlfeld(s.mindestRaider, 0, 100000, 1, v => st.Aendern(x => x.shoutout.mindestRaider = v))),
                Feld(T("Anzeigedauer (Sek.)"), NeuesZahlfeld(s.dauerSek, 5, 60, 1, v => st.Aendern(x => x.shoutout.dauerSek = v)))));
            var konto = TwitchKonto.Konto;
            aussen.Children.Add(Schalter(T("Danach „Was bisher geschah“ für die Raider (Laufzeit, Spiel, Ziel, Top-Unterstützer)"), s.willkommen, v => st.Aendern(x => x.shoutout.willkommen = v)));
            if (!TwitchKonto.Verfuegbar || !konto.Angemeldet)
                aussen.Children.Add(Hinweis(T("Ohne Twitch-Login (Reiter „Plattformen“) zeigt die Karte nur den Namen, ohne Bild und Spiel.")));
            else if (s.offiziell && !konto.ErteilteScopes.Contains("moderator:manage:shoutouts"))
                aussen.Children.Add(Hinweis(T("Für Twitchs eigenen Shoutout fehlt ein Recht: im Reiter „Plattformen“ von Twitch ab- und wieder anmelden.")));

            var name = new TextBox { MaxLength = 60, MinWidth = 220 };
            var senden = new Button { Content = T("Shoutout senden"), Style = (Style)Resources["Primaer"], Margin = new Thickness(8, 0, 0, 0) };
            var raider = new Button { Content = T("An den letzten Raider"), Margin = new Thickness(8, 0, 0, 0) };
            var ergebnis = StatusZeile();
            // The chosen corner stays only in this closure. It feeds the overlay address and the
            // offline card, and resets to "ul" each time the card is rebuilt.
            string pos = "ul";
            // Async lambda used as a plain Action. The awaited call's exception is caught inside,
            // so the failure text ends up in the status line.
            Action<string> ausloesen = async n =>
            {
                // Input with fewer than two characters after trimming clears the status line and
                // sends nothing.
                if (n.Trim().Length < 2) { Zeile(ergebnis, Gruen, ""); return; }
                if (!TwitchKonto.Verfuegbar || !TwitchKonto.Konto.Angemeldet)
                {
                    // Without a Twitch login no lookup is possible, so the card is pushed straight
                    // to the overlay with the bare name (leading @ removed) and the current
                    // corner.
                    Zentrale.Senden("shoutout", new Dictionary<string, object> { ["name"] = n.Trim().TrimStart('@'), ["pos"] = pos });
                    Zeile(ergebnis, Gruen, T("Die Karte wird gezeigt.")); return;
                }
                Zeile(ergebnis, Gelb, T("Suche ..."));
                // Shoutout looks the channel up, shows the card and sends Twitch's own shoutout
                // when that is switched on. An unknown channel throws with its own message.
                try { Zeile(ergebnis, Gruen, await Shoutout.Ausloesen(n, "studio")); }
                catch (Exception ex) { Zeile(ergebnis, Rot, ex.Message); }
            };
            senden.Click += (sender, args) => ausloesen(name.Text);
            raider.Click += (sender, args) =>
            {
                // Without a login the button only shows a notice. No raider name is available, so
                // nothing is sent.
                if (!TwitchKonto.Verfuegbar || !TwitchKonto.Konto.Angemeldet) { Zeile(ergebnis, Gruen, T("Im Test-Modus läuft die erste Karte von der Warteliste.")); return; }
                // Shoutout keeps the last raider of this session.
                var raiderName = Shoutout.LetzterRaider;
                if (raiderName == null) { Zeile(ergebnis, Gruen, T("Niemand hat in diesem Stream geraidet.")); return; }
                // The raider's name is first put into the text box, so the user sees which channel
                // the shoutout went to.
                name.Text = raiderName; ausloesen(raiderName);
            };
            // DockPanel lays out children in the order they are added. raider is docked rightmost
            // and senden to its left, and name, added last, fills the remaining width.
            var dock = new DockPanel();
            DockPanel.SetDock(raider, Dock.Right);
            DockPanel.SetDock(senden, Dock.Right);
            dock.Children.Add(raider);
            dock.Children.Add(senden);
            dock.Children.Add(name);
            aussen.Children.Add(Feld(T("Twitch-Name oder twitch.tv-Adresse"), dock));
            aussen.Children.Add(ergebnis);
            // Refreshes the raider button's tooltip with the current last raider or with the
            // no-raid text.
            laufendeAnzeigen.Add(() =>
            {
                string r = Shoutout.LetzterRaider;
                raider.ToolTip = r != null ? T("Letzter Raider: {0}", r) : T("Noch kein Raid in dieser Sitzung");
            });
            aussen.Children.Add(Feld(T("Position"), Chips(Ecken6, Ecken6Namen.Select(T).ToArray(), pos, v => pos = v, true)));
            // The default corner "ul" adds no query, and any other corner appends "?pos=" and its
            // value.
            aussen.Children.Add(AdressZeile(() => Basis() + "shoutout.html" + (pos == "ul" ? "" : "?pos=" + pos)));
            aussen.Children.Add(Leise(T("Die Ein-Klick-Einrichtung im Reiter „OBS“ legt die Quelle „Shoutout“ schon in alle Szenen."), 11.5));
            return Karte(T("Shoutout"), T("für Raider und „!so“"), aussen, false);
        }

        // ------------------------------------------------------ Werbepausen ----------------------------------------------
        UIElement KarteWerbung()
        {
            var w = st.Aktuell.werbung;
            var aussen = new StackPanel();
            aussen.Children.Add(Leise(T("Zeigt während einer Twitch-Werbung einen Countdown „Gleich geht’s weiter“ (für alle, die keine Werbung sehen) und warnt vorher, damit dich die Werbung nicht mitten im Bosskampf erwischt."), 12));
            aussen.Children.Add(new Border { Height = 8 });
            aussen.Children.Add(Schalter(T("Werbepausen anzeigen"), w.aktiv, v => st.Aendern(x => x.werbung.aktiv = v)));
            // Warning lead time of 0 to 300 seconds in steps of 15. The label states that 0 turns
            // the warning off.
            var vor = NeuesZahlfeld(w.vorwarnungSek, 0, 300, 15, v => st.Aendern(x => x.werbung.vorwarnungSek = v));
            vor.Width = 200; vor.HorizontalAlignment = HorizontalAlignment.Left;
            aussen.Children.Add(Feld(T("Vorwarnung (Sekunden vorher, 0 = keine)"), vor));
            aussen.Children.Add(Schalter(T("Während der Werbung in die Pause-Szene und danach zurück (OBS)"), w.szeneWechseln, v => st.Aendern(x => x.werbung.szeneWechseln = v)));
            var konto = TwitchKonto.Konto;
            if (!TwitchKonto.Verfuegbar || !konto.Angemeldet) aussen.Children.Add(Hinweis(T("Werbepausen kommen über den Twitch-Login (Reiter „Plattformen“).")));
            else if (!konto.ErteilteScopes.Contains("channel:read:ads")) aussen.Children.Add(Hinweis(T("Für Werbepausen fehlt ein Recht: im Reiter „Plattformen“ von Twitch ab- und wieder anmelden.")));
            var probe = new Button { Content = T("Test: 30 Sekunden Werbepause"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 10) };
            // Starts a 30-second ad break by hand so the countdown overlay can be checked without
            // a real Twitch ad.
            probe.Click += (sender, args) => Werbung.Begonnen(30, false, false);
            aussen.Children.Add(probe);
            string pos = "um";
            aussen.Children.Add(Feld(T("Position"), Chips(new[] { "um", "om" }, new[] { T("unten Mitte"), T("oben Mitte") }, pos, v => pos = v, true)));
            // Only two positions exist. "um" is the default and leaves the address bare, and the
            // other choice appends "?pos=om".
            aussen.Children.Add(AdressZeile(() => Basis() + "werbung.html" + (pos == "um" ? "" : "?pos=om")));
            return Karte(T("Werbepausen"), T("Twitch-Werbung mit Countdown"), aussen, false);
        }

        // --------------------------------------------------- Bestenliste -------------------------------------------------
        UIElement KarteBestenliste()
        {
            var v = new StackPanel();
            v.Children.Add(Leise(T("Die Top-Unterstützer als eigene Quelle, für den laufenden Stream oder den ganzen Monat. Gezählt wird ab jetzt; Test-Alerts zählen nicht."), 12));
            v.Children.Add(new Border { Height = 8 });
            // Leaderboard options are card-local. They shape the preview line and the overlay
            // address but are not saved.
            string art = "bits", zeitraum = "sitzung", pos = "or", waehrung = "EUR";
            int anzahl = 5;
            var vorschau = StatusZeile();
            v.Children.Add(Feld(T("Wonach sortiert"), Chips(Bestenliste.Arten, BestenArtNamen.Select(T).ToArray(), art, n => art = n, true)));
            // The currency input is normalised by Ereignis.Waehrung. Input it cannot map, giving
            // null, falls back to "EUR".
            v.Children.Add(Zeile3(
                Feld(T("Zeitraum"), Chips(new[] { "sitzung", "monat" }, new[] { T("dieser Stream"), T("dieser Monat") }, zeitraum, n => zeitraum = n, true)),
                Feld(T("Einträge"), NeuesZahlfeld(anzahl, 1, 10, 1, n => anzahl = n)),
                Feld(T("Währung (bei Spenden)"), Eingabe(waehrung, 3, n => waehrung = Ereignis.Waehrung(n) ?? "EUR"))));
            v.Children.Add(Feld(T("Position"), Chips(Ecken4, Ecken4Namen.Select(T).ToArray(), pos, n => pos = n, true)));
            v.Children.Add(vorschau);
            laufendeAnzeigen.Add(() =>
            {
                // The preview always asks for the top three, whatever entry count was chosen for
                // the overlay.
                var l = Bestenliste.Rangliste(zeitraum, art, waehrung, 3);
                // A missing or non-enumerable "eintraege" value becomes an empty list, and items
                // that are not dictionaries are dropped.
                var e = (Json.Hole(l, "eintraege") as System.Collections.IEnumerable ?? new object[0]).OfType<Dictionary<string, object>>().ToList();
                // Shows "noch leer" in grey when empty, otherwise the leading names joined by " ·
                // ".
                Zeile(vorschau, e.Count > 0 ? NeonB : Grau, e.Count == 0 ? T("noch leer") : T("Vorne: {0}", string.Join(" · ", e.Select(k => Json.Str(k, "name")))));
            });
            // With the defaults this yields
            // bestenliste.html?art=bits&zeitraum=sitzung&anzahl=5&pos=or. The currency is appended
            // only when sorting by donations.
            v.Children.Add(AdressZeile(() => Basis() + "bestenliste.html?art=" + art + "&zeitraum=" + zeitraum + "&anzahl=" + anzahl + "&pos=" + pos + (art == "spenden" ? "&waehrung=" + waehrung : "")));
            return Karte(T("Bestenliste"), T("Top-Unterstützer des Streams oder Monats"), v, false);
        }

        // ------------------------------------------------------- Emote-Wand ----------------------------------------------
        UIElement KarteEmoteWand()
        {
            var v = new StackPanel();
            v.Children.Add(Leise(T("Emotes aus dem Chat von Twitch, Kick und YouTube fliegen über dein Bild, auf Wunsch auch Emojis. Schickt der Chat dasselbe Emote mehrmals kurz hintereinander, erscheint es groß mit Funken. Am besten ganz oben in die Szene legen."), 12));
            v.Children.Add(new Border { Height = 8 });
            string modus = "aufsteigen";
            int combo = 5, groesse = 96, max = 60;
            bool emoji = true;
            v.Children.Add(Feld(T("Bewegung"), Chips(new[] { "aufsteigen", "regen", "springen" }, new[] { T("aufsteigen"), T("Regen"), T("springen") }, modus, n => modus = n, true)));
            v.Children.Add(Zeile3(
                Feld(T("Combo ab (0 = aus)"), NeuesZahlfeld(combo, 0, 50, 1, n => combo = n)),
                Feld(T("Größe (Pixel)"), NeuesZahlfeld(groesse, 32, 256, 8, n => groesse = n)),
                Feld(T("Höchstens gleichzeitig"), NeuesZahlfeld(max, 5, 200, 5, n => max = n))));
            v.Children.Add(Schalter(T("Auch Emojis aus dem Chat"), emoji, n => emoji = n));
            // Defaults give emotewand.html?modus=aufsteigen&combo=5&groesse=96&max=60. "&emoji=0"
            // is added only when emojis are switched off.
            v.Children.Add(AdressZeile(() => Basis() + "emotewand.html?modus=" + modus + "&combo=" + combo + "&groesse=" + groesse + "&max=" + max + (emoji ? "" : "&emoji=0")));
            return Karte(T("Emote-Wand"), T("Emotes aus dem Chat über dem Bild"), v, false);
        }

        // ---------------------------------------------------- Stream Deck -------------------------------------------------
        UIElement KarteStreamDeck()
        {
            var v = new StackPanel();
            v.Children.Add(Leise(T("Tasten für Szenen, Alert wiederholen, überspringen und pausieren, Subathon-Timer, Shoutout, Test-Alerts, Stimmung und neue Sitzung. Die Tasten zeigen, welche Szene läuft, ob Alerts pausiert sind und die Restzeit des Timers."), 12));
            var status = StatusZeile();
            status.Margin = new Thickness(0, 8, 0, 0);
            var knopf = new Button { Content = T("Stream-Deck-Plugin installieren"), Style = (Style)Resources["Primaer"], Margin = new Thickness(0, 10, 0, 10), HorizontalAlignment = HorizontalAlignment.Left };
            knopf.Click += (sender, args) =>
            {
                // A null result means the plugin file was written and handed to the shell. Any
                // other value is the text to show.
                var fehler = StreamDeckInstallieren();
                if (fehler == null) Zeile(status, Gruen, T("Stream Deck fragt jetzt nach der Installation. Danach findest du rechts die Kategorie „GlowCast“."));
                else Zeile(status, Gelb, fehler);
            };
            v.Children.Add(knopf);
            v.Children.Add(Leise(T("Neue Dock-Adresse im Reiter „OBS“ erzeugt? Dann das Plugin hier noch einmal installieren, die Tasten bleiben erhalten."), 12));
            v.Children.Add(status);
            return Karte("Stream Deck", T("Plugin für Elgato Stream Deck 6.4 und neuer"), v, false);
        }

        /// <summary>
        /// Returns null on success or a translated message describing the failure. Both failure
        /// paths also write to Protokoll.
        /// </summary>
        string StreamDeckInstallieren()
        {
            // Fixed name in the temp folder. FileMode.Create overwrites any earlier package, so
            // each click writes a fresh file at the same path.
            string ziel = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "GlowCast.streamDeckPlugin");
            try
            {
                using (var eingelesen = typeof(StudioFenster).Assembly.GetManifestResourceStream("streamdeck.zip"))
                {
                    // Without the embedded "streamdeck.zip" resource, nothing is written and a
                    // message is returned.
                    if (eingelesen == null) return T("Plugin fehlt in dieser Version");
                    using (var archiv = new System.IO.Compression.ZipArchive(eingelesen, System.IO.Compression.ZipArchiveMode.Read))
                    using (var datei = new FileStream(ziel, FileMode.Create))
                    using (var neu = new System.IO.Compression.ZipArchive(datei, System.IO.Compression.ZipArchiveMode.Create))
                    {
                        // Copies every file entry of the embedded archive into a new archive,
                        // keeping full paths.
                        foreach (var e in archiv.Entries)
                        {
                            // Entries whose names end in "/" are folder entries with no content.
                            // They are skipped, and the file paths still recreate the folders.
                            if (e.FullName.EndsWith("/")) continue;
                            var eintrag = neu.CreateEntry(e.FullName, System.IO.Compression.CompressionLevel.Optimal);
                            using (var a = e.Open()) using (var b = eintrag.Open()) a.CopyTo(b);
                        }
                        // Uses the running server's port when it is positive, otherwise 7373.
                        int anschluss = st.Server != null && st.Server.Port > 0 ? st.Server.Port : 7373;
                        // Port and dock token are baked into the package when it is built, so a
                        // later change to either requires packing and installing again.
                        var k = new Dictionary<string, object> { ["port"] = anschluss, ["token"] = st.Obs.DockToken };
                        var ak = neu.CreateEntry("com.glowcast.streamdeck.sdPlugin/config.json", System.IO.Compression.CompressionLevel.Optimal);
                        // Writes UTF-8 without a byte-order mark, so the file starts directly with
                        // the JSON text.
                        using (var sr = new StreamWriter(ak.Open(), new System.Text.UTF8Encoding(false))) sr.Write(Json.Text(k));
                    }
                }
            }
            catch (Exception ex) { Protokoll.Schreibe("Stream-Deck-Plugin packen fehlgeschlagen: " + ex.Message); return T("Plugin konnte nicht erstellt werden: {0}", ex.Message); }
            // Packing succeeded, so a launch failure here is reported separately from packing
            // errors.
            try
            {
                // Öffnet die Datei mit der für .streamDeckPlugin-Dateien registrierten Stream-Deck-App.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ziel) { UseShellExecute = true });
                return null;
            }
            catch (Exception ex)
            {
                // Any failure to start the file is treated as the Stream Deck software being
                // absent, and the user is asked to retry after installing it.
                Protokoll.Schreibe("Stream-Deck-Plugin öffnen fehlgeschlagen: " + ex.Message);
                return T("Die Stream-Deck-Software ist nicht installiert (elgato.com/downloads). Danach hier noch einmal klicken.");
            }
        }

        // ============================================================================================================
        // Einrichtungsassistent
        // ============================================================================================================

        bool OnboardingOffen()
        {
            // The assistant is open while setup is not finished and either its flag is set or this
            // is the first start.
            var e = st.Aktuell.einstieg;
            return !e.fertig && (e.assistent || Speicher.Erststart);
        }

        void OnboardingStarten()
        {
            onboardingAn = true;
            // Clamps the saved step into 0..OnbLetzter. With OnbLetzter 6, a saved 9 becomes 6 and
            // a saved −1 becomes 0.
            onbSchritt = Math.Max(0, Math.Min(OnbLetzter, st.Aktuell.einstieg.schritt));
            // Sets the flag only when it is not set yet, which avoids a redundant change
            // notification.
            if (!st.Aktuell.einstieg.assistent) st.Aendern(x => x.einstieg.assistent = true);
            // Saves immediately so the assistant flag is on disk at once rather than waiting for a
            // later save.
            st.SpeichernJetzt();
        }

        void OnbGehe(int n)
        {
            // Same clamp as at start, so moving past either end stays on the first or last step.
            onbSchritt = Math.Max(0, Math.Min(OnbLetzter, n));
            st.Aendern(x => x.einstieg.schritt = onbSchritt);
            st.SpeichernJetzt();
            // The step is stored and saved before the window is rebuilt, so the new layout reads
            // the updated step.
            NeuAufbauen();
        }
    }
}
