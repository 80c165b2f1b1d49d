/*
 * Holds the coordinator's throttled progress log and the types that describe a run: suite
 * registrations, run states, and the report that collects the host's preparation and
 * player-control results and each suite's timing and details.
 */
using StardewModdingAPI;

namespace ThorFjordValidation;

internal sealed partial class ValidationCoordinator
{
    /// <summary>
    /// Logs at most once per ProgressTickerInterval unless force is set, and never when no suite is
    /// current. The finished count is the number of suites with a FinishedAt.
    /// </summary>
    private void LogProgressTicker(bool force)
    {
        DateTimeOffset now = Now;
        if (_current is null || !force && now < _nextProgressTickerAt)
            return;
        _nextProgressTickerAt = now + ProgressTickerInterval;
        int finished = _report.Suites.Count(suite => suite.FinishedAt is not null);
        _monitor.Log($"Thor's Fjord validation: running '{_current.Value.Registration.Id}' ({finished}/{_report.Suites.Count} suites finished, {_activeElapsed.TotalSeconds:F0}s active).", LogLevel.Info);
    }

    private sealed record SuiteRegistration(string Id, string ModId, string[] Dependencies);

    private enum RunState
    {
        Idle,
        Running,
        Passed,
        Failed,
        Aborted
    }

    private sealed class ValidationReport
    {
        public string State { get; set; } = "IDLE";
        public string SaveName { get; set; } = "";
        public long HostId { get; set; }
        public DateTimeOffset? FinishedAt { get; set; }
        public Dictionary<string, string> Preparation { get; set; } = new(StringComparer.Ordinal);
        public Dictionary<string, string> PlayerControl { get; set; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Suites has only a getter, so the list is filled in place and never replaced.
        /// </summary>
        public List<SuiteReport> Suites { get; } = new();
    }

    private sealed class SuiteReport
    {
        public string Id { get; set; } = "";
        public string ModId { get; set; } = "";
        public string State { get; set; } = "PENDING";
        public DateTimeOffset? StartedAt { get; set; }
        public DateTimeOffset? FinishedAt { get; set; }
        public Dictionary<string, string> Details { get; } = new(StringComparer.Ordinal);
    }
}
