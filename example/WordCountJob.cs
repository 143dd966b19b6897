/*
 * The example's job: counts the words of the string it gets as execution context. It also runs
 * once at host start, with no context, counting none.
 */
using Norvodor.TaskManagerLibrary.Interface;

namespace Norvodor.TaskManagerLibrary.Example;

public class WordCountJob : IAutostartAsyncTaskDefinition
{
    public Task<TaskResult> ExecuteAsync(object? executionContext, CancellationToken cancellationToken)
    {
        var text = executionContext as string ?? string.Empty;

        return Task.FromResult(new TaskResult { Result = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length });
    }
}
