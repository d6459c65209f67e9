/*
 * Builds four settings cards in the main window: receiving donations, one-click Streamlabs Desktop
 * setup, event bingo and the time capsule. Each card is a StackPanel of controls whose handlers
 * write straight through st.Aendern or st.Obs.Aendern. Secret tokens are typed into PasswordBoxes,
 * encrypted with ObsSpeicher.Verschluesseln once typing pauses, and the box is then cleared so
 * plaintext is never shown again. Live status comes from delegates added to laufendeAnzeigen,
 * which can be run again to refresh the display. Several of them compare a signature string with
 * the previous one so controls are rebuilt only on real change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Key = System.Windows.Input.Key;

namespace ElraVel
{
    /// Das eine Fenster der App. Links durch Reiter sortiert, die Seite rechts zeigt den gewählten
    /// Reiter; jeder Reiter besteht aus klappbaren Themenkarten.
    public partial class StudioFenster : Window
    {
        /// <summary>
        /// The token and port set here go into st.Obs settings. They are separate from the
        /// per-profile spenden token set in KarteSpenden. The fields streamlabsInfo and
        /// streamlabsMeldung are assigned here so StreamlabsZeigen and InStreamlabsEinrichten can
        /// update them later.
        /// </summary>
        private UIElement KarteStreamlabs()
        {
            // o is only read for the port field's starting value; every later change goes through
            // st.Obs.Aendern.
            ObsEinst o = st.Obs.Einst;
            var s = new StackPanel();
            s.Children.Add(Leise(T("Streamst du mit Streamlabs Desktop statt OBS? Dann legt GlowCast dort dieselben Szenen und Browser-Quellen an ({0}). Vorhandenes wird erkannt und aktualisiert, deine eigenen Szenen bleiben unberührt.", Leinwand()), 12));

            s.Children.Add(Anleitung(T("Einmalig in Streamlabs Desktop:"),
                new[] { T("Einstellungen → Remote Control (Fernsteuerung)."), T("Auf den QR-Code klicken → „show details“ (Details anzeigen) → den Token kopieren und hier einfügen.") }));
            s.Children.Add(new Border { Height = 6 });

            var token = new PasswordBox();
            // The save runs only when the timer fires, not on each keystroke. The empty check
            // covers a box that was emptied before the tick.
            var tokenTimer = Verzoegert(() =>
            {
                if (token.Password.Length == 0) return;
                string neu = token.Password.Trim();
                st.Obs.Aendern(y => y.streamlabsTokenDpapi = ObsSpeicher.Verschluesseln(neu));
                token.Clear();
                StreamlabsZeigen();
            });
            // Stop followed by Start restarts the delay on every change, so saving waits for a
            // pause in typing. Emptying the box cancels a pending save.
            token.PasswordChanged += (_, __) => { tokenTimer.Stop(); if (token.Password.Length > 0) tokenTimer.Start(); };
            // The port is limited to 1–65535 in steps of 1, and each accepted value is stored at
            // once.
            var port = NeuesZahlfeld(o.streamlabsPort, 1, 65535, 1, v => st.Obs.Aendern(y => y.streamlabsPort = v));
            s.Children.Add(Zeile2(Feld(T("Token (aus Streamlabs)"), token), Feld(T("Port"), port)));

            // Kept in a field so StreamlabsZeigen can rewrite it. The negative top margin pulls it
            // up under the token row.
            streamlabsInfo = Leise("", 11.5);
            streamlabsInfo.Margin = new Thickness(0, -6, 0, 10);
            s.Children.Add(streamlabsInfo);

            var knopf = new Button { Content = T("In Streamlabs einrichten"), Style = (Style)Resources["Primaer"], HorizontalAlignment = HorizontalAlignment.Left };
            knopf.Click += (_, __) => InStreamlabsEinrichten(knopf);
            s.Children.Add(knopf);
            streamlabsMeldung = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
            s.Children.Add(streamlabsMeldung);
            s.Children.Add(Leise(T("Der Token wird mit Windows-Verschlüsselung (DPAPI) nur für dein Benutzerkonto gespeichert und nie an Overlays oder ins Netz gegeben."), 11.5));
            // Run once here so the hint matches the stored token when the card is first built.
            StreamlabsZeigen();
            return Karte("Streamlabs Desktop", T("Ein-Klick-Einrichtung"), s);
        }

        /// <summary>
        /// Only the length of the stored encrypted string is checked; the token is never decrypted
        /// for display. A null field means the card has not been built yet, so the call does
        /// nothing.
        /// </summary>
        private void StreamlabsZeigen()
        {
            if (streamlabsInfo == null) return;
            streamlabsInfo.Text = st.Obs.Einst.streamlabsTokenDpapi.Length > 0
                ? T("Ein Token ist verschlüsselt gespeichert. Zum Ändern einfach neu einfügen.")
                : T("Noch kein Token gespeichert.");
        }

        /// <summary>
        /// e is a snapshot used only for the switches' starting states. Every setter works on the
        /// current settings through st.Aendern. Each provider gets the same block: switch,
        /// instructions, token field and status line.
        /// </summary>
        private UIElement KarteSpenden()
        {
            var e = st.Aktuell.spenden;
            var sp = new StackPanel();
            sp.Children.Add(Leise(T("Jede Spende wird ein Alert „Spende“ mit Name, Betrag und Nachricht. Sie zählt in dein Spendenziel, in die Labels und in die Ereignisliste. Verbinde den Dienst, über den deine Zuschauer spenden."), 12));

            // ----- Streamlabs -----
            sp.Children.Add(Ueberschrift("Streamlabs", 16));
            sp.Children.Add(Schalter(T("Spenden über Streamlabs empfangen"), e.streamlabsAktiv, v => st.Aendern(x => x.spenden.streamlabsAktiv = v)));
            sp.Children.Add(Anleitung(T("Token holen:"),
                new[] { T("streamlabs.com → Einstellungen → API Settings → API Tokens."), T("„Your Socket API Token“ kopieren und hier einfügen.") }));
            sp.Children.Add(TokenFeld(T("Socket-API-Token (Streamlabs)"), () => st.Aktuell.spenden.streamlabsTokenDpapi,
                t => st.Aendern(x => x.spenden.streamlabsTokenDpapi = t)));
            sp.Children.Add(SpendenStatus(st.StreamlabsSpenden));

            // ----- StreamElements -----
            sp.Children.Add(Ueberschrift("StreamElements", 22));
            sp.Children.Add(Schalter(T("Spenden über StreamElements empfangen"), e.streamelementsAktiv, v => st.Aendern(x => x.spenden.streamelementsAktiv = v)));
            sp.Children.Add(Anleitung(T("Token holen:"),
                new[] { T("streamelements.com → oben rechts dein Profil → Account → Channels."), T("„Show secrets“ → den „JWT Token“ kopieren und hier einfügen.") }));
            sp.Children.Add(TokenFeld(T("JWT-Token (StreamElements)"), () => st.Aktuell.spenden.streamelementsTokenDpapi,
                t => st.Aendern(x => x.spenden.streamelementsTokenDpapi = t)));
            sp.Children.Add(SpendenStatus(st.StreamElementsSpenden));

            // ----- Ko-fi -----
            sp.Children.Add(Ueberschrift("Ko-fi", 22));
            // Enabling Ko-fi creates a webhook key only when none decrypts to a non-empty value.
            // Switching off and on again therefore keeps the existing address, and switching off
            // never deletes the key.
            sp.Children.Add(Schalter(T("Spenden über Ko-fi empfangen"), e.kofiAktiv, v => st.Aendern(x =>
            {
                x.spenden.kofiAktiv = v;
                // Beim ersten Einschalten gleich eine Adresse anlegen, die man eintragen kann.
                if (v && string.IsNullOrEmpty(ObsSpeicher.Entschluesseln(x.spenden.kofiTokenDpapi)))
                    x.spenden.kofiTokenDpapi = ObsSpeicher.Verschluesseln(KofiSpenden.NeuerSchluessel());
            })));
            sp.Children.Add(Anleitung(T("Einmalig bei Ko-fi:"),
                new[] { T("ko-fi.com → Settings → More → API (Webhooks)."), T("Die Webhook-Adresse unten bei „Webhook URL“ einfügen und speichern."),
                        T("Unter „Advanced“ den „Verification Token“ kopieren und hier einfügen.") }));
            var adresse = new TextBox { IsReadOnly = true, FontFamily = new FontFamily("Consolas"), FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
            var kop = new Button { Content = T("Kopieren"), Style = (Style)Resources["Primaer"], Margin = new Thickness(8, 0, 0, 0), MinWidth = 92 };
            // Copying only happens once the box holds a real address starting with "http", so the
            // placeholder text is never copied.
            kop.Click += (_, __) => { if (adresse.Text.StartsWith("http")) Kopieren(kop, adresse.Text); };
            var neueAdresse = new Button { Content = T("Neue Adresse"), Margin = new Thickness(6, 0, 0, 0),
                ToolTip = T("Erzeugt eine neue geheime Adresse. Die alte funktioniert danach nicht mehr – bei Ko-fi neu eintragen.") };
            // This replaces the key and so invalidates the old address. The text box is not
            // updated here; the laufendeAnzeigen delegate below shows the new address on its next
            // run.
            neueAdresse.Click += (_, __) => st.Aendern(x => x.spenden.kofiTokenDpapi = ObsSpeicher.Verschluesseln(KofiSpenden.NeuerSchluessel()));
            var adrZeile = new DockPanel();
            // Docked children fill from the right in the order added. neueAdresse takes the outer
            // right edge, kop sits left of it, and the text box, added last, fills the rest.
            DockPanel.SetDock(neueAdresse, Dock.Right); DockPanel.SetDock(kop, Dock.Right);
            adrZeile.Children.Add(neueAdresse); adrZeile.Children.Add(kop); adrZeile.Children.Add(adresse);
            sp.Children.Add(Feld(T("Webhook-Adresse für Ko-fi (geheim halten)"), adrZeile));
            // The address is derived from the decrypted key each run, with a placeholder when the
            // key is null or empty. The text is assigned only when it differs, so an unchanged
            // address leaves the box alone.
            laufendeAnzeigen.Add(() =>
            {
                string key = ObsSpeicher.Entschluesseln(st.Aktuell.spenden.kofiTokenDpapi);
                string neu = string.IsNullOrEmpty(key) ? T("erscheint, sobald Ko-fi eingeschaltet ist") : KofiSpenden.WebhookAdresse(key);
                if (adresse.Text != neu) adresse.Text = neu;
            });
            // The verification token has its own encrypted setting, kofiPruefwortDpapi, apart from
            // the key that forms the webhook address.
            sp.Children.Add(TokenFeld(T("Verification Token (aus Ko-fi)"), () => st.Aktuell.spenden.kofiPruefwortDpapi,
                t => st.Aendern(x => x.spenden.kofiPruefwortDpapi = t)));
            sp.Children.Add(SpendenStatus(st.KofiSpenden));

            var test = new Button { Content = T("Test-Spende"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 14, 0, 0) };
            // Fires a test alert of kind "spende" so the donation alert can be checked without a
            // real donation.
            test.Click += (_, __) => TestAlert("spende", "test");
            sp.Children.Add(test);
            sp.Children.Add(Leise(T("Tokens werden mit Windows-Verschlüsselung (DPAPI) nur für dein Benutzerkonto gespeichert und nie an Overlays gegeben. Ko-fi-Spenden laufen über den GlowCast-Relay (relay.example), weil Ko-fi nur an öffentliche Adressen senden kann; dort liegen sie höchstens 15 Minuten."), 11.5));
            return Karte(T("Spenden"), T("Streamlabs, StreamElements, Ko-fi"), sp);
        }

        // Geheimes Feld für Spenden-Tokens: leere Box, Klartext nie anzeigen (wie OBS-Passwort).
        private FrameworkElement TokenFeld(string titel, Func<string> gespeichert, Action<string> speichern)
        {
            // gespeichert reads the current encrypted value and speichern stores a new one. This
            // lets one field serve any setting, with the same debounce, clear-after-save and
            // length-based hint as the Streamlabs Desktop token.
            var sp = new StackPanel();
            var box = new PasswordBox();
            var info = Leise("", 11.5); info.Margin = new Thickness(0, -6, 0, 8);
            Action zeigen = () =>
                info.Text = gespeichert().Length > 0 ? T("Ein Token ist verschlüsselt gespeichert. Zum Ändern einfach neu einfügen.") : T("Noch kein Token gespeichert.");
            var timer = Verzoegert(() =>
            {
                if (box.Password.Length == 0) return;
                // The password is trimmed before encryption so spaces picked up when pasting are
                // not stored with the token.
                speichern(ObsSpeicher.Verschluesseln(box.Password.Trim()));
                box.Clear();
                zeigen();
            });
            box.PasswordChanged += (_, __) => { timer.Stop(); if (box.Password.Length > 0) timer.Start(); };
            sp.Children.Add(Feld(titel, box));
            sp.Children.Add(info);
            zeigen();
            return sp;
        }

        /// <summary>
        /// The delegate maps the connection state to a colour: Verbunden green, Verbindet yellow,
        /// Fehler red and any other state grey. The text comes from a.StatusText.
        /// </summary>
        private TextBlock SpendenStatus(Anbindung a)
        {
            var z = StatusZeile();
            laufendeAnzeigen.Add(() =>
            {
                Color farbe = a.Zustand == Zustand.Verbunden ? Gruen
                              : a.Zustand == Zustand.Verbindet ? Gelb
                              : a.Zustand == Zustand.Fehler ? Rot : Grau;
                Zeile(z, farbe, a.StatusText);
            });
            return z;
        }

        // Bingo-Felder: den gespeicherten Schlüssel als Anzeigenamen der Übersetzung holen.
        private static string BingoArtName(string art)
        {
            // BingoFeld.Arten and BingoArtNamen are used as parallel arrays: the key's index in
            // one picks the name in the other. A key not in Arten is returned unchanged.
            int i = Array.IndexOf(BingoFeld.Arten, art);
            return i < 0 ? art : BingoArtNamen[i];
        }

        // Kleiner Hilfsknopf für Listen, deren Einträge sich aus Klicks aufbauen.
        private Button Knopf(string text, Action klick = null, bool primaer = false)
        {
            // The handler is attached only when an action is given, so Knopf(text) yields a button
            // that does nothing on click.
            var b = new Button { Content = text };
            if (primaer) b.Style = (Style)Resources["Primaer"];
            if (klick != null) b.Click += (_, __) => klick();
            return b;
        }

        /// <summary>
        /// The upper part edits the stored layout in st.Aktuell.bingo. The "play a round" part
        /// talks only to EventBingo: Starten, Beenden, Umschalten and Objekt for the live state.
        /// </summary>
        private UIElement KarteBingo()
        {
            var sp = new StackPanel();
            sp.Children.Add(Leise(T("Ein Bingo-Feld für deinen Stream: Jedes Feld füllt sich mit einem echten Ereignis (Follower, Raids, Chatnachrichten …), eigene Felder hakst du von Hand ab. Eine volle Reihe, Spalte oder Diagonale ist eine Linie, alle Felder sind volles Bingo. Gezählt wird ab dem Start der Runde; Test-Alerts zählen nicht."), 12));
            sp.Children.Add(new Border { Height = 8 });

            // Aufbau.
            var b = st.Aktuell.bingo;
            // The size chip stores 4 only for "4"; any other value becomes 3.
            sp.Children.Add(Zeile2(
                Feld(T("Größe"), Chips(new[] { "3", "4" }, new[] { "3 × 3", "4 × 4" }, b.groesse.ToString(CultureInfo.InvariantCulture),
                    v => st.Aendern(x => x.bingo.groesse = v == "4" ? 4 : 3), true)),
                Feld(T("Verteilung"), Schalter(T("Felder bei jedem Start mischen"), b.mischen, v => st.Aendern(x => x.bingo.mischen = v)))));

            // Liste der Felder; liegen mehr als die Größe reicht, zieht das Overlay zufällig (mit „Mischen“).
            var liste = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
            sp.Children.Add(Feld(T("Felder (mehr als nötig = Auswahl beim Mischen)"), liste));
            // Declared null first so the lambda can call itself from its own remove buttons.
            Action aufbauen = null;
            aufbauen = () =>
            {
                // The list is always rebuilt in full. After a removal every row's captured index
                // must match its new position, so a partial update would leave buttons pointing at
                // the wrong field.
                liste.Children.Clear();
                var felder = st.Aktuell.bingo.felder;
                for (int i = 0; i < felder.Count; i++)
                {
                    // i2 copies the loop counter because a for-loop variable is shared by all
                    // closures. Without the copy, every handler would see felder.Count once the
                    // loop ends.
                    int i2 = i; var f = felder[i2];
                    var zeile = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
                    var weg = new Button { Content = T("Entfernen"), Margin = new Thickness(8, 0, 0, 0) };
                    weg.Click += delegate { st.Aendern(x => x.bingo.felder.RemoveAt(i2)); aufbauen(); };
                    DockPanel.SetDock(weg, Dock.Right);
                    zeile.Children.Add(weg);
                    // Event fields store a target count and show a read-only label. An "eigene"
                    // field instead gets editable text of up to 40 characters.
                    if (f.art != "eigene")
                    {
                        // Ereignis-Felder zählen selbst: nur ein Ziel (z. B. 5 Follower), kein Text.
                        var ziel = ZahlEingabe(f.ziel, 1, 100000, v => st.Aendern(x => x.bingo.felder[i2].ziel = (int)Math.Round(v)));
                        ziel.Width = 110; DockPanel.SetDock(ziel, Dock.Right);
                        zeile.Children.Add(ziel);
                        zeile.Children.Add(new TextBlock { Text = T(BingoArtName(f.art)), FontSize = 13.5, Foreground = new SolidColorBrush(Color.FromRgb(0xF2, 0xF1, 0xFF)), VerticalAlignment = VerticalAlignment.Center });
                    }
                    else
                    {
                        zeile.Children.Add(Eingabe(f.text, 40, v => st.Aendern(x => x.bingo.felder[i2].text = v)));
                    }
                    liste.Children.Add(zeile);
                }
            };
            aufbauen();
            // Felder hinzufügen / Standardfelder wiederherstellen.
            string neuArt = "follow";
            sp.Children.Add(Feld(T("Neues Feld"), Chips(BingoFeld.Arten, BingoArtNamen.Select(T).ToArray(), neuArt, v => neuArt = v, true)));
            sp.Children.Add(Knopfreihe(
                Knopf(T("Feld hinzufügen"), delegate
                {
                    // The list is capped at 40 fields and further clicks are ignored. A new field
                    // starts with target 1, and only "eigene" gets default text.
                    if (st.Aktuell.bingo.felder.Count >= 40) return;
                    st.Aendern(x => x.bingo.felder.Add(new BingoFeld { art = neuArt, ziel = 1, text = neuArt == "eigene" ? T("Eigenes Feld") : "" }));
                    aufbauen();
                }),
                Knopf(T("Standard-Felder"), delegate { st.Aendern(x => x.bingo.felder = BingoEinst.Standard()); aufbauen(); })));

            // ----- Runde spielen -----
            // Spielstand.
            var status = StatusZeile();
            sp.Children.Add(status);
            var raster = new WrapPanel { Margin = new Thickness(0, 6, 0, 4) };
            sp.Children.Add(raster);
            sp.Children.Add(Knopfreihe(
                Knopf(T("Bingo starten"), delegate
                {
                    // Starten reports problems as ArgumentException, whose message is shown in
                    // yellow instead of escaping the click handler.
                    try { Zeile(status, Gruen, EventBingo.Starten()); }
                    catch (ArgumentException e) { Zeile(status, Gelb, e.Message); }
                }, true),
                Knopf(T("Beenden"), delegate { Zeile(status, Gruen, EventBingo.Beenden()); })));

            // Den Spielstand nur neu zeichnen, wenn er sich ändert, weil sonst die
            // eigenen Haken-Knöpfe unter der Maus verschwinden.
            string zuletzt = null;
            // The live state is a dictionary from EventBingo.Objekt. Its JSON text is the
            // signature. The casts below rely on the keys felder, laeuft, linien and voll, and on
            // art, text, stand, ziel and erledigt in each field.
            laufendeAnzeigen.Add(() =>
            {
                var obj = EventBingo.Objekt();
                var felder = ((IEnumerable)obj["felder"]).OfType<Dictionary<string, object>>().ToList();
                string signatur = Json.Text(obj);
                if (signatur == zuletzt) return;
                zuletzt = signatur;
                bool laeuft = (bool)obj["laeuft"];
                int erledigt = felder.Count(f => (bool)f["erledigt"]);
                // For example, a running round with 5 of 9 fields done and 1 line reads "läuft · 5
                // von 9 Feldern · 1 Linien". A full bingo adds its note.
                Zeile(status, laeuft ? Gruen : Grau,
                    laeuft ? T("läuft · {0} von {1} Feldern · {2} Linien", erledigt, felder.Count, ((ICollection)obj["linien"]).Count)
                           + ((bool)obj["voll"] ? " · " + T("volles Bingo!") : "")
                           : T("kein Bingo aktiv"));
                raster.Children.Clear();
                // With no round running the grid stays empty and only the grey status remains.
                if (!laeuft) return;
                for (int i = 0; i < felder.Count; i++)
                {
                    // nr is the 1-based position that Umschalten expects. A rejected toggle is
                    // ignored; a successful one changes the signature, so the grid is redrawn on
                    // the next run.
                    int nr = i + 1; var f = felder[i];
                    string text = (string)f["art"] == "eigene"
                        ? (string)f["text"]
                        : T(BingoArtName((string)f["art"])) + " " + f["stand"] + "/" + f["ziel"];
                    var kachel = new Button
                    {
                        Content = ((bool)f["erledigt"] ? "✓ " : "") + text,
                        Margin = new Thickness(0, 0, 6, 6), ToolTip = T("abhaken oder wieder öffnen")
                    };
                    kachel.Click += delegate { try { EventBingo.Umschalten(nr); } catch (ArgumentException) { } };
                    raster.Children.Add(kachel);
                }
            });

            // ----- Position und Adresse -----
            string pos = "or";
            // pos is captured by the address lambda, so the address always uses the current
            // choice. The default "or" is left out of the URL, and "ul" gives bingo.html?pos=ul.
            sp.Children.Add(Feld(T("Position"), Chips(Ecken4, Ecken4Namen.Select(T).ToArray(), pos, v => pos = v, true)));
            sp.Children.Add(AdressZeile(() => Basis() + "bingo.html" + (pos == "or" ? "" : "?pos=" + pos)));
            return Karte(T("Event-Bingo"), T("Felder füllen sich mit echten Ereignissen"), sp);
        }

        /// <summary>
        /// Settings go to st.Aktuell.zeitkapsel. Opening, emptying, counting and the object sent
        /// out all go through Zeitkapsel. The status line is shared by date errors, button results
        /// and the live signature.
        /// </summary>
        private UIElement KarteZeitkapsel()
        {
            var z = st.Aktuell.zeitkapsel;
            var sp = new StackPanel();
            sp.Children.Add(Leise(T("Dein Publikum hinterlässt Botschaften an die Zukunft: „!kapsel Text“ im Chat oder eine Kanalpunkte-Belohnung mit Texteingabe. Bis zum Öffnen sieht man im Overlay nur die Anzahl. Je Person eine Botschaft (eine neue ersetzt die alte), höchstens 500; Links und gesperrte Wörter fliegen raus. „!vergessen“ löscht die eigene Botschaft."), 12));
            sp.Children.Add(new Border { Height = 8 });
            // After the setting is stored, the current capsule object is sent under "zeitkapsel"
            // so listeners see the new state at once.
            sp.Children.Add(Schalter(T("Zeitkapsel annehmen"), z.aktiv, v =>
            {
                st.Aendern(x => x.zeitkapsel.aktiv = v);
                Zentrale.Senden("zeitkapsel", Zeitkapsel.Objekt());
            }));
            var status = StatusZeile();
            sp.Children.Add(Zeile2(
                Feld(T("Öffnet sich am (JJJJ-MM-TT, leer = nur von Hand)"),
                     Eingabe(z.oeffnenAm, 10, v =>
                     {
                         // An empty value or an exact yyyy-MM-dd date is accepted. A single-digit
                         // month fails because MM needs two digits. Invalid input only shows a
                         // yellow hint and stores nothing.
                         bool gut = v.Trim().Length == 0 || DateTime.TryParseExact(v.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
                         if (!gut) { Zeile(status, Gelb, T("Datum bitte als JJJJ-MM-TT, z. B. 2026-12-31")); return; }
                         st.Aendern(x => x.zeitkapsel.oeffnenAm = v.Trim());
                         Zentrale.Senden("zeitkapsel", Zeitkapsel.Objekt());
                     })),
                Feld(T("Kanalpunkte-Belohnung (Titel, leer = keine)"),
                     Eingabe(z.kanalpunkteTitel, 100, v => st.Aendern(x => x.zeitkapsel.kanalpunkteTitel = v)))));
            // Message length runs from 20 to 500 characters in steps of 10.
            sp.Children.Add(Zeile2(
                Feld(T("Höchstens Zeichen je Botschaft"), NeuesZahlfeld(z.maxZeichen, 20, 500, 10, v => st.Aendern(x => x.zeitkapsel.maxZeichen = v))),
                Feld(T("Gesperrte Wörter (durch Komma getrennt)"), Eingabe(z.gesperrt, 2000, v => st.Aendern(x => x.zeitkapsel.gesperrt = v)))));
            sp.Children.Add(Leise(T("Am eingestellten Tag öffnet sie sich beim Start der ersten Sitzung („Stream gestartet“) von selbst."), 11.5));
            status.Margin = new Thickness(0, 10, 0, 4);
            sp.Children.Add(status);
            sp.Children.Add(Knopfreihe(
                Knopf(T("Jetzt öffnen"), delegate { try { Zeile(status, Gruen, Zeitkapsel.Oeffnen()); } catch (ArgumentException e) { Zeile(status, Gelb, e.Message); } }, true),
                Knopf(T("Leeren und neu versiegeln"), delegate
                {
                    // Any answer other than OK, including closing the box, leaves the messages
                    // untouched.
                    if (MessageBox.Show(this, T("Alle Botschaften der Zeitkapsel löschen? Das lässt sich nicht rückgängig machen."),
                        "GlowCast", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
                    Zeitkapsel.Leeren();
                })));
            string zuletzt = null;
            // The signature combines open or sealed with the count, or "aus" with the count when
            // accepting is switched off. Because it redraws only on change, a button message stays
            // visible until the state or count next changes.
            laufendeAnzeigen.Add(() =>
            {
                string signatur = (Zeitkapsel.Offen ? T("offen") : T("versiegelt")) + " · " + T("{0} Botschaften", Zeitkapsel.Anzahl);
                if (!st.Aktuell.zeitkapsel.aktiv)
                    signatur = T("aus") + " · " + T("{0} Botschaften", Zeitkapsel.Anzahl);
                if (signatur == zuletzt) return;
                zuletzt = signatur;
                Zeile(status, st.Aktuell.zeitkapsel.aktiv ? Gruen : Grau, signatur);
            });
            // Same scheme as the bingo card, except the default corner here is "ul", which is left
            // out of the URL.
            string pos = "ul";
            sp.Children.Add(Feld(T("Position"), Chips(Ecken4, Ecken4Namen.Select(T).ToArray(), pos, v => pos = v, true)));
            sp.Children.Add(AdressZeile(() => Basis() + "zeitkapsel.html" + (pos == "ul" ? "" : "?pos=" + pos)));
            return Karte(T("Zeitkapsel"), T("Botschaften des Chats an die Zukunft"), sp);
        }
    }
}
