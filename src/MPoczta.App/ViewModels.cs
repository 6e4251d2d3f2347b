using CommunityToolkit.Mvvm.ComponentModel;
using MimeKit;
using MPoczta.Core;

namespace MPoczta.App;

public sealed class FolderVm(Folder folder) : ObservableObject
{
    public Folder Folder { get; private set; } = folder;
    public string Title => Folder.DisplayName;

    /// <summary>Takes the reloaded folder, so the list shows its new title and unread count.</summary>
    public void Update(Folder folder)
    {
        Folder = folder;
        OnPropertyChanged(string.Empty);
    }
}

public sealed class MessageVm(MessageHeader header) : ObservableObject
{
    public MessageHeader Header { get; } = header;

    /// <summary>Shows the header's new read and flag state.</summary>
    public void Refresh() => OnPropertyChanged(string.Empty);
}

public sealed class PreviewVm
{
    public string Subject { get; init; } = "";
    public string From { get; init; } = "";
    public string To { get; init; } = "";
    public string DateText { get; init; } = "";
    public string Html { get; init; } = "";
    public IReadOnlyList<AttachmentVm> Attachments { get; init; } = [];
}

public sealed class AttachmentVm(MimeEntity entity, string name)
{
    public string Name { get; } = name;

    /// <summary>
    /// Writes the decoded content (a MessagePart as the whole message) into a new folder of its own
    /// inside dir, so two attachments of one name never overwrite each other, and returns its path.
    /// </summary>
    public string SaveTo(string dir)
    {
        // Characters a file name cannot hold, separators among them, become "_", and outer dots go,
        // so a name such as "../x" or ".." cannot lead out of the folder.
        string file = string.Join("_", Name.Split(Path.GetInvalidFileNameChars())).Trim('.');
        string folder = Directory.CreateDirectory(Path.Combine(dir, Path.GetRandomFileName())).FullName;
        string path = Path.Combine(folder, file.Length == 0 ? "załącznik" : file);
        using var stream = File.Create(path);
        if (entity is MessagePart message) message.Message?.WriteTo(stream);
        else ((MimePart)entity).Content?.DecodeTo(stream);
        return path;
    }
}
