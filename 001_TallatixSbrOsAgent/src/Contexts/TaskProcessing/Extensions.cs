namespace Tallatix.Sbr.OsAgent.Contexts.TaskProcessing;

internal static class Extensions
{
    internal static void AddTaskProcessingContext(this IServiceCollection services)
    {
        // One context per scope; TaskExecutor initialises it through the concrete type.
        services.AddScoped<TaskProcessingContext>();
        services.AddScoped<ITaskProcessingContext>(s => s.GetRequiredService<TaskProcessingContext>());
    }
}
