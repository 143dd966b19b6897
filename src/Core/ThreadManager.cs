/*
 * Owns the worker threads and is the public entry point for queueing jobs. Start creates
 * ThreadCount runner threads plus one maintenance thread, all sharing one pool and one
 * cancellation token. AddTask puts a job in the pool and wakes one idle runner. The maintenance
 * thread queues recurring jobs when they are due and calls pool cleanup, and Stop cancels the
 * token and waits for the threads.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Norvodor.TaskManagerLibrary.Interface;

namespace Norvodor.TaskManagerLibrary.Core;

public class ThreadManager : ITaskManager
{
    private readonly TaskManagerOptions options;
    private readonly MainThreadContext threadContext;
    private readonly ConcurrentTaskPool concurrentTaskPool;
    private readonly List<ThreadWrapper> threads = [];
    private readonly CancellationTokenSource cancellationTokenSource = new();

    /// <summary>
    /// Shared by reference with the maintenance thread, so entries added after Start are still
    /// picked up. Both sides lock the list itself.
    /// </summary>
    private readonly List<RecurringTaskContext> recurringTasks = [];
    
    public ThreadManager(ILogger<ThreadManager> logger, TaskManagerOptions options, IServiceProvider serviceProvider, ConcurrentTaskPool concurrentTaskPool)
    {
        this.options = options;
        this.concurrentTaskPool = concurrentTaskPool;

        threadContext = new MainThreadContext
        {
            CancellationToken = cancellationTokenSource.Token,
            Logger = logger,
            ServiceProvider = serviceProvider
        };
    }

    public Guid AddTask<T>(object? executionContext = null) where T : IAsyncTaskDefinition
    {
        return AddTask(typeof(T), executionContext);
    }
    
    public Guid AddTask(Type taskDefinitionType, object? executionContext = null)
    {
        var newTask = new TaskWrapper(taskDefinitionType, executionContext);

        threadContext.Logger.LogTrace("Registered new Task (id={Id}) of type: {Name}", newTask.Id, taskDefinitionType.Name);
        
        concurrentTaskPool.AppendTask(newTask);
        
        // Any stops at the first thread that accepts the signal, so at most one idle runner wakes.
        // If every runner is busy, none wakes and the job waits for a later signal or a one-minute
        // timeout.
        threads.Any(e => e.SignalTaskAvailable());

        return newTask.Id;
    }
    
    /// <summary>
    /// The first run is queued on the maintenance thread's next pass, within about 20 seconds,
    /// because a new entry counts as never run.
    /// </summary>
    public void AddRecurrentTask<T>(TimeSpan frequency, object? executionContext = null) where T : IAsyncTaskDefinition
    {
        lock (recurringTasks)
        {
            recurringTasks.Add(new RecurringTaskContext
            {
                ExecutionContext = executionContext,
                Frequency = frequency,
                TaskDefinitionType = typeof(T)
            });
        }
        
        threadContext.Logger.LogTrace("Registered new recurrent Task of type: {Name} with frequency: {frequency}", typeof(T).Name, frequency);
    }

    public TaskProperties[] GetAllTasks()
    {
        return concurrentTaskPool.GetAllTasks();
    }
    
    public void Start()
    {
        // A second call does nothing once threads exist.
        if (threads.Any())
        {
            return;
        }
        
        // With ThreadCount 4 this creates Thread_1 to Thread_4; the maintenance thread is then
        // added, making five in all.
        for (var index = 1; index <= options.ThreadCount; index++)
        {
            var threadName = $"Thread_{index}";

            threads.Add(new ThreadWrapper(threadContext.CreateTaskRunnerThread(threadName, concurrentTaskPool), TaskRunnerThreadMain));
        }

        threads.Add(new ThreadWrapper(threadContext.CreateSystemThread("Pool thread", concurrentTaskPool, recurringTasks, threads), SystemMaintenanceThreadMain));
    }

    public void Stop()
    {
        // Cancelling wakes every thread's wait through the token's wait handle; a running job
        // receives the same token.
        cancellationTokenSource.Cancel();
        
        // After 20 seconds Stop returns, whether or not every thread has signalled. WaitAll takes at
        // most 64 handles, so they are waited on in groups against one deadline.
        var deadline = DateTime.UtcNow.AddSeconds(20);

        foreach (var threadStoppedSignals in threads.Select(e => e.ThreadStoppedSignal).Chunk(64))
        {
            var remaining = deadline - DateTime.UtcNow;

            WaitHandle.WaitAll(threadStoppedSignals, remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero);
        }
    }

    /// <summary>
    /// Runs on each runner thread. Each wake-up, from a signal or the one-minute timeout, takes at
    /// most one job, claims it and runs it in a fresh DI scope, so scoped services live only for
    /// that job.
    /// </summary>
    private static void TaskRunnerThreadMain(object? contextFromThreadStart)
    {
        var context = (contextFromThreadStart as TaskRunnerThreadContext)!;

        ThreadWrapper.ThreadMainLoop(context, TimeSpan.FromMinutes(1), () =>
        {
            var nextTask = context.TaskPool.GetNextTask();
            
            // Null means nothing is waiting; a failed claim means another runner already took the
            // job.
            if (nextTask == null || nextTask.MarkReserved() == false)
            {
                return;
            }

            context.Logger.LogTrace("Start execution of task id={Id} on thread name={ThreadName}", nextTask.Id, context.ThreadName);

            using var scope = context.ServiceProvider.CreateScope();

            if (nextTask.ExecuteWithExceptionHandling(scope.ServiceProvider, context.CancellationToken))
            {
                context.Logger.LogTrace("Task id={Id} executed successfully", nextTask.Id);
            }
            else
            {
                if (nextTask.LastError != null)
                {
                    context.Logger.LogError(
                        nextTask.LastError,
                        "Task id={Id} had an exception {Name}: {Message}",
                        nextTask.Id,
                        nextTask.LastError.GetType().Name,
                        nextTask.LastError.Message);
                }
                else
                {
                    context.Logger.LogTrace("Task id={Id} executed with unknown error", nextTask.Id);
                }
            }
        });
    }

    /// <summary>
    /// Runs on the maintenance thread, which has no wake signal and so runs a pass every 20 seconds
    /// until cancelled.
    /// </summary>
    private static void SystemMaintenanceThreadMain(object? contextFromThreadStart)
    {
        var context = (contextFromThreadStart as SystemThreadContext)!;
        
        // MinValue makes cleanup run on the first pass, and after that at most once every ten
        // minutes.
        var poolCleanupLastRun = DateTime.MinValue;

        ThreadWrapper.ThreadMainLoop(context, TimeSpan.FromSeconds(20), () =>
        {
            if (DateTime.UtcNow - poolCleanupLastRun > TimeSpan.FromMinutes(10))
            {
                context.TaskPool.Cleanup();

                poolCleanupLastRun = DateTime.UtcNow;
            }
            
            RecurringTaskContext[] recurringTasksCopy;

            lock (context.RecurringTasks)
            {
                recurringTasksCopy = context.RecurringTasks.ToArray();
            }

            foreach (var recurringTask in recurringTasksCopy)
            {
                if (recurringTask.IsReady())
                {
                    var task = recurringTask.CreateTask();

                    context.Logger.LogTrace("Registered new Task (id={Id}) of type: {Name}", task.Id, recurringTask.TaskDefinitionType.Name);

                    context.TaskPool.AppendTask(task);

                    // Wakes at most one idle runner, as AddTask does.
                    context.Threads.Any(e => e.SignalTaskAvailable());
                }
            }
        });
    }
}
