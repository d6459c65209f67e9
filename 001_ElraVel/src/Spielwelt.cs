using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace ElraVel
{
  // ============================ spielwelt (ein Titel → eine Welt) ============================
  // Norm          — die Namen werden auf eine gemeinsame Form gebracht (Kleinschreibung,
  //                 Sonderzeichen und Marken weg), damit sich „Outlast® Trials“ und
  //                 „outlast trials“ als dasselbe erkennen lassen
  // Beginnt       — ein Spiel trifft nur, wo sein Name am ANFANG des Titels steht — an
  //                 einem Wortrand. „EA SPORTS FC 25“ trifft also FC und nie ein anderes
  //                 Spiel, das dasselbe Wort irgendwo in sich trägt
  // Zuordnen      — sieht zuerst in den EIGENEN Regelheften nach (sie wiegen schwerer als
  //                 der Bordkatalog), dann im Katalog; bei Doppeltem das LÄNGERE Wort gewinnt
  // Pruefen       — sammelt die eigenen Fenster und die Twitch-Kategorie und liest alle
  //                 zehn Sekunden neu; erst mehrere Male hintereinander dasselbe Spiel macht
  //                 auch eine Welt daraus
  // Starten/Stoppen — stellen den Wecker an und ab; ob er etwas tut, entscheidet An
  public static class Spielwelt
  {
    public static Func<Einstellungen> Einst;
    public static Action<Action<Einstellungen>> Aendern;
    public static Func<bool> Bereit = () => true;

    public class Eintrag
    {
      public string Name;
      public string Variante;
      public string[] Auch;
    }

    public class Treffer
    {
      public string Spiel;
      public string Variante;
      public string Quelle;
      public string Herkunft;
    }

    // Welt, die es gerade gibt
    public static string AktivesSpiel { get { lock (sperre) return aktivesSpiel; } }
    public static string AktiveQuelle { get { lock (sperre) return aktiveQuelle; } }

    private static Eintrag E(string name, string variante, params string[] auch)
    {
      return new Eintrag { Name = name, Variante = variante, Auch = auch };
    }

    public static readonly Eintrag[] Katalog = {
      E("Phasmophobia", "horror"),
      E("Dead by Daylight", "horror"),
      E("Lethal Company", "horror"),
      E("Outlast", "horror"),
      E("Outlast Trials", "horror", "The Outlast Trials"),
      E("Resident Evil", "horror"),
      E("Silent Hill", "horror"),
      E("Alan Wake", "horror"),
      E("Dead Space", "horror"),
      E("The Forest", "horror"),
      E("Sons of the Forest", "horror"),
      E("Five Nights at Freddy's", "horror"),
      E("Content Warning", "horror"),
      E("Amnesia", "horror"),
      E("Little Nightmares", "horror"),
      E("The Texas Chain Saw Massacre", "horror"),
      E("Forza Horizon", "racing"),
      E("Forza Motorsport", "racing"),
      E("Gran Turismo", "racing"),
      E("Assetto Corsa", "racing"),
      E("F1", "racing", "F1 24", "F1 25", "F1 23", "EA SPORTS F1"),
      E("iRacing", "racing"),
      E("The Crew Motorfest", "racing"),
      E("Need for Speed", "racing"),
      E("Mario Kart", "racing"),
      E("BeamNG.drive", "racing", "BeamNG"),
      E("Trackmania", "racing"),
      E("Elden Ring", "rpg"),
      E("Dark Souls", "rpg"),
      E("The Witcher", "rpg"),
      E("Baldur's Gate", "rpg"),
      E("World of Warcraft", "rpg"),
      E("Diablo", "rpg"),
      E("Path of Exile", "rpg"),
      E("The Elder Scrolls", "rpg", "Skyrim", "The Elder Scrolls V: Skyrim"),
      E("Kingdom Come: Deliverance", "rpg", "Kingdom Come"),
      E("Lost Ark", "rpg"),
      E("Dragon Age", "rpg"),
      E("Lies of P", "rpg"),
      E("Black Myth: Wukong", "rpg"),
      E("The Legend of Zelda", "zauberwald"),
      E("Hogwarts Legacy", "arkana"),
      E("Monster Hunter", "drache"),
      E("Dragon's Dogma", "drache"),
      E("Counter-Strike", "esport", "CS2", "Counter Strike"),
      E("VALORANT", "esport"),
      E("Fortnite", "esport"),
      E("Apex Legends", "esport"),
      E("Overwatch", "esport"),
      E("Call of Duty", "esport"),
      E("Tom Clancy's Rainbow Six Siege", "esport", "Rainbow Six Siege", "Rainbow Six"),
      E("League of Legends", "esport"),
      E("Dota 2", "esport"),
      E("PUBG: BATTLEGROUNDS", "esport", "PUBG"),
      E("Marvel Rivals", "esport"),
      E("The Finals", "esport", "THE FINALS"),
      E("Deadlock", "esport"),
      E("Escape from Tarkov", "esport"),
      E("Battlefield", "esport"),
      E("Rocket League", "flutlicht"),
      E("EA SPORTS FC", "flutlicht", "EA SPORTS FC 25", "EA SPORTS FC 26"),
      E("NBA 2K", "flutlicht"),
      E("Madden NFL", "flutlicht"),
      E("eFootball", "flutlicht"),
      E("No Man's Sky", "kosmos"),
      E("Elite Dangerous", "kosmos"),
      E("Star Citizen", "kosmos"),
      E("EVE Online", "kosmos"),
      E("Among Us", "kosmos"),
      E("Outer Wilds", "kosmos"),
      E("Starfield", "mondbasis"),
      E("Kerbal Space Program", "mondbasis"),
      E("Helldivers 2", "mondbasis", "HELLDIVERS 2"),
      E("Stardew Valley", "cozy"),
      E("Animal Crossing", "cozy"),
      E("The Sims", "cozy"),
      E("Disney Dreamlight Valley", "cozy"),
      E("Unpacking", "cozy"),
      E("Coral Island", "cozy"),
      E("Palia", "cozy"),
      E("Minecraft", "voxel"),
      E("Terraria", "arcade"),
      E("Celeste", "arcade"),
      E("Undertale", "arcade"),
      E("Vampire Survivors", "arcade"),
      E("Pac-Man", "arcade"),
      E("Tetris", "arcade"),
      E("Balatro", "jackpot"),
      E("Hearthstone", "jackpot"),
      E("Slay the Spire", "jackpot"),
      E("Subnautica", "tiefsee"),
      E("Raft", "tiefsee"),
      E("Sea of Thieves", "freibeuter"),
      E("Skull and Bones", "freibeuter"),
      E("Red Dead Redemption", "western"),
      E("Hunt: Showdown", "western"),
      E("Ghost of Tsushima", "sumi"),
      E("Sekiro: Shadows Die Twice", "sumi", "Sekiro"),
      E("Rise of the Ronin", "sumi"),
      E("Assassin's Creed Shadows", "sumi"),
      E("Genshin Impact", "manga"),
      E("Honkai: Star Rail", "manga"),
      E("Zenless Zone Zero", "manga"),
      E("Wuthering Waves", "manga"),
      E("Persona", "manga"),
      E("Just Dance", "mainstage"),
      E("Beat Saber", "mainstage"),
      E("Guitar Hero", "mainstage"),
      E("Rock Band", "mainstage"),
      E("Fallout", "roehre", "Fallout4", "Fallout 76", "Fallout76"),
      E("Valheim", "nordmeer"),
      E("Factorio", "schwermetall"),
      E("Satisfactory", "schwermetall"),
      E("Cyberpunk 2077", "regen"),
      E("Grand Theft Auto", "graffiti", "GTA V", "GTA"),
      E("Microsoft Flight Simulator", "hud"),
      E("War Thunder", "hud"),
      E("Hollow Knight", "zauberwald"),
      E("Ori and the Will of the Wisps", "zauberwald"),
    };

    // Nur für Kategorien, in denen es kein Spiel gibt, das nachgeschlagen werden
    // müsste. Zu ihnen zählt auch „Software and Game Development“: dort stellt
    // jemand eine Anwendung vor, kein Spiel.
    private static readonly string[] OhneSpiel = {
      "just chatting",
      "music",
      "art",
      "irl",
      "talk shows podcasts",
      "special events",
      "asmr",
      "travel outdoors",
      "pools hot tubs and beaches",
      "software and game development",
    };

    // Fenster, die nichts über das Spiel im Stream sagen: der Browser, das
    // Studio selbst, die Chatfenster, die Begleitsoftware.
    private static readonly HashSet<string> Ausgenommen = new HashSet<string>(
      new[] {
        "chrome", "msedge", "firefox", "opera", "opera_gx", "brave", "vivaldi", "iexplore",
        "discord", "discordptb", "discordcanary", "teams", "ms-teams", "slack", "telegram",
        "whatsapp", "signal",
        "obs64", "obs32", "obs", "streamlabs obs", "streamlabs", "prismlivestudio", "xsplit.core",
        "meld", "glowcast", "glowcast-pruefung", "glowcast-entwicklung",
        "steam", "steamwebhelper", "epicgameslauncher", "battle.net", "upc", "ubisoftconnect",
        "eadesktop", "origin", "galaxyclient", "riotclientservices", "riotclientux",
        "minecraftlauncher", "overwolf",
        "explorer", "notepad", "notepad++", "winword", "excel", "powerpnt", "outlook", "code",
        "devenv", "spotify", "vlc", "applicationframehost", "systemsettings", "textinputhost",
        "searchhost", "streamdeck", "tikfinity", "streamer.bot",
        "nvcontainer", "nvidia share", "radeonsoftware", "taskmgr", "cmd", "powershell",
        "windowsterminal", "wt", "conhost",
      },
      StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The result is lowercase, uses single spaces between letter/digit runs and has no leading or
    /// trailing space. For example, "Outlast® Trials" becomes "outlast trials" and "Baldur's Gate"
    /// becomes "baldurs gate". Null or empty input gives "".
    /// </summary>
    public static string Norm(string s)
    {
      if (string.IsNullOrEmpty(s)) return "";
      StringBuilder sb = new StringBuilder(s.Length);
      bool leer = true;
      // Trademark signs are removed before FormKC, because compatibility normalization would turn
      // ™ into letters ("TM") and glue them onto the name.
      s = s.Replace("™", "").Replace("®", "").Replace("©", "");
      foreach (char c in s.Normalize(NormalizationForm.FormKC).ToLowerInvariant())
      {
        // Apostrophes are dropped without leaving a space, so "Freddy's" and "Freddys" normalize
        // alike.
        if (c == '\'' || c == '’' || c == '™' || c == '®' || c == '©') continue;
        // leer starts true, so leading separators produce no space, and runs of separators
        // collapse into one.
        if (char.IsLetterOrDigit(c)) { sb.Append(c); leer = false; }
        else if (!leer) { sb.Append(' '); leer = true; }
      }
      return sb.ToString().TrimEnd();
    }

    public static bool Beginnt(string titelNorm, string nameNorm)
    {
      // A match needs a word boundary after the name: "f1" matches "f1 24" and "f1", but not
      // "f1x". Both arguments are expected to be normalized already.
      if (nameNorm.Length == 0 || !titelNorm.StartsWith(nameNorm, StringComparison.Ordinal)) return false;
      // Two passes over all candidates: every own rule is tried against every title before the
      // built-in catalog is looked at, so a rule matching only the Twitch category still beats a
      // catalog hit from a window. Within a pass, windows come first and the Twitch category last,
      // so a window title wins.
      return titelNorm.Length == nameNorm.Length || titelNorm[nameNorm.Length] == ' ';
    }

    public static Treffer Zuordnen(IList<KeyValuePair<string, string>> kandidaten, IList<SpielRegel> regeln)
    {
      foreach (bool imKatalog in new[] { false, true })
      {
        foreach (KeyValuePair<string, string> k in kandidaten)
        {
          string titel = Norm(k.Key);
          if (titel.Length == 0) continue;
          if (!imKatalog)
          {
            foreach (SpielRegel r in regeln ?? new List<SpielRegel>())
            {
              string name = Norm(r.spiel);
              // Window titles must start with the rule's name, but the Twitch category may contain
              // it anywhere. Categories are short and curated, while window titles carry arbitrary
              // text.
              if (name.Length > 0 && (Beginnt(titel, name) || k.Value == "twitch" && titel.Contains(name)))
                return new Treffer { Spiel = r.spiel, Variante = r.variante, Quelle = k.Value, Herkunft = "regel" };
            }
            continue;
          }
          Eintrag bester = null;
          int laenge = 0;
          foreach (Eintrag eintrag in Katalog)
          {
            // The main name and all aliases count equally; the hit always reports the entry's main
            // Name.
            foreach (string n in new[] { eintrag.Name }.Concat(eintrag.Auch))
            {
              string nn = Norm(n);
              // Only a strictly longer name replaces the current best, so the longest matching
              // name wins across all entries and aliases. "the outlast trials" picks Outlast
              // Trials, and "f1 24" is reached through the F1 aliases. On equal length, the
              // earlier catalog entry stays.
              if (nn.Length > laenge && Beginnt(titel, nn)) { bester = eintrag; laenge = nn.Length; }
            }
          }
          if (bester != null)
            return new Treffer { Spiel = bester.Name, Variante = bester.Variante, Quelle = k.Value, Herkunft = "katalog" };
        }
      }
      return null;
    }

    public static bool IstOhneSpiel(string kategorie)
    {
      // Compared in normalized form, so "Talk Shows & Podcasts" matches "talk shows podcasts".
      return Array.IndexOf(OhneSpiel, Norm(kategorie)) >= 0;
    }

    public static void Starten()
    {
      lock (sperre)
      {
        // Only one timer ever exists; repeated calls do nothing. The first check runs after 3 s,
        // then every TaktMs.
        if (takt == null)
          takt = new System.Threading.Timer(delegate(object _) { DesignWahl.Sicher(Pruefen); }, null, 3000, TaktMs);
      }
    }

    public static void Stoppen()
    {
      lock (sperre)
      {
        if (takt != null) { takt.Dispose(); takt = null; }
      }
    }

    // Läuft die Welt? Nur mit Einstellungen, eingeschalteter Spielwelt,
    // Premium-Lizenz und wenn Bereit zustimmt.
    private static bool An
    {
      get
      {
        Einstellungen e = Einst != null ? Einst() : null;
        // Einst may be unset; then the feature counts as off.
        return e != null && e.spielwelt.aktiv && Lizenz.Premium && Bereit();
      }
    }

    // Die Titel der Fenster aller anderen Prozesse, außer den ausgenommenen.
    public static List<string> Fenstertitel()
    {
      List<string> titel = new List<string>();
      int eigener = Process.GetCurrentProcess().Id;
      foreach (Process p in Process.GetProcesses())
      {
        try
        {
          // Processes can exit or deny access while they are being read; such errors only skip
          // that process.
          if (p.Id == eigener || Ausgenommen.Contains(p.ProcessName)) continue;
          string t = p.MainWindowTitle;
          if (!string.IsNullOrWhiteSpace(t)) titel.Add(t.Trim());
        }
        catch (Exception) { }
        finally { p.Dispose(); }
      }
      return titel;
    }

    // Auf welcher Kategorie die Twitch-Sendung gerade steht. Abgefragt wird
    // höchstens einmal in der Minute — und nur, wenn das Konto angemeldet ist.
    private static DateTime twitchZeit = DateTime.MinValue;
    private static string twitchKategorie;
    private static string TwitchKategorie()
    {
      TwitchKonto k = TwitchKonto.Konto;
      if (!TwitchKonto.Verfuegbar || !k.Angemeldet) return null;
      lock (sperre)
      {
        // The timestamp is set before the request, so a failed or slow request is not repeated for
        // 60 s. During that time, the last good category is returned.
        if ((DateTime.UtcNow - twitchZeit).TotalSeconds < 60) return twitchKategorie;
        twitchZeit = DateTime.UtcNow;
      }
      try
      {
        KeyValuePair<int, Dictionary<string, object>> r = k.Helix(
          HttpMethod.Get, "/channels?broadcaster_id=" + k.BenutzerId, null).Result;
        Dictionary<string, object> kanal = (Json.Hole(r.Value, "data") as System.Collections.IEnumerable ?? new object[0])
          .OfType<Dictionary<string, object>>().FirstOrDefault();
        // Any status other than 200, or a response with no channel, clears the cached category.
        string kategorie = r.Key == 200 && kanal != null ? Ereignis.Saeubern(Json.Str(kanal, "game_name") ?? "", 80) : null;
        lock (sperre) twitchKategorie = kategorie;
        return kategorie;
      }
      catch (Exception) { return null; }
    }

    private static void Pruefen()
    {
      if (!An)
      {
        // Switching off forgets the candidate and the active game but keeps angewandt.
        // Eingeschaltet clears that as well.
        lock (sperre) { kandidat = null; kandidatZaehler = leerZaehler = 0; aktiveQuelle = null; aktivesSpiel = null; }
        return;
      }
      Einstellungen e = Einst();
      List<KeyValuePair<string, string>> kandidaten = Fenstertitel().Select(t => new KeyValuePair<string, string>(t, "fenster")).ToList();
      string kat = TwitchKategorie();
      if (!string.IsNullOrEmpty(kat) && !IstOhneSpiel(kat)) kandidaten.Add(new KeyValuePair<string, string>(kat, "twitch"));
      Verarbeiten(Zuordnen(kandidaten, e.spielwelt.regeln), 2, 3);
    }

    // Das Spiel bekommt eine Welt erst, wenn es #bestaetigen Male hintereinander
    // gemeldet wird — ein kurz aufgeblitztes Fenster stellt nichts um. Fällt das
    // Spiel weg, braucht es #leer Male: zwischen Menü, Ladebildern und der nächsten
    // Runde schweigt der Rechner oft eine Weile.
    public static void Verarbeiten(Treffer t, int bestaetigen, int leer)
    {
      // A missing game becomes the key "", so a run of empty checks is counted like any other
      // candidate.
      string schluessel = t == null ? "" : t.Spiel + "→" + t.Variante;
      string variante;
      lock (sperre)
      {
        // The counter counts consecutive identical reports; any different report restarts it at 1.
        if (schluessel == kandidat) kandidatZaehler++;
        else { kandidat = schluessel; kandidatZaehler = 1; }
        if (t == null)
        {
          leerZaehler++;
          // With a 10 s tick and leer = 3, the theme reverts only after about 30 s without a game.
          if (leerZaehler < leer) return;
        }
        else
        {
          leerZaehler = 0;
          // With bestaetigen = 2, a new game takes about 20 s (two ticks) to take effect.
          if (kandidatZaehler < bestaetigen) return;
        }
        // An assignment already applied is never applied twice, so a manual theme change stays
        // until the game changes.
        if (schluessel == angewandt) return;
        angewandt = schluessel;
        aktivesSpiel = t == null ? null : t.Spiel;
        aktiveQuelle = t == null ? null : t.Quelle;
        variante = t == null ? "" : t.Variante;
      }
      // The state above is already recorded, so while DesignWahl runs the change is skipped, not
      // postponed. The same key will not be retried.
      if (DesignWahl.Laeuft) return;
      Einstellungen e = Einst();
      // A game without its own variant, and the no-game case, fall back to the configured default.
      string v = variante.Length > 0 ? variante : e.spielwelt.standard;
      // Nothing is written when the theme is already set or the variant is not known or not
      // licensed.
      if (string.IsNullOrEmpty(v) || v == e.variante || !Lizenz.VarianteFrei(v) || Array.IndexOf(Einstellungen.Varianten, v) < 0) return;
      Protokoll.Schreibe("Spielwelt: " + (t == null ? "kein Spiel" : t.Spiel + " (" + t.Quelle + ")") + " → " + v);
      Action<Action<Einstellungen>> aendern = Aendern;
      if (aendern != null) aendern(delegate(Einstellungen x) { x.variante = v; });
    }

    // Zuletzt gemeldetes Spiel; wie oft hintereinander, zählt kandidatZaehler
    private static string kandidat;

    // Das Spiel im Stream
    private static string aktivesSpiel;
    private static string aktiveQuelle;
    public static void Eingeschaltet()
    {
      // Also resets twitchZeit, so the first check after switching on queries Twitch at once.
      lock (sperre) { angewandt = null; kandidat = null; kandidatZaehler = leerZaehler = 0; aktiveQuelle = null; aktivesSpiel = null; twitchZeit = DateTime.MinValue; }
      // Ohne eigene Standardvariante wird die gerade eingestellte dazu.
      if (Aendern != null) Aendern(delegate(Einstellungen x)
      {
        // Runs inside Aendern, so the current variant becomes the default that games without a
        // variant, and the no-game case, return to.
        if (string.IsNullOrEmpty(x.spielwelt.standard)) x.spielwelt.standard = x.variante;
      });
    }

    // Abstand der Prüfungen in Millisekunden
    public static int TaktMs = 10000;
    // Der Wecker, der Pruefen aufruft
    private static System.Threading.Timer takt;

    private static int kandidatZaehler;
    private static int leerZaehler;

    // Welche Zuordnung die Welt zuletzt angewandt hat — ihr Gedächtnis
    private static string angewandt;
    private static readonly object sperre = new object();
  }
}
