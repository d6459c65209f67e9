using System;
using System.Collections.Generic;
using System.Linq;
using ElraVel;
using Xunit;

namespace GlowCast.Tests
{
    public class PlattformTests
    {
        [Theory]
        [InlineData("dQw4w9WgXcQ", "dQw4w9WgXcQ")]
        [InlineData(" https://www.youtube.com/watch?v=dQw4w9WgXcQ&t=5 ", "dQw4w9WgXcQ")]
        [InlineData("https://youtu.be/dQw4w9WgXcQ?si=x", "dQw4w9WgXcQ")]
        [InlineData("https://www.youtube.com/live/dQw4w9WgXcQ?feature=share", "dQw4w9WgXcQ")]
        [InlineData("https://www.youtube.com/watch?v=dQw4w9WgXcQQ", "")]
        [InlineData("https://www.youtube.com/@kanal", "")]
        [InlineData(null, "")]
        public void VideoIdAusLinkOderId(string ein, string aus)
        {
            Assert.Equal(aus, YouTube.VideoIdAus(ein));
        }

        [Fact]
        public void TwitchChatzeileMitEmotesUndAbzeichen()
        {
            var z = Twitch.Zeile.Lesen("@badges=moderator/1,subscriber/6,founder/0;color=#1E90FF;display-name=Anna\\sB;"
                + "emotes=25:8-12/1902:2-6;id=abc-1 :anna!anna@anna.tmi.twitch.tv PRIVMSG #kanal :\U0001F600 Keepo Kappa");
            Assert.Equal("PRIVMSG", z.Befehl);
            Assert.Equal("#kanal", z.Kanal);
            var chat = Twitch.ChatAus(z);
            Assert.Equal("tw-abc-1", chat["id"]);
            Assert.Equal("Anna B", chat["name"]);
            Assert.Equal("#1E90FF", chat["farbe"]);
            Assert.Equal(new[] { "moderator", "abonnent" }, (List<string>)chat["abzeichen"]);
            // Positions count the emoji as one character, and the list runs front to back.
            var emotes = (List<Dictionary<string, object>>)chat["emotes"];
            Assert.Equal(new[] { 2, 8 }, emotes.Select(e => (int)e["von"]));
            Assert.Equal("https://static-cdn.jtvnw.net/emoticons/v2/1902/default/dark/1.0", emotes[0]["url"]);
        }

        // CLEARCHAT names the login; chat.html removes lines by it, whatever the display name.
        [Fact]
        public void TwitchChatzeileTraegtDenLogin()
        {
            var chat = Twitch.ChatAus(Twitch.Zeile.Lesen("@display-name=\u3086\u304D :yuki_01!yuki_01@yuki_01.tmi.twitch.tv PRIVMSG #k :hallo"));
            Assert.Equal("\u3086\u304D", chat["name"]);
            Assert.Equal("yuki_01", chat["login"]);
        }

        [Fact]
        public void TwitchEmotesHinterDemSchnittFallenWeg()
        {
            var lang = Twitch.ChatAus(Twitch.Zeile.Lesen("@emotes=25:499-503 :a!a@a PRIVMSG #k :" + new string('a', 498) + " Kappa"));
            Assert.Empty((List<Dictionary<string, object>>)lang["emotes"]);
            var me = Twitch.ChatAus(Twitch.Zeile.Lesen("@emotes=25:0-4 :a!a@a PRIVMSG #k :\u0001ACTION Kappa\u0001"));
            Assert.Equal("Kappa", me["text"]);
            Assert.Single((List<Dictionary<string, object>>)me["emotes"]);
        }

