/*
 * Holds the engine's settings; ThreadCount sets how many task runner threads are started.
 */
namespace Norvodor.TaskManagerLibrary;

public class TaskManagerOptions
{
    public const string Name = "TaskManagerOptions";
    public int ThreadCount { get; set; }
}
