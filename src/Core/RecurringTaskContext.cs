/*
 * Describes a job type that is queued again and again at a fixed interval, and remembers when it
 * was last queued.
 */
using Norvodor.TaskManagerLibrary.Interface;

namespace Norvodor.TaskManagerLibrary.Core;

public class RecurringTaskContext
{
    public required Type TaskDefinitionType { get; init; }
    public required object? ExecutionContext { get; init; }
    public required TimeSpan Frequency { get; init; }

    public DateTime LastExecutionDateTimeUtc { get; set; }

    public TaskWrapper CreateTask()
    {
        LastExecutionDateTimeUtc = DateTime.UtcNow;
        
        return new TaskWrapper(TaskDefinitionType, ExecutionContext);
    }
    
    /// <summary>
    /// LastExecutionDateTimeUtc starts at DateTime.MinValue, so a new entry is ready at once. With
    /// a five-minute frequency, a job queued four minutes ago waits and one queued six minutes ago
    /// is due.
    /// </summary>
    public bool IsReady()
    {
        return (DateTime.UtcNow - LastExecutionDateTimeUtc) > Frequency;
    }
}
