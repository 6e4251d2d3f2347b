/*
 * Drives the mail window: it takes the first stored account, mirrors its folders and message
 * headers from the local store into observable lists, and leaves syncing, downloading and flag
 * changes to the sync service. Control runs from LoadAsync to RefreshAsync, which syncs the folder
 * list and picks a folder, then to SyncFolderAsync, which syncs that folder and rebuilds its list.
 * Selecting a folder reloads its stored messages and, while _syncOnSelect is true, starts a
 * background sync. Selecting a message starts OpenAsync, which fetches, renders and marks it read.
 * Operations report progress and errors through Status and IsBusy.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MimeKit;
using MPoczta.Core;

namespace MPoczta.App;

public sealed partial class MainViewModel : ObservableObject
{
    public ObservableCollection<FolderVm> Folders { get; } = new();
    public ObservableCollection<MessageVm> Messages { get; } = new();

    /// <summary>
    /// Null until LoadAsync finds an account, and every command except ClearSearch returns early
    /// while it is null.
    /// </summary>
    private Account? _account;

    [ObservableProperty] private FolderVm? _selectedFolder;
    [ObservableProperty] private MessageVm? _selectedMessage;
    [ObservableProperty] private PreviewVm? _preview;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private bool _isBusy;
    /// <summary>
    /// When false, OnSelectedFolderChanged reloads the list without starting a sync. Callers clear
    /// it only around their own selection and restore it at once.
    /// </summary>
    private bool _syncOnSelect = true;

    public bool HasAccount => _account != null;
    public string AccountTitle => _account?.Address ?? "Brak konta";

    public async Task LoadAsync()
    {
        _account = AppServices.Db.GetAccounts().FirstOrDefault();
        // Both properties are computed from _account, which is a plain field, so their change has
        // to be raised by hand.
        OnPropertyChanged(nameof(HasAccount));
        OnPropertyChanged(nameof(AccountTitle));

        if (_account == null)
        {
            Status = "Dodaj konto pocztowe, aby zacząć.";
            return;
        }

        ReloadFolders();
        // ??= keeps a folder already chosen. Setting it here shows that folder's stored messages
        // but starts no sync: RefreshAsync syncs it once, after the folder list.
        _syncOnSelect = false;
        // Prefers the Inbox kind and falls back to the first folder. It stays null if the store
        // has no folders.
        SelectedFolder ??= Folders.FirstOrDefault(f => f.Folder.Kind == FolderKind.Inbox) ?? Folders.FirstOrDefault();
        _syncOnSelect = true;
        await RefreshAsync();
    }

    private void ReloadFolders()
    {
        if (_account == null) return;
        // Folders are matched by Id, so existing FolderVm instances, including the one
        // SelectedFolder holds, survive a reload and are only updated in place.
        var fresh = AppServices.Db.GetFolders(_account.Id);

        // Remove folders that no longer exist.
        foreach (var vm in Folders.Where(v => fresh.All(f => f.Id != v.Folder.Id)).ToList())
            Folders.Remove(vm);

        // Update or add.
        foreach (var f in fresh)
        {
            var existing = Folders.FirstOrDefault(v => v.Folder.Id == f.Id);
            if (existing == null) Folders.Add(new FolderVm(f));
            else existing.Update(f);
        }
    }

    private void ReloadMessages()
    {
        Messages.Clear();
        if (SelectedFolder == null) return;
        // Shows at most 500 stored headers. The list is cleared first, so a null folder leaves it
        // empty.
        foreach (var h in AppServices.Db.GetMessages(SelectedFolder.Folder.Id, max: 500))
            Messages.Add(new MessageVm(h));
    }

    private async Task SyncFolderAsync(FolderVm folder)
    {
        if (_account == null) return;
        try
        {
            IsBusy = true;
            Status = $"Synchronizacja: {folder.Title}…";
            await AppServices.Sync.SyncFolderAsync(_account, folder.Folder);
            ReloadFolders();
            // The list is rebuilt only for the folder being viewed and only when no search is
            // shown, so search results or another folder's list are not overwritten.
            if (SelectedFolder?.Folder.Id == folder.Folder.Id && string.IsNullOrWhiteSpace(SearchText))
                ReconcileMessages();
            Status = $"{folder.Title}: {Messages.Count} wiadomości";
        }
        catch (Exception ex) { Status = "Błąd synchronizacji: " + ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Reloads the list of the selected folder from the local store, keeping the selection.
    /// </summary>
    private void ReconcileMessages()
    {
        // The Id is kept because new MessageVm instances are built. Setting SelectedMessage to the
        // new match reopens it, and if it is gone, the null clears the preview.
        long? keep = SelectedMessage?.Header.Id;
        var page = AppServices.Db.GetMessages(SelectedFolder!.Folder.Id, max: 500);
        Messages.Clear();
        foreach (var h in page) Messages.Add(new MessageVm(h));

        if (keep != null)
            SelectedMessage = Messages.FirstOrDefault(m => m.Header.Id == keep);
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        if (_account == null) return;
        try
        {
            IsBusy = true;
            Status = "Pobieranie listy folderów…";
            // The folder list is synced first, so the folder choice below sees current folders.
            await AppServices.Sync.SyncFoldersAsync(_account);
            ReloadFolders();
            _syncOnSelect = false;
            SelectedFolder ??= Folders.FirstOrDefault(f => f.Folder.Kind == FolderKind.Inbox) ?? Folders.FirstOrDefault();
            _syncOnSelect = true;
        }
        catch (Exception ex) { Status = "Błąd: " + ex.Message; return; }
        finally { IsBusy = false; }

        // Runs outside the try, so SyncFolderAsync handles its own busy flag and error status.
        if (SelectedFolder != null)
            await SyncFolderAsync(SelectedFolder);
    }

    [RelayCommand]
    private void Search()
    {
        if (_account == null) return;
        if (string.IsNullOrWhiteSpace(SearchText))
        {
            ReloadMessages();
            return;
        }
        Messages.Clear();
        // Searches the whole account, not just the selected folder, and caps results at 200.
        foreach (var h in AppServices.Db.Search(_account.Id, SearchText, 200))
            Messages.Add(new MessageVm(h));
        Status = $"Wyniki wyszukiwania: {Messages.Count}";
    }

    [RelayCommand]
    private void ClearSearch()
    {
        SearchText = "";
        ReloadMessages();
    }

    partial void OnSelectedFolderChanged(FolderVm? value)
    {
        // Changing folder drops any search, so the folder's own list is what gets shown.
        if (!string.IsNullOrWhiteSpace(SearchText)) SearchText = "";
        ReloadMessages();
        // The task is discarded. SyncFolderAsync catches every exception into Status, so nothing
        // escapes from it.
        if (value != null && _syncOnSelect) _ = SyncFolderAsync(value);
    }

    partial void OnSelectedMessageChanged(MessageVm? value)
    {
        _ = OpenAsync(value);
    }

    private int _openVersion;

    /// <summary>
    /// Shows the message. Selection changes arrive in a burst while the user arrows through
    /// the list, so a slow fetch from an earlier click could land on top of the one they
    /// stopped on. Every open takes a number, and only the latest one is allowed to paint.
    /// </summary>
    private async Task OpenAsync(MessageVm? vm)
    {
        // The number is taken before any await, even for null. Example: opening A takes 1 and B
        // takes 2. When A's fetch ends later, 1 is not 2, so A returns. Clearing the selection
        // likewise stops an older open from painting.
        var version = ++_openVersion;
        if (vm == null || _account == null) { Preview = null; return; }
        var folder = FolderOf(vm);
        // The earlier preview stays on screen here.
        if (folder == null) return;

        try
        {
            Status = "Pobieranie wiadomości…";
            var raw = await AppServices.Sync.EnsureDownloadedAsync(_account, folder.Folder, vm.Header);
            var mime = await MimeMessage.LoadAsync(raw);
            if (version != _openVersion) return; // The user has moved on; don't touch the screen.

            Preview = HtmlRenderer.BuildPreview(mime);
            Status = "";

            // Only an open that got to paint goes on to mark the message read.
            if (!vm.Header.IsRead)
            {
                await AppServices.Sync.SetReadAsync(_account, folder.Folder, vm.Header, true);
                vm.Refresh();
                ReloadFolders(); // Update the unread count.
            }
        }
        catch (Exception ex)
        {
            // Errors from superseded opens are dropped, so they don't overwrite the current open's
            // status.
            if (version == _openVersion) Status = "Nie udało się otworzyć wiadomości: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task ToggleReadAsync()
    {
        // The pattern captures the selection into vm, so a later selection change doesn't retarget
        // the action.
        if (SelectedMessage is not { } vm || _account == null) return;
        var folder = FolderOf(vm);
        if (folder == null) return;
        await RunAsync(async () =>
        {
            await AppServices.Sync.SetReadAsync(_account, folder.Folder, vm.Header, !vm.Header.IsRead);
            vm.Refresh();
            ReloadFolders();
        });
    }

    [RelayCommand]
    private async Task ToggleFlagAsync()
    {
        if (SelectedMessage is not { } vm || _account == null) return;
        var folder = FolderOf(vm);
        if (folder == null) return;
        await RunAsync(async () =>
        {
            await AppServices.Sync.SetFlaggedAsync(_account, folder.Folder, vm.Header, !vm.Header.IsFlagged);
            vm.Refresh();
        });
    }

    [RelayCommand]
    private async Task DeleteAsync()
    {
        if (SelectedMessage is not { } vm || _account == null) return;
        var folder = FolderOf(vm);
        if (folder == null) return;
        await RunAsync(async () =>
        {
            await AppServices.Sync.DeleteAsync(_account, folder.Folder, vm.Header);
            // The index is taken before removal, so the next message slides into the same slot.
            // Example: with 5 items, deleting index 4 leaves 4, and Math.Min(4, 3) selects index
            // 3. That selection opens the message.
            var index = Messages.IndexOf(vm);
            Messages.Remove(vm);
            if (Messages.Count > 0)
                SelectedMessage = Messages[Math.Min(index, Messages.Count - 1)];
            else
                Preview = null;
            ReloadFolders();
        });
    }

    /// <summary>
    /// Looks up by the header's FolderId, so search results act on their own folder. It returns
    /// null if that folder is not loaded, and callers then do nothing.
    /// </summary>
    private FolderVm? FolderOf(MessageVm vm) => Folders.FirstOrDefault(f => f.Folder.Id == vm.Header.FolderId);

    private async Task RunAsync(Func<Task> action)
    {
        // Wraps command bodies so that any exception becomes a Status message instead of reaching
        // the caller.
        try { IsBusy = true; await action(); }
        catch (Exception ex) { Status = "Błąd: " + ex.Message; }
        finally { IsBusy = false; }
    }
}
