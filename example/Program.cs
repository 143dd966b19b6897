/*
 * Example host: starts the engine in the Generic Host, counts the words of each command-line
 * argument in its own job, schedules one recurring job, waits for those runs and the autostart
 * run, prints every record and stops the host.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Norvodor.TaskManagerLibrary.Interface;
using Norvodor.TaskManagerLibrary.Startup;

namespace Norvodor.TaskManagerLibrary.Example;

public static class Program
{
    public static async Task Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder();
        builder.Services.AddTaskManagerLibrary(_ => { });
        builder.Services.AddAutoStartTask<WordCountJob>();

        using var host = builder.Build();
        await host.StartAsync();

        var manager = host.Services.GetRequiredService<ITaskManager>();

        foreach (var argument in args)
        {
            manager.AddTask<WordCountJob>(argument);
        }

        manager.AddRecurrentTask<WordCountJob>(TimeSpan.FromHours(1), "the recurring run");

        // The argument jobs, the autostart run and the recurring run that the maintenance thread
        // queues on its first pass, about 20 seconds after start.
        var expected = args.Length + 2;
        var deadline = DateTime.UtcNow.AddMinutes(1);

        while (manager.GetAllTasks().Count(e => e.State == TaskStateEnum.Completed) < expected && DateTime.UtcNow < deadline)
        {
            await Task.Delay(200);
        }

        foreach (var record in manager.GetAllTasks())
        {
            Console.WriteLine($"{record.Id} {record.State} Result={record.Result} Error={record.LastError?.Message}");
        }

        await host.StopAsync();
    }
}
