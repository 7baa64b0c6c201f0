// Stand-in for SQL Server, which these machines cannot run: a connection to MariaDB through
// MySqlConnector that runs the server's T-SQL procedure calls. A command `EXEC [schema].name a, b`
// is sent as `CALL schema.name(a, b)`; every other command is sent as it is.
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using MySqlConnector;

namespace Stubs.SqlServer;

public sealed partial class SqlServerConnection(string connectionString) : DbConnection
{
    // Commands run in the connection's open transaction, whether or not they name it.
    private readonly MySqlConnection _connection =
        new(new MySqlConnectionStringBuilder(connectionString) { IgnoreCommandTransaction = true }.ConnectionString);

    [AllowNull]
    public override string ConnectionString { get => _connection.ConnectionString; set => _connection.ConnectionString = value; }
    public override string Database => _connection.Database;
    public override string DataSource => _connection.DataSource;
    public override string ServerVersion => _connection.ServerVersion;
    public override ConnectionState State => _connection.State;
    public override void ChangeDatabase(string databaseName) => _connection.ChangeDatabase(databaseName);
    public override void Open() => _connection.Open();
    public override Task OpenAsync(CancellationToken cancellationToken) => _connection.OpenAsync(cancellationToken);
    public override void Close() => _connection.Close();
    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => _connection.BeginTransaction(isolationLevel);
    protected override DbCommand CreateDbCommand() => new ProcedureCallCommand(this, _connection.CreateCommand());

    protected override void Dispose(bool disposing)
    {
        if (disposing) _connection.Dispose();
        base.Dispose(disposing);
    }

    [GeneratedRegex(@"^\s*EXEC\s+([\w\[\]\.]+)\s*(.*?)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex ExecPattern();

    private static string ToMariaDb(string commandText)
    {
        var match = ExecPattern().Match(commandText);
        return match.Success
            ? $"CALL {match.Groups[1].Value.Replace("[", "").Replace("]", "")}({match.Groups[2].Value})"
            : commandText;
    }

    private sealed class ProcedureCallCommand(SqlServerConnection connection, MySqlCommand command) : DbCommand
    {
        private DbTransaction? _transaction;

        [AllowNull]
        public override string CommandText { get => command.CommandText; set => command.CommandText = ToMariaDb(value ?? ""); }
        public override int CommandTimeout { get => command.CommandTimeout; set => command.CommandTimeout = value; }
        public override CommandType CommandType { get => command.CommandType; set => command.CommandType = value; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get => command.UpdatedRowSource; set => command.UpdatedRowSource = value; }
        /// <summary>
        /// Setting the connection throws in this stub, unlike SqlCommand, which accepts another
        /// connection.
        /// </summary>
        protected override DbConnection? DbConnection { get => connection; set => throw new NotSupportedException(); }
        protected override DbParameterCollection DbParameterCollection => command.Parameters;
        /// <summary>
        /// The transaction is only stored here and never checked. SqlCommand instead throws when
        /// its connection has a pending local transaction and the command runs without it.
        /// </summary>
        protected override DbTransaction? DbTransaction { get => _transaction; set => _transaction = value; }
        public override void Cancel() => command.Cancel();
        public override void Prepare() => command.Prepare();
        protected override DbParameter CreateDbParameter() => command.CreateParameter();
        public override int ExecuteNonQuery() => command.ExecuteNonQuery();
        public override object? ExecuteScalar() => command.ExecuteScalar();
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => command.ExecuteReader(behavior);
        public override Task<int> ExecuteNonQueryAsync(CancellationToken cancellationToken) => command.ExecuteNonQueryAsync(cancellationToken);
        public override Task<object?> ExecuteScalarAsync(CancellationToken cancellationToken) => command.ExecuteScalarAsync(cancellationToken);
        protected override async Task<DbDataReader> ExecuteDbDataReaderAsync(CommandBehavior behavior, CancellationToken cancellationToken) =>
            await command.ExecuteReaderAsync(behavior, cancellationToken);

        protected override void Dispose(bool disposing)
        {
            if (disposing) command.Dispose();
            base.Dispose(disposing);
        }
    }
}
