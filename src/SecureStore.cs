using System.Security.Cryptography;
using System.Text;

namespace ObbeTra.Service;

/// <summary>Protects secrets at rest with DPAPI (machine scope: the service and its admins can read them).</summary>
public static class SecureStore
{
    public static string Protect(string plain)
        => Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.LocalMachine));

    /// <summary>The secret, or null when it can't be unprotected.</summary>
    public static string? Unprotect(string? protectedBase64)
    {
        if (string.IsNullOrEmpty(protectedBase64)) return null;
        try
        {
            return Encoding.UTF8.GetString(
                ProtectedData.Unprotect(Convert.FromBase64String(protectedBase64), null, DataProtectionScope.LocalMachine));
        }
        catch { return null; }
    }
}
