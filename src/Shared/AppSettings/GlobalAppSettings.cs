using System.Data.Common;
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Screenshots.Settings;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Settings stored as rows of (scope type, scope id, root key, JSON value). The snapshot reads the
/// global scope; an updater edits the rows of its scopes and writes them on CommitAsync.
/// </summary>
public class GlobalAppSettings(DapperDataConnection database, UserContextAccessor userContextAccessor)
{
    private static readonly JsonSerializerSettings Json = new() { ContractResolver = new CamelCasePropertyNamesContractResolver() };

    public IGlobalAppSettingsSnapshot GetSnapshot()
    {
        using var db = database.GetDatabaseOrPanic();
        return new Snapshot(db.Query<(string RootKey, string Value)>(
                "SELECT RootKey, Value FROM AppSettings WHERE ScopeType = @ScopeType AND ScopeId = @ScopeId", SettingsScopes.Global)
            .ToDictionary(row => row.RootKey, row => row.Value));
    }

    public Task<IGlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken = default) =>
        GetUpdaterAsync([SettingsScopes.Global], cancellationToken);

    /// <summary>
    /// Without scopes, the updater edits the current user context's scope: with multitenancy each
    /// user is their own tenant.
    /// </summary>
    public async Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(SettingsScope[]? scopes = null, CancellationToken cancellationToken = default)
    {
        scopes ??= [userContextAccessor.SettingsScope];
        var transaction = await database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        var values = new Dictionary<SettingsKey, string>();
        foreach (var scope in scopes)
        {
            var rows = await transaction.Connection!.QueryAsync<(string RootKey, string Value)>(new CommandDefinition(
                "SELECT RootKey, Value FROM AppSettings WHERE ScopeType = @ScopeType AND ScopeId = @ScopeId FOR UPDATE",
                scope, transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
            foreach (var row in rows)
                values[new SettingsKey(scope, row.RootKey)] = row.Value;
        }

        return new Updater(transaction, scopes[0], values);
    }

    private sealed class Snapshot(Dictionary<string, string> values) : IGlobalAppSettingsSnapshot
    {
        public T? Get<T>(string rootKey) =>
            values.TryGetValue(rootKey, out var value) ? JsonConvert.DeserializeObject<T>(value, Json) : default;
    }

    /// <summary>
    /// Typed reads and writes go to the first scope. Nothing is written before CommitAsync;
    /// disposing an updater that was not committed rolls its transaction back.
    /// </summary>
    private sealed class Updater(DbTransaction transaction, SettingsScope scope, Dictionary<SettingsKey, string> values)
        : IGlobalAppSettingsUpdater
    {
        private readonly HashSet<SettingsKey> _changed = [];

        public T? Get<T>(string rootKey) =>
            values.TryGetValue(new SettingsKey(scope, rootKey), out var value) ? JsonConvert.DeserializeObject<T>(value, Json) : default;

        public void Set<T>(string rootKey, T value)
        {
            var key = new SettingsKey(scope, rootKey);
            values[key] = JsonConvert.SerializeObject(value, Json);
            _changed.Add(key);
        }

        public IEnumerable<SettingsKey> GetAllRootKeys() => values.Keys.ToArray();

        public void Delete(SettingsKey key)
        {
            values.Remove(key);
            _changed.Add(key);
        }

        public async Task CommitAsync(CancellationToken cancellationToken)
        {
            foreach (var key in _changed)
            {
                var sql = values.ContainsKey(key)
                    ? "INSERT INTO AppSettings (ScopeType, ScopeId, RootKey, Value) VALUES (@ScopeType, @ScopeId, @RootKey, @Value) ON DUPLICATE KEY UPDATE Value = @Value"
                    : "DELETE FROM AppSettings WHERE ScopeType = @ScopeType AND ScopeId = @ScopeId AND RootKey = @RootKey";
                await transaction.Connection!.ExecuteAsync(new CommandDefinition(sql,
                    new { key.Scope.ScopeType, key.Scope.ScopeId, key.RootKey, Value = values.GetValueOrDefault(key) },
                    transaction, cancellationToken: cancellationToken)).ConfigureAwait(false);
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        public void Dispose() => transaction.Dispose();
    }
}

/// <summary>
/// The global settings as they were read. A key that is not stored reads as its default.
/// </summary>
public interface IGlobalAppSettingsSnapshot
{
    T? Get<T>(string rootKey);

    string AuthenticationType() => Get<string>(SettingsKeys.AuthenticationType) ?? "ManicTime";
    bool MultitenancyEnabled() => Get<bool>(SettingsKeys.Multitenancy);
    ScreenshotsSettings GetScreenshotsSettings() => Get<ScreenshotsSettings>(SettingsKeys.Screenshots) ?? ScreenshotsSettings.Off;
}

public interface IGlobalAppSettingsUpdater : IDisposable
{
    T? Get<T>(string rootKey);
    void Set<T>(string rootKey, T value);
    IEnumerable<SettingsKey> GetAllRootKeys();
    void Delete(SettingsKey key);
    Task CommitAsync(CancellationToken cancellationToken);

    void SetScreenshotsSettings(ScreenshotsSettings settings) => Set(SettingsKeys.Screenshots, settings);

    void SetScreenshotsEnabled(bool enabled) =>
        SetScreenshotsSettings((Get<ScreenshotsSettings>(SettingsKeys.Screenshots) ?? ScreenshotsSettings.Off) with { Enabled = enabled });

    List<CustomWorkTime> GetWorkTimeCustomWorkTime() => Get<List<CustomWorkTime>>(SettingsKeys.CustomWorkTime) ?? [];
    void SetWorkTimeCustomWorkTime(List<CustomWorkTime> customWorkTime) => Set(SettingsKeys.CustomWorkTime, customWorkTime);
}

/// <summary>
/// The root keys the server's settings are stored under.
/// </summary>
public static class SettingsKeys
{
    public const string AuthenticationType = "AuthenticationType";
    public const string Multitenancy = "Multitenancy";
    public const string Screenshots = "Screenshots";
    public const string CustomWorkTime = "CustomWorkTime";
    public const string EmailReportRecipients = "EmailReportRecipients";
    public const string DeploymentContent = "DeploymentContent";
    public const string License = "License";
}

public record SettingsScope(string ScopeType, string ScopeId);

public record SettingsKey(SettingsScope Scope, string RootKey);

public static class SettingsScopes
{
    public static SettingsScope Global { get; } = new("Global", "");
    public static SettingsScope User(int userId) => new("User", userId.ToString());
}

/// <summary>
/// A custom work time for some users. Fields other than UserIds are kept as they were stored.
/// </summary>
public class CustomWorkTime
{
    public int[] UserIds { get; set; } = [];

    [JsonExtensionData]
    public IDictionary<string, Newtonsoft.Json.Linq.JToken>? Settings { get; set; }
}
