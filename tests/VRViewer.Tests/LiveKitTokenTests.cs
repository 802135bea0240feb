using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LiveKitServer;
using Newtonsoft.Json.Linq;
using Telbenix.Client;
using Xunit;

namespace VRViewer.Tests
{
    /// <summary>
    /// The access token src's LiveKitTokenGenerator makes, called as ClientVRViewerLiveKitService calls it, and the
    /// media server stand-in's checks of it.
    /// </summary>
    public sealed class LiveKitTokenTests : IDisposable
    {
        private const string KEY = "devkey";
        private const string SECRET = "devsecret";

        private readonly MediaServer _server = new(0, KEY, SECRET, System.IO.TextWriter.Null);

        public LiveKitTokenTests() => _server.Start();

        public void Dispose() => _server.Dispose();

        private static string Token(string key, string secret, TimeSpan expiration) =>
            new LiveKitTokenGenerator(key, secret).GenerateToken("ABC123", "viewer-1", "Viewer_127.0.0.1",
                new Dictionary<string, string> { { "deviceModel", "windows" } }, false, true, expiration);

        private static byte[] FromBase64Url(string text) =>
            Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/').PadRight(text.Length + (4 - text.Length % 4) % 4, '='));

        /// <summary>Connects with the token and returns the server's first message and the room's members then.</summary>
        private async Task<(JObject message, IReadOnlyList<string> members)> Connect(string token)
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            using var socket = new ClientWebSocket();
            await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{_server.Port}/rtc?access_token={token}"), timeout.Token);
            var buffer = new byte[16384];
            var result = await socket.ReceiveAsync(buffer, timeout.Token);
            return (JObject.Parse(Encoding.UTF8.GetString(buffer, 0, result.Count)), _server.Members("ABC123"));
        }

        [Fact]
        public void TokenIsSignedWithTheSecretAndCarriesTheViewersGrant()
        {
            var parts = Token(KEY, SECRET, TimeSpan.FromHours(24)).Split('.');

            var signature = HMACSHA256.HashData(Encoding.UTF8.GetBytes(SECRET), Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]));
            Assert.Equal(signature, FromBase64Url(parts[2]));
            var payload = JObject.Parse(Encoding.UTF8.GetString(FromBase64Url(parts[1])));
            Assert.Equal(KEY, (string)payload["iss"]);
            Assert.Equal("viewer-1", (string)payload["sub"]);
            Assert.Equal("Viewer_127.0.0.1", (string)payload["name"]);
            Assert.Equal("windows", (string)payload["attributes"]["deviceModel"]);
            Assert.Equal("ABC123", (string)payload["video"]["room"]);
            Assert.True((bool)payload["video"]["roomJoin"]);
            Assert.False((bool)payload["video"]["canPublish"]);
            Assert.True((bool)payload["video"]["canSubscribe"]);
            Assert.True((long)payload["exp"] > DateTimeOffset.UtcNow.AddHours(23).ToUnixTimeSeconds());
        }

        [Fact]
        public async Task MediaServerAcceptsAGoodTokenIntoItsRoom()
        {
            var (message, members) = await Connect(Token(KEY, SECRET, TimeSpan.FromHours(24)));

            Assert.Equal("joined", (string)message["type"]);
            Assert.Equal("ABC123", (string)message["room"]);
            Assert.Equal(new[] { "viewer-1" }, members);
        }

        [Theory]
        [InlineData(KEY, "wrong-secret", 24 * 3600, "invalid token signature")]
        [InlineData("other-key", SECRET, 24 * 3600, "unknown API key (iss)")]
        [InlineData(KEY, SECRET, -60, "token expired")]
        public async Task MediaServerRefusesABadToken(string key, string secret, int expiresInSeconds, string reason)
        {
            var (message, members) = await Connect(Token(key, secret, TimeSpan.FromSeconds(expiresInSeconds)));

            Assert.Equal("error", (string)message["type"]);
            Assert.Equal(reason, (string)message["message"]);
            Assert.Empty(members);
        }
    }
}
