/*
 * Gates backup job runs in two layers: AcquireAsync hands out a global execution slot, either at
 * once or after the caller's Waiter is dequeued in arrival order, and EnterJobAsync serialises
 * runs of one JobId through a per-job semaphore. Both return IDisposable handles whose Dispose
 * gives the slot or gate back once. The counters, the waiter queue and the cached settings are
 * shared state guarded by _sync. Each change builds a snapshot under that lock and publishes it to
 * StateChanged after the lock is released. SaveAsync writes the settings to AppSettings and then
 * applies them live, waking queued jobs if the new limit allows.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using SmartScheduler.Core.Data;
using SmartScheduler.Core.Data.Entities;

namespace SmartScheduler.Core.Execution;

/// <summary>
/// Process-wide FIFO coordinator for backup jobs.
///
/// Settings are loaded lazily on first use. Read failures are non-fatal: defaults are used,
/// ReadFailed is set and loading is retried on the next call.
///
/// Two independent gating mechanisms:
/// 1. Global concurrency cap (active counter + FIFO waiter queue) — Scheduler.ConcurrentLimitEnabled.
/// 2. Per-job non-overlap lock (SemaphoreSlim(1,1) per JobId) — always on, even when the cap is off.
/// </summary>
public sealed class JobConcurrencyCoordinator
{
    public const string KeyLimitEnabled = "Scheduler.ConcurrentLimitEnabled";
    public const string KeyMaxConcurrentJobs = "Scheduler.MaxConcurrentJobs";
    /// <summary>
    /// Inclusive bounds for the maximum: SaveAsync rejects values outside them, and a stored value
    /// outside them is ignored on load in favour of the default.
    /// </summary>
    public const int MinimumJobs = 1;
    public const int MaximumJobs = 5;
    public const bool DefaultLimitEnabled = true;
    public const int DefaultMaxConcurrentJobs = 1;

    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<JobConcurrencyCoordinator> _logger;
    /// <summary>
    /// Serialises the database read in EnsureInitializedAsync so concurrent first callers issue one
    /// query; it is separate from _sync because the read is awaited.
    /// </summary>
    private readonly SemaphoreSlim _initializationGate = new(1, 1);
    /// <summary>
    /// Guards _waiters, _activeJobs, _waitingJobs and the cached settings; no await and no event
    /// call happens while it is held.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Waiters cancelled while queued stay in the queue with IsWaiting false and are dropped when
    /// dequeued.
    /// </summary>
    private readonly Queue<Waiter> _waiters = new();
    /// <summary>
    /// One single-count semaphore per JobId, created on the first EnterJobAsync for that id and
    /// reused by later runs.
    /// </summary>
    private readonly ConcurrentDictionary<int, SemaphoreSlim> _jobGates = new();

    /// <summary>
    /// _initialized stays false after a failed read so the next call retries;
    /// EnsureInitializedAsync assigns _isLimitEnabled before AcquireAsync reads it.
    /// </summary>
    private bool _initialized, _isLimitEnabled;
    private int _maxConcurrentJobs = DefaultMaxConcurrentJobs;
    /// <summary>
    /// _waitingJobs counts only waiters still marked IsWaiting, so it can be smaller than
    /// _waiters.Count.
    /// </summary>
    private int _activeJobs, _waitingJobs;

    public JobConcurrencyCoordinator(IServiceScopeFactory scopes, ILogger<JobConcurrencyCoordinator> logger)
    {
        _scopes = scopes; _logger = logger;
    }

    public event EventHandler<JobConcurrencySnapshot>? StateChanged;
    public bool ReadFailed { get; private set; }

    public JobConcurrencySnapshot Snapshot { get { lock (_sync) return CreateSnapshotLocked(); } }

    public async Task<JobConcurrencySnapshot> LoadAsync(CancellationToken ct = default)
    { await EnsureInitializedAsync(ct); return Snapshot; }

    /// <summary>
    /// Validation happens before any database work. After the write this method marks the
    /// coordinator initialized, so a later lazy load leaves the saved values alone.
    /// </summary>
    public async Task SaveAsync(bool isLimitEnabled, int maxConcurrentJobs, CancellationToken ct = default)
    {
        ValidateMaximum(maxConcurrentJobs);
        await EnsureInitializedAsync(ct);

        using var scope = _scopes.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<SchedulerDbContext>();
        await UpsertAsync(db, KeyLimitEnabled, isLimitEnabled.ToString(),
            "When enabled, excess scheduled and manual jobs wait in a process-wide FIFO queue.", ct);
        await UpsertAsync(db, KeyMaxConcurrentJobs, maxConcurrentJobs.ToString(),
            $"Maximum active backup jobs when {KeyLimitEnabled} is true.", ct);
        await db.SaveChangesAsync(ct);

        JobConcurrencySnapshot snapshot;
        lock (_sync)
        {
            // Applied only after the database save succeeds. Raising the maximum or disabling the
            // limit lets queued jobs start at once; lowering it only stops new grants and does not
            // interrupt active jobs. Example: maximum 1 with 1 active and 2 waiting, saved as 3,
            // grants both waiters, giving 3 active and 0 waiting.
            _isLimitEnabled = isLimitEnabled; _maxConcurrentJobs = maxConcurrentJobs;
            _initialized = true; ReadFailed = false;
            GrantWaitingJobsLocked();
            snapshot = CreateSnapshotLocked();
        }
        _logger.LogInformation(
            "Job concurrency setting saved: Enabled={Enabled}, Maximum={Maximum}, Active={Active}, Waiting={Waiting}.",
            snapshot.IsLimitEnabled, snapshot.MaxConcurrentJobs, snapshot.ActiveJobs, snapshot.WaitingJobs);
        Publish(snapshot);
    }

    // ---- Global throttle ----

    public async Task<IDisposable> AcquireAsync(int jobId, IProgress<JobQueueState>? progress = null, CancellationToken ct = default)
    {
        // Fails fast on an already cancelled token, before any settings read.
        ct.ThrowIfCancellationRequested();
        await EnsureInitializedAsync(ct);

        Waiter? waiter = null;
        JobConcurrencySnapshot snapshot;
        lock (_sync)
        {
            // With maximum 2 and 2 active, a third call is enqueued and Waiting becomes 1; with
            // the limit off every call takes a slot.
            if (!_isLimitEnabled || _activeJobs < _maxConcurrentJobs) { _activeJobs++; }
            else { waiter = new Waiter(jobId); _waiters.Enqueue(waiter); _waitingJobs++; }
            snapshot = CreateSnapshotLocked();
        }
        Publish(snapshot);

        if (waiter is not null)
        {
            TryReport(progress, JobQueueState.Waiting);
            _logger.LogInformation("JobId={JobId} queued. Active={Active}, Waiting={Waiting}, Maximum={Maximum}.",
                jobId, snapshot.ActiveJobs, snapshot.WaitingJobs, snapshot.MaxConcurrentJobs);
            // Cancellation while queued takes the waiter out of the counts and cancels its task,
            // so the await throws and no lease is returned; once the grant has happened,
            // CancelWaiter finds IsWaiting false and changes nothing.
            using (ct.Register(() => CancelWaiter(waiter, ct)))
                await waiter.Completion.Task.ConfigureAwait(false);
        }

        TryReport(progress, JobQueueState.Running);
        _logger.LogDebug("JobId={JobId} acquired an execution slot.", jobId);
        // The caller must dispose the lease; that Release is what lets the next queued job start.
        return new Lease(this, jobId);
    }

    // ---- Per-job non-overlap lock ----

    /// <summary>
    /// Per-job FIFO lock. Always on — applies even when the global limit is disabled.
    /// A second trigger for the same JobId waits until the first releases the returned handle.
    /// </summary>
    public async Task<IDisposable> EnterJobAsync(int jobId, IProgress<JobQueueState>? progress = null, CancellationToken ct = default)
    {
        var gate = _jobGates.GetOrAdd(jobId, _ => new SemaphoreSlim(1, 1));
        // The zero-timeout probe takes the gate at once when it is free, so the wait is logged
        // only when an earlier run of the same job still holds it.
        if (!await gate.WaitAsync(0, ct))
        {
            _logger.LogInformation("JobId={JobId} waits for its earlier run to finish.", jobId);
            await gate.WaitAsync(ct);
        }
        return new JobGate(gate);
    }

    /// <summary>
    /// Returns true if the per-job gate for the job is currently held.
    /// </summary>
    public bool IsJobRunning(int jobId)
        => _jobGates.TryGetValue(jobId, out var g) && g.CurrentCount == 0;

    // ---- Implementation ----

    private async Task EnsureInitializedAsync(CancellationToken ct)
    {
        // Unlocked fast path: after a successful read or a save, no further queries run.
        if (_initialized) return;
        await _initializationGate.WaitAsync(ct);
        try
        {
            // Re-checked under the gate because another caller may have finished loading while
            // this one waited.
            if (_initialized) return;
            bool enabled = DefaultLimitEnabled;
            int maximum = DefaultMaxConcurrentJobs;
            bool read = false;
            try
            {
                using var scope = _scopes.CreateScope();
                var db = scope.ServiceProvider.GetRequiredService<SchedulerDbContext>();
                var rows = await db.AppSettings.AsNoTracking()
                    .Where(setting => setting.SettingKey == KeyLimitEnabled || setting.SettingKey == KeyMaxConcurrentJobs)
                    .ToListAsync(ct);
                if (bool.TryParse(rows.FirstOrDefault(x => x.SettingKey == KeyLimitEnabled)?.SettingValue, out var b))
                    enabled = b;
                // Missing, unparsable or out-of-range values keep the default; a stored maximum of
                // 9 yields 1.
                if (int.TryParse(rows.FirstOrDefault(x => x.SettingKey == KeyMaxConcurrentJobs)?.SettingValue, out var m)
                    && m is >= MinimumJobs and <= MaximumJobs)
                    maximum = m;
                read = true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not load job concurrency settings; using the default (limit on, maximum {Maximum}) until it can be read.", DefaultMaxConcurrentJobs);
            }

            lock (_sync)
            {
                // SaveAsync may have set values while the read was in flight, and its values win.
                // After a failed read the defaults apply, but _initialized stays false so the next
                // call reads again.
                if (!_initialized)
                {
                    _isLimitEnabled = enabled; _maxConcurrentJobs = maximum;
                    _initialized = read; ReadFailed = !read;
                    GrantWaitingJobsLocked();
                }
            }
        }
        finally { _initializationGate.Release(); }
        // Reached only by a caller that attempted the load; the early return after the re-check
        // skips it.
        Publish(Snapshot);
    }

    private void CancelWaiter(Waiter waiter, CancellationToken ct)
    {
        JobConcurrencySnapshot? snapshot = null;
        lock (_sync)
        {
            // A waiter that was already granted or cancelled is left alone, so when a grant and a
            // cancellation race, the counters change only once.
            if (!waiter.IsWaiting) return;
            waiter.IsWaiting = false; _waitingJobs--;
            waiter.Completion.TrySetCanceled(ct);
            snapshot = CreateSnapshotLocked();
        }
        if (snapshot is not null) Publish(snapshot);
    }

    private void Release(int jobId)
    {
        JobConcurrencySnapshot snapshot;
        lock (_sync)
        {
            if (_activeJobs > 0) _activeJobs--;
            GrantWaitingJobsLocked();
            snapshot = CreateSnapshotLocked();
        }
        _logger.LogDebug("JobId={JobId} released its execution slot.", jobId);
        Publish(snapshot);
    }

    private void GrantWaitingJobsLocked()
    {
        // Grants in queue order until the cap is reached; with the limit off the whole queue
        // drains. Stale entries are dequeued and dropped without taking a slot.
        while (_waiters.Count > 0 && (!_isLimitEnabled || _activeJobs < _maxConcurrentJobs))
        {
            var waiter = _waiters.Dequeue();
            if (!waiter.IsWaiting) continue;
            waiter.IsWaiting = false; _waitingJobs--; _activeJobs++;
            // Because the task source runs continuations asynchronously, the awaiting caller does
            // not resume on this thread while _sync is held.
            waiter.Completion.TrySetResult();
        }
    }

    private JobConcurrencySnapshot CreateSnapshotLocked()
        => new(_isLimitEnabled, _maxConcurrentJobs, _activeJobs, _waitingJobs);

    private void Publish(JobConcurrencySnapshot snapshot)
    {
        // Listener exceptions are logged and swallowed so a failing subscriber cannot break the
        // acquire, release or save paths.
        try { StateChanged?.Invoke(this, snapshot); }
        catch (Exception ex) { _logger.LogDebug(ex, "A job-concurrency status listener failed."); }
    }

    private static void TryReport(IProgress<JobQueueState>? progress, JobQueueState state)
    { try { progress?.Report(state); } catch { } }

    private static void ValidateMaximum(int value)
    { if (value is < MinimumJobs or > MaximumJobs) throw new ArgumentOutOfRangeException(nameof(value), $"Maximum simultaneous jobs must be between {MinimumJobs} and {MaximumJobs}."); }

    /// <summary>
    /// Only stages the insert or update; SaveAsync commits both keys with a single
    /// SaveChangesAsync.
    /// </summary>
    private static async Task UpsertAsync(SchedulerDbContext db, string key, string value, string description, CancellationToken ct)
    {
        var setting = await db.AppSettings.FirstOrDefaultAsync(x => x.SettingKey == key, ct);
        if (setting is null)
            db.AppSettings.Add(new AppSetting { SettingKey = key, SettingValue = value, Description = description, UpdatedBy = Environment.UserName });
        else
        { setting.SettingValue = value; setting.Description = description; setting.UpdatedBy = Environment.UserName; }
    }

    /// <summary>
    /// One queued AcquireAsync call; IsWaiting is changed only under _sync and tells whether the
    /// entry still counts as waiting.
    /// </summary>
    private sealed class Waiter
    {
        public Waiter(int jobId) { JobId = jobId; Completion = new(TaskCreationOptions.RunContinuationsAsynchronously); }
        public int JobId { get; }
        public TaskCompletionSource Completion { get; }
        public bool IsWaiting { get; set; } = true;
    }
    private sealed class JobGate : IDisposable
    {
        private SemaphoreSlim? _gate;
        public JobGate(SemaphoreSlim gate) { _gate = gate; }
        /// <summary>
        /// Interlocked.Exchange clears the reference atomically, so only the first Dispose releases
        /// the gate.
        /// </summary>
        public void Dispose() { Interlocked.Exchange(ref _gate, null)?.Release(); }
    }
    private sealed class Lease : IDisposable
    {
        private JobConcurrencyCoordinator? _owner;
        private readonly int _jobId;
        public Lease(JobConcurrencyCoordinator owner, int jobId) { _owner = owner; _jobId = jobId; }
        /// <summary>
        /// Only the first Dispose reaches Release; later calls find _owner null.
        /// </summary>
        public void Dispose() { Interlocked.Exchange(ref _owner, null)?.Release(_jobId); }
    }
}