        [Theory]
        [InlineData("@display-name=G;login=g;msg-id=subgift;msg-param-community-gift-id=7 :tmi.twitch.tv USERNOTICE #k", null, null, null)]
        [InlineData("@display-name=G;login=g;msg-id=subgift :tmi.twitch.tv USERNOTICE #k", "geschenk", 1.0, null)]
        [InlineData("@login=ananonymousgifter;msg-id=submysterygift;msg-param-mass-gift-count=5 :tmi.twitch.tv USERNOTICE #k", "geschenk", 5.0, null)]
        [InlineData("@display-name=Raider;login=raider;msg-id=raid;msg-param-login=raider;msg-param-viewerCount=42 :tmi.twitch.tv USERNOTICE #k", "raid", 42.0, "raider")]
        [InlineData("@bits=100;display-name=X :x!x@x PRIVMSG #k :Cheer100 gg", "bits", 100.0, null)]
        [InlineData("@display-name=X :x!x@x PRIVMSG #k :gg", null, null, null)]
        public void TwitchAlerts(string zeile, string art, double? menge, string login)
        {
            var alert = Twitch.AlertAus(Twitch.Zeile.Lesen(zeile));
            Assert.Equal(art, alert == null ? null : alert["art"]);
            if (alert == null) return;
            Assert.Equal(menge, alert["menge"]);
            Assert.Equal(login, Json.Str(alert, "login"));
        }

        [Fact]
        public void YouTubeSeiteWirdAbgebildet()
        {
            var seite = Json.Objekt(@"{""items"":[
                {""id"":""m1"",""snippet"":{""type"":""textMessageEvent"",""textMessageDetails"":{""messageText"":""hallo""}},
                 ""authorDetails"":{""displayName"":""Eva"",""isChatOwner"":true,""isChatSponsor"":true}},
                {""snippet"":{""type"":""superChatEvent"",""superChatDetails"":{""amountMicros"":""5000000"",""currency"":""eur"",""userComment"":""danke""}},
                 ""authorDetails"":{""displayName"":""Tom""}},
                {""snippet"":{""type"":""memberMilestoneChatEvent"",""memberMilestoneChatDetails"":{""memberMonth"":12}},""authorDetails"":{""displayName"":""Mia""}},
                {""snippet"":{""type"":""pollEvent""}},
                {""snippet"":{""type"":""messageDeletedEvent"",""messageDeletedDetails"":{""deletedMessageId"":""m1""}}},
                {""snippet"":{""type"":""userBannedEvent"",""userBannedDetails"":{""bannedUserDetails"":{""displayName"":""Troll""}}}}]}");
            var m = YouTube.Abbilden(seite);
            Assert.Equal(new[] { "chat", "alert", "alert", "chat-loeschen", "chat-loeschen" }, m.Select(p => p.Key));
            Assert.Equal("yt-m1", m[0].Value["id"]);
            Assert.Equal(new[] { "broadcaster", "abonnent" }, (List<string>)m[0].Value["abzeichen"]);
            Assert.Equal(5.0, m[1].Value["menge"]);
            Assert.Equal("EUR", m[1].Value["waehrung"]);
            Assert.Equal(12, m[2].Value["monate"]);
            Assert.Equal("yt-m1", m[3].Value["id"]);
            Assert.Equal("Troll", m[4].Value["name"]);
        }

        [Theory]
        [InlineData(403, "{\"error\":{\"errors\":[{\"reason\":\"quotaExceeded\"}]}}", "Tageskontingent aufgebraucht – morgen wieder (Mitternacht US-Westküste)", true)]
        [InlineData(400, "{\"error\":{\"errors\":[{\"reason\":\"badRequest\"}],\"details\":[{\"reason\":\"API_KEY_INVALID\"}]}}", "API-Schlüssel ungültig", true)]
        [InlineData(403, "{\"error\":{\"errors\":[{\"reason\":\"liveChatEnded\"}]}}", "Livechat beendet", true)]
        [InlineData(403, "{\"error\":{\"errors\":[{\"reason\":\"liveChatDisabled\"}]}}", "Livechat ist deaktiviert", false)]
        [InlineData(500, "kein JSON", "YouTube lehnt ab (HTTP {0})", false)]
        public void YouTubeFehlerTexte(int code, string koerper, string schluessel, bool endgueltig)
        {
            Exception ex = YouTube.Fehler(code, koerper);
            Assert.Equal(Sprache.T(schluessel, code), ex.Message);
            Assert.Equal(endgueltig, ex is EndgueltigException);
        }
    }
}
