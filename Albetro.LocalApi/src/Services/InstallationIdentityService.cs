namespace Albetro.LocalApi.Services;

/// <summary>The lasting identity of this server installation.</summary>
public interface IInstallationIdentityService
{
    Task<Guid> GetOrCreateAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Keeps the installation id in "installation.id" in the credential directory (the same folder as
/// the stored credentials). The file is written once; later calls read it.
/// </summary>
public sealed class InstallationIdentityService(IConfiguration configuration) : IInstallationIdentityService
{
    private const string FileName = "installation.id";

    private readonly string _directory = configuration["Cloud:CredentialDirectory"]
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Albetro", "Secrets");
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Guid? _cached;

    public async Task<Guid> GetOrCreateAsync(CancellationToken cancellationToken)
    {
        if (_cached is { } known) return known;
        await _gate.WaitAsync(cancellationToken);
        try
        {
            if (_cached is { } loaded) return loaded;
            var path = Path.Combine(_directory, FileName);
            if (await TryReadAsync(path, cancellationToken) is { } stored) return (_cached = stored).Value;

            Directory.CreateDirectory(_directory);
            var created = Guid.NewGuid();
            var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
            try
            {
                await File.WriteAllTextAsync(temporary, created.ToString("D"), cancellationToken);
                // A file at the path here is unreadable, so it is replaced.
                File.Move(temporary, path, overwrite: true);
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
            return (_cached = created).Value;
        }
        finally
        {
            _gate.Release();
        }
    }

    private static async Task<Guid?> TryReadAsync(string path, CancellationToken cancellationToken)
    {
        if (!File.Exists(path)) return null;
        return Guid.TryParse((await File.ReadAllTextAsync(path, cancellationToken)).Trim(), out var id) && id != Guid.Empty
            ? id
            : null;
    }
}
