/*
 * Runs each job of the engine through a real Generic Host: AddTaskManagerLibrary, job types in DI,
 * StartAsync, then ITaskManager from the host's services, polling GetAllTasks with a deadline.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Norvodor.TaskManagerLibrary.Interface;
using Norvodor.TaskManagerLibrary.Startup;
using Xunit;

namespace Norvodor.TaskManagerLibrary.Tests;

public class WordCountJob : IAsyncTaskDefinition
{
    public Task<TaskResult> ExecuteAsync(object? executionContext, CancellationToken cancellationToken)
    {
        // The context must be a string, and the tests always pass one. The result is the count of
        // space-separated words, so "one two three" gives 3.
        var words = ((string)executionContext!).Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;

        return Task.FromResult(new TaskResult { Result = words });
    }
}

public class ThrowingJob : IAsyncTaskDefinition
{
    public Task<TaskResult> ExecuteAsync(object? executionContext, CancellationToken cancellationToken)
    {
        // Throws synchronously from ExecuteAsync, before any Task is returned.
        // FailingJobsCompleteWithErrorAndEngineGoesOn expects this exception type as the record's
        // LastError.
        throw new InvalidOperationException("job failed");
    }
}

/// <summary>
/// No test registers this type in the container, so resolving it fails. The test then expects the
/// record to end Completed with an error.
/// </summary>
public class UnregisteredJob : IAsyncTaskDefinition
{
    public Task<TaskResult> ExecuteAsync(object? executionContext, CancellationToken cancellationToken)
    {
        return Task.FromResult(new TaskResult());
    }
}

public class WaitForCancellationJob : IAsyncTaskDefinition
{
    public async Task<TaskResult> ExecuteAsync(object? executionContext, CancellationToken cancellationToken)
    {
        // Ends only when the token is cancelled, and Task.Delay then throws TaskCanceledException,
        // an OperationCanceledException. HostStopCancelsRunningJob expects that exception as
        // LastError.
        await Task.Delay(Timeout.Infinite, cancellationToken);

        return new TaskResult();
    }
}

public class AutoStartJob : IAutostartAsyncTaskDefinition
{
    public Task<TaskResult> ExecuteAsync(object? executionContext, CancellationToken cancellationToken)
    {
        return Task.FromResult(new TaskResult { Result = "started" });
    }
}

public class TaskManagerTests
{
    [Fact]
    public async Task AddTaskRunsJobWithItsContext()
    {
        await WithStartedHost(services => services.AddTransient<WordCountJob>(), (manager, _) =>
        {
            var id = manager.AddTask<WordCountJob>("one two three");

            var record = WaitForCompleted(manager, e => e.Id == id, TimeSpan.FromSeconds(10));

            Assert.Equal(3, record.Result);
            Assert.Null(record.LastError);
            Assert.NotNull(record.StartedDateTimeUtc);
            Assert.NotNull(record.CompletedDateTimeUtc);
        });
    }

    [Fact]
    public async Task JobsQueuedBackToBackEachWakeAnIdleRunner()
    {
        await WithStartedHost(services => services.AddTransient<WordCountJob>(), (manager, _) =>
        {
            // Three jobs are queued at once on three threads, and each must complete within 5
            // seconds.
            var ids = new[] { "a", "a b", "a b c" }.Select(manager.AddTask<WordCountJob>).ToArray();

            foreach (var id in ids)
            {
                WaitForCompleted(manager, e => e.Id == id, TimeSpan.FromSeconds(5));
            }
        }, threadCount: 3);
    }

    [Fact]
    public async Task FailingJobsCompleteWithErrorAndEngineGoesOn()
    {
        await WithStartedHost(services => services.AddTransient<WordCountJob>().AddTransient<ThrowingJob>(), (manager, _) =>
        {
            var thrown = manager.AddTask<ThrowingJob>();
            Assert.IsType<InvalidOperationException>(WaitForCompleted(manager, e => e.Id == thrown, TimeSpan.FromSeconds(10)).LastError);

            var unregistered = manager.AddTask<UnregisteredJob>();
            // Once a job that throws and a job that cannot be resolved have run, a later job must
            // still complete with its result.
            Assert.NotNull(WaitForCompleted(manager, e => e.Id == unregistered, TimeSpan.FromSeconds(10)).LastError);

            var next = manager.AddTask<WordCountJob>("still running");
            Assert.Equal(2, WaitForCompleted(manager, e => e.Id == next, TimeSpan.FromSeconds(10)).Result);
        });
    }

    [Fact]
    public async Task AutoStartJobRunsOnceAtHostStart()
    {
        await WithStartedHost(services => services.AddAutoStartTask<AutoStartJob>(), (manager, _) =>
        {
            // AutoStartJob is registered only through AddAutoStartTask and is never queued by the
            // test, so its record can only come from the start-up run.
            WaitForCompleted(manager, e => "started".Equals(e.Result), TimeSpan.FromSeconds(10));

            // A single record means the autostart job ran just once.
            Assert.Single(manager.GetAllTasks());
        });
    }

    [Fact]
    public async Task RecurrentTaskIsQueuedByMaintenanceThread()
    {
        await WithStartedHost(services => services.AddTransient<WordCountJob>(), (manager, _) =>
        {
            manager.AddRecurrentTask<WordCountJob>(TimeSpan.FromHours(1), "a b c d");

            // Any completed record matches, since the recurring entry is the only job. The
            // 40-second limit leaves room for the maintenance thread's first pass, about 20
            // seconds after start.
            var record = WaitForCompleted(manager, _ => true, TimeSpan.FromSeconds(40));

            Assert.Equal(4, record.Result);
        });
    }

    [Fact]
    public async Task HostStopCancelsRunningJob()
    {
        await WithStartedHost(services => services.AddTransient<WaitForCancellationJob>(), (manager, host) =>
        {
            var id = manager.AddTask<WaitForCancellationJob>();
            WaitFor(manager, e => e.Id == id && e.State == TaskStateEnum.Running, TimeSpan.FromSeconds(10));

            // Stopping must finish within 10 seconds while the job waits on its token. The record
            // is read afterwards, and WithStartedHost calls StopAsync a second time in its finally
            // block.
            Assert.True(host.StopAsync().Wait(TimeSpan.FromSeconds(10)));

            var record = manager.GetAllTasks().Single(e => e.Id == id);
            Assert.Equal(TaskStateEnum.Completed, record.State);
            Assert.IsAssignableFrom<OperationCanceledException>(record.LastError);
        }, threadCount: 64);
    }

    private static async Task WithStartedHost(Action<IServiceCollection> register, Action<ITaskManager, IHost> test,
        int threadCount = 0)
    {
        var builder = Host.CreateApplicationBuilder();
        // The default of 0 takes the processor-count fallback that RulesTests checks.
        builder.Services.AddTaskManagerLibrary(options => options.ThreadCount = threadCount);
        register(builder.Services);

        using var host = builder.Build();
        await host.StartAsync();

        try
        {
            // The test runs synchronously between StartAsync and StopAsync, and the finally block
            // stops the host even when an assertion throws.
            test(host.Services.GetRequiredService<ITaskManager>(), host);
        }
        finally
        {
            await host.StopAsync();
        }
    }

    private static TaskProperties WaitForCompleted(ITaskManager manager, Func<TaskProperties, bool> match, TimeSpan timeout)
    {
        return WaitFor(manager, e => e.State == TaskStateEnum.Completed && match(e), timeout);
    }

    private static TaskProperties WaitFor(ITaskManager manager, Func<TaskProperties, bool> match, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;

        while (DateTime.UtcNow < deadline)
        {
            // Returns the first match in GetAllTasks order, polling every 50 ms with a blocking
            // sleep.
            var record = manager.GetAllTasks().FirstOrDefault(match);

            if (record != null)
            {
                return record;
            }

            Thread.Sleep(50);
        }

        // Reached only when no record matched before the deadline, which makes the test fail.
        throw new TimeoutException("No matching task record before the deadline");
    }
}
