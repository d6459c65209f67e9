/*
 * Builds channel graphics by rendering a local graphics page in a hidden Edge instance and saving
 * screenshots of it as PNG files. The user's saved choices (Wahl) become a list of jobs
 * (Auftraege), each with a kind, text, file name and pixel size taken from Groessen. Exportieren
 * checks its preconditions, starts one EdgeBrowser for the whole batch and, for each job, builds a
 * page URL with a fresh id, waits for the page to report it is ready, then captures and checks the
 * PNG. EdgeBrowser drives Edge over the DevTools WebSocket: Befehl sends numbered commands, and
 * the background reader Lesen completes them by matching the reply id. Dispose closes the browser,
 * stops the process and deletes the temporary profile.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ElraVel
{
	// ---------------------------------------------------------------------
	// Grafiken.cs - Kanal-Grafiken aus den eigenen Einstellungen bauen.
	//
	// Die Grafikseite (grafik.html) wird in Microsoft Edge komplett
	// dargestellt und als Bild aus Edge abgegriffen.
	//
	// Die Seite meldet "gf-fertig" auf <html>, sobald alles geladen ist.
	//
	// Edge wird unsichtbar gesteuert: Start, DevTools-WebSocket,
	// Browser schließen, Profil loschen.
	// ---------------------------------------------------------------------
	public static class Grafiken
	{
		/// <summary>
		/// Used as both the per-command reply timeout in Befehl and the total wait for the page's
		/// ready signal in Aufnehmen.
		/// </summary>
		private const int ZeitlimitMs = 30000;

		// Standard-Panels
		public static readonly string[] StandardPanels = new string[] { "Über mich", "Zeitplan", "Discord", "Regeln", "Spenden", "Setup" };

		// Die Standard-Panels in der gewahlten Sprache.
		public static string[] StandardPanelsIn(string sprache)
		{
			// Each default title is passed through Sprache.In for the requested language, so the
			// result has the same order and count as StandardPanels.
			return StandardPanels.Select(t => { return Sprache.In(sprache, t); }).ToArray();
		}

		// Eine zu erzeugende Grafik: Art, Text, Zeile, Dateiname und Größe.
		public class Auftrag
		{
			/// <summary>
			/// Art must be a key of Groessen, because Neu looks the size up there; Datei is a bare
			/// file name that is later combined with the target folder.
			/// </summary>
			public string Art;
			public string Text;
			public string Zeile;
			public string Datei;
			public int Breite;
			public int Hoehe;
		}

		/// <summary>
		/// Describes one job's outcome: Ok is set only after the file has been moved into place,
		/// and Fehler holds the short error text otherwise.
		/// </summary>
		public class Ergebnis
		{
			public Auftrag Auftrag;
			public bool Ok;
			public string Pfad;
			public string Fehler;
		}

		// Größen je Art (Breite, Höhe).
		public static readonly Dictionary<string, int[]> Groessen = new Dictionary<string, int[]>
		{
			{ "panel", new[] { 320, 100 } },
			{ "banner", new[] { 1200, 480 } },
			{ "offline", new[] { 1920, 1080 } },
			{ "profil", new[] { 800, 800 } },
			{ "youtube", new[] { 2560, 1440 } }
		};

		// Gemerkte Auswahl des Anwenders.
		public class Wahl
		{
			/// <summary>
			/// Field names are lowercase because they are read from and written to grafiken.json as
			/// they stand; every graphic kind is switched on by default.
			/// </summary>
			public List<string> panelTexte = new List<string>(StandardPanels);
			public string zeile = "";
			public string ordner = "";
			public bool panels = true;
			public bool banner = true;
			public bool offline = true;
			public bool profil = true;
			public bool youtube = true;
		}

		/// <summary>
		/// The choice file sits next to the program's other stored data under Speicher.Ordner.
		/// </summary>
		private static string WahlDatei
		{
			get { return Path.Combine(Speicher.Ordner, "grafiken.json"); }
		}

		// Gemerkte Auswahl einlesen. Defekt oder fehlend: ungefährliche
		// Standards.
		public static Wahl WahlLaden()
		{
			// Starts from defaults, so a missing, unreadable or unparsable file (the exception is
			// swallowed) still gives a usable Wahl.
			Wahl w = new Wahl();
			try
			{
				// Bei Speicher.Aus liegt gar keine Datei.
				if (!Speicher.Aus && File.Exists(WahlDatei))
				{
					// If deserialization returns null, the defaults are kept.
					Wahl gelesen = new JavaScriptSerializer().Deserialize<Wahl>(File.ReadAllText(WahlDatei, Encoding.UTF8));
					if (gelesen != null) w = gelesen;
				}
			}
			catch (Exception) { }

			// Panelliste aktuell halten: ungeänderte Standards der anderen
			// Sprache werden gegen die der aktuellen ausgetauscht. Eigene
			// Texte bleiben.
			if (w.panelTexte == null || w.panelTexte.SequenceEqual(StandardPanelsIn("de")) || w.panelTexte.SequenceEqual(StandardPanelsIn("en")))
				w.panelTexte = new List<string>(StandardPanelsIn(Sprache.Aktuell));
			// Runs after the language swap, so a standard list is detected before it is changed.
			// Blank entries are dropped, each text goes through Ereignis.Saeubern with 28, and
			// only the first 12 are kept.
			w.panelTexte = w.panelTexte.Where(t => !String.IsNullOrWhiteSpace(t)).Select(t => Ereignis.Saeubern(t, 28)).Take(12).ToList();
			// A null line from the file becomes an empty string before and after Saeubern.
			w.zeile = Ereignis.Saeubern(w.zeile ?? "", 80) ?? "";
			// An empty folder falls back to a subfolder of the user's Pictures folder.
			if (String.IsNullOrWhiteSpace(w.ordner))
				w.ordner = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "GlowCast");
			return w;
		}

		public static void WahlSpeichern(Wahl w)
		{
			// When storage is switched off, nothing is written, which matches WahlLaden not
			// reading in that case.
			if (Speicher.Aus) return;
			try
			{
				Directory.CreateDirectory(Speicher.Ordner);
				// The JSON is written as UTF-8 without a byte order mark. Failures are only
				// logged, so the caller never sees an exception.
				File.WriteAllText(WahlDatei, Json.Text(w), new UTF8Encoding(false));
			}
			catch (Exception ex) { Protokoll.Schreibe("Grafik-Auswahl speichern: " + ex.Message); }
		}

		// Aus der Auswahl die zu erzeugenden Grafiken bilden - mit eindeutigen
		// Dateinamen.
		public static List<Auftrag> Auftraege(Wahl w)
		{
			List<Auftrag> o = new List<Auftrag>();
			// Panel texts that differ only in case produce one panel, because Distinct compares
			// them case-insensitively.
			if (w.panels)
				foreach (string t in w.panelTexte.Distinct(StringComparer.OrdinalIgnoreCase))
					o.Add(Neu("panel", t, null));
			if (w.banner) o.Add(Neu("banner", null, null));
			if (w.offline) o.Add(Neu("offline", null, w.zeile));
			if (w.profil) o.Add(Neu("profil", null, null));
			if (w.youtube) o.Add(Neu("youtube", null, null));

				// Dateinamen eindeutig machen.
			HashSet<string> belegt = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (Auftrag a in o)
			{
				string d = a.Datei;
				int n = 2;
				// Different texts can still share a shortcut. For example, "Regeln" and "Regeln!"
				// both become twitch-panel-regeln.png, so the second becomes
				// twitch-panel-regeln-2.png and a third would become -3. Comparison ignores case.
				while (!belegt.Add(d))
					d = Path.GetFileNameWithoutExtension(a.Datei) + "-" + (n++) + ".png";
				a.Datei = d;
			}
			return o;
		}

		public static Auftrag Neu(string art, string text, string zeile)
		{
			// An art that is not in Groessen throws KeyNotFoundException here.
			int[] s = Groessen[art];
			return new Auftrag { Art = art, Text = text ?? "", Zeile = zeile ?? "", Datei = DateiName(art, text), Breite = s[0], Hoehe = s[1] };
		}

		// Dateiname: twitch-panel-<kuerzel>.png, twitch-banner.png,
		// twitch-offline.png. Beim Profil je nach Sprache.
		public static string DateiName(string art, string text)
		{
			switch (art)
			{
				// Only panels carry their text in the file name. Every other kind has a fixed
				// name, so duplicates among them are also handled by the numbering in Auftraege.
				case "panel": return "twitch-panel-" + Kuerzel(text) + ".png";
				case "banner": return "twitch-banner.png";
				case "offline": return "twitch-offline.png";
				case "profil": return Sprache.Englisch ? "profile-picture.png" : "profilbild.png";
				// Any art not listed above, not just "youtube", gets the YouTube banner name.
				default: return "youtube-banner.png";
			}
		}

		// Dateiname-Kürzel: Umlaute aufgelöst, nur a-z 0-9
		// behalten, Rest "-", max. 40.
		public static string Kuerzel(string text)
		{
			StringBuilder roh = new StringBuilder();
			// Example: "Über mich" is trimmed and lowercased to "über mich", then the umlaut is
			// spelled out, giving "ueber mich".
			string t = (text ?? "").Trim().ToLowerInvariant().Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss");
			// Splitting to FormD and dropping non-spacing marks turns other accented letters into
			// their base letter, e.g. "é" becomes "e".
			t = new string(t.Normalize(NormalizationForm.FormD).Where(ch => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark).ToArray());
			foreach (char c in t)
			{
				string r;
				switch (c) { case 'ä': r = "ae"; break; case 'ö': r = "oe"; break; case 'ü': r = "ue"; break; case 'ß': r = "ss"; break; default: r = c.ToString(); break; }
				foreach (char x in r)
					roh.Append((x >= 'a' && x <= 'z') || (x >= '0' && x <= '9') ? x : '-');
			}
			// Splitting on '-' and rejoining collapses runs of separators and removes leading and
			// trailing ones: "ueber mich" gives "ueber-mich", and "Regeln!" gives "regeln".
			string k = String.Join("-", roh.ToString().Split(new[] { '-' }, StringSplitOptions.RemoveEmptyEntries));
			// After cutting to 40 characters, a hyphen left at the cut is trimmed, so the result
			// can be shorter than 40. If nothing remains, "panel" is used.
			if (k.Length > 40) k = k.Substring(0, 40).TrimEnd('-');
			return k.Length > 0 ? k : "panel";
		}

		// URL fur die Grafikseite. "_k" wechselt pro Aufnahme als
		// Cache-Entkoppelung.
		public static string Adresse(string basis, Einstellungen e, Auftrag a, string kennung)
		{
			// Only these settings fields reach the page, serialized as one JSON value in the "e"
			// parameter. Null colors stay null, and null socials become an empty list.
			Dictionary<string, object> d = new Dictionary<string, object>
			{
				{ "name", e.name }, { "untertitel", e.untertitel }, { "variante", e.variante },
				{ "thema", e.thema }, { "sprache", e.sprache },
				{ "farben", e.farben == null ? null : new Dictionary<string, object> { { "primaer", e.farben.primaer }, { "sekundaer", e.farben.sekundaer }, { "akzent", e.farben.akzent } } },
				{ "socials", (e.socials ?? new List<Social>()).Select(s => new Dictionary<string, object> { { "plattform", s.plattform }, { "name", s.name } }).ToList() }
			};
			// Text, line and settings JSON are escaped; art and id are inserted as they are. The
			// same id is checked for in location.search by Aufnehmen, so an earlier page cannot
			// count as ready.
			return basis + "grafik.html?art=" + a.Art + "&text=" + Uri.EscapeDataString(a.Text) + "&zeile=" + Uri.EscapeDataString(a.Zeile) + "&e=" + Uri.EscapeDataString(Json.Text(d)) + "&_k=" + kennung;
		}

		// Pfad zu Edge: Registrierung zuerst, dann die festen Vorgaben.
		public static string EdgePfad()
		{
			foreach (Microsoft.Win32.RegistryKey basis in new[] { Microsoft.Win32.Registry.LocalMachine, Microsoft.Win32.Registry.CurrentUser })
			{
				try
				{
					// The default value of the App Paths key is read, first under the machine hive
					// and then under the user hive. Surrounding quotes are removed, and the path
					// is used only if the file exists.
					using (Microsoft.Win32.RegistryKey k = basis.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\msedge.exe"))
					{
						string p = k == null ? null : k.GetValue(null) as string;
						if (!String.IsNullOrEmpty(p))
						{
							p = p.Trim('"');
							if (File.Exists(p)) return p;
						}
					}
				}
				catch (Exception) { }
			}
			// Fallback install folders are tried in this order; empty special-folder paths are
			// skipped, and null means Edge was not found.
			string[] kandidaten =
			{
				Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
				Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
				Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)
			};
			foreach (string basis in kandidaten)
			{
				if (String.IsNullOrEmpty(basis)) continue;
				string p = Path.Combine(basis, @"Microsoft\Edge\Application\msedge.exe");
				if (File.Exists(p)) return p;
			}
			return null;
		}

		// PNG-Kopf lesen (Breite, Hohe, Farbtyp) - mehr braucht der Export
		// nicht zur Prufung.
		public static int[] PngKopf(byte[] b)
		{
			byte[] signatur = { 137, 80, 78, 71, 13, 10, 26, 10 };
			// Fewer than 26 bytes cannot contain the colour-type byte at index 25, so the input is
			// rejected.
			if (b == null || b.Length < 26) return null;
			for (int i = 0; i < 8; i++) if (b[i] != signatur[i]) return null;
			// IHDR folgt direkt: Lange+Typ, dann Breite, Hohe, Bits, Farbtyp.
			if (b[12] != 73 || b[13] != 72 || b[14] != 68 || b[15] != 82) return null;
			// Width and height are big-endian 32-bit values. For example, bytes 0,0,1,64 give
			// 1·256+64 = 320.
			int breite = (b[16] << 24) | (b[17] << 16) | (b[18] << 8) | b[19];
			int hoehe = (b[20] << 24) | (b[21] << 16) | (b[22] << 8) | b[23];
			return new[] { breite, hoehe, b[25] };
		}

		// Alle Grafiken exportieren; jedes PNG wird geprüft und
		// über eine temporäre Datei am Ziel geschrieben.
		public static async Task<List<Ergebnis>> Exportieren(IList<Auftrag> auftraege, string zielOrdner, Einstellungen e, IProgress<string> fortschritt, CancellationToken tok)
		{
			// All three preconditions are checked before any folder is created or Edge is started,
			// and each throws to the caller instead of producing results.
			if (!Lizenz.Premium) throw new InvalidOperationException(Sprache.T("Kanal-Grafiken gibt es mit {0} Pro.", "GlowCast"));
			Webserver w = Zentrale.Server;
			if (w == null || !w.Laeuft) throw new InvalidOperationException(Sprache.T("Der GlowCast-Server läuft nicht."));
			string edge = EdgePfad();
			if (edge == null) throw new InvalidOperationException(Sprache.T("Microsoft Edge wurde nicht gefunden. Er ist Teil von Windows und wird für den Export gebraucht."));
			Directory.CreateDirectory(zielOrdner);

			List<Ergebnis> ergebnisse = new List<Ergebnis>();
			// One browser serves every job; leaving the using block closes Edge and deletes its
			// profile, even after cancellation.
			using (EdgeBrowser b = await EdgeBrowser.Starten(edge, tok))
			{
				int nr = 0;
				foreach (Auftrag a in auftraege)
				{
					tok.ThrowIfCancellationRequested();
					nr++;
					if (fortschritt != null) fortschritt.Report(Sprache.T("{0} von {1}: {2}", nr, auftraege.Count, a.Datei));

					Ergebnis erg = new Ergebnis { Auftrag = a, Pfad = Path.Combine(zielOrdner, a.Datei) };
					try
					{
						// Frische Kennung je Datei.
						string kennung = Guid.NewGuid().ToString("N").Substring(0, 12);
						// The first 12 hex digits of a new GUID make the id that ties the URL to
						// the ready check for this one capture.
						string adresse = Adresse(w.Adresse, e, a, kennung);
						byte[] bild = await b.Aufnehmen(adresse, kennung, a.Breite, a.Hoehe, tok);

						// Prüfen, bevor etwas am Ziel landet.
						int[] kopf = PngKopf(bild);
						if (kopf == null) throw new IOException(Sprache.T("kein gültiges PNG"));
						// The size check catches a capture that does not match the job's pixel
						// size, before anything is written.
						if (kopf[0] != a.Breite || kopf[1] != a.Hoehe)
							throw new IOException(Sprache.T("falsche Größe {0} statt {1}", kopf[0] + "×" + kopf[1], a.Breite + "×" + a.Hoehe));

						string temp = erg.Pfad + ".tmp";
						// Writing to a .tmp file first means a failed write never leaves a partial
						// file under the final name. The old file is deleted before the move
						// because File.Move does not overwrite.
						File.WriteAllBytes(temp, bild);
						if (File.Exists(erg.Pfad)) File.Delete(erg.Pfad);
						File.Move(temp, erg.Pfad);
						erg.Ok = true;
					}
					catch (OperationCanceledException) { throw; }
					catch (Exception ex)
					{
						// Any failure other than cancellation is recorded and logged, and the loop
						// continues, so the result list has one entry per job unless the run is
						// cancelled.
						erg.Fehler = Anbindung.Kurz(ex);
						Protokoll.Schreibe("Grafik " + a.Datei + ": " + erg.Fehler);
					}
					ergebnisse.Add(erg);
				}
			}
			return ergebnisse;
		}

		// ---------------------------------------------------------------------
		// Edge steuern
		// ---------------------------------------------------------------------
		// Spricht das DevTools-Protokoll. Alles nebenläufig im Zugriff,
		// daher Sende-Schloss. Empfangene Antworten werden anhand der
		// Befehlsnummer zugeordnet.
		internal sealed class EdgeBrowser : IDisposable
		{
			private Process prozess;
			private string profil;
			private ClientWebSocket ws;
			private Task leser;
			/// <summary>
			/// Cancelled by Dispose to stop the ReceiveAsync loop in Lesen.
			/// </summary>
			private readonly CancellationTokenSource ende = new CancellationTokenSource();
			/// <summary>
			/// Maps each command id to the task waiting for its reply. Befehl and Lesen both access
			/// it, always under lock(offen).
			/// </summary>
			private readonly Dictionary<int, TaskCompletionSource<Dictionary<string, object>>> offen = new Dictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
			/// <summary>
			/// ClientWebSocket allows only one send at a time, so Befehl holds this semaphore for
			/// each SendAsync.
			/// </summary>
			private readonly SemaphoreSlim sende = new SemaphoreSlim(1, 1);
			/// <summary>
			/// Session id from attachToTarget; page, emulation and runtime commands must carry it
			/// to reach the created tab.
			/// </summary>
			private string sitzung;
			private int nr;

			/// <summary>
			/// Same as the overload below, with no extra command-line arguments.
			/// </summary>
			public static Task<EdgeBrowser> Starten(string edge, CancellationToken tok) {
				return Starten(edge, tok, "");
			}
			// Edge im Headless-Modus starten; scheitert der Start, wird
			// sofort wieder aufgeraumt.
			public static async Task<EdgeBrowser> Starten(string edge, CancellationToken tok, string zusatz)
			{
				EdgeBrowser b = new EdgeBrowser();
				try
				{
					await b.Start(edge, tok, zusatz);
					return b;
				}
				catch
				{
					b.Dispose();
					throw;
				}
			}

			private async Task Start(string edge, CancellationToken tok, string zusatz)
			{
				// A fresh temporary profile per browser keeps runs separate; Dispose deletes it.
				profil = Path.Combine(Path.GetTempPath(), "GlowCast-Edge-" + Guid.NewGuid().ToString("N"));
				Directory.CreateDirectory(profil);

				// --headless=new: Edge arbeitet ohne zu erscheinen. --remote-
				// debugging-port=0 wahlt einen freien Port, den Edge unter dem
				// Profil in DevToolsActivePort hinterlasst.
				string args = "--headless=new --disable-gpu --hide-scrollbars --mute-audio --no-first-run --no-default-browser-check --disable-extensions " +
					"--disable-background-networking --disable-sync --disable-component-update --remote-debugging-address=127.0.0.1 --remote-debugging-port=0 " +
					(String.IsNullOrEmpty(zusatz) ? "" : zusatz + " ") + "--user-data-dir=\"" + profil + "\" about:blank";

				ProcessStartInfo startInfo = new ProcessStartInfo(edge, args);
				startInfo.UseShellExecute = false;
				startInfo.CreateNoWindow = true;
				startInfo.WindowStyle = ProcessWindowStyle.Hidden;
				// Process.Start is given the full argument string built above, including the
				// quoted profile folder.
				prozess = Process.Start(startInfo);

				string datei = Path.Combine(profil, "DevToolsActivePort");
				Stopwatch wartezeit = Stopwatch.StartNew();
				string[] zeilen = null;
				// Polls every 100 ms for up to 15 s until the port file has two lines. It stops
				// early if Edge exits or the token is cancelled.
				while (wartezeit.ElapsedMilliseconds < 15000)
				{
					tok.ThrowIfCancellationRequested();
					if (prozess.HasExited) throw new IOException(Sprache.T("Edge wurde sofort beendet (Code {0})", prozess.ExitCode));
					try
					{
						if (File.Exists(datei))
						{
							zeilen = File.ReadAllLines(datei);
							if (zeilen.Length >= 2) break;
						}
					}
					catch (IOException) { }	// kurzer Sperrzugriff beim Schreiben ist normal
					await Task.Delay(100, tok);
				}
				int port;
				// The first line must be a port number and the second the browser's WebSocket
				// path; otherwise startup fails and Starten disposes the half-built browser.
				if (zeilen == null || zeilen.Length < 2 || !int.TryParse(zeilen[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out port) || !zeilen[1].StartsWith("/devtools/browser/", StringComparison.Ordinal))
					throw new IOException(Sprache.T("Edge meldet keinen DevTools-Port"));

				ws = new ClientWebSocket();
				// The connection attempt is limited to 10 s, on top of the caller's token.
				using (CancellationTokenSource verbinden = CancellationTokenSource.CreateLinkedTokenSource(tok))
				{
					verbinden.CancelAfter(10000);
					await ws.ConnectAsync(new Uri("ws://127.0.0.1:" + port + zeilen[1].Trim()), verbinden.Token);
				}
				// The reader must be running before the first Befehl, or no reply would ever
				// complete its task.
				leser = Lesen();

				// Fur die Seitensteuerung anhängen (Flatten gibt das
				// Sitzungsfeld zuruck).
				var ziel = await Befehl("Target.createTarget", new Dictionary<string, object> { { "url", "about:blank" } }, null, tok);
				// With flatten set, the returned sessionId lets later commands reach the tab over
				// this same socket.
				var angehaengt = await Befehl("Target.attachToTarget", new Dictionary<string, object> { { "targetId", Json.Str(ziel, "targetId") }, { "flatten", true } }, null, tok);
				sitzung = Json.Str(angehaengt, "sessionId");
				_ = await Befehl("Page.enable", null, sitzung, tok);

				// Seitenhintergrund bleibt transparent - Screenshot mit Alpha.
				_ = await Befehl("Emulation.setDefaultBackgroundColorOverride", new Dictionary<string, object>
				{
					{ "color", new Dictionary<string, object> { { "r", 0 }, { "g", 0 }, { "b", 0 }, { "a", 0 } } }
				}, sitzung, tok);
			}

			public async Task<byte[]> Aufnehmen(string url, string kennung, int breite, int hoehe, CancellationToken tok)
			{
				// The viewport is set to the job size before navigating, so the page lays out at
				// exactly the size that is captured.
				_ = await Befehl("Emulation.setDeviceMetricsOverride", new Dictionary<string, object>
				{
					{ "width", breite }, { "height", hoehe }, { "deviceScaleFactor", 1 }, { "mobile", false }
				}, sitzung, tok);

				_ = await Befehl("Page.navigate", new Dictionary<string, object> { { "url", url } }, sitzung, tok);

				// Warten, bis die Seite mit dieser Kennung "fertig" meldet -
				// wer vorher aufnimmt, bekommt eine halbfertige Grafik.
				string pruefung = "location.search.indexOf('_k=" + kennung + "') !== -1 && document.documentElement.classList.contains('gf-fertig')";
				Stopwatch frist = Stopwatch.StartNew();
				// Polls every 100 ms. A value other than boolean true, such as undefined while the
				// page is loading, just keeps waiting, until ZeitlimitMs has passed since the
				// navigation.
				while (true)
				{
					tok.ThrowIfCancellationRequested();
					var antwort = await Befehl("Runtime.evaluate", new Dictionary<string, object> { { "expression", pruefung }, { "returnByValue", true } }, sitzung, tok);
					object wert = Json.Hole(antwort, "result.value");
					if (wert is bool && (bool)wert) break;
					if (frist.ElapsedMilliseconds > ZeitlimitMs) throw new TimeoutException(Sprache.T("Grafik wurde nicht fertig (Zeitlimit)"));
					await Task.Delay(100, tok);
				}

				// The clip starts at 0,0 and uses the job size at scale 1, so the PNG matches the
				// width and height Exportieren checks.
				var bild = await Befehl("Page.captureScreenshot", new Dictionary<string, object>
				{
					{ "format", "png" }, { "captureBeyondViewport", false }, { "fromSurface", true },
					{ "clip", new Dictionary<string, object> { { "x", 0 }, { "y", 0 }, { "width", breite }, { "height", hoehe }, { "scale", 1 } } }
				}, sitzung, tok);
				string daten = Json.Str(bild, "data");
				if (String.IsNullOrEmpty(daten)) throw new IOException(Sprache.T("Edge lieferte kein Bild"));
				// The screenshot arrives as Base64 text in the "data" field.
				return Convert.FromBase64String(daten);
			}

			// JavaScript im Seitenkontext ausführen, Ergebniswert als Objekt
			// aus dem Antwort-Dictionary zurück. Ein Fehler im Ausdruck
			// liefert eine Ausnahme mit eigenem Text.
			public async Task<object> Auswerten(string ausdruck, CancellationToken tok)
			{
				// awaitPromise makes Edge wait for a returned promise, and returnByValue sends the
				// result as plain JSON.
				var antwort = await Befehl("Runtime.evaluate", new Dictionary<string, object> {
					{ "expression", ausdruck }, { "returnByValue", true }, { "awaitPromise", true } }, sitzung, tok);
				// The exception description is preferred, then the short text, then a generic
				// message.
				if (antwort.ContainsKey("exceptionDetails")) throw new IOException("Edge: " + (Json.Str(antwort, "exceptionDetails.exception.description") ?? Json.Str(antwort, "exceptionDetails.text") ?? Sprache.T("Fehler")));
				return Json.Hole(antwort, "result.value");
			}

			// Eine Seite öffnen, ohne aufzunehmen. Dieselbe Breite/Höhe wie
			// beim Aufnehmen.
			public async Task Oeffnen(string url, int breite, int hoehe, CancellationToken tok)
			{
				// Same viewport and navigation as Aufnehmen, but without the ready check or
				// capture.
				_ = await Befehl("Emulation.setDeviceMetricsOverride", new Dictionary<string, object>
				{
					{ "width", breite }, { "height", hoehe }, { "deviceScaleFactor", 1 }, { "mobile", false }
				}, sitzung, tok);
				_ = await Befehl("Page.navigate", new Dictionary<string, object> { { "url", url } }, sitzung, tok);
			}

			private async Task<Dictionary<string, object>> Befehl(string methode, Dictionary<string, object> parameter, string sitzungId, CancellationToken tok)
			{
				TaskCompletionSource<Dictionary<string, object>> tcs = new TaskCompletionSource<Dictionary<string, object>>();
				int id;
				// The id is registered before sending, so a reply that arrives quickly always
				// finds its waiting task.
				lock (offen)
				{
					id = ++nr;
					offen[id] = tcs;
				}
				Dictionary<string, object> nachricht = new Dictionary<string, object> { { "id", id }, { "method", methode }, { "params", parameter ?? new Dictionary<string, object>() } };
				if (sitzungId != null) nachricht["sessionId"] = sitzungId;
				byte[] daten = Encoding.UTF8.GetBytes(Json.Text(nachricht));

				// Only the send is serialized. Waiting for the reply happens outside the
				// semaphore, so several commands can be pending at once.
				await sende.WaitAsync(tok);
				try { await ws.SendAsync(new ArraySegment<byte>(daten), WebSocketMessageType.Text, true, tok); }
				finally { sende.Release(); }

				using (CancellationTokenSource fristSpanne = CancellationTokenSource.CreateLinkedTokenSource(tok))
				{
					fristSpanne.CancelAfter(ZeitlimitMs);
					// If the reply takes longer than ZeitlimitMs, or the caller cancels, the
					// waiting task is cancelled.
					CancellationTokenRegistration reg = fristSpanne.Token.Register(() => tcs.TrySetCanceled());
					try
					{
						// Errors set by Lesen are rethrown here as the IOException it created.
						return await tcs.Task;
					}
					catch (TaskCanceledException) when (!tok.IsCancellationRequested)
					{
						throw new TimeoutException(methode + ": " + Sprache.T("keine Antwort von Edge"));
					}
					finally
					{
						reg.Dispose();
						// The id is always removed, so a late reply is ignored by Lesen instead of
						// completing a finished task.
						lock (offen) offen.Remove(id);
					}
				}
			}

			private async Task Lesen()
			{
				// Frames are read in 64 KB pieces and joined until EndOfMessage, because a Base64
				// screenshot usually spans many pieces.
				ArraySegment<byte> puffer = new ArraySegment<byte>(new byte[65536]);
				try
				{
					while (ws.State == WebSocketState.Open && !ende.IsCancellationRequested)
					{
						using (MemoryStream rahmen = new MemoryStream())
						{
							while (true)
							{
								WebSocketReceiveResult empfang = await ws.ReceiveAsync(puffer, ende.Token);
								// A close frame ends the reader without failing pending commands;
								// they then end through their own timeout in Befehl.
								if (empfang.MessageType == WebSocketMessageType.Close) return;
								rahmen.Write(puffer.Array, 0, empfang.Count);
								// A single message over 64 MB stops the reader, which fails every
								// pending command.
								if (rahmen.Length > 64L * 1024 * 1024) throw new IOException(Sprache.T("Nachricht zu groß"));
								if (empfang.EndOfMessage) break;
							}
							Dictionary<string, object> nachricht = Json.ObjektGross(Encoding.UTF8.GetString(rahmen.ToArray()));
							if (nachricht == null) continue;
							double? id = Json.Zahl(Json.Hole(nachricht, "id"));
							// Messages without an id are DevTools events. Replies with unknown
							// ids, such as the close command sent by Dispose, are skipped below.
							if (id == null) continue;	// Ereignisse interessieren hier nicht
							TaskCompletionSource<Dictionary<string, object>> tcs;
							lock (offen) offen.TryGetValue((int)id.Value, out tcs);
							if (tcs == null) continue;
							// A reply without a result object completes with an empty dictionary,
							// so callers never get null.
							if (nachricht.ContainsKey("error")) tcs.TrySetException(new IOException("Edge: " + (Json.Str(nachricht, "error.message") ?? Sprache.T("Fehler"))));
							else tcs.TrySetResult(Json.Hole(nachricht, "result") as Dictionary<string, object> ?? new Dictionary<string, object>());
						}
					}
				}
				catch (Exception ex)
				{
					// Any error, including the cancellation from Dispose, fails all pending
					// commands at once instead of letting each one wait out its timeout.
					lock (offen) foreach (var f in offen.Values) f.TrySetException(new IOException(Sprache.T("Verbindung zu Edge getrennt: {0}", ex.Message)));
				}
			}

			public void Dispose()
			{
				// Stops the reader first, so it does not treat the coming shutdown as news for
				// pending commands.
				ende.Cancel();
				try
				{
					if (ws != null && ws.State == WebSocketState.Open)
					{
						// The close command is sent directly, not through Befehl, waiting at most
						// 2 s. Its id is not registered, so its reply is ignored.
						byte[] z = Encoding.UTF8.GetBytes(Json.Text(new Dictionary<string, object> { { "id", 999999 }, { "method", "Browser.close" }, { "params", new Dictionary<string, object>() } }));
						ws.SendAsync(new ArraySegment<byte>(z), WebSocketMessageType.Text, true, CancellationToken.None).Wait(2000);
					}
				}
				catch (Exception) { }
				try { if (ws != null) ws.Dispose(); } catch (Exception) { }
				// Edge gets 5 s to exit after the close request before it is killed.
				try { if (prozess != null && !prozess.WaitForExit(5000)) prozess.Kill(); } catch (Exception) { }
				try { if (prozess != null) prozess.Dispose(); } catch (Exception) { }
				// Deletion is tried up to 10 times, 200 ms apart, while the profile folder still
				// exists.
				for (int i = 0; i < 10 && profil != null && Directory.Exists(profil); i++)
				{
					try { Directory.Delete(profil, true); break; }
					catch (Exception) { Thread.Sleep(200); }	// Edge gibt die Dateien kurz verspatet frei
				}
			}
		}
	}
}
