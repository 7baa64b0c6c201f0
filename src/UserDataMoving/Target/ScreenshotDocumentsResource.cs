/*
 * Carries the identifiers that locate one screenshot: the owning user, its environment, its
 * capture time and a sequence number.
 */
namespace Oblatix.ManicTime.Server.UserDataMoving.Target;

public class ScreenshotDocumentsResource
{
    public string OpenIdConnectUserId { get; set; } = null!;
    public string EnvironmentId { get; set; } = null!;
    public DateTimeOffset
        ScreenshotTime { get; set; }
    public long Sequence { get; set; }

    /// <summary>
    /// A resource holding the given values.
    /// </summary>
    public static ScreenshotDocumentsResource Create(string openIdConnectUserId, string environmentId, DateTimeOffset screenshotTime, long sequence)
    {
        // The factory copies every argument into its property as given; it does no null or range
        // checks.
        return new ScreenshotDocumentsResource()
        {
            OpenIdConnectUserId = openIdConnectUserId,
            EnvironmentId = environmentId,
            ScreenshotTime = screenshotTime,
            Sequence = sequence
        };
    }
}
