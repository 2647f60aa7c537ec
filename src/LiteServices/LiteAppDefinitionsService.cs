/*
 * Lite implementation of app definitions: searching for content links always returns an empty
 * list. The constructor sets up the same settings folder and empty "apps-info.json" index as the
 * content service.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using TorteVan.Worksheets.WebApi.Models;
using TorteVan.Worksheets.WebApi.Services;

namespace TorteVan.Worksheets.WebApi.LiteServices
{
    public class LiteAppDefinitionsService : IAppDefinitionsService
    {
        private readonly string _appsInfoFileName;
        private readonly string _rootAppsDir;
        private readonly IAuthenticationService _authService;

        public LiteAppDefinitionsService(IConfiguration configuration, IAuthenticationService authService)
        {
            _authService = authService;
            _rootAppsDir = configuration["lite-mode-files-path"];
            _appsInfoFileName = Path.Combine(_rootAppsDir, "apps-info.json");
            if (!Directory.Exists(_rootAppsDir)) Directory.CreateDirectory(_rootAppsDir);
            // Seeds the shared index with an empty array when it is missing, just as the content
            // service does.
            if (!File.Exists(_appsInfoFileName)) File.WriteAllText(_appsInfoFileName, "[]");
        }

        public async Task<IList<SearchItemLink>> SearchContentLinks(LoggedUser user, string searchText, string[] searchIn)
        {
            return await Task.FromResult(new List<SearchItemLink>());
        }

        /// <summary>
        /// Builds root plus a backslash-separated relative path one segment at a time, creating
        /// each missing folder. For example, "a\b" creates root/a, then root/a/b, and returns
        /// root/a/b.
        /// </summary>
        private string EnsureFolder(string root, string path)
        {
            if (!Directory.Exists(root)) Directory.CreateDirectory(root);
            var folders = path.Split('\\');
            var folder = root;
            foreach (var f in folders)
            {
                folder = Path.Combine(folder, f);
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            }

            return folder;
        }
    }
}
