/*
 * Builds the outer frame of the studio window and its "Overlays" tab. The constructor hooks events
 * raised by background sources onto dispatcher callbacks, starts a one-second timer, picks the
 * first tab and calls NeuAufbauen. NeuAufbauen drops every cached page and control reference, then
 * builds the header, footer and tab sidebar anew, or shows only the onboarding surface while
 * onboarding is on. Zeige builds a tab's page through SeiteBauen the first time it is shown and
 * caches it in seiten until the next rebuild. The one ContentControl inhalt outlives all rebuilds
 * and always holds the current page. The static arrays pair stored values with German text keys
 * that go through T.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace ElraVel
{
    /// <summary>Die Hülle des Studios: Kopf, Reiter, Fuß und der Reiter „Overlays“.</summary>
    public partial class StudioFenster : Window
    {
        // ---------------------------------------------------------------- Farben

        private static readonly Color NeonA = Color.FromRgb(0x7C, 0x5C, 0xFF);
        private static readonly Color NeonB = Color.FromRgb(0x00, 0xE5, 0xFF);
        private static readonly Color Gruen = Color.FromRgb(0x3D, 0xDC, 0x84);
        private static readonly Color Rot = Color.FromRgb(0xFF, 0x4D, 0x6A);
        private static readonly Color Gelb = Color.FromRgb(0xFF, 0xD2, 0x3F);
        private static readonly Color Orange = Color.FromRgb(0xFF, 0x6B, 0x35);
        // Darker than the text grey (154, 160, 189), which Zeile swaps in for this colour.
        private static readonly Color Grau = Color.FromRgb(0x6B, 0x70, 0x8C);

        // ---------------------------------------------------------------- Auswahllisten
        // Werte und ihre Namen stehen an derselben Stelle; die Namen sind deutsche Schlüssel,
        // die der Aufrufer mit T übersetzt.

        private static readonly string[] Ecken4 = { "ol", "or", "ul", "ur" };
        private static readonly string[] Ecken4Namen = { "oben links", "oben rechts", "unten links", "unten rechts" };
        private static readonly string[] Ecken6 = { "ol", "om", "or", "ul", "um", "ur" };
        private static readonly string[] Ecken6Namen = { "oben links", "oben Mitte", "oben rechts", "unten links", "unten Mitte", "unten rechts" };

        // Die Alert-Arten aus Ereignis.AlertArten ohne "test".
        private static readonly string[] MedienArten =
        {
            "follow", "sub", "resub", "geschenk", "raid", "bits", "superchat", "mitglied", "spende",
            "geschenk-tiktok", "kanalpunkte", "like", "teilen"
        };
        /// <summary>
        /// Each entry names the MedienArten value at the same index, so both arrays must keep 13
        /// entries in step; "geschenk" at index 3 shows as "Sub-Geschenk", while "geschenk-tiktok"
        /// at index 9 shows as "TikTok-Geschenk".
        /// </summary>
        private static readonly string[] MedienNamen =
        {
            "Follow", "Sub", "Resub", "Sub-Geschenk", "Raid", "Bits", "Super Chat", "Mitglied", "Spende",
            "TikTok-Geschenk", "Kanalpunkte", "Like-Meilenstein", "Geteilt (TikTok)"
        };

        // Werte für labels.html?typ=…: die "Letzte …" folgen Sitzung.ZuletztArten, die übrigen den Summen der Sitzung.
        private static readonly string[] LabelArten =
        {
            "letzter-follower", "letzter-sub", "letzter-raid", "letzte-bits", "letzte-spende", "letztes-tiktok",
            "letzter-like", "letzter-teiler", "letzte-kanalpunkte", "top-bits", "top-spende",
            "follower-sitzung", "subs-sitzung", "likes-sitzung", "diamanten-sitzung"
        };
        /// <summary>
        /// Index-paired with LabelArten, 15 entries each: the first nine are the "Letzte …" values
        /// and the last six the session totals, e.g. "letzte-spende" at index 4 is shown as "Letzte
        /// Spende / Super Chat".
        /// </summary>
        private static readonly string[] LabelNamen =
        {
            "Letzter Follower", "Letzter Sub", "Letzter Raid", "Letzte Bits", "Letzte Spende / Super Chat",
            "Letztes TikTok-Geschenk", "Letzter Like-Meilenstein", "Zuletzt geteilt von", "Letzte Kanalpunkte-Einlösung",
            "Top-Bits der Sitzung", "Top-Spende der Sitzung", "Neue Follower der Sitzung", "Subs der Sitzung",
            "TikTok-Likes der Sitzung", "TikTok-Diamanten der Sitzung"
        };

        // Eigennamen: SocialListe und KarteProgramm zeigen sie unübersetzt.
        private static readonly string[] SocialPlattformen = { "twitch", "youtube", "tiktok", "kick", "instagram", "x", "discord" };
        /// <summary>
        /// Paired by index with SocialPlattformen, so the key "x" is shown as "X".
        /// </summary>
        private static readonly string[] SocialNamen = { "Twitch", "YouTube", "TikTok", "Kick", "Instagram", "X", "Discord" };
        // In der Reihenfolge von Einstellungen.Programme.
        private static readonly string[] ProgrammNamen = { "OBS Studio", "Streamlabs Desktop", "TikTok LIVE Studio", "Meld Studio", "PRISM Live Studio", "XSplit, vMix …" };

        // In der Reihenfolge von Einstellungen.Varianten; VariantenText ist die Stimmung je Design.
        private static readonly string[] VariantenNamen = ObsSteuerpult.VariantenNamen;
        /// <summary>
        /// Read at the same index as VariantenNamen, so a new design needs its mood text inserted
        /// at the same position here, or every later design shows its neighbour's text.
        /// </summary>
        private static readonly string[] VariantenText =
        {
            "Glas, Neon, Retro-Gitter", "Schrägen, Blockschrift, Team-Look", "Pastell, Wolken, gemütlich",
            "Pixel, CRT, Highscores", "RGB-Split, Terminal, Rauschen", "Milchglas, ruhig, elegant",
            "Typo-Raster, Schwarz, Weiß, Rot", "Papierlagen, Schatten, Klebeband", "Rasterpunkte, Speedlines, Tusche",
            "Regenfenster, Lampenlicht, ruhig", "Pergament, Gold, Questlog", "Cockpit, Radar, Telemetrie",
            "Nebel, Kerzen, alter Film", "Chrom, Blasen, schillernd", "Biolumineszenz, Blasen, Quallen",
            "Karbon, Startampel, Drehzahl", "Sprühfarbe, Beton, Sticker", "Schwarz-Gold, Fächer, Glamour",
            "Blaupause, Maßlinien, Technik", "Schwarzweiß, Jalousien, Filmkorn", "Nebel, Planeten, Sternschnuppen",
            "Dämmerung, Kirschblüten, Ruhe", "Messing, Zahnräder, Dampf", "Riesenblätter, Lianen, Giftgrün",
            "Rasterpunkte, Knallfarben, Comic-Wumms", "Tusche, Reispapier, rote Sonne", "Dünen, Palmen, Sternenhimmel",
            "Eisfacetten, Kälte, klares Blau", "Pyramiden, Sonnenscheibe, Gold", "Kreis, Quadrat, Dreieck, Grundfarben",
            "Kreide, Skizzen, Handschrift", "Tafelberge, Kakteen, Holzschilder", "Zeltbahnen, Glühbirnen, Manege",
            "Segelschiff, Mond, wilde See", "Sonnenstrahlen, Spiegelkugel, Funk", "Phosphorgrün, Bits, Zeilen",
            "Leuchtpilze, Glühwürmchen, Nebel", "Stahl, Warnstreifen, Zahnrad", "Papierfalten, Facetten, Kranich",
            "Fjord, Langschiff, kaltes Licht", "Schachbrett, Neonröhren, Mint", "Kuppel, Erde am Himmel, Staub",
            "Farbwolken, weiches Papier, Ruhe", "Schwarzes Loch, das Licht verbiegt", "Gewitter mit echten Blitzen",
            "Spiegelndes Metall, das fließt", "Tropfen, Glas, Neonlichter der Stadt", "Farbe, die sich in Wasser löst",
            "Glasscherben in zehn Spiegeln", "Ein Drachenauge, das blinzelt", "Flug über eine Würfelwelt",
            "Wachs steigt, schmilzt, verschmilzt", "Sprung durch Lichtfäden", "Leuchtfarbe, die von der Wand läuft",
            "Laser, Nebel, Menge im Takt", "Stadion bei Nacht, Anzeigetafel", "Jede Einblendung ist ein Fenster",
            "Lauflichter, Walzen, Münzregen", "Kassette, Spulen, Handschrift", "Astrolabium, Monde, Goldlinien",
            "Lebende Fische, Lichtspiel, Seerosen", "Grinsende Kürbisse, Nebel, Fledermäuse", "Schneefall, Lichterketten, warme Fenster"
        };

        // QuestEinst.Arten, StimmungEinst.Effekte, Aktion.Ausloeser, BingoFeld.Arten, Bestenliste.Arten,
        // Statistik.Felder und Einstellungen.ZielArten, je in derselben Reihenfolge.
        private static readonly string[] QuestArtNamen =
        {
            "Follower", "Subs", "Bits", "Spenden", "Kanalpunkte", "TikTok-Geschenke", "TikTok-Diamanten",
            "TikTok-Likes", "Geteilt", "Raids", "Chatnachrichten", "Eigene (von Hand)"
        };
        /// <summary>
        /// Each of these name arrays is read by index against the list named in the comment above,
        /// so reordering one side alone mislabels every following entry.
        /// </summary>
        private static readonly string[] EffektNamen = { "Aus", "Regen", "Schnee", "Konfetti", "Herzen", "Glühwürmchen", "Blätter", "Sterne", "Blasen", "Funken" };
        private static readonly string[] AusloeserNamen = { "Kanalpunkte", "Bits", "TikTok-Geschenk" };
        private static readonly string[] BingoArtNamen =
        {
            "Follower", "Subs", "Sub-Geschenke", "Bits", "Spenden", "Raids", "TikTok-Geschenke", "Kanalpunkte",
            "Geteilt", "Chatnachrichten", "Momente gemerkt", "Level-Aufstiege", "Missionen geschafft", "Eigenes Feld"
        };
        private static readonly string[] BestenArtNamen = { "Bits", "Subs (auch verschenkte)", "Spenden", "TikTok-Geschenke", "Anzahl Unterstützungen" };
        private static readonly string[] StatFeldNamen = { "Zuschauer (Spitze)", "Follower", "Subs", "Chat", "Spenden", "Bits", "Raids", "TikTok-Geschenke" };
        private static readonly string[] ZielNamen =
        {
            "Follower", "Subs", "Bits", "Spenden", "Kanalpunkte", "TikTok-Geschenke", "TikTok-Diamanten",
            "TikTok-Likes", "TikTok-Shares", "eigener Zähler"
        };

        /// <summary>
        /// The same CultureInfo object that Widgets.Glas.De holds, so the studio and that widget
        /// format alike.
        /// </summary>
        private static readonly CultureInfo De = Widgets.Glas.De;
        /// <summary>
        /// One Random shared by every StudioFenster instance, created once when the class is first
        /// used.
        /// </summary>
        private static readonly Random zufall = new Random();
        /// <summary>
        /// Holds the same array object as ObsSteuerpult.TestNamen, not a copy, so a change to its
        /// elements is seen in both places.
        /// </summary>
        private readonly string[] TestNamen = ObsSteuerpult.TestNamen;

        // Die Reiter in ihrer Reihenfolge; der Name ist der Schlüssel der Übersetzung.
        private static readonly string[] Reiter = { "start", "overlays", "design", "szenen", "plattformen", "live", "community", "extras", "statistik", "obs", "test", "grafiken", "lizenz" };
        /// <summary>
        /// The keys in Reiter are also the keys of seiten and reiterKnoepfe and the values accepted
        /// for startReiter; ReiterNamen gives each its translation key at the same index.
        /// </summary>
        private static readonly string[] ReiterNamen = { "Start", "Overlays", "Design", "Szenen", "Plattformen", "Live", "Community", "Extras", "Statistik", "OBS", "Test", "Grafiken", "Lizenz" };

        /// <param name="snapshot">PNG-Pfad für den Bilder-Lauf (siehe SnapshotStarten), sonst null.</param>
        /// <param name="startReiter">Der erste Reiter, im Bilder-Lauf auch "reiter:0.5" oder "alle"; null heißt "start".</param>
        public StudioFenster(Steuerung st, string snapshot, string startReiter)
        {
            // st supplies the server port read by Basis and raises StatusGeaendert, which is
            // subscribed below.
            this.st = st;
            this.snapshot = snapshot;
            this.startReiter = startReiter;
            // Created once for the window's lifetime; each NeuAufbauen moves this same control
            // into its new layout.
            inhalt = new ContentControl();
            // Merged before anything is built, because NeuAufbauen looks up the styles "Primaer"
            // and "Reiter" and the brush "NeonVerlauf" in Resources.
            Resources.MergedDictionaries.Add(Stil.Laden());
            Title = Produkt.Name;
            Icon = Produkt.Symbol();
            Width = 1240; Height = 860; MinWidth = 980; MinHeight = 620;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = new SolidColorBrush(Color.FromRgb(0x0d, 0x0e, 0x18));
            // A snapshot run keeps the default size, so its pictures are comparable.
            if (snapshot == null) Fensterlage.Anwenden(this);
            TrayHinweis = true;
            Tray();

            // The sources raise these from their own threads; the window only changes on its
            // dispatcher.
            st.StatusGeaendert += () => Dispatcher.BeginInvoke(new Action(StatusAktualisieren));
            // The handler gets the event's type and data and passes them on to EreignisZeigen once
            // it runs on the dispatcher.
            Zentrale.Gesendet += (typ, d) => Dispatcher.BeginInvoke(new Action(() => EreignisZeigen(typ, d)));
            Aktualisierung.Geaendert += () => Dispatcher.BeginInvoke(new Action(UpdateAnzeigen));
            Speicher.Geaendert += () => Dispatcher.BeginInvoke(new Action(SpeicherAnzeige));
            // A licence change rebuilds the whole window, since the tier badge in the header and
            // the Pro marks on overlay rows are only set while building.
            Lizenz.Geaendert += () => Dispatcher.BeginInvoke(new Action(NeuAufbauen));
            // When the Pro trial ends, a tray balloon shows for 6000 ms and the window is rebuilt,
            // so every row now shows the Basic state.
            ProbePhase.Beendet += () => Dispatcher.BeginInvoke(new Action(() =>
            {
                tray.ShowBalloonTip(6000, T("Dein Pro-Test ist beendet"),
                    T("{0} läuft jetzt als Basic weiter. Deine Einstellungen bleiben erhalten.", Produkt.Name), Forms.ToolTipIcon.Info);
                NeuAufbauen();
            }));
            // Countdown, session time and every other "each tick" display run on this timer.
            var takt = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            // A DispatcherTimer raises Tick on the window's own dispatcher, so StatusAktualisieren
            // needs no BeginInvoke here, unlike the event handlers above.
            takt.Tick += (s, e) => StatusAktualisieren();
            takt.Start();

            // Runs before the first NeuAufbauen, which shows the onboarding surface instead of the
            // tabs while onboardingAn is set.
            if (OnboardingOffen()) OnboardingStarten();
            // Only the part before a colon is the tab: "design:0.5" gives "design". "alle" is kept
            // as it stands and Zeige then falls back to "start". Without startReiter,
            // EinstiegOffen picks "start" or "overlays".
            aktuellerReiter = startReiter != null ? startReiter.Split(':')[0] : EinstiegOffen() ? "start" : "overlays";
            NeuAufbauen();
            // The snapshot run waits for Loaded, so the layout exists before any picture is taken.
            if (snapshot != null) Loaded += (s, e) => SnapshotStarten();
        }

        /// <summary>Baut das ganze Fenster neu (Sprache, Lizenz, Einrichtungsassistent); die Seiten entstehen beim nächsten Zeigen.</summary>
        private void NeuAufbauen()
        {
            // All page caches go, so each tab is built again on its next Zeige with the current
            // language and licence.
            laufendeAnzeigen.Clear();
            seiten.Clear();
            reiterKnoepfe.Clear();
            // The address boxes of the old pages leave the list that StatusAktualisieren rewrites
            // when the port changes; only boxes on rebuilt pages are tracked again.
            adressFelder.Clear();
            obsSzenenKnoepfe.Clear();
            // The old controls are dropped with their pages; everything that checks a field for
            // null then waits for the new one instead of writing into a page no longer shown.
            // obsMeldung and streamlabsMeldung stay: a running timer or a pending setup still
            // writes to them without a check.
            sServer = sTwitch = sYouTube = sKick = sObs = null;
            twitchStatus = ytStatus = kickStatus = countdownInfo = hypeText = overlayZahl = null;
            sitzungInfo = updateStatus = obsStatus = obsSzene = obsLive = obsPasswortInfo = null;
            streamlabsInfo = tikFinityStatus = twitchKontoStatus = onbGespeichert = kopfSpeicher = null;
            hypeBalken = null;
            letzteEreignisse = statLaufend = statVerlauf = aktionsListe = twitchKonto = null;
            zielZeit = obsDockFeld = null;
            updateJetzt = kopfUpdate = null;
            twitchFollowHinweis = null;
            // inhalt is reused: it must leave the old layout before it joins the new one.
            var alt = inhalt.Parent as Panel;
            // On the first build inhalt has no parent yet, so nothing is removed.
            if (alt != null) alt.Children.Remove(inhalt);

            // With onboarding on, the method returns before any header, sidebar or page exists, so
            // every field nulled above stays null; aktuellerReiter is kept, so the next rebuild
            // returns to the same tab.
            if (onboardingAn)
            {
                Content = OnboardingFlaeche();
                return;
            }

            var wurzel = new DockPanel();

            // Kopf: Name, Stufe, Hinweise und die Statuspunkte.
            var kopf = new DockPanel { Margin = new Thickness(20, 14, 20, 12) };
            var name = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            name.Children.Add(Produkt.Logo(30));
            var wortmarke = Produkt.Wortmarke(21);
            wortmarke.Margin = new Thickness(10, 0, 0, 0);
            wortmarke.VerticalAlignment = VerticalAlignment.Center;
            name.Children.Add(wortmarke);
            // The tier badge gets its text from StufeText at build time; only a new NeuAufbauen
            // updates it.
            name.Children.Add(new Border
            {
                Margin = new Thickness(10, 0, 0, 0), Padding = new Thickness(7, 1, 7, 2),
                CornerRadius = new CornerRadius(6), VerticalAlignment = VerticalAlignment.Center,
                BorderBrush = (Brush)Resources["NeonVerlauf"], BorderThickness = new Thickness(1),
                Child = new TextBlock { Text = StufeText(), FontSize = 11, FontWeight = FontWeights.SemiBold }
            });
            var unter = Leise(T("Steuerung für deine Stream-Overlays"), 12);
            unter.Margin = new Thickness(12, 2, 0, 0);
            unter.VerticalAlignment = VerticalAlignment.Center;
            name.Children.Add(unter);
            DockPanel.SetDock(name, Dock.Left);
            kopf.Children.Add(name);

            // A WrapPanel, so the status dots move to a second row when the window is narrow.
            var status = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            // Both start collapsed and take up no space in the header until other code makes them
            // visible.
            kopfSpeicher = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0), Visibility = Visibility.Collapsed };
            kopfUpdate = new Button { Style = (Style)Resources["Primaer"], Margin = new Thickness(0, 0, 8, 0), Visibility = Visibility.Collapsed };
            kopfUpdate.Click += (s, e) => UpdateJetzt();
            // Only the "Overlays" label goes through T; the platform names stay as they are.
            sServer = new StatusPunkt(T("Overlays"));
            sTwitch = new StatusPunkt("Twitch");
            sYouTube = new StatusPunkt("YouTube");
            sKick = new StatusPunkt("Kick");
            sObs = new StatusPunkt("OBS");
            status.Children.Add(kopfSpeicher);
            status.Children.Add(kopfUpdate);
            foreach (var p in new[] { sServer, sTwitch, sYouTube, sKick, sObs }) status.Children.Add(p.Element);
            // Minimieren goes the same way as closing: the window hides and everything keeps running.
            var minimieren = new Button { Content = T("Minimieren"), ToolTip = T("In den Infobereich (läuft weiter)"), Margin = new Thickness(8, 0, 0, 0) };
            minimieren.Click += (s, e) => Close();
            status.Children.Add(minimieren);
            kopf.Children.Add(status);
            DockPanel.SetDock(kopf, Dock.Top);
            wurzel.Children.Add(kopf);

            var fuss = Leise(T("Alles, was du hier änderst, ist sofort in OBS zu sehen und wird automatisch gespeichert."), 11.5);
            fuss.Margin = new Thickness(20, 6, 20, 10);
            DockPanel.SetDock(fuss, Dock.Bottom);
            wurzel.Children.Add(fuss);

            // Seitenleiste: Sprache und ein Knopf je Reiter.
            var leiste = new StackPanel { Width = 200 };
            leiste.Children.Add(SprachWahl());
            var knoepfe = new StackPanel { Margin = new Thickness(8, 14, 8, 0) };
            // One radio button per tab key, all in the group "reiter", so checking one clears the
            // others.
            for (int i = 0; i < Reiter.Length; i++)
            {
                // The key is copied into a local on each pass: the loop shares one i, so a lambda
                // reading Reiter[i] would see i == 13 after the loop and fail with an index error.
                string reiter = Reiter[i];
                var knopf = new RadioButton { Content = T(ReiterNamen[i]), GroupName = "reiter", Style = (Style)Resources["Reiter"] };
                // Click, not Checked: Zeige checks the button itself and must not be re-entered.
                knopf.Click += (s, e) => Zeige(reiter);
                // Lets Zeige find and check the button for a tab it switches to from code, such as
                // the Pro mark or the first display.
                reiterKnoepfe[reiter] = knopf;
                knoepfe.Children.Add(knopf);
            }
            leiste.Children.Add(knoepfe);
            // The sidebar scrolls when the language selector and the 13 buttons are taller than
            // the window, which can be as short as 620 pixels.
            var leisteRollen = new ScrollViewer { Content = leiste, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            DockPanel.SetDock(leisteRollen, Dock.Left);
            wurzel.Children.Add(leisteRollen);

            // Added last, inhalt takes up all space the header, footer and sidebar leave, since a
            // DockPanel fills the remaining area with its last child.
            wurzel.Children.Add(inhalt);
            Content = wurzel;
            // Only the current tab's page is built now; the others wait until they are first
            // shown.
            Zeige(aktuellerReiter);
            // The new header fields are filled at once instead of staying empty until the next
            // tick of the one-second timer.
            SpeicherAnzeige();
            StatusAktualisieren();
        }

        /// <summary>Zeigt einen Reiter; seine Seite wird beim ersten Zeigen gebaut und bis zum nächsten NeuAufbauen behalten.</summary>
        private void Zeige(string reiter)
        {
            // An unknown key (e.g. a mistyped --reiter) shows the start page.
            if (Array.IndexOf(Reiter, reiter) < 0) reiter = "start";
            FrameworkElement seite;
            // A cached page is reused with its controls and their current values; only a missing
            // page is built.
            if (!seiten.TryGetValue(reiter, out seite))
            {
                // The ScrollViewer around the page is what is cached and shown, so every page
                // scrolls inside the content area on its own.
                seite = new ScrollViewer
                {
                    Content = SeiteBauen(reiter),
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Padding = new Thickness(14, 4, 24, 16)
                };
                seiten[reiter] = seite;
            }
            // Remembered so a later NeuAufbauen reopens this tab.
            aktuellerReiter = reiter;
            inhalt.Content = seite;
            RadioButton knopf;
            // After the fallback above the key is always one of Reiter, so a button is found once
            // NeuAufbauen has built the sidebar; setting IsChecked does not raise Click, so Zeige
            // is not called again.
            if (reiterKnoepfe.TryGetValue(reiter, out knopf)) knopf.IsChecked = true;
        }

        private UIElement SeiteBauen(string reiter)
        {
            // Zeige passes only keys from Reiter, so the default branch is reached only for
            // "start".
            switch (reiter)
            {
                case "overlays": return SeiteOverlays();
                case "design": return SeiteDesign();
                case "szenen": return SeiteSzenen();
                case "plattformen": return SeitePlattformen();
                case "live": return SeiteLive();
                case "community": return SeiteCommunity();
                case "extras": return SeiteExtras();
                case "statistik": return SeiteStatistik();
                case "obs": return SeiteObs();
                case "test": return SeiteTest();
                case "grafiken": return SeiteGrafiken();
                case "lizenz": return SeiteLizenz();
                default: return SeiteStart();
            }
        }

        /// <summary>Die Adresse des eigenen Servers mit Schrägstrich am Ende; ohne Server (Studio-Vorschau) Port 7373.</summary>
        private string Basis()
        {
            return "http://localhost:" + (st.Server != null ? st.Server.Port : 7373) + "/";
        }

        // ---------------------------------------------------------------- Seite Overlays

        /// <summary>Ein Overlay der Liste „Deine Overlays“: Datei (mit Parametern), Titel und Beschreibung als Schlüssel.</summary>
        private sealed class Seite
        {
            /// <summary>
            /// Titel and Text are translation keys passed through T in OverlayZeile; Datei may
            /// carry a query, e.g. "pause.html?modus=offline".
            /// </summary>
            public readonly string Datei, Titel, Text;

            public Seite(string datei, string titel, string text)
            {
                Datei = datei;
                Titel = titel;
                Text = text;
            }
        }

        private static class Seiten
        {
            /// <summary>
            /// The order here is the order of the list on the page. One file with a different query
            /// is its own entry with its own address and licence check, as with pause.html and
            /// pause.html?modus=offline.
            /// </summary>
            public static readonly Seite[] Alle =
            {
                new Seite("start.html", "Gleich geht's los", "Startszene mit Countdown"),
                new Seite("pause.html", "Gleich zurück", "Pausenszene"),
                new Seite("ende.html", "Danke fürs Zuschauen", "Abschlussszene"),
                new Seite("pause.html?modus=offline", "Gerade offline", "Offline-Szene mit Zeitplan"),
                new Seite("ingame.html?modus=justchatting", "Just Chatting", "große Kamera, rechts Platz für den Chat"),
                new Seite("ingame.html", "Ingame", "Webcam-Rahmen, Namensleiste, Laufband, Uhr"),
                new Seite("chat.html", "Live-Chat", "Chat aller Plattformen"),
                new Seite("alerts.html", "Alerts", "Follow, Sub, Raid, Bits, Super Chat …"),
                new Seite("hype.html", "Hype-Meter", "zeigt die Stimmung im Chat"),
                new Seite("labels.html", "Labels", "Letzter Follower, Sub, Raid … als Text"),
                new Seite("ereignisse.html", "Ereignisliste", "die letzten Follows, Subs und Raids"),
                new Seite("ziel.html", "Ziel-Balken", "Follower-, Sub- oder Spendenziel"),
                new Seite("uebergang.html", "Übergang", "animierter Szenenwechsel (Stinger)"),
                new Seite("hypetrain.html", "Hype-Train", "Twitch-Hype-Train (mit Twitch-Login)"),
                new Seite("umfrage.html", "Umfragen", "Twitch-Umfragen und -Vorhersagen (mit Twitch-Login)"),
                new Seite("stimmung.html", "Stimmung & Zuschauer-Aktionen", "Regen, Schnee, Konfetti … und Sounds per Kanalpunkte, Bits, Geschenk"),
                new Seite("musik.html", "Musik", "„Jetzt läuft“ mit Titel, Künstler und Cover"),
                new Seite("timer.html", "Subathon-Timer", "läuft rückwärts, jede Unterstützung gibt Zeit dazu"),
                new Seite("shoutout.html", "Shoutout", "Karte für Raider und !so mit Profilbild und Spiel"),
                new Seite("werbung.html", "Werbepause", "Countdown während Twitch-Werbung, Vorwarnung"),
                new Seite("emotewand.html", "Emote-Wand", "Emotes aus dem Chat regnen über den Bildschirm"),
                new Seite("bestenliste.html", "Bestenliste", "Top-Unterstützer der Sitzung oder des Monats"),
                new Seite("tauziehen.html", "Plattform-Tauziehen", "Twitch, YouTube, Kick und TikTok ziehen gegeneinander"),
                new Seite("level.html", "Overlay-Level", "Stufe des Streams, Aufstieg mit Feier"),
                new Seite("quest.html", "Missionen", "Community-Missionen für Stream, Tag und Woche"),
                new Seite("story.html?modus=start", "Letztes Mal", "was beim letzten Stream geschah, für die Startszene"),
                new Seite("story.html?modus=ende", "Stream-Rückblick", "die Momente dieses Streams für die Ende-Szene"),
                new Seite("ruhmeshalle.html", "Ruhmeshalle", "treueste Zuschauer, Jubiläen")
            };
        }

        private UIElement SeiteOverlays()
        {
            StackPanel seite = Stapel();
            // If the web package is missing, a warning goes on top, but the list and its addresses
            // are still built.
            if (!WebPaket.Da)
            {
                var warnung = Warnung(T("Die Overlay-Seiten fehlen ({0}) – sie können nicht geladen werden.", WebPaket.Quelle));
                warnung.Margin = new Thickness(0, 0, 0, 14);
                seite.Children.Add(warnung);
            }
            seite.Children.Add(KarteProgramm());

            var liste = new StackPanel();
            // One OverlayZeile per entry of Seiten.Alle, in order.
            foreach (Seite s in Seiten.Alle) liste.Children.Add(OverlayZeile(s));
            var alle = new Button { Content = T("Alle Overlays als Vorschau im Browser öffnen"), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
            // The bare base address opens the server's root rather than a single overlay.
            alle.Click += (s, e) => Oeffnen(Basis());
            liste.Children.Add(alle);
            seite.Children.Add(Karte(T("Deine Overlays"), T("Empfohlene Größe: {0}", Leinwand()), liste, false));

            seite.Children.Add(KarteWidgets());
            return seite;
        }

        private FrameworkElement OverlayZeile(Seite s)
        {
            var zeile = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
            var kopf = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 4) };
            kopf.Children.Add(new TextBlock { Text = T(s.Titel), FontSize = 13.5, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            var text = Leise(T(s.Text), 12);
            text.Margin = new Thickness(10, 1, 0, 0);
            text.VerticalAlignment = VerticalAlignment.Center;
            kopf.Children.Add(text);
            // The check uses the whole Datei including its query, so two entries for the same file
            // can differ in licence.
            if (!Lizenz.SeiteFrei(s.Datei))
            {
                var marke = PremiumMarke();
                marke.Margin = new Thickness(10, 0, 0, 0);
                marke.ToolTip = T("Teil von Pro") + " · " + T("Zum Reiter „Lizenz“");
                marke.Cursor = System.Windows.Input.Cursors.Hand;
                // Clicking the Pro mark switches to the licence tab, the same as the sidebar
                // button.
                marke.MouseLeftButtonUp += (o, e) => Zeige("lizenz");
                kopf.Children.Add(marke);
            }
            zeile.Children.Add(kopf);

            var adresse = new DockPanel();
            // The Tag holds the file: StatusAktualisieren rewrites the text as Basis() + Tag when
            // the port changes.
            var feld = new TextBox { IsReadOnly = true, Text = Basis() + s.Datei, Tag = s.Datei, FontFamily = new FontFamily("Consolas"), FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center };
            // Kept in adressFelder so a port change rewrites this box along with the others on
            // built pages.
            adressFelder.Add(feld);
            var kopieren = new Button { Content = T("Kopieren"), Style = (Style)Resources["Primaer"], Margin = new Thickness(8, 0, 0, 0), MinWidth = 92 };
            // The text is read at click time, so a copy after a port change gets the rewritten
            // address.
            kopieren.Click += (o, e) => Kopieren(kopieren, feld.Text);
            var vorschau = new Button { Content = T("Vorschau"), Margin = new Thickness(6, 0, 0, 0), ToolTip = T("Im Browser mit Beispieldaten öffnen (?demo=1)") };
            // As in AdressZeile: Basic also gets "lizenz=basic", so the preview shows what Basic shows.
            vorschau.Click += (o, e) => Oeffnen(feld.Text + (s.Datei.Contains("?") ? "&" : "?") + "demo=1" + (Lizenz.Premium ? "" : "&lizenz=basic"));
            // Both buttons dock right and are added before the box, so vorschau ends up rightmost,
            // kopieren beside it, and the box fills the rest as the last child.
            DockPanel.SetDock(vorschau, Dock.Right);
            DockPanel.SetDock(kopieren, Dock.Right);
            adresse.Children.Add(vorschau);
            adresse.Children.Add(kopieren);
            adresse.Children.Add(feld);
            zeile.Children.Add(adresse);
            return zeile;
        }
    }
}
