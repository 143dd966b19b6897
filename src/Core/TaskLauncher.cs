/*
 * Queues one run of each registered autostart job when the host starts.
 */
using Norvodor.TaskManagerLibrary.Interface;

namespace Norvodor.TaskManagerLibrary.Core;

public class TaskLauncher
{
    private readonly IEnumerable<IAsyncTaskDefinition> taskDefinitions;
    private readonly ThreadManager threadManager;

    public TaskLauncher(IEnumerable<IAutostartAsyncTaskDefinition> taskDefinitions, ThreadManager threadManager)
    {
        this.taskDefinitions = taskDefinitions;
        this.threadManager = threadManager;
    }

    public void RegisterTasks()
    {
        foreach (var taskDefinition in taskDefinitions)
        {
            // Only the concrete type is passed on, with no execution context; a runner later
            // resolves a fresh instance of that type from its own scope.
            threadManager.AddTask(taskDefinition.GetType(), null);
        }
    }
}
