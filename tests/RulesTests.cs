/*
 * Checks the rules the engine's jobs rest on: the settled thread count, the single claim of a job
 * and when a recurring entry is due.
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
        Assert.Equal(Math.Max(Environment.ProcessorCount, 2), SettledThreadCount(0));
        Assert.Equal(2, SettledThreadCount(1));
        Assert.Equal(5, SettledThreadCount(5));
    }

    [Fact]
    public void MaskReservedClaimsJobOnlyOnce()
    {
        var task = new TaskWrapper(typeof(WordCountJob), null);

        Assert.True(task.MaskReserved());
        Assert.False(task.MaskReserved());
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

        recurring.CreateTask();

        Assert.False(recurring.IsReady());
    }

    private static int SettledThreadCount(int requested)
    {
        return new ServiceCollection()
            .AddTaskManagerLibrary(options => options.ThreadCount = requested)
            .BuildServiceProvider()
            .GetRequiredService<TaskManagerOptions>()
            .ThreadCount;
    }
}
