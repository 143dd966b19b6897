/*
 * Holds the per-thread settings handed to each worker thread when it starts. The base class
 * carries a stop signal; the runner variant adds a wake-up signal and the pool, and the
 * maintenance variant adds the recurring list and the thread list. MainThreadContext builds both
 * kinds and copies its logger, provider and cancellation token into each, so one cancel stops
 * every thread.
 */
using Microsoft.Extensions.Logging;

namespace Norvodor.TaskManagerLibrary.Core;

public abstract class ThreadContext
{
    public required ILogger Logger { get; init; }
    public required IServiceProvider ServiceProvider { get; init; }
    public required CancellationToken CancellationToken { get; init; }
    public string ThreadName { get; init; } = string.Empty;
    /// <summary>
    /// Set by the thread's main loop while its callback runs, and read by other threads to decide
    /// whether to wake it.
    /// </summary>
    public bool IsProcessingTask { get; set; }

    /// <summary>
    /// Starts unsignalled and is set once the thread's loop exits; Stop waits on it.
    /// </summary>
    public ManualResetEvent ThreadStoppedSignal { get; private set; } = new(initialState: false);
}

public class TaskRunnerThreadContext : ThreadContext
{
    public required ConcurrentTaskPool TaskPool { get; init; }
    public ManualResetEvent ProcessMessageSignal { get; private set; } = new(initialState: false);
}

public class SystemThreadContext : ThreadContext
{
    public required List<RecurringTaskContext> RecurringTasks { get; init; }
    public required ConcurrentTaskPool TaskPool { get; init; }
    public required List<ThreadWrapper> Threads { get; init; }
}

public class MainThreadContext : ThreadContext
{
    public ThreadContext CreateTaskRunnerThread(string name, ConcurrentTaskPool taskPool)
    {
        return new TaskRunnerThreadContext
        {
            CancellationToken = CancellationToken,
            Logger = Logger,
            ServiceProvider = ServiceProvider,
            TaskPool = taskPool,
            ThreadName = name
        };
    }

    public ThreadContext CreateSystemThread(string name, ConcurrentTaskPool taskPool,
        List<RecurringTaskContext> recurringTasks, List<ThreadWrapper> threads)
    {
        return new SystemThreadContext
        {
            CancellationToken = CancellationToken,
            Logger = Logger,
            RecurringTasks = recurringTasks,
            ServiceProvider = ServiceProvider,
            TaskPool = taskPool,
            ThreadName = name,
            Threads = threads
        };
    }
}
