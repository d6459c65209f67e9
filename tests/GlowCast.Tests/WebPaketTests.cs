/*
 * Tests WebPaket's path handling and page lookup. Normalisieren must turn request paths into one
 * relative form or refuse them with null. After Laden, every page the program refers to must be
 * readable. The Stream Deck plugin archive must sit as a resource in the same assembly.
 */
using ElraVel;
using Xunit;

namespace GlowCast.Tests
{
    public class WebPaketTests
    {
        /// <summary>
        /// The first row shows doubled slashes, "." segments and backslashes being folded into
        /// "a/b/c.html". Every other row must be refused: a bare slash, a parent segment, a short
        /// 8.3-style name with "~", a drive letter, a trailing dot or space, and a control
        /// character.
        /// </summary>
        [Theory]
        [InlineData("a//./b\\c.html", "a/b/c.html")]
        [InlineData("/", null)]
        [InlineData("../geheim.txt", null)]
        [InlineData("STARTS~1.HTM", null)]
        [InlineData("C:/Windows/win.ini", null)]
        [InlineData("start.html.", null)]
        [InlineData("start.html ", null)]
        [InlineData("a\u0001b.html", null)]
        public void NormalisierenLehntFremdePfadeAb(string pfad, string erwartet)
        {
            Assert.Equal(erwartet, WebPaket.Normalisieren(pfad));
        }

        // Die Seiten, die der Code nennt (ObsPlan-Quellen, Lizenz.PremiumSeiten, die Adresszeilen
        // des Studios) – hier selbst genannt, weil diese Klassen unter Mono nicht laden.
        [Fact]
        public void PaketEnthaeltDieGenanntenSeiten()
        {
            WebPaket.Laden();
            // WebPaket.Quelle is passed as the failure message, so a failed load shows its value.
            Assert.True(WebPaket.Da, WebPaket.Quelle);
            // A non-null result counts as present; the file name is the failure message, so a
            // failing run names the missing page.
            foreach (string datei in new[] { "index.html", "start.html", "pause.html", "ende.html", "chat.html", "alerts.html",
                "labels.html", "dock.html", "gemeinsam/glowcast.js", "gemeinsam/glowcast.css", "gemeinsam/texte.json",
                "varianten/synthwave/stil.css", "ingame.html", "hype.html", "ereignisse.html", "ziel.html", "uebergang.html",
                "hypetrain.html", "umfrage.html", "grafik.html", "stimmung.html", "musik.html", "timer.html", "shoutout.html",
                "werbung.html", "emotewand.html", "bestenliste.html", "tauziehen.html", "level.html", "quest.html", "story.html",
                "ruhmeshalle.html", "bingo.html", "zeitkapsel.html", "pixelwand.html", "boss.html", "welt.html", "battle.html",
                "clip.html", "untertitel.html" })
                Assert.True(WebPaket.Lesen(datei) != null, datei);
        }

        // StudioFenster.StreamDeckInstallieren packt den Ordner des Plugins aus der Ressource "streamdeck.zip" um.
        [Fact]
        public void StreamDeckPluginIstEingebettet()
        {
            // The resource name must match exactly, and the manifest must lie inside the plugin's
            // folder rather than at the archive root.
            using (var s = typeof(WebPaket).Assembly.GetManifestResourceStream("streamdeck.zip"))
            using (var zip = new System.IO.Compression.ZipArchive(s))
                Assert.NotNull(zip.GetEntry("com.glowcast.streamdeck.sdPlugin/manifest.json"));
        }
    }
}
