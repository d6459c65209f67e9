/*
 * Assembles the Community page and two of its cards: points per kind of support, and a chat vote
 * on the overlay design. Without Premium, the page holds only a lock card. Each card edits
 * st.Aktuell through st.Aendern. The design vote card adds a callback to laufendeAnzeigen that
 * queries DesignWahl for its running state and vote counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ElraVel
{
    public partial class StudioFenster
    {
        UIElement SeiteCommunity()
        {
            var seite = Stapel();
            // Without Premium, a single lock card is shown and none of the community cards are
            // built.
            if (!Lizenz.Premium)
            {
                seite.Children.Add(Karte("Community", null,
                    PremiumSperre(T("Mach deinen Chat zum Mitspieler: Mit Pro wählt er das Design, kämpft im Plattform-Tauziehen und lässt deine Overlays im Level aufsteigen.")), true));
                return seite;
            }
            // The cards appear on the page in exactly this order.
            seite.Children.Add(KarteDesignWahl());
            seite.Children.Add(KarteTauziehen());
            seite.Children.Add(KarteLevel());
            seite.Children.Add(KarteQuests());
            seite.Children.Add(KarteMomente());
            seite.Children.Add(KarteClips());
            seite.Children.Add(KarteStory());
            seite.Children.Add(KarteLegacy());
            seite.Children.Add(KarteBingo());
            seite.Children.Add(KarteBoss());
            seite.Children.Add(KartePixelWand());
            seite.Children.Add(KarteZeitkapsel());
            seite.Children.Add(KarteWelt());
            seite.Children.Add(KarteBattle());
            seite.Children.Add(KartePunkte());
            return seite;
        }

        /// <summary>
        /// A thin wrapper that lets the cards pass buttons as a params list to Knopfreihe.
        /// </summary>
        static FrameworkElement Knoepfe(params Button[] b) { return Knopfreihe(b); }
        
        UIElement KartePunkte()
        {
            var panel = new StackPanel();
            var p = st.Aktuell.punkte;
            panel.Children.Add(Leise(T("Wie viel eine Unterstützung zählt – gemeinsam für Tauziehen, Overlay-Level und die weiteren Community-Spiele. Test-Alerts und Wiederholungen zählen nie."), 12));
            panel.Children.Add(new Border { Height = 8 });
            // Every points field is limited to 0 to 1000 and writes its value directly into
            // st.Aktuell.punkte.
            panel.Children.Add(Zeile3(
                Feld(T("je Follow"), ZahlEingabe(p.follow, 0, 1000, v => st.Aendern(e => e.punkte.follow = v))),
                Feld(T("je Sub, Resub, Mitglied, verschenktem Sub"), ZahlEingabe(p.sub, 0, 1000, v => st.Aendern(e => e.punkte.sub = v))),
                Feld(T("je 100 Bits"), ZahlEingabe(p.bits100, 0, 1000, v => st.Aendern(e => e.punkte.bits100 = v)))));
            panel.Children.Add(Zeile3(
                Feld(T("je 1 € Spende oder Super Chat"), ZahlEingabe(p.spende1, 0, 1000, v => st.Aendern(e => e.punkte.spende1 = v))),
                Feld(T("je 100 TikTok-Diamanten"), ZahlEingabe(p.tiktok100, 0, 1000, v => st.Aendern(e => e.punkte.tiktok100 = v))),
                Feld(T("je Raid"), ZahlEingabe(p.raid, 0, 1000, v => st.Aendern(e => e.punkte.raid = v)))));
            panel.Children.Add(Zeile2(
                Feld(T("je Kanalpunkte-Einlösung"), ZahlEingabe(p.kanalpunkte, 0, 1000, v => st.Aendern(e => e.punkte.kanalpunkte = v))),
                Feld(T("je TikTok-Teilen"), ZahlEingabe(p.teilen, 0, 1000, v => st.Aendern(e => e.punkte.teilen = v)))));
            return Karte(T("Punkte je Unterstützung"),
                         T("gilt für alle Community-Spiele"), panel, false);
        }

        // ---------------------------------------------------------- Chat wählt das Design

        UIElement KarteDesignWahl()
        {
            var panel = new StackPanel();
            panel.Children.Add(Leise(T("Dein Chat entscheidet, wie dein Stream aussieht: Er stimmt mit !1, !2 … ab (Twitch, YouTube, Kick und TikTok zusammen, eine Stimme je Person), und am Ende wechseln alle Overlays in das Sieger-Design. Angezeigt wird die Wahl in der Quelle „Umfragen“ (umfrage.html)."), 12));
            panel.Children.Add(new Border { Height = 8 });

            panel.Children.Add(Ueberschrift(T("Zur Wahl (2 bis 4)"), 4));
            var varianten = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
            var schalter = new List<System.Windows.Controls.CheckBox>();
            // Caps the selection at four. Once four boxes are checked, the unchecked ones are
            // disabled, while the checked ones stay enabled so they can be cleared. Unchecking one
            // of the four re-enables all the others.
            Action sperren = () =>
            {
                int an = schalter.Count(c => c.IsChecked == true);
                foreach (var c in schalter) c.IsEnabled = c.IsChecked == true || an < 4;
            };
            // VariantenNamen is read with the same index as Einstellungen.Varianten, so both
            // arrays must line up.
            for (int i = 0; i < Einstellungen.Varianten.Length; i++)
            {
                string v = Einstellungen.Varianten[i];
                var box = Schalter(T(ObsSteuerpult.VariantenNamen[i]),
                                   st.Aktuell.designWahl.varianten.Contains(v),
                                   an =>
                                   {
                                       st.Aendern(e =>
                                       {
                                           // Removing first and then adding only when checked
                                           // keeps each variant at most once in the list.
                                           // Re-checking a box moves its variant to the end, so
                                           // the list order, which also sets the !1, !2 numbers
                                           // shown during a vote, follows the order of checking.
                                           e.designWahl.varianten.Remove(v);
                                           if (an) e.designWahl.varianten.Add(v);
                                       });
                                       sperren();
                                   });
                box.Width = 210;
                box.Margin = new Thickness(0, 0, 10, 8);
                schalter.Add(box);
                varianten.Children.Add(box);
            }
            // Runs once after all boxes exist, so the initial state already respects the cap of
            // four.
            sperren();
            panel.Children.Add(varianten);

            var dauer = NeuesZahlfeld(st.Aktuell.designWahl.sek, 15, 600, 15,
                                      v => st.Aendern(e => e.designWahl.sek = v));
            dauer.Width = 220;
            dauer.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            panel.Children.Add(Feld(T("Dauer (Sekunden)"), dauer));

            var status = StatusZeile();
            panel.Children.Add(status);
            var start = new Button { Content = T("Wahl starten"), Style = (Style)Resources["Primaer"] };
            var ende = new Button { Content = T("Jetzt auswerten") };
            var abbruch = new Button { Content = T("Abbrechen") };
            start.Click += (s, e) =>
            {
                // Starten receives the current list and duration. An ArgumentException is shown in
                // yellow in the status line instead of propagating.
                try { Zeile(status, Gruen, DesignWahl.Starten(st.Aktuell.designWahl.varianten, st.Aktuell.designWahl.sek)); }
                catch (ArgumentException a) { Zeile(status, Gelb, a.Message); }
            };
            // "Jetzt auswerten" calls Beenden with true and "Abbrechen" calls it with false; each
            // writes the returned text into the status line.
            ende.Click += (s, e) => Zeile(status, Gruen, DesignWahl.Beenden(true));
            abbruch.Click += (s, e) => Zeile(status, Grau, DesignWahl.Beenden(false));
            panel.Children.Add(Knoepfe(start, ende, abbruch));
            laufendeAnzeigen.Add(() =>
            {
                // The callback enables the buttons to match the running state, and it rewrites the
                // status only while a vote runs.
                bool laeuft = DesignWahl.Laeuft;
                start.IsEnabled = !laeuft;
                ende.IsEnabled = abbruch.IsEnabled = laeuft;
                if (!laeuft) return;
                var zaehl = DesignWahl.Zaehlen();
                var aktiv = st.Aktuell.designWahl.varianten;
                // Counts are labelled by position: count i becomes !(i+1) with the name of
                // aktiv[i], and counts beyond the list show "?". For example, counts [5, 2] over
                // two variants give "!1 A: 5  ·  !2 B: 2". Because the list is read on every call,
                // changing the checkboxes during a vote changes the labels.
                Zeile(status, Gruen, T("läuft") + " · "
                      + string.Join("  ·  ", zaehl.Select((n, i) => "!" + (i + 1) + " " + (i < aktiv.Count ? DesignWahl.Name(aktiv[i]) : "?") + ": " + n)));
            });

            return Karte(T("Chat wählt das Design"),
                         T("Abstimmung über alle Plattformen"), panel, false);
        }
    }
}
