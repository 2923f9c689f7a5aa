using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SmartScheduler.Core.Data;
using SmartScheduler.Core.Data.Enums;

namespace SmartScheduler.Core.Execution
{
    /// <summary>
    /// Runs the ticked "Run now" schedules one at a time, in order.
    ///
    /// A schedule that cannot start - switched off since it was ticked, deleted, or already
    /// running - is passed over and reported, instead of stopping the batch. This tracks the
    /// batch in front of the operator: what is waiting, what is running, what came back, and
    /// why a schedule did not run.
    /// </summary>
    public sealed class ManualRunQueue
    {
        // How a job is counted by the rest of the queue:
        //   Failed  - it did not succeed, or could not start; shown in the failure list.
        //   Dropped - it was stopped before it ran (a stop was requested or the app is closing);
        //             not a failure.
        private enum OutcomeKind { Succeeded, Failed, Dropped }
        /// <summary>
        /// Kind Failed always carries a Reason; NotStarted is the short reason and is set only when
        /// the schedule never started, and it is null for a run that began and then failed.
        /// </summary>
        private sealed record Outcome(OutcomeKind Kind, string Name, string? Reason, string? NotStarted);

        private sealed record ScheduleState(string Name, bool IsEnabled, JobKind JobKind, string? DatabaseName);

        private enum Phase { Starting, WaitingForSlot, Running }

        private readonly IServiceScopeFactory _scopes;
        private readonly ShutdownCoordinator _shutdown;
        private readonly ILogger<ManualRunQueue> _logger;
        private readonly object _sync = new();
        private readonly List<ManualRunRequest> _waiting = new();
        private readonly List<ManualRunFailure> _failures = new();

        private Task _worker = Task.CompletedTask;
        private int _batchId;
        private bool _running;
        private bool _stopRequested;
        private bool _wasStopped;
        private int _total, _succeeded, _failed, _dropped;
        private ManualRunRequest? _current;
        private Phase _phase;
        private CancellationTokenSource? _currentCts;

        public ManualRunQueue(
            IServiceScopeFactory scopes,
            ShutdownCoordinator shutdown,
            ILogger<ManualRunQueue> logger)
        {
            _scopes = scopes;
            _shutdown = shutdown;
            _logger = logger;
        }

        /// <summary>
        /// Raised whenever the state of the queue changes, with a snapshot of it. The snapshot is
        /// taken under the queue's lock, so a listener never sees a state that is half-way through
        /// changing. Called on a background thread - the caller switches to its own.
        /// </summary>
        public event EventHandler<ManualRunQueueSnapshot>? StateChanged;

        public ManualRunQueueSnapshot Snapshot
        {
            get
            {
                lock (_sync) return CreateSnapshotLocked();
            }
        }

        /// <summary>
        /// Completes when the queue has no more work left to do - or never had any.
        /// </summary>
        public Task Completion
        {
            get
            {
                lock (_sync) return _worker;
            }
        }

        /// <summary>
        /// Adds ticked schedules to the batch and starts it if it is not already running.
        /// A schedule already waiting, or the one running right now, is not added twice -
        /// ticking a job again must not queue it a second time. Returns how many were queued.
        /// </summary>
        public int Enqueue(IEnumerable<ManualRunRequest> jobs)
        {
            var added = new List<ManualRunRequest>();
            int queued;
            ManualRunQueueSnapshot snapshot;
            lock (_sync)
            {
                foreach (var job in jobs)
                {
                    // A job is skipped if it is the one running, already waiting, or repeated
                    // earlier in this same call, so each JobId is queued at most once.
                    if (_current?.JobId == job.JobId) continue;
                    if (_waiting.Any(w => w.JobId == job.JobId)) continue;
                    if (added.Any(w => w.JobId == job.JobId)) continue;
                    added.Add(job);
                }
                // Nothing new means no counters change, no worker starts and no snapshot is
                // published.
                if (added.Count == 0) return 0;

                // Counters reset only when no batch is running. Jobs added to a running batch join
                // its totals, and the existing loop picks them up because it reads _waiting again
                // on every pass.
                var fresh = !_running;
                if (fresh)
                {
                    _batchId++;
                    _running = true;
                    _wasStopped = false;
                    _total = _succeeded = _failed = _dropped = 0;
                    _failures.Clear();
                }
                // A stop that the loop has not yet finished is cancelled by new work. For example,
                // total 5 with 1 succeeded, 1 running and 3 dropped, then 2 added, gives a total
                // of 5 - 3 + 2 = 4.
                if (_stopRequested)
                {
                    // Schedules dropped by the stop no longer count towards this batch.
                    _total -= _dropped;
                    _dropped = 0;
                    _stopRequested = false;
                }

                _waiting.AddRange(added);
                _total += added.Count;
                queued = added.Count;
                // Only a fresh batch starts a worker. Otherwise the loop is still alive, because
                // it clears _running under this same lock before it exits.
                if (fresh) _worker = Task.Run(RunLoopAsync);
                snapshot = CreateSnapshotLocked();
            }
            _logger.LogInformation(
                "Run now queue: {Added} schedule(s) added, {Waiting} waiting.", queued, snapshot.Waiting);
            // Published after the lock is released, so listener code never runs while holding
            // _sync.
            Publish(snapshot);
            return queued;
        }

