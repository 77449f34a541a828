/*
 * Stores the registered client tokens as a map that TokenList serializes together with the machine
 * identity. The bytes are encrypted with DPAPI in CurrentUser scope plus fixed entropy and written
 * to clients.bin in the log directory. Load returns an empty map for a missing file or data that
 * cannot be decrypted or decoded, but null for an I/O or access failure, so callers can tell an
 * unreadable file apart from no registrations. Save writes a temp file, narrows its access rules,
 * then moves it over the target.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Remocon.Core;
using Remocon.Net;

namespace Remocon.Storage;

/// 登録した iPhone のトークン（機密。平文で置かない）。
/// DPAPI の user スコープ（マシン＋ユーザーに結ばれる）で包む。
///
/// Windows でしか効かない。
internal static class TokenStore
{
    private static string FilePath => Path.Combine(Log.Directory, "clients.bin");

    /// 無い／壊れているなら空。読めないなら null
    public static Dictionary<string, string>? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new();
            // Unprotect throws CryptographicException when the data is damaged or was protected
            // for another user, and that lands in the empty-map branch below.
            var decoded = TokenList.Parse(
                ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser),
                HostIdentity.Machine);
            // OtherHost is only logged here; what Clients holds in that case is decided by
            // TokenList.Parse.
            if (decoded.OtherHost)
                Log.Write("登録した iPhone の一覧は、別のパソコン（か別のユーザー）の物なので、登録 0 台として扱います");
            if (decoded.Rewrite)
            {
                Log.Write("登録した iPhone の一覧を、今の形で書き直します");
                // The result of Save is ignored, so the decoded clients are returned even if the
                // rewrite fails.
                Save(decoded.Clients);
            }
            return decoded.Clients;
        }
        catch (Exception e) when (e is System.Security.Cryptography.CryptographicException
                                     or JsonException or InvalidOperationException or FormatException)
        {
            Log.Write("登録した iPhone の一覧が壊れていたので、空として扱います: " + e.Message);
            return new();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // 読めないのを空と決めない
            Log.Write("登録した iPhone を読めませんでした: " + e.Message);
            // null, not empty, so callers do not take an unreadable file to mean zero
            // registrations.
            return null;
        }
    }

    /// 書けなかったら false
    public static bool Save(Dictionary<string, string> clients)
    {
        try
        {
            Directory.CreateDirectory(Log.Directory);
            var protectedBytes = ProtectedData.Protect(
                TokenList.Serialize(clients, HostIdentity.Machine), Entropy, DataProtectionScope.CurrentUser);
            var temp = FilePath + ".tmp";
            File.WriteAllBytes(temp, protectedBytes);
            // The access rules are set before the move, so the file at the final name already has
            // the narrowed rules.
            Restrict(temp);
            File.Move(temp, FilePath, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or System.Security.Cryptography.CryptographicException
                                     or UnauthorizedAccessException)
        {
            Log.Write("登録した iPhone を書けませんでした: " + e.Message);
            return false;
        }
    }

    private static void Restrict(string path)
    {
        // 現在ユーザーと SYSTEM だけ（権限を渡さない・DPAPI とは独立に）
        using var user = System.Security.Principal.WindowsIdentity.GetCurrent();
        var security = new FileSecurity();
        // Turns off inheritance and drops inherited rules, leaving only the two rules added below.
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new FileSystemAccessRule(user.User!, FileSystemRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new FileSystemAccessRule(
            new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
            FileSystemRights.FullControl, AccessControlType.Allow));
        new FileInfo(path).SetAccessControl(security);
    }

    /// <summary>
    /// Passed to both Protect and Unprotect; changing it makes existing files fail to decrypt, and
    /// they then load as empty.
    /// </summary>
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("com.tortelio.Remocon.pairing");
}
