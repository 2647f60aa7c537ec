/*
 * Runs integration tests against the web API in local mode through in-process HTTP clients from
 * ApiFactory. They cover version info, registration and login, permission checks, app and app-file
 * storage, scheduled tasks and the Swagger document. The class fixture shares one ApiFactory, and
 * so one server and one files folder, across every test in the class. Each test therefore works
 * under its own user name, which keeps the tests independent of one another's order.
 * CreateUserClient returns a client already signed in as that user, while CreateClient is
 * anonymous.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace TorteVan.Worksheets.WebApi.Tests
{
    public class LiteModeTests : IClassFixture<ApiFactory>
    {
        private readonly ApiFactory _factory;

        public LiteModeTests(ApiFactory factory)
        {
            _factory = factory;
        }

        [Fact]
        public async Task VersionAndModeInfo()
        {
            var client = _factory.CreateClient();
            var info = await client.GetFromJsonAsync<JsonElement>("api/info/version-info");
            // The version string is pinned exactly, so changing the reported version means
            // updating this test.
            Assert.Equal("3.0.0", info.GetProperty("version").GetString());
            // api-mode answers with plain text rather than JSON.
            Assert.Equal("local", await client.GetStringAsync("api/info/api-mode"));
        }

        [Fact]
        public async Task RegisterRefusesShortNameShortPasswordAndBadEmail()
        {
            var client = _factory.CreateClient();
            var ok = await client.PostAsJsonAsync("authentication/register",
                new { username = "bob", password = "secret", email = "bob@example.com", firstName = "Bob" });
            var user = await ok.Content.ReadFromJsonAsync<JsonElement>();
            Assert.Equal("bob", user.GetProperty("userName").GetString());
            // The registration response echoes the user, but its pwd property is serialized as
            // null, so the password is never sent back.
            Assert.Equal(JsonValueKind.Null, user.GetProperty("pwd").ValueKind);

            var shortName = await client.PostAsJsonAsync("authentication/register", new { username = "bo", password = "secret", email = "b@example.com" });
            // Error texts are compared exactly; a three-letter name passed above while two letters
            // fail here.
            Assert.Equal("Incorrect UserName provided", await shortName.Content.ReadAsStringAsync());
            var shortPassword = await client.PostAsJsonAsync("authentication/register", new { username = "bob2", password = "se", email = "b@example.com" });
            Assert.Equal("Incorrect Password provided", await shortPassword.Content.ReadAsStringAsync());
            var badEmail = await client.PostAsJsonAsync("authentication/register", new { username = "bob3", password = "secret", email = "example.com" });
            // Only the status is checked for a malformed email, not the message.
            Assert.Equal(HttpStatusCode.BadRequest, badEmail.StatusCode);
        }

        [Fact]
        public async Task LoginGivesTokenForCurrentUserAndRefusesWrongPassword()
        {
            var client = await _factory.CreateUserClient("carol");
            var user = await client.GetFromJsonAsync<JsonElement>("authentication/user");
            Assert.Equal("carol", user.GetProperty("userName").GetString());

            var wrong = await client.PostAsJsonAsync("authentication/authenticate", new { username = "carol", password = "wrong" });
            // A wrong password gives 400, not 401, even from a client that is already signed in.
            Assert.Equal(HttpStatusCode.BadRequest, wrong.StatusCode);
            var usersFile = Path.Combine(_factory.Services.GetRequiredService<IConfiguration>()["lite-mode-files-path"], "users.json");
            // The users file in the configured lite-mode-files-path must not hold the password as
            // a JSON string, so passwords are not stored as plain text.
            Assert.DoesNotContain("\"secret\"", File.ReadAllText(usersFile));

            var anonymous = await _factory.CreateClient().GetAsync("authentication/user");
            // A fresh client without a token is refused on the current-user endpoint.
            Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        }

        [Fact]
        public async Task PermissionCheck()
        {
            var client = _factory.CreateClient();
            // In this mode the permission check answers true even for an anonymous caller and an
            // app nobody saved.
            Assert.True(await client.GetFromJsonAsync<bool>("authentication/authorize/app/dave/budget"));
        }

        [Fact]
        public async Task AppsSaveReadListDelete()
        {
            var client = await _factory.CreateUserClient("erin");
            var save = await client.PutAsJsonAsync("api/app-content/app/erin/budget", new { appOwner = "erin", appName = "budget", title = "Budget" });
            Assert.True(save.IsSuccessStatusCode);

            // Owner and app name in the path match without regard to case, so ERIN/Budget finds
            // the app saved as erin/budget.
            var app = await client.GetFromJsonAsync<JsonElement>("api/app-content/app/ERIN/Budget");
            Assert.Equal("Budget", app.GetProperty("title").GetString());
            var apps = await client.GetFromJsonAsync<JsonElement[]>("api/app-content/my-apps");
            Assert.Contains(apps, a => a.GetProperty("appName").GetString() == "budget");

            Assert.True((await client.DeleteAsync("api/app-content/app/erin/budget")).IsSuccessStatusCode);
            apps = await client.GetFromJsonAsync<JsonElement[]>("api/app-content/my-apps");
            // After delete, the app is also gone from the owner's app list, not only from direct
            // reads.
            Assert.DoesNotContain(apps, a => a.GetProperty("appName").GetString() == "budget");
        }

        [Fact]
        public async Task AppFilesAreListedWithRelativeNamesAfterSaveAndRename()
        {
            var client = await _factory.CreateUserClient("frank");
            await client.PutAsJsonAsync("api/app-content/app/frank/site", new { appOwner = "frank", appName = "site" });
            await client.PutAsJsonAsync("api/app-content/app-file-content", new { ownerName = "frank", appName = "site", fileName = "main.jspy", content = "print(1)" });
            // "!" separates folders in file names; listings return names relative to the app in
            // the same form.
            await client.PutAsJsonAsync("api/app-content/app-file-content", new { ownerName = "frank", appName = "site", fileName = "pages!home.page.xml", content = "<page/>" });
            var rename = await client.PutAsJsonAsync("api/app-content/app-file-rename",
                new { ownerName = "frank", appName = "site", fileName = "pages!home.page.xml", newFileName = "pages!start!home.page.xml" });
            Assert.True(rename.IsSuccessStatusCode);

            var files = await client.GetFromJsonAsync<string[]>("api/app-content/app-files/frank/site");
            // The listing order is not part of the contract, so names are sorted ordinally before
            // comparing.
            Assert.Equal(new[] { "main.jspy", "pages!start!home.page.xml" }, files.OrderBy(f => f, StringComparer.Ordinal));
            // After the rename, the content can be read under the new name.
            Assert.Equal("<page/>", await client.GetStringAsync("api/app-content/app-file-content/frank/site/pages!start!home.page.xml"));

            Assert.True((await client.DeleteAsync("api/app-content/app-file-content/frank/site/main.jspy")).IsSuccessStatusCode);
            Assert.Equal(new[] { "pages!start!home.page.xml" }, await client.GetFromJsonAsync<string[]>("api/app-content/app-files/frank/site"));

            var outside = await client.PutAsJsonAsync("api/app-content/app-file-content", new { ownerName = "frank", appName = "site", fileName = "..!..!x.txt", content = "" });
            // "..!..!x.txt" would climb out of the app's folder, so the save is refused with 400.
            Assert.Equal(HttpStatusCode.BadRequest, outside.StatusCode);
        }

        [Fact]
        public async Task ScheduledTasksListIsEmpty()
        {
            var client = await _factory.CreateUserClient("grace");
            // A new user starts with no scheduled tasks.
            Assert.Empty(await client.GetFromJsonAsync<JsonElement[]>("api/scheduled-tasks"));
        }

        [Fact]
        public async Task SwaggerDocumentIsServed()
        {
            var client = _factory.CreateClient();
            Assert.True((await client.GetAsync("swagger/index.html")).IsSuccessStatusCode);
            var document = await client.GetFromJsonAsync<JsonElement>("swagger/v3.0/swagger.json");
            // The document is served under the v3.0 name and must include the SQL data query route
            // template.
            Assert.True(document.GetProperty("paths").TryGetProperty("/sql-data-api/{connectionName}/query/{tableOrViewName}", out _));
        }
    }
}
