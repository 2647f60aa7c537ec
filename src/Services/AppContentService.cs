/*
 * Wraps the app-catalogue stored procedures used for reading, saving, renaming and deleting apps
 * and their files. Every method asks _dbService for a SQL Server API and passes parameters as an
 * object whose property names match the procedure's parameters. Reads map each result row to an
 * AppInfo or a string. Writes go through ExecuteAsync as stored-procedure commands and return
 * nothing. No state is kept between calls apart from the injected services, so the methods can be
 * called in any order.
 */
using TorteVan.SqlData.Common;
using TorteVan.Worksheets.WebApi.Models;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace TorteVan.Worksheets.WebApi.Services
{
    public class AppContentService : IAppContentService
    {
        /// <summary>
        /// Source of the SqlApi handle that every method in this class opens afresh per call.
        /// </summary>
        private readonly WorksheetsDbService _dbService;
        private readonly SqlDbService _sqlService;

        /// <summary>
        /// Both services come from dependency injection and are only stored here.
        /// </summary>
        public AppContentService(WorksheetsDbService dbService, SqlDbService sqlService)
        {
            _dbService = dbService;
            _sqlService = sqlService;
        }

        /// <summary>
        /// Parameter bag for def.saveAppInfo. DbAppOwner and DbAppName take SaveAppInfo's appOwner
        /// and appName arguments. AppOwner and AppName take the values from the AppInfo body, so
        /// the two pairs can differ.
        /// </summary>
        private class SaveAppInfoParameters
        {

            /// <summary>
            /// Marked InputOutput so the procedure may write a value back. SaveAppInfo sends 0 and
            /// does not read it afterwards.
            /// </summary>
            [TorteVan.SqlData.Models.SqlParameter(Direction = ParameterDirection.InputOutput)]
            public int? AppId { get; set; }
            public int UserId { get; set; }
            public string DbAppName { get; set; }
            public string DbAppOwner { get; set; }
            public string AppName { get; set; }
            public string AppOwner { get; set; }
            public string Title { get; set; }
            public string Logo { get; set; }
            public string HomePage { get; set; }
            public string Description { get; set; }
            public int PublicAccessLevel { get; set; }
            public int PublicCodeAccessLevel { get; set; }

        }

        /// <summary>
        /// Runs def.getMyAppsInfo for userId and builds one AppInfo per row. AppOwner comes from
        /// the AppOwnerName column, and the four integer access columns are cast to their enums
        /// without range checks. A user with no apps gets an empty array.
        /// </summary>
        public async Task<AppInfo[]> GetMyApps(int userId)
        {
            var myApps = await _dbService.SqlApi(null, ConnectionTypes.SqlServer).ExecuteReaderAsync("def.getMyAppsInfo", reader => new AppInfo
            {
                AppId = SqlHelper.GetValue<int>(reader, "AppId"),
                AppOwner = SqlHelper.GetValue<string>(reader, "AppOwnerName"),
                AppName = SqlHelper.GetValue<string>(reader, "AppName"),
                Title = SqlHelper.GetValue<string>(reader, "Title"),
                Description = SqlHelper.GetValue<string>(reader, "Description"),
                Logo = SqlHelper.GetValue<string>(reader, "Logo"),
                HomePage = SqlHelper.GetValue<string>(reader, "HomePage"),
                AccessLevel = (AppAccessLevels)SqlHelper.GetValue<int>(reader, "AccessLevel"),
                CodeAccessLevel = (CodeAppAccessLevels)SqlHelper.GetValue<int>(reader, "CodeAccessLevel"),
                PublicAccess = (AppAccessLevels)SqlHelper.GetValue<int>(reader, "PublicAccessLevel"),
                PublicCodeAccess = (CodeAppAccessLevels)SqlHelper.GetValue<int>(reader, "PublicCodeAccessLevel")

            }, new { userId });

            return myApps.ToArray();
        }

        /// <summary>
        /// Uses the same row mapping as GetMyApps, but filtered by owner and app name. userId may
        /// be null and is passed through unchanged.
        /// </summary>
        public async Task<AppInfo> GetAppInfo(string ownerName, string appName, int? userId)
        {
            var appInfo = await _dbService.SqlApi(null, ConnectionTypes.SqlServer).ExecuteReaderAsync("def.getAppInfo", reader => new AppInfo
            {
                AppId = SqlHelper.GetValue<int>(reader, "AppId"),
                AppOwner = SqlHelper.GetValue<string>(reader, "AppOwnerName"),
                AppName = SqlHelper.GetValue<string>(reader, "AppName"),
                Title = SqlHelper.GetValue<string>(reader, "Title"),
                Description = SqlHelper.GetValue<string>(reader, "Description"),
                Logo = SqlHelper.GetValue<string>(reader, "Logo"),
                HomePage = SqlHelper.GetValue<string>(reader, "HomePage"),
                AccessLevel = (AppAccessLevels)SqlHelper.GetValue<int>(reader, "AccessLevel"),
                CodeAccessLevel = (CodeAppAccessLevels)SqlHelper.GetValue<int>(reader, "CodeAccessLevel"),
                PublicAccess = (AppAccessLevels)SqlHelper.GetValue<int>(reader, "PublicAccessLevel"),
                PublicCodeAccess = (CodeAppAccessLevels)SqlHelper.GetValue<int>(reader, "PublicCodeAccessLevel")

            }, new { userId, ownerName, appName });

            // Yields null when the procedure returns no row; any rows after the first are ignored.
            return appInfo.FirstOrDefault();
        }

        public async Task<string[]> GetAppFiles(string ownerName, string appName, int? userId)
        {
            // Returns one entry per row from the "name" column, in the order the procedure returns
            // them.
            var fileNames = await _dbService.SqlApi(null, ConnectionTypes.SqlServer).ExecuteReaderAsync("def.getAppFiles", reader => SqlHelper.GetValue<string>(reader, "name"), new { userId, ownerName, appName });

            return fileNames.ToArray();
        }

        public async Task<string> GetFileContent(string appOwner, string appName, string fileName, int? userId)
        {
            // The file body is read from the "content" column; the method returns null when no row
            // matches.
            var fileContent = await _dbService.SqlApi(null, ConnectionTypes.SqlServer).ExecuteReaderAsync("def.getAppFileContent", reader => SqlHelper.GetValue<string>(reader, "content"), new { userId, appOwner, appName, fileName });

            return fileContent.FirstOrDefault();
        }

        public async Task SaveAppInfo(string appOwner, string appName, AppInfo appInfo, int userId)
        {
            // PublicAccess and PublicCodeAccess must both be set by the caller, because .Value on
            // a null nullable throws InvalidOperationException before the procedure runs.
            var dbParams = new SaveAppInfoParameters
            {
                AppId = 0,
                UserId = userId,
                DbAppName = appName,
                DbAppOwner = appOwner,
                AppOwner = appInfo.AppOwner,
                AppName = appInfo.AppName,
                Title = appInfo.Title,
                Logo = appInfo.Logo,
                HomePage = appInfo.HomePage,
                Description = appInfo.Description,
                PublicAccessLevel = (int)appInfo.PublicAccess.Value,
                PublicCodeAccessLevel = (int)appInfo.PublicCodeAccess.Value
            };

            await _dbService.SqlApi(null, ConnectionTypes.SqlServer).ExecuteAsync(CommandType.StoredProcedure, "def.saveAppInfo", dbParams);
        }

        /// <summary>
        /// Passes both the current name and newName so the procedure can locate the file and rename
        /// it in one call.
        /// </summary>
        public async Task RenameFileContent(string appOwnerName, string appName, string name, string newName, int userId)
        {
            await _dbService.SqlApi(null, ConnectionTypes.SqlServer).ExecuteAsync(CommandType.StoredProcedure, "def.renameAppFileName", new { userId, appName, appOwnerName, name, newName });
        }

        /// <summary>
        /// Sends the whole content string as one parameter.
        /// </summary>
        public async Task SaveFileContent(string appOwnerName, string appName, string name, string content, int userId)
        {
            await _dbService.SqlApi(null, ConnectionTypes.SqlServer).ExecuteAsync(CommandType.StoredProcedure, "def.saveAppFileContent", new { userId, appName, appOwnerName, name, content });
        }

        public async Task DeleteFileContent(string appOwnerName, string appName, string name, int userId)
        {
            await _dbService.SqlApi(null, ConnectionTypes.SqlServer).ExecuteAsync(CommandType.StoredProcedure, "def.deleteAppFileContent", new { userId, appName, appOwnerName, name });
        }

        /// <summary>
        /// The app is identified by owner name and app name, together with the acting userId.
        /// </summary>
        public async Task DeleteApp(string appOwnerName, string appName, int userId)
        {
            await _dbService.SqlApi(null, ConnectionTypes.SqlServer).ExecuteAsync(CommandType.StoredProcedure, "def.deleteAppInfo", new { userId, appName, appOwnerName });
        }
    }
}
