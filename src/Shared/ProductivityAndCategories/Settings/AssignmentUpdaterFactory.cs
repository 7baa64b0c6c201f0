using System.Data.Common;
using Dapper;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Multitenancy;

namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

/// <summary>
/// Assignment rules, each assigning to a user. With multitenancy an updater sees only the current
/// user's rules, as each user is their own tenant.
/// </summary>
public class AssignmentUpdaterFactory(DapperDataConnection database, IMultitenancySettings multitenancySettings, IUserAccessor userAccessor)
{
    public AssignmentReferenceUpdater Create(DbTransaction transaction) => new(transaction);

    public async Task<AssignmentUpdater> CreateAsync(CancellationToken cancellationToken)
    {
        var transaction = await database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        var tenantUserId = multitenancySettings.Enabled ? userAccessor.User.UserId : (int?)null;
        var rules = await transaction.Connection!.QueryAsync<AssignmentRule>(new CommandDefinition(
            "SELECT Id, UserId FROM AssignmentRules WHERE @tenantUserId IS NULL OR UserId = @tenantUserId FOR UPDATE",
            new { tenantUserId }, transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
        return new AssignmentUpdater(transaction, rules.ToList());
    }
}

public record AssignmentRule(int Id, int? UserId);

/// <summary>
/// Removes users from the rules that assign to them, in the transaction it is given.
/// </summary>
public class AssignmentReferenceUpdater(DbTransaction transaction)
{
    public Task RemoveDeletedUserReferencesFromAssignmentRules(int userId, CancellationToken cancellationToken) =>
        ExecuteAsync("UPDATE AssignmentRules SET UserId = NULL WHERE UserId = @userId", new { userId }, cancellationToken);

    public Task RemoveAllNonExistentUserReferencesFromAssignmentRules(CancellationToken cancellationToken) =>
        ExecuteAsync("UPDATE AssignmentRules r SET r.UserId = NULL WHERE NOT EXISTS (SELECT 1 FROM Users u WHERE u.UserId = r.UserId)",
            null, cancellationToken);

    private Task ExecuteAsync(string sql, object? parameters, CancellationToken cancellationToken) =>
        transaction.Connection!.ExecuteAsync(new CommandDefinition(sql, parameters, transaction, cancellationToken: cancellationToken));
}

/// <summary>
/// Edits the rules it read; CommitAsync deletes those taken out. Disposing it without a commit
/// changes nothing.
/// </summary>
public sealed class AssignmentUpdater(DbTransaction transaction, List<AssignmentRule> rules) : IDisposable
{
    private readonly List<AssignmentRule> _removed = [];

    public void DeleteAll() => DeleteRange(_ => true);

    public void DeleteRange(Predicate<AssignmentRule> match)
    {
        _removed.AddRange(rules.FindAll(match));
        rules.RemoveAll(match);
    }

    public async Task CommitAsync(CancellationToken cancellationToken)
    {
        await transaction.Connection!.ExecuteAsync(new CommandDefinition("DELETE FROM AssignmentRules WHERE Id IN @ids",
            new { ids = _removed.Select(r => r.Id).ToArray() }, transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    public void Dispose() => transaction.Dispose();
}
