using System.Security.Cryptography;

namespace Albetro.LocalApi.Services;

/// <summary>
/// Windows DPAPI in machine scope: what one account on this machine protects, the service and the
/// other accounts of the same machine can read, and no other machine can.
/// </summary>
internal static class MachineDpapi
{
    public static byte[] Protect(byte[] plain, byte[]? entropy = null) =>
        ProtectedData.Protect(plain, entropy, DataProtectionScope.LocalMachine);

    public static byte[] Unprotect(byte[] protectedBytes, byte[]? entropy = null) =>
        ProtectedData.Unprotect(protectedBytes, entropy, DataProtectionScope.LocalMachine);
}
