using ElraVel;
using Xunit;

namespace GlowCast.Tests
{
    public class WebPaketTests
    {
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
    }
}
