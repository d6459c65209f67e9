/*
 * Builds the statistics, text and connection cards of the studio window. Statistics entries are
 * dictionaries read through the Statistik helpers: Ueberblick compares two 30-day windows, Tabelle
 * lists the entries, and the Demo methods build entries of the same kind with fixed numbers.
 * KatalogLaden fills the static katalog and katalogSeiten once; OrtName and TextZeile read them,
 * so KarteAlleTexte loads the catalog before anything else uses it. Custom texts go through
 * st.Aendern into texteEigen, keyed by the German text. The TikFinity and Twitch cards attach
 * their change handlers once, guarded by flags, and route status updates through the window's
 * Dispatcher.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Globalization.NumberFormatting;
using Windows.Media.SpeechSynthesis;
using Windows.Storage.Streams;

namespace ElraVel
{
    public partial class StudioFenster : Window
    {
        FrameworkElement Ueberblick(List<Dictionary<string, object>> alle, string w)
        {
            // The time is read once, so both windows share exactly the same boundaries.
            DateTimeOffset jetzt = DateTimeOffset.Now;
            // zeitraum(von, bis) keeps entries that start after now minus bis days and no later
            // than now minus von days; entries without a start are dropped. A stream exactly 30
            // days old therefore falls into davor, not into letzte.
            Func<int, int, List<Dictionary<string, object>>> zeitraum = (von, bis) =>
                alle.Where(e => { DateTimeOffset? s = Statistik.Start(e); return s != null && s > jetzt.AddDays(-bis) && s <= jetzt.AddDays(-von); }).ToList();
            List<Dictionary<string, object>> letzte = zeitraum(0, 30), davor = zeitraum(30, 60);
            // Returning early keeps Average from running on an empty sequence, where LINQ throws;
            // the caller gets an empty Border.
            if (letzte.Count == 0) return new Border();
            double spitzeSchnitt = letzte.Average(e => Statistik.Wert(e, "zuschauerSpitze", w));
            double neue = letzte.Sum(e => Statistik.Wert(e, "follower", w));
            // Minutes are summed, then converted to hours; 150 plus 75 minutes gives 3.75, shown
            // as "3.8" by the "0.#" format.
            double stunden = letzte.Sum(e => Statistik.Minuten(e)) / 60.0;
            string satz = T("Letzte 30 Tage: {0} Streams, {1} Stunden, im Schnitt {2} Zuschauer in der Spitze, {3} neue Follower.",
                letzte.Count, stunden.ToString("0.#", StatKultur), StatZahl(spitzeSchnitt), StatZahl(neue));
            if (davor.Count > 0)
            {
                double altSchnitt = davor.Average(e => Statistik.Wert(e, "zuschauerSpitze", w));
                // A previous average of zero would divide by zero, so the comparison is then left
                // out.
                if (altSchnitt > 0)
                {
                    // Example: an earlier average of 200 and a current one of 250 give +25 %, and
                    // 150 gives −25 %. The sign is written separately and the value goes through
                    // Math.Abs, so a typographic minus appears instead of a hyphen.
                    double prozent = (spitzeSchnitt - altSchnitt) / altSchnitt * 100;
                    satz += " " + T("Zuschauer-Spitze gegenüber den 30 Tagen davor: {0}.",
                        (prozent >= 0 ? "+" : "−") + Math.Abs(prozent).ToString("0", StatKultur) + " %");
                }
            }
            return Hinweis(satz);
        }

        /// <summary>
        /// Returns a seven-column star grid: row 0 holds the header, and every entry adds one row
        /// with a separator line and seven cells. w is only passed on to Statistik.Wert.
        /// </summary>
        FrameworkElement Tabelle(List<Dictionary<string, object>> eintraege, string w)
        {
            Grid g = new Grid { Margin = new Thickness(0, 12, 0, 0) };
            string[] kopf = { T("Stream"), T("Dauer"), T("Zuschauer"), T("Follower"), T("Subs"), T("Chat"), T("Spenden") };
            double[] breiten = { 1.6, 0.8, 0.9, 0.8, 0.7, 0.8, 1.3 };
            foreach (double br in breiten) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(br, GridUnitType.Star) });
            // Header cells (fett) are smaller, semibold and grey; the stream and donation columns
            // (0 and 6) are left-aligned and the numbers right-aligned.
            Action<int, int, string, bool> zelle = (zeile, spalte, text, fett) =>
            {
                TextBlock t = new TextBlock { Text = text, FontSize = fett ? 11.5 : 12.5,
                    Margin = new Thickness(0, 5, 8, 5), TextTrimming = TextTrimming.CharacterEllipsis,
                    HorizontalAlignment = spalte == 0 || spalte == 6 ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                    Foreground = fett ? new SolidColorBrush(Color.FromRgb(154, 160, 189)) : new SolidColorBrush(Color.FromRgb(232, 234, 246)) };
                if (fett) t.FontWeight = FontWeights.SemiBold;
                Grid.SetRow(t, zeile);
                Grid.SetColumn(t, spalte);
                g.Children.Add(t);
            };
            g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int i = 0; i < kopf.Length; i++) zelle(0, i, kopf[i], true);
            // Entry rows start at 1 because row 0 belongs to the header, and each RowDefinition is
            // added before its cells are placed.
            int zeilenNummer = 1;
            foreach (Dictionary<string, object> e in eintraege)
            {
                g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // The line shares its row with the cells and spans every column, so its top border
                // draws a separator above each entry.
                Border linie = new Border { BorderBrush = Widgets.Glas.Weiss(20), BorderThickness = new Thickness(0, 1, 0, 0) };
                Grid.SetRow(linie, zeilenNummer);
                Grid.SetColumnSpan(linie, kopf.Length);
                g.Children.Add(linie);
                DateTimeOffset? start = Statistik.Start(e);
                // A missing start shows "?"; otherwise local time is used with an English or
                // German pattern depending on Sprache.Aktuell.
                zelle(zeilenNummer, 0, start == null ? "?" : start.Value.ToLocalTime().ToString(Sprache.Aktuell == "en" ? "ddd M/d, h:mm tt" : "ddd d.M., HH:mm", StatKultur), false);
                zelle(zeilenNummer, 1, StatDauer(Statistik.Minuten(e)), false);
                zelle(zeilenNummer, 2, StatZahl(Statistik.Wert(e, "zuschauerSpitze", w)), false);
                zelle(zeilenNummer, 3, StatZahl(Statistik.Wert(e, "follower", w)), false);
                zelle(zeilenNummer, 4, StatZahl(Statistik.Wert(e, "subs", w)), false);
                zelle(zeilenNummer, 5, StatZahl(Statistik.Wert(e, "chat", w)), false);
                zelle(zeilenNummer, 6, StatSpenden(Statistik.Spenden(e)), false);
                zeilenNummer++;
            }
            return g;
        }

        void CsvSpeichern(List<Dictionary<string, object>> alle)
        {
            // Does nothing while snapshot is set.
            if (snapshot != null) return;
            SaveFileDialog d = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "GlowCast-Statistik-" + DateTime.Now.ToString("yyyy-MM-dd") + ".csv", Title = T("Als CSV speichern") };
            if (d.ShowDialog(this) != true) return;
            // UTF8Encoding(true) writes a byte order mark. Write errors are shown as a warning box
            // instead of being thrown.
            try { File.WriteAllText(d.FileName, Statistik.Csv(alle), new UTF8Encoding(true)); }
            catch (Exception ex) { MessageBox.Show(this, T("Speichern fehlgeschlagen: {0}", ex.Message), "GlowCast", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        /// <summary>
        /// Builds one entry dictionary: start and end stamps via Json.Zeit, minutes, chat, peak
        /// viewers, a nested summen map with raids fixed at 1, and a spenden map that holds EUR
        /// only when eur is positive and is empty otherwise.
        /// </summary>
        static Dictionary<string, object> DemoEintrag(DateTimeOffset start, double minuten, double spitze, double fol, double subs, double chat, double eur, double bits)
        {
            return new Dictionary<string, object>
            {
                { "start", Json.Zeit(start) }, { "ende", Json.Zeit(start.AddMinutes(minuten)) },
                { "minuten", minuten }, { "chat", chat }, { "zuschauerSpitze", spitze },
                { "summen", new Dictionary<string, object> { { "follower", fol }, { "subs", subs }, { "bits", bits }, { "raids", 1.0 } } },
                { "spenden", eur > 0 ? new Dictionary<string, object> { { "EUR", eur } } : new Dictionary<string, object>() }
            };
        }

        /// <summary>Zufällige Zahlen wirken in Screenshots beliebig – deshalb ist eine Bilanz fest und nachvollziehbar.</summary>
        static Dictionary<string, object> DemoBilanz()
        {
            // Starts 83 minutes ago and lasts 83 minutes, so its end falls on the present moment.
            return DemoEintrag(DateTimeOffset.Now.AddMinutes(-83), 83, 468, 37, 9, 1284, 45.50, 1200);
        }

        /// <summary>
        /// Creates 14 streams every second day at 19:00 local time, oldest first: i=0 lies 28 days
        /// back and i=13 two days back, so all of them fall inside Ueberblick's recent window.
        /// </summary>
        static List<Dictionary<string, object>> DemoVerlauf()
        {
            List<Dictionary<string, object>> e = new List<Dictionary<string, object>>();
            double[] spitzen = { 182, 205, 198, 240, 231, 262, 255, 301, 288, 334, 352, 347, 389, 402 };
            DateTime basis = DateTimeOffset.Now.Date.AddHours(19);
            // Duration is 150 + (i*37 % 90): for i=3 that is 150 + 111 % 90 = 171 minutes.
            // Followers are round(peak/9 + i), so 182 gives 20 at i=0. Euros are 20 + 2.5i when i
            // is divisible by 3 and 5*(i%4) otherwise; bits are (i%4)*300.
            for (int i = 0; i < spitzen.Length; i++)
                e.Add(DemoEintrag(new DateTimeOffset(basis.AddDays(-(spitzen.Length - i) * 2)), 150 + i * 37 % 90,
                    spitzen[i], Math.Round(spitzen[i] / 9 + i), Math.Round(spitzen[i] / 40 + i % 3), Math.Round(spitzen[i] * 2.6),
                    i % 3 == 0 ? 20 + i * 2.5 : 5 * (i % 4), (i % 4) * 300));
            return e;
        }

        static void KatalogLaden()
        {
            // Both collections are created before the read, so a missing file or a failure leaves
            // them empty but not null, and the load is never retried.
            if (katalog != null) return;
            katalog = new List<KatalogText>();
            katalogSeiten = new Dictionary<string, string[]>();
            try
            {
                byte[] roh = WebPaket.Lesen("gemeinsam/texte.json");
                if (roh == null) return;
                // The limit is 8 MiB of characters. JavaScriptSerializer returns objects as
                // Dictionary<string, object> and arrays as ArrayList, which the casts below rely
                // on.
                Dictionary<string, object> inhalt = new JavaScriptSerializer { MaxJsonLength = 8388608 }
                    .Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(roh));
                Dictionary<string, object> seiten = inhalt.ContainsKey("seiten") ? inhalt["seiten"] as Dictionary<string, object> : null;
                if (seiten != null) foreach (KeyValuePair<string, object> p in seiten)
                {
                    string[] namen = (p.Value as ArrayList ?? new ArrayList()).Cast<object>().Select(x => x as string).ToArray();
                    // Pages with fewer than two names are skipped, because OrtName falls back to
                    // index 0 or 1.
                    if (namen.Length >= 2) katalogSeiten[p.Key] = namen;
                }
                // The "texte", "de" and "orte" keys are read with the indexer; if one is missing,
                // the exception ends the loop, and the texts added before it stay in the catalog.
                foreach (Dictionary<string, object> e in (inhalt["texte"] as ArrayList ?? new ArrayList()).OfType<Dictionary<string, object>>())
                {
                    KatalogText k = new KatalogText
                    {
                        De = e["de"] as string ?? "", En = e.ContainsKey("en") ? e["en"] as string ?? "" : "",
                        Orte = (e["orte"] as ArrayList ?? new ArrayList()).Cast<object>().Select(x => x as string).ToArray()
                    };
                    // Only es, pt and fr are copied into Weitere; other language keys are ignored.
                    foreach (string sprache in new[] { "es", "pt", "fr" })
                        if (e.ContainsKey(sprache)) k.Weitere[sprache] = e[sprache] as string ?? "";
                    katalog.Add(k);
                }
            }
            catch (Exception ex) { Protokoll.Schreibe("Textkatalog: " + ex.Message); }
        }

        /// <summary>
        /// Turns a place id into a display name. It needs katalogSeiten to be filled, which
        /// KarteAlleTexte guarantees by calling KatalogLaden first.
        /// </summary>
        static string OrtName(string ort)
        {
            if (ort.StartsWith("design:", StringComparison.Ordinal))
            {
                // "design:" is seven characters long. The rest is looked up in
                // Einstellungen.Varianten, and the same index selects the name in
                // ObsSteuerpult.VariantenNamen; an unknown number is shown as it is.
                string nummer = ort.Substring(7);
                int index = Array.IndexOf(Einstellungen.Varianten, nummer);
                return T("Design „{0}“", index >= 0 ? T(ObsSteuerpult.VariantenNamen[index]) : nummer);
            }
            string[] namen;
            if (!katalogSeiten.TryGetValue(ort, out namen)) return ort;
            int s = Array.IndexOf(Sprache.Sprachen, Sprache.Aktuell);
            // The current language's position in Sprache.Sprachen picks the name; if that slot is
            // missing or empty, the English (index 1) or German (index 0) name is used. Unknown
            // pages return the raw id.
            return s < namen.Length && !string.IsNullOrEmpty(namen[s]) ? namen[s] : namen[Sprache.Englisch ? 1 : 0];
        }

        // --- Texte ---------------------------------------------------------

        UIElement KarteAlleTexte()
        {
            KatalogLaden();
            StackPanel inhalt = new StackPanel();
            inhalt.Children.Add(Leise(T("Jeder Text in den Overlays lässt sich durch deinen eigenen ersetzen, in jeder Sprache. Leer lassen heißt: Text des Designs. Platzhalter in geschweiften Klammern füllt GlowCast beim Anzeigen."), 12.5));
            // The initial mode is copied into the view and also marks the preselected chip.
            string modus = "design";
            TextBox suche = new TextBox { Margin = new Thickness(0, 0, 0, 10) };
            StackPanel liste = new StackPanel();
            TextBlock info = Leise("", 12); info.Margin = new Thickness(0, 6, 0, 0);
            int zeilen = 40;
            Button mehr = new Button { Content = T("Mehr zeigen"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
            // TexteAnsicht does the filtering, the search and "Mehr zeigen" for this card.
            TexteAnsicht ansicht = new TexteAnsicht { modus = modus, suche = suche, liste = liste, info = info, zeilen = zeilen, mehr = mehr, fenster = this };
            inhalt.Children.Add(new Border { Height = 10 });
            inhalt.Children.Add(Chips(new[] { "design", "designs", "geaendert" },
                new[] { T("Alle Seiten und dein Design"), T("Alle Designs"), T("Geändert") }, modus, ansicht.ModusSetzen, true));
            inhalt.Children.Add(new Border { Height = 8 });
            inhalt.Children.Add(Feld(T("Suchen"), suche));
            // Typing only restarts the delay timer from Verzoegert; the search runs when it fires.
            ansicht.suchTimer = Verzoegert(ansicht.NeuSuchen);
            suche.TextChanged += ansicht.SucheGeaendert;
            inhalt.Children.Add(liste);
            inhalt.Children.Add(info);
            mehr.Click += ansicht.MehrZeigen;
            inhalt.Children.Add(mehr);
            Button zuruecksetzen = new Button { Content = T("Alle eigenen Texte zurücksetzen"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, 0) };
            // After confirmation every override is removed in a single st.Aendern call, and the
            // list is redrawn so the emptied boxes appear.
            zuruecksetzen.Click += (s, a) => { if (Frage(T("Alle eigenen Texte löschen? Es findet kein Test mehr statt.")) != MessageBoxResult.Yes) return; st.Aendern(x => x.texteEigen.Clear()); ansicht.Zeigen(); };
            inhalt.Children.Add(zuruecksetzen);
            ansicht.Zeigen();
            return Karte(T("Alle Texte anpassen"), null, inhalt, false);
        }

        FrameworkElement TextZeile(KatalogText k)
        {
            // Column layout: the catalog text with its places (1 star), a 14-pixel gap, then the
            // input box (1.2 stars).
            Grid zeile = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            zeile.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
            StackPanel text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            string anzeige = k.Anzeige.Trim();
            text.Children.Add(new TextBlock { Text = anzeige, FontSize = 13, TextWrapping = TextWrapping.Wrap });
            List<string> beispiele = k.Orte.Take(3).Select(OrtName).ToList();
            // Shows at most three places; five places give three names followed by "+2 weitere".
            if (k.Orte.Length > 3) beispiele.Add(T("+{0} weitere", k.Orte.Length - 3));
            text.Children.Add(new TextBlock { Text = string.Join(" · ", beispiele), FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(126, 132, 163)), TextWrapping = TextWrapping.Wrap });
            zeile.Children.Add(text);
            // A null texteEigen counts as having no override, so the box starts empty.
            string eigen; if (st.Aktuell.texteEigen == null || !st.Aktuell.texteEigen.TryGetValue(k.De, out eigen)) eigen = "";
            string schluessel = k.De;
            TextBox box = Eingabe(eigen, 200, v =>
            {
                // Blank input removes the override so the design text applies again; anything else
                // is stored trimmed under the German text.
                st.Aendern(x => { if (string.IsNullOrWhiteSpace(v)) x.texteEigen.Remove(schluessel); else x.texteEigen[schluessel] = v.Trim(); });
            });
            box.VerticalAlignment = VerticalAlignment.Center;
            box.ToolTip = anzeige;
            Grid.SetColumn(box, 2);
            zeile.Children.Add(box);
            return zeile;
        }

        // --- TikFinity -----------------------------------------------------

        FrameworkElement TikFinityKarte(Einstellungen e)
        {
            TikTokEinst t = e.plattformen.tiktok;
            StackPanel inhalt = new StackPanel();
            // The handler is attached only once per window and never in demo mode. BeginInvoke
            // runs the status update on the window's dispatcher.
            if (!tikFinityVerdrahtet && !st.Demo)
            {
                tikFinityVerdrahtet = true;
                st.TikFinity.Geaendert += () => Dispatcher.BeginInvoke(new Action(TikFinityStatus));
            }
            inhalt.Children.Add(Schalter(T("Direkt über TikFinity verbinden"), t.direkt,
                v => st.Aendern(x => x.plattformen.tiktok.direkt = v)));
            // A value is stored only when TikFinity.AdresseOk returns non-null, and the returned
            // string is what gets stored; rejected input leaves the setting unchanged.
            TextBox adresse = Eingabe(t.adresse, 120, v => { string ok = TikFinity.AdresseOk(v); if (ok != null) st.Aendern(x => x.plattformen.tiktok.adresse = ok); });
            adresse.FontFamily = new FontFamily("Consolas");
            adresse.ToolTip = T("Nur ws://localhost:… oder ws://127.0.0.1:… (TikFinity läuft auf diesem PC)");
            // Accepts 10 to 1,000,000 and rounds to an integer before storing.
            TextBox schritt = ZahlEingabe(t.likeSchritt, 10, 1000000, v => st.Aendern(x => x.plattformen.tiktok.likeSchritt = (int)Math.Round(v)));
            inhalt.Children.Add(Zeile2(Feld(T("WebSocket-Adresse von TikFinity"), adresse), Feld(T("Like-Alert alle … Likes"), schritt)));
            DockPanel zeile = new DockPanel();
            Button neu = new Button { Content = T("Neu verbinden"), Margin = new Thickness(10, 4, 0, 0) };
            neu.Click += (s, a) => st.TikFinityNeu();
            if (st.Demo) neu.IsEnabled = false;
            DockPanel.SetDock(neu, Dock.Right);
            // The status line is assigned before TikFinityStatus runs, because that method returns
            // early while the field is null.
            tikFinityStatus = StatusZeile();
            zeile.Children.Add(neu);
            zeile.Children.Add(tikFinityStatus);
            inhalt.Children.Add(zeile);
            TikFinityStatus();
            inhalt.Children.Add(Anleitung(T("So geht's:"), new[] {
                T("TikFinity Desktop (tikfinity.zerody.one) auf diesem PC installieren und starten."),
                T("In TikFinity mit deinem TikTok-Namen verbinden und deinen TikTok-LIVE starten."),
                T("Hier oben „Direkt über TikFinity verbinden“ einschalten. Der Status zeigt „verbunden“, sobald TikFinity antwortet."),
                T("Chat, Geschenke, Follows, Shares, Abos und Like-Meilensteine erscheinen jetzt in den Overlays. Geschenk-Serien (Combos) zeigt {0} einmal am Ende der Serie.", "GlowCast") }));
            inhalt.Children.Add(Schalter(T("Erste Nachrichten für die Fehlersuche mitschreiben (tikfinity-roh.log)"), t.rohProtokoll,
                v => st.Aendern(x => x.plattformen.tiktok.rohProtokoll = v)));
            inhalt.Children.Add(Hinweis(T("TikFinity beschreibt seine WebSocket-Schnittstelle nicht öffentlich. {0} nutzt das übliche Format; kommt etwas nicht an, schick die Datei {1} an den Support. Nutzt du zusätzlich Webhooks aus TikFinity an {0} (Anleitung unten), schalte dort Ereignisse ab, die jetzt direkt kommen – sonst erscheinen sie doppelt.", "GlowCast", TikFinity.RohDatei)));
            return inhalt;
        }

        void TikFinityStatus()
        {
            // The card may not have been built yet when a change event arrives.
            if (tikFinityStatus == null) return;
            if (st.Demo) { Zeile(tikFinityStatus, Grau, T("aus")); return; }
            TikFinity tf = st.TikFinity;
            // Connected is green, connecting yellow, error red and any other state grey; only the
            // error state wraps the status text in "nicht verbunden (…)".
            Color farbe = tf.Zustand == Zustand.Verbunden ? Gruen : tf.Zustand == Zustand.Verbindet ? Gelb : tf.Zustand == Zustand.Fehler ? Rot : Grau;
            string text = tf.Zustand == Zustand.Verbunden ? tf.StatusText :
                tf.Zustand == Zustand.Fehler ? T("nicht verbunden ({0})", tf.StatusText) : tf.StatusText;
            Zeile(tikFinityStatus, farbe, text);
        }

        // --- Twitch-Konto und Live-Erlebnis (Bot, Chatbefehle, EventSub) ---

        FrameworkElement TwitchKontoKarte()
        {
            // A new panel is created on every call and stored in twitchKonto.
            twitchKonto = new StackPanel();
            if (!twitchVerdrahtet && !st.Demo)
            {
                // Account changes rebuild the whole panel, while EventSub changes only refresh its
                // status; both are attached once and never in demo mode.
                twitchVerdrahtet = true;
                TwitchKonto.Konto.Geaendert += () => Dispatcher.BeginInvoke(new Action(TwitchKontoAufbauen));
                st.TwitchEventSub.Geaendert += () => Dispatcher.BeginInvoke(new Action(TwitchKontoStatus));
            }
            TwitchKontoAufbauen();
            return twitchKonto;
        }
    }
}