        /// <summary>
        /// Stops the batch: nothing new starts, and a backup still waiting for a free slot is
        /// stopped straight away. A backup already running still finishes.
        /// </summary>
        public void Stop()
        {
            ManualRunQueueSnapshot snapshot;
            lock (_sync)
            {
                if (!_running) return;
                _stopRequested = true;
                _dropped += _waiting.Count;
                _waiting.Clear();
                // Only a backup waiting for a slot is cancelled here. One still in Starting is
                // cancelled later by OnJobQueueState if it then reports waiting, and one that
                // reports Running goes ahead.
                if (_current != null && _phase == Phase.WaitingForSlot) CancelCurrentLocked();
                snapshot = CreateSnapshotLocked();
            }
            _logger.LogInformation(
                "Run now queue: stop requested; {Dropped} waiting schedule(s) will not run.", snapshot.Dropped);
            Publish(snapshot);
        }

        private async Task RunLoopAsync()
        {
            try
            {
                while (true)
                {
                    ManualRunQueueSnapshot snapshot;
                    bool finished;
                    ManualRunRequest? job = null;
                    CancellationTokenSource? cts = null;
                    lock (_sync)
                    {
                        // During shutdown everything still waiting counts as dropped and the batch
                        // ends, but the job already running is not touched here.
                        if (_shutdown.Token.IsCancellationRequested && _waiting.Count > 0)
                        {
                            _dropped += _waiting.Count;
                            _waiting.Clear();
                        }
                        if (_waiting.Count == 0)
                        {
                            FinishBatchLocked();
                            finished = true;
                            snapshot = CreateSnapshotLocked();
                        }
                        else
                        {
                            finished = false;
                            // First in, first out: jobs run in the order they were ticked.
                            job = _waiting[0];
                            _waiting.RemoveAt(0);
                            _current = job;
                            _phase = Phase.Starting;
                            // A new token source for each job, so a stop cancels only the current
                            // job and never a later one.
                            cts = _currentCts = new CancellationTokenSource();
                            snapshot = CreateSnapshotLocked();
                        }
                    }
                    Publish(snapshot);
                    if (finished)
                    {
                        _logger.LogInformation(
                            "Run now queue finished: {Succeeded} succeeded, {Failed} failed, {Dropped} not run.",
                            snapshot.Succeeded, snapshot.Failed, snapshot.Dropped);
                        return;
                    }

                    // Awaited outside the lock so Stop, Enqueue and snapshots stay responsive
                    // while a backup runs.
                    var outcome = await RunOneAsync(job!, cts!.Token);

                    lock (_sync)
                    {
                        switch (outcome.Kind)
                        {
                            case OutcomeKind.Succeeded: _succeeded++; break;
                            case OutcomeKind.Failed:
                                _failed++;
                                _failures.Add(new ManualRunFailure(
                                    job!.JobId, outcome.Name, outcome.Reason!, outcome.NotStarted));
                                break;
                            // Dropped: the job was stopped before it ran, so it is counted but not
                            // listed as a failure.
                            default: _dropped++; break;
                        }
                        _current = null;
                        _currentCts = null;
                        snapshot = CreateSnapshotLocked();
                    }
                    // Disposed only after _currentCts was cleared under the lock, so Stop can no
                    // longer reach this source.
                    cts.Dispose();
                    Publish(snapshot);
                }
            }
            catch (Exception ex)
            {
                // The queue must never die leaving _running stuck true.
                _logger.LogError(ex, "Run now queue stopped unexpectedly.");
                // Whatever is left is counted as dropped and the batch is closed, so a later
                // Enqueue can start a new worker.
                ManualRunQueueSnapshot snapshot;
                lock (_sync)
                {
                    _dropped += _waiting.Count;
                    _waiting.Clear();
                    FinishBatchLocked();
                    snapshot = CreateSnapshotLocked();
                }
                Publish(snapshot);
            }
        }

