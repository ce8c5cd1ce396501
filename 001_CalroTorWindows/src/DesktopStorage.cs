using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CalroTor.Core.Services;

namespace CalroTor.Windows;

// Saves, loads and forgets a session (DPAPI-sealed for the current user)
// and writes and reads preferences as JSON.
internal sealed class DesktopStorage
{
    private readonly string directory;

    public DesktopStorage(string folder)
    {
        // CreateDirectory also succeeds when the folder already exists, and keeping its full path
        // means a later change of working directory cannot move the files.
        directory = Directory.CreateDirectory(folder).FullName;
    }

    public void SavePreferences(Preferences value) => WriteAtomically(
        Path.Combine(directory, "preferences.json"), JsonSerializer.SerializeToUtf8Bytes(value));

    // A missing or unreadable file gives the defaults, so a damaged file never blocks the start.
    public Preferences ReadPreferences()
    {
        try
        {
            return JsonSerializer.Deserialize<Preferences>(File.ReadAllBytes(Path.Combine(directory, "preferences.json")))
                ?? new Preferences();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            return new Preferences();
        }
    }

    public AccountSession? ReadSession(Uri origin)
    {
        var path = SessionPath(origin);
        // A signed-out marker hides a session file that could not be deleted, so the account stays
        // signed out.
        if (!File.Exists(path) || File.Exists(path + ".signed-out")) return null;
        byte[]? plain = null;
        try
        {
            plain = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            var value = JsonSerializer.Deserialize<AccountSession>(plain);
            // Only a session stored for this same gateway origin is returned.
            return value is not null && value.PanelUrl == origin ? value : null;
        }
        finally
        {
            // Runs even when decryption or deserialization throws, so the decrypted JSON is wiped
            // on every path.
            if (plain is not null) CryptographicOperations.ZeroMemory(plain);
        }
    }

    // Encrypted at rest for the current user; the plain JSON is wiped afterwards.
    public void SaveSession(AccountSession value)
    {
        _ = value.PanelUrl ?? throw new ArgumentException("A gateway origin is required.", nameof(value));
        var plain = JsonSerializer.SerializeToUtf8Bytes(value);
        try
        {
            WriteAtomically(SessionPath(value.PanelUrl), ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
            // Removed only after the new file is in place, so a failed write leaves an existing
            // marker in effect.
            File.Delete(SessionPath(value.PanelUrl) + ".signed-out");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }

    public void DeleteSession(Uri origin) => ForgetSession(origin);

    // When the session file cannot be deleted, a signed-out marker is written
    // instead so that ReadSession no longer restores the account; a later
    // SaveSession at the same origin removes the marker again.
    private void ForgetSession(Uri origin)
    {
        var path = SessionPath(origin);
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            WriteAtomically(path + ".signed-out", []);
            return;
        }
        // Reached only when the delete succeeded; File.Delete does not throw for a missing file,
        // so forgetting a session that was never saved also succeeds.
        File.Delete(path + ".signed-out");
    }

    private string SessionPath(Uri origin)
    {
        // Hashing the absolute URI gives each origin its own file with a 64-character hex name,
        // whatever characters the URI contains.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(origin.AbsoluteUri)));
        return Path.Combine(directory, "session-" + hash + ".dat");
    }

    // Writes to a temporary file and then moves it over the destination, so an
    // interrupted write leaves the previous file intact.
    internal static void WriteAtomically(string path, byte[] bytes)
    {
        var temporary = path + ".tmp";
        // Overwriting replaces an existing file; the finally removes a leftover temporary file
        // when writing or moving fails.
        try { File.WriteAllBytes(temporary, bytes); File.Move(temporary, path, true); }
        finally { File.Delete(temporary); }
    }
}
