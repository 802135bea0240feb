/*
 * Checks one access token built the way the viewer service builds it. The signature must equal an
 * HMAC-SHA256 over the header and payload keyed by the secret. The payload must carry the issuer
 * key, identity, name, device attribute and room, with a subscribe-only video grant lasting about
 * a day.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using Telbenix.Client;
using Xunit;

namespace VRViewer.Tests
{
    /// <summary>The access token src's LiveKitTokenGenerator makes, called as ClientVRViewerLiveKitService calls it.</summary>
    public sealed class LiveKitTokenTests
    {
        private const string KEY = "devkey";
        private const string SECRET = "devsecret";

        /// <summary>
        /// Swaps the URL-safe base64 alphabet back and restores the stripped padding. A
        /// 10-character part gets (4 - 10 % 4) % 4 = 2 '=' signs; an 8-character part gets none.
        /// </summary>
        private static byte[] FromBase64Url(string text) =>
            Convert.FromBase64String(text.Replace('-', '+').Replace('_', '/').PadRight(text.Length + (4 - text.Length % 4) % 4, '='));

        [Fact]
        public void TokenIsSignedWithTheSecretAndCarriesTheViewersGrant()
        {
            var parts = new LiveKitTokenGenerator(KEY, SECRET).GenerateToken("ABC123", "viewer-1", "Viewer_127.0.0.1",
                new Dictionary<string, string> { { "deviceModel", "windows" } }, false, true, TimeSpan.FromHours(24)).Split('.');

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
            // The token is issued for 24 hours, so its expiry must still lie more than 23 hours
            // ahead.
            Assert.True((long)payload["exp"] > DateTimeOffset.UtcNow.AddHours(23).ToUnixTimeSeconds());
        }
    }
}
