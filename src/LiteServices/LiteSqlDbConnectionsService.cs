/*
 * Keeps SQL connection definitions in a JSON array file under the configured lite mode path and
 * serves them through the connection service interface. Every method reads and deserializes the
 * whole file again, and every write replaces the whole file, so the file is the only shared state
 * and nothing is cached between calls. Callers are always treated as having admin access to every
 * stored connection. Searching goes through each stored connection, builds its connection string
 * and queries its metadata through the database service.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using TorteVan.SqlData.Models;
using TorteVan.Worksheets.WebApi.Models;
using TorteVan.Worksheets.WebApi.Services;
using Microsoft.Extensions.Configuration;

namespace TorteVan.Worksheets.WebApi.LiteServices;

public class LiteSqlDbConnectionsService : ISqlDbConnectionsService
{
    private readonly string _fileName;
    private WorksheetsDbService _dbService;

    public LiteSqlDbConnectionsService(IConfiguration configuration, WorksheetsDbService dbService)
    {
        _dbService = dbService;
        // The constructor creates the folder and seeds an empty array, so later reads never meet a
        // missing file.
        _fileName = Path.Combine(configuration["lite-mode-files-path"], "db-connections.json");

        if (!Directory.Exists(configuration["lite-mode-files-path"]))
            Directory.CreateDirectory(configuration["lite-mode-files-path"]);

        if (!File.Exists(_fileName))
            File.WriteAllText(_fileName, "[]");
    }

    public async Task<IList<SqlDbConnectionLinkInfo>> GetDbConnections(LoggedUser user)
    {
        var jsonStr = File.ReadAllText(_fileName);
        var list = JsonSerializer.Deserialize<List<SqlDbConnectionInfo>>(jsonStr);
        
        // Clearing the config on freshly deserialized objects strips connection details from the
        // listed links, and the file itself stays unchanged.
        var res = list.Select<SqlDbConnectionInfo, SqlDbConnectionLinkInfo>(c => { c.ConnectionConfig = null; return c; }).ToList();
        
        return await Task.FromResult(res);
    }

    public Task<SqlDbConnectionInfo> GetDbConnection(string connectionName, SqlAccessLevel connectionLevel, int? userId)
    {
        var jsonStr = File.ReadAllText(_fileName);
        var list = JsonSerializer.Deserialize<List<SqlDbConnectionInfo>>(jsonStr);
        var res = list.FirstOrDefault(c => c.ConnectionName == connectionName);
        if (res == null)
            return Task.FromResult<SqlDbConnectionInfo>(null);

        // Whatever access level or user is asked for, a found connection is returned with admin
        // access, and the first entry with a matching name wins.
        res.PublicAccess = SqlAccessLevel.Admin;
        res.PublicAccessToCode = SqlAccessLevel.Admin;

        return Task.FromResult(res);
    }

    public Task<int> SaveDbConnection(SqlDbConnectionInfo con, int userId)
    {
        var jsonStr = File.ReadAllText(_fileName);
        var list = JsonSerializer.Deserialize<List<SqlDbConnectionInfo>>(jsonStr);

        // The new id is one above the highest stored id, or 2 when the file is empty; with stored
        // ids 3 and 5 the next id is 6. The connection is always appended, even when an entry with
        // the same name already exists.
        con.ConnectionId = (list.Count > 0 ? list.Max(u => u.ConnectionId) : 1) + 1;
        con.AccessLevel = SqlAccessLevel.Admin;
        con.CodeAccessLevel = SqlAccessLevel.Admin;

        list.Add(con);

        var str = JsonSerializer.Serialize(list);

        File.WriteAllText(_fileName, str);
        
        return Task.FromResult(con.ConnectionId.Value);
    }

    public Task DeleteDbConnection(SqlDbConnectionLinkInfo linkInfo, int userId)
    {
        var jsonStr = File.ReadAllText(_fileName);
        var list = JsonSerializer.Deserialize<List<SqlDbConnectionInfo>>(jsonStr);

        var foundIndex = list.FindIndex(v => v.ConnectionId == linkInfo.ConnectionId);
        // When no entry has the id, the file is left untouched.
        if (foundIndex >= 0)
        {
            list.RemoveAt(foundIndex);
            var str = JsonSerializer.Serialize(list);
            File.WriteAllText(_fileName, str);
        }

        return Task.CompletedTask;
    }

    public async Task<IList<SqlConnectionObjectLink>> SearchConnectionDbObjects(LoggedUser user, string searchText, string[] searchIn = null)
    {
        var jsonStr = File.ReadAllText(_fileName);
        var list = JsonSerializer.Deserialize<List<SqlDbConnectionInfo>>(jsonStr);

        List<SqlConnectionObjectLink> results = new List<SqlConnectionObjectLink>();

        foreach (var connection in list)
        {
            // A null or empty filter searches every connection. Otherwise a connection is searched
            // when some entry ends with its lowercased name, so "connections/sales" selects
            // "Sales".
            if(searchIn == null || searchIn.Length == 0 || searchIn.Any(r => r.EndsWith(connection.ConnectionName.ToLower())))
            {
                try
                {
                    var connectionString = SqlDbConnector.GetConnectionString(connection.ConnectionType.Value,
                        connection.ConnectionConfig);

                    var objects = await _dbService.SqlMetadataApi(connectionString, connection.ConnectionType.Value)
                        .SearchDbObjectLinks(searchText);

                    results.AddRange(objects.Select(link => new SqlConnectionObjectLink
                    {
                        ConnectionName = connection.ConnectionName,
                        ObjectName = link.ObjectName,
                        ObjectType = link.ObjectType,
                        SchemaName = link.SchemaName
                    }));
                }
                catch (System.Exception e)
                {
                    // A failing connection adds one row that carries the error message as its
                    // object name under schema "error", and the remaining connections are still
                    // searched.
                    results.Add(new SqlConnectionObjectLink
                    {
                        ConnectionName = connection.ConnectionName,
                        SchemaName = "error",
                        ObjectName = e.Message,
                        ObjectType = DataObjectTypes.Function
                    });
                }
            }
        }

        return results;
    }
}
