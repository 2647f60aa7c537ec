/*
 * Runs a combined search for a logged-in user over database objects from the stored SQL
 * connections and over project content links, and returns both as one list of search item links.
 * Database hits are converted into the same link shape as project hits, so callers handle a single
 * type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TorteVan.Worksheets.WebApi.Models;
using TorteVan.Worksheets.WebApi.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Data.SqlClient;

namespace TorteVan.Worksheets.WebApi.Controllers;

[Route("api/app-definitions")]
[ApiController]
public class AppDefinitionsController : ControllerBase
{
    private IAppDefinitionsService _service;
    private ISqlDbConnectionsService _sqlConnectionService;

    public AppDefinitionsController(IAppDefinitionsService service, ISqlDbConnectionsService sqlConnectionService)
    {
        _service = service;
        _sqlConnectionService = sqlConnectionService;
    }

    /// <summary>
    /// SearchIn lists the places to search, and a null list is passed on as empty; SkipDatabases
    /// and SkipProjects turn off either half of the search.
    /// </summary>
    public class SearchRequest
    {
        public string SearchText { get; set; }
        public string[] SearchIn { get; set; }
        public bool SkipDatabases { get; set; }
        public bool SkipProjects { get; set; }
    }

    [Authorize]
    [HttpPost]
    [Route("search")]
    public async Task<ActionResult<IList<SearchItemLink>>> SearchContentFiles(SearchRequest search)
    {
        var user = this.GetCurrentUser();

        if (user == null)
        {
            return Unauthorized("Authorization error. Incorrect token");
        }

        var searchText = search.SearchText;
        // Entries are lowercased here, and the connection service relies on this when it matches
        // them against lowercased connection names.
        var searchIn = (search.SearchIn ?? Array.Empty<string>()).Select(r => r.ToLower()).ToArray();

        // Blank text returns an empty list without querying either source.
        if (string.IsNullOrWhiteSpace(searchText)) return Ok(new List<SearchItemLink>());

        try
        {
            List<SearchItemLink> results = new List<SearchItemLink>();

            if (!search.SkipDatabases)
            {
                var sqlResult = await _sqlConnectionService.SearchConnectionDbObjects(user, searchText, searchIn);
                // A database hit becomes a link named schema.object, with the object type used as
                // both folder and content type. For example, schema dbo and object Orders on
                // connection Sales give the Name "dbo.Orders". Database links always come before
                // project links in the result.
                results.AddRange(sqlResult.Select(l => new SearchItemLink
                    {
                        Name = $"{l.SchemaName}.{l.ObjectName}",
                        Folder = $"{l.ObjectType}",
                        ProjectOrConnection = "Connection",
                        ProjectOrConnectionName = l.ConnectionName,
                        ContentType = $"{l.ObjectType}"
                    }
                ));
            }

            if (!search.SkipProjects)
            {
                var contentLinks = await _service.SearchContentLinks(user, searchText, searchIn);
                results.AddRange(contentLinks);
            }

            return Ok(results);
        }
        catch (SqlException sqlException)
        {
            return BadRequest(sqlException.Message);
        }
        catch (Exception e)
        {
            return BadRequest(e.Message);
        }
    }
}