        /// <summary>
        /// Runs one schedule the same way the timer does, after checking first that it can run at
        /// all. A schedule that cannot start comes back as a failure with a short reason; one
        /// stopped before it ran comes back as <see cref="OutcomeKind.Dropped"/>.
        /// </summary>
        private async Task<Outcome> RunOneAsync(ManualRunRequest job, CancellationToken ct)
        {
            var name = job.Name;
            try
            {
                // A scope for each job gives it its own DbContext and services, released when the
                // job ends.
                using var scope = _scopes.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<SchedulerDbContext>();

                // Read again at its turn, because the schedule may have been deleted, renamed or
                // switched off since it was ticked.
                var state = await ReadStateAsync(db, job.JobId);
                if (state == null)
                {
                    _logger.LogWarning(
                        "Run now queue: JobId={JobId} ('{Name}') was deleted before its turn; skipped.",
                        job.JobId, name);
                    return NotStarted(name, "deleted", "This schedule was deleted before its turn, so it did not run.");
                }
                if (state.Name != name)
                {
                    // The schedule was renamed; show its current name.
                    name = state.Name;
                    ManualRunQueueSnapshot snapshot;
                    lock (_sync)
                    {
                        // Records are immutable, so this makes a renamed copy for display; the
                        // stored request is not changed.
                        _current = job with { Name = name };
                        snapshot = CreateSnapshotLocked();
                    }
                    Publish(snapshot);
                }

                var why = WhyItCannotStart(state);
                if (why != null)
                {
                    _logger.LogWarning(
                        "Run now queue: JobId={JobId} ('{Name}') did not start: {Reason}.", job.JobId, name, why);
                    return NotStarted(name, why, $"This schedule did not start: {why}.");
                }

                // Checked before invoking, so a schedule still running is reported rather than
                // started again.
                var coordinator = scope.ServiceProvider.GetRequiredService<JobConcurrencyCoordinator>();
                if (coordinator.IsJobRunning(job.JobId))
                {
                    _logger.LogWarning(
                        "Run now queue: JobId={JobId} ('{Name}') did not start: its earlier run is still going.",
                        job.JobId, name);
                    return NotStarted(name, "still running",
                        "This schedule's earlier backup is still running, so it did not run again.");
                }

                _logger.LogInformation("Run now queue: starting JobId={JobId} ('{Name}').", job.JobId, name);
                var executor = scope.ServiceProvider.GetRequiredService<BackupJobExecutor>();
                // The executor reports waiting or running through this callback, which sets the
                // phase that Stop relies on.
                var result = await executor.ExecuteAsync(job.JobId, ct, new QueueStateProgress(OnJobQueueState));
                _logger.LogInformation(
                    "Run now queue: JobId={JobId} finished, success={Success}.", job.JobId, result.Success);

                if (result.Success) return new Outcome(OutcomeKind.Succeeded, name, null, null);

                // A failure with no LogId is checked again so a schedule switched off or deleted
                // meanwhile is reported as "did not start"; any other failure keeps the executor's
                // message.
                if (result.LogId == null)
                {
                    // No run was recorded, so the executor gave up before starting - and the
                    // schedule may have been switched off meanwhile. That is "did not start",
                    // not an error.
                    var latest = await ReadStateAsync(db, job.JobId);
                    var reason = latest == null ? "deleted" : WhyItCannotStart(latest);
                    if (reason != null)
                    {
                        _logger.LogWarning(
                            "Run now queue: JobId={JobId} ('{Name}') did not start: {Reason}.", job.JobId, name, reason);
                        return NotStarted(name, reason, $"This schedule did not start: {reason}.");
                    }
                }
                return new Outcome(OutcomeKind.Failed, name,
                    result.ErrorMessage ?? "The backup did not complete.", null);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested || _shutdown.Token.IsCancellationRequested)
            {
                _logger.LogInformation("Run now queue: JobId={JobId} did not start (stopped).", job.JobId);
                return new Outcome(OutcomeKind.Dropped, name, null, null);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Run now queue: JobId={JobId} could not run.", job.JobId);
                // A backup that had begun running failed; it did not fail to start.
                lock (_sync)
                {
                    if (_phase == Phase.Running)
                        return new Outcome(OutcomeKind.Failed, name, "The backup did not complete. Details were written to the log.", null);
                }
                return NotStarted(name, "error, details in the log", "This schedule could not run. Details were written to the log.");
            }
        }

