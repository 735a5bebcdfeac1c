/*
 * Persists the signed-in session as JSON in one file under the app directory. On Windows the bytes
 * are encrypted with DPAPI for the current user; on other systems they are written as plain UTF-8.
 * Save writes the file, Load reads it back, and Clear deletes it. Load returns null when the file
 * is missing, unreadable or has no access token. Load and Save must take the same platform branch
 * to read each other's output.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Lormenex.Services;

/// <summary>
/// La session retournée par l'API.
/// Stockage local chiffré pour l'utilisateur courant (DPAPI sous Windows).
/// </summary>
public sealed class Session
{
    public string Access { get; set; } = "";
    public string Refresh { get; set; } = "";
    public string Email { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Avatar { get; set; }
}

public sealed class AuthService
{
    private static string FilePath => Path.Combine(Paths.AppDir, "session.dat");

    public Session? Load()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return null;
            }

            var protectedBytes = File.ReadAllBytes(FilePath);
            // Unprotect with CurrentUser scope only succeeds for the Windows account that
            // protected the data; otherwise the CryptographicException is caught below and read as
            // no session.
            var bytes = OperatingSystem.IsWindows()
                ? ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser)
                : protectedBytes;

            var session = JsonSerializer.Deserialize<Session>(Encoding.UTF8.GetString(bytes));
            // A session with an empty access token is treated as signed out. This also covers
            // Deserialize returning null for a JSON null literal.
            return string.IsNullOrEmpty(session?.Access) ? null : session;
        }
        catch (Exception ex) when (ex is IOException or CryptographicException or JsonException)
        {
            return null;
        }
    }

    public void Save(Session session)
    {
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(session));
        var protectedBytes = OperatingSystem.IsWindows()
            ? ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser)
            : bytes;

        // Overwrites any earlier session, and unlike Load, write failures are not caught here.
        File.WriteAllBytes(FilePath, protectedBytes);
    }

    public void Clear()
    {
        // An IOException, such as a locked file, is swallowed and leaves the old file in place.
        try
        {
            if (File.Exists(FilePath))
            {
                File.Delete(FilePath);
            }
        }
        catch (IOException)
        {
        }
    }
}
