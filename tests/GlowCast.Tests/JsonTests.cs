using System.Collections.Generic;
using ElraVel;
using Xunit;

namespace GlowCast.Tests
{
    public class JsonTests
    {
        [Fact]
        public void ObjektLiestNurObjekte()
        {
            var o = Json.Objekt("{\"a\":{\"b\":[1,2]},\"n\":\"1.5\"}");
            Assert.NotNull(o);
            Assert.Null(Json.Objekt("[1,2]"));
            Assert.Equal(1.5, Json.Zahl(o["n"]));
            Assert.Null(Json.Zahl(true));
            Assert.Null(Json.Hole(o, "a.c"));
            Assert.Equal("x", Json.Str(Json.Objekt(Json.Text(new Dictionary<string, object> { { "k", "x" } })), "k"));
        }

        [Theory]
        [InlineData("#a1f", "#AA11FF")]
        [InlineData("00e5ff", "#00E5FF")]
        [InlineData("#12345", null)]
        [InlineData(" rot ", null)]
        public void FarbeNimmtNurHex(string ein, string aus)
        {
            Assert.Equal(aus, Json.Farbe(ein));
        }
    }
}
