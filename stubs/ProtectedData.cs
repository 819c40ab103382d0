// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which throws
// PlatformNotSupportedException off Windows. EvraVio.Setup.Core compiles this file in place of the
// package only when it is built off Windows. It really encrypts: AES with a fresh IV, keyed from this
// machine's /etc/machine-id and the optional entropy. Only the member that the code calls is here.
using System.Text;

namespace System.Security.Cryptography;

internal enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1
}

internal static class ProtectedData
{
    private const string MachineIdPath = "/etc/machine-id";

    /// <summary>
    /// Returns the IV followed by the AES-CBC ciphertext of userData.
    /// </summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var machineId = Encoding.UTF8.GetBytes(File.ReadAllText(MachineIdPath).Trim());
        using var aes = Aes.Create();
        aes.Key = SHA256.HashData([.. machineId, .. optionalEntropy ?? []]);
        aes.GenerateIV();
        return [.. aes.IV, .. aes.EncryptCbc(userData, aes.IV)];
    }
}
