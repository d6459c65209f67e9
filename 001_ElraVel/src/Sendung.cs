/*
 * Turns a streaming session's totals and highlights into a summary for the "tonight" and "last
 * night" views. Merken adds hand-marked moments to a bounded list. SitzungNeu folds the finished
 * session and those moments into a summary and keeps it as last night. Both save to story.json and
 * schedule a delayed "story" broadcast. Objekt rebuilds the current summary from the live session
 * on each call, and Laden restores the saved list and last night from the same file. The lock
 * sperre guards the shared fields extra and letztes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace ElraVel {
	/// <summary>Die Hilfe: „Heute Nacht“ – Zahlen und Sternmomente einer Sitzung.</summary>
	public static class StreamStory {
		public const int MaxMomente = 12;     // höchstens so viele Sterne
		public const int MaxExtra = 40;       // höchstens so viele gemerkte Sternmomente

		public static Func<Einstellungen> Einst;          // Gewichte für die „Punkte“
		private static readonly object sperre = new object();
		/// <summary>
		/// Holds hand-marked moments in insertion order. It is replaced by an empty list when a new
		/// session starts.
		/// </summary>
		private static List<Dictionary<string, object>> extra = new List<Dictionary<string, object>>();
		/// <summary>
		/// Summary of the last session that had a parsed start and at least one minute. It stays
		/// null until such a session exists.
		/// </summary>
		private static Dictionary<string, object> letztes;
		/// <summary>
		/// Created once, on the first Melden call. It is a one-shot timer that Change rearms.
		/// </summary>
		private static Timer verteilTimer;

		private static string Datei { get { return Path.Combine(Speicher.Ordner, "story.json"); } }

		/// <summary>Merkt einen „Sternmoment“ für die Story.</summary>
		public static void Merken(string art, string text) {
			lock (sperre) {
				extra.Add(new Dictionary<string, object> {
					{ "zeit", Json.Zeit(DateTimeOffset.Now) }, { "art", art }, { "text", Ereignis.Saeubern(text ?? "", 80) }
				});
				// With MaxExtra at 40, the 41st entry pushes out index 0, which is the oldest
				// moment.
				if (extra.Count > MaxExtra) { extra.RemoveAt(0); }
			}
			Speichern();
			Melden();
		}

		public static void Melden() {
			lock (sperre) {
				if (verteilTimer == null) {
					// A due time of -1 keeps the new timer idle until Change sets a real delay.
					verteilTimer = new Timer(delegate(object zustand) {
						DesignWahl.Sicher(delegate {
							Zentrale.Senden("story", new Dictionary<string, object>());
						});
					}, null, -1, -1);
				}
				// Each call restarts the 2000 ms countdown. A burst of calls within two seconds
				// therefore sends "story" only once, two seconds after the last call.
				verteilTimer.Change(2000, -1);
			}
		}

		/// <summary>Neue Sitzung: die alte Nacht wird zusammengefasst und gemerkt – mit den Sternmomenten.</summary>
		public static void SitzungNeu(Dictionary<string, object> sitzungVorher) {
			Dictionary<string, object> nacht;
			lock (sperre) {
				nacht = Zusammenfassen(sitzungVorher, extra);
				// The moments now belong to the old night's summary, so the new session starts
				// with none.
				extra = new List<Dictionary<string, object>>();
				// Eine kurze Sendung oder ein Neustart darf die zuletzt gezeigte Nacht nicht ersetzen.
				if (nacht != null && Json.Str(nacht, "start") != null && (Json.Zahl(nacht["minuten"]) ?? 0) >= 1) { letztes = nacht; }
			}
			Speichern();
			Melden();
		}

		/// <summary>Zahlen + Höhepunkte einer Sitzung – genauso gerechnet für „Heute“ und „Gestern Nacht“.</summary>
		static double Wert(PunkteEinst p, Dictionary<string, object> h) { return Unterstuetzung.Punkte(p ?? new PunkteEinst(), h); }
		/// <summary>
		/// Returns null for a null session. The start, minutes, zahlen and momente keys are always
		/// present otherwise.
		/// </summary>
		public static Dictionary<string, object> Zusammenfassen(Dictionary<string, object> s, List<Dictionary<string, object>> zusatz) {
			if (s == null) { return null; }
			PunkteEinst p = Einst != null ? Einst().punkte : new PunkteEinst();
			Func<string, List<Dictionary<string, object>>> g = delegate(string art) {
				// Reads the list at highlights.<art> and skips entries that are not dictionaries.
				// Entries whose "test" is true are dropped; entries where it is false or missing
				// are kept.
				return (Json.Hole(s, "highlights." + art) as System.Collections.IEnumerable ?? new object[0]).OfType<Dictionary<string, object>>()
					.Where(delegate(Dictionary<string, object> h) { bool? a = Json.Hole(h, "test") as bool?; return !a.GetValueOrDefault() || !a.HasValue; })
					.ToList();
			};
			List<Dictionary<string, object>> besten = new List<Dictionary<string, object>>();
			// A lower rang wins when the list is cut to MaxMomente.
			Func<Dictionary<string, object>, int, Dictionary<string, object>> kopie = delegate(Dictionary<string, object> h, int rang) {
				return new Dictionary<string, object> { { "zeit", Json.Str(h, "zeit") }, { "art", Json.Str(h, "art") },
					{ "name", Json.Str(h, "name") }, { "menge", Json.Hole(h, "menge") }, { "waehrung", Json.Hole(h, "waehrung") },
					{ "plattform", Json.Str(h, "plattform") }, { "rang", rang } };
			};
			foreach (Dictionary<string, object> h in g("raids").Take(5)) { besten.Add(kopie(h, 1)); }
			// The three support entries with the most points come first, weighted by the current
			// settings.
			foreach (Dictionary<string, object> h in g("support").OrderByDescending(delegate(Dictionary<string, object> x) { return Wert(p, x); }).Take(3)) { besten.Add(kopie(h, 2)); }
			// Only gift subs with a menge of at least 5 count, largest first, at most three.
			foreach (Dictionary<string, object> h in g("subs").Where(delegate(Dictionary<string, object> x) { return Json.Str(x, "art") == "geschenk" && (Json.Zahl(Json.Hole(x, "menge")) ?? 0) >= 5; }).OrderByDescending(delegate(Dictionary<string, object> x) { return Json.Zahl(Json.Hole(x, "menge")); }).Take(3)) { besten.Add(kopie(h, 2)); }
			Dictionary<string, object> erster = g("follower").FirstOrDefault();
			if (erster != null) {
				// Only the first follower in list order is kept, relabelled as the first follow.
				Dictionary<string, object> h = kopie(erster, 3); h["art"] = "erster-follow"; besten.Add(h);
			}
			foreach (Dictionary<string, object> x in (zusatz ?? new List<Dictionary<string, object>>())) {
				// The marked text is shown as the name and ranks with the raids.
				besten.Add(new Dictionary<string, object> { { "zeit", Json.Str(x, "zeit") }, { "art", Json.Str(x, "art") }, { "name", Json.Str(x, "text") }, { "rang", 1 } });
			}
			// Entries are sorted by rank, then by time string, cut to 12, and then put in time
			// order. Example: 7 rank-1, 5 rank-2 and 1 rank-3 entries keep all rank 1 and the five
			// earliest rank 2, and drop the first follow.
			List<Dictionary<string, object>> momente = besten.OrderBy(delegate(Dictionary<string, object> x) { return (int)x["rang"]; })
				.ThenBy(delegate(Dictionary<string, object> x) { return Json.Str(x, "zeit"); }).Take(MaxMomente).OrderBy(delegate(Dictionary<string, object> x) { return Json.Str(x, "zeit"); }).ToList();
			// The rank is only used for sorting and is not part of the output.
			foreach (Dictionary<string, object> x in momente) { x.Remove("rang"); }

			DateTimeOffset start = DateTimeOffset.Now;
			string startTxt = Json.Str(s, "start");
			// A missing or unparseable start gives a null start and 0 minutes.
			bool okStart = startTxt != null && DateTimeOffset.TryParse(startTxt, CultureInfo.InvariantCulture, DateTimeStyles.None, out start);
			if (!okStart) { start = DateTimeOffset.Now; }
			string endeTxt = Json.Str(s, "werte.ende");
			// A stored end is used only if it is later than the start; otherwise the current time
			// is used. Example: a start at 20:00 and an end at 22:29:40 give 149.67 minutes,
			// rounded to 150.
			DateTimeOffset ende = endeTxt != null && DateTimeOffset.TryParse(endeTxt, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset endeGelesen) && endeGelesen > start ? endeGelesen : DateTimeOffset.Now;
			Dictionary<string, object> zahlen = new Dictionary<string, object>();
			// Missing totals count as 0.
			foreach (string k in new string[] { "follower", "subs", "bits", "raids", "raidZuschauer", "kanalpunkte", "tiktok", "diamanten" }) { zahlen[k] = Json.Zahl(Json.Hole(s, "summen." + k)) ?? 0; }
			// Donations are passed through unchanged.
			zahlen["spenden"] = Json.Hole(s, "summen.spenden") ?? new Dictionary<string, object>();
			zahlen["chat"] = Json.Zahl(Json.Hole(s, "werte.chat")) ?? 0;
			zahlen["zuschauerSpitze"] = Json.Zahl(Json.Hole(s, "werte.zuschauerSpitze")) ?? 0;
			return new Dictionary<string, object> {
				{ "start", okStart ? startTxt : null }, { "minuten", okStart ? Math.Max(0, Math.Round((ende - start).TotalMinutes)) : 0 },
				{ "zahlen", zahlen }, { "momente", momente }
			};
		}

		/// <summary>Das, was die Hilfe zeigt: WIE LÄUFT ES HEUTE / WIE WAR’S GESTERN NACHT.</summary>
		public static Dictionary<string, object> Objekt() {
			List<Dictionary<string, object>> x; Dictionary<string, object> y;
			// The moments are copied under the lock, so the summary runs without holding it.
			lock (sperre) { x = extra.ToList(); y = letztes; }
			return new Dictionary<string, object> {
				{ "aktuell", Zusammenfassen(Zentrale.Sitzung.Objekt(), x) },
				{ "letztes", y }
			};
		}

		public static void Laden() {
			try {
				if (Speicher.Aus || !File.Exists(Datei)) { return; }
				Dictionary<string, object> d = Json.Objekt(File.ReadAllText(Datei, System.Text.Encoding.UTF8));
				// Only the first MaxExtra saved moments are kept.
				List<Dictionary<string, object>> ex = (Json.Hole(d, "extra") as System.Collections.IEnumerable ?? new object[0]).OfType<Dictionary<string, object>>().Take(MaxExtra).ToList();
				lock (sperre) { extra = ex; letztes = Json.Hole(d, "letztes") as Dictionary<string, object>; }
			} catch (Exception e) { Protokoll.Schreibe("Story laden: " + e.Message); }
		}
		private static void Speichern() {
			if (Speicher.Aus) { return; }
			Dictionary<string, object> d;
			// The list is copied under the lock, and writing the file happens outside it.
			lock (sperre) { d = new Dictionary<string, object> { { "extra", extra.ToList() }, { "letztes", letztes } }; }
			// Writes UTF-8 without a byte order mark. Failures are only logged.
			try { Directory.CreateDirectory(Speicher.Ordner); File.WriteAllText(Datei, Json.Text(d), new System.Text.UTF8Encoding(false)); }
			catch (Exception e) { Protokoll.Schreibe("Story speichern: " + e.Message); }
		}
	}
}
