namespace Syrinix.TallyConnector.Agent.Pairing;

/// <summary>Keeps the <see cref="DeviceCredentials"/> that pairing issued.</summary>
public interface ICredentialStore
{
    /// <summary>The credentials file, whether or not it exists yet.</summary>
    string FilePath { get; }

    /// <summary>The stored credentials; null when no credentials file exists.</summary>
    Task<DeviceCredentials?> LoadAsync(CancellationToken cancellationToken);

    /// <summary>Writes the credentials to <see cref="FilePath"/>, replacing any there.</summary>
    Task SaveAsync(DeviceCredentials credentials, CancellationToken cancellationToken);
}
