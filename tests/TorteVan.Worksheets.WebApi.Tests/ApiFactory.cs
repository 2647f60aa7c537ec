using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using worksheets3_web_api;
using Xunit;

namespace TorteVan.Worksheets.WebApi.Tests
{
    /// <summary>
    /// Runs the real Startup in process, with the lite-mode files in a folder of its own.
    /// </summary>
    public class ApiFactory : WebApplicationFactory<Program>
    {
        private readonly string _liteFolder = Path.Combine(Path.GetTempPath(), "worksheets-tests-" + Guid.NewGuid().ToString("N"));

        protected override void ConfigureWebHost(IWebHostBuilder builder)
        {
            builder.ConfigureAppConfiguration(c => c.AddInMemoryCollection(new Dictionary<string, string>
            {
                ["lite-mode-files-path"] = _liteFolder
            }));
        }

        /// <summary>
        /// Registers the user, logs in and returns a client that sends the user's token.
        /// </summary>
        public async Task<HttpClient> CreateUserClient(string userName)
        {
            var client = CreateClient();
            var register = await client.PostAsJsonAsync("authentication/register",
                new { username = userName, password = "secret", email = userName + "@example.com" });
            Assert.True(register.IsSuccessStatusCode);
            var login = await client.PostAsJsonAsync("authentication/authenticate", new { username = userName, password = "secret" });
            var token = (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return client;
        }

        /// <summary>
        /// A connection to the local PostgreSQL test database; PGHOST, PGPORT, PGUSER, PGPASSWORD
        /// and PGDATABASE override the defaults that tests/run-tests.sh sets up.
        /// </summary>
        public static object PostgreSqlConnection(string connectionName)
        {
            string Env(string name, string value) => Environment.GetEnvironmentVariable(name) ?? value;
            return new
            {
                connectionName,
                connectionType = "PostgreSql",
                connectionConfig = new
                {
                    serverName = Env("PGHOST", "127.0.0.1") + ":" + Env("PGPORT", "5432"),
                    databaseName = Env("PGDATABASE", "worksheets_test"),
                    userName = Env("PGUSER", "worksheets"),
                    password = Env("PGPASSWORD", "worksheets")
                }
            };
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (Directory.Exists(_liteFolder))
            {
                Directory.Delete(_liteFolder, true);
            }
        }
    }

    /// <summary>
    /// Tests of the SQL routes: before each test, a new user with a saved PostgreSQL connection.
    /// </summary>
    public abstract class PostgreSqlRoutesTests : IClassFixture<ApiFactory>, IAsyncLifetime
    {
        private readonly string _connectionName;

        protected PostgreSqlRoutesTests(ApiFactory factory, string connectionName)
        {
            Factory = factory;
            _connectionName = connectionName;
        }

        protected ApiFactory Factory { get; }

        protected HttpClient Client { get; private set; }

        public virtual async Task InitializeAsync()
        {
            Client = await Factory.CreateUserClient("user" + Guid.NewGuid().ToString("N")[..8]);
            var save = await Client.PostAsJsonAsync("api/sql/db-connection", ApiFactory.PostgreSqlConnection(_connectionName));
            Assert.True(save.IsSuccessStatusCode, await save.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Runs SQL on the test's connection and returns its rows as items.
        /// </summary>
        protected async Task<JsonElement> Execute(string sql, HttpClient client = null)
        {
            var response = await (client ?? Client).PostAsJsonAsync($"sql-data-api/{_connectionName}/execute?$output=items", new { sql });
            Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
            return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("items");
        }

        public Task DisposeAsync()
        {
            return Task.CompletedTask;
        }
    }
}
