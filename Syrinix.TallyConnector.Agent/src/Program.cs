using System.Net.Http.Json;
using Syrinix.TallyConnector.Agent.Configuration;
using Syrinix.TallyConnector.Agent.Executors;
using Syrinix.TallyConnector.Agent.Pairing;
using Syrinix.TallyConnector.Agent.Worker;
using Syrinix.TallyConnector.Shared.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace Syrinix.TallyConnector.Agent;

/// <summary>
/// Starts the agent: the generic host running <see cref="HubConnectionWorker"/> with the settings of
/// the "Agent" section of appsettings.json, which environment variables such as
/// <c>Agent__UseStubExecutor=true</c> override. <c>pair &lt;code&gt; --hub-url &lt;url&gt;</c> pairs
/// the device instead, and starts no host.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        using var host = CreateBuilder(args).Build();
        if (args.Length > 0 && args[0] == "pair")
        {
            return await PairAsync(args, host.Services, CancellationToken.None).ConfigureAwait(false);
        }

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

    /// <summary>
    /// The host with the agent's settings and services; command-line arguments such as
    /// <c>--Agent:UseStubExecutor=true</c> override the other settings.
    /// </summary>
    internal static HostApplicationBuilder CreateBuilder(string[] args)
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
        return builder;
    }

    /// <summary>
    /// <c>pair &lt;code&gt; --hub-url &lt;url&gt;</c>: posts the code, the installation id and this
    /// machine's name to the hub's <c>/pair</c> and saves the credentials it answers. Returns 0 when
    /// paired, 1 when the hub refused or could not be reached, 2 when the code or hub URL is missing.
    /// </summary>
    private static async Task<int> PairAsync(string[] args, IServiceProvider services, CancellationToken cancellationToken)
    {
        var code = args.Length > 1 && !args[1].StartsWith("--", StringComparison.Ordinal) ? args[1] : null;
        var urlIndex = Array.IndexOf(args, "--hub-url");
        var hubUrl = urlIndex > 0 && urlIndex + 1 < args.Length ? args[urlIndex + 1] : null;
        if (code is null || hubUrl is null)
        {
            Console.WriteLine("Usage: Agent pair <code> --hub-url <url>");
            return 2;
        }

        var credentialStore = services.GetRequiredService<ICredentialStore>();
        var request = new
        {
            code,
            installationId = await services.GetRequiredService<InstallationIdentityStore>().GetOrCreateAsync(cancellationToken).ConfigureAwait(false),
            deviceName = Environment.MachineName,
        };
        try
        {
            using var http = new HttpClient();
            using var response = await http.PostAsJsonAsync(hubUrl.TrimEnd('/') + "/pair", request, FrameJsonOptions.Default, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                var reason = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                Console.WriteLine($"The hub refused pairing ({(int)response.StatusCode}): {reason}");
                return 1;
            }
            var credentials = (await response.Content.ReadFromJsonAsync<DeviceCredentials>(FrameJsonOptions.Default, cancellationToken).ConfigureAwait(false))!;
            await credentialStore.SaveAsync(credentials, cancellationToken).ConfigureAwait(false);
            Console.WriteLine($"Paired as device {credentials.DeviceId} of tenant {credentials.TenantId}; credentials saved to {credentialStore.FilePath}");
            return 0;
        }
        catch (HttpRequestException ex)
        {
            Console.WriteLine($"Could not reach the hub at {hubUrl}: {ex.Message}");
            return 1;
        }
    }
}
