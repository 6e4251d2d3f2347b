/*
 * Mirrors an IMAP account, through MailKit, into MailDatabase and a directory of downloaded .eml
 * files. Each operation connects and logs in with ConnectAsync, taking the password from
 * passwordOf except in TestConnectionAsync. Folder work goes through WithFolderAsync, which opens
 * the folder by ServerName, runs one action and disconnects. Read, flag and delete changes go to
 * the server first and reach the store only once the server call has returned, so a failed call
 * leaves the store as it was.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MPoczta.Core;
using MPoczta.Data;

namespace MPoczta.Sync;

/// <summary>
/// Keeps the local store in step with the IMAP server. Every call opens a connection of its own,
/// so calls that run side by side never share one.
/// </summary>
public sealed class ImapSyncService(MailDatabase db, Func<Account, string> passwordOf, string mailDir)
{
    public async Task TestConnectionAsync(Account account, string password)
    {
        using var client = await ConnectAsync(account, password);
        await client.DisconnectAsync(true);
    }

    public async Task SyncFoldersAsync(Account account)
    {
        using var client = await ConnectAsync(account, passwordOf(account));
        var folders = await client.GetFoldersAsync(client.PersonalNamespaces[0]);
        // Folders that cannot be selected or do not exist get no row, so SetFolders removes them.
        // The folder that is client.Inbox is stored as Inbox with the display name "Odebrane", and
        // any other under its full name.
        db.SetFolders(account.Id, folders
            .Where(f => !f.Attributes.HasFlag(FolderAttributes.NoSelect) && !f.Attributes.HasFlag(FolderAttributes.NonExistent))
            .Select(f => f == client.Inbox
                ? new Folder { ServerName = f.FullName, DisplayName = "Odebrane", Kind = FolderKind.Inbox }
                : new Folder { ServerName = f.FullName, DisplayName = f.FullName, Kind = FolderKind.Other })
            .ToList());
        await client.DisconnectAsync(true);
    }

    /// <summary>
    /// Adds the headers of new messages, takes over read and flag changes of known ones, and
    /// removes those gone from the server.
    /// </summary>
    public Task SyncFolderAsync(Account account, Folder folder) => WithFolderAsync(account, folder, FolderAccess.ReadOnly, async mailFolder =>
    {
        // Stored headers keyed by UID; UNIQUE (folder_id, uid) keeps the keys distinct. Each UID
        // the server still has is taken out below, so what is left afterwards is gone from the
        // server.
        var known = db.GetMessages(folder.Id, int.MaxValue).ToDictionary(h => h.Uid);
        var fresh = new List<UniqueId>();
        // The first fetch covers all messages, from 0 to the last, and asks only for UID and
        // flags; envelopes are fetched later, just for new UIDs.
        foreach (var summary in await mailFolder.FetchAsync(0, -1, MessageSummaryItems.UniqueId | MessageSummaryItems.Flags))
        {
            if (!known.Remove(summary.UniqueId.Id, out var header)) { fresh.Add(summary.UniqueId); continue; }
            var (read, flagged) = FlagsOf(summary);
            if (header.IsRead == read && header.IsFlagged == flagged) continue;
            (header.IsRead, header.IsFlagged) = (read, flagged);
            db.UpdateFlags(header);
        }
        foreach (var gone in known.Values) Forget(folder, gone);
        if (fresh.Count == 0) return;
        var summaries = await mailFolder.FetchAsync(fresh,
            MessageSummaryItems.UniqueId | MessageSummaryItems.Flags | MessageSummaryItems.Envelope | MessageSummaryItems.InternalDate);
        // The envelope date is used first, then the server's internal date, then
        // DateTimeOffset.MinValue. Envelope and Flags are non-null because both were requested.
        db.AddMessages(summaries.Select(s =>
        {
            var (read, flagged) = FlagsOf(s);
            return new MessageHeader
            {
                FolderId = folder.Id, Uid = s.UniqueId.Id, Subject = s.Envelope!.Subject ?? "", From = s.Envelope.From.ToString(),
                Date = s.Envelope.Date ?? s.InternalDate ?? DateTimeOffset.MinValue, IsRead = read, IsFlagged = flagged,
            };
        }));
    });

    /// <summary>
    /// Downloads the raw message once, without setting \Seen, and returns the path of its file.
    /// </summary>
    public async Task<string> EnsureDownloadedAsync(Account account, Folder folder, MessageHeader header)
    {
        string path = PathOf(folder, header);
        // An existing file is returned without connecting; the rename below ensures the file only
        // appears whole.
        if (File.Exists(path)) return path;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await WithFolderAsync(account, folder, FolderAccess.ReadOnly, async mailFolder =>
        {
            // Written under another name first, so an open running side by side never reads half a file.
            string partial = path + "." + Path.GetRandomFileName();
            using (var source = await mailFolder.GetStreamAsync(new UniqueId(header.Uid)))
            using (var target = File.Create(partial))
                await source.CopyToAsync(target);
            // Overwrite is allowed because a download running side by side may have moved its own
            // copy into place first.
            File.Move(partial, path, true);
        });
        return path;
    }

    public async Task SetReadAsync(Account account, Folder folder, MessageHeader header, bool read)
    {
        // The server is changed first; if StoreFlagAsync throws, neither the header object nor its
        // row changes.
        await StoreFlagAsync(account, folder, header, MessageFlags.Seen, read);
        header.IsRead = read;
        db.UpdateFlags(header);
    }

    public async Task SetFlaggedAsync(Account account, Folder folder, MessageHeader header, bool flagged)
    {
        await StoreFlagAsync(account, folder, header, MessageFlags.Flagged, flagged);
        header.IsFlagged = flagged;
        db.UpdateFlags(header);
    }

    public async Task DeleteAsync(Account account, Folder folder, MessageHeader header)
    {
        await WithFolderAsync(account, folder, FolderAccess.ReadWrite, async mailFolder =>
        {
            var uid = new UniqueId(header.Uid);
            // Silent asks the server not to send the new flags back, and only this message's UID
            // is passed to the expunge.
            await mailFolder.StoreAsync(uid, new StoreFlagsRequest(StoreAction.Add, MessageFlags.Deleted) { Silent = true });
            await mailFolder.ExpungeAsync([uid]);
        });
        // The row and the file are dropped only after the server has removed the message.
        Forget(folder, header);
    }

    private Task StoreFlagAsync(Account account, Folder folder, MessageHeader header, MessageFlags flag, bool value)
        => WithFolderAsync(account, folder, FolderAccess.ReadWrite, mailFolder => mailFolder.StoreAsync(new UniqueId(header.Uid),
            new StoreFlagsRequest(value ? StoreAction.Add : StoreAction.Remove, flag) { Silent = true }));

    /// <summary>
    /// Flags is non-null because every fetch in this class asks for MessageSummaryItems.Flags.
    /// </summary>
    private static (bool Read, bool Flagged) FlagsOf(IMessageSummary s)
        => (s.Flags!.Value.HasFlag(MessageFlags.Seen), s.Flags.Value.HasFlag(MessageFlags.Flagged));

    private string PathOf(Folder folder, MessageHeader header)
        => Path.Combine(mailDir, folder.Id.ToString(), header.Uid + ".eml");

    /// <summary>Removes the stored row and the downloaded file of a message.</summary>
    private void Forget(Folder folder, MessageHeader header)
    {
        db.DeleteMessage(header.Id);
        string path = PathOf(folder, header);
        // File.Delete throws when the folder of the file was never made, as before a first download.
        if (File.Exists(path)) File.Delete(path);
    }

    private async Task WithFolderAsync(Account account, Folder folder, FolderAccess access, Func<IMailFolder, Task> action)
    {
        // The using disposes the client even when the action throws; DisconnectAsync runs only
        // after the action succeeds.
        using var client = await ConnectAsync(account, passwordOf(account));
        var mailFolder = await client.GetFolderAsync(folder.ServerName);
        await mailFolder.OpenAsync(access);
        await action(mailFolder);
        await client.DisconnectAsync(true);
    }

    private static async Task<ImapClient> ConnectAsync(Account account, string password)
    {
        var client = new ImapClient();
        try
        {
            await client.ConnectAsync(account.ImapHost, account.ImapPort,
                account.ImapSecurity == ConnectionSecurity.Tls ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTls);
            await client.AuthenticateAsync(account.Username, password);
            return client;
        }
        catch
        {
            // The caller never receives a client that failed to connect or log in, so it is
            // disposed here before the error, such as an AuthenticationException, goes on.
            client.Dispose();
            throw;
        }
    }
}
