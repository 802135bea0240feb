using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Backend;
using Newtonsoft.Json;
using Telbenix.Client;
using Xunit;

namespace VRViewer.Tests
{
    /// <summary>
    /// The backend stand-in on a free loopback port: a lookup without <c>class_code</c> (the names the lobby and the
    /// registration once sent) is refused. The answered lookups and files are in BackendFlowTests.
    /// </summary>
    public sealed class BackendStubTests : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory("backend").FullName;
        private readonly HttpClient _client = new();
        private readonly BackendServer _server;

        public BackendStubTests()
        {
            _server = new BackendServer(0, new Dictionary<string, (string host, int port)> { ["ABC123"] = ("127.0.0.1", 7880) }, _folder, TextWriter.Null);
            _server.Start();
        }

        public void Dispose()
        {
            _server.Dispose();
            _client.Dispose();
            Directory.Delete(_folder, true);
        }

        private async Task<Response_GetAppAccessInfo> Lookup(string body)
        {
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await _client.PostAsync(new Uri(_server.BaseAddress, "cert/app/GetAppAccessInfo"), content);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JsonConvert.DeserializeObject<Response_GetAppAccessInfo>(await response.Content.ReadAsStringAsync());
        }

        [Theory]
        [InlineData("{}")]
        [InlineData("{\"classCode\":\"ABC123\"}")]
        public async Task BodyWithoutClassCodeAnswersAnotherReturnCode(string body)
        {
            var response = await Lookup(body);

            Assert.NotEqual(200, response.return_code);
        }
    }
}
