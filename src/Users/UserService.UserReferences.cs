/*
 * Deletes a user and everything that points at them: timelines, server roles, leaves,
 * notifications, allowed leaves naming them, team memberships, custom work-time settings,
 * screenshots, user-scoped app settings and assignments, then the user record itself. Steps run
 * one after another, each awaited before the next, with no rollback if a later step fails. The
 * first group runs inside a user context scope built for the deleted user, and the rest runs after
 * that scope is disposed. When multitenancy is enabled, the tenant's leave types, tag combination
 * lists and all assignments are cleared; otherwise only this user's assignments are removed.
 */
using System;
using System.Buffers.Text;
using System.Collections.Immutable;
using System.Linq;
using System.Reactive.Subjects;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Settings.EmailReports;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Licensing;
using Oblatix.ManicTime.Shared.ProductivityAndCategories;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users
{
	public partial class UserService : IUserService
	{
        public async Task RemoveAllUserReferences(ServerUser user, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task(nameof(UserService) + "." + nameof(RemoveAllUserReferences));
            // The scope is disposed after the multitenancy block, so team, settings, screenshot
            // and user deletions run without this user context.
            using (_userContextScopeFactory.Create(new UserContext(user, AuthorizationToken.NotSet, SettingsScopes.User(user.UserId))))
            {
                await DeleteUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);
                await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);
                await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);
                await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);
                // Only leaves limited to listed users and naming this user match. Leaves for all
                // users, or with null UserIds (the null-conditional yields null, not true), are
                // kept.
                var allowedLeaves = (await _annualLeaveDatabase
                        .GetAllAsync(cancellationToken)
                        .ConfigureAwait(false))
                    .Where(p => p.AffectedUsers.AllUsers == false && p.AffectedUsers.UserIds?.Contains(user.UserId) == true)
                    .ToArray();

                foreach (var allowedLeave in allowedLeaves)
                {
                    // Uses CancellationToken.None, so once matched, the deletions ignore the
                    // caller's token.
                    await _annualLeaveDatabase.DeleteAsync(allowedLeave.Id, CancellationToken.None).ConfigureAwait(false);
                }


                // In multitenant mode the deletions below are tenant-wide, not filtered by user.
                if (_multitenancySettings.Enabled)
                {
                    await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);
                    await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken).ConfigureAwait(false);

                    using var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
                    assignmentUpdater.DeleteAll();
                    await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);

                }
            }
            var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

            foreach (var team in teams)
            {
                // Teams without this user are skipped, so only affected teams are saved.
                if (team.Members.Any(member => member.UserId == user.UserId) == false)
                    continue;

                await _teamDatabase.SaveAsync(team.RemoveMember(user.UserId), cancellationToken).ConfigureAwait(false);
            }

            await DeleteCustomWorkTimeSettingsAsync(user.UserId, cancellationToken).ConfigureAwait(false);
            await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken).ConfigureAwait(false);

            // The updater is bound to the "User" scope keyed by the user id string, so the root
            // keys enumerated below belong to this user only.
            var userSettingsUpdater = await _globalAppSettings.GetUpdaterAsync(new [] { new SettingsScope("User", user.UserId.ToString()) }, cancellationToken: cancellationToken).ConfigureAwait(false);
            using (userSettingsUpdater)
            {
                foreach (var key in userSettingsUpdater.GetAllRootKeys())
                {
                    userSettingsUpdater.Delete(key);
                }

                // Runs after the key deletions but before the commit, so both go out in one
                // commit.
                userSettingsUpdater.CollectUserEmailReportGarbage(user.UserId, _logger, _timeProvider);
                await userSettingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
            

            // This mirrors the multitenant branch. Here only assignments whose UserId matches are
            // removed.
            if (_multitenancySettings.Enabled == false)
            {
                using var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
                assignmentUpdater.DeleteRange(a => a.UserId == user.UserId);
                await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }

            // Done last: an exception from any earlier step leaves the user record in place.
            await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
        }
	}
}
