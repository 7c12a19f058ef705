/*
 * Defines how a protocol request frame is run and its JSON result returned asynchronously.
 */
using System.Text.Json;
using Syrinix.TallyConnector.Shared.Protocol;

namespace Syrinix.TallyConnector.Agent.Executors;

public interface ITallyExecutor
{
    Task<JsonElement> ExecuteAsync(
        RequestFrame request,
        CancellationToken cancellationToken);
}
