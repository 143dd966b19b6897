/*
 * Carries the value a job returns; runners store its Result on the task record.
 */
namespace Norvodor.TaskManagerLibrary.Interface;

public class TaskResult
{
    public object? Result { get; set; }
}
