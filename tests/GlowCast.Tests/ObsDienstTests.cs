using System;
using System.Linq;
using System.Threading.Tasks;
using ElraVel;
using Xunit;

namespace GlowCast.Tests
{
    /// <summary>
    /// Only the Studio-Vorschau loads under Mono: outside it ObsDienst reads obs.json through
    /// Speicher, and the connection reaches Protokoll and Lizenz.
    /// </summary>
    public class ObsDienstTests
    {
        [Fact]
        public async Task VorschauWechseltDieSzeneNurBeiSich()
        {
            var obs = new ObsDienst(null, true);
            string gemeldet = null;
            obs.SzeneGewechselt += n => gemeldet = n;

            Assert.True(obs.Verbunden);
            Assert.False(obs.Verbindung.Bereit);
            Assert.Equal(ObsPlan.Szenen.Select(s => s.Name), obs.SzenenListe);
            Assert.True(ObsPlan.Szenen.All(obs.SzeneEingerichtet));

            string text = await obs.SzeneWechseln("pause", false);
            string pause = ObsPlan.SzeneMitId("pause").Name;
            Assert.Equal(pause, obs.ProgrammSzene);
            Assert.Equal(pause, gemeldet);
            Assert.Contains(pause, text);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("")]
        [InlineData("gibtsnicht")]
        public async Task UnbekannteSzeneWirdAbgelehnt(string id)
        {
            var obs = new ObsDienst(null, true);
            var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => obs.SzeneWechseln(id, true));
            Assert.Equal(Sprache.T("Unbekannte Szene"), ex.Message);
            Assert.Equal(ObsPlan.Szenen[0].Name, obs.ProgrammSzene);
        }

        [Fact]
        public void AendernNormalisiertUndMeldet()
        {
            var obs = new ObsDienst(null, true);
            int meldungen = 0;
            obs.Geaendert += () => meldungen++;

            obs.Aendern(e => { e.port = 0; e.host = "  "; e.wacheMikroSek = 1; });

            Assert.Equal(4455, obs.Einst.port);
            Assert.Equal("localhost", obs.Einst.host);
            Assert.Equal(5, obs.Einst.wacheMikroSek);
            Assert.Equal(1, meldungen);
            Assert.Equal(Zustand.Aus, obs.Verbindung.Zustand);
        }
    }
}
