// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData) off Windows, where that
// package only throws PlatformNotSupportedException. The work is handed on to ASP.NET Core data
// protection, with a key ring kept for the current user.
using Microsoft.AspNetCore.DataProtection;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

public static class ProtectedData
{
    private static readonly IDataProtectionProvider Provider = DataProtectionProvider.Create(new DirectoryInfo(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ProtectedData", "keys")));

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope) =>
        ProtectorFor(optionalEntropy, scope).Protect(userData);

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope) =>
        ProtectorFor(optionalEntropy, scope).Unprotect(encryptedData);

    private static IDataProtector ProtectorFor(byte[]? optionalEntropy, DataProtectionScope scope) =>
        Provider.CreateProtector("ProtectedData", scope.ToString(), Convert.ToBase64String(optionalEntropy ?? []));
}
