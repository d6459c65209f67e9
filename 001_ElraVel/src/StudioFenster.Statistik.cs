/*
 * Builds two pages of the studio window: the "Spielwelt" card, which binds the game-following
 * design and the live game colours to st.Aktuell.spielwelt, and the statistics page with the
 * current session and the stream history. Every control writes back through an st.Aendern
 * callback, while the Spielwelt status lines are redrawn by a closure registered in
 * laufendeAnzeigen that rebuilds only when its composed text key changes. Capture source names are
 * read from OBS on a thread-pool thread and handed back to the UI thread through the Dispatcher.
 * The statistics page keeps its panels in statLaufend and statVerlauf, redraws both on
 * Statistik.Geaendert and the live part every 5 s while the "statistik" tab is shown; chart,
 * overview, CSV export and deletion appear only with Premium.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ElraVel
{
    public partial class StudioFenster : Window
    {
        UIElement KarteSpielwelt()
        {
            // Without Premium the card only holds the lock panel, so no controls, OBS query or
            // status closure are set up.
            if (!Lizenz.Premium)
                return Karte(T("Spielwelt"), null, PremiumSperre(T("Mit Pro wechselt das Design von selbst zum laufenden Spiel, und die Farben des Overlays kommen live aus dem Spielbild.")), true);

            // Initial control values come from this snapshot; the callbacks and the status closure
            // read st.Aktuell again so they see later changes.
            SpielweltEinst einst = st.Aktuell.spielwelt;
            var stapel = new StackPanel();
            stapel.Children.Add(Leise(T("Das Overlay wird Teil des Spiels: Startest du ein Horrorspiel, wechselt ValdeRel zu einem Horror-Design, bei einem Rennspiel zu einem Renn-Design. ValdeRel erkennt {0} bekannte Spiele am Fenster auf deinem PC, Konsolenspiele an deiner Twitch-Kategorie (mit Twitch-Login). Eigene Zuordnungen gehen vor. Wählst du während eines Spiels von Hand ein anderes Design, bleibt es, bis ein anderes Spiel läuft.", new object[] { Spielwelt.Katalog.Length }), 12));

            var status = StatusZeile();
            status.Margin = new Thickness(0, 10, 0, 6);
            stapel.Children.Add(status);

            stapel.Children.Add(Schalter(T("Design folgt dem Spiel"), einst.aktiv, v =>
            {
                st.Aendern(x => { x.spielwelt.aktiv = v; });
                // Spielwelt.Eingeschaltet runs only when switching on, after the new value has
                // been stored.
                if (v) Spielwelt.Eingeschaltet();
            }));
            stapel.Children.Add(Feld(T("Design ohne Spiel (z. B. Just Chatting)"), DesignWaehler(einst.standard, T("so lassen, wie es gerade ist"), v =>
            {
                st.Aendern(x => { x.spielwelt.standard = v; });
            })));

            stapel.Children.Add(Ueberschrift(T("Eigene Zuordnungen"), 8));
            stapel.Children.Add(Leise(T("Spielname wie im Fenstertitel oder in der Twitch-Kategorie. Es genügt der Anfang, z. B. „Elden“."), 12));
            var regeln = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            stapel.Children.Add(regeln);

            // Declared as null first so the lambda can refer to itself; the remove handler calls
            // aufbauen again to redraw the list.
            Action aufbauen = null;
            aufbauen = () =>
            {
                // Every call discards all rows and rebuilds them from the current rule list
                // instead of patching single rows.
                regeln.Children.Clear();
                List<SpielRegel> liste = st.Aktuell.spielwelt.regeln;
                for (int i = 0; i < liste.Count; i++)
                {
                    // Copies the loop counter because C# shares one for-variable across
                    // iterations; without the copy every closure would see the final count.
                    int nr = i;
                    var reihe = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };

                    var entfernen = new Button { Content = T("Entfernen"), Margin = new Thickness(8, 0, 0, 0) };
                    entfernen.Click += (sender, args) =>
                    {
                        st.Aendern(x =>
                        {
                            // The range check turns a stale index into a no-op instead of an
                            // ArgumentOutOfRangeException.
                            if (nr < x.spielwelt.regeln.Count) x.spielwelt.regeln.RemoveAt(nr);
                        });
                        // Rebuilding renumbers the rows: removing nr 1 of three rules turns the
                        // former row 2 into nr 1, so its closures get the new index.
                        aufbauen();
                    };
                    // The remove button is docked first, then the design picker, both to the
                    // right, so the text input added last fills the remaining width on the left.
                    DockPanel.SetDock(entfernen, Dock.Right);
                    reihe.Children.Add(entfernen);

                    // Picker and input write into the rule at nr with the same range check; they
                    // do not redraw, as their own row already shows the new value.
                    FrameworkElement waehler = DesignWaehler(liste[nr].variante, null, v =>
                    {
                        st.Aendern(x =>
                        {
                            if (nr < x.spielwelt.regeln.Count) x.spielwelt.regeln[nr].variante = v;
                        });
                    });
                    waehler.Margin = new Thickness(8, 0, 0, 0);
                    DockPanel.SetDock(waehler, Dock.Right);
                    reihe.Children.Add(waehler);

                    reihe.Children.Add(Eingabe(liste[nr].spiel, 80, v =>
                    {
                        st.Aendern(x =>
                        {
                            if (nr < x.spielwelt.regeln.Count) x.spielwelt.regeln[nr].spiel = v;
                        });
                    }));
                    regeln.Children.Add(reihe);
                }
                // An empty rule list shows a hint instead of rows.
                if (liste.Count == 0)
                    regeln.Children.Add(Leise(T("Noch keine. Ohne eigene Zuordnung nimmt ValdeRel den eingebauten Katalog."), 12));
            };
            aufbauen();

            var hinzufuegen = new Button { Content = T("Zuordnung hinzufügen"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 2, 0, 4) };
            hinzufuegen.Click += (sender, args) =>
            {
                // At 50 rules the click is ignored.
                if (st.Aktuell.spielwelt.regeln.Count >= 50) return;
                // Pre-fills the currently detected game, else a placeholder name; the design is
                // the one active at the moment of the click.
                string spiel = Spielwelt.AktivesSpiel ?? T("Spielname");
                st.Aendern(x => { x.spielwelt.regeln.Add(new SpielRegel { spiel = spiel, variante = x.variante }); });
                aufbauen();
            };
            stapel.Children.Add(hinzufuegen);

            stapel.Children.Add(Ueberschrift(T("Farben aus dem Spiel"), 12));
            stapel.Children.Add(Leise(T("Die Hauptfarben des Overlays kommen live aus dem Spielbild: im Wald grün, in der Lava glühend, im Eis kühl. ValdeRel schaut dafür in kurzen Abständen auf ein kleines Vorschaubild deiner Spielaufnahme in OBS. Es wird nichts gespeichert oder gesendet. Grautöne und dunkle Ladebildschirme ändern nichts."), 12));
            var farbStatus = StatusZeile();
            farbStatus.Margin = new Thickness(0, 8, 0, 4);
            var muster = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
            stapel.Children.Add(farbStatus);
            stapel.Children.Add(muster);
            stapel.Children.Add(Schalter(T("Farben aus dem Spielbild"), einst.farben, v =>
            {
                st.Aendern(x => { x.spielwelt.farben = v; });
            }));

            var quelleBox = new ContentControl();
            stapel.Children.Add(Feld(T("Spielbild aus"), quelleBox));
            // The empty string stands for automatic source choice and is always the first chip;
            // labels line up with werte by index. A stored source not in the list falls back to
            // automatic.
            Action<List<string>> quellenZeigen = namen =>
            {
                string[] werte = new[] { "" }.Concat(namen).ToArray();
                string[] labels = new[] { T("automatisch (Spielaufnahme der laufenden Szene)") }.Concat(namen).ToArray();
                string gewaehlt = Array.IndexOf(werte, st.Aktuell.spielwelt.farbQuelle) >= 0 ? st.Aktuell.spielwelt.farbQuelle : "";
                quelleBox.Content = Chips(werte, labels, gewaehlt, v =>
                {
                    st.Aendern(x => { x.spielwelt.farbQuelle = v; });
                }, true);
            };
            // First shows only the stored source so the saved choice stays visible;
            // AufnahmeQuellenLaden replaces the chips once OBS returns the list.
            quellenZeigen(string.IsNullOrEmpty(einst.farbQuelle) ? new List<string>() : new List<string> { einst.farbQuelle });
            AufnahmeQuellenLaden(quellenZeigen);

            // Chip values are stored as the integer farbTempo through int.Parse; the labels name
            // the interval each value stands for.
            var tempoWerte = new[] { "1", "2", "3" };
            var tempoLabels = new[]
            {
                T("ruhig (alle 6 s)"),
                T("normal (alle 3 s)"),
                T("schnell (alle 1,5 s)"),
            };
            stapel.Children.Add(Feld(T("Tempo"), Chips(tempoWerte, tempoLabels, einst.farbTempo.ToString(CultureInfo.InvariantCulture), v =>
            {
                st.Aendern(x => { x.spielwelt.farbTempo = int.Parse(v, CultureInfo.InvariantCulture); });
            }, true)));

            // Last rendered key, kept by the closure below so unchanged states skip the redraw.
            string zuletzt = null;
            laufendeAnzeigen.Add(() =>
            {
                Einstellungen akt = st.Aktuell;
                string spiel = Spielwelt.AktivesSpiel;
                string quelle = Spielwelt.AktiveQuelle;
                // Priority: feature off, then a detected game with its source (Twitch category or
                // window), then no game; the current design is named in both active cases.
                string spielText = !akt.spielwelt.aktiv
                    ? T("aus")
                    : spiel != null
                        ? T("Erkannt: {0} ({1}) · Design: {2}", new object[] { spiel, quelle == "twitch" ? T("Twitch-Kategorie") : T("Fenster"), DesignName(akt.variante) })
                        : T("Kein Spiel erkannt · Design: {0}", new object[] { DesignName(akt.variante) });

                Dictionary<string, object> farben = Spielfarben.Letzte;
                string farbZustand = Spielfarben.Status;
                // Checked in this order: feature off, no OBS connection, status "keine
                // Spielaufnahme", a status starting with "fehler", no colours yet, and only then
                // live.
                string farbText = !akt.spielwelt.farben
                    ? T("aus")
                    : !st.Obs.Verbunden
                        ? T("Braucht die OBS-Verbindung (Reiter „OBS“)")
                        : farbZustand == "keine Spielaufnahme"
                            ? T("Keine Spielaufnahme in der laufenden Szene gefunden. Wähle unten die Quelle aus.")
                            : farbZustand.StartsWith("fehler", StringComparison.Ordinal)
                                ? T("OBS liefert kein Bild von „{0}“", new object[] { Spielfarben.Quelle ?? "" })
                                : farben == null
                                    ? T("Wartet auf ein farbiges Spielbild …")
                                    : T("Live aus „{0}“", new object[] { Spielfarben.Quelle ?? "" });

                // The key joins both texts and the serialized colours; if it matches the last one,
                // no brushes or swatches are recreated.
                string schluessel = spielText + "|" + farbText + "|" + (farben == null ? "" : Json.Text(farben));
                if (schluessel == zuletzt) return;
                zuletzt = schluessel;

                // Grey when the feature is off, otherwise green; the colour line turns yellow
                // while it has no colours.
                Zeile(status, !akt.spielwelt.aktiv ? Grau : Gruen, spielText);
                Zeile(farbStatus, !akt.spielwelt.farben ? Grau : farben != null ? Gruen : Gelb, farbText);
                muster.Children.Clear();
                // Swatches need colours and the feature on; each of the keys primaer, sekundaer
                // and akzent must hold a string ColorConverter accepts, such as "#RRGGBB".
                if (farben != null && akt.spielwelt.farben)
                {
                    foreach (string rolle in new[] { "primaer", "sekundaer", "akzent" })
                    {
                        muster.Children.Add(new Border
                        {
                            Width = 34,
                            Height = 18,
                            CornerRadius = new CornerRadius(4),
                            Margin = new Thickness(0, 0, 6, 0),
                            Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString((string)farben[rolle])),
                        });
                    }
                }
            });

            return Karte(T("Spielwelt"), T("Design und Farben folgen deinem Spiel"), stapel, false);
        }

        /// <summary>
        /// Returns without calling fertig when OBS is not connected or in Vorschau mode, so the
        /// chips from the first call stay.
        /// </summary>
        void AufnahmeQuellenLaden(Action<List<string>> fertig)
        {
            ObsDienst obs = st.Obs;
            if (!obs.Verbunden || obs.Vorschau) return;

            // The request blocks on .Result, so it runs on a thread-pool thread rather than the UI
            // thread.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                var namen = new List<string>();
                try
                {
                    var eingaenge = Json.Hole(obs.Verbindung.Anfrage("GetInputList").Result, "inputs") as IEnumerable;
                    if (eingaenge != null)
                    {
                        foreach (object eingang in eingaenge)
                        {
                            // Prefers the unversioned input kind and falls back to inputKind, so
                            // only the listed capture kinds count as sources.
                            string art = Json.Str(eingang, "unversionedInputKind") ?? Json.Str(eingang, "inputKind") ?? "";
                            if (art == "game_capture" || art == "window_capture" || art == "monitor_capture" || art == "screen_capture" || art == "xcomposite_input")
                                namen.Add(Json.Str(eingang, "inputName"));
                        }
                    }
                }
                catch (Exception)
                {
                    // Any failure drops the whole result; fertig is then not called.
                    return;
                }
                // Null names and duplicates are removed, and fertig runs through the Dispatcher
                // because it creates WPF controls.
                Dispatcher.BeginInvoke(new Action(() => fertig(namen.Where(n => n != null).Distinct().ToList())));
            });
        }

        /// <summary>
        /// Stores the live and history panels in fields that LaufendZeigen and VerlaufZeigen check
        /// for null before drawing.
        /// </summary>
        UIElement SeiteStatistik()
        {
            var stapel = Stapel();
            stapel.Children.Add(KarteAuswertung());

            statLaufend = new StackPanel();
            var sitzung = new StackPanel();
            sitzung.Children.Add(statLaufend);
            sitzung.Children.Add(Leise(T("Zuschauerzahlen kommen von Twitch (mit Twitch-Login), YouTube und TikTok (über TikFinity). Eine Sitzung beginnt mit „Stream gestartet“ (Reiter „Overlays“) oder automatisch per OBS; dann wandert die vorige in den Verlauf."), 11.5));
            stapel.Children.Add(Karte(T("Diese Sitzung"), T("live"), sitzung, false));

            statVerlauf = new StackPanel();
            stapel.Children.Add(Karte(T("Verlauf"), T("deine letzten Streams"), statVerlauf, false));

            // Redraws both sections through BeginInvoke so the drawing runs on this window's
            // Dispatcher.
            Statistik.Geaendert += () => Dispatcher.BeginInvoke(new Action(StatistikZeigen));

            // The timer only refreshes the live section, and only while aktuellerReiter is
            // "statistik"; the history changes through Geaendert.
            statTakt = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            statTakt.Tick += (sender, args) =>
            {
                if (aktuellerReiter == "statistik") LaufendZeigen();
            };
            statTakt.Start();
            StatistikZeigen();
            return stapel;
        }

        void StatistikZeigen()
        {
            LaufendZeigen();
            VerlaufZeigen();
        }

        /// <summary>
        /// "en" maps to en-US, every other language to de-DE; numbers and dates on this page use
        /// it.
        /// </summary>
        static CultureInfo StatKultur
        {
            get { return CultureInfo.GetCultureInfo(Sprache.Aktuell == "en" ? "en-US" : "de-DE"); }
        }

        /// <summary>
        /// "#,0" rounds to a whole number with group separators: 12345.6 gives "12.346" in de-DE
        /// and "12,346" in en-US.
        /// </summary>
        static string StatZahl(double v)
        {
            return v.ToString("#,0", StatKultur);
        }

        /// <summary>
        /// Rounds to whole minutes first: 42.4 gives "42 min", 59.6 becomes 60 and gives "1:00 h",
        /// 135 gives "2:15 h".
        /// </summary>
        static string StatDauer(double minuten)
        {
            int gerundet = (int)Math.Round(minuten);
            if (gerundet >= 60)
                return (gerundet / 60) + ":" + (gerundet % 60).ToString("00") + " h";
            return gerundet + " min";
        }

        /// <summary>
        /// Empty input gives a dash. Amounts are sorted largest first, whole amounts have no
        /// decimals, others two, and the currency key follows unless empty: {"EUR":25,"USD":7.5}
        /// gives "25 EUR · 7.50 USD" in en-US.
        /// </summary>
        static string StatSpenden(Dictionary<string, double> spenden)
        {
            if (spenden.Count == 0) return "–";
            return string.Join(" · ", spenden
                .OrderByDescending(kv => kv.Value)
                .Select(kv => kv.Value.ToString(kv.Value % 1 == 0 ? "#,0" : "#,0.00", StatKultur) + (kv.Key == "" ? "" : " " + kv.Key)));
        }

        void LaufendZeigen()
        {
            if (statLaufend == null) return;
            statLaufend.Children.Clear();

            // Demo mode uses DemoBilanz and a fixed 412 viewers instead of the running session.
            Dictionary<string, object> bilanz = st.Demo ? DemoBilanz() : Zentrale.Sitzung.Bilanz();
            // Without a session only a hint and a spacer are shown.
            if (bilanz == null)
            {
                statLaufend.Children.Add(Leise(T("Noch keine Sitzung. Drück zu Beginn des Streams „Stream gestartet“ oder lass das die OBS-Automatik erledigen."), 12.5));
                statLaufend.Children.Add(new Border { Height = 10 });
                return;
            }

            // The currency is chosen from this single session and passed to every Statistik.Wert
            // call.
            string waehrung = Statistik.HauptWaehrung(new[] { bilanz });
            int zuschauer = st.Demo ? 412 : Zentrale.Sitzung.ZuschauerJetzt;

            var kacheln = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            kacheln.Children.Add(Kachel(StatDauer(Statistik.Minuten(bilanz)), T("Dauer")));
            kacheln.Children.Add(Kachel(StatZahl(zuschauer), T("Zuschauer jetzt"), T("Spitze: {0}", new object[] { StatZahl(Statistik.Wert(bilanz, "zuschauerSpitze", waehrung)) })));
            kacheln.Children.Add(Kachel(StatZahl(Statistik.Wert(bilanz, "chat", waehrung)), T("Chatnachrichten")));
            kacheln.Children.Add(Kachel(StatZahl(Statistik.Wert(bilanz, "follower", waehrung)), T("Follower")));
            kacheln.Children.Add(Kachel(StatZahl(Statistik.Wert(bilanz, "subs", waehrung)), T("Subs")));
            kacheln.Children.Add(Kachel(StatSpenden(Statistik.Spenden(bilanz)), T("Spenden")));

            // Bits, TikTok gifts and raids get a tile only when above zero; the six tiles before
            // them always appear.
            double bits = Statistik.Wert(bilanz, "bits", waehrung);
            double tiktok = Statistik.Wert(bilanz, "tiktok", waehrung);
            double raids = Statistik.Wert(bilanz, "raids", waehrung);
            if (bits > 0) kacheln.Children.Add(Kachel(StatZahl(bits), T("Bits")));
            if (tiktok > 0) kacheln.Children.Add(Kachel(StatZahl(tiktok), T("TikTok-Geschenke")));
            if (raids > 0) kacheln.Children.Add(Kachel(StatZahl(raids), T("Raids")));
            statLaufend.Children.Add(kacheln);
        }

        /// <summary>
        /// Fixed 150-wide tile: value (trimmed with an ellipsis), label, and an optional third line
        /// in NeonB.
        /// </summary>
        Border Kachel(string wert, string label, string zusatz = null)
        {
            var inhalt = new StackPanel();
            inhalt.Children.Add(new TextBlock { Text = wert, FontSize = 22, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis });
            inhalt.Children.Add(new TextBlock { Text = label, FontSize = 11.5, Foreground = new SolidColorBrush(Color.FromRgb(180, 186, 214)) });
            if (zusatz != null)
                inhalt.Children.Add(new TextBlock { Text = zusatz, FontSize = 11, Margin = new Thickness(0, 2, 0, 0), Foreground = new SolidColorBrush(NeonB) });

            return new Border
            {
                Child = inhalt,
                Width = 150,
                MinHeight = 74,
                Margin = new Thickness(0, 0, 10, 10),
                Padding = new Thickness(14, 10, 12, 10),
                CornerRadius = new CornerRadius(12),
                Background = Widgets.Glas.Weiss(12),
                BorderBrush = Widgets.Glas.Weiss(26),
                BorderThickness = new Thickness(1),
            };
        }

        void VerlaufZeigen()
        {
            if (statVerlauf == null) return;
            statVerlauf.Children.Clear();

            // Demo mode draws DemoVerlauf instead of the stored history.
            List<Dictionary<string, object>> alle = st.Demo ? DemoVerlauf() : Statistik.Liste();
            if (alle.Count == 0)
            {
                statVerlauf.Children.Add(Leise(T("Noch kein Stream im Verlauf. Sobald du eine neue Sitzung startest, landet die vorige hier – mit Dauer, Zuschauer-Spitze, Followern, Subs, Chat und Spenden."), 12.5));
                return;
            }

            // One currency is chosen for all entries so chart and table use the same one.
            string waehrung = Statistik.HauptWaehrung(alle);
            bool pro = Lizenz.Premium;
            if (pro)
            {
                // Labels come from StatFeldNamen by the same index as Statistik.Felder; picking a
                // field stores it in statFeld and redraws the whole history.
                string[] feldLabels = StatFeldNamen.Select(n => T(n)).ToArray();
                statVerlauf.Children.Add(Feld(T("Diagramm"), Chips(Statistik.Felder, feldLabels, statFeld, v =>
                {
                    statFeld = v;
                    VerlaufZeigen();
                }, true)));
                // Keeps the last DiagrammStreams entries: with 25 entries and a limit of 20 the
                // first 5 are skipped; Math.Max keeps the skip at 0 for short lists.
                statVerlauf.Children.Add(Diagramm(alle.Skip(Math.Max(0, alle.Count - DiagrammStreams)).ToList(), statFeld, waehrung));
                statVerlauf.Children.Add(Ueberblick(alle, waehrung));
            }

            // Reverses before taking, so the table starts with the last list entries: 3 rows
            // without Pro, TabelleStreams with Pro.
            var neueste = Enumerable.Reverse(alle).Take(pro ? TabelleStreams : 3).ToList();
            statVerlauf.Children.Add(Tabelle(neueste, waehrung));

            // Without Pro the section ends here with the lock panel, so no export or delete
            // buttons exist.
            if (!pro)
            {
                statVerlauf.Children.Add(new Border { Height = 12 });
                statVerlauf.Children.Add(PremiumSperre(T("Mit Pro siehst du alle Streams, ein Diagramm für Zuschauer, Follower, Subs, Chat und Spenden und kannst alles als CSV speichern.")));
                return;
            }

            var knoepfe = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
            var speichern = new Button { Content = T("Als CSV speichern"), Style = (Style)Resources["Primaer"] };
            // Exports the full list, not only the rows shown in the table.
            speichern.Click += (sender, args) => CsvSpeichern(alle);
            var loeschen = new Button { Content = T("Verlauf löschen"), Margin = new Thickness(10, 0, 0, 0) };
            loeschen.Click += (sender, args) =>
            {
                // Deleting is ignored in demo mode or while snapshot is set; otherwise the history
                // is cleared only after OK in the dialog.
                if (st.Demo || snapshot != null) return;
                if (MessageBox.Show(this, T("Den ganzen Verlauf ({0} Streams) löschen? Das lässt sich nicht rückgängig machen.", new object[] { alle.Count }), "ValdeRel", MessageBoxButton.OKCancel, MessageBoxImage.Exclamation) == MessageBoxResult.OK)
                    Statistik.Leeren();
            };
            knoepfe.Children.Add(speichern);
            knoepfe.Children.Add(loeschen);
            statVerlauf.Children.Add(knoepfe);
        }

        /// <summary>
        /// Maps a field key to its translated label by shared index; an unknown key is returned
        /// unchanged, so both arrays must stay aligned.
        /// </summary>
        string StatFeldName(string feld)
        {
            int index = Array.IndexOf(Statistik.Felder, feld);
            if (index >= 0) return T(StatFeldNamen[index]);
            return feld;
        }

        FrameworkElement Diagramm(List<Dictionary<string, object>> eintraege, string feld, string waehrung)
        {
            // The highest value is at least 1, so an all-zero series does not divide by zero and
            // draws only minimum bars.
            double hoechst = Math.Max(1, eintraege.Max(e => Statistik.Wert(e, feld, waehrung)));
            var raster = new Grid { Height = 194, Margin = new Thickness(0, 4, 0, 6) };

            foreach (Dictionary<string, object> eintrag in eintraege)
            {
                raster.ColumnDefinitions.Add(new ColumnDefinition());
                double wert = Statistik.Wert(eintrag, feld, waehrung);
                // Donations keep up to two decimals, every other field is a rounded whole number.
                string wertText = feld == "spenden" ? wert.ToString("#,0.##", StatKultur) : StatZahl(wert);

                var saeule = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(3, 0, 3, 0) };
                saeule.Children.Add(new TextBlock
                {
                    Text = wertText,
                    FontSize = 10.5,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = new SolidColorBrush(Color.FromRgb(216, 220, 240)),
                    Margin = new Thickness(0, 0, 0, 3),
                });
                // Height scales to 150 px for the maximum with a 3 px floor: with a maximum of
                // 200, a value of 40 gives 30 px and 0 gives 3 px in the grey glass colour.
                saeule.Children.Add(new Border
                {
                    Height = Math.Max(3, 150 * wert / hoechst),
                    MaxWidth = 38,
                    CornerRadius = new CornerRadius(5, 5, 2, 2),
                    Background = wert > 0 ? (Brush)Resources["NeonVerlauf"] : Widgets.Glas.Weiss(24),
                });

                // Short local date, "M/d" for English and "d.M." otherwise; an entry without start
                // gets an empty label.
                DateTimeOffset? start = Statistik.Start(eintrag);
                saeule.Children.Add(new TextBlock
                {
                    Text = start.HasValue ? start.Value.ToLocalTime().ToString(Sprache.Aktuell == "en" ? "M/d" : "d.M.", StatKultur) : "",
                    FontSize = 10.5,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Foreground = new SolidColorBrush(Color.FromRgb(154, 160, 189)),
                    Margin = new Thickness(0, 5, 0, 0),
                });

                // Tooltip: start as short date and time, duration, field name and value, with the
                // currency added for donations.
                saeule.ToolTip = (start.HasValue ? start.Value.ToLocalTime().ToString("g", StatKultur) + " · " : "")
                    + StatDauer(Statistik.Minuten(eintrag)) + "\n"
                    + StatFeldName(feld) + ": "
                    + (feld == "spenden" ? wert.ToString("#,0.##", StatKultur) + " " + waehrung : StatZahl(wert));

                // The column for this entry was added at the top of the loop, so its index is the
                // current count minus one.
                Grid.SetColumn(saeule, raster.ColumnDefinitions.Count - 1);
                raster.Children.Add(saeule);
            }
            return raster;
        }
    }
}
