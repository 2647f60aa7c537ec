/*
 * Contract for reading and changing an app's metadata and files, each addressed by owner name and
 * app name. The read methods other than GetMyApps take a nullable userId, while every save, rename
 * or delete requires one, so only reads accept a missing user.
 */
using System.Threading.Tasks;
using TorteVan.Worksheets.WebApi.Models;

namespace TorteVan.Worksheets.WebApi.Services
{
    public interface IAppContentService
    {
        Task<AppInfo[]> GetMyApps(int userId);
        Task<AppInfo> GetAppInfo(string ownerName, string appName, int? userId);
        Task<string[]> GetAppFiles(string ownerName, string appName, int? userId);
        Task<string> GetFileContent(string appOwner, string appName, string fileName, int? userId);
        Task SaveAppInfo(string appOwner, string appName, AppInfo appInfo, int userId);
        Task RenameFileContent(string appOwnerName, string appName, string name, string newName, int userId);
        Task SaveFileContent(string appOwnerName, string appName, string name, string content, int userId);
        Task DeleteFileContent(string appOwnerName, string appName, string name, int userId);
        Task DeleteApp(string appOwnerName, string appName, int userId);
    }
}
