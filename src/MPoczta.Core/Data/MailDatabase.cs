/*
 * Maps accounts, folders and message headers to three SQLite tables and back. The constructor
 * creates any missing table. Every public method then goes through Execute or Query, except the
 * batch of inserts, which runs in one transaction. Each of these opens a connection with Open,
 * binds arguments by position with Command and disposes it all before returning. Deleting an
 * account or a folder removes the rows below it through ON DELETE CASCADE. Dates are stored as
 * Unix milliseconds, and enums and flags as integers.
 */
using Microsoft.Data.Sqlite;
using MPoczta.Core;

namespace MPoczta.Data;

/// <summary>
/// The local store: accounts, folders and message headers in one SQLite file. Every call opens its
/// own connection, so calls from overlapping syncs never share one.
/// </summary>
public sealed class MailDatabase
{
    /// <summary>
    /// ReadMessage reads these columns by position 0 to 7, so their order must match it, and every
    /// query using them must alias messages as m.
    /// </summary>
    private const string MessageColumns = "m.id, m.folder_id, m.uid, m.subject, m.sender, m.date, m.is_read, m.is_flagged";
    private readonly string _connectionString;

    public MailDatabase(string path)
    {
        // ForeignKeys = true makes each connection enforce the REFERENCES clauses; the ON DELETE
        // CASCADE on folders and messages depends on it.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = path, ForeignKeys = true }.ToString();
        // IF NOT EXISTS lets this run on every start against an existing file. SetFolders' ON
        // CONFLICT and AddMessages' INSERT OR IGNORE act on the UNIQUE pairs.
        Execute("""
            CREATE TABLE IF NOT EXISTS accounts (id INTEGER PRIMARY KEY, name TEXT NOT NULL, address TEXT NOT NULL,
                username TEXT NOT NULL, imap_host TEXT NOT NULL, imap_port INTEGER NOT NULL, imap_security INTEGER NOT NULL,
                smtp_host TEXT NOT NULL, smtp_port INTEGER NOT NULL, smtp_security INTEGER NOT NULL,
                password_protected TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS folders (id INTEGER PRIMARY KEY,
                account_id INTEGER NOT NULL REFERENCES accounts (id) ON DELETE CASCADE,
                server_name TEXT NOT NULL, display_name TEXT NOT NULL, kind INTEGER NOT NULL,
                UNIQUE (account_id, server_name));
            CREATE TABLE IF NOT EXISTS messages (id INTEGER PRIMARY KEY,
                folder_id INTEGER NOT NULL REFERENCES folders (id) ON DELETE CASCADE,
                uid INTEGER NOT NULL, subject TEXT NOT NULL, sender TEXT NOT NULL, date INTEGER NOT NULL,
                is_read INTEGER NOT NULL, is_flagged INTEGER NOT NULL, UNIQUE (folder_id, uid));
            CREATE INDEX IF NOT EXISTS messages_by_date ON messages (folder_id, date);
            """);
    }

    public List<Account> GetAccounts() => Query(
        "SELECT id, name, address, username, imap_host, imap_port, imap_security, smtp_host, smtp_port, smtp_security, " +
        "password_protected FROM accounts ORDER BY id",
        r => new Account
        {
            Id = r.GetInt64(0), Name = r.GetString(1), Address = r.GetString(2), Username = r.GetString(3),
            ImapHost = r.GetString(4), ImapPort = r.GetInt32(5), ImapSecurity = (ConnectionSecurity)r.GetInt32(6),
            SmtpHost = r.GetString(7), SmtpPort = r.GetInt32(8), SmtpSecurity = (ConnectionSecurity)r.GetInt32(9),
            PasswordProtected = r.GetString(10),
        });

    /// <summary>
    /// RETURNING id yields one row, and its value, taken by [0], becomes the account's Id.
    /// Arguments bind to $0 through $9 in the order given, the enums as int.
    /// </summary>
    public void AddAccount(Account a) => a.Id = Query(
        "INSERT INTO accounts (name, address, username, imap_host, imap_port, imap_security, smtp_host, smtp_port, " +
        "smtp_security, password_protected) VALUES ($0, $1, $2, $3, $4, $5, $6, $7, $8, $9) RETURNING id",
        r => r.GetInt64(0), a.Name, a.Address, a.Username, a.ImapHost, a.ImapPort, (int)a.ImapSecurity,
        a.SmtpHost, a.SmtpPort, (int)a.SmtpSecurity, a.PasswordProtected)[0];

    /// <summary>The account's folders, the inbox first, each with the unread count of its stored messages.</summary>
    public List<Folder> GetFolders(long accountId) => Query(
        "SELECT f.id, f.account_id, f.server_name, f.display_name, f.kind, " +
        "(SELECT COUNT(*) FROM messages m WHERE m.folder_id = f.id AND NOT m.is_read) " +
        "FROM folders f WHERE f.account_id = $0 ORDER BY f.kind DESC, f.display_name",
        r => new Folder
        {
            Id = r.GetInt64(0), AccountId = r.GetInt64(1), ServerName = r.GetString(2), DisplayName = r.GetString(3),
            Kind = (FolderKind)r.GetInt32(4), UnreadCount = r.GetInt32(5),
        }, accountId);

