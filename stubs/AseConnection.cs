// Stand-in for the Sybase ASE ADO.NET client (AdoNetCore.AseClient), which no package registry
// reachable here serves. It holds only the connection class that SybaseAseDataProvider opens;
// opening it fails, since no Sybase ASE client or server is available here.
using System;
using System.Data;
using System.Data.Common;

namespace AdoNetCore.AseClient
{
    public class AseConnection : DbConnection
    {
        public AseConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString { get; set; }
        public override string Database => "";
        public override string DataSource => "";
        public override string ServerVersion => "";
        public override ConnectionState State => ConnectionState.Closed;

        public override void Open()
        {
            throw new NotSupportedException("No Sybase ASE client or server is available here.");
        }

        public override void Close()
        {
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException("No Sybase ASE client or server is available here.");
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            throw new NotSupportedException("No Sybase ASE client or server is available here.");
        }

        protected override DbCommand CreateDbCommand()
        {
            throw new NotSupportedException("No Sybase ASE client or server is available here.");
        }
    }
}
