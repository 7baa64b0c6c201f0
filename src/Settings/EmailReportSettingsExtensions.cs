using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Settings.EmailReports;

public static class EmailReportSettingsExtensions
{
    /// <summary>
    /// Takes the user off the e-mail report recipients of the updater's scope. The change is
    /// written with the updater's other changes on CommitAsync.
    /// </summary>
    public static void CollectUserEmailReportGarbage(this IGlobalAppSettingsUpdater updater, int userId, ILogger logger,
        TimeProvider timeProvider)
    {
        var recipients = updater.Get<int[]>(SettingsKeys.EmailReportRecipients) ?? [];
        if (!recipients.Contains(userId))
            return;

        updater.Set(SettingsKeys.EmailReportRecipients, recipients.Where(id => id != userId).ToArray());
        logger.LogInformation("User {userId} removed from the e-mail report recipients at {time}", userId, timeProvider.GetUtcNow());
    }
}
