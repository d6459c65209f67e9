/*
 * Tests the static helpers of the two donation sources. For StreamlabsSpenden it checks how
 * SocketEreignis splits a socket text frame into an event name and its data. For KofiSpenden it
 * checks key creation, the webhook address built from a key, and the token check, so no connection
 * is opened.
 */
using System.Collections.Generic;
using ElraVel;
using Xunit;

namespace GlowCast.Tests
{
    public class SpendenTests
    {
        [Fact]
        public void SocketEreignisLiestNameUndDaten()
        {
            // The data part comes back as a parsed object from which Json.Str reads a field.
            string name = StreamlabsSpenden.SocketEreignis("42[\"event\",{\"type\":\"donation\"}]", out object daten);
            Assert.Equal("event", name);
            Assert.Equal("donation", Json.Str(daten, "type"));
            // An event with no second array element yields its name and null data.
            Assert.Equal("authenticated", StreamlabsSpenden.SocketEreignis("42[\"authenticated\"]", out daten));
            Assert.Null(daten);
        }

        /// <summary>
        /// Each row must give null: a bare "40", extra digits between "42" and the array, and a
        /// first element that is not a string.
        /// </summary>
        [Theory]
        [InlineData("40")]
        [InlineData("421[\"event\",{}]")]
        [InlineData("42[1,{}]")]
        public void SocketEreignisUebergehtAnderes(string roh)
        {
            Assert.Null(StreamlabsSpenden.SocketEreignis(roh, out _));
        }

        [Fact]
        public void KofiSchluesselUndAdresse()
        {
            string a = KofiSpenden.NeuerSchluessel(), b = KofiSpenden.NeuerSchluessel();
            Assert.NotEqual(a, b);
            // Two calls must differ, and each key uses only letters, digits, '_' and '-', so it
            // fits in a URL path unescaped.
            Assert.Matches("^[A-Za-z0-9_-]{43}$", a);
            string url = KofiSpenden.WebhookAdresse(a);
            Assert.StartsWith("http", url);
            // The key must be the last path segment of the address.
            Assert.EndsWith("/" + a, url);
        }

        [Theory]
        [InlineData("geheim", true)]
        [InlineData("anders", false)]
        [InlineData("", false)]
        public void KofiPruefenVergleichtDasPruefwort(string pruefwort, bool echt)
        {
            var objekt = new Dictionary<string, object> { { "verification_token", "geheim" }, { "type", "Donation" } };
            // A non-null result means the token matched; an empty token must not match "geheim".
            Assert.Equal(echt, KofiSpenden.Pruefen(objekt, pruefwort) != null);
            // The relay may also pass on the raw JSON text of Ko-fi's "data" field.
            Assert.Equal(echt, KofiSpenden.Pruefen("{\"verification_token\":\"geheim\"}", pruefwort) != null);
        }

        [Fact]
        public void KofiPruefenVerwirftUnlesbares()
        {
            // Unreadable text and null must both give null rather than a result.
            Assert.Null(KofiSpenden.Pruefen("kein json", "geheim"));
            Assert.Null(KofiSpenden.Pruefen(null, "geheim"));
        }
    }
}
