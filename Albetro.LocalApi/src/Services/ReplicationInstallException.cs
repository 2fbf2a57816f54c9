namespace Albetro.LocalApi.Services;

/// <summary>
/// Ошибка установки реплики: сеть, отсутствие снимка источника и т. п.
/// </summary>
public sealed class ReplicationInstallException : Exception
{
    /// <summary>
    /// Carries only a message, with no inner exception.
    /// </summary>
    public ReplicationInstallException(string message) : base(message) { }
}
