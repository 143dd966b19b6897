/*
 * Registers the engine in dependency injection and lets applications mark job types to run at host
 * startup. AddTaskManagerLibrary settles the thread count and registers the hosted service, pool,
 * launcher and manager as singletons. AddAutoStartTask registers a job type under the autostart
 * interface and also under its own type.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.DependencyInjection;
using Norvodor.TaskManagerLibrary.Core;
using Norvodor.TaskManagerLibrary.Interface;

namespace Norvodor.TaskManagerLibrary.Startup;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddTaskManagerLibrary(this IServiceCollection services,
        Action<TaskManagerOptions> optionsHandler)
    {
        var options = new TaskManagerOptions();
        optionsHandler(options);

        // A count of zero or less falls back to the processor count, then anything below two
        // becomes two; so 0 on a one-core machine becomes 1 and then 2.
        if (options.ThreadCount <= 0)
        {
            options.ThreadCount = Environment.ProcessorCount;
        }

        if (options.ThreadCount <= 1)
        {
            options.ThreadCount = 2;
        }

        // Register core dependencies
        return services
            .AddHostedService<AspNetCoreHostedService>()
            .AddSingleton(options)
            .AddSingleton<TaskLauncher>()
            .AddSingleton<ConcurrentTaskPool>()
            .AddSingleton<ThreadManager>()
            .AddSingleton<ITaskManager>(sp => sp.GetRequiredService<ThreadManager>());
    }

    public static IServiceCollection
        AddAutoStartTask<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors)] TService>(
            this IServiceCollection services)
        where TService : class, IAutostartAsyncTaskDefinition
    {
        // The interface registration lets TaskLauncher enumerate the type; the concrete one lets a
        // runner resolve it by type when the job executes.
        services.AddTransient<IAutostartAsyncTaskDefinition, TService>();
        services.AddTransient<TService>();

        return services;
    }
}
