/*
 * Keeps job records in two thread-safe collections, one for jobs not yet handed out and one for
 * jobs already taken by a runner, and reports both for status queries.
 */
using System.Collections.Concurrent;
using Norvodor.TaskManagerLibrary.Interface;

namespace Norvodor.TaskManagerLibrary.Core;

public class ConcurrentTaskPool
{
    private readonly BlockingCollection<TaskWrapper> pendingTasks = [];
    private readonly BlockingCollection<TaskWrapper> completedTasks = [];

    public void AppendTask(TaskWrapper task)
    {
        pendingTasks.Add(task);
    }

    public TaskProperties[] GetAllTasks()
    {
        return pendingTasks.Concat(completedTasks).ToArray();
    }
    
    /// <summary>
    /// Returns null when no pending job is Waiting. Otherwise it removes the oldest pending job and
    /// moves it to the completed collection before it runs, so its record stays visible while
    /// Running.
    /// </summary>
    public TaskWrapper? GetNextTask()
    {
        if (!HasPendingTask())
        {
            return null;
        }

        if (pendingTasks.TryTake(out var nextTask))
        {
            completedTasks.Add(nextTask);
        }

        return nextTask;
    }

    private bool HasPendingTask()
    {
        return pendingTasks.Any(e => e.State == TaskStateEnum.Waiting);
    }

    public void Cleanup()
    {
        // The cutoff is one hour before now, taken from completedExpiration.
        var expiration = DateTime.UtcNow.Subtract(completedExpiration);

        while (completedTasks.FirstOrDefault()?.CompletedDateTimeUtc < expiration)
        {
            completedTasks.TryTake(out _);
        }
    }

    private static readonly TimeSpan completedExpiration = TimeSpan.FromHours(1);
}
