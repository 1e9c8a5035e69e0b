/*
 * Keeps the signed-in session and an optional pending order id in memory. They are persisted as
 * JSON encrypted with Windows DPAPI for the current user under local app data. The file is read
 * once when the store is created, and each Set or SetPending rewrites it, or deletes it when the
 * session is cleared. File, crypto and JSON errors are swallowed, so an unreadable file just means
 * no session, and a failed save leaves only the in-memory state changed.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace PaiJuDaShi.Windows;

/// Encrypts the account token for this Windows user.
internal sealed class AccountStore
{
    private sealed record Saved(AccountSession Session, int? Pending);

    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PaiJuDaShi", "account.dat");
    private Saved? _saved = Load();

    public AccountSession? Current => _saved?.Session;
    public int? Pending => _saved?.Pending;

    public void Set(AccountSession? session)
    {
        // The pending order survives only when the same user is set again. For example, user 5
        // with pending 42 set again as user 5 keeps 42, while user 6 or null drops it.
        _saved = session is null ? null : new Saved(session, Current?.UserId == session.UserId ? Pending : null);
        Save();
    }

    public void SetPending(int? order)
    {
        // A pending order is never stored without a session.
        if (_saved is null) return;
        _saved = _saved with { Pending = order };
        Save();
    }

    private void Save()
    {
        try
        {
            if (_saved is null) { File.Delete(FilePath); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var encrypted = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(_saved), null, DataProtectionScope.CurrentUser);
            // Writing to a temporary file and then moving it over the old one means an interrupted
            // write leaves the previous file in place.
            File.WriteAllBytes(FilePath + ".tmp", encrypted);
            File.Move(FilePath + ".tmp", FilePath, true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException) { }
    }

    private static Saved? Load()
    {
        try
        {
            return !File.Exists(FilePath) ? null
                : JsonSerializer.Deserialize<Saved>(ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or CryptographicException or JsonException) { return null; }
    }
}

internal sealed record Membership(bool Active, string Plan, DateTimeOffset? Expires)
{
    public string Summary => Active ? "会员 · " + Plan + " · 到期 " + Expires?.LocalDateTime.ToString("yyyy-MM-dd HH:mm") : "未开通会员";
}

internal sealed record MembershipPlan(int Id, string Name, int Days, string Price)
{
    public override string ToString() => $"{Name} · {Days} 天 · ¥{Price}";
}

internal sealed record WeChatOrder(int Id, string? CodeUrl);
