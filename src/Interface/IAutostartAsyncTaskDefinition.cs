/*
 * Marks a job type that runs once when the host starts; AddAutoStartTask registers it under this
 * interface so TaskLauncher can enumerate it.
 */
namespace Norvodor.TaskManagerLibrary.Interface;

public interface IAutostartAsyncTaskDefinition : IAsyncTaskDefinition
{
}
