// STAND-IN, NOT SECURITY: off Windows there is no DPAPI, so this build compiles this file in place of
// the System.Security.Cryptography.ProtectedData package. It protects nothing: Protect and Unprotect
// return a copy of the bytes they are given. It exists only so that SecureStore and the pairing job
// build and run on Linux; a Windows build uses the real package.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine,
}

public static class ProtectedData
{
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
        => (byte[])userData.Clone();

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        => (byte[])encryptedData.Clone();
}
