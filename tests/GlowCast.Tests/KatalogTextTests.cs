using ElraVel;
using Xunit;

// Tests set the shared UI language (Sprache.Aktuell) and bind ports: they run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GlowCast.Tests
{
    public class KatalogTextTests
    {
        // Anzeige folgt der Sprache der Oberfläche; fehlt der Text dort, gilt Englisch, dann Deutsch.
        [Theory]
        [InlineData("de", "Hallo", "Hello", "Hola", "Hallo")]
        [InlineData("es", "Hallo", "Hello", "Hola", "Hola")]
        [InlineData("es", "Hallo", "Hello", "", "Hello")]
        [InlineData("fr", "Hallo", "Hello", "Hola", "Hello")]
        [InlineData("en", "Hallo", "", "Hola", "Hallo")]
        public void AnzeigeFaelltWieSpracheZurueck(string sprache, string de, string en, string es, string erwartet)
        {
            var k = new KatalogText { De = de, En = en };
            k.Weitere["es"] = es;
            try
            {
                Sprache.Aktuell = sprache;
                Assert.Equal(erwartet, k.Anzeige);
            }
            finally { Sprache.Aktuell = "de"; }
        }
    }
}