        /// <summary>
        /// Read without tracking; each call queries the database, so the second read after a failed
        /// run sees changes made in the meantime.
        /// </summary>
        private static Task<ScheduleState?> ReadStateAsync(SchedulerDbContext db, int jobId) =>
            db.Schedules.AsNoTracking().Where(s => s.JobId == jobId)
                .Select(s => new ScheduleState(s.Name, s.IsEnabled, s.JobKind, s.DatabaseName))
                .FirstOrDefaultAsync();

        /// <summary>
        /// Why this schedule would do nothing if it started now, or null if it can run.
        /// </summary>
        private static string? WhyItCannotStart(ScheduleState s)
        {
            if (!s.IsEnabled) return "switched off";
            // Only Database and UploadFolder schedules can run; every other kind is refused.
            if (s.JobKind != JobKind.BackupDatabase && s.JobKind != JobKind.UploadFolder) return "this task type cannot run";
            if (s.JobKind == JobKind.BackupDatabase && string.IsNullOrWhiteSpace(s.DatabaseName)) return "no database chosen";
            return null;
        }

        /// <summary>
        /// The short reason goes into NotStarted and the full sentence into Reason, which is the
        /// text shown in the failure list.
        /// </summary>
        private static Outcome NotStarted(string name, string shortReason, string reason) =>
            new(OutcomeKind.Failed, name, reason, shortReason);

        private void OnJobQueueState(JobQueueState state)
        {
            ManualRunQueueSnapshot snapshot;
            lock (_sync)
            {
                // A report that arrives after the job was cleared is ignored.
                if (_current == null) return;
                _phase = state == JobQueueState.Running ? Phase.Running : Phase.WaitingForSlot;
                // A stop arrived while this backup was waiting for a slot: give the slot up rather
                // than run after the operator asked for a stop. A backup already running is left to
                // finish.
                if (_phase == Phase.WaitingForSlot && _stopRequested) CancelCurrentLocked();
                snapshot = CreateSnapshotLocked();
            }
            Publish(snapshot);
        }

        private void CancelCurrentLocked()
        {
            // The source may already be disposed by the time a late cancel arrives; that is
            // harmless.
            try { _currentCts?.Cancel(); }
            catch (ObjectDisposedException) { }
        }

        private void FinishBatchLocked()
        {
            _running = false;
            // A batch counts as stopped if a stop was asked for or if anything was dropped, which
            // includes drops caused by shutdown.
            _wasStopped = _stopRequested || _dropped > 0;
            _stopRequested = false;
            _current = null;
            _currentCts = null;
        }

        /// <summary>
        /// The done count is succeeded plus failed, with dropped left out: 2 succeeded, 1 failed
        /// and 3 dropped gives 3. The failure list is copied so a listener never sees later
        /// additions.
        /// </summary>
        private ManualRunQueueSnapshot CreateSnapshotLocked() =>
            new ManualRunQueueSnapshot(
                _batchId, _running, _running && _stopRequested, !_running && _wasStopped,
                _total, _succeeded + _failed, _succeeded, _failed, _dropped, _waiting.Count,
                _current?.JobId, _current?.Name,
                _current != null && _phase == Phase.WaitingForSlot,
                _failures.ToList());

        private void Publish(ManualRunQueueSnapshot snapshot)
        {
            // A listener that throws is logged and ignored, so the run loop keeps going.
            try { StateChanged?.Invoke(this, snapshot); }
            catch (Exception ex) { _logger.LogDebug(ex, "A Run now queue listener failed."); }
        }

        /// <summary>
        /// The points a queued backup reports, turned into a queue state change.
        /// </summary>
        private sealed class QueueStateProgress : IProgress<JobQueueState>
        {
            private readonly Action<JobQueueState> _report;
            public QueueStateProgress(Action<JobQueueState> report) => _report = report;
            public void Report(JobQueueState value) => _report(value);
        }
    }
}
