/*
 * Describes where a search hit lives: a project or connection and its name, a folder, the item
 * name and its content type, all as strings.
 */
using TorteVan.SqlData.Models;
using TorteVan.Worksheets.WebApi.Models;
using Microsoft.Extensions.Caching.Memory;

namespace TorteVan.Worksheets.WebApi.Models
{
    public class SearchItemLink
    {
        public string ProjectOrConnection { get; set; }

        public string ProjectOrConnectionName { get; set; }

        public string Folder { get; set; }

        public string Name { get; set; }

        public string ContentType { get; set; }
    }
}
