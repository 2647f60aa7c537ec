/*
 * Plain data-transfer classes for the SQL data layer, with no behavior of their own. They carry
 * query results as a table or as row dictionaries, filter and query-shaping requests, raw SQL
 * execution requests, and the payloads for saving, appending and updating. TableDto is shared by
 * results and by SaveDataDto and AppendDataDto, whose FieldNames and Rows the providers'
 * BulkInsert methods read.
 */
using System.Collections.Generic;
using System.Data;

namespace TorteVan.SqlData.Models
{
    public class QueryResult
    {
        public enum ResultTypes
        {
            Table,
            Items,
            Selection
        }

        public TableDto Table { get; set; }
        public List<Dictionary<string, object>> Items { get; set; }
    }

    /// <summary>
    /// Rows as value arrays, in the order of FieldNames.
    /// </summary>
    public class TableDto
    {
        public List<string> FieldNames { get; set; }
        /// <summary>
        /// Arrays line up with FieldNames by position; PostgreSQL BulkInsert writes them under a
        /// column list built from FieldNames, so a shorter or reordered array shifts values into
        /// the wrong columns.
        /// </summary>
        public List<object[]> Rows { get; set; }
    }

    public class FilterRequestObject
    {
        public string FilterString { get; set; }
        /// <summary>
        /// Keyed by parameter name, separate from FilterString, so filter values are passed as
        /// parameters rather than spliced into the text.
        /// </summary>
        public Dictionary<string, object> FilterParameters { get; set; }
    }

    public class QueryInfoRequestObject : FilterRequestObject
    {
        public string Select { get; set; }
        public string OrderBy { get; set; }
        public int? Skip { get; set; }
        /// <summary>
        /// Both are nullable; the providers' paging builders treat a missing skip or top as no
        /// limit on that side.
        /// </summary>
        public int? Top { get; set; }
        public string MainTableAlias { get; set; }
        public string TablesJoin { get; set; }
    }

    public class ExecuteDto
    {
        public string Sql { get; set; }
        public CommandType? CommandType { get; set; }
        public Dictionary<string, object> Parameters { get; set; }
    }

    public class SaveDataDto
    {
        public TableDto TableData { get; set; }
        public List<string> PrimaryKeys { get; set; }
    }

    public class AppendDataDto
    {
        public TableDto TableData { get; set; }
    }

    public class SaveInfo
    {
        public int Inserted { get; set; }
        /// <summary>
        /// Counts of rows added and of existing rows changed by one save.
        /// </summary>
        public int Updated { get; set; }
    }

    public class UpdateTableRequestDto
    {
        public Dictionary<string, object> UpdateProperties { get; set; }
        public FilterRequestObject Filter { get; set; }
    }
}
