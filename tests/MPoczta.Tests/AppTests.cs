/*
 * Tests of the app layer: HtmlRenderer.BuildPreview turning a MimeMessage into a PreviewVm,
 * AttachmentVm.SaveTo, and MainViewModel loading accounts and searching, the last against a fresh
 * temporary data directory.
 */
using MimeKit;
using MPoczta.App;
using MPoczta.Core;

namespace MPoczta.Tests;

public sealed class AppTests
{
    /// <summary>
    /// Content of the linked image and of the attachment; the tests compare base64 text and file
    /// bytes with it.
    /// </summary>
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];

    [Fact]
    public void ThePreviewInlinesCidImagesAndListsAttachments()
    {
        var builder = new BodyBuilder { HtmlBody = "<p>Logo:</p><img src=\"cid:logo.1@firma\">" };
        builder.LinkedResources.Add("logo.png", Png).ContentId = "logo.1@firma";
        builder.Attachments.Add("umowa.pdf", "PDF"u8.ToArray());

        var preview = HtmlRenderer.BuildPreview(Message(builder));

        // The cid reference must become an image/png data URI of Png. The linked image is not
        // listed among the attachments, only umowa.pdf.
        Assert.Contains("<img src=\"data:image/png;base64," + Convert.ToBase64String(Png) + "\">", preview.Html);
        Assert.Equal(["umowa.pdf"], preview.Attachments.Select(a => a.Name));
    }

    [Fact]
    public void APlainTextBodyThatLooksLikeMarkupIsEncoded()
    {
        var preview = HtmlRenderer.BuildPreview(Message(new BodyBuilder { TextBody = "<script>alert(1)</script>" }));

        Assert.Contains("&lt;script&gt;alert(1)&lt;/script&gt;", preview.Html);
        Assert.DoesNotContain("<script>", preview.Html);
    }

    [Fact]
    public void AnAttachmentIsWrittenInsideTheFolderGiven()
    {
        var builder = new BodyBuilder { TextBody = "Treść" };
        // A name made of parent-directory segments; SaveTo must still put the file below dir.
        builder.Attachments.Add("../../plik.bin", Png);
        string dir = Directory.CreateTempSubdirectory("mpoczta-").FullName;

        string path = Assert.Single(HtmlRenderer.BuildPreview(Message(builder)).Attachments).SaveTo(dir);

        Assert.StartsWith(dir + Path.DirectorySeparatorChar, path);
        Assert.Equal(Png, File.ReadAllBytes(path));
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task TheMainWindowsModelLoadsTheAccountAndSearchesItsFolders()
    {
        Environment.SetEnvironmentVariable("MPOCZTA_DATA", Directory.CreateTempSubdirectory("mpoczta-").FullName);
        AppServices.Init();
        var vm = new MainViewModel();
        await vm.LoadAsync();
        // With no account stored, loading sets this status text.
        Assert.Equal("Dodaj konto pocztowe, aby zacząć.", vm.Status);

        // DPAPI does not run here, so the account's syncs fail and the stored messages stay as they are.
        var account = new Account { Address = "jan@localhost", ImapHost = "localhost", ImapPort = 1 };
        AppServices.Db.AddAccount(account);
        // Both folders get an empty display name, and the Inbox kind puts INBOX first, so
        // folders[0] is the inbox.
        AppServices.Db.SetFolders(account.Id, [new Folder { ServerName = "INBOX", Kind = FolderKind.Inbox }, new Folder { ServerName = "Archiwum" }]);
        var folders = AppServices.Db.GetFolders(account.Id);
        AppServices.Db.AddMessages([
            new MessageHeader { FolderId = folders[0].Id, Uid = 1, Subject = "Raport tygodniowy" },
            new MessageHeader { FolderId = folders[0].Id, Uid = 2, Subject = "Obiad" },
            new MessageHeader { FolderId = folders[1].Id, Uid = 1, Subject = "Raport roczny" },
        ]);
        await vm.LoadAsync();
        Assert.True(vm.HasAccount);
        Assert.Equal(FolderKind.Inbox, vm.SelectedFolder!.Folder.Kind);

        vm.SearchText = "raport";
        vm.SearchCommand.Execute(null);
        // The search covers both folders and ignores case; Order makes the check independent of
        // the result order.
        Assert.Equal(["Raport roczny", "Raport tygodniowy"], vm.Messages.Select(m => m.Header.Subject).Order());

        vm.ClearSearchCommand.Execute(null);
        // Clearing the search shows the selected inbox's messages again, without the one in the
        // archive.
        Assert.Equal(["Obiad", "Raport tygodniowy"], vm.Messages.Select(m => m.Header.Subject).Order());
    }

    private static MimeMessage Message(BodyBuilder builder) => new(
        [new MailboxAddress("Jan Nowak", "jan@example.pl")], [new MailboxAddress("", "ty@localhost")], "Temat", builder.ToMessageBody());
}
