using System.Collections.Concurrent;

namespace SmartScheduler.Core.Execution;

/// <summary>
/// 手动任务执行队列的状态快照：进度、运行状态、当前任务和失败记录
/// </summary>
public sealed record ManualRunQueueSnapshot(int BatchId, bool IsRunning, bool IsStopping, bool WasStopped,
    int Total, int Done, int Succeeded, int Failed, int Dropped, int Waiting,
    int? CurrentJobId, string? CurrentName, bool WaitingForSlot,
    IReadOnlyList<ManualRunFailure> Failures);
