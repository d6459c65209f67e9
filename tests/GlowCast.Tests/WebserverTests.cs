/*
 * Starts real Webserver instances on localhost and checks how they pick ports and report shutdown,
 * plus the HTTP status they return for rejected requests. It also checks the two static helpers
 * that build an SSE message and a blocked page. Each server is stopped in finally so a failing
 * test leaves none running.
 */
using System.Collections.Generic;
using System.Net;
using System.Text;
using ElraVel;
using Xunit;

namespace GlowCast.Tests
{
    public class WebserverTests
    {
        [Fact]
        public void StartenNimmtDenNaechstenFreienPort()
        {
            var a = new Webserver(null);
            var b = new Webserver(null);
            try
            {
                a.Starten();
                b.Starten();
                Assert.True(a.Laeuft && b.Laeuft);
                // The range begins at a.Port + 1, so the second server may skip ports that are
                // taken but must never go lower.
                Assert.InRange(b.Port, a.Port + 1, Webserver.LetzterPort);
                Assert.Equal("http://localhost:" + b.Port + "/", b.Adresse);
            }
            finally { a.Beenden(); b.Beenden(); }
            // After Beenden the server reports itself stopped and its port as zero or below.
            Assert.False(a.Laeuft);
            Assert.True(a.Port <= 0);
        }

        /// <summary>
        /// Columns are method, path, content type, body length and expected status: wrong method,
        /// GET on ereignis, a text body, a 40000-byte body, a "~" path, and an unknown sound file.
        /// </summary>
        [Theory]
        [InlineData("DELETE", "start.html", null, 0, 405)]
        [InlineData("GET", "ereignis", null, 0, 405)]
        [InlineData("POST", "ereignis", "text/plain", 2, 415)]
        [InlineData("POST", "ereignis", "application/json", 40000, 413)]
        [InlineData("GET", "a~1/b.html", null, 0, 400)]
        [InlineData("GET", "tts/unbekannt.wav", null, 0, 404)]
        public void AnfragenWerdenGeprueft(string methode, string weg, string typ, int laenge, int code)
        {
            var w = new Webserver(null);
            w.Starten();
            try
            {
                var a = (HttpWebRequest)WebRequest.Create(w.Adresse + weg);
                a.Method = methode;
                // A body is sent only when a type is given, so the GET and DELETE rows send none.
                if (typ != null)
                {
                    a.ContentType = typ;
                    using (var s = a.GetRequestStream()) s.Write(new byte[laenge], 0, laenge);
                }
                HttpWebResponse r;
                try { r = (HttpWebResponse)a.GetResponse(); }
                catch (WebException ex) { r = (HttpWebResponse)ex.Response; }
                Assert.Equal(code, (int)r.StatusCode);
            }
            finally { w.Beenden(); }
        }

        [Fact]
        public void NachrichtIstEinSseEreignis()
        {
            string n = Encoding.UTF8.GetString(Webserver.Nachricht("chat", new Dictionary<string, object> { { "text", "a\nb" } }));
            // The newline inside the text must be escaped by the JSON encoding, so the data line
            // stays single and the message ends with the blank line that closes an SSE event.
            Assert.Equal("event: chat\ndata: {\"text\":\"a\\nb\"}\n\n", n);
        }

        [Fact]
        public void SperrseiteMaskiertDenPfad()
        {
            // The requested path is put into an HTML page, so "<x>" must not appear there
            // unescaped.
            Assert.DoesNotContain("<x>", Webserver.Sperrseite("varianten/<x>/stil.css"));
        }
    }
}
