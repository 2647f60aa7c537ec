/*
 * Defines the supported database engines and the ordered SQL access levels 0 to 4; EnumMember
 * attributes give serializers display labels, such as "Schema Admin" for SqlExecute, while Write
 * keeps its member name.
 */
using System.Runtime.Serialization;

namespace TorteVan.Worksheets.WebApi.Models
{
    public enum ConnectionTypes
    {
        SqlServer = 2,
        PostgreSql = 3,
        Oracle = 4,
        MySql = 5,
        SybaseAse = 6
    }

    public enum SqlAccessLevel
    {
        [EnumMember(Value = "No Access")]
        NoAccess = 0,
        [EnumMember(Value = "Read / SP Execute")]
        Read = 1,
        Write = 2,
        [EnumMember(Value = "Schema Admin")]
        SqlExecute = 3,
        [EnumMember(Value = "Database Admin")]
        Admin = 4
    }
}
