/*
 * Holds the whole configuration as one object of public fields with defaults, so
 * JavaScriptSerializer can round-trip it. Normalisieren repairs an instance in place after
 * loading: it replaces null sections, cuts lists to fixed sizes, clamps numbers and resets any
 * value that is not in the allowed lists. Kopie builds a deep copy through serialization and
 * normalizes it. SpracheSetzen switches the language and carries along texts and goal titles that
 * still match the old defaults. AnzeigeName and Oeffentlich derive the shown name and a reduced
 * dictionary for the viewer pages, which leaves out keys and tokens and applies the Lizenz flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace ElraVel
{
    /// <summary>Die gesamte Konfiguration.</summary>
    public class Einstellungen
    {
        /// <summary>
        /// Leer treats this placeholder (case-insensitive, ignoring a leading '#') as empty, so
        /// with the default name AnzeigeName falls back to account and channel names.
        /// </summary>
        public string name = "StreamerName";
        public string untertitel = "Gaming · Chill · Community";
        public string variante = "synthwave";
        public string thema = "neon";          // neon | aurora | gold | cyber | minimal
        public string sprache = "de";          // de | en – Sprache der Benutzeroberfläche (und der Texte, solange sie noch den Voreinstellungen entsprechen)
        public string programm = "obs";        // obs | streamlabs | tiktok | meld | prism | andere
        public string format = "quer";         // quer | hoch
        public Farben eigeneFarben = new Farben();
        public Texte texte = new Texte();
        public string countdownZiel = "";   // "2026-12-24 19:00"

        /// <summary>
        /// These arrays are the allowed values that Normalisieren checks against; an unknown
        /// programm becomes "obs" and an unknown thema "neon", and Varianten also limits the design
        /// vote, spielwelt.standard and the game rules.
        /// </summary>
        public static readonly string[] Programme = { "obs", "streamlabs", "tiktok", "meld", "prism", "andere" };
        public static readonly string[] Themen = { "neon", "aurora", "gold", "cyber", "minimal" };
        public static readonly string[] Varianten = { "synthwave", "esport", "cozy", "arcade", "glitch", "clean", "swiss", "papier", "manga", "lofi", "rpg", "hud", "horror", "y2k", "tiefsee", "racing", "graffiti", "deco", "bauplan", "noir", "kosmos", "sakura", "steampunk", "dschungel", "popart", "sumi", "oase", "gletscher", "nil", "bauhaus", "kreide", "western", "zirkus", "freibeuter", "disco", "roehre", "zauberwald", "schwermetall", "origami", "nordmeer", "diner", "mondbasis", "aquarell", "ereignis", "zelle", "chrom", "regen", "tinte", "kaleido", "drache", "voxel", "lampe", "hyper", "schwarzlicht", "mainstage", "flutlicht", "desktop", "jackpot", "mixtape", "arkana", "koiteich", "kuerbis", "winterdorf" };
        public static readonly string[] ZielArten = { "follower", "subs", "bits", "spenden", "kanalpunkte", "tiktok", "diamanten", "likes", "teilen", "eigene" };

        /// <summary>
        /// Static delegates shared by all instances; until something assigns them they return null,
        /// and Erster then skips them as empty.
        /// </summary>
        public static System.Func<string> KontoAnzeigename = () => null;
        public static System.Func<string> KontoLogin = () => null;
        public List<Social> socials = new List<Social>();
        public Kamera kamera = new Kamera();
        public ChatEinst chat = new ChatEinst();
        public AlertEinst alerts = new AlertEinst();
        public Plattformen plattformen = new Plattformen();
        /// <summary>
        /// Normalisieren only turns null into ""; Oeffentlich always sends it blanked.
        /// </summary>
        public string eingangSchluessel = "";
        public bool automatischeUpdates = true;

        public List<string> zeitplan = new List<string>();
        /// <summary>
        /// Normalisieren later pads or cuts this list to exactly three goals, using the defaults
        /// for the current language.
        /// </summary>
        public List<Ziel> ziele = Ziel.Vorgaben();
        /// <summary>
        /// Only keys listed in Ereignis.AlertArten survive normalization, and the key "test" is
        /// always removed.
        /// </summary>
        public Dictionary<string, AlertMedium> alertMedien = new Dictionary<string, AlertMedium>();
        /// <summary>
        /// After normalization, keys are 1 to 300 characters long, values are cleaned and at most
        /// MaxEigenerText long, and at most 2000 entries are kept.
        /// </summary>
        public Dictionary<string, string> texteEigen = new Dictionary<string, string>();
        /// <summary>Gestaltung des Einstiegsbildschirms (Szene "Einstieg").</summary>
        public EinstiegEinst einstieg = new EinstiegEinst();

        /// <summary>Szenenwechsel-Animation der Show.</summary>
        public UebergangEinst uebergang = new UebergangEinst();
        /// <summary>Effekt-Overlay.</summary>
        public StimmungEinst stimmung = new StimmungEinst();
        /// <summary>Aktionen auf Zuschauer-Ereignisse: Effekt, Ton, Text.</summary>
        public List<Aktion> aktionen = new List<Aktion>();
        /// <summary>Eigene Hintergrundmusik.</summary>
        public MusikEinst musik = new MusikEinst();
        /// <summary>Empfang für Spenden (Streamlabs / StreamElements / Ko-fi).</summary>
        public SpendenEinst spenden = new SpendenEinst();
        /// <summary>Twitch-Erweiterung.</summary>
        public TwitchExtEinst twitchExt = new TwitchExtEinst();
        /// <summary>Vorlesen von Chat/Ereignissen (Windows-Stimmen).</summary>
        public TtsEinst tts = new TtsEinst();
        /// <summary>Subathon-Timer (Zeitaddition durch Follows/Subs/Bits/Spenden/TikTok/Raids).</summary>
        public SubathonEinst subathon = new SubathonEinst();
        /// <summary>Dauer des Shoutout-Overlays.</summary>
        public ShoutoutEinst shoutout = new ShoutoutEinst();
        /// <summary>Vorwarnung vor der Werbepause.</summary>
        public WerbungEinst werbung = new WerbungEinst();
        /// <summary>Bündeln und Priorität der Benachrichtigungen.</summary>
        public AlertRegieEinst alertRegie = new AlertRegieEinst();
        /// <summary>Szenen-Abgleich: welche Show zu welcher OBS-Szene.</summary>
        public GhostEinst ghost = new GhostEinst();
        /// <summary>Punkteflug: welche Ereignisse Punkte bringen.</summary>
        public PunkteEinst punkte = new PunkteEinst();
        /// <summary>Tauziehen zwischen Plattformen.</summary>
        public TauziehenEinst tauziehen = new TauziehenEinst();
        /// <summary>Design-Wahl im Zuschauer-Chat (bis zu 4 Varianten).</summary>
        public DesignWahlEinst designWahl = new DesignWahlEinst();
        /// <summary>Stream-Level: Punkte → Stufen.</summary>
        public LevelEinst level = new LevelEinst();


        /// <summary>Quests (bis zu 5).</summary>
        public QuestEinst quests = new QuestEinst();

        /// <summary>Momente: auffällige Stream-Stellen.</summary>
        public MomentEinst momente = new MomentEinst();

        /// <summary>Legacy: Jubiläen der vergangenen Streams.</summary>
        public LegacyEinst legacy = new LegacyEinst();

        /// <summary>Pegel: Empfindlichkeit und Audioquelle.</summary>
        public PegelEinst pegel = new PegelEinst();

        /// <summary>Live-Untertitel aus Ton.</summary>
        public UntertitelEinst liveUntertitel = new UntertitelEinst();

        /// <summary>Clip-Knopf.</summary>
        public ClipEinst clips = new ClipEinst();

        public BingoEinst bingo = new BingoEinst();

        /// <summary>Zeitkapsel: Nachrichten, geschlossen bis zum Öffnungsdatum.</summary>
        public ZeitkapselEinst zeitkapsel = new ZeitkapselEinst();

        /// <summary>Pixel-Leinwand: Zuschauer zeichnen gemeinsam.</summary>
        public PixelEinst pixel = new PixelEinst();

        /// <summary>Boss-Fight: gemeinsamer Schaden gegen einen Boss.</summary>
        public BossEinst boss = new BossEinst();

        /// <summary>Welt: die Community hält eine Welt gemeinsam in Schuss.</summary>
        public WeltEinst welt = new WeltEinst();

        /// <summary>Alert-Duell.</summary>
        public BattleEinst battle = new BattleEinst();

        /// <summary>Spielwelt: Farbe aus einer Quelle, passendes Design je Spiel.</summary>
        public SpielweltEinst spielwelt = new SpielweltEinst();

        /// <summary>
        /// Shared length limit for custom texts, ghost scene names, the level source and the color
        /// source.
        /// </summary>
        public const int MaxEigenerText = 200;
        private const string Platzhalter = "streamername";

        /// <summary>
        /// When this field is non-null, Normalisieren checks its colors and copies them over
        /// eigeneFarben; the field itself is left set, so every later normalization copies it
        /// again.
        /// </summary>
        public Farben farben;

        /// <summary>
        /// Mutates the instance in place and may be called repeatedly. sprache is normalized before
        /// the offline text and the goal defaults are filled in, because both depend on it.
        /// </summary>
        public void Normalisieren()
        {
            if (eigeneFarben == null) eigeneFarben = new Farben();
            NormFarben(eigeneFarben);
            if (farben != null)
            {
                NormFarben(farben);
                // A new Farben object is built, so eigeneFarben does not share an instance with
                // farben.
                eigeneFarben = new Farben { primaer = farben.primaer, sekundaer = farben.sekundaer, akzent = farben.akzent };
            }

            if (texte == null) texte = new Texte();
            if (einstieg == null) einstieg = new EinstiegEinst();
            if (socials == null) socials = new List<Social>();
            socials.RemoveAll(s => s == null);
            if (kamera == null) kamera = new Kamera();
            if (chat == null) chat = new ChatEinst();
            if (alerts == null) alerts = new AlertEinst();
            if (plattformen == null) plattformen = new Plattformen();
            if (plattformen.twitch == null) plattformen.twitch = new TwitchEinst();
            if (plattformen.youtube == null) plattformen.youtube = new YouTubeEinst();
            if (plattformen.kick == null) plattformen.kick = new KickEinst();
            if (plattformen.tiktok == null) plattformen.tiktok = new TikTokEinst();
            // AdresseOk yields null for an unusable address, and the fixed local default is then
            // used.
            plattformen.tiktok.adresse = TikFinity.AdresseOk(plattformen.tiktok.adresse) ?? "ws://localhost:21213/";
            // Each clamp goes through Grenze, so a like step of 0 becomes 10 and 5000000 becomes
            // 1000000.
            plattformen.tiktok.likeSchritt = Grenze(plattformen.tiktok.likeSchritt, 10, 1000000);

            if (Array.IndexOf(Themen, thema) < 0) thema = "neon";
            if (format != "hoch") format = "quer";
            if (Array.IndexOf(Programme, programm) < 0) programm = "obs";
            sprache = Sprache.Norm(sprache);
            // Besides the listed designs, any value that Belohnung.Ist accepts is also kept.
            if (Array.IndexOf(Varianten, variante) < 0 && !Belohnung.Ist(variante)) variante = "synthwave";
            if (kamera.form != "rund" && kamera.form != "abgerundet" && kamera.form != "eckig") kamera.form = "abgerundet";
            kamera.breite = Grenze(kamera.breite, 80, 1920);
            kamera.hoehe = Grenze(kamera.hoehe, 80, 1080);
            // Width and height are clamped first, so the position limits keep the frame inside
            // 1920×1080: for example, breite 500 allows x from 0 to 1420.
            kamera.x = Grenze(kamera.x, 0, 1920 - kamera.breite);
            kamera.y = Grenze(kamera.y, 0, 1080 - kamera.hoehe);
            chat.max = Grenze(chat.max, 1, 50);
            chat.ausblendenNachSek = Grenze(chat.ausblendenNachSek, 0, 3600);
            if (chat.position != "links" && chat.position != "rechts") chat.position = "links";
            alerts.dauerSek = Grenze(alerts.dauerSek, 2, 60);
            alerts.lautstaerke = Math.Max(0, Math.Min(1, alerts.lautstaerke));
            if (name == null) name = "";
            if (untertitel == null) untertitel = "";
            if (countdownZiel == null) countdownZiel = "";
            if (eingangSchluessel == null) eingangSchluessel = "";
            // Only a null offline text is replaced; an empty one that the user set stays.
            if (texte.offline == null) texte.offline = Texte.Vorgabe(sprache).offline;
            // Saeubern runs once in the filter and again for the kept value. Entries whose value
            // cleans to blank are dropped rather than stored empty.
            texteEigen = (texteEigen ?? new Dictionary<string, string>())
                .Where(et => !string.IsNullOrEmpty(et.Key) && et.Key.Length <= 300 && !string.IsNullOrWhiteSpace(Ereignis.Saeubern(et.Value, MaxEigenerText)))
                .Take(2000).ToDictionary(et => et.Key, et => Ereignis.Saeubern(et.Value, MaxEigenerText).Trim());
            if (zeitplan == null) zeitplan = new List<string>();
            // Keeps at most seven schedule lines of up to 60 characters each.
            zeitplan = zeitplan.Where(z => z != null).Select(z => Ereignis.Saeubern(z, 60)).Take(7).ToList();
            if (ziele == null) ziele = Ziel.Vorgaben(sprache);
            ziele.RemoveAll(z => z == null);
            { var feste = Ziel.Vorgaben(sprache); while (ziele.Count < 3) ziele.Add(feste[ziele.Count]); if (ziele.Count > 3) ziele.RemoveRange(3, ziele.Count - 3); }
            foreach (var z in ziele)
            {
                if (Array.IndexOf(ZielArten, z.art) < 0) z.art = "follower";
                z.titel = Ereignis.Saeubern(z.titel ?? "", 40);
                // NaN or infinity first becomes 0 through Zahl and is then raised to the minimum
                // of 1.
                z.zielwert = Math.Max(1, Math.Min(1e9, Zahl(z.zielwert)));
                z.startwert = Math.Max(0, Math.Min(1e9, Zahl(z.startwert)));
                z.waehrung = Ereignis.Waehrung(z.waehrung) ?? "EUR";
            }
            if (alertMedien == null) alertMedien = new Dictionary<string, AlertMedium>();
            // Iterates over a copied key list, because removing from the dictionary while
            // enumerating its keys would throw.
            foreach (var k in alertMedien.Keys.ToList())
                if (Array.IndexOf(Ereignis.AlertArten, k) < 0 || k == "test" || alertMedien[k] == null) alertMedien.Remove(k);
            foreach (var m in alertMedien.Values)
            {
                m.mindestmenge = Math.Max(0, Math.Min(1e9, Zahl(m.mindestmenge)));
                m.text = Ereignis.Saeubern(m.text ?? "", 120);
                // A media name that Medien.NameOk rejects is cleared, so the alert then has no
                // sound or image.
                if (!Medien.NameOk(m.ton, Medien.Ton)) m.ton = "";
                if (!Medien.NameOk(m.bild, Medien.Bild)) m.bild = "";
            }

            if (uebergang == null) uebergang = new UebergangEinst();
            // Transition length is held between 400 and 2000 milliseconds.
            uebergang.dauerMs = Grenze(uebergang.dauerMs, 400, 2000);

            if (stimmung == null) stimmung = new StimmungEinst();
            if (Array.IndexOf(StimmungEinst.Effekte, stimmung.effekt) < 0) stimmung.effekt = "aus";
            stimmung.staerke = Grenze(stimmung.staerke, 1, 3);

            if (aktionen == null) aktionen = new List<Aktion>();
            aktionen.RemoveAll(a => a == null);
            // Keeps only the first Aktion.Max actions in their stored order.
            if (aktionen.Count > Aktion.Max) aktionen.RemoveRange(Aktion.Max, aktionen.Count - Aktion.Max);
            foreach (var a in aktionen)
            {
                if (Array.IndexOf(Aktion.Ausloeser, a.ausloeser) < 0) a.ausloeser = "kanalpunkte";
                a.belohnung = Ereignis.Saeubern(a.belohnung ?? "", 100);
                a.text = Ereignis.Saeubern(a.text ?? "", 120);
                a.mindestmenge = Math.Max(0, Math.Min(1e9, Zahl(a.mindestmenge)));
                if (!Medien.NameOk(a.ton, Medien.Ton)) a.ton = "";
                // "aus" is accepted even if it is not in StimmungEinst.Effekte; any other unknown
                // effect becomes "konfetti".
                if (a.effekt != "aus" && Array.IndexOf(StimmungEinst.Effekte, a.effekt) < 0) a.effekt = "konfetti";
                a.dauerSek = Grenze(a.dauerSek, 1, 30);
            }

            if (musik == null) musik = new MusikEinst();
            if (twitchExt == null) twitchExt = new TwitchExtEinst();
            if (spenden == null) spenden = new SpendenEinst();
            // These token fields are only made non-null here; their content is not checked.
            if (spenden.streamlabsTokenDpapi == null) spenden.streamlabsTokenDpapi = "";
            if (spenden.streamelementsTokenDpapi == null) spenden.streamelementsTokenDpapi = "";
            if (spenden.kofiTokenDpapi == null) spenden.kofiTokenDpapi = "";
            if (spenden.kofiPruefwortDpapi == null) spenden.kofiPruefwortDpapi = "";
            if (tts == null) tts = new TtsEinst();
            // Speech tempo is limited to -5 through 5, and the thresholds below go through Zahl so
            // that NaN cannot survive the clamp.
            tts.tempo = Grenze(tts.tempo, -5, 5);
            tts.lautstaerke = Math.Max(0, Math.Min(1, Zahl(tts.lautstaerke)));
            tts.bitsAb = Math.Max(0, Math.Min(1e9, Zahl(tts.bitsAb)));
            tts.spendeAb = Math.Max(0, Math.Min(1e9, Zahl(tts.spendeAb)));
            tts.tiktokAb = Math.Max(0, Math.Min(1e9, Zahl(tts.tiktokAb)));
            tts.maxZeichen = Grenze(tts.maxZeichen, 20, 300);
            tts.stimme = Ereignis.Saeubern(tts.stimme ?? "", 120);
            tts.gesperrt = Ereignis.Saeubern(tts.gesperrt ?? "", 2000);

            if (subathon == null) subathon = new SubathonEinst();
            subathon.startMinuten = Grenze(subathon.startMinuten, 1, 1440);
            // 0 is allowed for maxStunden; the time-per-event values below range from 0 to one day
            // in seconds.
            subathon.maxStunden = Grenze(subathon.maxStunden, 0, 720);
            subathon.follow = Grenze(subathon.follow, 0, 86400);
            subathon.sub = Grenze(subathon.sub, 0, 86400);
            subathon.bits100 = Grenze(subathon.bits100, 0, 86400);
            subathon.spende1 = Grenze(subathon.spende1, 0, 86400);
            subathon.tiktok100 = Grenze(subathon.tiktok100, 0, 86400);
            subathon.raid = Grenze(subathon.raid, 0, 86400);
            if (shoutout == null) shoutout = new ShoutoutEinst();
            shoutout.dauerSek = Grenze(shoutout.dauerSek, 5, 60);
            shoutout.mindestRaider = Grenze(shoutout.mindestRaider, 0, 100000);
            if (werbung == null) werbung = new WerbungEinst();
            werbung.vorwarnungSek = Grenze(werbung.vorwarnungSek, 0, 300);
            if (alertRegie == null) alertRegie = new AlertRegieEinst();
            alertRegie.buendelnMs = Grenze(alertRegie.buendelnMs, 0, 10000);
            alertRegie.folgePauseSek = Grenze(alertRegie.folgePauseSek, 0, 600);
            // Rebuilds the priority map from AlertRegieEinst.Vorgaben: only default keys survive,
            // stored values are clamped to 0..3 and missing ones get the default. For example, a
            // stored 7 becomes 3 and an unknown key is dropped.
            var prio = new Dictionary<string, int>();
            foreach (var kv in AlertRegieEinst.Vorgaben()) { int v;
                prio[kv.Key] = (alertRegie.prio != null && alertRegie.prio.TryGetValue(kv.Key, out v)) ? Grenze(v, 0, 3) : kv.Value; }
            alertRegie.prio = prio;
            if (ghost == null) ghost = new GhostEinst();
            if (ghost.szenen == null) ghost.szenen = new List<GhostRegel>();
            ghost.szenen.RemoveAll(g => g == null || string.IsNullOrWhiteSpace(g.szene));
            // The name is trimmed and cut to MaxEigenerText before grouping, so " Intro" and
            // "Intro" count as the same scene.
            foreach (var g in ghost.szenen) g.szene = g.szene.Trim().Length > MaxEigenerText ? g.szene.Trim().Substring(0, MaxEigenerText) : g.szene.Trim();
            ghost.szenen = ghost.szenen.GroupBy(g => g.szene)   // je Szene eine Regel – letzte gewinnt
                .Select(gr => gr.Last()).Take(GhostEinst.Max).ToList();
            if (punkte == null) punkte = new PunkteEinst();
            { Func<double, double> punktWert = v => Math.Max(0, Math.Min(1000, Zahl(v)));
              punkte.follow = punktWert(punkte.follow); punkte.sub = punktWert(punkte.sub); punkte.bits100 = punktWert(punkte.bits100);
              punkte.spende1 = punktWert(punkte.spende1); punkte.tiktok100 = punktWert(punkte.tiktok100); punkte.raid = punktWert(punkte.raid); punkte.kanalpunkte = punktWert(punkte.kanalpunkte); punkte.teilen = punktWert(punkte.teilen); }
            if (tauziehen == null) tauziehen = new TauziehenEinst();
            // Rebuilds the list in the order of TauziehenEinst.Teams and keeps only teams that
            // were stored, so unknown names and repeats fall away.
            tauziehen.plattformen = TauziehenEinst.Teams.Where(t => tauziehen.plattformen != null && tauziehen.plattformen.Contains(t)).ToList();
            tauziehen.dauerMin = Grenze(tauziehen.dauerMin, 0, 240);
            tauziehen.chatPunkte = Math.Max(0, Math.Min(100, Zahl(tauziehen.chatPunkte)));
            tauziehen.chatSek = Grenze(tauziehen.chatSek, 1, 600);
            tauziehen.titel = Ereignis.Saeubern(tauziehen.titel ?? "", 60);
            if (designWahl == null) designWahl = new DesignWahlEinst();
            // Keeps only known designs, without repeats, at most four, in their stored order.
            designWahl.varianten = (designWahl.varianten ?? new List<string>()).Where(v => Array.IndexOf(Varianten, v) >= 0).Distinct().Take(4).ToList();
            // Vote duration stays within DesignWahl.MinSek and DesignWahl.MaxSek.
            designWahl.sek = Grenze(designWahl.sek, DesignWahl.MinSek, DesignWahl.MaxSek);

            if (quests == null) quests = new QuestEinst();
            if (quests.liste == null) quests.liste = new List<Quest>();
            quests.liste.RemoveAll(q => q == null);
            // Keeps the first QuestEinst.Max quests; later ones are dropped.
            if (quests.liste.Count > QuestEinst.Max) quests.liste.RemoveRange(QuestEinst.Max, quests.liste.Count - QuestEinst.Max);
            foreach (var q in quests.liste)
            {
                if (Array.IndexOf(QuestEinst.Arten, q.art) < 0) q.art = "follower";
                if (Array.IndexOf(QuestEinst.Zeitraeume, q.zeitraum) < 0) q.zeitraum = "stream";
                q.titel = Ereignis.Saeubern(q.titel ?? "", 60);
                q.ziel = Math.Max(1, Math.Min(1e9, Zahl(q.ziel)));
                q.waehrung = Ereignis.Waehrung(q.waehrung) ?? "EUR";
            }
            if (quests.liste.Count > 0) quests.liste[0].kette = false; // erste Quest hat keinen Vorgaenger
            if (momente == null) momente = new MomentEinst();
            // Limits the moment detection to 1–50 chat messages within 5–600 seconds, with a
            // lockout of up to one hour.
            momente.chatAnzahl = Grenze(momente.chatAnzahl, 1, 50);
            momente.chatSek = Grenze(momente.chatSek, 5, 600);
            momente.sperreSek = Grenze(momente.sperreSek, 0, 3600);
            if (legacy == null) legacy = new LegacyEinst();
            // Anniversaries between 1 and 100000, without repeats and sorted ascending; only the
            // 20 smallest are kept.
            legacy.jubilaeen = (legacy.jubilaeen ?? new List<int>()).Where(j => j >= 1 && j <= 100000).Distinct().OrderBy(j => j).Take(20).ToList();
            if (bingo == null) bingo = new BingoEinst();
            // Any size other than 4, including 0, becomes 3.
            bingo.groesse = bingo.groesse == 4 ? 4 : 3;
            bingo.felder = (bingo.felder ?? new List<BingoFeld>()).Where(f => f != null).Take(40).ToList();
            // Unknown field types fall back to "eigene", and targets are held between 1 and
            // 100000.
            foreach (var f in bingo.felder) { if (Array.IndexOf(BingoFeld.Arten, f.art) < 0) f.art = "eigene"; f.ziel = Grenze(f.ziel, 1, 100000); f.text = Ereignis.Saeubern(f.text ?? "", 40) ?? ""; }
            if (zeitkapsel == null) zeitkapsel = new ZeitkapselEinst();
            { DateTime t; if (!DateTime.TryParseExact(zeitkapsel.oeffnenAm ?? "", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out t)) zeitkapsel.oeffnenAm = ""; }
            zeitkapsel.kanalpunkteTitel = Ereignis.Saeubern(zeitkapsel.kanalpunkteTitel ?? "", 100) ?? "";
            zeitkapsel.maxZeichen = Grenze(zeitkapsel.maxZeichen, 20, 500);
            zeitkapsel.gesperrt = Ereignis.Saeubern(zeitkapsel.gesperrt ?? "", 2000) ?? "";
            if (pixel == null) pixel = new PixelEinst();
            // Pixel cooldown stays between one second and one hour.
            pixel.pixelSek = Grenze(pixel.pixelSek, 1, 3600);
            if (boss == null) boss = new BossEinst();
            boss.name = Ereignis.Saeubern(boss.name ?? "", 40) ?? "";
            boss.basisHp = Grenze(boss.basisHp, 1, 1000000);
            boss.hpJeChatter = Grenze(boss.hpJeChatter, 0, 100000);
            boss.dauerMin = Grenze(boss.dauerMin, 0, 240);
            boss.hitSek = Grenze(boss.hitSek, 1, 600);
            // The damage factor is a double, so it goes through Zahl before clamping.
            boss.schadenJePunkt = Math.Max(0, Math.Min(100000, Zahl(boss.schadenJePunkt)));
            if (welt == null) welt = new WeltEinst();
            welt.questBonus = Math.Max(0, Math.Min(100000, Zahl(welt.questBonus)));
            { var sz = (welt.schwellen ?? new List<double>()).Select(Zahl).ToList();
              // The nine thresholds must rise strictly, start above 0 and end at or below 1e9.
              // Otherwise the whole list is replaced by the defaults of a new WeltEinst; two equal
              // neighbors, for example, reject the list.
              bool ok = sz.Count == 9 && sz[0] > 0 && sz[8] <= 1e9; for (int i = 1; ok && i < 9; i++) if (sz[i] <= sz[i - 1]) ok = false;
              welt.schwellen = ok ? sz : new WeltEinst().schwellen; }
            if (battle == null) battle = new BattleEinst();
            battle.name = Ereignis.Saeubern(battle.name ?? "", 40) ?? "";
            battle.dauerMin = Grenze(battle.dauerMin, 1, 60);
            if (pegel == null) pegel = new PegelEinst();
            pegel.empfindlichkeit = Grenze(pegel.empfindlichkeit, 1, 3);
            // The audio source name is trimmed and cut to MaxEigenerText.
            pegel.quelle = (pegel.quelle ?? "").Trim(); if (pegel.quelle.Length > MaxEigenerText) pegel.quelle = pegel.quelle.Substring(0, MaxEigenerText);
            if (liveUntertitel == null) liveUntertitel = new UntertitelEinst();
            // Any value except "offline" becomes "windows"; in the same way, pos is "unten" unless
            // it is "oben".
            if (liveUntertitel.art != "offline") liveUntertitel.art = "windows";
            if (liveUntertitel.pos != "oben") liveUntertitel.pos = "unten";
            liveUntertitel.haltenSek = Grenze(liveUntertitel.haltenSek, 2, 15);
            if (clips == null) clips = new ClipEinst();
            clips.laengeSek = Grenze(clips.laengeSek, 10, 90);
            if (clips.layout != "spiel") clips.layout = "kamera";
            clips.titel = Ereignis.Saeubern(clips.titel ?? "", 60) ?? "";
            // A folder path longer than 260 characters is cleared, not shortened.
            clips.ordner = (clips.ordner ?? "").Trim(); if (clips.ordner.Length > 260) clips.ordner = "";
            if (spielwelt == null) spielwelt = new SpielweltEinst();
            spielwelt.farbTempo = Grenze(spielwelt.farbTempo, 1, 3);
            spielwelt.farbQuelle = (spielwelt.farbQuelle ?? "").Trim(); if (spielwelt.farbQuelle.Length > MaxEigenerText) spielwelt.farbQuelle = spielwelt.farbQuelle.Substring(0, MaxEigenerText);
            if (Array.IndexOf(Varianten, spielwelt.standard) < 0) spielwelt.standard = "";
            // Builds new SpielRegel objects and drops rules whose game name cleans to blank or
            // whose design is unknown. At most 50 rules are kept.
            spielwelt.regeln = (spielwelt.regeln ?? new List<SpielRegel>()).Where(r => r != null).Select(r => new SpielRegel { spiel = Ereignis.Saeubern(r.spiel ?? "", 80) ?? "", variante = r.variante ?? "" }).Where(r => r.spiel.Trim().Length > 0 && Array.IndexOf(Varianten, r.variante) >= 0).Take(50).ToList();
            if (level == null) level = new LevelEinst();
            { var sz = (level.schwellen ?? new List<double>()).Select(Zahl).ToList();
              // Same check as for the world thresholds, but with exactly four levels.
              bool ok = sz.Count == 4 && sz[0] > 0 && sz[3] <= 1e9; for (int i = 1; ok && i < 4; i++) if (sz[i] <= sz[i - 1]) ok = false;
              level.schwellen = ok ? sz : new LevelEinst().schwellen; }
        }

        /// <summary>
        /// Maps NaN and infinity to 0, so that the Math.Max/Math.Min clamps that follow always
        /// yield a finite value.
        /// </summary>
        private static double Zahl(double v) { return double.IsNaN(v) || double.IsInfinity(v) ? 0 : v; }

        private static void NormFarben(Farben f)
        {
            // Json.Farbe yields null for an unusable color, and the fixed default is then used.
            f.primaer = Json.Farbe(f.primaer) ?? "#7C5CFF";
            f.sekundaer = Json.Farbe(f.sekundaer) ?? "#00E5FF";
            f.akzent = Json.Farbe(f.akzent) ?? "#FF3CAC";
        }

        /// <summary>
        /// When max is below min, min wins: Grenze(5, 80, 40) returns 80. Otherwise v is clamped
        /// into [min, max].
        /// </summary>
        private static int Grenze(int v, int min, int max) { return Math.Max(min, Math.Min(Math.Max(min, max), v)); }

        /// <summary>
        /// Deep copy through a JSON round trip: only members the serializer writes are carried
        /// over, and the copy is normalized, not the original.
        /// </summary>
        public Einstellungen Kopie()
        {
            var js = new JavaScriptSerializer();
            var kopie = js.Deserialize<Einstellungen>(js.Serialize(this));
            kopie.Normalisieren();
            return kopie;
        }

        /// <summary>Setzt die Sprache. Texte, die noch dem Wortlaut der bisherigen Sprache entsprechen, werden in die neue Sprache mitgeführt.</summary>
        public void SpracheSetzen(string neu)
        {
            neu = Sprache.Norm(neu);
            string alt = Sprache.Norm(sprache);
            sprache = neu;
            // Returns before any text changes when the normalized language stays the same.
            if (alt == neu) return;
            var va = Texte.Vorgabe(alt); var vn = Texte.Vorgabe(neu);
            if (texte == null) texte = new Texte();
            // Only texts still equal to the old language's default are replaced, so a custom start
            // text is kept.
            if (texte.start == va.start) texte.start = vn.start;
            if (texte.pause == va.pause) texte.pause = vn.pause;
            if (texte.ende == va.ende) texte.ende = vn.ende;
            if (texte.ticker == va.ticker) texte.ticker = vn.ticker;
            if (texte.offline == va.offline) texte.offline = vn.offline;
            // Each goal title that equals the old default at index i gets the new default title
            // from the same index; the first match wins.
            var za = Ziel.Vorgaben(alt); var zn = Ziel.Vorgaben(neu);
            if (ziele != null)
            foreach (var z in ziele)
                for (int i = 0; i < za.Count; i++)
                    if (z != null && z.titel == za[i].titel) { z.titel = zn[i].titel; break; }
        }

        private static bool Leer(string s)
        {
            // Blank, or equal to the placeholder once trimmed and a leading '#' is removed, in any
            // letter case.
            return string.IsNullOrWhiteSpace(s) || s.Trim().TrimStart('#').Equals(Platzhalter, StringComparison.OrdinalIgnoreCase);
        }

        private static string Erster(params string[] namen)
        {
            // Returns the first non-empty candidate, trimmed and without a leading '#', or null if
            // every candidate is empty.
            var n = namen.FirstOrDefault(x => !Leer(x));
            return n == null ? null : n.Trim().TrimStart('#');
        }

        /// <summary>Der echte Name für die Oberfläche (Anzeigename des Twitch-Kontos bevorzugt, sonst Kontoname/Kanal).</summary>
        public string AnzeigeName()
        {
            // A set name is returned exactly as stored, without trimming.
            if (!Leer(name)) return name;
            // Order: account display name, login, Twitch channel, then the Kick channel only when
            // Kick is active. If every candidate is empty, the stored name, which may be the
            // placeholder, is returned. plattformen.twitch and plattformen.kick must be non-null,
            // which Normalisieren ensures.
            return Erster(KontoAnzeigename(), KontoLogin(), plattformen.twitch.kanal, plattformen.kick.aktiv ? plattformen.kick.kanal : null) ?? name;
        }

        /// <summary>Kopie mit ersetztem Namen für die Ausgabe-Seiten – die gespeicherten Einstellungen bleiben unberührt.</summary>
        public Dictionary<string, object> Oeffentlich()
        {
            var js = new JavaScriptSerializer();
            // Works on a serialized copy, so the removals and changes below never touch this
            // instance.
            var d = js.Deserialize<Dictionary<string, object>>(js.Serialize(this));
            d["name"] = AnzeigeName();
            // Socials with an empty or placeholder name get the platform identity: Twitch uses the
            // login or channel and Kick its channel; other platforms keep their entry unchanged.
            var soc = d.ContainsKey("socials") ? d["socials"] as System.Collections.IEnumerable : null;
            if (soc != null)
                foreach (var s in soc.OfType<Dictionary<string, object>>())
                    if (Leer(s.ContainsKey("name") ? s["name"] as string : null))
                    {
                        string pl = s.ContainsKey("plattform") ? s["plattform"] as string : null;
                        string id = pl == "twitch"
                            ? Erster(KontoLogin(), plattformen.twitch.kanal)
                            : pl == "kick" ? Erster(plattformen.kick.kanal) : null;
                        if (id != null) s["name"] = id;
                    }
            // für die Zuschauerseiten wird kein Schlüssel/Token weitergegeben
            try { var p = (Dictionary<string, object>)d["plattformen"]; ((Dictionary<string, object>)p["youtube"])["apiSchluessel"] = ""; } catch { }
            // The key stays in the output, but always as an empty string.
            d["eingangSchluessel"] = "";
            // These sections are left out of the viewer data.
            d.Remove("eigeneFarben"); d.Remove("automatischeUpdates"); d.Remove("programm");
            d.Remove("spenden");
            d.Remove("alertRegie"); d.Remove("ghost"); d.Remove("punkte"); d.Remove("tauziehen"); d.Remove("level"); d.Remove("designWahl");
            d.Remove("quests"); d.Remove("momente"); d.Remove("legacy"); d.Remove("pegel"); d.Remove("einstieg"); d.Remove("bingo"); d.Remove("zeitkapsel"); d.Remove("pixel");
            d.Remove("boss");
            d.Remove("welt");
            d.Remove("battle");
            d.Remove("spielwelt");
            d.Remove("clips"); d.Remove("liveUntertitel");   // nur der eigenen App wichtig
            // von den Vorlese-Einstellungen bleibt nur die Lautstaerke
            d["tts"] = new Dictionary<string, object> { { "lautstaerke", tts.lautstaerke } };
            // Alert-Pause
            d["alertPause"] = AlertSteuerung.Pausiert;
            // ohne Premium keine Aktionen und kein Stimmungseffekt
            if (!Lizenz.Premium) { d["aktionen"] = new List<object>(); d["stimmung"] = new Dictionary<string, object> { { "effekt", "aus" }, { "staerke", 2 } }; }
            // A design that the license does not allow is replaced by the first basic design.
            if (!Lizenz.VarianteFrei(variante)) d["variante"] = Lizenz.BasicVarianten[0];
            // Without the license, "farben" is sent as null and the viewer pages get no custom
            // colors; alert media are emptied in the same way.
            if (!Lizenz.EigeneFarbenFrei) d["farben"] = null;
            if (!Lizenz.AlertMedienFrei) d["alertMedien"] = new Dictionary<string, object>();
            // The page also receives the license state as a flag.
            d["premium"] = Lizenz.Premium;
            return d;
        }
    }
}
