/*
 * Plain data types passed between the SQLite store, the IMAP sync and the app: account settings,
 * folders and message headers, plus the interface for protecting a stored password. MailDatabase
 * saves both enums as integers, so the order of their members is part of the stored data.
 */
namespace MPoczta.Core;

public enum ConnectionSecurity { StartTls, Tls }

public interface IPasswordProtector
{
    string Protect(string plain);
    string Unprotect(string protectedText);
}

public sealed class Account
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public string Username { get; set; } = "";
    public string ImapHost { get; set; } = "";
    public int ImapPort { get; set; }
    public ConnectionSecurity ImapSecurity { get; set; }
    public string SmtpHost { get; set; } = "";
    public int SmtpPort { get; set; }
    public ConnectionSecurity SmtpSecurity { get; set; }
    public string PasswordProtected { get; set; } = "";
}

/// <summary>
/// GetFolders sorts by kind descending, so Inbox, with value 1, comes before Other, with value 0.
/// </summary>
public enum FolderKind { Other, Inbox }

public sealed class Folder
{
    public long Id { get; set; }
    public long AccountId { get; set; }
    /// <summary>The folder's full name on the IMAP server.</summary>
    public string ServerName { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public FolderKind Kind { get; set; }
    public int UnreadCount { get; set; }
}

public sealed class MessageHeader
{
    public long Id { get; set; }
    public long FolderId { get; set; }
    /// <summary>
    /// The message's IMAP UID; the store keeps at most one row per folder and UID.
    /// </summary>
    public uint Uid { get; set; }
    public string Subject { get; set; } = "";
    public string From { get; set; } = "";
    public DateTimeOffset Date { get; set; }
    public bool IsRead { get; set; }
    public bool IsFlagged { get; set; }
}
