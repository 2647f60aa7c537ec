/*
 * Contract for searching content links for a user, with searchIn naming where to look.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using TorteVan.Worksheets.WebApi.Models;

namespace TorteVan.Worksheets.WebApi.Services
{
    public interface IAppDefinitionsService
    {
        Task<IList<SearchItemLink>> SearchContentLinks(LoggedUser user, string searchText, string[] searchIn);
    }
}
