/*
 * Forwards GET, POST, PUT and DELETE requests from authorized callers to the absolute URL given in
 * the url query parameter, and relays the upstream status code and body as text. Each action
 * splits the URL into a base address and a path with SplitUrl. It then builds a fresh HttpClient
 * with CreateHttpClient, which takes its timeout, pre-authentication and optional NTLM credentials
 * from the ProxyApi:Authentication configuration section. A separate action downloads a zip
 * archive from an http or https address and returns each entry's name and UTF-8 text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace TorteVan.Worksheets.WebApi.Controllers
{
    [Authorize]
    [ApiController]
    [Route("rest-api-proxy")]
    public class ProxyApiController : ControllerBase
    {
        private readonly IConfiguration _configuration;

        public ProxyApiController(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        [HttpGet]
        public async Task<ActionResult> Get([FromQuery]string url)
        {
            // SplitUrl and CreateHttpClient run before the try block, so their exceptions, such as
            // one from a null url, are not converted to 400.
            var (uri, path) = SplitUrl(url);
            using var client = CreateHttpClient(uri);
            try
            {
                using (var response = await client.GetAsync(path))
                {
                    // The upstream status is copied unchanged, so a 404 or 500 from the target
                    // reaches the caller with its body read as a string.
                    return StatusCode((int)response.StatusCode, await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        [HttpGet]
        [Route("download-and-extract")]
        public ActionResult<List<ContentInfo>> DownloadAndExtract([FromQuery] string url)
        {
            string StreamToString(Stream stream)
            {
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }

            var result = new List<ContentInfo>();
            try
            {
                // new Uri throws for relative or malformed input, which the catch turns into 400;
                // the scheme check limits downloads to web addresses.
                var scheme = new Uri(url).Scheme;
                if (scheme != Uri.UriSchemeHttp && scheme != Uri.UriSchemeHttps)
                {
                    return BadRequest("Only http and https addresses can be downloaded");
                }

                using (var webClient = new WebClient())
                using (var stream = webClient.OpenRead(url))
                {
                    // Every entry is read fully into memory and decoded as UTF-8, whatever its
                    // actual content.
                    var zipArchive = new ZipArchive(stream);
                    foreach (var entry in zipArchive.Entries)
                    {
                        var name = entry.FullName;
                        using (var entryStream = entry.Open())
                        {
                            var content = StreamToString(entryStream);
                            result.Add(new ContentInfo { FileName = name, Content = content });
                        }
                    }
                }
                return Ok(result);
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        [HttpPost]
        public async Task<ActionResult> Post([FromQuery] string url, [FromBody]object payload)
        {
            var (uri, path) = SplitUrl(url);
            using var client = CreateHttpClient(uri);
            try
            {
                // A string or missing body is sent as plain text, StringContent's default media
                // type, and null becomes an empty body. Any other object is re-serialized with
                // System.Text.Json and labeled application/json.
                var content = payload is string || payload == null
                                  ? new StringContent(payload as string ?? "", Encoding.UTF8)
                                  : new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8,
                                                        "application/json");

                using (var response = await client.PostAsync(path, content))
                {
                    var contentString = await response.Content.ReadAsStringAsync();

                    return StatusCode((int)response.StatusCode, contentString);
                }
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }


        [HttpPut]
        public async Task<ActionResult> Put([FromQuery] string url, [FromBody] object payload)
        {
            var (uri, path) = SplitUrl(url);
            using var client = CreateHttpClient(uri);
            try
            {
                // Same body rule as Post: text for strings or null, JSON for everything else.
                var content = payload is string || payload == null
                                  ? new StringContent(payload as string ?? "", Encoding.UTF8)
                                  : new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8,
                                                      "application/json");

                using (var response = await client.PutAsync(path, content))
                {
                    var contentString = await response.Content.ReadAsStringAsync();

                    return StatusCode((int)response.StatusCode, contentString);
                }
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        [HttpDelete]
        public async Task<ActionResult> Delete([FromQuery] string url)
        {
            var (uri, path) = SplitUrl(url);
            using var client = CreateHttpClient(uri);
            try
            {
                using (var response = await client.DeleteAsync(path))
                {
                    return StatusCode((int)response.StatusCode, await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception ex)
            {
                return BadRequest(ex.Message);
            }
        }

        private (Uri uri, string path) SplitUrl(string url)
        {
            var pathStart = url.IndexOf("/", url.IndexOf("//") + 3);
            var uriStr = pathStart < 0 ? url : url.Substring(0, pathStart);
            return (new Uri(uriStr), url.Substring(uriStr.Length));
        }

        private HttpClient CreateHttpClient(Uri uri)
        {
            var handler = new HttpClientHandler
                          {
                              PreAuthenticate = _configuration["ProxyApi:Authentication:preAuthenticate"] == "true"
                          };

            if (_configuration["ProxyApi:Authentication:authType"] == "NTLM")
            {
                var credential = new NetworkCredential(_configuration["ProxyApi:Authentication:userName"],
                                                       _configuration["ProxyApi:Authentication:password"],
                                                       _configuration["ProxyApi:Authentication:domain"]);
                var credentials = new CredentialCache();
                // The credential is registered for this base URI under the configured scheme name,
                // which in this branch is always "NTLM".
                credentials.Add(uri, _configuration["ProxyApi:Authentication:authType"], credential);
                handler.Credentials = credentials;
            }

            return new HttpClient(handler)
                   {
                       BaseAddress = uri,
                       Timeout = new TimeSpan(0, 0,
                                              int.Parse(_configuration["ProxyApi:Authentication:timeout"] ?? "600"))
                   };
        }

        /// <summary>
        /// Item returned by DownloadAndExtract: the entry's full path inside the archive and its
        /// decoded text.
        /// </summary>
        public class ContentInfo
        {
            public string FileName { get; set; }
            public string Content { get; set; }
        }
    }
}
