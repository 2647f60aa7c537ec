/*
 * Searches app content through the def.SearchContent procedure and narrows the results in memory.
 * The search text is wrapped in % on both sides before being sent. Each result row becomes a link
 * marked as a "Project". Links are then kept only if their app name matches one of the requested
 * scopes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using TorteVan.Worksheets.WebApi.Models;
using TorteVan.SqlData.Common;

namespace TorteVan.Worksheets.WebApi.Services
{
    public class AppDefinitionsService : IAppDefinitionsService
    {
        private readonly WorksheetsDbService _dbService;
        private readonly SqlDbService _sqlService;

        /// <summary>
        /// AppName falls back to "" when the column gives no value, so the later ToLower call
        /// always has a string.
        /// </summary>
        public async Task<IList<SearchItemLink>> SearchContentLinks(LoggedUser user, string searchText, string[] searchIn)
        {
            var res = await _dbService.SqlApi(null, ConnectionTypes.SqlServer).ExecuteReaderAsync(CommandType.StoredProcedure,
                                                   "def.SearchContent",
                                                   reader => new SearchItemLink
                                                   {
                                                       ProjectOrConnection = "Project",
                                                       ProjectOrConnectionName = SqlHelper.GetValue<string>(reader, "AppName", ""),
                                                       ContentType = SqlHelper.GetValue<string>(reader, "ContentType"),
                                                       Name = SqlHelper.GetValue<string>(reader, "Name"),
                                                       Folder = SqlHelper.GetValue<string>(reader, "Folder"),
                                                   }, new { user.UserId, searchTemplate = "%" + searchText + "%" });

            // An empty searchIn keeps every row. Otherwise a row is kept when some entry ends with
            // the lower-cased app name, e.g. entry "project/sales" keeps AppName "Sales". An app
            // name of "" matches every entry.
            return res.Where(r => searchIn.Length == 0 || searchIn.Any(s => s.EndsWith(r.ProjectOrConnectionName.ToLower()))).ToList();
        }
    }
}
