/*
 * Runs a host-only, destructive validation of registered test suites inside a loaded save,
 * advancing one step on each call to Update. Start arms a run and snapshots the inventory.
 * Preflight checks every suite API in dependency order and queues the ready ones. Prepare applies
 * the player test state, and then each queued suite goes through Setup, repeated Update polls,
 * Verify and Cleanup. The stage flags, the queue, the current suite and the pause timers are
 * shared across ticks, and native events pause or defer every stage. A JSON report is rewritten at
 * transitions, and the inventory snapshot is restored when the run ends, unless the run aborts
 * without cleanup or the cutscene driver fails.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using StardewModdingAPI;
using StardewValley;

namespace ThorFjordValidation;

internal sealed partial class ValidationCoordinator
{
    private static readonly TimeSpan ProgressTickerInterval = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Each entry is a suite id, the mod expected to expose it, and the ids it depends on.
    /// Declaration order does not matter: TopologicalOrder reorders the entries so that
    /// dependencies run first, which is why "logistics" can name "qol" before it is listed.
    /// Dependency ids that match no entry are ignored. Several suites share a mod id and are told
    /// apart by suite id.
    /// </summary>
    private static readonly SuiteRegistration[] Registrations =
    [
        new("world", "dortatro.QuantumFarm", []),
        new("travel", "dortatro.QuantumFarm", ["world"]),
        new("quantumfarm", "dortatro.QuantumFarm", ["world"]),
        new("automation", "garnovex.FjordAutomation", ["world"]),
        new("crafting", "garnovex.FjordCrafting", ["automation"]),
        new("aquarium", "garnovex.FjordAquarium", ["world"]),
        new("farmhands", "dortatro.QuantumFarm", ["quantumfarm", "aquarium"]),
        new("construction", "dortatro.QuantumFarm", ["farmhands"]),
        new("storage", "garnovex.FjordStorage", ["automation"]),
        new("logistics", "garnovex.FjordAutomation", ["automation", "qol"]),
        new("progression", "dortatro.QuantumFarm", ["construction"]),
        new("progression.mail", "garnovex.FjordMail", ["progression"]),
        new("information", "garnovex.FjordInfo", ["world"]),
        new("information.visuals", "garnovex.FjordVisuals", ["information"]),
        new("qol", "garnovex.FjordQoL", ["world"]),
        new("qol.accessibility", "garnovex.FjordAccessibility", ["qol"]),
        new("qol.horse", "garnovex.FjordHorse", ["qol"]),
        new("woods", "garnovex.FjordsWoods", ["world", "progression", "qol"]),
        new("coop", "garnovex.ThorsFjordCoop", []),
        new("farmhands.automation", "dortatro.QuantumFarm", ["farmhands", "automation", "storage"]),
        new(
            "release",
            "garnovex.ThorFjordValidation",
            ["travel", "crafting", "farmhands.automation", "progression.mail", "information.visuals", "qol.accessibility", "qol.horse", "woods", "coop"]
        ),
    ];

    private readonly IModHelper _helper;
    private readonly IMonitor _monitor;
    /// <summary>
    /// Optional time source. When it is null, Now falls back to the system UTC clock.
    /// </summary>
    private readonly Func<DateTimeOffset>? _clock;
    private readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Filled by Preflight in dependency order. StartNext removes one entry per suite.
    /// </summary>
    private readonly Queue<(SuiteRegistration Registration, IThorFjordTestSuite Api)> _pending = new();
    private ValidationReport _report = new();
    /// <summary>
    /// Suite currently in its Setup/Update/Verify cycle. It is null between suites, and the next
    /// Update then calls StartNext.
    /// </summary>
    private (SuiteRegistration Registration, IThorFjordTestSuite Api)? _current;
    private RunState _state = RunState.Idle;
    private string? _lastReportPath;
    private DateTimeOffset _nextProgressTickerAt;
    /// <summary>
    /// Only meaningful after Start. HasCurrentConsent compares it, together with _runSave and
    /// _runScreen, against the live game.
    /// </summary>
    private Farmer _runPlayer = null!;
    private ulong _runSave;
    private int _runScreen;
    /// <summary>
    /// A fresh 32-hex-digit token is generated for each Start. It is exposed through
    /// CutsceneAuthorization only while consent still holds.
    /// </summary>
    private string _authorization = "";
    private bool _startupPending;
    private bool _preparationPending;
    private bool _verificationPending;
    private bool _previousControlPause;
    /// <summary>
    /// Null means no finish is deferred. Otherwise it holds the success value that FinishCurrent
    /// could not apply because a native event was active.
    /// </summary>
    private bool? _finishPending;
    private DateTimeOffset _lastUpdate;
    private DateTimeOffset? _firstControlPause;
    /// <summary>
    /// Active suite time, excluding paused ticks. It is compared against the ten-minute suite
    /// limit.
    /// </summary>
    private TimeSpan _activeElapsed = TimeSpan.Zero;
    /// <summary>
    /// Captured at Start and restored at most once, after which it is set to null.
    /// </summary>
    private List<Item?>? _playerInventorySnapshot;

    public ValidationCoordinator(IModHelper helper, IMonitor monitor, Func<DateTimeOffset>? clock = null)
    {
        _helper = helper;
        _monitor = monitor;
        _clock = clock;
    }

    private DateTimeOffset Now => _clock?.Invoke() ?? DateTimeOffset.UtcNow;

    public bool IsRunning => _state == RunState.Running;

    /// <summary>
    /// Consent holds only while the run is active and the world, host, player object, save id and
    /// split-screen id all match what Start recorded. Any change makes Update abort without
    /// cleanup.
    /// </summary>
    private bool HasCurrentConsent => IsRunning
        && Context.IsWorldReady
        && Context.IsMainPlayer
        && ReferenceEquals(_runPlayer, Game1.player)
        && _runSave == Game1.uniqueIDForThisGame
        && _runScreen == Context.ScreenId;

    internal string? CutsceneAuthorization => HasCurrentConsent ? _authorization : null;

    public void OnCommand(string command, string[] args)
    {
        // With no arguments the action defaults to "status". For "all", the second argument is the
        // confirmation word that Start checks.
        string action = args.FirstOrDefault()?.ToLowerInvariant() ?? "status";
        switch (action)
        {
            case "all":
                Start(args.Skip(1).FirstOrDefault());
                break;
            case "status":
                LogStatus();
                break;
            case "abort":
                Abort();
                break;
            case "report":
                WriteReport(logPath: true);
                break;
            default:
                _monitor.Log("Usage: tf_test all confirm\nUsage: tf_test all confirm-destructive\nUsage: tf_test multiplayer confirm\nUsage: tf_test multiplayer status\nUsage: tf_test multiplayer abort\nUsage: tf_test crafting populate\nUsage: tf_test crafting status\nUsage: tf_test crafting cleanup\nUsage: tf_test status\nUsage: tf_test abort\nUsage: tf_test report", LogLevel.Warn);
                break;
        }
    }

    /// <summary>
    /// Checks happen in a fixed order on each tick: consent, pause bookkeeping, then exactly one
    /// stage per tick among startup, preparation, deferred finish, next suite and current suite.
    /// </summary>
    public void Update(bool cutscenePaused = false)
    {
        if (!IsRunning)
            return;
        if (!HasCurrentConsent)
        {
            Abort(false);
            return;
        }

        DateTimeOffset now = Now;
        // Time is counted only when neither this tick nor the previous one was paused, so the gap
        // spanning a pause is dropped. For example, with a pause from t=0 to t=30 and a resume
        // tick at t=31, nothing is added at t=31; a tick at t=32 adds one second. The now >=
        // _lastUpdate check ignores a clock that has stepped backwards.
        bool eventPause = cutscenePaused || MultiplayerPlayerControl.HasActiveEvent;
        if (!eventPause && !_previousControlPause && _current is not null && now >= _lastUpdate)
            _activeElapsed += now - _lastUpdate;
        _lastUpdate = now;
        _report.PlayerControl = MultiplayerPlayerControl.Describe();
        _report.PlayerControl["DriverPausedThisTick"] = cutscenePaused.ToString();
        _report.PlayerControl["ActiveSuiteSeconds"] = _activeElapsed.TotalSeconds.ToString("F1", CultureInfo.InvariantCulture);
        if (eventPause)
        {
            // The start of the first pause is reset only by Start and StartNext, not when a pause
            // ends. The 20 minutes therefore run from the first pause in this startup or suite. A
            // second pause 21 minutes after the first fails at once.
            _firstControlPause ??= now;
            if (now - _firstControlPause.Value >= TimeSpan.FromMinutes(20))
            {
                FailCutsceneDriver("Native event wait exceeded the fixed 20-minute limit for this startup/suite.");
                return;
            }
        }
        // The log line and the report write happen only on a pause transition, not on every paused
        // tick.
        if (eventPause != _previousControlPause)
        {
            _monitor.Log(eventPause
                ? "Validation paused for a native cutscene; authorized test dialogue and default event choices advance automatically."
                : "Native cutscene ended; validation resumes on the next safe update.", LogLevel.Info);
            _previousControlPause = eventPause;
            WriteReport(logPath: false);
        }
        if (eventPause)
            return;

        if (_startupPending)
        {
            // Exceptions here include a dependency cycle thrown by TopologicalOrder. The run is
            // then marked failed and stops advancing.
            try { Preflight(); }
            catch (Exception exception)
            {
                _pending.Clear();
                _state = RunState.Failed;
                _report.State = "PREFLIGHT_FAILED";
                _report.FinishedAt = Now;
                _report.PlayerControl["PreflightFailure"] = exception.ToString();
                _monitor.Log($"Validation preflight failed: {exception}", LogLevel.Error);
                WriteReport(logPath: true);
            }
            return;
        }
        if (_preparationPending)
        {
            Prepare();
            return;
        }
        // A finish deferred by an active event is retried here before any new work starts.
        if (_finishPending is { } pendingSuccess)
        {
            FinishCurrent(pendingSuccess);
            return;
        }
        // If the queue is empty, StartNext finalizes the whole run instead of starting a suite.
        if (_current is null)
        {
            StartNext();
            LogProgressTicker(force: true);
            return;
        }

        SuiteReport report = FindReport(_current.Value.Registration.Id);
        // This check uses _activeElapsed, so time spent in native cutscenes does not count toward
        // the ten minutes.
        if (_activeElapsed > TimeSpan.FromMinutes(10))
        {
            report.State = "FAILED";
            report.Details["Timeout"] = "Suite exceeded ten minutes of active execution, excluding native cutscene waits.";
            FinishCurrent(false);
            return;
        }

        try
        {
            // Polling phase. A missing or blank State reads as RUNNING. Once a suite reports READY
            // or COMPLETE, _verificationPending makes later ticks skip Update and go straight to
            // Verify.
            if (!_verificationPending)
            {
                IDictionary<string, string> update = _current.Value.Api.Update(_current.Value.Registration.Id);
                Merge(report.Details, update);
                string state = Read(update, "State", "RUNNING").ToUpperInvariant();
                LogProgressTicker(force: false);
                if (state is "RUNNING" or "WAITING")
                    return;
                // NEEDS_PEER finishes with success true, so FinishCurrent keeps that state instead
                // of turning it into FAILED.
                if (state == "NEEDS_PEER")
                {
                    report.State = state;
                    FinishCurrent(true);
                    return;
                }
                if (state is not ("READY" or "COMPLETE"))
                {
                    report.State = "FAILED";
                    report.Details["UpdateFailure"] = Read(update, "Message", $"Unexpected update state: {state}");
                    FinishCurrent(false);
                    return;
                }

                _verificationPending = true;
            }

            // Verify waits for a tick with no active event. The flag set above keeps the suite in
            // the verification phase meanwhile.
            if (MultiplayerPlayerControl.HasActiveEvent)
                return;

            IDictionary<string, string> verify = _current.Value.Api.Verify(_current.Value.Registration.Id);
            Merge(report.Details, verify);
            // Only an explicit PASSED counts as success. A missing State defaults to FAILED.
            bool success = string.Equals(Read(verify, "State", "FAILED"), "PASSED", StringComparison.OrdinalIgnoreCase);
            report.State = success ? "PASSED" : "FAILED";
            FinishCurrent(success);
        }
        catch (Exception exception)
        {
            report.State = "FAILED";
            report.Details["Exception"] = exception.ToString();
            _monitor.Log($"Validation suite '{report.Id}' failed.\n{exception}", LogLevel.Error);
            FinishCurrent(false);
        }
    }

    private void Start(string? confirmation)
    {
        // Requires a loaded world, the host, and the normal playing game mode.
        if (!ValidationStartPolicy.CanStart(Context.IsWorldReady, Context.IsMainPlayer, Game1.gameMode))
        {
            _monitor.Log("tf_test must be started by the host in normal gameplay after loading a save. It cannot run on a loading/error screen; check the log for save failures, including DEBUG entries.", LogLevel.Error);
            return;
        }
        if (_state == RunState.Running)
        {
            _monitor.Log("A Thor's Fjord validation run is already active.", LogLevel.Warn);
            return;
        }

        // Saves that look played require the stronger "confirm-destructive" word. Fresh saves
        // accept "confirm". Both comparisons ignore case.
        bool progressedSave = IsProgressedSave();
        string required = progressedSave ? "confirm-destructive" : "confirm";
        if (!string.Equals(confirmation, required, StringComparison.OrdinalIgnoreCase))
        {
            _monitor.Log(progressedSave
                ? "This save has progressed. Validation can change the farm, date, time, weather, progression, and relationships. Use a disposable copy and run: tf_test all confirm-destructive"
                : "Validation creates destructive gameplay fixtures. Run on a disposable save with: tf_test all confirm", LogLevel.Warn);
            return;
        }

        _pending.Clear();
        _current = null;
        // The report goes under the current save folder when one exists, otherwise under the mod
        // data path. Each write overwrites latest.json.
        _lastReportPath = Path.Combine(Constants.CurrentSavePath ?? Constants.DataPath, "diagnostics", "thors-fjord-validation", "latest.json");
        _report = new ValidationReport
        {
            State = "PREFLIGHT",
            SaveName = Constants.SaveFolderName ?? "unknown",
            HostId = Game1.MasterPlayer.UniqueMultiplayerID,
        };
        // Empty slots stay null in the snapshot, so slot positions survive the restore.
        _playerInventorySnapshot = Game1.player.Items.Select(CloneItem).ToList();
        _state = RunState.Running;
        _runPlayer = Game1.player;
        _runSave = Game1.uniqueIDForThisGame;
        _runScreen = Context.ScreenId;
        _authorization = Guid.NewGuid().ToString("N");
        _startupPending = true;
        _preparationPending = false;
        _verificationPending = false;
        _previousControlPause = false;
        _finishPending = null;
        _firstControlPause = null;
        _activeElapsed = TimeSpan.Zero;
        // Starting both timestamps at now keeps the first tick from counting time from an earlier
        // run.
        _lastUpdate = _nextProgressTickerAt = Now;
        _monitor.Log("Thor's Fjord validation armed. Test cutscenes, dialogue, and default event choices advance automatically; preparation and fixtures wait for native player control.", LogLevel.Info);
        WriteReport(logPath: false);
    }

    private void Preflight()
    {
        _startupPending = false;
        bool failed = false;
        // Every suite gets a report entry here, even one that fails, so FindReport can find it
        // later. A failure does not stop the loop, so the report lists every failing suite at
        // once.
        foreach (SuiteRegistration registration in TopologicalOrder(Registrations))
        {
            SuiteReport report = new() { Id = registration.Id, ModId = registration.ModId };
            _report.Suites.Add(report);
            IThorFjordTestSuite? api = _helper.ModRegistry.GetApi<IThorFjordTestSuite>(registration.ModId);
            // A suite fails if its mod has no API, or if that API does not list the suite id by
            // exact, case-sensitive match.
            if (api is null || !api.GetTestSuiteIds().Contains(registration.Id, StringComparer.Ordinal))
            {
                report.State = "MISSING_SUITE_API";
                report.Details["Message"] = $"{registration.ModId} is absent or doesn't expose the required '{registration.Id}' suite.";
                failed = true;
                continue;
            }

            IDictionary<string, string> preflight = api.Preflight(registration.Id);
            Merge(report.Details, preflight);
            // Only a State of READY (any case) queues the suite. The reported state is the
            // upper-cased value, or FAILED if it was absent.
            if (!string.Equals(Read(preflight, "State", "FAILED"), "READY", StringComparison.OrdinalIgnoreCase))
            {
                report.State = Read(preflight, "State", "FAILED").ToUpperInvariant();
                failed = true;
                continue;
            }
            _pending.Enqueue((registration, api));
        }

        // Nothing was queued to run, so only the inventory snapshot needs restoring before the run
        // is marked failed.
        if (failed)
        {
            RestorePlayerInventory();
            _state = RunState.Failed;
            _report.State = "PREFLIGHT_FAILED";
            _report.FinishedAt = Now;
            WriteReport(logPath: true);
            _monitor.Log("Thor's Fjord validation did not alter the save because one or more required suite APIs failed preflight.", LogLevel.Error);
            return;
        }
        _preparationPending = true;
    }

    private void Prepare()
    {
        _preparationPending = false;
        try
        {
            // The preparation result is stored in the report as it is. Only a State of PASSED lets
            // the run continue.
            _report.Preparation = TestPlayerPreparation.Apply();
            if (!string.Equals(Read(_report.Preparation, "State", "FAILED"), "PASSED", StringComparison.OrdinalIgnoreCase))
            {
                RestorePlayerInventory();
                _state = RunState.Failed;
                _report.State = "PREPARATION_FAILED";
                _report.FinishedAt = Now;
                WriteReport(logPath: true);
                _monitor.Log($"Thor's Fjord validation could not prepare the player test state: {Read(_report.Preparation, "Failures", "See the preparation details in the validation report.")}", LogLevel.Error);
                return;
            }
        }
        catch (Exception exception)
        {
            RestorePlayerInventory();
            _state = RunState.Failed;
            _report.State = "PREPARATION_FAILED";
            _report.Preparation["State"] = "FAILED";
            _report.Preparation["Exception"] = exception.ToString();
            _report.FinishedAt = Now;
            WriteReport(logPath: true);
            _monitor.Log($"Thor's Fjord validation player preparation failed.\n{exception}", LogLevel.Error);
            return;
        }

        // The run only reaches this line when preparation has passed.
        _state = RunState.Running;
        _report.State = "RUNNING";
        _nextProgressTickerAt = Now;
        _monitor.Log($"Thor's Fjord validation started with {_pending.Count} suite(s); player speed, books, relationships, health, stamina, and existing horse friendship were maximized.", LogLevel.Info);
    }

    private void StartNext()
    {
        // An empty queue means every suite has finished. The overall state comes from
        // ValidationOutcome.Aggregate over the per-suite states, and the run counts as Passed only
        // when that result is exactly "PASSED".
        if (!_pending.TryDequeue(out var next))
        {
            RestorePlayerInventory();
            _report.State = ValidationOutcome.Aggregate(_report.Suites.Select(suite => suite.State));
            _state = _report.State == "PASSED" ? RunState.Passed : RunState.Failed;
            _report.FinishedAt = Now;
            WriteReport(logPath: true);
            _monitor.Log($"Thor's Fjord validation complete: {_report.Suites.Count(s => s.State == "PASSED")} passed, {_report.Suites.Count(s => s.State == "FAILED")} failed, {_report.Suites.Count(s => s.State == "NEEDS_PEER")} needs peer.", _state == RunState.Passed ? LogLevel.Info : LogLevel.Error);
            return;
        }

        _current = next;
        _verificationPending = false;
        _finishPending = null;
        // Timers, deferred-finish and verification flags are per suite, so they are reset before
        // Setup.
        _activeElapsed = TimeSpan.Zero;
        _firstControlPause = null;
        _lastUpdate = Now;
        SuiteReport report = FindReport(next.Registration.Id);
        report.StartedAt = Now;
        report.State = "RUNNING";
        try
        {
            IDictionary<string, string> setup = next.Api.Setup(next.Registration.Id);
            Merge(report.Details, setup);
            // Setup may report RUNNING or READY. Any other value, including a missing State, fails
            // the suite immediately and cleans it up.
            if (!string.Equals(Read(setup, "State", "FAILED"), "RUNNING", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(Read(setup, "State", "FAILED"), "READY", StringComparison.OrdinalIgnoreCase))
            {
                report.State = "FAILED";
                FinishCurrent(false);
            }
        }
        catch (Exception exception)
        {
            report.State = "FAILED";
            report.Details["Exception"] = exception.ToString();
            FinishCurrent(false);
        }
    }

    /// <summary>
    /// Runs Cleanup for the current suite, finalizes its report entry and clears _current so the
    /// next tick starts another suite.
    /// </summary>
    private void FinishCurrent(bool success)
    {
        if (_current is null)
            return;
        // Cleanup must not run while a native event owns player control. The outcome is stored,
        // and Update calls back here on a later tick.
        if (MultiplayerPlayerControl.HasActiveEvent)
        {
            _finishPending = success;
            return;
        }
        _finishPending = null;
        _verificationPending = false;
        SuiteReport report = FindReport(_current.Value.Registration.Id);
        try
        {
            _current.Value.Api.Cleanup(_current.Value.Registration.Id);
        }
        catch (Exception exception)
        {
            report.State = "FAILED";
            report.Details["CleanupException"] = exception.ToString();
            success = false;
        }
        report.FinishedAt = Now;
        // A failed outcome overwrites any other state, such as RUNNING. A successful finish leaves
        // the state as set, which is how NEEDS_PEER survives.
        if (!success && report.State != "FAILED")
            report.State = "FAILED";
        _current = null;
        WriteReport(logPath: false);
    }

    private void Abort(bool cleanup = true)
    {
        // Update only calls this while running. A manual abort or a return to title when idle just
        // logs a message.
        if (_state != RunState.Running)
        {
            _monitor.Log("No Thor's Fjord validation run is active.", LogLevel.Info);
            return;
        }
        if (_current is not null)
        {
            try
            {
                // Cleanup and inventory restore run only when requested, consent still holds, and
                // no native event or pause is active. Otherwise the game objects they touch may
                // belong to a different save or player.
                if (cleanup && HasCurrentConsent && !_previousControlPause && !MultiplayerPlayerControl.HasActiveEvent)
                    _current.Value.Api.Cleanup(_current.Value.Registration.Id);
            }
            catch (Exception exception)
            {
                FindReport(_current.Value.Registration.Id).Details["CleanupException"] = exception.ToString();
            }
            FindReport(_current.Value.Registration.Id).State = "ABORTED";
        }
        if (cleanup && HasCurrentConsent && !_previousControlPause && !MultiplayerPlayerControl.HasActiveEvent)
            RestorePlayerInventory();

        _pending.Clear();
        _current = null;
        _startupPending = _preparationPending = _verificationPending = false;
        _finishPending = null;
        _state = RunState.Aborted;
        _report.State = "ABORTED";
        _report.FinishedAt = Now;
        WriteReport(logPath: true);
    }

    public void OnReturnedToTitle()
    {
        Abort(cleanup: false);
    }

    /// <summary>
    /// getOne creates a single-item copy, so the stack size is copied back separately.
    /// </summary>
    private static Item? CloneItem(Item? item)
    {
        if (item is null)
            return null;
        Item clone = item.getOne();
        clone.Stack = item.Stack;
        return clone;
    }

    /// <summary>
    /// Slots beyond the snapshot are set to null, and the list is padded with nulls up to the
    /// snapshot length. For example, with a 12-slot snapshot and 24 current slots, slots 12 to 23
    /// become empty.
    /// </summary>
    private void RestorePlayerInventory()
    {
        // When the world or player has changed, the snapshot is kept instead of being applied to
        // the wrong player.
        if (_playerInventorySnapshot is null || !Context.IsWorldReady || !ReferenceEquals(_runPlayer, Game1.player))
            return;
        while (Game1.player.Items.Count < _playerInventorySnapshot.Count)
            Game1.player.Items.Add(null);
        for (int index = 0; index < Game1.player.Items.Count; index++)
            Game1.player.Items[index] = index < _playerInventorySnapshot.Count ? _playerInventorySnapshot[index] : null;
        _report.PlayerControl["PlayerInventoryRestored"] = bool.TrueString;
        _playerInventorySnapshot = null;
    }

    /// <summary>
    /// Ends the run as failed without calling suite Cleanup or restoring the inventory, because the
    /// native interaction still controls the player.
    /// </summary>
    internal void FailCutsceneDriver(string message)
    {
        if (!IsRunning)
            return;
        _report.PlayerControl = MultiplayerPlayerControl.Describe();
        _report.PlayerControl["Failure"] = message;
        if (_current is not null)
        {
            SuiteReport report = FindReport(_current.Value.Registration.Id);
            report.State = "FAILED";
            report.Details["CutsceneFailure"] = message;
            report.Details["Cleanup"] = "Skipped: the native interaction still owns player control.";
            report.FinishedAt = Now;
        }
        _pending.Clear();
        _current = null;
        _startupPending = _preparationPending = _verificationPending = false;
        _finishPending = null;
        _state = RunState.Failed;
        _report.State = "FAILED";
        _report.FinishedAt = Now;
        _monitor.Log($"Validation cutscene driver failed: {message}", LogLevel.Error);
        WriteReport(logPath: true);
    }

    /// <summary>
    /// Prints each suite's state and appends its Message detail when one exists.
    /// </summary>
    private void LogStatus()
    {
        _monitor.Log($"Thor's Fjord validation state: {_report.State}. Current suite: {_current?.Registration.Id ?? "none"}.", LogLevel.Info);
        foreach (SuiteReport suite in _report.Suites)
        {
            _monitor.Log($"  {suite.Id}: {suite.State}{(suite.Details.TryGetValue("Message", out string? message) ? $" — {message}" : "")}", LogLevel.Info);
        }
    }

    /// <summary>
    /// Does nothing before the first Start, because the path is still null then.
    /// </summary>
    private void WriteReport(bool logPath)
    {
        if (_lastReportPath is null)
            return;
        Directory.CreateDirectory(Path.GetDirectoryName(_lastReportPath)!);
        File.WriteAllText(_lastReportPath, JsonSerializer.Serialize(_report, _jsonOptions));
        if (logPath)
            _monitor.Log($"Validation report: {_lastReportPath}", LogLevel.Info);
    }

    /// <summary>
    /// Throws if the id has no entry. Preflight creates an entry for every registration before any
    /// suite runs.
    /// </summary>
    private SuiteReport FindReport(string id) => _report.Suites.First(suite => suite.Id == id);

    /// <summary>
    /// Any sign of play counts: a day past the first, money above 500, any earnings, achievements,
    /// more than five mail flags, or any experience.
    /// </summary>
    private static bool IsProgressedSave()
    {
        return Game1.Date.TotalDays > 0 || Game1.player.Money > 500
            || Game1.player.totalMoneyEarned > 0 || Game1.player.achievements.Count > 0
            || Game1.player.mailReceived.Count > 5
            || Game1.player.experiencePoints.Any(points => points > 0);
    }

    /// <summary>
    /// A missing, null or whitespace-only value yields the fallback.
    /// </summary>
    private static string Read(IDictionary<string, string> values, string key, string fallback)
        => values.TryGetValue(key, out string? value) && !string.IsNullOrWhiteSpace(value) ? value : fallback;

    /// <summary>
    /// Existing keys are overwritten, so later calls win. For example, Verify details replace
    /// Update details that use the same key.
    /// </summary>
    private static void Merge(Dictionary<string, string> target, IDictionary<string, string> source)
    {
        foreach ((string key, string value) in source)
            target[key] = value;
    }

    /// <summary>
    /// Depth-first post-order: each suite is appended after all of its known dependencies. For
    /// example, visiting "crafting" first visits "automation", which visits "world", giving world,
    /// automation, crafting. An id already in the visiting set means a cycle and throws. Duplicate
    /// ids make ToDictionary throw.
    /// </summary>
    private static IReadOnlyList<SuiteRegistration> TopologicalOrder(IEnumerable<SuiteRegistration> registrations)
    {
        var byId = registrations.ToDictionary(item => item.Id, StringComparer.Ordinal);
        var ordered = new List<SuiteRegistration>();
        var visiting = new HashSet<string>(StringComparer.Ordinal);
        var visited = new HashSet<string>(StringComparer.Ordinal);

        void Visit(SuiteRegistration item)
        {
            if (visited.Contains(item.Id))
                return;
            if (!visiting.Add(item.Id))
                throw new InvalidOperationException($"Validation suite dependency cycle at {item.Id}");
            foreach (string dependency in item.Dependencies)
            {
                if (byId.TryGetValue(dependency, out var dependencyItem))
                    Visit(dependencyItem);
            }
            visiting.Remove(item.Id);
            visited.Add(item.Id);
            ordered.Add(item);
        }

        foreach (SuiteRegistration item in registrations)
            Visit(item);
        return ordered;
    }
}

internal static class ValidationStartPolicy
{
    /// <summary>
    /// All three conditions must hold: a loaded world, the main player, and the normal playing game
    /// mode.
    /// </summary>
    internal static bool CanStart(bool worldReady, bool mainPlayer, int gameMode)
        => worldReady && mainPlayer && gameMode == Game1.playingGameMode;
}
