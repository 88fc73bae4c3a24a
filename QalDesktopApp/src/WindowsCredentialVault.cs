using Meziantou.Framework.Win32;

namespace QalDesktop.App;

/// <summary>
/// Keeps named secrets as generic credentials in the Windows Credential Manager; the name is the
/// credential's target.
/// </summary>
internal static class WindowsCredentialVault
{
    /// <summary>
    /// Returns null when no credential has that name.
    /// </summary>
    public static string? Read(string name) => CredentialManager.ReadCredential(name)?.Password;

    public static void Save(string name, string value) =>
        CredentialManager.WriteCredential(name, Environment.UserName, value, CredentialPersistence.LocalMachine);

    /// <summary>
    /// Deleting a name that is not stored does nothing.
    /// </summary>
    public static void Delete(string name)
    {
        if (CredentialManager.ReadCredential(name) is not null) CredentialManager.DeleteCredential(name);
    }
}
