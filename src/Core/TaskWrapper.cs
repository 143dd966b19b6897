/*
 * Wraps one queued job with its definition type and execution context, and records its lifecycle
 * on the inherited properties. A runner first calls MarkReserved to claim the job. It then calls
 * ExecuteWithExceptionHandling, which resolves the definition from a scoped provider, runs it and
 * stores the result or the error.
 */
using Microsoft.Extensions.DependencyInjection;
using Norvodor.TaskManagerLibrary.Interface;

namespace Norvodor.TaskManagerLibrary.Core;

public class TaskWrapper : TaskProperties
{
    private readonly Type taskDefinitionType;
    private readonly object? executionContext;
    private readonly object threadLock = new();

    public TaskWrapper(Type taskDefinitionType, object? executionContext)
    {
        this.taskDefinitionType = taskDefinitionType;
        this.executionContext = executionContext;
    }

    /// <summary>
    /// The lock makes the Waiting check and the switch to Running one step, so if two runners hold
    /// the same job only one of them gets true.
    /// </summary>
    public bool MarkReserved()
    {
        lock (threadLock)
        {
            if (State != TaskStateEnum.Waiting)
            {
                return false;
            }
            
            State = TaskStateEnum.Running;
            StartedDateTimeUtc = DateTime.UtcNow;
            
            return true;
        }
    }
    
    public bool ExecuteWithExceptionHandling(IServiceProvider serviceProvider, CancellationToken cancellationToken)
    {
        try
        {
            var taskDefinition = serviceProvider.GetRequiredService(taskDefinitionType);

            object? result = null;
            
            if (taskDefinition is IAsyncTaskDefinition asyncTaskDefinition)
            {
                // Blocks the runner thread until the job finishes, then keeps TaskResult.Result as
                // the stored value.
                result = asyncTaskDefinition.ExecuteAsync(executionContext, cancellationToken).GetAwaiter().GetResult().Result;
            }
            else
            {
                throw new InvalidOperationException(
                    $"Task service must be of type {typeof(IAsyncTaskDefinition)}");
            }

            SetCompleted(result);

            return true;
        }
        catch (Exception e)
        {
            // Any failure ends in Completed with the error kept, and the caller gets false. This
            // covers a missing service, a wrong type, and an exception thrown by the job,
            // including cancellation.
            CompletedWithError(e);

            return false;
        }
    }

    private void SetCompleted(object? result)
    {
        State = TaskStateEnum.Completed;
        CompletedDateTimeUtc = DateTime.UtcNow;
        LastError = null;
        Result = result;
    }

    /// <summary>
    /// State is Completed on failure too, so callers tell failure apart by LastError; Result keeps
    /// its earlier value.
    /// </summary>
    private void CompletedWithError(Exception exception)
    {
        State = TaskStateEnum.Completed;
        CompletedDateTimeUtc = DateTime.UtcNow;
        LastError = exception;
    }
}
