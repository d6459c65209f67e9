/*
 * Builds five settings cards for the studio window: live subtitles, alert direction, GhostHUD
 * scene rules, alert control and the subathon timer. Each card method reads the current settings
 * from st.Aktuell to fill its controls and writes every change back through st.Aendern, with a
 * lambda that edits one field of the settings object. The live parts of a card are delegates added
 * to laufendeAnzeigen. They read outside state (Untertitel, st.Obs, AlertSteuerung, Subathon) and
 * repaint a status line. Several of them keep the last text or a signature string in a captured
 * variable and skip work when nothing changed. Every card ends by wrapping its panel with a title
 * and subtitle through Karte.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace ElraVel
{
    public partial class StudioFenster : Window
    {
        /// <summary>
        /// Builds the subtitle card. Switches and chips take their start values from the snapshot
        /// li. Afterwards only the status line and the settings button are repainted, by the
        /// delegate added to laufendeAnzeigen.
        /// </summary>
        private UIElement KarteUntertitel()
        {
            var li = st.Aktuell.liveUntertitel;
            var panel = new StackPanel();
            panel.Children.Add(Leise(T("Was du sagst, erscheint als Untertitel im Stream, im Stil deines Designs. Gut für Zuschauer ohne Ton, für Hörgeschädigte und für TikTok, wo viele stumm schauen. GlowCast hört dafür auf dein Standard-Mikrofon von Windows, solange der Schalter an ist. Gespeichert wird nichts."), 12));
            var status = StatusZeile();
            status.Margin = new Thickness(0, 10, 0, 6);
            panel.Children.Add(status);
            // Starts collapsed. The refresh delegate shows it only while subtitles are on and the
            // recognizer reports the state "privatsphaere".
            var einstellungen = new Button { Content = T("Windows-Einstellung öffnen"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 8), Visibility = Visibility.Collapsed };
            einstellungen.Click += (s, e) => Untertitel.PrivatsphaereOeffnen();
            panel.Children.Add(einstellungen);
            panel.Children.Add(Schalter(T("Live-Untertitel einschalten"), li.aktiv, v => st.Aendern(x => x.liveUntertitel.aktiv = v)));
            panel.Children.Add(Feld(T("Erkennung"), Chips(new[] { "windows", "offline" }, new[] { T("genau (Windows-Spracherkennung)"), T("offline (ungenauer)") }, li.art, v => st.Aendern(x => x.liveUntertitel.art = v), true)));
            panel.Children.Add(Leise(T("„Genau“ nutzt die Spracherkennung von Windows. Dafür muss in Windows die Online-Spracherkennung an sein; die Sprache verarbeitet dann Microsoft. „Offline“ bleibt ganz auf deinem PC, versteht aber deutlich weniger."), 11.5));
            var adresse = new ContentControl();
            // Reads st.Aktuell at call time, not li, and is called after st.Aendern in the
            // position callback. With pos "oben" the address gets "?pos=oben". Any other value
            // gives the bare untertitel.html address.
            Action adresseSetzen = () => adresse.Content = Kopierfeld(Basis() + "untertitel.html" + (st.Aktuell.liveUntertitel.pos == "oben" ? "?pos=oben" : ""), false);
            panel.Children.Add(Zeile2(Feld(T("Position"), Chips(new[] { "unten", "oben" }, new[] { T("unten"), T("oben") }, li.pos, v => { st.Aendern(x => x.liveUntertitel.pos = v); adresseSetzen(); }, true)), Feld(T("Satz stehen lassen (Sekunden)"), NeuesZahlfeld(li.haltenSek, 2, 15, 1, v => st.Aendern(x => x.liveUntertitel.haltenSek = v)))));
            // Called once here so the copy field holds an address before any position chip is
            // clicked.
            adresseSetzen();
            panel.Children.Add(Feld(T("Als Browserquelle in OBS (1920 × 1080)"), adresse));
            // Captured by the refresh delegate and holds the last status text. The status line and
            // the button are touched only when that text differs.
            string zuletzt = null;
            laufendeAnzeigen.Add(() =>
            {
                var u = st.Aktuell.liveUntertitel;
                var zust = Untertitel.Zustand;
                var text = Untertitel.LetzterText;
                // Maps the recognizer state to a status text; if subtitles are off, the text is
                // "aus" whatever the state. For error states the first eight characters are cut
                // off, so "fehler: timeout" shows "timeout". Math.Min keeps Substring in range for
                // shorter states, so plain "fehler" gives an empty detail. Any state not listed
                // also falls back to "aus".
                var z = !u.aktiv ? T("aus") :
                    zust == "laeuft" ? (text == null ? T("Hört zu – sag etwas") : T("Zuletzt: „{0}“", text)) :
                    zust == "startet" ? T("Startet …") :
                    zust == "privatsphaere" ? T("In Windows ist die Online-Spracherkennung aus. Schalte sie ein (Knopf unten) oder wähle „offline“.") :
                    zust == "keinmikro" ? T("Kein Mikrofon gefunden. Prüfe in Windows das Standard-Aufnahmegerät und ob Apps das Mikrofon nutzen dürfen.") :
                    zust.StartsWith("fehler", StringComparison.Ordinal) ? T("Fehler: {0}", zust.Substring(Math.Min(zust.Length, 8))) : T("aus");
                if (z == zuletzt) return;
                zuletzt = z;
                // Grey when off, green only in state "laeuft", and yellow for every other state,
                // including errors and missing microphone.
                Zeile(status, !u.aktiv ? Grau : zust == "laeuft" ? Gruen : Gelb, z);
                einstellungen.Visibility = u.aktiv && zust == "privatsphaere" ? Visibility.Visible : Visibility.Collapsed;
            });
            return Karte(T("Live-Untertitel"), T("deine Stimme als Text im Stream"), panel);
        }

        /// <summary>
        /// Builds the alert direction card: on/off switch, bundling and follow-wave times, a
        /// priority per media type and a test button.
        /// </summary>
        private UIElement KarteRegie()
        {
            var ar = st.Aktuell.alertRegie;
            var panel = new StackPanel();
            panel.Children.Add(Leise(T("Statt einer Flut einzelner Popups: Sub-Geschenke, TikTok-Geschenke und Bits derselben Person kurz hintereinander werden ein Alert mit Summe, eine Follow-Welle erscheint gesammelt („Anna und 11 weitere“), und wichtige Alerts wie Raids überholen wartende. Gezählt wird trotzdem jeder einzelne (Ziele, Timer, Bestenliste)."), 12));
            panel.Children.Add(new Border { Height = 8 });
            panel.Children.Add(Schalter(T("Alert-Regie einschalten"), ar.aktiv, v => st.Aendern(x => x.alertRegie.aktiv = v)));
            // Both fields accept 0, which the labels describe as off. Bundling is entered in
            // milliseconds and the follow wave in seconds.
            panel.Children.Add(Zeile2(Feld(T("Gleiche Person bündeln (Millisekunden, 0 = aus)"), NeuesZahlfeld(ar.buendelnMs, 0, 10000, 250, v => st.Aendern(x => x.alertRegie.buendelnMs = v))), Feld(T("Follow-Welle sammeln (Sekunden, 0 = aus)"), NeuesZahlfeld(ar.folgePauseSek, 0, 600, 5, v => st.Aendern(x => x.alertRegie.folgePauseSek = v)))));
            panel.Children.Add(Ueberschrift(T("Vorrang (0 = normal, 3 = immer zuerst)"), 6));
            var wrap = new WrapPanel { Margin = new Thickness(0, 2, 0, 6) };
            // One priority chip group per entry in MedienArten, each in its own 220-wide block of
            // the wrap panel.
            foreach (var art in MedienArten)
            {
                // The local copy is what the chip callback captures, so each callback writes the
                // priority of its own media type.
                var a = art;
                var kartenteil = new StackPanel { Width = 220, Margin = new Thickness(0, 0, 14, 8) };
                kartenteil.Children.Add(Leise(T(ArtName(a)), 12));
                // The current priority comes from AlertRegie.Prio and is shown as an
                // invariant-culture string. The chosen chip is parsed back into prio[a]. The chip
                // values are only "0" to "3", so choosing "2" for a type stores the integer 2.
                kartenteil.Children.Add(Chips(new[] { "0", "1", "2", "3" }, new[] { "0", "1", "2", "3" }, AlertRegie.Prio(ar, a).ToString(CultureInfo.InvariantCulture), v => st.Aendern(x => x.alertRegie.prio[a] = int.Parse(v, CultureInfo.InvariantCulture)), true));
                wrap.Children.Add(kartenteil);
            }
            panel.Children.Add(wrap);
            var test = new Button { Content = T("Test: Follow-Welle und Geschenke"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 2, 0, 4), ToolTip = T("Schickt 8 Test-Follows und 3 Test-Geschenke derselben Person durch die Regie (zählt nicht)") };
            test.Click += delegate
            {
                // Sends three gift alerts from the same sender, each with the value 5, then eight
                // follows with different names. All go through Zentrale.Senden as "alert" and
                // carry both the test and regieTest flags. The gifts go first, then the follows,
                // in array order.
                var namen = new[] { "Anna", "Ben", "Cem", "Dana", "Emil", "Fiona", "Goran", "Hanna" };
                for (var i = 0; i < 3; i++)
                { var o = Ereignis.Alert("geschenk", "twitch", "NeonFuchs", 5, null, null); o["test"] = true; o["regieTest"] = true; Zentrale.Senden("alert", o); }
                foreach (var n in namen)
                { var o = Ereignis.Alert("follow", "twitch", n); o["test"] = true; o["regieTest"] = true; Zentrale.Senden("alert", o); }
            };
            panel.Children.Add(test);
            return Karte(T("Alert-Regie"), T("bündeln, sammeln, Vorrang"), panel);
        }

        /// <summary>
        /// Builds the GhostHUD card: a status line, the on/off switch, and one row per OBS scene
        /// with the two rule switches.
        /// </summary>
        private UIElement KarteGhost()
        {
            var obs = st.Obs;
            var panel = new StackPanel();
            panel.Children.Add(Leise(T("Deine Overlays richten sich nach der laufenden OBS-Szene: In einer Spielszene können Chat, Labels, Ziele und Hype zurücktreten, und Alerts warten, bis du wieder in einer anderen Szene bist. Erkannt wird nur der Szenenname, gezählt wird weiter alles."), 12));
            var status = StatusZeile();
            status.Margin = new Thickness(0, 10, 0, 6);
            panel.Children.Add(status);
            panel.Children.Add(Schalter(T("GhostHUD einschalten"), st.Aktuell.ghost.aktiv, v => st.Aendern(x => x.ghost.aktiv = v)));
            var liste = new StackPanel();
            panel.Children.Add(liste);
            Action aufbauen = null;
            // Rebuilds the scene rows. It starts from the scene list reported by OBS and appends
            // scenes that have a stored rule but are not in that list, so their rules stay
            // editable. The Contains check keeps a scene from appearing twice. With no names at
            // all, only a hint to connect OBS is shown.
            aufbauen = delegate
            {
                liste.Children.Clear();
                var namen = obs.SzenenListe.ToList();
                foreach (var r in st.Aktuell.ghost.szenen)
                    if (!namen.Contains(r.szene)) namen.Add(r.szene);
                if (namen.Count == 0)
                {
                    liste.Children.Add(Hinweis(T("Mit OBS verbinden (Reiter „OBS“), dann erscheinen hier deine Szenen.")));
                    return;
                }
                foreach (var name in namen)
                {
                    var n = name;
                    // When a scene has no stored rule, a throwaway GhostRegel with both flags
                    // false only seeds the switches. Nothing is stored until a switch calls
                    // RegelSetzen.
                    var rgl = GhostHud.Regel(st.Aktuell.ghost, n) ?? new GhostRegel { szene = n };
                    var zeile = new DockPanel { Margin = new Thickness(0, 0, 0, 2) };
                    // Each switch passes null for the other flag, so RegelSetzen changes only the
                    // flag that was toggled.
                    var sw1 = Schalter(T("Alerts halten"), rgl.halten, v => RegelSetzen(n, v, null));
                    var sw2 = Schalter(T("ruhig"), rgl.ruhig, v => RegelSetzen(n, null, v));
                    sw1.Width = 170;
                    sw2.Width = 120;
                    // Both switches dock right. sw2 is added first and so sits at the far right,
                    // with sw1 to its left. The scene name, added last, fills the remaining space
                    // because it is the last child of the DockPanel.
                    DockPanel.SetDock(sw2, Dock.Right);
                    DockPanel.SetDock(sw1, Dock.Right);
                    zeile.Children.Add(sw2);
                    zeile.Children.Add(sw1);
                    zeile.Children.Add(new TextBlock { Text = n, FontSize = 13.5, Foreground = new SolidColorBrush(Color.FromRgb(242, 241, 255)), VerticalAlignment = VerticalAlignment.Top, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 3, 10, 12) });
                    liste.Children.Add(zeile);
                }
            };
            aufbauen();
            string zuletzt = null;
            // Signature of the OBS scene list at build time. The refresh delegate rebuilds the
            // rows only when the joined names differ from it.
            string szenenSig = string.Join("|", obs.SzenenListe);
            laufendeAnzeigen.Add(delegate
            {
                var sig = string.Join("|", obs.SzenenListe);
                if (sig != szenenSig) { szenenSig = sig; aufbauen(); }
                var g = st.Aktuell.ghost;
                var aktuelle = obs.ProgrammSzene;
                var r = GhostHud.Regel(g, aktuelle);
                string z;
                // Checks in order: no OBS connection, then GhostHUD off, then the rule for the
                // current program scene. A rule with both flags false counts as normal.
                if (!obs.Verbunden)
                    z = T("Braucht die OBS-Verbindung (Reiter „OBS“)");
                else if (!g.aktiv)
                    z = T("aus");
                else if (r == null || (!r.halten && !r.ruhig))
                    z = T("„{0}“: normal", aktuelle);
                else
                    z = T("„{0}“: {1}", aktuelle, string.Join(", ", new[] { r.halten ? T("Alerts halten") : null, r.ruhig ? T("ruhig") : null }.Where(x => x != null)));
                if (z == zuletzt) return;
                zuletzt = z;
                // Grey when disconnected or off, yellow when the current scene has an active flag,
                // otherwise green.
                Zeile(status, !obs.Verbunden || !g.aktiv ? Grau : r != null && (r.halten || r.ruhig) ? Gelb : Gruen, z);
            });
            return Karte("GhostHUD", T("Overlays je OBS-Szene"), panel);
        }

        /// <summary>
        /// Changes one or both flags of a scene rule inside st.Aendern. The rule is found by exact
        /// scene name or created, and a null argument leaves that flag as it is. A rule whose flags
        /// are both false is removed, so the stored list only holds scenes with at least one flag
        /// set. Setting halten true and later false, with ruhig false, creates the rule and then
        /// deletes it again.
        /// </summary>
        private void RegelSetzen(string szene, bool? halten, bool? ruhig)
        {
            st.Aendern(delegate (Einstellungen x)
            {
                var r = x.ghost.szenen.FirstOrDefault(g => g.szene == szene);
                if (r == null) { r = new GhostRegel { szene = szene }; x.ghost.szenen.Add(r); }
                if (halten != null) r.halten = halten.Value;
                if (ruhig != null) r.ruhig = ruhig.Value;
                if (!r.halten && !r.ruhig) x.ghost.szenen.Remove(r);
            });
        }

        /// <summary>
        /// Builds the alert control card: pause, skip and clear buttons plus the list of recent
        /// alerts with a repeat button each.
        /// </summary>
        private UIElement KarteAlertSteuerung()
        {
            var panel = new StackPanel();
            panel.Children.Add(Leise(T("Für den laufenden Stream: Ein Alert war zu laut oder kam zur falschen Zeit? Überspringen. Gerade kein guter Moment? Pausieren, die Alerts warten und kommen danach der Reihe nach. Wiederholungen zählen nicht doppelt (Ziele, Timer, Bestenliste)."), 12));
            var status = StatusZeile();
            status.Margin = new Thickness(0, 10, 0, 4);
            panel.Children.Add(status);
            var pause = new Button { Content = T("Pausieren"), Style = (Style)Resources["Primaer"] };
            var skip = new Button { Content = T("Überspringen"), ToolTip = T("Beendet den gerade gezeigten Alert sofort") };
            var leer = new Button { Content = T("Warteschlange leeren"), ToolTip = T("Verwirft alle Alerts, die noch warten") };
            // Toggles the manual pause by passing the opposite of VonHand. The button label is set
            // afterwards by the refresh delegate, not here.
            pause.Click += (s, e) => AlertSteuerung.PauseSetzen(!AlertSteuerung.VonHand);
            skip.Click += (s, e) => AlertSteuerung.Ueberspringen();
            leer.Click += (s, e) => AlertSteuerung.Leeren();
            panel.Children.Add(Knopfreihe(pause, skip, leer));
            panel.Children.Add(Ueberschrift(T("Letzte Alerts"), 6));
            var liste = new StackPanel();
            panel.Children.Add(liste);
            string zuletzt = null;
            laufendeAnzeigen.Add(delegate
            {
                var h = AlertSteuerung.VonHand;
                var geh = AlertSteuerung.Gehalten;
                // Manual pause wins over the GhostHUD hold in colour and text. Status and pause
                // label are rewritten on every refresh, and only the list below is guarded by the
                // signature.
                Zeile(status, h || geh ? Gelb : Gruen, h ? T("Alerts pausiert: neue warten, bis du fortsetzt") : geh ? T("Alerts warten: GhostHUD hält sie in dieser OBS-Szene") : T("Alerts laufen"));
                pause.Content = h ? T("Fortsetzen") : T("Pausieren");
                var v = AlertSteuerung.Verlauf();
                // The signature joins time and name of every history entry. The list is rebuilt
                // only when it changes.
                var sig = string.Join("|", v.Select(x => Json.Str(x, "zeit") + Json.Str(x, "name")));
                if (sig == zuletzt) return;
                zuletzt = sig;
                liste.Children.Clear();
                if (v.Count == 0) { liste.Children.Add(Leise(T("Noch keine Alerts seit dem Start von {0}.", "GlowCast"), 12)); return; }
                // Shows at most the first eight entries of the history.
                for (var i = 0; i < Math.Min(8, v.Count); i++)
                {
                    // A copy of i, because a for loop shares one variable across iterations.
                    // Without it, every button would pass the loop's final value. The index refers
                    // to the entry's position in the history when the list was built.
                    var nr = i;
                    var e = v[i];
                    var zeile = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
                    var b = new Button { Content = T("Wiederholen"), Padding = new Thickness(10, 3, 10, 4) };
                    b.Click += (s, ev) => AlertSteuerung.Wiederholen(nr);
                    DockPanel.SetDock(b, Dock.Right);
                    zeile.Children.Add(b);
                    // The time is parsed with the invariant culture. A missing or unreadable time
                    // leaves the time column empty.
                    var zeit = DateTimeOffset.TryParse(Json.Str(e, "zeit"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var z) ? Uhrzeit(z) : "";
                    // An entry counts as a test if its "test" value is the boolean true or its
                    // type is "test".
                    var istTest = Json.Hole(e, "test") as bool? == true || Json.Str(e, "art") == "test";
                    zeile.Children.Add(new TextBlock { Text = zeit + "  " + (Json.Str(e, "name") ?? "") + " · " + T(ArtName(Json.Str(e, "art"))) + (istTest ? " (" + T("Test") + ")" : ""), FontSize = 13, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
                    liste.Children.Add(zeile);
                }
            });
            return Karte(T("Alert-Steuerung"), T("wiederholen, überspringen, pausieren"), panel);
        }

        /// <summary>
        /// Formats seconds as h:mm:ss after rounding to whole seconds and clamping negatives to 0.
        /// Hours come from TotalHours, so they do not wrap at 24. 3725.6 rounds to 3726 and gives
        /// "1:02:06", and 90000 gives "25:00:00". Math.Round rounds halves to even, so 2.5 becomes
        /// 2.
        /// </summary>
        private static string Dauer(double sek)
        {
            var s = TimeSpan.FromSeconds(Math.Max(0, Math.Round(sek)));
            return ((int)s.TotalHours).ToString(CultureInfo.InvariantCulture) + ":" + s.Minutes.ToString("00") + ":" + s.Seconds.ToString("00");
        }

        /// <summary>
        /// Builds the subathon timer card: the time settings, the control buttons, a live status
        /// line and the overlay address with a position choice.
        /// </summary>
        private UIElement KarteTimer()
        {
            var su = st.Aktuell.subathon;
            var panel = new StackPanel();
            panel.Children.Add(Leise(T("Ein Timer, der rückwärts läuft. Jede Unterstützung gibt Zeit dazu, so lange, bis er abläuft. Test-Alerts und Wiederholungen zählen nicht. Der Stand übersteht einen Neustart von {0}.", "GlowCast"), 12));
            panel.Children.Add(new Border { Height = 8 });
            panel.Children.Add(Zeile3(Feld(T("Startzeit (Minuten)"), NeuesZahlfeld(su.startMinuten, 1, 1440, 15, v => st.Aendern(x => x.subathon.startMinuten = v))), Feld(T("Höchstens (Stunden, 0 = offen)"), NeuesZahlfeld(su.maxStunden, 0, 720, 1, v => st.Aendern(x => x.subathon.maxStunden = v))), Feld(T("Sekunden je Follow"), NeuesZahlfeld(su.follow, 0, 86400, 10, v => st.Aendern(x => x.subathon.follow = v)))));
            panel.Children.Add(Zeile3(Feld(T("Sekunden je Sub oder Mitglied"), NeuesZahlfeld(su.sub, 0, 86400, 30, v => st.Aendern(x => x.subathon.sub = v))), Feld(T("Sekunden je 100 Bits"), NeuesZahlfeld(su.bits100, 0, 86400, 10, v => st.Aendern(x => x.subathon.bits100 = v))), Feld(T("Sekunden je 1 € Spende"), NeuesZahlfeld(su.spende1, 0, 86400, 10, v => st.Aendern(x => x.subathon.spende1 = v)))));
            panel.Children.Add(Zeile2(Feld(T("Sekunden je 100 TikTok-Diamanten"), NeuesZahlfeld(su.tiktok100, 0, 86400, 10, v => st.Aendern(x => x.subathon.tiktok100 = v))), Feld(T("Sekunden je Raid"), NeuesZahlfeld(su.raid, 0, 86400, 30, v => st.Aendern(x => x.subathon.raid = v)))));
            var status = StatusZeile();
            panel.Children.Add(status);
            var start = new Button { Content = T("Starten"), Style = (Style)Resources["Primaer"] };
            var pause = new Button { Content = T("Pausieren") };
            var plus = new Button { Content = T("+5 Min.") };
            var minus = new Button { Content = T("−5 Min.") };
            var ende = new Button { Content = T("Beenden") };
            start.Click += delegate
            {
                // Asks for confirmation only while a timer is running. The start length is read
                // from the current settings at click time, not from the snapshot su.
                if (Subathon.Laeuft && MessageBox.Show(this, T("Den laufenden Timer neu starten? Die bisherige Zeit geht verloren."), "GlowCast", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) return;
                Subathon.Starten(st.Aktuell.subathon.startMinuten);
            };
            pause.Click += (s, e) => { if (Subathon.Pausiert) Subathon.Fortsetzen(); else Subathon.Pausieren(); };
            // Adds 300 seconds, which is five minutes, with the label "Streamer" and the source
            // "hand". The minus button passes -300.
            plus.Click += (s, e) => Subathon.Plus(300, T("Streamer"), "hand");
            minus.Click += (s, e) => Subathon.Plus(-300, T("Streamer"), "hand");
            ende.Click += delegate { if (MessageBox.Show(this, T("Timer beenden und ausblenden?"), "GlowCast", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK) Subathon.Beenden(); };
            panel.Children.Add(Knopfreihe(start, pause, plus, minus, ende));
            laufendeAnzeigen.Add(() =>
            {
                var l = Subathon.Laeuft;
                var p = Subathon.Pausiert;
                var rest = Subathon.Rest;
                // Total seconds come from the "gesamtSek" field of Subathon.Objekt(), with 0 when
                // the field is missing or not a number.
                var gesamt = Json.Zahl(Json.Hole(Subathon.Objekt(), "gesamtSek")) ?? 0;
                // Grey when stopped, yellow when paused, red when the rest is zero or below,
                // otherwise green. Paused wins over expired, and the text uses the same order.
                Zeile(status, !l ? Grau : p ? Gelb : rest <= 0 ? Rot : Gruen,
                    !l ? T("Timer steht") : ((p ? T("pausiert") : rest <= 0 ? T("abgelaufen") : T("läuft")) + " · " + T("noch {0}", Dauer(rest)) + " · " + T("insgesamt {0}", Dauer(gesamt))));
                // Pause, plus, minus and end are enabled only while a timer runs. Start stays
                // enabled and changes its label to restart.
                pause.IsEnabled = plus.IsEnabled = minus.IsEnabled = ende.IsEnabled = l;
                pause.Content = p ? T("Fortsetzen") : T("Pausieren");
                start.Content = l ? T("Neu starten") : T("Starten");
            });
            // The overlay position lives only in this local variable, starts at "om" and is not
            // stored in the settings. The address is handed over as a lambda that reads pos at
            // call time.
            var pos = "om";
            panel.Children.Add(Feld(T("Position"), Chips(Ecken6, Ecken6Namen.Select(T).ToArray(), pos, v => pos = v, true)));
            panel.Children.Add(AdressZeile(() => Basis() + "timer.html?pos=" + pos));
            return Karte(T("Subathon-Timer"), T("jede Unterstützung verlängert den Stream"), panel);
        }
    }
}
