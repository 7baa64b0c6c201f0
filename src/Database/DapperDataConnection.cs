/*
 * Runs every database command through Dapper on its own short-lived connection, made by the
 * factory passed to the constructor. Each helper calls GetDatabaseOrPanic, runs one command, and
 * disposes the connection when its await using block ends. BeginTransactionAsync is the one
 * exception: it opens a connection and hands it to ConnectionTransaction. Closing that transaction
 * also closes the connection, so transactional commands run on transaction.Connection with the
 * transaction passed along.
 */
using System.Data;
using System.Data.Common;
using Dapper;

namespace Oblatix.ManicTime.Server.Database;

/// <summary>
/// The server's database. Each call to GetDatabaseOrPanic gives a new connection, so commands may
/// run at the same time; the helpers below open one for a single command and close it after.
/// </summary>
public class DapperDataConnection(string? connectionString, Func<string, DbConnection> createConnection)
{
    /// <summary>
    /// The check runs on every call, not at construction, so a missing connection string fails only
    /// when the database is first used.
    /// </summary>
    public DbConnection GetDatabaseOrPanic() => string.IsNullOrEmpty(connectionString)
        ? throw new InvalidOperationException("No database connection string is configured.")
        : createConnection(connectionString);

    public async Task<T?> ExecuteScalarAsync<T>(CommandDefinition command)
    {
        await using var db = GetDatabaseOrPanic();
        // Dapper opens the closed connection for the command itself, and the connection is
        // disposed as soon as the single value has been read.
        return await db.ExecuteScalarAsync<T>(command).ConfigureAwait(false);
    }

    public Task<T?> ExecuteScalarAsync<T>(string sql, object? parameters, CancellationToken cancellationToken) =>
        ExecuteScalarAsync<T>(new CommandDefinition(sql, parameters, cancellationToken: cancellationToken));

    public async Task<int> ExecuteAsync(string sql, object? parameters, CancellationToken cancellationToken)
    {
        await using var db = GetDatabaseOrPanic();
        return await db.ExecuteAsync(new CommandDefinition(sql, parameters, cancellationToken: cancellationToken)).ConfigureAwait(false);
    }

    public async Task<T[]> QueryAsync<T>(string sql, object? parameters, CancellationToken cancellationToken)
    {
        await using var db = GetDatabaseOrPanic();
        // ToArray collects all rows into an array before the connection is disposed at the end of
        // the method.
        return (await db.QueryAsync<T>(new CommandDefinition(sql, parameters, cancellationToken: cancellationToken)).ConfigureAwait(false)).ToArray();
    }

    /// <summary>
    /// Opens a connection and begins a transaction on it; disposing the transaction closes the
    /// connection.
    /// </summary>
    public async Task<DbTransaction> BeginTransactionAsync(CancellationToken cancellationToken = default)
    {
        // Not disposed here: the connection must stay open for the transaction's lifetime, and
        // ConnectionTransaction takes over disposing it.
        var db = GetDatabaseOrPanic();
        await db.OpenAsync(cancellationToken).ConfigureAwait(false);
        return new ConnectionTransaction(db, await db.BeginTransactionAsync(cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// Passes every operation to the inner transaction and reports the owning connection. Callers
    /// can therefore run commands on transaction.Connection, and one dispose releases both objects.
    /// </summary>
    private sealed class ConnectionTransaction(DbConnection connection, DbTransaction transaction) : DbTransaction
    {
        public override IsolationLevel IsolationLevel => transaction.IsolationLevel;
        protected override DbConnection DbConnection => connection;
        public override void Commit() => transaction.Commit();
        public override void Rollback() => transaction.Rollback();
        public override Task CommitAsync(CancellationToken cancellationToken = default) => transaction.CommitAsync(cancellationToken);

        /// <summary>
        /// The transaction is disposed before the connection it runs on, and the same order is kept
        /// in DisposeAsync.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            transaction.Dispose();
            connection.Dispose();
            base.Dispose(disposing);
        }

        public override async ValueTask DisposeAsync()
        {
            await transaction.DisposeAsync().ConfigureAwait(false);
            await connection.DisposeAsync().ConfigureAwait(false);
        }
    }
}
