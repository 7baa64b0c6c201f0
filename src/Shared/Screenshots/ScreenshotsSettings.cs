namespace Oblatix.ManicTime.Shared.Screenshots.Settings;

/// <summary>
/// Screenshots settings. A null Dir means the default folder; SizeLimitMb and KeepDays bound what
/// is kept, and CleanupEnabled turns removing what passes them on.
/// </summary>
public record ScreenshotsSettings(bool Enabled, string? Dir, int? SizeLimitMb, int? KeepDays, bool CleanupEnabled)
{
    public static ScreenshotsSettings Off { get; } = new(false, null, null, null, false);
}
