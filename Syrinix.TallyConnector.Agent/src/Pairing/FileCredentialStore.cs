/*
 * Reads and writes the paired device's credentials as one JSON file whose path is fixed once in
 * the constructor, so every load and save touch the same file. Both directions use the frame JSON
 * settings, so the file holds the same member names as the hub's pairing answer.
 */
using System.Text.Json;
using Syrinix.TallyConnector.Agent.Configuration;
using Syrinix.TallyConnector.Shared.Serialization;
using Microsoft.Extensions.Options;

namespace Syrinix.TallyConnector.Agent.Pairing;

/// <summary>
/// Keeps the credentials as JSON at <see cref="AgentOptions.CredentialFilePath"/>, or under the
/// user's local application data when that is unset.
/// </summary>
public sealed class FileCredentialStore : ICredentialStore
{
    public FileCredentialStore(IOptions<AgentOptions> options)
    {
        var configured = options.Value.CredentialFilePath;
        // A blank or whitespace-only setting counts as unset, so "  " selects the default path
        // under local application data; the Create option makes that base folder when it does not
        // exist yet.
        FilePath = string.IsNullOrWhiteSpace(configured)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Syrinix", "TallyConnector", "credentials.json")
            : configured;
    }

    public string FilePath { get; }

    public async Task<DeviceCredentials?> LoadAsync(CancellationToken cancellationToken)
    {
        // A missing file gives null rather than an error; unreadable JSON in an existing file
        // surfaces as a JsonException to the caller.
        if (!File.Exists(FilePath)) return null;
        await using var stream = File.OpenRead(FilePath);
        return await JsonSerializer.DeserializeAsync<DeviceCredentials>(stream, FrameJsonOptions.Default, cancellationToken).ConfigureAwait(false);
    }

    public async Task SaveAsync(DeviceCredentials credentials, CancellationToken cancellationToken)
    {
        // GetFullPath resolves a relative setting such as "creds.json" against the current
        // directory, so GetDirectoryName yields a real folder instead of an empty string.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
        // File.Create truncates an existing file, so the new JSON fully replaces the old contents
        // instead of overwriting only a prefix.
        await using var stream = File.Create(FilePath);
        await JsonSerializer.SerializeAsync(stream, credentials, FrameJsonOptions.Default, cancellationToken).ConfigureAwait(false);
    }
}
