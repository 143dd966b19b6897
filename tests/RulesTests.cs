/*
 * Checks the rules the engine's jobs rest on: the settled thread count, the single claim of a job,
 * when a recurring entry is due and which completed records the pool cleanup drops.
 */
using Microsoft.Extensions.DependencyInjection;
using Norvodor.TaskManagerLibrary.Core;
using Norvodor.TaskManagerLibrary.Startup;
using Xunit;

namespace Norvodor.TaskManagerLibrary.Tests;

public class RulesTests
{
    [Fact]
    public void ThreadCountFallsBackToProcessorCountAndAtLeastTwo()
    {
        // A requested count of 0 is expected to fall back to the processor count, raised to at
        // least 2, so a one-core machine still settles on 2 threads.
        Assert.Equal(Math.Max(Environment.ProcessorCount, 2), SettledThreadCount(0));
        // A nonzero request below the floor of 2 is expected to be raised to 2, while a request of
        // 5 is expected to pass through unchanged.
        Assert.Equal(2, SettledThreadCount(1));
        Assert.Equal(5, SettledThreadCount(5));
    }

    [Fact]
    public void MarkReservedClaimsJobOnlyOnce()
    {
        var task = new TaskWrapper(typeof(WordCountJob), null);

        Assert.True(task.MarkReserved());
        // The second claim is expected to fail because the first one already holds the job.
        Assert.False(task.MarkReserved());
    }

    [Fact]
    public void RecurringEntryIsReadyUntilQueued()
    {
        var recurring = new RecurringTaskContext
        {
            ExecutionContext = null,
            Frequency = TimeSpan.FromHours(1),
            TaskDefinitionType = typeof(WordCountJob)
        };

        Assert.True(recurring.IsReady());

        // Queuing a run is expected to make the entry not ready again, here for the one-hour
        // frequency.
        recurring.CreateTask();

        Assert.False(recurring.IsReady());
    }

    [Fact]
    public void CleanupDropsRecordsCompletedOverAnHourAgo()
    {
        var pool = new ConcurrentTaskPool();
        var old = new CompletedTask(DateTime.UtcNow.AddHours(-2));
        var recent = new CompletedTask(DateTime.UtcNow);
        pool.AppendTask(old);
        pool.AppendTask(recent);
        // Both records are taken from the queue before Cleanup runs. The test then expects only
        // the record completed two hours ago to be dropped.
        pool.GetNextTask();
        pool.GetNextTask();

        pool.Cleanup();

        Assert.Equal([recent], pool.GetAllTasks());
    }

    private class CompletedTask : TaskWrapper
    {
        /// <summary>
        /// Sets CompletedDateTimeUtc directly, so a record can be back-dated without running a job.
        /// </summary>
        public CompletedTask(DateTime completedDateTimeUtc) : base(typeof(WordCountJob), null)
        {
            CompletedDateTimeUtc = completedDateTimeUtc;
        }
    }

    private static int SettledThreadCount(int requested)
    {
        // A bare container with only AddTaskManagerLibrary is built, so the test reads the thread
        // count the library settled on rather than the raw request.
        return new ServiceCollection()
            .AddTaskManagerLibrary(options => options.ThreadCount = requested)
            .BuildServiceProvider()
            .GetRequiredService<TaskManagerOptions>()
            .ThreadCount;
    }
}
