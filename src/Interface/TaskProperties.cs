/*
 * Public, read-only view of one queued job. Its id and creation time are fixed at construction,
 * while its state, timing, error and result are set only by derived classes as the job runs.
 */
using System;

namespace Norvodor.TaskManagerLibrary.Interface;

public abstract class TaskProperties
{
    public Guid Id { get; } = Guid.NewGuid();
    public int Priority { get; init; }
    public DateTime CreatedDateTimeUtc { get; } = DateTime.UtcNow;
    public DateTime? StartedDateTimeUtc { get; protected set; }
    public DateTime? CompletedDateTimeUtc { get; protected set; }
    public TaskStateEnum State { get; protected set; } = TaskStateEnum.Waiting;
    public Exception? LastError { get; protected set; }
    public object? Result { get; protected set; }
}
