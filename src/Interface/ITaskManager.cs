/*
 * The public surface applications inject to queue single jobs, schedule recurring ones and read
 * every job's status.
 */
namespace Norvodor.TaskManagerLibrary.Interface;

public interface ITaskManager
{
    TaskProperties[] GetAllTasks();
    Guid AddTask<T>(object? executionContext = null) where T : IAsyncTaskDefinition;

    void AddRecurrentTask<T>(TimeSpan frequency, object? executionContext = null) where T : IAsyncTaskDefinition;
}
