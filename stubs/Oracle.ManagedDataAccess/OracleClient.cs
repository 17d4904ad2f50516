// Stand-in for the Oracle Data Provider for .NET (Oracle.ManagedDataAccess), which is not served
// for .NET Framework, and for an Oracle server, which does not run here. It holds only the members
// that LfsManager calls. No connection ever opens: Open fails, saying that no Oracle server can
// be reached, so nothing else is ever run against a server.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Oracle.ManagedDataAccess.Client
{
    public class OracleConnection : DbConnection
    {
        public override string ConnectionString { get; set; }

        public override string Database => string.Empty;

        public override string DataSource => string.Empty;

        public override string ServerVersion => string.Empty;

        public override ConnectionState State => ConnectionState.Closed;

        public override void Open()
        {
            throw new InvalidOperationException("No Oracle server can be reached: this build has no Oracle client.");
        }

        public override void Close()
        {
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw NotOpen();
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            throw NotOpen();
        }

        protected override DbCommand CreateDbCommand()
        {
            throw NotOpen();
        }

        internal static Exception NotOpen()
        {
            return new InvalidOperationException("The Oracle connection is not open.");
        }
    }

    public class OracleParameter
    {
        public OracleParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public string ParameterName { get; set; }

        public object Value { get; set; }
    }

    public class OracleCommand : IDisposable
    {
        public OracleCommand(string commandText, OracleConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        public string CommandText { get; set; }

        public OracleConnection Connection { get; set; }

        public List<OracleParameter> Parameters { get; } = new List<OracleParameter>();

        public void Dispose()
        {
        }
    }

    public class OracleDataAdapter : IDisposable
    {
        public OracleDataAdapter(OracleCommand selectCommand)
        {
            SelectCommand = selectCommand;
        }

        public OracleCommand SelectCommand { get; set; }

        /// <summary>
        /// Always fails, since no connection can be open.
        /// </summary>
        public int Fill(DataTable dataTable)
        {
            throw OracleConnection.NotOpen();
        }

        public void Dispose()
        {
        }
    }
}
