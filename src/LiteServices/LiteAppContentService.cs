/*
 * Stores each app's files on disk and keeps a shared JSON index of app metadata, both under the
 * folder set by the "lite-mode-files-path" setting. Each app's files live in an
 * "apps/<owner>.<app>" folder. Every file name passes through ResolveAppFile and then
 * ResolveInside, so the resolved path must stay inside that app's folder. File names use '!'
 * between folders, both when they are listed and when they are passed in. There is no caching or
 * locking: each call reads the index from disk, and any call that changes it rewrites the whole
 * file.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using TorteVan.Worksheets.WebApi.Services;
using TorteVan.Worksheets.WebApi.Models;

namespace TorteVan.Worksheets.WebApi.LiteServices
{
    public class LiteAppContentService : IAppContentService
    {
        /// <summary>
        /// Full path of the shared index. It is a JSON array of AppInfo entries that is read in
        /// full and rewritten in full on every change.
        /// </summary>
        private readonly string _appsInfoFileName;
        private readonly string _rootAppsDir;
        private readonly IAuthenticationService _authService;

        public LiteAppContentService(IConfiguration configuration, IAuthenticationService authService)
        {
            _authService = authService;
            _rootAppsDir = configuration["lite-mode-files-path"];
            _appsInfoFileName = Path.Combine(_rootAppsDir, "apps-info.json");
            if (!Directory.Exists(_rootAppsDir)) Directory.CreateDirectory(_rootAppsDir);
            // Seeding the index with an empty JSON array lets every deserialization below succeed
            // before the first app is saved.
            if (!File.Exists(_appsInfoFileName)) File.WriteAllText(_appsInfoFileName, "[]");
        }

        public Task DeleteApp(string appOwnerName, string appName, int userId)
        {
            var userApps = JsonSerializer.Deserialize<List<AppInfo>>(File.ReadAllText(_appsInfoFileName));
            // The match is exact and case-sensitive, unlike GetAppInfo. If no entry matches, First
            // throws InvalidOperationException before anything is written.
            userApps.Remove(userApps.First(a => a.AppOwner == appOwnerName && a.AppName == appName));
            File.WriteAllText(_appsInfoFileName, JsonSerializer.Serialize(userApps));
            // The index has already been rewritten at this point. The recursive delete then
            // removes the app folder with all its files and subfolders.
            Directory.Delete(GetAppContentFolder(appOwnerName, appName), true);
            return Task.CompletedTask;
        }

        public Task DeleteFileContent(string appOwnerName, string appName, string fileName, int userId)
        {
            var path = GetAppContentFolder(appOwnerName, appName);
            File.Delete(ResolveAppFile(path, fileName));
            return Task.CompletedTask;
        }

        public async Task<string[]> GetAppFiles(string appOwnerName, string appName, int? userId)
        {
            var rootAppFolder = GetAppContentFolder(appOwnerName, appName);
            var list = new List<string>();
            // Fills list by walking the folder tree. Files in subfolders are added before the
            // files of the folder that contains them, and empty folders add nothing.
            getFilesRecursively(rootAppFolder);

            return await Task.FromResult(list.ToArray());

            void getFilesRecursively(string rootFolder)
            {
                foreach (var f in Directory.GetDirectories(rootFolder))
                {
                    var name = Path.GetFileName(f);
                    // GetDirectories returns full paths, so combining the folder with the last
                    // path segment rebuilds the same path before recursing.
                    getFilesRecursively(Path.Combine(rootFolder, name));
                }

                foreach (string filePath in Directory.GetFiles(rootFolder))
                {
                    // Names are relative to the app folder, with separators turned into '!'. For
                    // example, ".../apps/o.a/css/site.css" becomes "css!site.css", which
                    // ResolveAppFile turns back into a path.
                    list.Add(Path.GetRelativePath(rootAppFolder, filePath).Replace(Path.DirectorySeparatorChar, '!'));
                }
            }
        }

        private string GetAppContentFolder(string appOwnerName, string appName)
        {
            return ResolveInside(Path.Combine(_rootAppsDir, "apps"), $"{appOwnerName}.{appName}");
        }

        private static string ResolveInside(string baseFolder, string relativePath)
        {
            var basePath = Path.GetFullPath(baseFolder);
            // GetFullPath collapses "..". With base "/data/apps", the relative path
            // "../users.json" becomes "/data/users.json", which fails the prefix check below.
            var fullPath = Path.GetFullPath(Path.Combine(basePath, relativePath));
            // Ending the prefix with a separator stops a sibling such as "/data/apps2" from
            // passing as inside "/data/apps". The ordinal comparison is case-sensitive.
            var prefix = basePath.EndsWith(Path.DirectorySeparatorChar) ? basePath : basePath + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(prefix, StringComparison.Ordinal))
                throw new UnauthorizedAccessException("The path is outside of the allowed folder.");
            return fullPath;
        }

        /// <summary>
        /// File names use '!' between folders.
        /// </summary>
        private static string ResolveAppFile(string appContentFolder, string fileName)
        {
            // A null name stays null here, so Path.Combine in ResolveInside throws
            // ArgumentNullException.
            return ResolveInside(appContentFolder, fileName?.Replace('!', Path.DirectorySeparatorChar));
        }

        public Task<AppInfo> GetAppInfo(string ownerName, string appName, int? userId)
        {
            var apps = JsonSerializer.Deserialize<AppInfo[]>(File.ReadAllText(_appsInfoFileName));
            // The match is case-insensitive on both owner and app name. The result is null when no
            // entry matches.
            var result = apps.FirstOrDefault(a => a.AppOwner.ToLower() == ownerName.ToLower() && a.AppName.ToLower() == appName.ToLower());

            return Task.FromResult(result);
        }

        public Task<string> GetFileContent(string appOwner, string appName, string fileName, int? userId)
        {
            var appContentFolder = GetAppContentFolder(appOwner, appName);
            var result = File.ReadAllText(ResolveAppFile(appContentFolder, fileName));
            return Task.FromResult(result);
        }

        public async Task<AppInfo[]> GetMyApps(int userId)
        {
            // Returns every entry in the index, whatever the userId.
            var apps = JsonSerializer.Deserialize<AppInfo[]>(File.ReadAllText(_appsInfoFileName));
            return await Task.FromResult(apps);
        }

        public Task SaveAppInfo(string appOwner, string appName, AppInfo appInfo, int userId)
        {
            // The access levels sent in appInfo are always replaced by these fixed values before
            // it is stored.
            appInfo.PublicAccess = AppAccessLevels.TopManager;
            appInfo.PublicCodeAccess = CodeAppAccessLevels.Admin;
            appInfo.AccessLevel = AppAccessLevels.TopManager;
            appInfo.CodeAccessLevel = CodeAppAccessLevels.Admin;
            var userApps = JsonSerializer.Deserialize<List<AppInfo>>(File.ReadAllText(_appsInfoFileName));
            // The entry is appended without checking for an existing one with the same owner and
            // name, so a repeated save leaves two entries. DeleteApp removes only the first of
            // them.
            userApps.Add(appInfo);
            File.WriteAllText(_appsInfoFileName, JsonSerializer.Serialize(userApps));
            // The folder name comes from the appOwner and appName parameters, not from the fields
            // of appInfo.
            var path = GetAppContentFolder(appOwner, appName);
            EnsureFolder(path);
            return Task.CompletedTask;
        }

        public Task SaveFileContent(string appOwnerName, string appName, string fileName, string content, int userId)
        {
            var path = GetAppContentFolder(appOwnerName, appName);
            var fullpath = ResolveAppFile(path, fileName);
            var file = new FileInfo(fullpath);
            // Missing parent folders are created first, so a name like "css!site.css" works for a
            // new subfolder. An existing file is overwritten.
            EnsureFolder(file.DirectoryName);
            File.WriteAllText(fullpath, content);
            return Task.CompletedTask;
        }

        public Task RenameFileContent(string appOwnerName, string appName, string name, string newName, int userId)
        {
            var path = GetAppContentFolder(appOwnerName, appName);
            var newFullpath = ResolveAppFile(path, newName);
            // The destination's folders are created before the move. Both the old and new names
            // are confined to the app folder. File.Move throws if the destination file already
            // exists.
            EnsureFolder(new FileInfo(newFullpath).DirectoryName);
            File.Move(ResolveAppFile(path, name), newFullpath);
            return Task.CompletedTask;
        }

        private string EnsureFolder(string path)
        {
            if (!Directory.Exists(path)) Directory.CreateDirectory(path);
            return path;
        }
    }
}
