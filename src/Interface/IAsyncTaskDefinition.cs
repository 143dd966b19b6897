/*
 * Job contract: each run resolves a fresh instance and stores the Result of the returned
 * TaskResult.
 */
namespace Norvodor.TaskManagerLibrary.Interface;

public interface IAsyncTaskDefinition
{
    Task<TaskResult> ExecuteAsync(object? executionContext, CancellationToken cancellationToken);
}
