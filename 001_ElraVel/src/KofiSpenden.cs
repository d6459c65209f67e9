using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace ElraVel
{
    // Ko-fi – Spenden, Mitgliedschaften und Shop-Bestellungen über den GlowCast-Relay.
    //
    // Ko-fi sendet Webhooks nur an öffentliche Adressen. Deshalb trägt der Nutzer bei Ko-fi
    // die Relay-Adresse mit seinem geheimen Schlüssel ein; der Relay hebt die Webhooks
    // höchstens 15 Minuten auf, und der Client fragt sie wie bei Kick in kurzen Abständen ab.
    // Jede Nutzlast wird am Verification Token (Pruefwort) geprüft.
    public class KofiSpenden : Anbindung
    {
        public static string RelayAdresse = Produkt.KofiRelay;
        public static int AbrufMs = 5000;

        /// <summary>Geheimer Schlüssel in der Webhook-Adresse.</summary>
        public string Schluessel;
        /// <summary>„Verification Token“ aus den Webhook-Einstellungen bei Ko-fi.</summary>
        public string Pruefwort;

        // Kennungen schon gemeldeter Nachrichten – Ko-fi stellt einen Webhook auch mehrfach zu.
        private readonly HashSet<string> gesehen = new HashSet<string>();
        private readonly Queue<string> gesehenFolge = new Queue<string>();

        public KofiSpenden() { Name = "Ko-fi"; }

        /// <summary>Neuer geheimer Schlüssel: 32 Zufallsbytes, URL-tauglich (Base64url).</summary>
        public static string NeuerSchluessel()
        {
            byte[] b = new byte[32];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>Die Adresse, die der Nutzer bei Ko-fi als „Webhook URL“ einträgt.</summary>
        public static string WebhookAdresse(string schluessel)
        {
            return RelayAdresse + "/webhook/" + Uri.EscapeDataString(schluessel ?? "");
        }

        protected override async Task Laufen(CancellationToken tok)
        {
            string schluessel = (Schluessel ?? "").Trim(), pruefwort = (Pruefwort ?? "").Trim();
            if (pruefwort.Length == 0) throw new EndgueltigException(Sprache.T("Ko-fi-Verification-Token fehlt"));
            if (schluessel.Length == 0) throw new EndgueltigException(Sprache.T("Schlüssel fehlt"));
            HttpClient http = Netz.Client();

            long? seit = null;
            while (true)
            {
                tok.ThrowIfCancellationRequested();
                string url = RelayAdresse + "/ereignisse?schluessel=" + Uri.EscapeDataString(schluessel)
                    + (seit.HasValue ? "&seit=" + seit.Value.ToString(CultureInfo.InvariantCulture) : "");
                int code; string inhalt;
                using (var z = CancellationTokenSource.CreateLinkedTokenSource(tok))
                {
                    // The request gets 15 seconds; a cancel of our own token stays a cancel, the
                    // deadline becomes "no answer".
                    z.CancelAfter(15000);
                    HttpResponseMessage r;
                    try { r = await http.GetAsync(url, z.Token); }
                    catch (OperationCanceledException) { tok.ThrowIfCancellationRequested(); throw new Exception(Sprache.T("Relay antwortet nicht")); }
                    catch (HttpRequestException) { throw new Exception(Sprache.T("GlowCast-Relay nicht erreichbar")); }
                    using (r) { code = (int)r.StatusCode; inhalt = await r.Content.ReadAsStringAsync(); }
                }

                // The key is the only access: a refused key stays refused until a new address is
                // made and entered at Ko-fi.
                if (code == 401 || code == 409)
                    throw new EndgueltigException(Sprache.T("Relay lehnt den Zugang ab (Ko-fi-Token geändert? Dann „Neue Adresse“ erzeugen)"));
                if (code == 429) throw new Exception(Sprache.T("zu viele Abrufe beim Relay"));
                if (code != 200) throw new Exception(Sprache.T("Relay antwortet mit HTTP {0}", code));

                Dictionary<string, object> antwort;
                try { antwort = Json.Objekt(inhalt); }
                catch (Exception) { throw new Exception(Sprache.T("Antwort des Relays unlesbar")); }
                // As with Kick, the first poll only sets the cursor, so the backlog the relay
                // still holds is skipped and not replayed.
                if (seit.HasValue)
                    foreach (object o in Json.Hole(antwort, "ereignisse") as IList ?? new ArrayList())
                    {
                        Dictionary<string, object> d = Pruefen(o, pruefwort);
                        if (d != null) Verarbeiten(d);
                        else Protokoll.Schreibe("Ko-fi: Webhook ohne passenden Verification Token verworfen");
                    }
                double? zeiger = Json.Zahl(Json.Hole(antwort, "letzte"));
                if (zeiger.HasValue && zeiger.Value >= 0) seit = (long)zeiger.Value;
                Status(Zustand.Verbunden, "verbunden");
                await Task.Delay(AbrufMs, tok);
            }
        }

        /// <summary>
        /// Ein Eintrag des Relays → die Ko-fi-Nutzlast, wenn ihr verification_token dem
        /// Prüfwort gleicht; sonst null.
        /// </summary>
        public static Dictionary<string, object> Pruefen(object eintrag, string pruefwort)
        {
            var d = eintrag as Dictionary<string, object>;
            // Ko-fi posts the payload as JSON text in the form field "data"; the relay may pass
            // that text on as it came.
            if (d == null && eintrag is string s) { try { d = Json.Objekt(s); } catch (Exception) { } }
            if (d == null || string.IsNullOrEmpty(pruefwort)) return null;
            return Json.Str(d, "verification_token") == pruefwort ? d : null;
        }

        private void Verarbeiten(Dictionary<string, object> d)
        {
            string id = Json.Str(d, "message_id");
            if (!string.IsNullOrEmpty(id))
            {
                if (!gesehen.Add(id)) return;
                // The last 500 ids are kept; the relay holds nothing older than 15 minutes anyway.
                gesehenFolge.Enqueue(id);
                if (gesehenFolge.Count > 500) gesehen.Remove(gesehenFolge.Dequeue());
            }
            string typ = Json.Str(d, "type");
            string art = typ == "Subscription" ? Sprache.T("Ko-fi-Mitgliedschaft")
                : typ == "Shop Order" ? Sprache.T("Ko-fi-Shop") : null;
            // Commissions and unknown types are not reported.
            if (typ != "Donation" && art == null) return;
            // A supporter who chose "private" is shown without name and message.
            bool oeffentlich = Json.Hole(d, "is_public") as bool? != false;
            string text = oeffentlich ? Json.Str(d, "message") : null;
            if (art != null) text = string.IsNullOrEmpty(text) ? art : art + ": " + text;
            Nachrichten++;
            SpendeHilfe.Melden(oeffentlich ? Json.Str(d, "from_name") : null, SpendeHilfe.Betrag(Json.Hole(d, "amount")),
                Json.Str(d, "currency"), text, Name);
        }
    }
}
