/*
 * Tests the REST proxy endpoints against a real HTTP server started inside the test class. The
 * constructor picks a free loopback port and starts an HttpListener on it. A background loop then
 * answers each request until Dispose closes the listener, which ends the loop. The test checks
 * that anonymous callers are refused. It also checks that GET, POST, PUT and DELETE reach the
 * target with path, query and body intact, and that a downloaded zip comes back as a list of files
 * with their contents.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Xunit;

namespace TorteVan.Worksheets.WebApi.Tests
{
    public class ProxyApiTests : IClassFixture<ApiFactory>, IDisposable
    {
        private readonly ApiFactory _factory;
        private readonly HttpListener _listener = new HttpListener();
        private readonly string _baseUrl;

        public ProxyApiTests(ApiFactory factory)
        {
            _factory = factory;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // Port 0 makes the OS choose a free port; the probe is stopped straight away so
            // HttpListener can bind that port instead.
            _baseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(_baseUrl);
            _listener.Start();
            // Serve runs unawaited for the life of the test instance; Dispose is what stops it.
            _ = Task.Run(Serve);
        }

        /// <summary>
        /// Answers a .zip path with a zip of one file, and anything else with its method, path and body.
        /// </summary>
        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // Closing the listener makes GetContextAsync throw, which is the loop's normal way
                // out.
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                byte[] body;
                if (context.Request.Url.AbsolutePath.EndsWith(".zip"))
                {
                    using var zip = new MemoryStream();
                    // leaveOpen is true and the archive is disposed before ToArray, so the zip's
                    // directory is written and the stream is still readable.
                    using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
                    using (var writer = new StreamWriter(archive.CreateEntry("pages/home.page.xml").Open()))
                    {
                        writer.Write("<page/>");
                    }
                    body = zip.ToArray();
                }
                else
                {
                    var payload = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                    // Trim drops the trailing space when the body is empty, so a GET echoes "GET
                    // /items?id=7".
                    body = Encoding.UTF8.GetBytes($"{context.Request.HttpMethod} {context.Request.Url.PathAndQuery} {payload}".Trim());
                }

                context.Response.StatusCode = 200;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        }

        [Fact]
        public async Task ProxiesFourVerbsAndExtractsZip()
        {
            var client = await _factory.CreateUserClient("proxy");
            // The target URL is escaped so its own ?id=7 stays inside the url parameter instead of
            // becoming a query on the proxy call.
            var url = Uri.EscapeDataString(_baseUrl + "items?id=7");
            var anonymous = _factory.CreateClient();
            Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("rest-api-proxy?url=" + url)).StatusCode);
            // Both proxy endpoints refuse unauthenticated callers with 401.
            Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync("rest-api-proxy/download-and-extract?url=" + url)).StatusCode);

            Assert.Equal("GET /items?id=7", await client.GetStringAsync("rest-api-proxy?url=" + url));
            var post = await client.PostAsJsonAsync("rest-api-proxy?url=" + url, new { name = "x" });
            // The JSON body reaches the target unchanged, showing the proxy forwards method, path,
            // query and body.
            Assert.Equal("POST /items?id=7 {\"name\":\"x\"}", await post.Content.ReadAsStringAsync());
            var put = await client.PutAsJsonAsync("rest-api-proxy?url=" + url, new { name = "y" });
            Assert.Equal("PUT /items?id=7 {\"name\":\"y\"}", await put.Content.ReadAsStringAsync());
            var delete = await client.DeleteAsync("rest-api-proxy?url=" + url);
            Assert.Equal("DELETE /items?id=7", await delete.Content.ReadAsStringAsync());

            var files = await client.GetFromJsonAsync<JsonElement[]>("rest-api-proxy/download-and-extract?url=" + Uri.EscapeDataString(_baseUrl + "app.zip"));
            Assert.Equal("pages/home.page.xml", files[0].GetProperty("fileName").GetString());
            // The extracted entry keeps its folder path inside the zip and its text content.
            Assert.Equal("<page/>", files[0].GetProperty("content").GetString());
        }

        public void Dispose()
        {
            // Closing the listener ends Serve's loop through the exception path.
            _listener.Close();
        }
    }
}
