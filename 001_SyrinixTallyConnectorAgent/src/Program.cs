using Syrinix.TallyConnector.Agent.Configuration;
using Syrinix.TallyConnector.Agent.Executors;
using Syrinix.TallyConnector.Agent.Pairing;
using Syrinix.TallyConnector.Agent.Worker;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace Syrinix.TallyConnector.Agent;

/// <summary>
/// Starts the agent: the generic host running <see cref="HubConnectionWorker"/> with the settings of
/// the "Agent" section of appsettings.json, which environment variables such as
/// <c>Agent__UseStubExecutor=true</c> override.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.Services.AddOptions<AgentOptions>()
            .Bind(builder.Configuration.GetSection(AgentOptions.SectionName))
            .ValidateDataAnnotations()
            .ValidateOnStart();
        builder.Services.AddSingleton<ICredentialStore, FileCredentialStore>();
        builder.Services.AddSingleton<InstallationIdentityStore>();
        builder.Services.AddSingleton<ITallyExecutor>(services =>
            services.GetRequiredService<IOptions<AgentOptions>>().Value.UseStubExecutor
                ? new StubTallyExecutor()
                : ActivatorUtilities.CreateInstance<TallyConnectorExecutor>(services));
        builder.Services.AddHostedService<HubConnectionWorker>();
        using var host = builder.Build();

        try
        {
            await host.RunAsync().ConfigureAwait(false);
            return 0;
        }
        catch (OptionsValidationException ex)
        {
            Console.Error.WriteLine($"The agent's settings are not valid: {ex.Message}");
            return 1;
        }
    }
}
