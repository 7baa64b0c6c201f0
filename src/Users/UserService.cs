/*
 * Removes, updates, creates, locks and renames server users, coordinating the user table with
 * every store that keeps per-user rows: teams and managers, assignment rules, annual leave, leave
 * requests, on-duty settings, screenshot diagnostics and tag combination lists. Deletion opens a
 * transaction on the user database, clears the dependent rows first, deletes the user row last and
 * commits only at the end. A sweeping variant does the same clean-up for user ids that no longer
 * exist. The Windows-only methods read directory accounts through the user finder, then hand
 * changed records to the class's UpdateAsync overloads. New users join every autojoin team right
 * after their row is created.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;
using Oblatix.ManicTime.Server.Configuration;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    /// <summary>
    /// Returns true unconditionally, so callers never see this service as read-only.
    /// </summary>
    public bool CanEditUsers => true;

    private readonly AsyncLockWithKey _getOrCreateUserLock = new(true);
    private readonly IUserDatabase _userDatabase;
    private readonly ServerRoleDatabase _serverRoleDatabase;
    private readonly TeamDatabase _teamDatabase;
    private readonly LeaveService _leaveService;
    private readonly LeaveTypeDatabase _leaveTypeDatabase;
    private readonly IWindowsUserFinder _windowsUserFinder;
    private readonly ITimelineService _timelineService;
    private readonly PasswordHasher _passwordHasher;
    private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ILogger<UserService> _logger;
    private readonly TokenGenerator _tokenGenerator;
    private readonly IUserContextScopeFactory _userContextScopeFactory;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly NotificationService _notificationService;
    private readonly TagCombinationListDatabase _tagCombinationListDatabase;
    private readonly AnnualLeaveDatabase _annualLeaveDatabase;
    private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;
    private readonly TimeProvider _timeProvider;
    private readonly ILicenseReader _licenseReader;
    private readonly DapperDataConnection dapperDataConnection;
    private readonly IOptions<ActiveDirectorySettings> activeDirectorySettings;

    /// <summary>
    /// Stores every dependency as given, except the license reader, which is resolved from the
    /// service provider inside the constructor instead of being taken as its own parameter.
    /// </summary>
    public UserService(
        IUserDatabase userDatabase, 
        ServerRoleDatabase serverRoleDatabase, 
        TeamDatabase teamDatabase, 
        LeaveService leaveService,
        LeaveTypeDatabase leaveTypeDatabase, 
        IWindowsUserFinder windowsUserFinder,
        ITimelineService timelineService,
        PasswordHasher passwordHasher, 
        ScreenshotsDiagnosticsService screenshotsDiagnosticsService, 
        GlobalAppSettings globalAppSettings,
        ILogger<UserService> logger,
        TokenGenerator tokenGenerator,
        IUserContextScopeFactory userContextScopeFactory,
        IMultitenancySettings multitenancySettings,
        NotificationService notificationService,
        IServiceProvider serviceProvider,
        DapperDataConnection dapperDataConnection,
        IOptions<ActiveDirectorySettings> activeDirectorySettings,
        TagCombinationListDatabase tagCombinationListDatabase,
        AnnualLeaveDatabase annualLeaveDatabase,
        AssignmentUpdaterFactory assignmentUpdaterFactory,
        TimeProvider timeProvider)
    {
        _userDatabase = userDatabase;
        _serverRoleDatabase = serverRoleDatabase;
        _teamDatabase = teamDatabase;
        _leaveService = leaveService;
        _leaveTypeDatabase = leaveTypeDatabase;
        _windowsUserFinder = windowsUserFinder;
        _timelineService = timelineService;
        _passwordHasher = passwordHasher;
        _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
        _globalAppSettings = globalAppSettings;
        _logger = logger;
        _tokenGenerator = tokenGenerator;
        _userContextScopeFactory = userContextScopeFactory;
        _multitenancySettings = multitenancySettings;
        _notificationService = notificationService;
        _tagCombinationListDatabase = tagCombinationListDatabase;
        _annualLeaveDatabase = annualLeaveDatabase;
        _assignmentUpdaterFactory = assignmentUpdaterFactory;
        _timeProvider = timeProvider;
        this.dapperDataConnection = dapperDataConnection;
        this.activeDirectorySettings = activeDirectorySettings;
        // GetRequiredService throws if no ILicenseReader is registered, so a missing registration
        // fails when the service is constructed rather than on first use.
        _licenseReader = serviceProvider.GetRequiredService<ILicenseReader>();
    }
       
    [SuppressMessage("Usage", "CA2254:Template should be a static expression")]
    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        var user = await _userDatabase.FindByUserIdAsync(userId);
        // A missing user is a silent no-op, so deleting the same id twice does not throw.
        if (user is null)
        {
            return;
        }

        // The transaction is disposed when the method exits whether or not it was committed; the
        // changes are committed only if execution reaches CommitAsync at the end.
        await using var transaction = await _userDatabase.BeginTransactionAsync();

        _logger.LogTrace("Deleting all user records from UserTeam by UserId");
        await _teamDatabase.DeleteUserTeamsByUserId(userId, cancellationToken);

        _logger.LogTrace("Updating over two-line-filter settings of assignment rules by UserId");
        // The assignment updater is built around this transaction, so the rule edits are made
        // through the same transaction object that is committed below.
        await _assignmentUpdaterFactory.Create(transaction).RemoveDeletedUserReferencesFromAssignmentRules(userId, cancellationToken);

        _logger.LogTrace("Deleting all annual leave configurations by UserId");
        await _annualLeaveDatabase.DeleteAnnualLeaveByUserIdAsync(userId, cancellationToken);

        _logger.LogTrace("Deleting all leave requests by UserId");
        // The leave type database also receives the transaction explicitly, unlike the team,
        // annual leave and on-duty calls around it.
        await _leaveTypeDatabase.DeleteByUserIdAsync(transaction, userId, cancellationToken);

        _logger.LogTrace("Deleting OnDutySettings by UserId");
        await _leaveService.DeleteOnDutySettings(userId, cancellationToken);

        _logger.LogTrace("Deleting all data associated with UserId");
        await _screenshotsDiagnosticsService.DeleteUserSpecificDataAsync(userId, cancellationToken);
        await _tagCombinationListDatabase.DeleteAllTagCombinationListsByUserId(userId, cancellationToken);

        _logger.LogTrace("Deleting managers by UserId");
        await _teamDatabase.DeleteTeamManagerByUserId(userId, cancellationToken);

        _logger.LogTrace("Deleting user from database by UserId");
        // The user row is deleted only after every table keyed by this user id has been cleared,
        // so the user record is the last thing removed.
        await _userDatabase.DeleteAsync(user.Id);

        _logger.LogTrace("Committing transaction");
        // Cancellation is checked here too: a cancelled token can stop the commit after all
        // deletes have been issued.
        await transaction.CommitAsync(cancellationToken);
    }

    [SuppressMessage("Usage", "CA2254:Template should be a static expression")]
    public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
    {
        // Same transaction pattern as DeleteAsync: only the assignment rules and leave request
        // steps receive the transaction explicitly, and the final CommitAsync is what commits the
        // work.
        await using var transaction = await _userDatabase.BeginTransactionAsync();

        _logger.LogTrace("Remove deleted assignees from assignment rules");
        await _assignmentUpdaterFactory.Create(transaction).RemoveAllNonExistentUserReferencesFromAssignmentRules(cancellationToken);

        _logger.LogTrace("Deleting all teams of non existent users");
        await _teamDatabase.DeleteUserTeamsOfNonExistentUsers(cancellationToken);

        _logger.LogTrace("Deleting all annual leaves of non existent users");
        await _annualLeaveDatabase.DeleteAnnualLeavesOfNonExistentUsersAsync(cancellationToken);

        _logger.LogTrace("Deleting all leave requests of non existent users");
        await _leaveTypeDatabase.DeleteByNotExistentUsersAsync(transaction, cancellationToken);

        _logger.LogTrace("Deleting all on duty settings of non existent users");
        await _leaveService.DeleteLocationSettingsOfNonExistingUsersAsync(cancellationToken);

        _logger.LogTrace("Deleting all managers of non existent users");
        await _teamDatabase.DeleteTeamManagersOfNonExistentUsers(cancellationToken);

        _logger.LogTrace("Deleting all data for non-existing users");
        await _screenshotsDiagnosticsService.DeleteDataOfNonExistingUsersAsync(cancellationToken);
        await _tagCombinationListDatabase.DeleteTagCombinationListsOfNonExistentUsers(cancellationToken);

        _logger.LogTrace("Committing transaction");
        await transaction.CommitAsync(cancellationToken);
    }

    /// <summary>
    /// This function will update user's name, fullname and email only for those
    /// users wich are acquired from Active Directory.
    /// </summary>
    /// <param name="users">List of users to check for details updates.</param>
    [SupportedOSPlatform("windows")]
    public async Task UpdateUserDetailsFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
        // Users whose source is not ActiveDirectory are skipped, and cancellation ends the loop by
        // returning quietly rather than throwing, so users already updated in earlier iterations
        // keep their changes.
        _logger.LogTrace("Updating user details from Active Directory");

        foreach (var localUser in users)
        {
            if (cancellationToken.IsCancellationRequested) { return; }

            if (localUser.Source != UserSourceType.ActiveDirectory)
            {
                continue;
            }

            _logger.LogTrace($"Trying to get @{localUser.Username} from Active Directory");
            var adUser = _windowsUserFinder.GetByUsername(localUser.Username);

            // Comparing with default covers a lookup that returns nothing, so the user is logged
            // as a warning and left untouched.
            if (adUser == default)
            {
                _logger.LogWarning($"User @{localUser.Username} wasn't found in Active Directory");
                continue;
            }

            // Tracks whether any of the three compared fields differ, so UpdateAsync runs at most
            // once per user, and only when something changed.
            var userModified = false;

            // make copy
            var updatedUser = localUser with { };

            // check whether user has corrrect full username
            var newFullUsername = !string.IsNullOrWhiteSpace(adUser.LogonName) ? adUser.LogonName : adUser.FullUsername; 
            // The logon name wins when it is not blank; for example an empty or whitespace
            // LogonName falls back to the directory FullUsername. String inequality here is
            // ordinal and case-sensitive, so a difference in letter case alone counts as a change.
            if (newFullUsername != updatedUser.FullUsername)
            {
                updatedUser = updatedUser with { FullUsername = newFullUsername };
                userModified = true;
            }

            // check whether user has corrrect fullname & email
            if (adUser.FullName != updatedUser.FullName)
            {
                updatedUser = updatedUser with { FullName = adUser.FullName };
                userModified = true;
            }

            if (adUser.Email != updatedUser.Email)
            {
                updatedUser = updatedUser with { Email = adUser.Email };
                userModified = true;
            }

            // Update user
            if (userModified)
            {
                // Logs with localUser.Username, which is still the pre-update record because every
                // change was applied to the copy made with the with expression.
                _logger.LogInformation($"Updating AD user @{localUser.Username} with updatedUser.Source = {updatedUser.Source} and updatedUser.FullUsername = {updatedUser.FullUsername}");
                await UpdateAsync(updatedUser);
            }
        }
    }

    /// <summary>
    /// This function will rename users if in database there does exist users
    /// with same usernames.
    /// This can happen if we change UserSourceType of the user.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
    {
        // Loads all users once, and the duplicate groups below are built from this in-memory
        // snapshot, while name availability is checked against the database on each attempt.
        var users = (await _userDatabase.GetAllUsers()).ToArray();
        if (users.Length is 0) { return; }

        // check if we have any users with duplicated username
        var duplicatedUsernames = users
            .GroupBy(u => u.Username)
            .Where(x => x.Count() > 1)
            .ToList();

        if (duplicatedUsernames.Count is 0)
        {
            _logger.LogTrace("Migrating user settings: No duplicated usernames found");
            return;
        }

        // Administrators are found with the IsAdministratorLocal predicate over the same snapshot,
        // and membership is then tested by Id for each duplicate.
        var admins = users.Where(UserExtensions.IsAdministratorLocal).ToArray();

        _logger.LogTrace("Migrating user settings: Renaming duplicated usernames");
        foreach (var duplicateGroup in duplicatedUsernames)
        {
            if (cancellationToken.IsCancellationRequested) { return; }

            // Every member of a duplicate group is renamed unless it is skipped: an administrator
            // still found in Active Directory keeps its name, and so does any non-administrator
            // whose source is ActiveDirectory.
            foreach (var user in duplicateGroup)
            {
                string? newUsername = null;

                // Administrators not found in Active Directory get an _AD suffix, regardless of
                // their stored source.
                if (admins.Any(a => a.Id == user.Id))
                {
                    _logger.LogTrace($"Migrating user settings: Trying get user with username {user.Username}");
                    var adUser = _windowsUserFinder.GetByUsername(user.Username);

                    if (adUser != default)
                    {
                        // do not migrate administrators
                        _logger.LogTrace($"Migrating user settings: Username {user.Username} can be migrated, but it is Admin, skipping");
                        continue;
                    }

                    // username => username_AD, username_AD_copy_0, username_AD_copy_1, ...

                    var count = 0;
                    var copyPrefix = string.Empty;
                    // Probes names until one is free: for username jdoe it tries jdoe_AD, then
                    // jdoe_AD_copy_0, then jdoe_AD_copy_1, because count is post-incremented and
                    // starts at zero. Each probe is a database round trip, and the loop ends only
                    // on a free name or cancellation.
                    while (true)
                    {
                        if (cancellationToken.IsCancellationRequested) { return; }

                        // append _AD to the username so we don't have the same username anymore, mayby we have other conflicts but hopefully not        
                        newUsername = $"{user.Username}_AD{copyPrefix}";

                        // try to find this new username in db to be sure, that it doesn't exist
                        var isTaken = await _userDatabase.IsUsernameTakenAsync(newUsername);
                        if (! isTaken) { break; }

                        // copy username will look like:  userna_AD_copy_5
                        copyPrefix = "_copy_" + (count++);
                    }
                }
                else
                {
                    // username => username_MSSQL, username_MSSQL_copy_0, username_MSSQL_copy_1, ...

                    if (user.Source is UserSourceType.ActiveDirectory)
                    {
                        // Non-administrator directory users keep their name, so only users from
                        // other sources receive a source suffix.
                        _logger.LogTrace($"Migrating user settings: Skipping AD user {user.Username}");
                        continue;
                    }

                    var count = 0;
                    var copyPrefix = string.Empty;
                    while (true)
                    {
                        if (cancellationToken.IsCancellationRequested) { return; }

                        // The suffix is the enum name of user.Source, followed by the same _copy_N
                        // sequence used in the administrator branch when earlier candidates are
                        // taken.
                        newUsername = $"{user.Username}_{user.Source}{copyPrefix}";

                        // try to find this new username in db to be sure, that it doesn't exist
                        var isTaken = await _userDatabase.IsUsernameTakenAsync(newUsername);
                        if (! isTaken) { break; }

                        // copy username will look like:  userna_AD_copy_5
                        copyPrefix = "_copy_" + (count++);
                    }
                }

                // update username in db with new username
                var newUser = user with { Username = newUsername };
                // Each rename is saved right away, so a later IsUsernameTakenAsync probe in the
                // same run sees names assigned earlier in the run.
                await UpdateAsync(newUser);
                _logger.LogTrace("Migrating user settings: Username {user.Username} migrated to {newUsername}", user.Username, newUsername);
            }
        }
    }

    /// <summary>
    /// Decides administrator status first, builds the optional leave allowance, creates the user
    /// row, then adds the new user to each autojoin team using the Id the database returned.
    /// </summary>
    public async Task<ServerUser> CreateUserAsync(IUserSource source, CancellationToken cancellationToken)
    {
        var shouldBeAdmin = await ShouldBeAdmin(source, cancellationToken);

        AnnualLeave[]? userAnnualLeaveParameters = default;
        // Without leave settings, the parameters carry null rather than an empty array; with them,
        // exactly one AnnualLeave entry is built from the source's year start, year end and days.
        if (source.LeaveSettings is not null)
        {
            userAnnualLeaveParameters =
            [
                new AnnualLeave
                {
                    YearStart = source.LeaveSettings.YearStart,
                    YearEnd = source.LeaveSettings.YearEnd,
                    AnnualLeaveDays = source.LeaveSettings.AnnualLeaves
                }
            ];
        }

        _logger.LogTrace($"Creating new user with username {source.Username}, permissions: Admin = {shouldBeAdmin}");
        // Autojoin teams are read before the user exists, so a team flagged as autojoin while this
        // call runs may not be included.
        var autojoinTeams = await _teamDatabase.GetAutojoinTeams(cancellationToken);
        var user = await _userDatabase.CreateAsync(new CreateUserParameters(
            shouldBeAdmin, 
            source.Enabled, 
            source.Username, 
            source.FullUserName, 
            source.FullName,
            source.TimeZoneId, 
            source.Email, 
            _timeProvider.GetUtcNow(), 
            source.UserSourceType,
            userAnnualLeaveParameters), 
            cancellationToken);

        if (autojoinTeams is not null)
        {
            // Each autojoin entry contributes its TeamToJoinId; a null list adds the user to no
            // teams.
            foreach (var autojoinTeam in autojoinTeams)
            {
                await _teamDatabase.AddUserTeam(user.Id, autojoinTeam.TeamToJoinId, cancellationToken);
            }
        }

        return user;
    }

    /// <summary>
    /// Unlocking and locking both go through the UpdateAsync overload that takes a transform,
    /// differing only in the Enabled value the transform sets on the record.
    /// </summary>
    public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        return await UpdateAsync(user, dto => dto with { Enabled = true }, cancellationToken);
    }

    public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        return await UpdateAsync(user, dto => dto with { Enabled = false }, cancellationToken);
    }

    /// <summary>
    /// Throws InvalidOperationException for an unknown user id, returns the unchanged user when the
    /// team already matches, and otherwise writes only the primary team and then reads the user
    /// back.
    /// </summary>
    public async Task<ServerUser> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken = default)
    {
        var user = await _userDatabase.FindByUserIdAsync(userId, cancellationToken);

        if (user is null)
        {
            throw new InvalidOperationException($"User with id {userId} not found");
        }

        // Equality on nullable ints also treats two nulls as equal, so clearing an already empty
        // primary team issues no database write.
        if (user.PrimaryTeamId == primaryTeamId)
        {
            logNoUpdate();
            return user;
        }

        // Only the Patch argument carries a value here; the four null arguments are passed as
        // null, and the Patch holds primaryTeamId, which may itself be null.
        var result = await _userDatabase.UpdateAsync(
            new UpdateUserParameters(user.Id,
                null,
                null,
                null,
                null,
                new Patch<int?>(true, primaryTeamId)),
            cancellationToken);

        // When the database reports NotUpdated, the record read before the update is returned
        // after the debug log.
        if (result.Outcome is UpdateUserOutcome.NotUpdated)
        {
            logNoUpdate();
            return user;
        }

        // After a successful update the user is reloaded; if the row has disappeared in the
        // meantime, an exception reporting a concurrency conflict is thrown instead of returning
        // null.
        return (await _userDatabase.FindByUserIdAsync(user.Id, cancellationToken)) ?? throw new Exception("Concurrency conflict");

        // A local function so both no-update paths log the same structured message with userId and
        // primaryTeamId as named values.
        void logNoUpdate() => _logger.LogDebug("Data not updated: userId = {userId} and primaryTeamId = {primaryTeamId}", userId, primaryTeamId);
    }
}
