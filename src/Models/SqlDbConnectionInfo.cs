/*
 * Describes a SQL database connection. The link form carries its name, owner, type, access levels
 * and pricing. The full form adds the server settings and credentials in ConfigInfo.
 */
using System.Text.Json.Serialization;
using TorteVan.SqlData.Common;

namespace TorteVan.Worksheets.WebApi.Models
{
    public class SqlDbConnectionLinkInfo
    {
        public int? ConnectionId { get; set; }
        public string ConnectionName { get; set; }
        public string OwnerName { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Reads and writes the nullable connection type as a string through the given converter,
        /// rather than as a number.
        /// </summary>
        [JsonConverter(typeof(SqlData.Common.StringNullableEnumConverter<ConnectionTypes?>))]
        public ConnectionTypes? ConnectionType { get; set; }

        /// <summary>
        /// These four access levels are separate nullable values for public access, public access
        /// to code, and their non-public counterparts.
        /// </summary>
        public SqlAccessLevel? PublicAccess { get; set; }
        public SqlAccessLevel? PublicAccessToCode { get; set; }
        public SqlAccessLevel? AccessLevel { get; set; }
        public SqlAccessLevel? CodeAccessLevel { get; set; }
        public string DefaultSchema { get; set; }

        public string PricingCode { get; set; }
    }

    public class SqlDbConnectionInfo : SqlDbConnectionLinkInfo
    {
        public string DatabasePricingCode { get; set; }
        /// <summary>
        /// Server, database, user name, password and any extra settings, grouped apart from the
        /// link fields.
        /// </summary>
        public ConfigInfo ConnectionConfig { get; set; }

        public class ConfigInfo
        {
            public string ServerName { get; set; }
            public string DatabaseName { get; set; }
            public string UserName { get; set; }
            public string Password { get; set; }
            public string AdditionalSettings { get; set; }
        }
    }
}
