/*
 * Integration tests of ImapSyncService and MailDatabase against a local IMAP server, on port 10143
 * with STARTTLS and on 10993 with TLS. xUnit makes one instance per test, so each test gets its
 * own temporary directory holding the database and the mail folder, removed in Dispose. Each test
 * also gets its own account with a fresh user name, and every login uses Password. ServerAsync
 * opens a second client that plays another mail program, adding, flagging and expunging messages,
 * so the tests can check what the service stores against what the server holds.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;
using MPoczta.Core;
using MPoczta.Data;
using MPoczta.Sync;

namespace MPoczta.Tests;

/// <summary>Against the dovecot of tests/imap-server.sh, each test under a user name of its own.</summary>
public sealed class SyncTests : IDisposable
{
    private const string Password = "secret";
    private readonly string _dir = Directory.CreateTempSubdirectory("mpoczta-").FullName;
    private readonly MailDatabase _db;
    private readonly ImapSyncService _sync;
    private readonly Account _account = NewAccount(ConnectionSecurity.StartTls, 10143);

    public SyncTests()
    {
        _db = new MailDatabase(Path.Combine(_dir, "mpoczta.db"));
        // Every account gets the same password, whatever is stored in PasswordProtected.
        _sync = new ImapSyncService(_db, _ => Password, Path.Combine(_dir, "mail"));
    }

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task AddingAnAccountTestsTheLoginAndStoresEveryField()
    {
        await _sync.TestConnectionAsync(_account, Password);
        _db.AddAccount(_account);

        Assert.True(_account.Id > 0);
        // Strict equivalence compares every public property, Id included, so each column must
        // round-trip.
        Assert.Equivalent(_account, Assert.Single(_db.GetAccounts()), strict: true);
    }

    [Fact]
    public async Task AWrongPasswordThrows()
    {
        var account = NewAccount(ConnectionSecurity.Tls, 10993);
        // Port 10993 with Tls connects with TLS from the start; the failed login's
        // AuthenticationException comes out of TestConnectionAsync.
        await Assert.ThrowsAsync<AuthenticationException>(() => _sync.TestConnectionAsync(account, "zle-haslo"));
    }

    [Fact]
    public async Task FoldersAndMessagesFollowTheServer()
    {
        using var server = await ServerAsync();
        // The first message is added as Seen, so two of the three are unread, as checked below.
        await AppendAsync(server.Inbox, "Pierwsza", 1, MessageFlags.Seen);
        await AppendAsync(server.Inbox, "Druga", 2);
        await AppendAsync(server.Inbox, "Trzecia", 3);
        var archive = await server.GetFolder(server.PersonalNamespaces[0]).CreateAsync("Archiwum", true);
        _db.AddAccount(_account);

        await _sync.SyncFoldersAsync(_account);
        // Index 0 is the inbox because GetFolders sorts Inbox before Other.
        var inbox = _db.GetFolders(_account.Id)[0];
        Assert.Equal([("INBOX", FolderKind.Inbox), ("Archiwum", FolderKind.Other)],
            _db.GetFolders(_account.Id).Select(f => (f.ServerName, f.Kind)));
        // Two syncs of one folder side by side, as MainViewModel can start them, still store each message once.
        await Task.WhenAll(_sync.SyncFolderAsync(_account, inbox), _sync.SyncFolderAsync(_account, inbox));
        await _sync.SyncFolderAsync(_account, _db.GetFolders(_account.Id)[1]);
        var stored = _db.GetMessages(inbox.Id, 500);
        // Newest first: the days 3, 2 and 1 given to AppendAsync decide the order of the subjects.
        Assert.Equal(["Trzecia", "Druga", "Pierwsza"], stored.Select(h => h.Subject));
        Assert.Contains("jan@example.pl", stored[0].From);
        Assert.Equal(2, _db.GetFolders(_account.Id)[0].UnreadCount);

        // Through the second client: flag Druga (stored[1]), mark Trzecia (stored[0]) deleted and
        // expunge it, and delete the archive folder.
        await server.Inbox.OpenAsync(FolderAccess.ReadWrite);
        await server.Inbox.StoreAsync(new UniqueId(stored[1].Uid), new StoreFlagsRequest(StoreAction.Add, MessageFlags.Flagged));
        await server.Inbox.StoreAsync(new UniqueId(stored[0].Uid), new StoreFlagsRequest(StoreAction.Add, MessageFlags.Deleted));
        await server.Inbox.ExpungeAsync();
        await archive!.DeleteAsync();
        await _sync.SyncFolderAsync(_account, inbox);
        await _sync.SyncFoldersAsync(_account);

        // After the resyncs, Trzecia is gone from the store, Druga carries the flag, and only the
        // inbox is left, with the Id it had.
        Assert.Equal([("Druga", true), ("Pierwsza", false)], _db.GetMessages(inbox.Id, 500).Select(h => (h.Subject, h.IsFlagged)));
        Assert.Equal(inbox.Id, Assert.Single(_db.GetFolders(_account.Id)).Id);
    }

    [Fact]
    public async Task OpeningDownloadsTheMessageOnceWithoutMarkingItRead()
    {
        var (inbox, header) = await OneMessageAsync();

        string path = await _sync.EnsureDownloadedAsync(_account, inbox, header);

        // The file parses back to the appended message, and the server's flags stay empty, so
        // fetching did not set \Seen.
        Assert.Equal("Wiadomość", (await MimeMessage.LoadAsync(path)).Subject);
        Assert.Equal(MessageFlags.None, await ServerFlagsAsync());
        // This service throws as soon as it asks for a password, so the same path comes back only
        // if the file is reused without connecting.
        var offline = new ImapSyncService(_db, _ => throw new InvalidOperationException("no connection expected"), Path.Combine(_dir, "mail"));
        Assert.Equal(path, await offline.EnsureDownloadedAsync(_account, inbox, header));
    }

    [Fact]
    public async Task ReadAndFlagChangesReachTheServerAndTheStore()
    {
        var (inbox, header) = await OneMessageAsync();

        await _sync.SetReadAsync(_account, inbox, header, true);
        await _sync.SetFlaggedAsync(_account, inbox, header, true);
        // Both flags reached the server; ServerFlagsAsync strips \Recent before the comparison.
        Assert.Equal(MessageFlags.Seen | MessageFlags.Flagged, await ServerFlagsAsync());
        Assert.Equal((true, true), (header.IsRead, header.IsFlagged));
        // The unread count comes from stored rows, so it shows that the store was updated too.
        Assert.Equal(0, _db.GetFolders(_account.Id)[0].UnreadCount);

        await _sync.SetReadAsync(_account, inbox, header, false);
        await _sync.SetFlaggedAsync(_account, inbox, header, false);
        Assert.Equal(MessageFlags.None, await ServerFlagsAsync());
        var row = Assert.Single(_db.GetMessages(inbox.Id, 500));
        Assert.Equal((false, false), (row.IsRead, row.IsFlagged));
    }

    [Fact]
    public async Task DeletingRemovesTheMessageFromServerStoreAndDisk()
    {
        var (inbox, header) = await OneMessageAsync();
        string path = await _sync.EnsureDownloadedAsync(_account, inbox, header);

        await _sync.DeleteAsync(_account, inbox, header);

        using var server = await ServerAsync();
        await server.Inbox.OpenAsync(FolderAccess.ReadOnly);
        // The message is expunged on the server, its row is gone, and Forget has removed the
        // downloaded file.
        Assert.Equal(0, server.Inbox.Count);
        Assert.Empty(_db.GetMessages(inbox.Id, 500));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void SearchFindsSubjectsAndSendersInAllFoldersOfTheAccountOnly()
    {
        _db.AddAccount(_account);
        var other = NewAccount(ConnectionSecurity.StartTls, 10143);
        _db.AddAccount(other);
        _db.SetFolders(_account.Id, [new Folder { ServerName = "INBOX" }, new Folder { ServerName = "Archiwum" }]);
        _db.SetFolders(other.Id, [new Folder { ServerName = "INBOX" }]);
        var (first, second) = (_db.GetFolders(_account.Id)[0].Id, _db.GetFolders(_account.Id)[1].Id);
        _db.AddMessages([
            Header(first, 1, "faktura za maj", "Jan", 1), Header(first, 2, "Obiad", "Jan", 2),
            Header(second, 1, "Przypomnienie", "Księgowość <faktura@firma.pl>", 3),
            Header(second, 2, "ZALEGŁA FAKTURA", "Jan", 4),
            Header(_db.GetFolders(other.Id)[0].Id, 1, "Faktura obca", "Jan", 5),
        ]);

        // The search matches any case and the sender field, leaves out the other account's
        // "Faktura obca", and sorts by date: day 4, then 3, then 1.
        Assert.Equal(["ZALEGŁA FAKTURA", "Przypomnienie", "faktura za maj"], _db.Search(_account.Id, "Faktura", 200).Select(h => h.Subject));
        // This match needs case folding of "Ł", which contains_text does through the current
        // culture.
        Assert.Equal("ZALEGŁA FAKTURA", Assert.Single(_db.Search(_account.Id, "zaległa", 200)).Subject);
        // max becomes the LIMIT, so three matches yield one.
        Assert.Single(_db.Search(_account.Id, "faktura", 1));
    }

    private static Account NewAccount(ConnectionSecurity security, int port)
    {
        // A GUID in N format gives a user name of "u" followed by 32 hex digits, so no two
        // accounts share a user name.
        string user = "u" + Guid.NewGuid().ToString("N");
        return new Account
        {
            Name = "Test", Address = user + "@localhost", Username = user, ImapHost = "localhost", ImapPort = port,
            ImapSecurity = security, SmtpHost = "localhost", SmtpPort = 587, SmtpSecurity = ConnectionSecurity.Tls,
            PasswordProtected = "chronione",
        };
    }

    private static MessageHeader Header(long folderId, uint uid, string subject, string from, int day) => new()
    {
        FolderId = folderId, Uid = uid, Subject = subject, From = from, Date = new DateTimeOffset(2026, 5, day, 0, 0, 0, TimeSpan.Zero),
    };

    private async Task<ImapClient> ServerAsync()
    {
        var client = new ImapClient();
        await client.ConnectAsync("localhost", 10143, SecureSocketOptions.StartTls);
        await client.AuthenticateAsync(_account.Username, Password);
        return client;
    }

    private static Task<UniqueId?> AppendAsync(IMailFolder folder, string subject, int day, MessageFlags flags = MessageFlags.None)
    {
        var message = new MimeMessage([new MailboxAddress("Jan Nowak", "jan@example.pl")], [new MailboxAddress("", "ty@localhost")],
            subject, new TextPart("plain") { Text = "Treść" }) { Date = new DateTimeOffset(2026, 5, day, 12, 0, 0, TimeSpan.Zero) };
        // flags are set on the appended copy; the default leaves it unread.
        return folder.AppendAsync(new AppendRequest(message, flags));
    }

    /// <summary>Stores the account with one unread message in its synced inbox.</summary>
    private async Task<(Folder Inbox, MessageHeader Header)> OneMessageAsync()
    {
        // The appending client is disposed before the account is stored and synced.
        using (var server = await ServerAsync()) await AppendAsync(server.Inbox, "Wiadomość", 1);
        _db.AddAccount(_account);
        await _sync.SyncFoldersAsync(_account);
        var inbox = _db.GetFolders(_account.Id)[0];
        await _sync.SyncFolderAsync(_account, inbox);
        // Single also checks that exactly one header was stored.
        return (inbox, Assert.Single(_db.GetMessages(inbox.Id, 500)));
    }

    private async Task<MessageFlags> ServerFlagsAsync()
    {
        using var server = await ServerAsync();
        await server.Inbox.OpenAsync(FolderAccess.ReadOnly);
        // Flags of the first message in the inbox; a server may add \Recent by itself, so it is
        // masked out.
        return (await server.Inbox.FetchAsync(0, -1, MessageSummaryItems.Flags))[0].Flags!.Value & ~MessageFlags.Recent;
    }
}
