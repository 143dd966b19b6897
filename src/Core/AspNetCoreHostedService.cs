/*
 * Ties the engine to the host lifetime: startup launches the worker threads and then queues the
 * autostart jobs, and shutdown cancels the threads and waits for them.
 */
namespace Norvodor.TaskManagerLibrary.Core;

using Microsoft.Extensions.Hosting;

public class AspNetCoreHostedService : IHostedService
{
    private readonly ThreadManager threadManager;
    private readonly TaskLauncher taskLauncher;

    public AspNetCoreHostedService(ThreadManager threadManager, TaskLauncher taskLauncher)
    {
        this.threadManager = threadManager;
        this.taskLauncher = taskLauncher;
    }

    public Task StartAsync(CancellationToken _)
    {
        // Threads start first so AddTask can wake an idle runner; with no threads yet, the queued
        // jobs would wait for a runner's one-minute timeout.
        threadManager.Start();
        
        taskLauncher.RegisterTasks();
        
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken _)
    {
        threadManager.Stop();

        return Task.CompletedTask;
    }
}
