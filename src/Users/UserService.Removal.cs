/*
 * Handles removing a user: Delete marks the user record deleted, then clears what refers to that
 * user, while the other two methods remove the user's timelines and custom work-time entries.
 * Delete does nothing when the user is missing or already deleted, so calling it again is
 * harmless.
 */
using System.Collections.Immutable;
using System.Data;
using Oblatix.ManicTime.Server.Database;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task Delete(int userId, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("UserService.Delete");
            // SingleOrDefault gives null when no user matches the id, which the next check treats
            // as nothing to delete.
            var user = (await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false)).SingleOrDefault();
            if (user == null || user.Deleted)
                return;

            // The saved copy returned by the database is the one passed on, so reference removal
            // sees the deleted state.
            user = await _userDatabase.SaveAsync(user.Delete(), cancellationToken).ConfigureAwait(false);
            await RemoveAllUserReferencesAsync(user, cancellationToken).ConfigureAwait(false);
        }

        public async Task RemoveUserFromTimelines(int userId, CancellationToken cancellationToken)
        {
            // All timelines are fetched and filtered here by owner, and each match is deleted with
            // the reason "DeleteUser".
            var timelines = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).Where(t => t.UserId == userId);
            foreach (var timeline in timelines)
                await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", null, cancellationToken).ConfigureAwait(false);
        }

        public async Task RemoveUserFromWorkTime(int userId, CancellationToken cancellationToken)
        {
            var appSettings = _globalAppSettings.GetSnapshot();
            // Only the OpenIdConnect plus multitenancy combination uses GetUpdaterAsync. Every
            // other case edits global-scope settings.
            if (appSettings.AuthenticationType() == "OpenIdConnect" && appSettings.MultitenancyEnabled())
            {
                using var settingsUpdater = await _globalAppSettings.GetUpdaterAsync();
                await RemoveUserFromWorkTimeAsync(settingsUpdater);
            }
            else
            {
                using var settingsUpdater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync();
                await RemoveUserFromWorkTimeAsync(settingsUpdater);
            }
            async Task RemoveUserFromWorkTimeAsync(IGlobalAppSettingsUpdater settingsUpdater)
            {
                var customWorkTimeSettings = settingsUpdater.GetWorkTimeCustomWorkTime();
                // ToArray takes the matches before RemoveRange changes the list. Each whole entry
                // whose UserIds include the user is removed.
                var customWorkTime = customWorkTimeSettings.Where(c => c.UserIds.Contains(userId)).ToArray();
                // The commit runs only when something was removed, so otherwise no settings are
                // written.
                if (customWorkTime.Any())
                {
                    customWorkTimeSettings.RemoveRange(customWorkTime);
                    settingsUpdater.SetWorkTimeCustomWorkTime(customWorkTimeSettings);
                    await settingsUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }
}
