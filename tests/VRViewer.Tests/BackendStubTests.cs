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
    /// The backend stand-in on a free loopback port: the class code lookup the three callers make, and the files
    /// the patch storage serves.
    /// </summary>
    public sealed class BackendStubTests : IDisposable
    {
        private readonly string _folder = Directory.CreateTempSubdirectory("backend").FullName;
        private readonly HttpClient _client = new();
        private readonly BackendServer _server;

        public BackendStubTests()
        {
            File.WriteAllText(Path.Combine(_folder, "vr_viewer_config.json"), "{\"versions\":[]}");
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

        [Fact]
        public async Task KnownClassCodeAnswersItsMediaServer()
        {
            var response = await Lookup("{\"class_code\":\"ABC123\"}");

            Assert.Equal(200, response.return_code);
            Assert.Equal(1, response.data.result_code);
            Assert.Equal("127.0.0.1", response.data.access_host);
            Assert.Equal(7880, response.data.access_port);
        }

        [Fact]
        public async Task UnknownClassCodeAnswersResultTwoWithAMessage()
        {
            var response = await Lookup("{\"class_code\":\"ZZZ999\"}");

            Assert.Equal(200, response.return_code);
            Assert.Equal(2, response.data.result_code);
            Assert.NotEmpty(response.data.result_message);
        }

        [Theory]
        [InlineData("{}")]
        [InlineData("{\"classCode\":\"ABC123\"}")]
        public async Task BodyWithoutClassCodeAnswersAnotherReturnCode(string body)
        {
            var response = await Lookup(body);

            Assert.NotEqual(200, response.return_code);
        }

        [Fact]
        public async Task GetServesFilesFromTheFolderAnd404OtherPaths()
        {
            Assert.Equal("{\"versions\":[]}", await _client.GetStringAsync(new Uri(_server.BaseAddress, "vr_viewer_config.json")));

            using var missing = await _client.GetAsync(new Uri(_server.BaseAddress, "missing.json"));
            Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        }
    }
}
