using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging.Abstractions;

namespace Oblatix.ManicTime.Shared.Profiling
{
    /// <summary>
    /// Timed steps, recorded as the duration metric of the Oblatix.ManicTime.Profiling meter.
    /// </summary>
    public static class Profiler
    {
        private static readonly Meter Meter = new("Oblatix.ManicTime.Profiling");
        private static readonly Histogram<double> Duration = Meter.CreateHistogram<double>("step.duration", "ms");

        /// <summary>
        /// A step that ends when it is disposed.
        /// </summary>
        public static IDisposable Task([CallerMemberName] string? name = null, object? data = null) => new Step(name ?? "", data);

        private sealed class Step(string name, object? data) : IDisposable
        {
            private readonly long _started = Stopwatch.GetTimestamp();

            public void Dispose() => Duration.Record(Stopwatch.GetElapsedTime(_started).TotalMilliseconds,
                new KeyValuePair<string, object?>("step", name), new KeyValuePair<string, object?>("data", data));
        }
    }
}

namespace Oblatix.ManicTime.Shared.Logging
{
    /// <summary>
    /// The server's log for code that has no logger of its own; the start sets Logger.
    /// </summary>
    public static class ApplicationLog
    {
        public static ILogger Logger { get; set; } = NullLogger.Instance;

        public static void WriteInfo(string message) => Logger.LogInformation("{message}", message);
        public static void WriteWarning(string message) => Logger.LogWarning("{message}", message);
        public static void WriteError(Exception exception) => Logger.LogError(exception, "{message}", exception.Message);
    }
}
