/*
 * Backs the schedules grid. It loads schedule rows from the database, tracks which rows are
 * ticked, highlighted or selected, and turns that into the targets for Edit, Copy, Delete and Run
 * now. Every reload goes through ReloadFromDbAsync, which attaches a PropertyChanged handler to
 * each new row so that ticks keep the Select all box and the target-dependent button properties in
 * step. IsBusy keeps refresh, delete and single runs from starting while another of them holds it.
 * A shared ManualRunQueue runs multi-row batches, and its StateChanged events are moved to the
 * dispatcher, shown in StatusText and announced at most once per finished batch number.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using SmartScheduler.Core.Backup;
using SmartScheduler.Core.Data;
using SmartScheduler.Core.Execution;
using SmartScheduler.Core.Scheduling;

namespace SmartScheduler.App.ViewModels
{
    public partial class SchedulesViewModel : ObservableObject
    {
        /// <summary>
        /// Each reload, delete or check creates and disposes its own scope from this factory, so no
        /// database context outlives a single operation.
        /// </summary>
        private readonly IServiceScopeFactoryAdapter _scopes;
        /// <summary>
        /// Shared Run now queue: its Snapshot is read fresh each time rather than cached, and the
        /// constructor subscribes to its StateChanged event.
        /// </summary>
        private readonly ManualRunQueue _runQueue;
        private readonly ILogger<SchedulesViewModel> _logger;

        /// <summary>
        /// How many not-started schedule names DescribeFinishedQueue lists before the rest become
        /// "and N more".
        /// </summary>
        private const int NotStartedNamesShown = 3;

        /// <summary>
        /// Bound to the grid. Only ReloadFromDbAsync clears and refills it, and it attaches
        /// OnRowPropertyChanged to each row it adds.
        /// </summary>
        public ObservableCollection<ScheduleRowViewModel> Schedules { get; } = new();

        /// <summary>
        /// The grid's current row. Targets falls back to it, and CanCopy depends on its kind, so
        /// changes re-raise both through OnSelectedScheduleChanged.
        /// </summary>
        [ObservableProperty]
        private ScheduleRowViewModel? selectedSchedule;

        /// <summary>
        /// RefreshAsync, DeleteAsync and RunSingleAsync set this while they work, and each returns
        /// early if it is already set.
        /// </summary>
        [ObservableProperty]
        private bool isBusy;

        /// <summary>
        /// One-line status for the user. Queue events, reloads and commands all overwrite it, so
        /// the last writer wins.
        /// </summary>
        [ObservableProperty]
        private string statusText = "Ready";

        /// <summary>
        /// Header checkbox state. Setting it ticks or unticks every row, and row changes set it
        /// back to true only when every row is ticked.
        /// </summary>
        [ObservableProperty]
        private bool selectAll;

        /// <summary>
        /// Mirrors the queue snapshot's IsRunning, set in the constructor and in ApplyQueueState,
        /// and lets CanRunNow stay true during a batch even while busy.
        /// </summary>
        [ObservableProperty]
        private bool isQueueRunning;

        // Sequence number of the last run-now batch the user has already heard about. Starts at the
        // pre-existing total if no queue is running, or one below it if one is already running (so
        // this window — including one opened mid-batch — gets the finish announcement).
        private int _announcedBatchId;

        // Guards against the per-row IsSelected setters recursing through our own handler.
        private bool _suppressRowChange;

        /// <summary>
        /// This is not a generated property, so every place that changes ticks must raise its
        /// change notification by hand.
        /// </summary>
        public bool HasAnyChecked => Schedules.Any(r => r.IsSelected);

        // ---- target selection: checked rows win ("tick what you want"), else highlighted, else selected ----
        //
        // Delete / Edit / Run now act on an explicit highlighted set when one exists — populated
        // from the cell-range selection by the view. It takes precedence over a leftover
        // SelectedSchedule. "Tick what you want" still wins over both.
        private HashSet<ScheduleRowViewModel> _highlighted = new();

        /// <summary>
        /// Builds a new list in grid order on each read. It returns the ticked rows if any exist,
        /// else the highlighted rows that are still in Schedules, else the single SelectedSchedule,
        /// else an empty list. For example, with one row selected and two others highlighted,
        /// Targets holds the two highlighted rows, and ticking a fourth row makes it just that one.
        /// </summary>
        public IReadOnlyList<ScheduleRowViewModel> Targets
        {
            get
            {
                var ticked = Schedules.Where(r => r.IsSelected).ToList();
                if (ticked.Count > 0) return ticked;
                if (_highlighted.Count > 0) return Schedules.Where(_highlighted.Contains).ToList();
                return SelectedSchedule is null ? new List<ScheduleRowViewModel>() : new List<ScheduleRowViewModel> { SelectedSchedule };
            }
        }

        /// <summary>Tells the ViewModel which grid cells are currently highlighted.</summary>
        public void SetHighlightedRows(IEnumerable<ScheduleRowViewModel> rows)
        {
            // The set is replaced rather than merged, so passing an empty sequence lets Targets
            // fall back to SelectedSchedule.
            _highlighted = rows.ToHashSet();
            NotifyTargetsChanged();
        }

        /// <summary>
        /// Recomputes Targets on every read. The Can* and button-text properties below all build on
        /// it and are refreshed together by NotifyTargetsChanged.
        /// </summary>
        public int TargetCount => Targets.Count;
        /// <summary>
        /// Delete needs the busy flag clear as well as at least one target, while Edit needs only a
        /// target.
        /// </summary>
        public bool CanDelete => !IsBusy && TargetCount > 0;
        public bool CanEdit => TargetCount > 0;

        // Run now adds to a queue while one is running, so it stays usable regardless of IsBusy.
        public bool CanRunNow => TargetCount > 0 && (!IsBusy || IsQueueRunning);

        /// <summary>
        /// With zero or one target the labels stay plain, and three targets give "Edit (3)" and
        /// "Run now (3)".
        /// </summary>
        public string EditButtonText => TargetCount <= 1 ? "Edit" : $"Edit ({TargetCount})";
        public string RunNowButtonText => TargetCount <= 1 ? "Run now" : $"Run now ({TargetCount})";

        // ---- callbacks back into the shell ----
        public Action? AddRequested { get; set; }
        /// <summary>
        /// Receives the JobId of the single target, which opens in its own editing window.
        /// </summary>
        public Action<int>? EditRequested { get; set; }

        /// <summary>Edit with several rows ticked: the view edits them as one form.</summary>
        public Action<IReadOnlyList<int>>? BulkEditRequested { get; set; }
        /// <summary>
        /// Receives the JobId of the selected backup schedule, and Copy calls it only when CanCopy
        /// holds.
        /// </summary>
        public Action<int>? CopyRequested { get; set; }

        // ---- message boxes: can be swapped for non-interactive versions ----
        public Func<string, string, bool> Ask { get; set; } = (message, title) =>
            MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;

        /// <summary>
        /// Informational message that RunNowAsync uses when every selected schedule is switched
        /// off. Like Ask, it can be replaced.
        /// </summary>
        public Action<string, string> Tell { get; set; } = (message, title) =>
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);

        /// <summary>
        /// Starts the first load without awaiting it, so the grid fills in after construction and a
        /// load error reaches only StatusText and the log.
        /// </summary>
        public SchedulesViewModel(
            IServiceScopeFactoryAdapter scopes,
            ManualRunQueue runQueue,
            ILogger<SchedulesViewModel> logger)
        {
            _scopes = scopes;
            _runQueue = runQueue;
            _logger = logger;

            var queue = _runQueue.Snapshot;
            // While a batch is running, the announced id is set one below its BatchId so that
            // ApplyQueueState still announces that batch when it ends. Otherwise the current id
            // counts as already heard. For example, a running BatchId of 4 gives 3, and the finish
            // of batch 4 then passes the check in ApplyQueueState.
            _announcedBatchId = queue.IsRunning ? queue.BatchId - 1 : queue.BatchId;
            IsQueueRunning = queue.IsRunning;

            // The subscription is made before the first load, so no queue change after
            // construction is missed.
            _runQueue.StateChanged += OnQueueStateChanged;
            _ = RefreshAsync();
        }

        /// <summary>
        /// Targets can fall back to the selected row, and CanCopy reads its kind, so both need
        /// re-raising here.
        /// </summary>
        partial void OnSelectedScheduleChanged(ScheduleRowViewModel? value)
        {
            OnPropertyChanged(nameof(CanCopy));
            NotifyTargetsChanged();
        }

        partial void OnIsBusyChanged(bool value)
        {
            OnPropertyChanged(nameof(CanCopy));
            NotifyTargetsChanged();
        }

        /// <summary>
        /// Returns early when OnRowPropertyChanged or ReloadFromDbAsync is itself syncing
        /// SelectAll, so such a sync never pushes the header value back onto every row.
        /// </summary>
        partial void OnSelectAllChanged(bool value)
        {
            if (_suppressRowChange) return;

            // With the flag set, each row's IsSelected change returns early in
            // OnRowPropertyChanged instead of recomputing SelectAll once per row.
            _suppressRowChange = true;
            try
            {
                foreach (var row in Schedules)
                {
                    row.IsSelected = value;
                }
            }
            finally
            {
                // The flag is cleared in finally so a throwing row setter cannot leave ticking
                // disabled. The notifications then go out once for the whole change.
                _suppressRowChange = false;
                OnPropertyChanged(nameof(HasAnyChecked));
                NotifyTargetsChanged();
            }
        }

        /// <summary>
        /// CanRunNow reads IsQueueRunning, so the target properties must be re-raised when it
        /// changes.
        /// </summary>
        partial void OnIsQueueRunningChanged(bool value) => NotifyTargetsChanged();

        /// <summary>
        /// Raises every property derived from Targets, IsBusy or IsQueueRunning. A new derived
        /// property must be added here, or bound buttons will not update.
        /// </summary>
        private void NotifyTargetsChanged()
        {
            OnPropertyChanged(nameof(TargetCount));
            OnPropertyChanged(nameof(CanDelete));
            OnPropertyChanged(nameof(CanEdit));
            OnPropertyChanged(nameof(CanRunNow));
            OnPropertyChanged(nameof(EditButtonText));
            OnPropertyChanged(nameof(RunNowButtonText));
        }

        /// <summary>
        /// Only IsSelected changes count, and only those not caused by OnSelectAllChanged or by a
        /// reload.
        /// </summary>
        private void OnRowPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(ScheduleRowViewModel.IsSelected) || _suppressRowChange) return;

            _suppressRowChange = true;
            try
            {
                // An empty grid leaves Select all unticked, because All on an empty collection
                // returns true.
                var all = Schedules.Count > 0 && Schedules.All(r => r.IsSelected);
                // SelectAll is written under the flag, so OnSelectAllChanged does not copy the new
                // value back onto the rows. Unticking one of five ticked rows clears the header
                // box without clearing the other four.
                if (SelectAll != all) SelectAll = all;
            }
            finally { _suppressRowChange = false; }

            OnPropertyChanged(nameof(HasAnyChecked));
            NotifyTargetsChanged();
        }

        /// <summary>
        /// User-facing refresh. It returns silently while a delete or single run holds the busy
        /// flag, and it holds the flag itself during the load.
        /// </summary>
        [RelayCommand]
        public async Task RefreshAsync()
        {
            if (IsBusy) return;
            IsBusy = true;
            try
            {
                await ReloadFromDbAsync();
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Reload after our own write, ignoring the busy flag — callers hold it during the write.
        /// </summary>
        public Task ForceReloadAsync() => ReloadFromDbAsync();

        // The one and only place the Schedules collection is filled from the database.
        //   keepTicks:  carry the existing ticks over by JobId (the after-a-run refresh).
        //   alsoTick:   tick these JobIds afterwards too.
        private bool _reloading;

        /// <summary>
        /// A call made while another reload is running returns at once without loading anything. A
        /// caller that needs fresh data must first wait for _reloading to clear, as
        /// AnnounceQueueFinishedAsync does.
        /// </summary>
        private async Task ReloadFromDbAsync(bool keepTicks = false, IEnumerable<int>? alsoTick = null)
        {
            if (_reloading) return;
            _reloading = true;
            StatusText = "Loading...";

            try
            {
                // A fresh scope gives a fresh context, and AsNoTracking makes the rows detached
                // snapshots, so changes to them are not saved through this context.
                using var scope = _scopes.CreateScope();
                var db = scope.GetRequiredService<SchedulerDbContext>();
                var defaultServer = scope.GetRequiredService<SqlServerConnectionService>().DefaultServerName;

                // Ordering by JobId fixes the grid order, which Targets and the queue requests
                // built from it also follow.
                var entities = await db.Schedules.AsNoTracking()
                    .Include(s => s.SqlConnection)
                    .OrderBy(s => s.JobId)
                    .ToListAsync();

                // Without keepTicks every row starts unticked, so a plain refresh clears the
                // user's ticks.
                var ticked = keepTicks
                    ? Schedules.Where(r => r.IsSelected).Select(r => r.Schedule.JobId).ToHashSet()
                    : new HashSet<int>();

                // Ticks are matched by JobId, so an id whose schedule no longer exists simply
                // ticks nothing.
                if (alsoTick is not null) ticked.UnionWith(alsoTick);

                // Handlers are removed from the old rows before Clear, so discarded rows cannot
                // call back into this view model.
                foreach (var old in Schedules)
                {
                    old.PropertyChanged -= OnRowPropertyChanged;
                }

                Schedules.Clear();
                // Highlights and selection point at the discarded row objects, so they are reset
                // along with the rows.
                _highlighted.Clear();
                SelectedSchedule = null;

                foreach (var entity in entities)
                {
                    // IsSelected is set in the initializer before the handler is attached, so
                    // restoring ticks raises no row events here.
                    var row = new ScheduleRowViewModel(entity, defaultServer)
                    {
                        IsSelected = ticked.Contains(entity.JobId)
                    };
                    row.PropertyChanged += OnRowPropertyChanged;
                    Schedules.Add(row);
                }

                // SelectAll is set under the flag, so restoring it does not run OnSelectAllChanged
                // over the rows just built.
                _suppressRowChange = true;
                try
                {
                    SelectAll = Schedules.Count > 0 && Schedules.All(r => r.IsSelected);
                }
                finally { _suppressRowChange = false; }

                var queue = _runQueue.Snapshot;
                // While a batch is running, its progress line is shown instead of the loaded
                // count.
                StatusText = queue.IsRunning ? DescribeRunningQueue(queue) : $"{Schedules.Count} schedules loaded";
                OnPropertyChanged(nameof(HasAnyChecked));
                NotifyTargetsChanged();
            }
            catch (Exception ex)
            {
                // Errors are logged and shown but not rethrown, so callers such as DeleteAsync
                // carry on and then overwrite StatusText themselves.
                _logger.LogError(ex, "Schedules refresh failed.");
                StatusText = "Load failed: " + ex.Message;
            }
            finally
            {
                // Reset in finally so that a failed load does not block every later reload.
                _reloading = false;
            }
        }

        [RelayCommand]
        private void Add() => AddRequested?.Invoke();

        [RelayCommand]
        private void Edit()
        {
            // Captured once, because each read of Targets rebuilds the list.
            var targets = Targets;
            if (targets.Count == 0) return;

            // One goes to its own editing window, whatever schedule it is.
            if (targets.Count == 1)
            {
                EditRequested?.Invoke(targets[0].Schedule.JobId);
                return;
            }

            // A bulk edit needs two or more targets that are all database backup schedules.
            var nonBackup = targets.Where(t => t.Schedule.JobKind != Core.Data.Enums.JobKind.BackupDatabase).ToList();
            if (nonBackup.Count > 0)
            {
                // Only database backup schedules can be edited together, so refuse and say which
                // ones are in the way. When rows are ticked, those are the group this acts on, so
                // the message talks about unticking them.
                var skip = HasAnyChecked ? "Untick these schedules" : "Leave these schedules out of the selection";

                MessageBox.Show(
                    "Only database backup schedules can be edited together.\n\n" +
                    $"{skip}, then click Edit again:\n\n" +
                    ScheduleBulkUpdater.ListNames(nonBackup.Select(t => t.Schedule.Name)),
                    "Edit schedules", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The JobIds are passed in grid order.
            BulkEditRequested?.Invoke(targets.Select(t => t.Schedule.JobId).ToList());
        }

        [RelayCommand]
        private void Copy()
        {
            // CanCopy is checked again, so the command does nothing while busy or for a non-backup
            // schedule, even if invoked directly.
            if (SelectedSchedule is null || !CanCopy) return;
            CopyRequested?.Invoke(SelectedSchedule.Schedule.JobId);
        }

        /// <summary>
        /// The nullable comparison is false when nothing is selected. Copy therefore needs one
        /// selected backup schedule and ignores ticks and highlights.
        /// </summary>
        public bool CanCopy => !IsBusy && (SelectedSchedule?.Schedule.JobKind == Core.Data.Enums.JobKind.BackupDatabase);

        [RelayCommand]
        private async Task DeleteAsync()
        {
            if (IsBusy) return;

            // The entities are taken from the rows up front, so the dialog text and the ids stay
            // fixed even if a reload replaces the rows while the dialog is open.
            var targets = Targets.Select(r => r.Schedule).ToList();
            if (targets.Count == 0)
            {
                StatusText = "Nothing to delete — tick at least one row or select a row first.";
                return;
            }

            var names = ScheduleBulkUpdater.ListNames(targets.Select(s => s.Name));
            var question = targets.Count == 1
                ? $"Remove schedule '{targets[0].Name}'?\n\n" +
                  "The schedule definition is permanently deleted. Past execution history stays in the History tab (with the schedule shown as orphaned).\n\n" +
                  "This cannot be undone."
                : $"Remove {targets.Count} schedules?\n\n{names}\n\n" +
                  "The schedule definitions are permanently deleted. Past execution history stays in the History tab (with the schedules shown as orphaned).\n\n" +
                  "This cannot be undone.";

            // Any answer other than Yes cancels before the busy flag is set.
            if (MessageBox.Show(
                    question,
                    targets.Count == 1 ? "Remove schedule" : $"Remove {targets.Count} schedules",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                StatusText = "Delete cancelled.";
                return;
            }

            // Busy is set only after confirmation, so cancelling never disables the other
            // commands.
            IsBusy = true;
            StatusText = targets.Count == 1
                ? $"Removing schedule {targets[0].JobId}..."
                : $"Removing {targets.Count} schedules...";
            try
            {
                using var scope = _scopes.CreateScope();
                var db = scope.GetRequiredService<SchedulerDbContext>();

                var ids = targets.Select(t => t.JobId).ToList();

                // Load the confirmed set, then RemoveRange, then save, so `rows` is the record of
                // what was actually removed.
                var rows = await db.Schedules.Where(s => ids.Contains(s.JobId)).ToListAsync();
                // Ids already gone from the database are missing from rows, which is why the final
                // message counts rows rather than ids.
                db.Schedules.RemoveRange(rows);
                await db.SaveChangesAsync();

                // Re-sync the scheduler with the remaining schedules; a failure here is only logged.
                try
                {
                    await scope.GetRequiredService<SchedulerHost>().SyncSchedulesAsync(CancellationToken.None);
                }
                catch (Exception syncEx)
                {
                    _logger.LogWarning(syncEx, "Quartz re-sync after delete failed.");
                }

                // ReloadFromDbAsync is called directly because RefreshAsync would return early
                // while this method holds IsBusy.
                await ReloadFromDbAsync();
                StatusText = rows.Count == 1 ? $"Schedule {ids[0]} removed." : $"{rows.Count} schedules removed.";
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Delete failed.");
                // DescribeException adds the inner exception messages, so a wrapped cause is shown
                // too.
                StatusText = "Delete failed: " + DescribeException(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        [RelayCommand]
        private async Task RunNowAsync()
        {
            // all keeps every target. targets below may drop switched-off rows, but the single-row
            // path and the confirmation rule still look at all.
            var all = Targets;
            if (all.Count == 0) return;

            var targets = all;
            var disabledNote = "";
            // A single target is never filtered, so a switched-off schedule run on its own is
            // still sent.
            if (all.Count > 1)
            {
                // A switched-off schedule means "don't run this", so it is dropped from a
                // multi-row run, naming each one.
                var off = all.Where(t => !t.Schedule.IsEnabled).ToList();
                // This branch needs two or more targets, so the all-off message only has to cover
                // "both" and "all N".
                if (off.Count == all.Count)
                {
                    Tell(
                        (off.Count == 2 ? "Both selected schedules are switched off, so neither can run." : $"All {off.Count} selected schedules are switched off, so none of them can run.") +
                        "\n\nSwitch them on in Edit first, then click Run now again.",
                        "Run now");
                    return;
                }

                if (off.Count > 0)
                {
                    targets = all.Where(t => t.Schedule.IsEnabled).ToList();
                    disabledNote = (off.Count == 1
                            ? "\n\n1 of the selected schedules is switched off and will be skipped:\n"
                            : $"\n\n{off.Count} of the selected schedules are switched off and will be skipped:\n")
                        + ScheduleBulkUpdater.ListNames(off.Select(t => t.Schedule.Name));
                }
            }

            var requests = targets.Select(t => new ManualRunRequest(t.Schedule.JobId, t.Schedule.Name)).ToList();
            var what = requests.Count == 1 ? "1 schedule" : $"{requests.Count} schedules";
            var names = ScheduleBulkUpdater.ListNames(requests.Select(r => r.Name));

            // While a batch is running, everything goes to the queue: a single row is added
            // without asking, and several rows only after confirmation.
            if (_runQueue.Snapshot.IsRunning)
            {
                if (all.Count > 1 &&
                    !Ask(
                        $"Add {what} to the Run now queue?\n\n{names}{disabledNote}\n\n" +
                        (requests.Count == 1
                            ? "It runs after the schedules already waiting."
                            : "They run one after another, after the schedules already waiting."),
                        $"Run {what}"))
                    return;

                // A return of 0 is reported as the requests already being queued. Any other count
                // leaves the status to the queue's own updates.
                if (_runQueue.Enqueue(requests) == 0)
                    StatusText = requests.Count == 1 ? $"'{requests[0].Name}' is already in the Run now queue." : "These schedules are already in the Run now queue.";

                return;
            }

            // A single schedule behaves as it always has, checks and all.
            if (all.Count == 1)
            {
                // Checked in a fresh scope at click time, and a job that is already running is
                // refused outright rather than queued.
                if (IsStillRunning(all[0]))
                {
                    StatusText = $"'{requests[0].Name}' is still running (its earlier backup has not finished), so it was not started again.";
                    return;
                }

                // A run that would only wait for a slot goes to the queue instead of
                // RunSingleAsync, which would hold IsBusy for the whole wait.
                if (WouldWait(all[0]))
                {
                    if (_runQueue.Enqueue(requests) == 0)
                        StatusText = $"'{requests[0].Name}' is already in the Run now queue.";

                    return;
                }

                // Otherwise the schedule runs in place, with its progress shown in StatusText.
                await RunSingleAsync(requests[0].JobId);
                return;
            }

            // Several rows are not started while a delete or single run holds the busy flag, and
            // this return is silent.
            if (IsBusy) return;

            // Several rows start real database work, so ask first.
            var question = requests.Count == 1
                ? "Run 1 schedule now?"
                : $"Run {what} now, one after another?";
            if (!Ask(
                    question + $"\n\n{names}{disabledNote}\n\n" +
                    (requests.Count == 1
                        ? "You can keep using SmartScheduler while it runs."
                        : "You can keep using SmartScheduler while they run, and click Stop to skip the ones still waiting."),
                    $"Run {what}"))
            {
                StatusText = "Run now cancelled.";
                return;
            }

            // From here on, the queue's StateChanged events drive the status line and the finish
            // announcement.
            _runQueue.Enqueue(requests);
        }

        /// <summary>
        /// Asks the concurrency coordinator about this JobId only, and the answer holds only at the
        /// moment it is read.
        /// </summary>
        private bool IsStillRunning(ScheduleRowViewModel row)
        {
            using var scope = _scopes.CreateScope();
            return scope.GetRequiredService<JobConcurrencyCoordinator>().IsJobRunning(row.Schedule.JobId);
        }

        // True when Run now for this schedule would make the queue wait for a free job slot.
        // Summary reports never make the queue wait.
        private bool WouldWait(ScheduleRowViewModel row)
        {
            // With the limit on and a maximum of 2, one active job plus one waiting job gives 1 +
            // 1 >= 2, so the run would wait. With the limit off, it never waits.
            if (row.Schedule.JobKind == Core.Data.Enums.JobKind.SummaryReport) return false;

            using var scope = _scopes.CreateScope();
            var snapshot = scope.GetRequiredService<JobConcurrencyCoordinator>().Snapshot;
            return snapshot.IsLimitEnabled && snapshot.ActiveJobs + snapshot.WaitingJobs >= snapshot.MaxConcurrentJobs;
        }

        /// <summary>
        /// Runs one job in place rather than through the queue, holding IsBusy until the executor
        /// returns.
        /// </summary>
        private async Task RunSingleAsync(int jobId)
        {
            if (IsBusy) return;
            IsBusy = true;
            StatusText = $"Preparing JobId={jobId}...";

            try
            {
                using var scope = _scopes.CreateScope();
                var executor = scope.GetRequiredService<BackupJobExecutor>();

                // Progress<T> posts its callbacks to the context it is created on, which here is
                // the command's calling thread, so StatusText is updated there.
                var progress = new Progress<JobQueueState>(state =>
                {
                    StatusText = state == JobQueueState.Waiting
                        ? $"JobId={jobId} is waiting for an available job slot..."
                        : $"Running JobId={jobId}...";
                });

                var result = await executor.ExecuteAsync(jobId, progress: progress);

                // SuccessWithError is checked first so it gets its own message whatever Success
                // holds.
                var outcome = result.Status == Core.Data.Enums.ExecutionStatus.SuccessWithError
                    ? $"JobId={jobId} partially completed: {result.ErrorMessage}"
                    : result.Success
                        ? $"JobId={jobId} completed in {result.Duration.TotalSeconds:N1}s ({result.BackupSizeBytes:N0} bytes)"
                        : $"JobId={jobId} failed: {result.ErrorMessage}";

                // The reload runs before the outcome is shown, because the reload itself
                // overwrites StatusText.
                await ReloadFromDbAsync();
                StatusText = outcome;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Manual run failed.");
                StatusText = "Run failed: " + DescribeException(ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Only asks the queue to stop. The stopping text and the final summary come back through
        /// StateChanged.
        /// </summary>
        [RelayCommand]
        private void StopQueue() => _runQueue.Stop();

        // Queue progress arrives on the worker thread, so hop back before touching ObservableObject state.
        private void OnQueueStateChanged(object? sender, ManualRunQueueSnapshot e)
        {
            // With no application dispatcher, the state is applied on the calling thread.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null)
            {
                ApplyQueueState();
                return;
            }

            // BeginInvoke queues the update without blocking the worker thread.
            dispatcher.BeginInvoke(() => ApplyQueueState());
        }

        private void ApplyQueueState()
        {
            // A fresh snapshot is read instead of the event argument, so updates that run late
            // still apply the latest state.
            var queue = _runQueue.Snapshot;
            IsQueueRunning = queue.IsRunning;

            if (queue.IsRunning)
            {
                StatusText = DescribeRunningQueue(queue);
                return;
            }

            // Each finished batch is announced once, and a repeated event for an already announced
            // batch is ignored. With _announcedBatchId at 3, batch 4 ending is announced and
            // raises the id to 4.
            if (queue.BatchId <= _announcedBatchId) return;
            _announcedBatchId = queue.BatchId;
            _ = AnnounceQueueFinishedAsync(queue);
        }

        private async Task AnnounceQueueFinishedAsync(ManualRunQueueSnapshot queue)
        {
            // Remember the ticks, wait for any reload in progress, then reload keeping them.
            var ticked = Schedules.Where(r => r.IsSelected).Select(r => r.Schedule.JobId).ToList();

            while (_reloading) await Task.Delay(50);
            // The ticks are passed as alsoTick as well as keepTicks, so they survive even if an
            // intervening plain reload has already cleared the live rows' ticks.
            await ReloadFromDbAsync(keepTicks: true, alsoTick: ticked);

            // The summary replaces the loaded-count text that the reload leaves.
            StatusText = DescribeFinishedQueue(queue);
        }

        /// <summary>
        /// Dropped requests are taken out of the total, and while stopping, only the current name
        /// is shown.
        /// </summary>
        private static string DescribeRunningQueue(ManualRunQueueSnapshot q)
        {
            if (q.IsStopping)
            {
                return q.CurrentName is null
                    ? "Stopping..."
                    : $"Stopping after the current backup finishes: {q.CurrentName}...";
            }

            var total = q.Total - q.Dropped;
            if (q.CurrentName is null)
                return $"Run now: {q.Done} of {total} done...";

            // With Total 5, Dropped 1 and Done 2, this reads "Running 3 of 4: name...". Math.Min
            // keeps the position from exceeding the total, so Done 4 still shows 4 of 4.
            var current = Math.Min(q.Done + 1, total);
            return $"Running {current} of {total}: {q.CurrentName}..."
                   + (q.WaitingForSlot ? " waiting for a free job slot" : "");
        }

        /// <summary>
        /// Failures with a NotStartedReason are counted in Failed, so realFailures is what is left
        /// to look up in History. With Failed 5 and four not started, three names are listed, then
        /// " and 1 more", and the one real failure adds " See History for the others.".
        /// </summary>
        private static string DescribeFinishedQueue(ManualRunQueueSnapshot q)
        {
            // Say why each one that did not start did not.
            var notStarted = q.Failures.Where(f => f.NotStartedReason is not null).ToList();
            var shown = notStarted.Take(NotStartedNamesShown).Select(f => $"{f.Name} ({f.NotStartedReason})");
            var extra = notStarted.Count > NotStartedNamesShown ? $" and {notStarted.Count - NotStartedNamesShown} more" : "";

            var didNotStart = notStarted.Count == 0
                ? ""
                : " Did not start: " + string.Join(", ", shown) + extra + ".";

            var realFailures = q.Failed - notStarted.Count;
            var failed = q.Failed == 0 ? "" : $", {q.Failed} failed";
            var history = realFailures == 0 ? "" : (notStarted.Count > 0 ? " See History for the others." : " See History for details.");

            // A stopped batch is reported against the full Total, including requests that never
            // began.
            if (q.WasStopped)
                return q.Done == 0
                    ? $"Stopped. 0 of {q.Total} ran."
                    : $"Stopped. {q.Done} of {q.Total} ran: {q.Succeeded} succeeded{failed}.{didNotStart}{history}";

            // With no failures, the History pointer is still added, so a clean run ends with " See
            // History for details.".
            if (q.Failed == 0) history = " See History for details.";
            return $"Run now finished: {q.Succeeded} succeeded{failed}.{didNotStart}{history}";
        }

        /// <summary>
        /// Walks the inner-exception chain and keeps up to four distinct non-empty messages from
        /// outer to inner, so a wrapper that repeats its inner message is shown once. An outer
        /// error wrapping a different inner error gives "outer  →  inner".
        /// </summary>
        private static string DescribeException(Exception ex)
        {
            var parts = new List<string>();
            for (Exception? current = ex; current is not null && parts.Count < 4; current = current.InnerException)
            {
                var message = current.Message?.Trim();
                if (!string.IsNullOrEmpty(message) && !parts.Contains(message)) parts.Add(message);
            }
            return string.Join("  →  ", parts);
        }
    }
}
