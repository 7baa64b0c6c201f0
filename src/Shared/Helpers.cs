namespace Oblatix.ManicTime.Shared
{
    /// <summary>
    /// The request asks for something the current state does not allow.
    /// </summary>
    public class OperationValidationException(string message) : Exception(message);
}

namespace Oblatix.ManicTime.Shared.Helpers
{
    public static class StringExtensions
    {
        public static bool EqualsIgnoringCase(this string value, string other) =>
            string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
    }

    public static class ListExtensions
    {
        /// <summary>
        /// Removes the given items from the list itself.
        /// </summary>
        public static void RemoveRange<T>(this List<T> list, IEnumerable<T> items)
        {
            foreach (var item in items)
                list.Remove(item);
        }
    }
}

namespace Oblatix.ManicTime.Shared.Authentication
{
    public static class SecretTextExtensions
    {
        public static string RemoveSpaces(this string value) => string.Concat(value.Where(c => !char.IsWhiteSpace(c)));
    }
}

namespace Oblatix.ManicTime.Shared.Http
{
    public static class MediaTypes
    {
        public const string ApplicationJson = "application/json";
    }
}

namespace Oblatix.ManicTime.Shared.Windows
{
    public static class SharedWindowsHelper
    {
        public static string GetMachineNetBiosDomain() => Environment.UserDomainName;
    }
}

namespace Oblatix.ManicTime.Shared.TimeProviders
{
    public static class Clock
    {
        public static SystemClock System { get; } = new(TimeProvider.System);
    }

    /// <summary>
    /// Times are UTC, as the server stores them.
    /// </summary>
    public class SystemClock(TimeProvider timeProvider)
    {
        public DateTime DateTimeNow() => timeProvider.GetUtcNow().UtcDateTime;
    }
}
