/*
 * Sets up and tears down a per-user SQL Server schema. CreateDbSchema creates a login in master, a
 * matching database user, and a schema owned by that user. That user may create objects in its own
 * schema but is denied reads on dbo, sys and INFORMATION_SCHEMA. DeleteDbSchema undoes these steps
 * in reverse, but only after GetUserObjects confirms the principal no longer owns any user-created
 * objects. The schema, user and login always share one name, bracket-quoted by QuoteName before it
 * is spliced into DDL. Login statements run on a copy of the host connection string whose catalog
 * is switched to master.
 */
using System.Collections.Generic;
using System.Data;
using TorteVan.SqlData.Common;
using TorteVan.SqlData.Models;
using System.Threading.Tasks;
using TorteVan.Worksheets.WebApi.Models;

namespace TorteVan.Worksheets.WebApi.Services
{
    public class DbSchema
    {
        public string ServerName { get; set; }
        public string DatabaseName { get; set; }
        public string SchemaName { get; set; }
        public string Password { get; set; }
    }

    public class SqlDbSchemaManager
    {
        private readonly WorksheetsDbService _dbService;

        /// <summary>
        /// Lists non-system tables, views, procedures, functions and triggers owned by the named
        /// database principal. An object with no explicit owner is attributed to its schema's owner
        /// through the CASE expression.
        /// </summary>
        private async Task<IList<string>> GetUserObjects(string masterConnectionString, string userName)
        {
            var query = @"
            ;with objects_cte as
            (
                select
                    o.name, o.type_desc,
                    case when o.principal_id is null then s.principal_id else o.principal_id end as principal_id
                from 
		            sys.objects o inner join sys.schemas s on o.schema_id = s.schema_id
                where o.is_ms_shipped = 0
                and o.type in ('U', 'FN', 'FS', 'FT', 'IF', 'P', 'PC', 'TA', 'TF', 'TR', 'V')
            )

            select cte.name, cte.type_desc
            from objects_cte cte inner join sys.database_principals dp on cte.principal_id = dp.principal_id
            where dp.name = @name;
            ";//add only objects that owned by selected user

            // Each row becomes "name-type_desc", for example "Orders-USER_TABLE"; DeleteDbSchema
            // only looks at how many rows come back.
            var objects = await _dbService.SqlApi(masterConnectionString).ExecuteReaderAsync(query,
                r => r.GetString(0) + "-" + r.GetString(1), new { name = userName });

            return objects;
        }

        public SqlDbSchemaManager(WorksheetsDbService dbService)
        {
            _dbService = dbService;
        }

        /// <summary>
        /// Doubles any closing bracket and wraps the result in brackets, so "a]b" becomes "[a]]b]";
        /// a null name becomes "[]".
        /// </summary>
        private static string QuoteName(string name)
        {
            return "[" + (name ?? "").Replace("]", "]]") + "]";
        }

        /// <summary>
        /// Drops the schema, user and login that CreateDbSchema made for the given name. It refuses
        /// when the principal still owns objects.
        /// </summary>
        public async Task DeleteDbSchema(string hostConnectionString, string schemaName)
        {
            var objects = await GetUserObjects(hostConnectionString, schemaName);

            // Any owned object, even one left in another schema, blocks deletion, so nothing is
            // dropped underneath its owner.
            if(objects.Count > 0) throw new UiFriendlyException("Can't delete DB Schema with active objects");

            // The schema is dropped before the user because SQL Server will not drop a user who
            // still owns a schema.
            await _dbService.SqlApi(hostConnectionString).ExecuteAsync ("DROP SCHEMA " + QuoteName(schemaName));
            await _dbService.SqlApi(hostConnectionString).ExecuteAsync ("DROP USER " + QuoteName(schemaName));
            // Logins are server-level, so the last drop runs with the catalog set to master rather
            // than the host database.
            var connectionString = SqlHelper.AlterConnectionString(hostConnectionString, new Dictionary<SqlHelper.ConnectionStringParts, string> {{SqlHelper.ConnectionStringParts.Catalog, "master"}});
            await _dbService.SqlApi(connectionString).ExecuteAsync ("DROP LOGIN " + QuoteName(schemaName));
        }

        /// <summary>
        /// Creates the login, user and schema for dbUser unless a database principal of that name
        /// already exists in the host database.
        /// </summary>
        public async Task CreateDbSchema(string hostConnectionString, string dbUser, string pass)
        {
            var dbuserObjects = await _dbService.SqlApi(hostConnectionString).ExecuteReaderAsync ("SELECT [name] FROM [sys].[database_principals] where [name] = @name", r => r.GetString(0),
                new { name = dbUser});

            // An existing principal makes the call a silent no-op, so a repeated call does not
            // fail on CREATE USER; the login is not checked separately.
            if (dbuserObjects.Count > 0) return;

            var quotedUser = QuoteName(dbUser);
            var connectionString = SqlHelper.AlterConnectionString(hostConnectionString, new Dictionary<SqlHelper.ConnectionStringParts, string> { { SqlHelper.ConnectionStringParts.Catalog, "master" } });
            // Single quotes in the password are doubled so it stays inside the string literal; the
            // login is created in master.
            await _dbService.SqlApi(connectionString).ExecuteAsync ($"CREATE LOGIN {quotedUser} WITH PASSWORD = '{pass?.Replace("'", "''")}'");
            await _dbService.SqlApi(hostConnectionString).ExecuteAsync ("CREATE USER " + quotedUser);
            // One batch creates the schema owned by the new user, denies reads on the shared
            // schemas, and grants ALTER on its own schema plus CREATE TABLE, PROCEDURE and VIEW.
            await _dbService.SqlApi(hostConnectionString).ExecuteAsync (@$"
                    CREATE SCHEMA {quotedUser} AUTHORIZATION {quotedUser}
                    DENY SELECT ON schema::[dbo] TO {quotedUser}
                    DENY SELECT ON schema::[sys] TO {quotedUser}
                    DENY SELECT ON schema::[INFORMATION_SCHEMA] TO {quotedUser}

                    GRANT ALTER ON Schema :: {quotedUser} TO {quotedUser}
                    GRANT CREATE TABLE TO {quotedUser}
                    GRANT CREATE PROCEDURE TO {quotedUser}
                    GRANT CREATE VIEW TO {quotedUser}
                ");
        }
    }
}
