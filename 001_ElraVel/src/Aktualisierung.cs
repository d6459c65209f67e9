using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ElraVel {
  /// <summary>Sucht im Hintergrund nach einer neuen Version über das eigene
  /// Update-Verzeichnis, prüft Prüfsumme und Größe und richtet sie
  /// beim nächsten Start ein.</summary>
  public static class Aktualisierung {
    public enum Stand { Unbekannt, Suche, Aktuell, Laedt, Bereit, Fehler }

    /// <summary>Abstand zwischen automatischen Prüfungen. Der Nutzer kann
    /// jederzeit von Hand suchen.</summary>
    public static readonly TimeSpan Abstand = TimeSpan.FromHours(6);
    public const string Adresse = "https://valderel.example/update/latest.json";
    public const string Host = "valderel.example";
    /// <summary>Eine echte Installationsdatei ist ein paar MB; alles darüber ist
    /// abgelehnt, bevor es den Speicher belegt.</summary>
    private const long MaxGroesse = 100L * 1024 * 1024;
    private const long MaxManifest = 64L * 1024;
    /// <summary>Öffentlicher Schlüssel, gegen den die Signatur des Manifests
    /// geprüft wird.</summary>
    private const string OeffentlicherSchluessel =
      "<RSAKeyValue><Modulus>+lJ88+yIfrfPHe4VfmCWyuxd9xqVHxFaU8pysj9knr+xLiOOix2O+8KblQI54rH+2w1BTf8V4DEDEjum+hykyafHR/Cq3/DX3OZdXsgQVuNEvJiSGFFK44osnLuciMhN9P2Wr9CWRkxEAPu/O2H5w+T+roBBMzPn5e60QlZiMpTUAWbf67YHmB7g55+0j8i7ymKIRXjnyD2dN9dn5sXjbiMUoCbzjrFQfW8N2AguAobve6Q6ts2lTwb/Jgm/Fq46wJM+v48+cK0alKie25mrRBBRwXNvPkD51eqzbeKBdi5m1tvL/w6xhz/pKmiq2bQHG8JkR72ZL7l65JYWVcm8+J+yKIFKejSfQbBq4bcbtcJELEq0KDJrHaze2069RuhpmeayxHc/2urXuyR9Q9TGOyq2Q3LpszoVAl8EwxnSBrD01ucPXif24dB1I1UJcJVQwM0ES2N2oq7NvqN22CLxB4guPDOJRYN861src3AHff/VWibwgUZ994mVv9f22iXB</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

    public static Stand Zustand { get; private set; } = Stand.Unbekannt;
    public static string NeueVersion { get; private set; }
    public static string Hinweise { get; private set; }
    public static Satz Meldung { get; private set; }
    /// <summary>Wann zuletzt wirklich auf dem Server nachgesehen wurde. Ohne
    /// Zeitangabe wirkt „neueste Version“ bei einem Programm, das gerade erst
    /// gestartet ist, als wäre gerade eben geprüft worden.</summary>
    public static DateTime? ZuletztGeprueft { get; private set; }
    public static event Action Geaendert;

    private static readonly object sperre = new object();
    private static int laeuft;       // 0 frei, 1 läuft

    /// <summary>Prüft das Manifest gegen den eingebauten Schlüssel. Eine Fälschung
    /// darf niemanden zwingen, ungeprüften Code auszuführen.</summary>
    public static bool SignaturOk(byte[] daten, byte[] signatur) {
      // Any exception from key import or verification also counts as a failed check. This method
      // never throws.
      if (daten == null || signatur == null || signatur.Length == 0) return false;
      try {
        using (var rsa = new System.Security.Cryptography.RSACng()) {
          rsa.FromXmlString(OeffentlicherSchluessel);
          return rsa.VerifyData(daten, signatur,
            System.Security.Cryptography.HashAlgorithmName.SHA256,
            System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        }
      } catch (Exception) { return false; }
    }

    /// <summary>Manifest nur lesen und prüfen, ohne etwas einzurichten. Damit
    /// lässt sich die Prüfung ohne Netzwerk ausprobieren.</summary>
    public static Manifest Lesen(byte[] daten, string signaturText, out string grund) {
      grund = null;
      byte[] sig;
      // A missing signature becomes an empty string, which decodes to zero bytes, and SignaturOk
      // rejects an empty signature.
      try { sig = Convert.FromBase64String((signaturText ?? "").Trim()); }
      catch (FormatException) { grund = "Signatur nicht lesbar"; return null; }
      if (!SignaturOk(daten, sig)) { grund = "Signatur ungültig"; return null; }
      Dictionary<string, object> o;
      // The decoder throws on invalid UTF-8 instead of replacing bytes, so broken data ends in
      // "Manifest unlesbar" and is not parsed.
      try { o = Json.Objekt(new UTF8Encoding(false, true).GetString(daten)); }
      catch (Exception) { o = null; }
      if (o == null) { grund = "Manifest unlesbar"; return null; }
      var m = new Manifest {
        Version = Json.Str(o, "version"),
        Datei = Json.Str(o, "datei"),
        Sha256 = (Json.Str(o, "sha256") ?? "").ToLowerInvariant(),
        Groesse = (long)(Json.Zahl(Json.Hole(o, "groesse")) ?? 0),
        Hinweise = Json.Str(o, "hinweise") ?? ""
      };
      Version v;
      // The regex limits the version to three dot-separated groups of one to four digits, for
      // example "2.10.3". Dateipfad builds the file name from this value, so only digits and dots
      // can reach the path.
      if (m.Version == null || !Regex.IsMatch(m.Version, @"^\d{1,4}\.\d{1,4}\.\d{1,4}$")
        || !Version.TryParse(m.Version, out v)) { grund = "Version ungültig"; return null; }
      // Das Update liegt auf demselben Host wie das Manifest.
      Uri adresse;
      // Only an absolute https address on the fixed host and its default port is accepted. A
      // signed manifest can therefore not point the download anywhere else.
      if (!Uri.TryCreate(m.Datei, UriKind.Absolute, out adresse)
          || adresse.Scheme != Uri.UriSchemeHttps
          || !string.Equals(adresse.Host, Host, StringComparison.OrdinalIgnoreCase)
          || !adresse.IsDefaultPort) { grund = "Download-Adresse nicht erlaubt"; return null; }
      // Sha256 was lowercased above, so an uppercase hex value in the manifest still matches the
      // lowercase string that Sha256(Stream) returns.
      if (!Regex.IsMatch(m.Sha256, "^[0-9a-f]{64}$")) { grund = "Prüfsumme ungültig"; return null; }
      // A missing "groesse" becomes 0 and is rejected here. The upper limit is MaxGroesse, 100 MB.
      if (m.Groesse <= 0 || m.Groesse > MaxGroesse) { grund = "Größe ungültig"; return null; }
      return m;
    }

    /// <summary>True, wenn die angegebene Version neuer ist als diese.</summary>
    public static bool Neuer(string version) {
      Version v, diese;
      // If either version cannot be parsed, the result is false, so the update is treated as not
      // newer.
      return Version.TryParse(version, out v) && Version.TryParse(Produkt.Version, out diese)
             && v > diese;
    }

    private static async Task Herunterladen(Manifest m) {
      // The download goes to a ".part" file and replaces the target only after size and checksum
      // match. An interrupted or wrong download never takes the installer's name.
      string ziel = m.Dateipfad, teil = ziel + ".part";
      using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) }) {
        client.DefaultRequestHeaders.UserAgent.ParseAdd("ValdeRel/" + Produkt.Version);
        using (var antwort = await client.GetAsync(m.Datei, HttpCompletionOption.ResponseHeadersRead)) {
          antwort.EnsureSuccessStatusCode();
          // Dem Ziel folgen, das der Server nennt, nicht dem Namen im Manifest.
          // Das trägt die Prüfung des Hosts bis zur Verbindung durch.
          Uri woHin = antwort.RequestMessage.RequestUri;
          // RequestUri is the address after any redirects, so this check covers the host actually
          // reached, not only the one the manifest names.
          if (woHin.Scheme != Uri.UriSchemeHttps
              || !string.Equals(woHin.Host, Host, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Download wurde umgeleitet");
          using (var netz = await antwort.Content.ReadAsStreamAsync())
          using (var aus = new FileStream(teil, FileMode.Create, FileAccess.Write, FileShare.None)) {
            var puffer = new byte[81920];
            long gesamt = 0;
            int n;
            while ((n = await netz.ReadAsync(puffer, 0, puffer.Length)) > 0) {
              gesamt += n;
              // The running total is compared with the announced size while bytes arrive, so an
              // oversized response stops after at most one extra buffer of 81920 bytes. The whole
              // body is never written first.
              if (gesamt > m.Groesse) throw new IOException("Download größer als angekündigt");
              await aus.WriteAsync(puffer, 0, n);
            }
          }
        }
      }
      string hash;
      using (var d = File.OpenRead(teil)) {
        // The stream is closed before the delete because Windows will not delete a file that is
        // still open. The length check catches a download that ended early, which the size limit
        // inside the loop cannot detect.
        if (d.Length != m.Groesse) { d.Dispose(); File.Delete(teil); throw new IOException("Download unvollständig"); }
        hash = Sha256(d);
      }
      if (hash != m.Sha256) { File.Delete(teil); throw new IOException("Prüfsumme des Downloads stimmt nicht"); }
      if (File.Exists(ziel)) File.Delete(ziel);
      File.Move(teil, ziel);
    }

    private static string Sha256(Stream s) {
      using (var h = System.Security.Cryptography.SHA256.Create())
        return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>Fragt das Update-Verzeichnis nach einem Manifest und lädt ein neueres
    /// Update herunter. Ersetzt sich nichts selbst: Beim nächsten Start prüft
    /// BereitesUpdateStarten die Datei erneut.</summary>
    public static async Task Suchen() {
      // Only one search runs at a time: Exchange sets the flag and returns the old value, so a
      // timer tick and a manual search that overlap end with the later one returning at once. The
      // finally block clears the flag on every path.
      if (Interlocked.Exchange(ref laeuft, 1) == 1) return;     // schon eine Suche unterwegs
      try {
        Setzen(Stand.Suche, null);
        string signaturText, grund = null;
        byte[] daten;
        // MaxResponseContentBufferSize makes a manifest larger than 64 KB fail instead of being
        // loaded into memory.
        using (var client = new HttpClient { Timeout = TimeSpan.FromMinutes(5), MaxResponseContentBufferSize = MaxManifest }) {
          client.DefaultRequestHeaders.UserAgent.ParseAdd("ValdeRel/" + Produkt.Version);
          daten = await client.GetByteArrayAsync(Adresse);
          signaturText = await client.GetStringAsync(Adresse + ".sig");
        }
        Manifest m = Lesen(daten, signaturText, out grund);
        // The time is recorded once the server has answered, even if the manifest is then
        // rejected.
        ZuletztGeprueft = DateTime.Now;
        if (m == null) { Protokoll.Schreibe("Update abgelehnt: " + grund);
          Setzen(Stand.Fehler, new Satz("Update-Information abgelehnt ({0})", grund)); return; }
        if (!Neuer(m.Version)) { NeueVersion = null; Setzen(Stand.Aktuell, null); return; }
        NeueVersion = m.Version; Hinweise = m.Hinweise;
        Directory.CreateDirectory(Ordner);
        // Die Signatur ist geprüft und die Datei bereits da und passt: Nichts
        // laden und nichts wieder verwerfen. Manifest und Signatur gehören zusammen.
        if (DateiPasst(m)) {
        } else {
          Setzen(Stand.Laedt, null);
          await Herunterladen(m);
        }
        // The manifest and signature are stored only after the installer file matches them. The
        // pair on disk therefore always describes a file that was already checked, and Gespeichert
        // can verify both again at the next start.
        File.WriteAllBytes(ManifestDatei, daten);
        File.WriteAllText(SignaturDatei, signaturText, new UTF8Encoding(false));
        Protokoll.Schreibe("Update " + m.Version + " geprüft und bereit");
        Setzen(Stand.Bereit, null);
      }
      catch (Exception e) { Protokoll.Schreibe("Update-Suche: " + Anbindung.Kurz(e));
        Setzen(Stand.Fehler, new Satz("Update-Suche nicht möglich ({0})", Anbindung.Kurz(e))); }
      finally { Interlocked.Exchange(ref laeuft, 0); }
    }

    private static bool DateiPasst(Manifest m) {
      try {
        if (!File.Exists(m.Dateipfad)) return false;
        using (var f = new FileStream(m.Dateipfad, FileMode.Open, FileAccess.Read, FileShare.Read))
          return f.Length == m.Groesse && Sha256(f) == m.Sha256;
      }
      catch (Exception) { return false; }
    }

    private static string Ordner { get { return Path.Combine(Produkt.LokalOrdner, "updates"); } }
    private static string ManifestDatei { get { return Path.Combine(Ordner, "latest.json"); } }
    private static string SignaturDatei { get { return Path.Combine(Ordner, "latest.json.sig"); } }
    private static string VersuchtDatei { get { return Path.Combine(Ordner, "versucht.txt"); } }

    /// <summary>Startet, falls ein geprüftes Update bereitliegt, das Einrichtungsprogramm
    /// in einem neuen Prozess. Ein zweiter Versuch mit derselben Version unterbleibt und
    /// bewahrt vor der Schleife; dann erscheint eine Meldung, und das Update liegt
    /// weiter bereit, bis die Person es einspielt.</summary>
    public static bool BereitesUpdateStarten() {
      try {
        if (!Directory.Exists(Ordner)) return false;
        string grund;
        Manifest m = Gespeichert(out grund);
        // A stored update that is missing, invalid or not newer than the running version is
        // removed together with every other file in the folder.
        if (m == null || !Neuer(m.Version)) { Aufraeumen(); return false; }
        NeueVersion = m.Version; Hinweise = m.Hinweise;
        if (!Speicher.Laden().automatischeUpdates) {
          // Wurde die automatische Aktualisierung abgeschaltet, wartet das Update,
          // bis die Person es von Hand einspielt.
          Setzen(Stand.Bereit, null); return false;
        }
        // The marker file holds the version whose installer was last started. If the same version
        // is still pending at the next start, the previous run did not take effect, so it is not
        // started again automatically.
        if (File.Exists(VersuchtDatei) && File.ReadAllText(VersuchtDatei).Trim() == m.Version) {
          Setzen(Stand.Fehler, new Satz(
            "Update {0} ließ sich beim letzten Start nicht einspielen. Bitte über „Jetzt installieren“ erneut versuchen oder neu herunterladen.",
            m.Version));
          return false;
        }
        // The marker is written before the installer starts, so it is already on disk even if this
        // process ends during the start.
        File.WriteAllText(VersuchtDatei, m.Version);
        return InstallerStarten(m);
      }
      catch (Exception e) { Protokoll.Schreibe("Update beim Start: " + e.Message); return false; }
    }

    /// <summary>Spielt das Update sofort ein, ohne auf den automatischen Start zu warten.
    /// Manifest und Datei werden dabei noch einmal geprüft.</summary>
    public static bool JetztInstallieren() {
      string grund;
      Manifest m = Gespeichert(out grund);
      if (m == null || !Neuer(m.Version)) {
        Setzen(Stand.Fehler, grund != null
          ? new Satz("Kein gültiges Update bereit ({0})", grund)
          : new Satz("Kein gültiges Update bereit"));
        return false;
      }
      // A manual install also writes the marker, but a failed write must not block the install.
      try { File.WriteAllText(VersuchtDatei, m.Version); } catch (Exception) { }
      return InstallerStarten(m);
    }

    /// <summary>Liest das gespeicherte Manifest und prüft es samt Signatur erneut.</summary>
    private static Manifest Gespeichert(out string grund) {
      grund = null;
      if (!File.Exists(ManifestDatei) || !File.Exists(SignaturDatei)) return null;
      return Lesen(File.ReadAllBytes(ManifestDatei), File.ReadAllText(SignaturDatei), out grund);
    }

    private static bool InstallerStarten(Manifest m) {
      if (!File.Exists(m.Dateipfad)) {
        Setzen(Stand.Fehler, new Satz("Update-Datei beschädigt, wird neu geladen"));
        return false;
      }
      using (var d = new FileStream(m.Dateipfad, FileMode.Open, FileAccess.Read, FileShare.Read)) {
        // The file is checked again right before it runs, because it may have changed on disk
        // since the download.
        if (d.Length != m.Groesse || Sha256(d) != m.Sha256) {
          Setzen(Stand.Fehler, new Satz("Update-Datei beschädigt, wird neu geladen"));
          // The stream is closed first so the corrupt file can be deleted. The next search then
          // finds no matching file and downloads again.
          d.Dispose(); File.Delete(m.Dateipfad); return false;
        }
        Protokoll.Schreibe("Update " + m.Version + " wird eingespielt");
        Process.Start(new ProcessStartInfo(m.Dateipfad, "--aktualisieren --starten") { UseShellExecute = false, WorkingDirectory = Ordner });
      }
      return true;
    }

    private static void Aufraeumen() { try { foreach (var f in Directory.GetFiles(Ordner)) File.Delete(f); } catch (Exception) { } }

    private static void Setzen(Stand s, Satz meldung) {
      lock (sperre) { Zustand = s; Meldung = meldung; }
      // The handler is copied to a local so a concurrent unsubscribe cannot make it null between
      // the check and the call. An exception from a subscriber does not reach the update logic.
      Action a = Geaendert; if (a != null) { try { a(); } catch (Exception) { } }
    }

    private static Timer takt;

    public static void Starten() {
      if (takt != null) return;
      // The first check runs 30 seconds after start, then every Abstand, 6 hours. The returned
      // task is not awaited, and Suchen handles its own errors.
      takt = new Timer(_ => { Suchen(); }, null, TimeSpan.FromSeconds(30), Abstand);
    }

    public static void Stoppen() { if (takt != null) { takt.Dispose(); takt = null; } }

    public static string Text(bool automatisch) {
      switch (Zustand) {
        case Stand.Suche: return Sprache.T("Suche nach Updates …");
        case Stand.Laedt: return Sprache.T("Update {0} wird heruntergeladen …", NeueVersion);
        case Stand.Bereit: return automatisch
          ? Sprache.T("Update {0} ist geprüft und bereit, es wird beim nächsten Start eingespielt", NeueVersion)
          : Sprache.T("Update {0} ist geprüft und bereit", NeueVersion);
        case Stand.Aktuell:
          return ZuletztGeprueft.HasValue
            ? Sprache.T("Du hast die neueste Version (geprüft {0} Uhr)",
                        ZuletztGeprueft.Value.ToString("HH:mm", CultureInfo.InvariantCulture))
            : Sprache.T("Du hast die neueste Version");
        case Stand.Fehler:
          return Meldung != null ? Meldung.ToString() : Sprache.T("Update-Suche nicht möglich");
        default: return Sprache.T("Noch nicht geprüft");
      }
    }

    public class Manifest {
      public string Version, Datei, Sha256, Hinweise;
      public long Groesse;
      public string Dateipfad {
        get { return Path.Combine(Ordner, "ValdeRel-Setup-" + Version + ".exe"); }
      }
    }
  }
}
