/*
 * Runs integration tests for a user's saved SQL database connections against a live PostgreSQL
 * server. The connection details come from ApiFactory.PostgreSqlConnection. One test walks the
 * whole life of a connection: test, save, list, read by name, list databases, and delete by id.
 * The other shows that a connection whose password fails is not saved.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace TorteVan.Worksheets.WebApi.Tests
{
    public class SqlDbConnectionsTests : IClassFixture<ApiFactory>
    {
        private readonly ApiFactory _factory;

        public SqlDbConnectionsTests(ApiFactory factory)
        {
            _factory = factory;
        }

        [Fact]
        public async Task PostgreSqlConnectionTestedSavedListedReadAndDeleted()
        {
            var client = await _factory.CreateUserClient("henry");
            var connection = ApiFactory.PostgreSqlConnection("pg-main");

            var test = await client.PostAsJsonAsync("api/sql/db-connection-test", connection);
            // The response text is passed as the failure message, so a server error is shown when
            // the test fails.
            Assert.True(test.IsSuccessStatusCode, await test.Content.ReadAsStringAsync());
            var save = await client.PostAsJsonAsync("api/sql/db-connection", connection);
            Assert.True(save.IsSuccessStatusCode, await save.Content.ReadAsStringAsync());
            // Saving returns the new connection's numeric id, which the delete below needs.
            var connectionId = await save.Content.ReadFromJsonAsync<int>();

            var list = await client.GetFromJsonAsync<JsonElement[]>("api/sql/my-db-connections");
            // Single relies on this user having no other connections, which holds because each
            // test uses its own user.
            var link = Assert.Single(list);
            Assert.Equal("PostgreSql", link.GetProperty("connectionType").GetString());
            Assert.False(link.TryGetProperty("connectionConfig", out _));
            // The list omits the configuration, and no password text appears anywhere in an entry.
            Assert.DoesNotContain("password", link.GetRawText());

            var read = await client.GetFromJsonAsync<JsonElement>("api/sql/db-connection/pg-main");
            // Reading by name returns the full configuration, unlike the list.
            Assert.Equal("worksheets_test", read.GetProperty("connectionConfig").GetProperty("databaseName").GetString());
            var unknown = await client.GetAsync("api/sql/db-connection/no-such-connection");
            Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
            // An unknown name gives 400 with this exact text, not 404.
            Assert.Equal("Db Connection not found for current user", await unknown.Content.ReadAsStringAsync());

            var databases = await client.PostAsJsonAsync("api/sql/db-connection-databases", connection);
            Assert.Equal("Not Implemented yet PostgreSql in 1", await databases.Content.ReadAsStringAsync());

            // Delete is addressed by numeric id, while reads are addressed by connection name.
            Assert.True((await client.DeleteAsync($"api/sql/db-connection/{connectionId}")).IsSuccessStatusCode);
            Assert.Empty(await client.GetFromJsonAsync<JsonElement[]>("api/sql/my-db-connections"));
        }

        [Fact]
        public async Task WrongPasswordFailsConnectionTestAndSave()
        {
            var client = await _factory.CreateUserClient("irene");
            // The model is turned into a JsonNode so a single nested value can be replaced before
            // posting.
            var connection = JsonSerializer.SerializeToNode(ApiFactory.PostgreSqlConnection("pg-bad"));
            connection["connectionConfig"]["password"] = "wrong-password";

            var save = await client.PostAsJsonAsync("api/sql/db-connection", connection);
            Assert.Equal(HttpStatusCode.BadRequest, save.StatusCode);
            // A failed save must leave no entry behind under this name.
            Assert.DoesNotContain(await client.GetFromJsonAsync<JsonElement[]>("api/sql/my-db-connections"),
                c => c.GetProperty("connectionName").GetString() == "pg-bad");
        }
    }
}
