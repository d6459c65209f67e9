/*
 * Builds the studio window's side pages: a summary of the latest stream, cards for the guide and
 * the Twitch panel extension, an extras page with mood effects, viewer action rules and a
 * now-playing display, and the language picker. Each card returns either a locked premium
 * placeholder or a StackPanel whose controls write changes through st.Aendern. Live status rows
 * are registered in laufendeAnzeigen as callbacks that recolour them from the current connection
 * state. Viewer-action rows live in the aktionsListe field, and AktionenZeigen rebuilds them after
 * every add or removal, so each row addresses its settings entry by position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace ElraVel
{
    /// <summary>Auswertung, Stimmung, Zuschauer-Aktionen, Musik, Leitfaden, Twitch-Erweiterung und Sprachwahl.</summary>
    public partial class StudioFenster
    {
        /// <summary>Die letzte Auswertung als verständliche Kurzfassung.</summary>
        private void AuswertungZeigen(StackPanel inhalt)
        {
            // Clears the panel first so that repeated calls replace the previous summary instead
            // of appending to it.
            inhalt.Children.Clear();
            // Takes the last statistics entry that has a "verlauf" key and skips entries without
            // one; if none exists, only the hint text is shown.
            var letzte = Statistik.Liste().LastOrDefault(x => x.ContainsKey("verlauf"));
            if (letzte == null)
            {
                inhalt.Children.Add(Leise(T("Nach deinem ersten Stream steht hier, wie er lief: wann die meisten Zuschauer da waren, wann der Chat am lebhaftesten war und was du beim nächsten Mal ausprobieren kannst. Ein Stream zählt ab „Stream gestartet“ im Reiter „Overlays“ oder automatisch per OBS."), 12.5));
                return;
            }
            var erg = Auswertung.Berechnen(letzte);
            // Converts a minute offset from stream start into local clock time: a start of 20:00
            // local with min 45 gives "20:45". Without a start time it returns an empty string.
            string Uhr(int min) => erg.Start.HasValue ? erg.Start.Value.ToLocalTime().AddMinutes(min).ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) : "";
            var zeilen = new List<string>();
            // The header line appears only when the start is known, with the duration rounded to
            // whole minutes.
            if (erg.Start.HasValue) zeilen.Add(T("{0}, {1} Minuten", Datum(erg.Start.Value), Math.Round(erg.Minuten)));
            // A negative peak skips the viewer line. The average is formatted "0.#" using Zahlen,
            // so 12.46 is shown as 12.5.
            if (erg.Spitze >= 0) zeilen.Add(T("Meiste Zuschauer: {0} um {1} Uhr, im Schnitt {2}", erg.Spitze, Uhr(erg.SpitzeMinute), erg.Schnitt.ToString("0.#", Zahlen)));
            // The chat line appears only when the busiest 10-minute window holds at least one
            // message.
            if (erg.ChatFensterAnzahl > 0) zeilen.Add(T("{0} Chatnachrichten, am lebhaftesten ab {1} Uhr ({2} in 10 Minuten)", erg.Chat, Uhr(erg.ChatFensterMinute), erg.ChatFensterAnzahl));
            // Shown when either count is non-zero, so 0 followers with 2 raids still prints.
            if (erg.Follower > 0 || erg.Raids > 0) zeilen.Add(T("{0} neue Follower, {1} Raids", erg.Follower, erg.Raids));
            foreach (var z in zeilen) inhalt.Children.Add(new TextBlock { Text = "• " + z, FontSize = 13, Margin = new Thickness(0, 0, 0, 4), TextWrapping = TextWrapping.Wrap });
            if (erg.Tipps.Count > 0)
            {
                inhalt.Children.Add(new TextBlock { Text = T("Tipps für den nächsten Stream"), FontSize = 13.5, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 6) });
                // No more than the first three tips are shown, however many the evaluation
                // returns.
                foreach (var tipp in erg.Tipps.Take(3)) inhalt.Children.Add(Hinweis(tipp));
            }
        }

        /// <summary>Leitfaden und Erweiterung – jeweils als Karte.</summary>
        private UIElement KarteLeitfaden()
        {
            var leiste = new StackPanel();
            leiste.Children.Add(Leise(T("Von OBS einrichten und Stream-Key finden über Mikro und Licht bis zu Impressum und Musikrechten: der Leitfaden auf glowcast.studio, Schritt für Schritt."), 12.5));
            var knopf = new Button { Content = T("Leitfaden öffnen"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 10, 0, 0) };
            // Sprache.Webseite picks between the two paths according to the current language.
            knopf.Click += (_, _) => Oeffnen(Sprache.Webseite("/leitfaden", "/en/guide"));
            leiste.Children.Add(knopf);
            return Karte(T("Leitfaden: Streaming starten"), null, leiste, false);
        }

        private UIElement KarteTwitchErweiterung()
        {
            // Without Premium, the card shows only a locked teaser and none of the controls below.
            if (!Lizenz.Premium)
                return Karte(T("Twitch-Erweiterung"), null, PremiumSperre(T("Deine Ziele, die letzten Unterstützer und ob du live bist – direkt im Panel unter deinem Twitch-Stream, in deinen Farben. Mit Pro.")), true);

            var leib = new StackPanel();
            leib.Children.Add(Leise(T("Zeigt deine Ziele, die letzten Unterstützer und ob du live bist im GlowCast-Panel unter deinem Twitch-Stream, in den Farben deines Designs. Zuschauer sehen den Stand auch, wenn sie den Stream gerade nicht offen haben."), 12));
            leib.Children.Add(new Border { Height = 8 });
            // The switch stores its state in twitchExt.aktiv through the shared settings store.
            leib.Children.Add(Schalter(T("An das Panel senden"), st.Aktuell.twitchExt.aktiv, v => st.Aendern(x => x.twitchExt.aktiv = v)));
            var zeile = StatusZeile();
            leib.Children.Add(zeile);
            // Re-evaluated on each refresh. When off, the row is grey with "aus". When on, it is
            // red on error, green when connected and yellow otherwise, and it shows the
            // extension's status text or a connecting placeholder when that text is null.
            laufendeAnzeigen.Add(() =>
            {
                bool on = st.Aktuell.twitchExt.aktiv;
                var z = TwitchErweiterung.Zustand;
                Zeile(zeile, !on ? Grau : z == Zustand.Fehler ? Rot : z == Zustand.Verbunden ? Gruen : Gelb,
                      on ? TwitchErweiterung.Status ?? T("verbindet …") : T("aus"));
            });
            leib.Children.Add(Anleitung(T("So kommt das Panel auf deinen Kanal"), new[]
            {
                T("Oben mit deinem Twitch-Konto anmelden (dieselbe Anmeldung wie für Follows und Kanalpunkte)."),
                T("Auf Twitch: Creator-Dashboard → Erweiterungen → nach „GlowCast“ suchen → Installieren."),
                T("Unter „Meine Erweiterungen“ → Aktivieren → „Als Panel festlegen“."),
                T("Hier „An das Panel senden“ einschalten. Fertig – Änderungen erscheinen nach wenigen Sekunden.")
            }));
            return Karte(T("Twitch-Erweiterung"), T("Panel unter deinem Stream"), leib, false);
        }

        /// <summary>Stimmung, Zuschauer-Aktionen und Musik: ein Seiten-Reiter, drei Karten.</summary>
        private UIElement SeiteExtras()
        {
            // The order of the three Add calls is the order of the cards on the page.
            var stapel = Stapel();
            stapel.Children.Add(KarteStimmung());
            stapel.Children.Add(KarteAktionen());
            stapel.Children.Add(KarteMusik());
            return stapel;
        }

        // ----------------------------------------------------------------------
        //  Stimmung: eine Effekt-Ebene über dem ganzen Bild
        // ----------------------------------------------------------------------

        private UIElement KarteStimmung()
        {
            // Gated per overlay page through SeiteFrei rather than through the Premium flag used
            // by other cards.
            if (!Lizenz.SeiteFrei("stimmung.html"))
                return Karte(T("Stimmung"), null, PremiumSperre(T("Lass es schneien, regnen oder Konfetti hageln: Mit Pro legst du Stimmung als eigene Ebene über deinen Stream.")), true);

            var s = st.Aktuell.stimmung;
            var leib = new StackPanel();
            leib.Children.Add(Leise(T("Ein Effekt über dem ganzen Bild, live umschaltbar. Füge die Adresse unten als Browser-Quelle ganz oben in deine Szenen ein. Dieselbe Quelle spielt auch die Zuschauer-Aktionen."), 12));
            leib.Children.Add(new Border { Height = 8 });
            leib.Children.Add(Feld(T("Effekt"), Chips(StimmungEinst.Effekte, EffektNamen.Select(T).ToArray(), s.effekt, v => st.Aendern(x => x.stimmung.effekt = v), false)));
            // Chip values are the strings "1" to "3", parsed back into the integer staerke.
            leib.Children.Add(Feld(T("Stärke"), Chips(new[] { "1", "2", "3" }, new[] { T("leicht"), T("mittel"), T("stark") }, s.staerke.ToString(), v => st.Aendern(x => x.stimmung.staerke = int.Parse(v)), true)));
            // The address is passed as a function, so it is built from Basis() when needed rather
            // than once here.
            leib.Children.Add(AdressZeile(() => Basis() + "stimmung.html"));
            leib.Children.Add(Leise(T("Tipp: Mit ?effekt=schnee am Ende der Adresse bekommt eine Quelle einen festen Effekt, z. B. nur in der Pause-Szene."), 11.5));
            return Karte(T("Stimmung"), T("Regen, Schnee, Konfetti, Herzen …"), leib, false);
        }

        private UIElement KarteAktionen()
        {
            if (!Lizenz.Premium)
                return Karte(T("Zuschauer-Aktionen"), null, PremiumSperre(T("Gib deinem Chat die Fernbedienung: Mit Pro lösen Zuschauer per Kanalpunkten, Bits oder TikTok-Geschenken deine eigenen Sounds und Effekte aus.")), true);

            var leib = new StackPanel();
            leib.Children.Add(Leise(T("Eine Regel pro Belohnung: Wird sie eingelöst, spielt die Quelle „Stimmung“ deinen Ton, zeigt einen Effekt-Stoß und blendet kurz ein, wer es war. Kanalpunkte brauchen den Twitch-Login (Reiter „Plattformen“)."), 12));
            // Recreated each time the card is built. AktionenZeigen writes into this field, so it
            // must exist before the call at the end of this method.
            aktionsListe = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            leib.Children.Add(aktionsListe);
            var neu = new Button { Content = T("Regel hinzufügen"), Style = (Style)Resources["Primaer"], HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 6, 0, 0) };
            neu.Click += (_, _) =>
            {
                // Once Aktion.Max rules exist, further clicks do nothing.
                if (st.Aktuell.aktionen.Count >= Aktion.Max) return;
                st.Aendern(x => x.aktionen.Add(new Aktion()));
                // Rebuilds the list so the new empty rule appears as its own row.
                AktionenZeigen();
            };
            leib.Children.Add(neu);
            AktionenZeigen();
            return Karte(T("Zuschauer-Aktionen"), T("Kanalpunkte, Bits, TikTok-Geschenke → Sound und Effekt"), leib, false);
        }

        /// <summary>Die Liste der Zuschauer-Aktionen neu aufbauen.</summary>
        private void AktionenZeigen()
        {
            // The whole list is rebuilt, so every row is recreated with a fresh index.
            aktionsListe.Children.Clear();
            var liste = st.Aktuell.aktionen;
            if (liste.Count == 0)
            {
                aktionsListe.Children.Add(Leise(T("Noch keine Regel. Lege die erste an, z. B. für deine Kanalpunkte-Belohnung „Konfetti“."), 12));
                return;
            }
            // Each row receives its position, which it uses to find its entry in
            // st.Aktuell.aktionen.
            for (int i = 0; i < liste.Count; i++) aktionsListe.Children.Add(AktionsZeile(i, liste[i]));
        }

        /// <summary>Eine Regel als Zeile: Auslöser, Belohnung, Mindestmenge, Effekt, Dauer, Einblendung, Ton, Schalter, Testen.</summary>
        private FrameworkElement AktionsZeile(int nr, Aktion a)
        {
            var stapel = new StackPanel();
            // Applies f to the entry at position nr and does nothing when the list has shrunk to
            // nr entries or fewer, which keeps a stale row from writing past the end.
            void Aendern(Action<Aktion> f) => st.Aendern(x => { if (nr < x.aktionen.Count) f(x.aktionen[nr]); });

            var kopf = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var weg = new Button { Content = T("Entfernen"), Margin = new Thickness(6, 0, 0, 0) };
            // After a removal, later entries shift down by one. The rebuild gives the remaining
            // rows matching indices, so no row edits its neighbour.
            weg.Click += (_, _) => { st.Aendern(x => { if (nr < x.aktionen.Count) x.aktionen.RemoveAt(nr); }); AktionenZeigen(); };
            var test = new Button { Content = T("Testen"), Margin = new Thickness(6, 0, 0, 0), ToolTip = T("Spielt Ton und Effekt in der Quelle „Stimmung“") };
            test.Click += (_, _) => AktionTesten(nr);
            // Both buttons dock right. weg is added first and sits at the far edge, test sits to
            // its left, and the switch added last fills the remaining width.
            DockPanel.SetDock(weg, Dock.Right);
            DockPanel.SetDock(test, Dock.Right);
            kopf.Children.Add(weg);
            kopf.Children.Add(test);
            // Rules are numbered from 1 for display, so index 0 shows as "Regel 1".
            kopf.Children.Add(Schalter(T("Regel {0} aktiv", nr + 1), a.aktiv, v => Aendern(y => y.aktiv = v)));
            stapel.Children.Add(kopf);

            stapel.Children.Add(Feld(T("Auslöser"), Chips(Aktion.Ausloeser, AusloeserNamen.Select(T).ToArray(), a.ausloeser, v => Aendern(y => y.ausloeser = v), true)));
            stapel.Children.Add(Zeile2(
                Feld(T("Belohnung bzw. Geschenk (leer = jede)"), Eingabe(a.belohnung, 100, v => Aendern(y => y.belohnung = v))),
                Feld(T("Mindestmenge (Bits, Punkte, Anzahl)"), ZahlEingabe(a.mindestmenge, 0, 1e9, v => Aendern(y => y.mindestmenge = v)))));
            stapel.Children.Add(Feld(T("Effekt"), Chips(StimmungEinst.Effekte, EffektNamen.Select(T).ToArray(), a.effekt, v => Aendern(y => y.effekt = v), true)));
            stapel.Children.Add(Zeile2(
                Feld(T("Dauer (Sek.)"), NeuesZahlfeld(a.dauerSek, 1, 30, 1, v => Aendern(y => y.dauerSek = v))),
                Feld(T("Einblendung (leer = Standard) · {name} {text} {menge}"), Eingabe(a.text, 120, v => Aendern(y => y.text = v)))));
            stapel.Children.Add(MedienWahl(T("Ton"), a.ton, Medien.Ton, T("Töne (*.mp3, *.ogg, *.wav)|*.mp3;*.ogg;*.wav"), n => Aendern(y => y.ton = n)));

            // Background and border are white at alpha 16 and 34 out of 255, giving a faint
            // translucent frame.
            return new Border
            {
                Child = stapel, Padding = new Thickness(14, 10, 14, 4), Margin = new Thickness(0, 0, 0, 10),
                CornerRadius = new CornerRadius(14),
                Background = new SolidColorBrush(Color.FromArgb(16, 255, 255, 255)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(34, 255, 255, 255)), BorderThickness = new Thickness(1)
            };
        }

        /// <summary>Die Aktion als Probelauf abspielen – direkt zur Stimmungs-Quelle, ohne Zuschauer.</summary>
        private void AktionTesten(int nr)
        {
            var liste = st.Aktuell.aktionen;
            // Guards against a row whose index no longer exists in the list.
            if (nr >= liste.Count) return;
            var e = liste[nr];
            // Without a configured reward, bits use an empty string, TikTok gifts use "Rose" and
            // every other trigger uses a translated generic word.
            string belohnung = string.IsNullOrEmpty(e.belohnung)
                ? e.ausloeser == "bits" ? "" : e.ausloeser == "geschenk-tiktok" ? "Rose" : T("Belohnung")
                : e.belohnung;
            // The test amount is at least the rule's minimum, with a floor of 100 for bits and 1
            // for other triggers. Bits with minimum 500 give 500; bits with minimum 0 give 100.
            double menge = Math.Max(e.mindestmenge, e.ausloeser == "bits" ? 100 : 1);
            // Without custom text, bits show "<amount> Bits" and other triggers show the reward.
            // Otherwise the placeholders are filled, with the amount formatted "0.##" in the
            // current culture, so 100 gives "100".
            string einblendung = string.IsNullOrEmpty(e.text)
                ? e.ausloeser == "bits" ? T("{0} Bits", menge) : belohnung
                : e.text.Replace("{name}", "Testperson").Replace("{text}", belohnung).Replace("{menge}", menge.ToString("0.##"));
            // Sends the same "aktion" message a real redemption would. The platform is "tiktok"
            // only for the TikTok gift trigger and "twitch" for every other trigger, and a null
            // sound becomes an empty string.
            Zentrale.Senden("aktion", new Dictionary<string, object>
            {
                ["art"] = e.ausloeser, ["name"] = T("Testperson"), ["text"] = einblendung,
                ["ton"] = e.ton ?? "", ["effekt"] = e.effekt,
                ["dauer"] = e.dauerSek, ["plattform"] = e.ausloeser == "geschenk-tiktok" ? "tiktok" : "twitch"
            });
        }

        // ----------------------------------------------------------------------
        //  Musik: „Jetzt läuft"-Karte
        // ----------------------------------------------------------------------

        private UIElement KarteMusik()
        {
            // Gated per overlay page, like the mood card.
            if (!Lizenz.SeiteFrei("musik.html"))
                return Karte(T("Musik"), null, PremiumSperre(T("Zeig, was gerade läuft: Mit Pro erscheinen Titel, Künstler und Cover aus Spotify, dem Browser oder deinem Player im Stream.")), true);

            var leib = new StackPanel();
            leib.Children.Add(Leise(T("Zeigt, was gerade auf diesem PC läuft: Spotify, YouTube im Browser, Apple Music, VLC und alles andere, das in den Medien-Tasten von Windows erscheint. Ohne Konto und ohne Anmeldung. Läuft nichts, blendet die Anzeige aus."), 12));
            leib.Children.Add(new Border { Height = 8 });
            leib.Children.Add(Schalter(T("Musik-Anzeige einschalten"), st.Aktuell.musik.aktiv, v => st.Aendern(x => x.musik.aktiv = v)));
            var zeile = StatusZeile();
            leib.Children.Add(zeile);
            // Grey when off. When on, the row turns green only if the current media entry has
            // "laeuft" as a bool true, and yellow otherwise, including when there is no entry at
            // all.
            laufendeAnzeigen.Add(() =>
            {
                bool an = st.Aktuell.musik.aktiv;
                var m = Musik.Aktuell;
                bool laeuft = an && m != null && m["laeuft"] is bool lv && lv;
                Zeile(zeile, !an ? Grau : laeuft ? Gruen : Gelb, an ? Musik.Status ?? T("sucht Wiedergabe …") : T("aus"));
            });
            // Position and form are locals captured by the chips and the address function. They
            // are not saved in the settings and reset to "ul" and "karte" whenever the card is
            // rebuilt.
            string mPos = "ul", mStil = "karte";
            leib.Children.Add(Zeile2(
                Feld(T("Position"), Chips(Ecken6, Ecken6Namen.Select(T).ToArray(), mPos, v => mPos = v, true)),
                Feld(T("Form"), Chips(new[] { "karte", "schmal" }, new[] { T("Karte mit Cover"), T("schmale Leiste") }, mStil, v => mStil = v, true))));
            // For example, position "ul" with the narrow form gives
            // "musik.html?pos=ul&stil=schmal"; the card form adds no stil parameter.
            leib.Children.Add(AdressZeile(() => Basis() + "musik.html?pos=" + mPos + (mStil == "schmal" ? "&stil=schmal" : "")));
            return Karte(T("Musik"), T("„Jetzt läuft“ aus Spotify, Browser & Co."), leib, false);
        }

        /// <summary>
        /// Every user-facing text on these pages goes through this translation wrapper.
        /// </summary>
        private static string T(string text) => Sprache.T(text);

        /// <summary>
        /// The overload passes format values along to Sprache.T, which fills the {0}-style slots.
        /// </summary>
        private static string T(string text, params object[] werte) => Sprache.T(text, werte);

        /// <summary>
        /// Local time as "HH:mm" with the invariant culture, so the format does not change with the
        /// UI language.
        /// </summary>
        private static string Uhrzeit(DateTimeOffset t) => t.ToLocalTime().ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// English uses "MMM d", German "dd.MM." and every other language "d MMM", all formatted
        /// with Sprache.Kultur.
        /// </summary>
        private static string Datum(DateTimeOffset t) =>
            t.ToLocalTime().ToString(Sprache.Aktuell == "en" ? "MMM d" : Sprache.Aktuell == "de" ? "dd.MM." : "d MMM", Sprache.Kultur);

        /// <summary>Die Sprachwahl oben links am Seitenmenü.</summary>
        private FrameworkElement SprachWahl()
        {
            var box = new StackPanel { Margin = new Thickness(14, 16, 8, 0) };
            var kopf = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            kopf.Children.Add(new TextBlock { Text = "\uE774", FontFamily = new("Segoe MDL2 Assets"), FontSize = 13, Margin = new(0, 1, 7, 0), Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9aa0bd")!) });
            kopf.Children.Add(new TextBlock { Text = "Sprache · Language", Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#9aa0bd")!), FontSize = 11.5 });
            box.Children.Add(kopf);
            // Language codes are shown upper-case, and the current setting is normalised so it
            // matches a chip. The switch runs through Dispatcher.BeginInvoke, so the window
            // rebuild starts only after the click handler has returned.
            var chips = Chips(Sprache.Sprachen, Sprache.Sprachen.Select(c => c.ToUpperInvariant()).ToArray(),
                              Sprache.Norm(st.Aktuell.sprache), v => Dispatcher.BeginInvoke(new Action(() => SpracheWechseln(v))), true);
            // One column per language, so all chips sit in a single evenly spaced row.
            var grid = new UniformGrid { Columns = Sprache.Sprachen.Length };
            // Moves each chip from the Chips panel into the grid. A WPF element can have only one
            // parent, so it has to be removed before it is added.
            while (chips.Children.Count > 0)
            {
                var el = (Control)chips.Children[0];
                chips.Children.RemoveAt(0);
                // The tooltip is looked up by the chip's position, so Sprache.Namen must follow
                // the same order as Sprache.Sprachen.
                el.ToolTip = Sprache.Namen[grid.Children.Count];
                el.Padding = new Thickness(0, 4, 0, 4);
                el.Margin = new Thickness(0, 0, 3, 4);
                // MinWidth is reset so each chip can shrink to its grid column.
                el.MinWidth = 0;
                el.HorizontalContentAlignment = HorizontalAlignment.Center;
                grid.Children.Add(el);
            }
            box.Children.Add(grid);
            return box;
        }
        private void SpracheWechseln(string neu)
        {
            // Normalising first means a code that only differs in form from the current setting
            // counts as no change.
            neu = Sprache.Norm(neu);
            if (neu == Sprache.Norm(st.Aktuell.sprache)) return;
            // The new language is stored before the window is rebuilt and the tray texts are
            // refreshed, so both read the new setting.
            st.SpracheSetzen(neu);
            NeuAufbauen();
            TrayTexte();
        }
    }
}
