namespace Syrinix.TallyConnector.Agent.Pairing;

/// <summary>
/// The id of this installation: made on first use and kept in a file beside the credentials, so it
/// stays the same across restarts and re-pairing.
/// </summary>
public sealed class InstallationIdentityStore
{
    private readonly string _path;

    public InstallationIdentityStore(ICredentialStore credentialStore)
    {
        _path = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(credentialStore.FilePath))!, "installation-id");
    }

    public async Task<string> GetOrCreateAsync(CancellationToken cancellationToken)
    {
        if (File.Exists(_path))
        {
            var existing = (await File.ReadAllTextAsync(_path, cancellationToken).ConfigureAwait(false)).Trim();
            if (existing.Length > 0) return existing;
        }
        var created = Guid.NewGuid().ToString();
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        await File.WriteAllTextAsync(_path, created, cancellationToken).ConfigureAwait(false);
        return created;
    }
}
