/*
 * Waiting until a runner claims the job, Running while it executes, Completed after success or
 * failure.
 */
namespace Norvodor.TaskManagerLibrary.Interface;

public enum TaskStateEnum
{
    Waiting,
    Running,
    Completed
}