    /// <summary>
    /// Takes over the server's folder list: a known folder keeps its Id and messages, a new one is
    /// added, and one the server no longer has is removed with its messages.
    /// </summary>
    public void SetFolders(long accountId, IReadOnlyList<Folder> serverFolders)
    {
        // Upsert keyed on (account_id, server_name): an existing row keeps its id, and so its
        // messages, and only its display name and kind are overwritten.
        foreach (var f in serverFolders)
            Execute("INSERT INTO folders (account_id, server_name, display_name, kind) VALUES ($0, $1, $2, $3) " +
                    "ON CONFLICT (account_id, server_name) DO UPDATE SET display_name = excluded.display_name, kind = excluded.kind",
                    accountId, f.ServerName, f.DisplayName, (int)f.Kind);
        // Reads the rows back and deletes those whose name is not in the server list, compared
        // exactly with case; cascade then removes their messages. An empty list removes every
        // folder of the account.
        foreach (var gone in GetFolders(accountId).Where(f => serverFolders.All(s => s.ServerName != f.ServerName)))
            Execute("DELETE FROM folders WHERE id = $0", gone.Id);
    }

    /// <summary>Newest first, at most max.</summary>
    public List<MessageHeader> GetMessages(long folderId, int max) => Query(
        $"SELECT {MessageColumns} FROM messages m WHERE m.folder_id = $0 ORDER BY m.date DESC, m.id DESC LIMIT $1",
        ReadMessage, folderId, max);

    /// <summary>
    /// Messages in any folder of the account whose subject or sender holds the text, ignoring case
    /// (Polish letters too, which SQLite's LIKE does not fold), newest first, at most max.
    /// </summary>
    public List<MessageHeader> Search(long accountId, string text, int max) => Query(
        $"SELECT {MessageColumns} FROM messages m JOIN folders f ON f.id = m.folder_id WHERE f.account_id = $0 " +
        "AND (contains_text(m.subject, $1) OR contains_text(m.sender, $1)) ORDER BY m.date DESC, m.id DESC LIMIT $2",
        ReadMessage, accountId, text, max);

    /// <summary>One row per (folder, UID): a message that an overlapping sync stored first is skipped.</summary>
    public void AddMessages(IEnumerable<MessageHeader> headers)
    {
        // One connection and one transaction for the whole batch: if an insert throws, Commit is
        // never reached and disposing the transaction rolls all of them back. A lazy sequence of
        // headers runs while the transaction is open.
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        // Date is saved as Unix milliseconds, so ReadMessage returns the same instant with a zero
        // offset and no sub-millisecond part.
        foreach (var h in headers)
            Command(connection,
                "INSERT OR IGNORE INTO messages (folder_id, uid, subject, sender, date, is_read, is_flagged) " +
                "VALUES ($0, $1, $2, $3, $4, $5, $6)",
                h.FolderId, h.Uid, h.Subject, h.From, h.Date.ToUnixTimeMilliseconds(), h.IsRead, h.IsFlagged).ExecuteNonQuery();
        transaction.Commit();
    }

    /// <summary>
    /// Matches the row by Id alone, so the header must have come from the store; Uid and FolderId
    /// play no part.
    /// </summary>
    public void UpdateFlags(MessageHeader h)
        => Execute("UPDATE messages SET is_read = $0, is_flagged = $1 WHERE id = $2", h.IsRead, h.IsFlagged, h.Id);

    public void DeleteMessage(long id) => Execute("DELETE FROM messages WHERE id = $0", id);

    private static MessageHeader ReadMessage(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0), FolderId = r.GetInt64(1), Uid = (uint)r.GetInt64(2), Subject = r.GetString(3),
        From = r.GetString(4), Date = DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(5)),
        IsRead = r.GetBoolean(6), IsFlagged = r.GetBoolean(7),
    };

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        // SQLite functions belong to one connection, so contains_text is registered on each one
        // opened. It compares with the current culture ignoring case, which folds "Ł" to "ł" as
        // LIKE does not. An empty text matches every value, since Contains of an empty string is
        // true.
        connection.CreateFunction("contains_text",
            (string value, string text) => value.Contains(text, StringComparison.CurrentCultureIgnoreCase));
        return connection;
    }

    private static SqliteCommand Command(SqliteConnection connection, string sql, params object?[] args)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        // Names the parameters $0, $1 and so on by position, matching the placeholders in every
        // SQL string of this class.
        for (int i = 0; i < args.Length; i++) command.Parameters.AddWithValue("$" + i, args[i]);
        return command;
    }

    private void Execute(string sql, params object?[] args)
    {
        using var connection = Open();
        using var command = Command(connection, sql, args);
        command.ExecuteNonQuery();
    }

    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params object?[] args)
    {
        using var connection = Open();
        using var command = Command(connection, sql, args);
        using var reader = command.ExecuteReader();
        // All rows are read into the list before the reader and connection are disposed, so
        // callers get materialized results.
        var rows = new List<T>();
        while (reader.Read()) rows.Add(read(reader));
        return rows;
    }
}
